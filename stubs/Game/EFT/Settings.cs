// Stand-in for the game's assembly (Assembly-CSharp): EFT.Settings, the saved game, graphics and
// PostFX settings and the controller that applies PostFX settings to a camera's grading effect.
// Only the members the ArenaMapPort client calls.
using System;
using UnityEngine;

namespace EFT.Settings
{
    /// <summary>A saved setting value.</summary>
    public partial class SettingValue<T>
    {
        public SettingValue(T value) { Value = value; }
        public T Value { get; set; }
    }

    public partial class SettingsGroup<T> where T : class
    {
        public T Settings { get; set; }
    }

    public partial class GameSettingsGroup
    {
        public SettingValue<string> Language = new SettingValue<string>("en");
    }

    public partial class GraphicsSettingsGroup
    {
        public SettingValue<bool> VolumetricLight = new SettingValue<bool>(true);
    }

    public partial class SettingsManager
    {
        public SettingsGroup<GameSettingsGroup> Game { get; } = new SettingsGroup<GameSettingsGroup> { Settings = new GameSettingsGroup() };
        public SettingsGroup<GraphicsSettingsGroup> Graphics { get; } = new SettingsGroup<GraphicsSettingsGroup> { Settings = new GraphicsSettingsGroup() };
        public SettingsGroup<EFT.Settings.PostFx.PostFxSettingsGroup> PostFx { get; } = new SettingsGroup<EFT.Settings.PostFx.PostFxSettingsGroup> { Settings = new EFT.Settings.PostFx.PostFxSettingsGroup() };
    }
}

namespace EFT.Settings.PostFx
{
    /// <summary>The colour filters of the PostFX settings.</summary>
    public partial class CC_Vintage : MonoBehaviour
    {
        public enum Filter { None, F1977, Amaro, Brannan, Chillwave }
    }

    /// <summary>The player's PostFX settings (saved values).</summary>
    public partial class PostFxSettingsGroup
    {
        public SettingValue<bool> EnablePostFx = new SettingValue<bool>(false);
        public SettingValue<float> Brightness = new SettingValue<float>(0);
        public SettingValue<float> Saturation = new SettingValue<float>(0);
        public SettingValue<float> Clarity = new SettingValue<float>(0);
        public SettingValue<float> Colorfulness = new SettingValue<float>(0);
        public SettingValue<float> LumaSharpen = new SettingValue<float>(0);
        public SettingValue<float> AdaptiveSharpen = new SettingValue<float>(0);
        public SettingValue<CC_Vintage.Filter> ColorFilterType = new SettingValue<CC_Vintage.Filter>(CC_Vintage.Filter.None);
        public SettingValue<float> Intensity = new SettingValue<float>(0);

        public PostFxSettingsGroup Clone()
        {
            var copy = new PostFxSettingsGroup();
            copy.EnablePostFx.Value = EnablePostFx.Value;
            copy.Brightness.Value = Brightness.Value;
            copy.Saturation.Value = Saturation.Value;
            copy.Clarity.Value = Clarity.Value;
            copy.Colorfulness.Value = Colorfulness.Value;
            copy.LumaSharpen.Value = LumaSharpen.Value;
            copy.AdaptiveSharpen.Value = AdaptiveSharpen.Value;
            copy.ColorFilterType.Value = ColorFilterType.Value;
            copy.Intensity.Value = Intensity.Value;
            return copy;
        }

        public bool HasSameSettings(PostFxSettingsGroup other)
            => other != null && other.EnablePostFx.Value == EnablePostFx.Value && other.Brightness.Value == Brightness.Value
               && other.Saturation.Value == Saturation.Value && other.Clarity.Value == Clarity.Value
               && other.Colorfulness.Value == Colorfulness.Value && other.LumaSharpen.Value == LumaSharpen.Value
               && other.AdaptiveSharpen.Value == AdaptiveSharpen.Value && other.ColorFilterType.Value == ColorFilterType.Value
               && other.Intensity.Value == Intensity.Value;
    }

    /// <summary>The camera's colour grading effect; holds the values last applied.</summary>
    public partial class GradingPostFX : MonoBehaviour
    {
        public PostFxSettingsGroup Applied { get; set; }
    }

    /// <summary>Binds a settings group to a grading effect and pushes its values.</summary>
    public partial class PostFxSettingsController : IDisposable
    {
        private readonly GradingPostFX _effect;
        private PostFxSettingsGroup _settings;

        public PostFxSettingsController(GradingPostFX effect) { _effect = effect; }

        public void BindTo(PostFxSettingsGroup settings, bool save) { _settings = settings; }

        public void TryForceUpdate()
        {
            if (_effect != null && _settings != null) _effect.Applied = _settings.Clone();
        }

        public void Dispose() { _settings = null; }
    }
}

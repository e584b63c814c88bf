// Stand-in for the SmajlecLights plugin ("com.smajlec.lights"): a LightingFixer that brightens the
// shared scene lighting (RenderSettings ambient intensity) when a scene loads and puts the previous
// value back when it unloads. The client blocks LightingFixer.Apply / Restore by name on its maps.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SmajlecLights
{
    [BepInPlugin("com.smajlec.lights", "SmajlecLights", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> AmbientMultiplier;
        private LightingFixer _fixer;

        private void Awake()
        {
            AmbientMultiplier = Config.Bind("Lighting", "AmbientIntensityMultiplier", 1.5f,
                new ConfigDescription("Multiplies the scene's ambient intensity.", new AcceptableValueRange<float>(0f, 4f)));
            var holder = new GameObject("SmajlecLights_Fixer");
            DontDestroyOnLoad(holder);
            _fixer = holder.AddComponent<LightingFixer>();
            SceneManager.sceneLoaded += (scene, mode) => { if (_fixer != null) _fixer.Apply(); };
            SceneManager.sceneUnloaded += scene => { if (_fixer != null) _fixer.Restore(); };
        }
    }

    public partial class LightingFixer : MonoBehaviour
    {
        private bool _applied;
        private float _savedAmbientIntensity;

        /// <summary>Remembers the scene lighting and brightens it (once until Restore).</summary>
        public void Apply()
        {
            if (_applied) return;
            _savedAmbientIntensity = RenderSettings.ambientIntensity;
            RenderSettings.ambientIntensity = _savedAmbientIntensity * (Plugin.AmbientMultiplier?.Value ?? 1.5f);
            _applied = true;
        }

        /// <summary>Puts back what Apply changed.</summary>
        public void Restore()
        {
            if (!_applied) return;
            RenderSettings.ambientIntensity = _savedAmbientIntensity;
            _applied = false;
        }

        private void OnDestroy() => Restore();
    }
}

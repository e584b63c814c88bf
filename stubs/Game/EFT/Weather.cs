// Stand-in for the game's assembly (Assembly-CSharp): EFT.Weather and EFT.Rendering.Clouds, the
// scene's weather controller (weather nodes, time-of-day ambient, clouds, wind, rain) and the
// simple sky. Only the members the ArenaMapPort client calls; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EFT.Rendering.Clouds;
using UnityEngine;
using UnityEngine.Rendering;

namespace EFT.Weather
{
    public enum EWeatherType { None, ClearWeather, OvercastClouds, RainWeather, Fog }

    public partial interface IWeatherCurve
    {
        float Cloudiness { get; }
        float Fog { get; }
        float Rain { get; }
        Vector2 Wind { get; }
    }

    /// <summary>One weather key: the values that hold from its time on.</summary>
    public partial class WeatherClass : IWeatherCurve
    {
        public long Time;
        public float Cloudiness { get; set; }
        public float Fog { get; set; }
        public float Rain { get; set; }
        public Vector2 Wind { get; set; }
    }

    public partial class WetRenderer : MonoBehaviour
    {
        public float Intensity;
    }

    public partial class WindController : MonoBehaviour { }

    /// <summary>The time-of-day part: pushes the ambient harmonics into the ambient light scripts.</summary>
    public partial class ToDController
    {
        public AmbientLight AmbientLightScript;
        public AmbientHighlight AmbientHighlightScript;
        public SphericalHarmonicsL2 SH;
        public AnimationCurve AmbientBrightness = new AnimationCurve();
        public AnimationCurve AmbientContrast = new AnimationCurve();
        public AnimationCurve AmbientSaturation = new AnimationCurve();
        public Color EnvironmentColor = Color.white;
        public float HarmonicsDaylight;
        public AnimationCurve TopHarmonicIntensity = new AnimationCurve();
        public AnimationCurve HorizontHarmonicIntensity = new AnimationCurve();
        public AnimationCurve ForwarHarmonicIntensity = new AnimationCurve();
        public AnimationCurve BounceHarmonicIntensity = new AnimationCurve();
    }

    /// <summary>A sky without the full TOD rig; follows the current camera.</summary>
    public partial class TODSkySimple : MonoBehaviourSingleton<TODSkySimple>
    {
        public Camera CurrentCamera { get; private set; }

        public void OnCameraCreated()
        {
            CurrentCamera = EFT.CameraControl.CameraManager.Exist ? EFT.CameraControl.CameraManager.Instance.Camera : null;
        }
    }

    /// <summary>The scene's weather controller: the raid's weather nodes and the weather parts.</summary>
    public partial class WeatherController : MonoBehaviour
    {
        public static WeatherController Instance { get; set; }

        public float MinLyingWater;

        public RainController RainController;
        public CloudController CloudController;
        public WindController WindController;
        public ToDController TimeOfDayController = new ToDController();
        public Camera CurrentCamera { get; private set; }

        private readonly List<WeatherClass> _nodes = new List<WeatherClass>();

        public IWeatherCurve WeatherCurve => _nodes.Count > 0 ? _nodes[0] : null;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void OnCameraChanged()
        {
            CurrentCamera = EFT.CameraControl.CameraManager.Exist ? EFT.CameraControl.CameraManager.Instance.Camera : null;
        }

        /// <summary>Replaces the weather nodes, ordered by time.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetWeatherNodes(WeatherClass[] nodes)
        {
            _nodes.Clear();
            if (nodes == null) return;
            _nodes.AddRange(nodes);
            _nodes.Sort((a, b) => a.Time.CompareTo(b.Time));
        }
    }
}

namespace EFT.Rendering.Clouds
{
    public partial class CloudSettings { }

    public partial class CloudController : MonoBehaviour
    {
        public CloudSettings Settings;
    }
}

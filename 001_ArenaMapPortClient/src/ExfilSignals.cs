using System;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Comfort.Common;
using CommonAssets.Scripts.Game;
using Diz.Resources;
using EFT;
using EFT.CameraControl;
using EFT.SynchronizableObjects;
using UnityEngine;
using UnityEngine.Rendering;

namespace ArenaMapPort.Client
{
    // Airdrop flare look-alike for runtime-authored exits: smoke, light and the flare's sound,
    // built from assets taken out of the airdrop crate bundle.
    internal static class ExfilSignals
    {
        private const string Tag = "[Exfil]";

        // The airdrop crate bundle the signal's assets come from.
        internal const string CrateBundle = "assets/content/location_objects/lootable/prefab/scontainer_crate.bundle";

        // The signal is a child of its exit object, named after the exit plus this suffix.
        internal const string SignalSuffix = " signal";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _sound;
        private static ConfigEntry<Color> _color;

        internal static void BindConfig()
        {
            _enabled = Plugin.Instance.Settings.Bind("Exfils", "SmokeSignals", true,
                "Smoke column + light at every runtime-authored exit on ported maps (EFT's airdrop signal effect). Next raid.");
            _sound = Plugin.Instance.Settings.Bind("Exfils", "SmokeSignalSound", true,
                "Play the airdrop flare's hiss at the exits (3D, quiet, 30 m). Next raid.");
            _color = Plugin.Instance.Settings.Bind("Exfils", "SmokeSignalColor", new Color(0.25f, 1f, 0.35f, 1f),
                "Tint of the smoke and the light (green like a vanilla extraction flare). Next raid.");
        }

        /// <summary>
        /// Before BindConfig runs, signals and sound read as off and the colour falls back to the
        /// default green.
        /// </summary>
        internal static bool Enabled => _enabled != null && _enabled.Value;
        internal static bool SoundEnabled => _sound != null && _sound.Value;
        internal static Color SignalColor => _color != null ? _color.Value : new Color(0.25f, 1f, 0.35f, 1f);

        // Filled by a harvest and shared by every signal.
        internal static Material Material;
        internal static AudioClip Clip;
        internal static ParticleSystem Template;

        /// <summary>
        /// One harvest task, shared by every signal in the session.
        /// </summary>
        private static Task _harvest;

        // Cleared at each session start (ExfilRepairs.InitPrefix).
        internal static void ResetCache()
        {
            Material = null;
            Clip = null;
            Template = null;
            // Dropping the task makes the next session harvest again instead of keeping the last
            // session's asset references.
            _harvest = null;
        }

        // ---- attach (called synchronously by ExfilRepairs.Build) ----

        internal static void Attach(GameObject exitObject, string exitName, Vector3 floor)
        {
            if (!Enabled || exitObject == null) return;
            // The name must stay in step with the lookup in ExfilRepairs.InitPostfix. Layer 0
            // keeps the signal off the exit's Triggers layer.
            var signal = new GameObject(exitName + SignalSuffix) { layer = 0 };
            // The world position is set after parenting, so it doesn't depend on the box's raised
            // centre. The signal sits 0.3 m above the floor, not at the middle of the box.
            signal.transform.SetParent(exitObject.transform, false);
            // 0.3 m above the floor.
            signal.transform.position = floor + Vector3.up * 0.3f;
            signal.AddComponent<ExfilSmokeSignal>();
        }

        // ---- asset harvest ----

        // Load of the airdrop crate bundle, pulled apart into the fields the component needs.
        // A running or finished load is shared; a faulted one is started again.
        internal static Task EnsureHarvested()
        {
            // A successful or still-running harvest is reused. A faulted one, for example because
            // ObjectsFactory wasn't up yet, is started again by the next caller.
            if (_harvest == null || _harvest.IsFaulted)
            {
                _harvest = Harvest();
            }
            return _harvest;
        }

        private static async Task Harvest()
        {
            var factory = Singleton<ObjectsFactory>.Instance ?? throw new InvalidOperationException("ObjectsFactory singleton is not up yet");
            IEasyAssets assets = factory.EasyAssets;

            // The load is awaited before the prefab is read, so GetAsset doesn't run on a bundle
            // that is still loading.
            await assets.Retain(CrateBundle).LoadingJob;
            var crate = assets.GetAsset<GameObject>(CrateBundle);
            if (crate == null)
                throw new InvalidOperationException($"'{CrateBundle}' loaded but carries no GameObject asset");

            // The smoke's renderer and particle system by object name, the flare sound by type name.
            foreach (var comp in crate.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                if (comp.name == "Flare_Smoke")
                {
                    // The renderer and the particle system sit on the same object, so both carry
                    // that object's name.
                    if (comp is ParticleSystemRenderer renderer) Material = renderer.sharedMaterial;
                    else if (comp is ParticleSystem ps) Template = ps;
                }
                else if (comp.GetType().Name == "AirdropSynchronizableObject")
                {
                    // Both fields are read by name through reflection. If either is missing, Clip
                    // stays null and the signal simply has no sound.
                    var flare = HarmonyLib.AccessTools.Field(comp.GetType(), "FlareSound")?.GetValue(comp);
                    Clip = flare == null ? null : HarmonyLib.AccessTools.Field(flare.GetType(), "Clip")?.GetValue(flare) as AudioClip;
                }
            }

            Plugin.Log.LogDebug($"{Tag} signal assets from the airdrop crate: material=" +
                (Material != null ? Material.name : "MISSING") +
                $" curve={Template != null} clip={(Clip != null ? Clip.name : "none")}");

            // No material means no smoke: fail so the next signal retries.
            if (Material == null)
                throw new InvalidOperationException($"the crate bundle has no 'Flare_Smoke' ParticleSystemRenderer — EFT build changed?");
        }
    }

    // The flare's smoke + light + sound, built on the signal object once the assets are in.
    internal sealed class ExfilSmokeSignal : MonoBehaviour
    {
        private const string Tag = "[Exfil]";

        /// <summary>
        /// The whole body sits in try, because an exception escaping an async void method reaches
        /// no caller.
        /// </summary>
        private async void Start()
        {
            try
            {
                await ExfilSignals.EnsureHarvested();
                // The object may have been destroyed while the harvest ran; re-check before building.
                if (this == null || gameObject == null) return;
                Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} no smoke signal on '{transform.parent?.name}': {e.GetType().Name}: {e.Message}");
            }
        }

        private void Build()
        {
            var tint = ExfilSignals.SignalColor;

            // A dim point light in the signal's tint.
            var lightComp = gameObject.AddComponent<Light>();
            lightComp.type = LightType.Point;
            lightComp.color = tint;
            lightComp.range = 6f;
            lightComp.intensity = 2f;
            lightComp.shadows = LightShadows.None;

            // With sound off or no clip, the signal shows only light and smoke.
            if (ExfilSignals.SoundEnabled && ExfilSignals.Clip != null)
            {
                // The flare looks and sounds like a flare — quiet, not an alarm.
                var audio = gameObject.AddComponent<AudioSource>();
                audio.clip = ExfilSignals.Clip;
                audio.loop = true;
                // Fully 3D with a linear rolloff, so the sound is at full level within 2 m and
                // silent beyond 30 m.
                audio.spatialBlend = 1f;
                audio.rolloffMode = AudioRolloffMode.Linear;
                audio.minDistance = 2f;
                audio.maxDistance = 30f;
                audio.volume = 0.2f;
                audio.playOnAwake = false;
                audio.Play();
            }

            // The new system starts playing with default settings. It is stopped first because
            // duration cannot be changed while the system plays.
            var ps = gameObject.AddComponent<ParticleSystem>();
            ps.Stop();

            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            // At 15 per second with a 10 s lifetime, about 150 particles are alive at once,
            // matching maxParticles.
            main.startLifetime = 10f;
            main.startSpeed = 3f;
            main.startSize = 1f;
            main.gravityModifier = -0.01f;      // negative gravity - the column rises
            main.maxParticles = 150;
            // World space keeps particles where they were emitted. The column rises on its own
            // instead of following the object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // The system keeps simulating off-screen, so the column is already standing when it
            // comes into view.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = ps.emission;
            emission.rateOverTime = 15f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;

            // Copy the bundle template's fade and sheet settings when the bundle carried one —
            // values, never the component.
            if (ExfilSignals.Template != null)
            {
                var color = ps.colorOverLifetime;
                var stockColor = ExfilSignals.Template.colorOverLifetime;
                color.enabled = stockColor.enabled;
                color.color = stockColor.color;

                var sheet = ps.textureSheetAnimation;
                var stockSheet = ExfilSignals.Template.textureSheetAnimation;
                sheet.enabled = stockSheet.enabled;
                sheet.numTilesX = stockSheet.numTilesX;
                sheet.numTilesY = stockSheet.numTilesY;
            }

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Full dampening toward 0.4 × the start speed slows the initial 3 m/s burst quickly.
            limit.dampen = 1f;
            limit.limitMultiplier = 0.4f;

            // Adding a ParticleSystem also adds this renderer.
            var rend = GetComponent<ParticleSystemRenderer>();
            rend.enableGPUInstancing = false;
            rend.maxParticleSize = 20f;
            rend.receiveShadows = true;
            rend.material = ExfilSignals.Material;

            // Reading .material after assigning it gives this renderer its own copy, so the tint
            // never touches the bundle's shared material.
            rend.material.SetColor("_LocalMinimalAmbientLight", Color.white);
            rend.material.SetColor("_TintColor", tint);

            ps.Play();
            Plugin.Log.LogDebug($"{Tag} smoke signal lit at '{transform.parent?.name}' ({transform.position:F1})");
        }
    }
}

/*
 * Adds night-only atmosphere to the neon scene in two independent parts, both driven each frame by
 * Update and torn down by Dispose. Haze attaches one native VolumetricLight per supplied light,
 * wrapped in an OwnedVolume. These are created lazily when HazeStrength is above zero, the game's
 * Volumetric Light option is on and the camera carries a VolumetricLightRenderer. Smoke waits on
 * the ExfilSignals harvest task, then builds one particle bank per floor-level fixture from a copy
 * of the native smoke material. Each part latches its own failure flag on an exception and
 * releases its objects, and dropping its setting to 0 clears that flag so the next nonzero value
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using EFT.Settings;
using EFT.Settings.Graphics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ArenaMapPort.Client;

// Night-only haze volumes on the neon lights and decorative smoke banks beside the fixtures.
internal sealed class NeonNightAtmosphere : IDisposable
{
    private const string Tag = "[NightAtmosphere]";
    private static ConfigEntry<float> _haze;
    private static ConfigEntry<float> _smoke;
    private readonly GameObject _root;
    private readonly IList<Light> _lights;
    private readonly List<OwnedVolume> _volumes = new();
    private readonly List<ParticleSystem> _particles = new();
    private Material _smokeMaterial;
    /// <summary>
    /// -1 is below every allowed setting value, so the first comparison after creation always
    /// counts as a change and pushes the strength.
    /// </summary>
    private float _lastHaze = -1f;
    private float _lastSmoke = -1f;
    private Task _load;
    private bool _disposed;
    /// <summary>
    /// These latch after an exception and stop further rebuild attempts until the matching setting
    /// is set to 0 again.
    /// </summary>
    private bool _volumeFailed;
    private bool _smokeFailed;

    /// <summary>
    /// Update and Probe read both entries without null checks, so this runs before them; both
    /// entries share one section and one change handler.
    /// </summary>
    internal static void BindConfig(EventHandler changed)
    {
        _haze = Plugin.Instance.Settings.Bind("Night neon (arena_equator)", "HazeStrength",
            EquatorProfiles.NightDefault("HazeStrength", 0.16f),
            new ConfigDescription("Visible colored haze in the added neon light cones. 0 = off. "
                + "Requires the game's Volumetric Light graphics option; does not change that option. Live.",
                new AcceptableValueRange<float>(0f, 1f)));
        _smoke = Plugin.Instance.Settings.Bind("Night neon (arena_equator)", "SmokeDensity",
            EquatorProfiles.NightDefault("SmokeDensity", 0.65f),
            new ConfigDescription("Opacity of slow, shallow smoke banks by the neon columns and TECHLIGHT. "
                + "0 = off. Decorative particles, without grenade or AI smoke behavior. Live.",
                new AcceptableValueRange<float>(0f, 2f)));
        _haze.SettingChanged += changed;
        _smoke.SettingChanged += changed;
    }

    /// <summary>
    /// Only stores references; no volumes or particles exist until Update finds the conditions met.
    /// </summary>
    internal NeonNightAtmosphere(GameObject root, IList<Light> lights) { _root = root; _lights = lights; }

    /// <summary>
    /// Volumes run before smoke, and each catches its own errors, so a haze failure leaves smoke
    /// running and vice versa.
    /// </summary>
    internal void Update(Camera camera)
    {
        if (_disposed || _root == null) return;
        UpdateVolumes(camera);
        UpdateSmoke();
    }

    /// <summary>
    /// Volume i is paired with fixture i, so _lights must list lights in NeonFixtures order; only
    /// fixtures with a positive FlickerSeed are resynced here. An out-of-range fixture index or any
    /// other exception releases every volume and latches the haze failure.
    /// </summary>
    internal void SyncLightVisibility()
    {
        if (_disposed) return;
        try { for (int i = 0; i < _volumes.Count; i++)
            if (ArenaMapRegistry.Equator.NeonFixtures[i].FlickerSeed > 0) _volumes[i].SyncLightVisibility(); }
        catch (Exception error) { ReleaseVolumes(); _volumeFailed = true;
            Plugin.Log.LogWarning($"{Tag} haze synchronization disabled: {error}"); }
    }

    private void UpdateVolumes(Camera camera)
    {
        try
        {
            SettingsManager settings = Singleton<SettingsManager>.Instance;
            // A missing SettingsManager makes the comparison false, which is treated the same as
            // the option being off.
            bool volumetricLight = settings?.Graphics.Settings.VolumetricLight.Value == true;
            // Native EFT owns the global volumetric option. Never write Graphics.Settings from this client mod.
            if (_haze.Value <= 0f || !volumetricLight)
            {
                // Turning haze off or losing the native option removes the volumes and clears the
                // failure latch, which is the retry path named in the warning below.
                ReleaseVolumes();
                _volumeFailed = false;
                return;
            }
            // No native renderer on this camera yet; try again on a later frame.
            if (_volumeFailed || camera.GetComponent<VolumetricLightRenderer>() == null) return;
            if (_volumes.Count == 0)
            {
                foreach (var light in _lights) { var volume = new OwnedVolume(light); _volumes.Add(volume); volume.Create(); }
                // Forces changed to be true below so every new volume receives the current
                // strength on its first Apply.
                _lastHaze = -1f;
                Plugin.Log.LogDebug($"{Tag} created {_volumes.Count} native volumes; 16 samples, source shadows retained");
            }
            // A changed setting makes every volume reapply, even where its coefficient already
            // matches.
            bool changed = _lastHaze != _haze.Value;
            // Fade each cone out over five metres before the shadow distance is reached.
            foreach (var volume in _volumes)
            {
                float distance = Vector3.Distance(camera.transform.position, volume.Light.transform.position);
                // With shadowDistance 100, a light at 90 m gives (100-2-90)/5 = 1.6, clamped to 1;
                // at 95 m it gives 0.6; from 98 m on it gives 0, so the cone fades between 93 and
                // 98 m.
                float cascade = Mathf.Clamp01((QualitySettings.shadowDistance - 2f - distance) / 5f);
                volume.Apply(_haze.Value * cascade, changed);
            }
            if (changed) Plugin.Log.LogDebug($"{Tag} haze strength={_haze.Value:F2}");
            _lastHaze = _haze.Value;
        }
        catch (Exception error)
        {
            ReleaseVolumes(); _volumeFailed = true;
            Plugin.Log.LogWarning($"{Tag} haze disabled; set HazeStrength to 0 then back to retry: {error}");
        }
    }

    private void UpdateSmoke()
    {
        try
        {
            // Off only stops and clears the banks; their objects and material stay for reuse.
            // Setting _lastSmoke to 0 makes any later nonzero value count as a change, so the
            // banks replay.
            if (_smoke.Value <= 0f)
            {
                foreach (var particle in _particles) if (particle != null && !particle.isStopped) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                _smokeFailed = false; _lastSmoke = 0f; return;
            }
            if (_smokeFailed) return;
            if (_particles.Count == 0)
            {
                // The harvest task starts once and is polled each frame without blocking;
                // GetResult rethrows a failed harvest into the catch below.
                _load ??= ExfilSignals.EnsureHarvested();
                if (!_load.IsCompleted) return;
                // -1 forces the tint and playback step right after the banks are built.
                _load.GetAwaiter().GetResult(); BuildSmoke(); _lastSmoke = -1f;
            }
            if (_lastSmoke != _smoke.Value)
            {
                // Alpha scales with density: 0.65 gives 0.195, and the maximum of 2 gives 0.6.
                _smokeMaterial.SetColor("_TintColor", new Color(0.85f, 0.9f, 1f, 0.30f * _smoke.Value));
                // Each stopped bank is prewarmed by simulating 4 seconds with a restart, so it
                // appears already filled instead of growing from empty.
                foreach (var particle in _particles) if (particle != null && !particle.isPlaying)
                    { particle.Simulate(4f, false, true, false); particle.Play(false); }
                Plugin.Log.LogDebug($"{Tag} smoke density={_smoke.Value:F2} banks={_particles.Count}");
                _lastSmoke = _smoke.Value;
            }
        }
        catch (Exception error)
        { ReleaseSmoke(); _smokeFailed = true; _load = null; Plugin.Log.LogWarning($"{Tag} smoke disabled; set SmokeDensity to 0 then back to retry: {error}"); }
    }

    /// <summary>
    /// Any missing native asset throws into UpdateSmoke's catch, which clears the partially built
    /// banks and latches the smoke failure.
    /// </summary>
    private void BuildSmoke()
    {
        if (ExfilSignals.Material == null || ExfilSignals.Template == null)
            throw new InvalidOperationException("Native Flare_Smoke material/template unavailable");
        // A named copy of the material, so the tint changes above never alter the native material.
        _smokeMaterial = new Material(ExfilSignals.Material) { name = "ArenaMapPort_NeonSmoke" };
        _smokeMaterial.SetColor("_LocalMinimalAmbientLight", new Color(0.025f, 0.028f, 0.033f, 1f));
        var templateSheet = ExfilSignals.Template.textureSheetAnimation;
        int seed = 0;
        foreach (var fixture in ArenaMapRegistry.Equator.NeonFixtures)
        {
            // Fixtures whose bottom is above 1 are skipped, so only floor-level fixtures get
            // banks.
            if (fixture.Bottom > 1f) continue; // no ceiling smoke banks
            Vector3 side = new Vector3(fixture.NormalX, 0f, fixture.NormalZ);
            var bankObject = new GameObject($"{fixture.Name}_mist");
            bankObject.transform.SetParent(_root.transform, false);
            // Placed 0.25 above the fixture bottom and offset by the (NormalX, 0, NormalZ) vector,
            // away from the fixture face.
            bankObject.transform.position = new Vector3(fixture.X, fixture.Bottom + .25f, fixture.Z) + side;
            var particle = bankObject.AddComponent<ParticleSystem>();
            // The bank is listed before configuration so ReleaseSmoke can destroy it if a later
            // step throws. It is stopped because Unity does not allow setting main.duration while
            // a system plays.
            _particles.Add(particle); particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Fixed seeds (1701, 1702, ...) give each bank a distinct but repeatable pattern.
            particle.useAutoRandomSeed = false; particle.randomSeed = (uint)(1701 + seed++);
            var main = particle.main; main.playOnAwake = false; main.loop = true; main.duration = 10f;
            // At 2 particles per second with 8 to 11 second lives, roughly 16 to 22 are alive at
            // once, under the cap of 32.
            main.startLifetime = new ParticleSystem.MinMaxCurve(8f, 11f); main.startSpeed = 0f;
            main.startSize3D = true; main.startSizeX = new ParticleSystem.MinMaxCurve(2.5f, 4.0f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.7f, 1.2f); main.startSizeZ = 1f;
            main.startColor = Color.white; main.maxParticles = 32; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = particle.emission; emission.rateOverTime = 2f;
            var shape = particle.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(1f, .15f, 1f);
            var velocity = particle.velocityOverLifetime; velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Drift is 0.12 times the side vector plus or minus 0.035, so smoke spreads slowly
            // outward from the fixture while rising 1.5 to 2.5 cm per second.
            velocity.x = new ParticleSystem.MinMaxCurve(side.x * .12f - .035f, side.x * .12f + .035f);
            velocity.y = new ParticleSystem.MinMaxCurve(.015f, .025f);
            velocity.z = new ParticleSystem.MinMaxCurve(side.z * .12f - .035f, side.z * .12f + .035f);
            var color = particle.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            gradient.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            // Alpha fades in to 0.8 by 20% of the lifetime, eases to 0.55 at 65%, then fades out
            // to 0 at death.
            gradient.alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.8f, .2f), new GradientAlphaKey(.55f, .65f), new GradientAlphaKey(0f, 1f) };
            color.color = gradient;
            var size = particle.sizeOverLifetime; size.enabled = true;
            // Particles grow from 0.65 to 1.2 times their start size over their lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .65f, 1f, 1.2f));
            var sheet = particle.textureSheetAnimation;
            // The texture-sheet settings are copied from the native template so frame selection
            // matches the atlas in the copied material.
            sheet.enabled = templateSheet.enabled; sheet.mode = templateSheet.mode;
            sheet.numTilesX = templateSheet.numTilesX; sheet.numTilesY = templateSheet.numTilesY;
            sheet.animation = templateSheet.animation; sheet.frameOverTime = templateSheet.frameOverTime;
            sheet.startFrame = templateSheet.startFrame; sheet.cycleCount = templateSheet.cycleCount;
            // Unity adds a ParticleSystemRenderer together with the ParticleSystem, so it is
            // fetched rather than added.
            var renderer = bankObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _smokeMaterial; renderer.maxParticleSize = 1f;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = true;
            // Keep Flare_Smoke on its known native graph; don't enable probes/reflections on every bank.
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }
        Plugin.Log.LogDebug($"{Tag} created {_particles.Count} shallow smoke banks; shader={_smokeMaterial.shader.name}, " +
            $"atlas={templateSheet.numTilesX}x{templateSheet.numTilesY}, maxParticles={_particles.Count * 32}");
    }

    internal void Probe() => Plugin.Log.LogDebug($"{Tag} volumes={_volumes.Count} " +
        $"haze={_haze.Value:F2} smokeBanks={_particles.Count} smoke={_smoke.Value:F2} " +
        $"particles={_particles.Where(p => p != null).Sum(p => p.particleCount)} " +
        $"sourceLightBuffers={SourceLightBuffers()}");

    /// <summary>
    /// Counts AfterShadowMap command buffers still attached to the lights; after a release it shows
    /// whether any remain.
    /// </summary>
    private int SourceLightBuffers() => _lights.Where(l => l != null).Sum(l => l.GetCommandBuffers(LightEvent.AfterShadowMap).Length);

    private void ReleaseVolumes()
    {
        foreach (var volume in _volumes) volume.Dispose();
        if (DeveloperOptions.Enabled && _volumes.Count > 0)
            Plugin.Log.LogDebug($"{Tag} released {_volumes.Count} volumes and their command buffers; " +
                $"remainingSourceLightBuffers={SourceLightBuffers()}");
        _volumes.Clear();
    }
    private void ReleaseSmoke()
    {
        // Objects are deactivated first because Destroy takes effect only at the end of the frame.
        foreach (var particle in _particles) if (particle != null) { particle.gameObject.SetActive(false); UnityEngine.Object.Destroy(particle.gameObject); }
        _particles.Clear();
        if (_smokeMaterial != null) UnityEngine.Object.Destroy(_smokeMaterial); _smokeMaterial = null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing; _disposed also makes Update and SyncLightVisibility return
        // early from now on.
        if (_disposed) return; _disposed = true; ReleaseVolumes(); ReleaseSmoke(); _load = null;
        Plugin.Log.LogDebug($"{Tag} disposed; smoke/materials/volumes released");
    }

    /// <summary>
    /// Owns one native VolumetricLight added to a light's GameObject. Its private command buffers
    /// are read by reflection so Dispose can free them itself.
    /// </summary>
    private sealed class OwnedVolume : IDisposable
    {
        /// <summary>
        /// Resolved once per type; either lookup is null if the field name does not exist, and
        /// Create then refuses to add a volume.
        /// </summary>
        private static readonly FieldInfo Command = AccessTools.Field(typeof(VolumetricLight), "_commandBuffer");
        private static readonly FieldInfo Cascade = AccessTools.Field(typeof(VolumetricLight), "_cascadeShadowCommandBuffer");
        internal readonly Light Light;
        private VolumetricLight _volume;
        private CommandBuffer _command;
        private CommandBuffer _cascade;

        internal OwnedVolume(Light light) { Light = light; }

        internal void Create()
        {
            if (Command == null || Cascade == null) throw new MissingFieldException("VolumetricLight buffers changed");
            try
            {
                // The finally block runs even if AddComponent throws, so a component that was
                // registered before failing is still found and its buffers are captured for
                // Dispose.
                _volume = Light.gameObject.AddComponent<VolumetricLight>();
            }
            finally
            {
                // Recover the native reference if initialisation fails after registration/buffer attachment.
                if (_volume == null) _volume = Light.GetComponent<VolumetricLight>();
                if (_volume != null)
                {
                    _command = Command.GetValue(_volume) as CommandBuffer;
                    _cascade = Cascade.GetValue(_volume) as CommandBuffer;
                }
            }
            // These checks run after the buffer capture, so Dispose can still free whatever was
            // attached.
            if (_volume == null) throw new InvalidOperationException("Native volume was not created");
            if (_volume.VolumetricMaterial == null) throw new InvalidOperationException("Native volume has no material");
            // Fixed tuning of 16 samples with animated noise; the two Set calls then push these
            // values to the native material.
            _volume.SampleCount = 16; _volume.ExtinctionCoef = .01f; _volume.MieG = .15f;
            _volume.Noise = true; _volume.NoiseScale = .1f; _volume.NoiseIntensity = 1f;
            _volume.NoiseIntensityOffset = .3f; _volume.NoiseVelocity = new Vector2(.15f, .10f);
            _volume.SetDefaultLightValues(); _volume.SetDynamicLightValues();
        }

        internal void Apply(float strength, bool changed)
        {
            if (_volume == null) return;
            // Pushes and refreshes only when the setting changed or the distance fade moved the
            // coefficient, which avoids a refresh every frame.
            if (changed || !Mathf.Approximately(_volume.ScatteringCoef, strength))
            {
                _volume.ScatteringCoef = strength;
                _volume.SetDefaultValues();
            }
            SyncLightVisibility();
        }

        // Follows the source light's flicker; a hidden or dark light disables its volume.
        internal void SyncLightVisibility()
        {
            if (_volume == null || Light == null) return;
            // The volume counts as visible only with positive scattering and an enabled source
            // light of intensity 0.001 or more.
            bool visible = _volume.ScatteringCoef > 0f && Light.enabled && Light.intensity >= .001f;
            if (!visible) _volume.NeedToPrerender = false;
            if (_volume.enabled != visible) _volume.enabled = visible;
            // A visible volume is re-registered with the renderer on every call.
            if (visible) { _volume.CheckIntensity(); VolumetricLightRenderer.AddLight(_volume); }
        }

        public void Dispose()
        {
            if (_volume != null)
            {
                // Disable before clearing the command buffers so the native component stops rendering first.
                _volume.enabled = false;
                // Buffers are cleared from the light only while the Light still exists.
                if (Light != null) _volume.ClearCommandBuffer();
                // The component's buffer fields are nulled so it keeps no reference to the buffers
                // disposed below.
                Command.SetValue(_volume, null); Cascade.SetValue(_volume, null);
                UnityEngine.Object.Destroy(_volume);
            }
            _command?.Dispose(); _cascade?.Dispose(); _command = _cascade = null; _volume = null;
        }
    }
}

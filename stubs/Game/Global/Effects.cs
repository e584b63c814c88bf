// Stand-in for the game's assembly (Assembly-CSharp): EffectsController (the camera's screen
// effects), RainController (rain state and its screen/wetness parts), the global screen-effect
// components, LayersMaskController and NonAllocLineCaster; only the members the ArenaMapPort
// client calls. Rendering is a no-op.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EFT.CameraControl;
using UnityEngine;

// Screen effect components the controller drives; each records whether it runs.
public partial class FastBlur : MonoBehaviour
{
    public bool Dead { get; private set; }
    public void Die() => Dead = true;
}

public partial class DeathFade : MonoBehaviour
{
    public bool Active { get; private set; }
    public void EnableEffect() => Active = true;
}

public partial class EyeBurn : MonoBehaviour
{
    public float Strength;
    public bool Paused;
}

public partial class BloodOnScreen : MonoBehaviour
{
    public float Amount;
}

public partial class ScreenWater : MonoBehaviour { }
public partial class RainScreenDrops : MonoBehaviour { }

public partial class EffectsController : MonoBehaviour
{
    // One flash source (e.g. a stun grenade) adding up on its screen effect.
    public partial class FlashAccumulator
    {
        public MonoBehaviour _screenEffect;
        public float Value;

        public FlashAccumulator(MonoBehaviour screenEffect) { _screenEffect = screenEffect; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEffect(float strength)
        {
            Value = Mathf.Clamp01(Value + strength);
            _screenEffect.enabled = Value > 0f;
        }
    }

    private EyeBurn _eyeBurn;
    private BloodOnScreen _bloodOnScreen;
    private FastBlur _blur;
    private DeathFade _deathFade;
    public RainScreenDrops RainScreenDrops;
    public ScreenWater ScreenWater;
    public float Damage;

    // Collects the camera's effect components.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        _eyeBurn = GetComponent<EyeBurn>();
        _bloodOnScreen = GetComponent<BloodOnScreen>();
        _blur = GetComponent<FastBlur>();
        _deathFade = GetComponent<DeathFade>();
        RainScreenDrops = GetComponent<RainScreenDrops>();
        ScreenWater = GetComponent<ScreenWater>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHealthBurnEyes(float strength)
    {
        _eyeBurn.Strength = Mathf.Max(_eyeBurn.Strength, strength);
        _eyeBurn.enabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientPlayerEffectsPauseEvent(bool paused)
    {
        _eyeBurn.Paused = paused;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHealthDied()
    {
        _deathFade.enabled = true;
        _deathFade.EnableEffect();
        _blur.enabled = true;
        _blur.Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHealthApplyDamage(float damage)
    {
        _bloodOnScreen.Amount = Mathf.Clamp01(_bloodOnScreen.Amount + damage / 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDamaged(float damage)
    {
        Damage += damage;
        _blur.enabled = true;
        _bloodOnScreen.enabled = true;
    }
}

public partial class RainController : MonoBehaviour
{
    public enum ERainIntensity { Undefined, Light, Moderate, Heavy }

    // Rain state machine: each state keeps the controller's globals up to date.
    public abstract partial class AbstractState
    {
        public RainController Controller;

        protected AbstractState(RainController controller) { Controller = controller; }

        // Writes the lying-water level global from the controller's puddle level and wetting.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void vmethod_15()
        {
            Shader.SetGlobalFloat("_WaterLevel", Mathf.Lerp(Controller.PuddleWaterLevel.x, Controller.PuddleWaterLevel.y, Wetting));
        }

        public virtual void Update() => vmethod_15();
    }

    public partial class AbstractStateSummer : AbstractState
    {
        public AbstractStateSummer(RainController controller) : base(controller) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetWetting(float wetting, float intensity, Vector2 puddleWaterLevel, float deltaTime)
        {
            Wetting = Mathf.MoveTowards(Wetting, wetting, deltaTime);
            Intensity = intensity;
            Controller.PuddleWaterLevel = puddleWaterLevel;
            if (Controller._wetRenderer != null) Controller._wetRenderer.Intensity = Wetting;
        }

        // Points the rain at the new camera and re-renders the depth photo.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CameraChanged(CameraManager cameraManager)
        {
            if (cameraManager == null) return;
            if (cameraManager.Camera != null) Controller._camera = cameraManager.Camera.transform;
            var effects = cameraManager.EffectsController;
            Controller._screenWater = effects != null ? effects.ScreenWater : null;
            Controller._rainScreenDrops = effects != null ? effects.RainScreenDrops : null;
            if (Controller._depthPhotograper != null) Controller._depthPhotograper.Render();
        }
    }

    public static float Wetting;
    public static float Intensity;
    public static ERainIntensity IntensityType;
    public static bool IsCameraUnderRain;

    private Transform _camera;
    private ScreenWater _screenWater;
    private RainScreenDrops _rainScreenDrops;
    public DepthPhotograper _depthPhotograper;
    public EFT.Weather.WetRenderer _wetRenderer;
    public Vector2 PuddleWaterLevel = new Vector2(0f, 0.95f);
    private AbstractStateSummer _state;

    private void Awake() => _state = new AbstractStateSummer(this);

    private void Update() => _state?.Update();

    public void CameraChanged()
    {
        if (CameraManager.Exist) _state?.CameraChanged(CameraManager.Instance);
    }
}

public partial class LayersMaskController
{
    public static LayerMask AudioControllerStepLayerMask = (LayerMask)(-1);
}

// Line casts into a fixed hit buffer.
public static partial class NonAllocLineCaster
{
    public static readonly RaycastHit[] _nearestRayHits = new RaycastHit[32];

    public static bool GetNearestHit(Vector3 from, Vector3 to, ref RaycastHit nearest, float distance, LayerMask mask)
    {
        int count = Physics.RaycastNonAlloc(from, (to - from).normalized, _nearestRayHits, distance, mask);
        bool found = false;
        for (int i = 0; i < count; i++)
            if (!found || _nearestRayHits[i].distance < nearest.distance) { nearest = _nearestRayHits[i]; found = true; }
        return found;
    }
}

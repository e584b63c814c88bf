// Stand-in for the game's assembly (Assembly-CSharp): the muzzle flash types (Systems.Effects and
// the global IMuzzleParticlePivot), only the members the ArenaMapPort client calls. Rendering is
// a no-op: a shot records its time and plays the jets' particle systems.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Systems.Effects;
using UnityEngine;

// Global on purpose: the explicit implementation in MuzzleManager is then named
// "IMuzzleParticlePivot.Play", the name the client binds.
public partial interface IMuzzleParticlePivot
{
    void Play(EMuzzleParticlePivot pivot, Transform pivotTransform);
}

namespace Systems.Effects
{
    public enum EMuzzleParticlePivot { }

    public partial class MuzzleJet : MonoBehaviour
    {
        [Serializable]
        public partial class Particle
        {
            public float Position;
            public float Size = 0.05f;
            public float AxisShift;
            public Vector3 RandomShift;
        }

        public float Chance = 1f;
        public Particle[] Particles = Array.Empty<Particle>();
        public Vector3 JetBounds;
    }

    public partial class MuzzleParticleContainer
    {
        public partial class ParticleData
        {
            public ParticleSystem System;
            public ParticleSystemRenderer Renderer;
        }

        public EMuzzleParticlePivot Pivot;
        public ParticleSystem RootParticleSystem;
        public List<ParticleData> MuzzleParticleData = new List<ParticleData>();

        public void Play(Transform pivotTransform)
        {
            if (RootParticleSystem == null) return;
            if (pivotTransform != null) RootParticleSystem.transform.SetPositionAndRotation(pivotTransform.position, pivotTransform.rotation);
            RootParticleSystem.Play(true);
        }
    }

    public partial class MuzzleEffect
    {
        public MuzzleParticleContainer[] CommonSystems = Array.Empty<MuzzleParticleContainer>();
    }

    // The scene's effects registry (Comfort.Common.Singleton<Effects>).
    public partial class Effects : MonoBehaviour
    {
        public MuzzleEffect MuzzleEffect = new MuzzleEffect();
    }

    public partial class MuzzleManager : MonoBehaviour, IMuzzleParticlePivot
    {
        private MuzzleJet[] __muzzleJets = Array.Empty<MuzzleJet>();
        public Material JetMaterial;
        public float ShotLength = 0.05f;
        public AnimationCurve MoveCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        public AnimationCurve JetLightCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        public float LastShotTime { get; private set; } = -1f;

        private void Awake() => __muzzleJets = GetComponentsInChildren<MuzzleJet>(true);

        // A shot: shows the jets that pass their chance for ShotLength.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shot(bool isVisible, float sqrCameraDistance)
        {
            LastShotTime = Time.time;
            foreach (var jet in __muzzleJets)
                if (jet != null) jet.gameObject.SetActive(isVisible && UnityEngine.Random.value <= jet.Chance);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IMuzzleParticlePivot.Play(EMuzzleParticlePivot pivot, Transform pivotTransform)
        {
            var effects = Comfort.Common.Singleton<Effects>.Instantiated ? Comfort.Common.Singleton<Effects>.Instance : null;
            if (effects == null) return;
            foreach (var container in effects.MuzzleEffect.CommonSystems)
                if (container != null && container.Pivot == pivot) container.Play(pivotTransform);
        }
    }
}

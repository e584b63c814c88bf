// Stand-in for the game's assembly (Assembly-CSharp), for the raid-start classes:
// the small physics prop (its sound type, which NoiseProbe.NoteProp reads, its collision message and its teardown, which PhysicsPropSoundRepairs
// and PhysicsPropTeardownRepairs patch) and the bots' stationary-weapon controller
// (AIStationaryControllerEnsurePrefix creates one).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EFT.Interactive
{
    /// <summary>A loose physics prop: a hit hard enough plays its impact sound.</summary>
    public partial class SmallPhysicsObject : MonoBehaviour
    {
        private int _impacts;

        /// <summary>The surface sound bank the prop plays its impacts from.</summary>
        public string SoundType = "Default";

        /// <summary>Impact sounds this prop has played (data: the mixer is a no-op).</summary>
        public int Impacts => _impacts;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null || collision.relativeVelocity.sqrMagnitude < 0.01f) return;
            if (!MonoBehaviourSingleton<BetterAudio>.Instantiated) return;
            _impacts++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            _impacts = 0;
        }
    }
}

namespace EFT
{
    /// <summary>The controller of the bots' stationary weapons on a map.</summary>
    public partial class AIStationaryController : MonoBehaviour { }
}

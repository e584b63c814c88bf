// Stand-in for the game's assembly (Assembly-CSharp): EFT.Player, the player body: its init, its
// position, health and the footstep surface query. Only the members the ArenaMapPort client calls.
using System;
using System.Runtime.CompilerServices;
using Audio.ClientAudioSettings;
using UnityEngine;

namespace EFT
{
    public partial class Player : MonoBehaviour
    {
        /// <summary>
        /// Finds the surface under the player's feet once Init has linked the MovementContext to
        /// this player and set the step mask. Before Init the mask is empty, so the ray hits
        /// nothing. The ray starts half the capsule height up (0.9 m at 1.8 m) and reaches 2.3 m
        /// down. CurrentSurface changes only on a collider that has a BaseBallistic.
        /// </summary>
        private LayerMask _stepLayerMask;
        private SurfaceSet _currentSet;
        private Audio.AmbientSubsystem.PlayerStepLayerAudioController _specificStepAudioController;
        private float _blindnessProtection;

        public Profile Profile { get; set; }
        public bool IsYourPlayer { get; set; }
        public PlayerHealthController HealthController { get; set; } = new PlayerHealthController();
        public MovementContext MovementContext { get; set; } = new MovementContext();
        public EnvironmentType Environment { get; set; }
        public bool IsUnderRoof { get; set; }
        public BaseBallistic.ESurfaceSound CurrentSurface { get; set; }
        public Transform Transform => transform;
        public Vector3 Position => transform.position;

        public event Action<float> OnBlindnessProtectionChanged;

        public float GetBlindnessProtection() => _blindnessProtection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(Quaternion rotation, string layerName, Profile profile)
        {
            transform.rotation = rotation;
            Profile = profile;
            MovementContext.Player = this;
            _stepLayerMask = LayersMaskController.AudioControllerStepLayerMask;
        }

        /// <summary>Casts down from the collider centre on the step mask: (hit, surface under the feet).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ValueTuple<bool, BaseBallistic.ESurfaceSound> CalculateMovementSurface()
        {
            Vector3 center = MovementContext.PlayerColliderCenter;
            float distance = MovementContext.CharacterController.height + 0.5f;
            if (Physics.Raycast(center, Vector3.down, out RaycastHit hit, distance, _stepLayerMask.value))
            {
                var ballistic = hit.collider != null ? hit.collider.GetComponent<BaseBallistic>() : null;
                if (ballistic != null) CurrentSurface = ballistic.SurfaceSound;
                return new ValueTuple<bool, BaseBallistic.ESurfaceSound>(true, CurrentSurface);
            }
            return new ValueTuple<bool, BaseBallistic.ESurfaceSound>(false, CurrentSurface);
        }
    }

    public partial class PlayerHealthController
    {
        public bool IsAlive { get; set; } = true;
    }

    /// <summary>The player's capsule (height in metres).</summary>
    public partial class CharacterControllerSpirit
    {
        public float height = 1.8f;
    }

    public partial class MovementContext
    {
        public Player Player;
        public CharacterControllerSpirit CharacterController = new CharacterControllerSpirit();
        public Vector3 PlayerColliderCenter => Player != null ? Player.Position + Vector3.up * (CharacterController.height * 0.5f) : Vector3.zero;
    }
}

// Stand-in for the game's assembly (Assembly-CSharp): EFT.Ballistics, a shot in flight and the
// ballistic colliders it hits. Only the members the ArenaMapPort client calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EFT.Ballistics
{
    public enum MaterialType { None, Concrete, Metal, Glass, Soil }
    public enum EHitType { Ballistic, Glass }

    /// <summary>A collider's ballistic material values.</summary>
    public partial class BallisticCollider : BaseBallistic
    {
        public MaterialType TypeOfMaterial;
        public int _presetId;
        public float PenetrationLevel;
        public float PenetrationChance;
        public float RicochetChance;
        public float FragmentationChance;
        public float TrajectoryDeviationChance;
        public float TrajectoryDeviation;
        public EHitType HitType;
        public int NetId;
    }

    public enum EShotState { Flying, Hit }

    /// <summary>A bullet in flight; HandleCollision records what it hit.</summary>
    public partial class Shot
    {
        public BallisticCollider _defaultHitBody;
        public Collider HitCollider;
        public BallisticCollider HittedBallisticCollider;
        public Vector3 HitPoint;
        public bool IsForwardHit;
        public EShotState BulletState = EShotState.Flying;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCollision(float distance, Vector3 hitPoint, Vector3 hitNormal)
        {
            HitPoint = hitPoint;
            IsForwardHit = Vector3.Dot(hitNormal, Vector3.up) <= 1f;
            HittedBallisticCollider = HitCollider != null ? HitCollider.GetComponent<BallisticCollider>() : null;
            if (HittedBallisticCollider == null) HittedBallisticCollider = _defaultHitBody;
            BulletState = EShotState.Hit;
        }
    }
}

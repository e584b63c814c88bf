// Stand-in for the game's assembly (Assembly-CSharp): EFT.Interactive, the triggers that act on
// players inside them. Only the members the ArenaMapPort client calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EFT.Interactive
{
    /// <summary>A trigger volume that damages the players standing in it.</summary>
    public partial class DamageTrigger : MonoBehaviour { }

    /// <summary>Barbed wire: a damage trigger that plays its sound bank when a player moves in it.</summary>
    public partial class BarbedWire : DamageTrigger
    {
        protected SoundBank _soundBank;
        private bool _lastUseOcclusion;
        private int _played;

        public virtual void PlaySound(bool useOcclusion = false)
        {
            if (_soundBank == null) return;
            _lastUseOcclusion = useOcclusion;
            _played++;
        }
    }
}

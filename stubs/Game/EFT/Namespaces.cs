// Stand-in for the game's assembly (Assembly-CSharp): namespaces the ArenaMapPort client imports,
// with the types it calls from them. Only the members the client calls.
using System;
using System.Collections.Generic;
using UnityEngine;


// A namespace exists in a referenced assembly only when a type is in it; the client imports these
// but calls nothing in them, so each holds one internal marker.
namespace EFT.Visual { internal static class NamespaceMarker { } }
namespace EFT.UI.Screens { internal static class NamespaceMarker { } }
namespace CommonAssets.Scripts.Game { internal static class NamespaceMarker { } }

namespace EFT.SynchronizableObjects
{
    /// <summary>The airdrop crate's synchronised object; ExfilSignals reads FlareSound.Clip by name.</summary>
    public partial class AirdropSynchronizableObject : MonoBehaviour
    {
        public partial class FlareSoundSettings { public AudioClip Clip; }

        public FlareSoundSettings FlareSound = new FlareSoundSettings();
    }
}


namespace EFT.EnvironmentEffect
{
    /// <summary>The environment (indoor/outdoor) manager of a location.</summary>
    public partial class EnvironmentManager : EnvironmentManagerBase { }
}

namespace EFT.PostEffects
{
    public partial class FrostbiteEffect : MonoBehaviour { }
}

namespace EFT.Settings.Graphics
{
    /// <summary>Draws the scene's VolumetricLight components for the camera it sits on.</summary>
    public partial class VolumetricLightRenderer : MonoBehaviour
    {
        public static readonly List<VolumetricLight> Lights = new List<VolumetricLight>();

        public static void AddLight(VolumetricLight light)
        {
            if (light != null && !Lights.Contains(light)) Lights.Add(light);
        }
    }
}

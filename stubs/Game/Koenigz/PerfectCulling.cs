// Stand-in for the game's assembly (Assembly-CSharp): Koenigz.PerfectCulling.EFT, the culling
// sampler of a location's scenes. Only the members the ArenaMapPort client calls; nothing is culled.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Koenigz.PerfectCulling.EFT
{
    public partial class PerfectCullingCrossSceneSampler : MonoBehaviour
    {
        public bool AutoCullingInitialized { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeAutoCulling()
        {
            AutoCullingInitialized = true;
        }
    }
}

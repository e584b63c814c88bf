// Stand-in for the post-processing package (UnityEngine.Rendering.PostProcessing) in the engine stand-in:
// the profile asset the game's level settings reference. It carries no effects of its own here.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed partial class PostProcessProfile : ScriptableObject
    {
    }
}

// Stand-in for the BrighterInteriors plugin: the client only checks that its plugin type
// (SevenBoldPencil.BrighterInteriors.Plugin) is loaded, and leaves it alone.
using BepInEx;

namespace SevenBoldPencil.BrighterInteriors
{
    [BepInPlugin("com.sevenboldpencil.brighterinteriors", "BrighterInteriors", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}

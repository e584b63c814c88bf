using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace ArenaMapPort.Client
{
    internal static partial class AnamorphicFlareTuning
    {
        /// <summary>
        /// Prefix on PrismEffects.OnRenderImage: for a relocated state, runs the camera's own
        /// BloomAndFlares pass once per frame on Prism's input, before Prism tonemaps it, and lets
        /// Prism go on with the flared image. The native slot then only copies (BeforeNativeFlare).
        /// </summary>
        private static bool BeforePrism(PrismEffects __instance, RenderTexture source, RenderTexture destination)
        {
            Original state;
            if (_rendering || _render == null || source == null || !BeforeTonemap.TryGetValue(__instance, out state))
                return true;
            BloomAndFlares effect = state.Effect;
            if (effect == null || !effect.enabled || state.RenderedFrame == Time.frameCount)
                return true;
            // Out of its slot the pass must not hand its output to the camera's SSAA target, so
            // its propagator is detached for this one call and put back after it.
            ref SSAAPropagator ssaa = ref Propagator(effect);
            SSAAPropagator saved = ssaa;
            RenderTexture flared = RenderTexture.GetTemporary(source.width, source.height, 0, source.format);
            _rendering = true;
            try
            {
                ssaa = null;
                _render(effect, source, flared);
                Graphics.Blit(flared, source);
                state.RenderedFrame = Time.frameCount;
            }
            finally
            {
                ssaa = saved;
                _rendering = false;
                RenderTexture.ReleaseTemporary(flared);
            }
            if (!state.RenderLogged)
            {
                state.RenderLogged = true;
                Plugin.Log.LogDebug("[Flare] relocated flare pass of component " + effect.GetInstanceID()
                    + " renders before Prism's tonemap (" + source.width + "x" + source.height
                    + (saved != null ? ", SSAA camera" : "") + ")");
            }
            return true;
        }
    }
}

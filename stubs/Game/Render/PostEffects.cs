// Stand-in for the game's assembly (Assembly-CSharp): PrismEffects (and the Prism / Prism.Utils
// namespaces), the image effects of UnityStandardAssets.ImageEffects (PostEffectsBase,
// SSAAPropagator, GlobalFog), BloomAndFlares, UltimateBloom and EFT.BlitDebug.DebugGraphics;
// only the members the ArenaMapPort client calls. Rendering is a no-op: passes copy the source
// to the destination and write their values into their materials.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Prism;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace EFT.BlitDebug
{
    // Blit entry point of the game's render passes.
    public static partial class DebugGraphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            Graphics.Blit(source, dest, mat, pass);
        }
    }
}

namespace Prism
{
    // Index order of the tonemap shader keywords.
    public enum TonemapType { Filmic = 0, RomB = 1, ACES = 2 }
    public enum BloomType { Simple }
}

namespace Prism.Utils
{
    // A saved PrismEffects setting set (a data store).
    public partial class PrismPreset : ScriptableObject { }
}

namespace UnityStandardAssets.ImageEffects
{
    public enum HDRBloomMode { Auto = 0, On = 1, Off = 2 }
    public enum LensflareStyle34 { Anamorphic = 1 }

    // Carries the camera's supersampling target to the effects of the camera.
    public partial class SSAAPropagator : MonoBehaviour { }

    public partial class PostEffectsBase : MonoBehaviour
    {
        private SSAAPropagator _ssaaPropagator;
        protected bool isSupported = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CheckResources() => isSupported;

        protected virtual void Start()
        {
            _ssaaPropagator = GetComponent<SSAAPropagator>();
            CheckResources();
        }

        protected Material CheckShaderAndCreateMaterial(Shader shader, Material material)
        {
            // A missing shader only clears isSupported here. Unity Standard Assets'
            // PostEffectsBase instead logs the missing shader and disables the component. This
            // stub also never checks shader.isSupported, where the Standard Assets version returns
            // null for an unsupported shader.
            if (shader == null) { isSupported = false; return null; }
            if (material != null && material.shader == shader) return material;
            return new Material(shader) { hideFlags = HideFlags.DontSave };
        }
    }

    public partial class GlobalFog : PostEffectsBase
    {
        public bool distanceFog = true;
        public bool useRadialDistance;
        public bool heightFog = true;
        public float startDistance;
        public Shader fogShader;
        private Material fogMaterial;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckResources()
        {
            fogMaterial = CheckShaderAndCreateMaterial(fogShader, fogMaterial);
            return isSupported;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (!CheckResources() || (!distanceFog && !heightFog))
            {
                Graphics.Blit(source, destination);
                return;
            }
            // Only the distance and fog-mode vectors are set, and a plain Blit is used. Standard
            // Assets' GlobalFog also sets the height, scene-fog, frustum-corner and
            // camera-position parameters and draws its own frustum quad.
            fogMaterial.SetVector("_DistanceParams", new Vector4(-Mathf.Max(startDistance, 0f), 0f, 0f, 0f));
            fogMaterial.SetVector("_SceneFogMode", new Vector4((int)RenderSettings.fogMode, useRadialDistance ? 1 : 0, 0, 0));
            Graphics.Blit(source, destination, fogMaterial, (distanceFog && heightFog) ? 0 : distanceFog ? 1 : 2);
        }
    }
}

public partial class BloomAndFlares : PostEffectsBase
{
    public bool lensflares = true;
    public LensflareStyle34 lensflareMode = LensflareStyle34.Anamorphic;
    public HDRBloomMode hdr = HDRBloomMode.Auto;
    public float sepBlurSpread = 1.5f;
    public float bloomThreshold = 0.5f;
    public float bloomIntensity = 1f;
    public int bloomBlurIterations = 2;
    public float lensflareIntensity = 1f;
    public float lensflareThreshold = 0.3f;
    public float hollyStretchWidth = 3.5f;
    public int hollywoodFlareBlurIterations = 2;
    public Color flareColorA = new Color(0.4f, 0.4f, 0.8f, 0.75f);
    public Shader hollywoodFlaresShader;
    public Material hollywoodFlaresMaterial;

    public override bool CheckResources()
    {
        hollywoodFlaresMaterial = CheckShaderAndCreateMaterial(hollywoodFlaresShader, hollywoodFlaresMaterial);
        return isSupported;
    }

    // Bloom pass; with anamorphic lens flares on, the bright parts are first seeded into a
    // quarter-size texture through the flare material's pass 2, then stretched.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (!CheckResources())
        {
            Graphics.Blit(source, destination);
            return;
        }
        if (lensflares && lensflareMode == LensflareStyle34.Anamorphic && hollywoodFlaresMaterial != null)
        {
            RenderTexture seed = RenderTexture.GetTemporary(source.width / 4, source.height / 4, 0, source.format);
            hollywoodFlaresMaterial.SetVector("_Threshhold", new Vector4(lensflareThreshold, 1f / (1f - lensflareThreshold), 0f, 0f));
            hollywoodFlaresMaterial.SetFloat("stretchWidth", hollyStretchWidth);
            EFT.BlitDebug.DebugGraphics.Blit(source, seed, hollywoodFlaresMaterial, 2);
            // The seed texture is released unused, and the image is copied unchanged below.
            // Standard Assets' BloomAndFlares instead blurs and stretches the seed and adds the
            // bloom and flares into the result.
            RenderTexture.ReleaseTemporary(seed);
        }
        Graphics.Blit(source, destination);
    }
}

public partial class UltimateBloom : MonoBehaviour
{
    public bool m_UseAnamorphicFlare;
}

public partial class PrismEffects : MonoBehaviour
{
    public bool useBloom;
    public BloomType bloomType;
    public float bloomIntensity = 0.1f;
    public float bloomThreshold = 0.01f;
    public int bloomDownsample = 2;
    public int bloomBlurPasses = 4;
    public bool bloomUseScreenBlend;
    public bool useBloomStability;
    public bool useLensDirt;
    public float dirtIntensity = 1f;
    public bool useVignette;
    public bool useExposure;
    public float exposureMiddleGrey = 0.12f;
    public float exposureLowerLimit = -6f;
    public float exposureUpperLimit = 6f;
    public float exposureSpeed = 6f;
    public bool useTonemap;
    public TonemapType tonemapType = TonemapType.RomB;
    public Vector3 toneValues = new Vector3(-1f, 2.72f, 0.15f);
    public Vector3 secondaryToneValues = Vector3.zero;
    public bool isChildPrism;
    public PrismEffects m_MasterEffectExposure;
    public Material m_Material;
    public Material m_Material2;
    public RenderTexture AdaptationTexture;

    // Writes the current settings into the two pass materials.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShaderValues()
    {
        if (m_Material == null) return;
        m_Material.SetFloat("_ExposureMiddleGrey", exposureMiddleGrey);
        m_Material.SetFloat("_ExposureLowerLimit", exposureLowerLimit);
        m_Material.SetFloat("_ExposureUpperLimit", exposureUpperLimit);
        m_Material.SetVector("_ToneParams", toneValues);
        m_Material.SetVector("_SecondaryToneParams", secondaryToneValues);
        if (m_Material2 != null) m_Material2.SetFloat("_ExposureSpeed", exposureSpeed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRenderImageInternal(RenderTexture source, RenderTexture destination)
    {
        UpdateShaderValues();
        if (m_Material != null) Graphics.Blit(source, destination, m_Material, 0);
        else Graphics.Blit(source, destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        OnRenderImageInternal(source, destination);
    }
}

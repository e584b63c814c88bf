// Stand-in for the Unity engine's uGUI (UnityEngine.UI) and Canvas: components as data, nothing is
// laid out or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has ScreenSpaceCamera (1); this stub leaves it out.
    /// </summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        WorldSpace = 2
    }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity's Image.Type also has Tiled and Filled, absent here.
        /// </summary>
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        private Sprite m_OverrideSprite;

        public Sprite sprite { get; set; }
        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : sprite;
            set => m_OverrideSprite = value;
        }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class AspectRatioFitter : EventSystems.UIBehaviour
    {
        public enum AspectMode
        {
            None = 0,
            EnvelopeParent = 4
        }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }
}

// Stand-in for UnityEngine.UI: graphics, text, images, buttons and effects as plain components (no drawing).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr pointer) { }
        public bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas { get { Canvas top = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) top = c; } return top; } }
        public bool isRootCanvas => rootCanvas == this;
        /// <summary>
        /// Empty in this stub. Unity's ForceUpdateCanvases runs pending layout and geometry updates
        /// of all canvases.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public partial class CanvasRenderer : Component
    {
        public void SetAlpha(float a) { Alpha = a; }
        public float GetAlpha() => Alpha;
        private float Alpha = 1f;
    }

}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        /// <summary>
        /// In this stub both fades act at once on color. Unity tweens the CanvasRenderer's color
        /// over the duration instead, and CrossFadeColor here also ignores useAlpha.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
        public void CrossFadeColor(Color target, float duration, bool ignoreTimeScale, bool useAlpha) => color = target;
        /// <summary>
        /// These dirty marks are empty here. In Unity they queue the graphic for a rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        protected virtual void Awake() { if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }
    }

    public partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => _override ?? sprite; set => _override = value; }
        private Sprite _override;
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float alphaHitTestMinimumThreshold { get; set; }
        /// <summary>
        /// Takes the sprite's pixel size as is, so a 64×32 sprite gives 64×32. Unity divides by the
        /// pixels-per-unit ratio and sizes from overrideSprite.
        /// </summary>
        public void SetNativeSize() { if (sprite != null) rectTransform.sizeDelta = sprite.rect.size; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public partial class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool alignByGeometry { get; set; }
        /// <summary>
        /// These are estimates, where Unity measures with the font. "Hello" at size 14 gives 5 × 14
        /// × 0.5 = 35 wide and 14 × 1.2 = 16.8 high, whatever the font, wrapping or line spacing.
        /// </summary>
        public float preferredWidth => (text?.Length ?? 0) * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f;
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        /// <summary>Also false under a CanvasGroup that is not interactable (up to one that ignores its parents).</summary>
        public bool IsInteractable()
        {
            if (!interactable || !isActiveAndEnabled) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && !g.interactable) return false;
                if (g && g.ignoreParentGroups) break;
            }
            return true;
        }
        public virtual void Select() { }
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A click as the event system delivers it: only on an active, interactable button.</summary>
        public void Press() { if (IsInteractable()) onClick.Invoke(); }
    }

    public partial class BaseMeshEffect : UIBehaviour { }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public partial class Outline : Shadow { }
}

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname);
        /// <summary>
        /// This stub always returns one fixed name, where Unity lists the installed fonts.
        /// CreateDynamicFontFromOSFont above also ignores size.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
    }

    public partial class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; DeclareProperties(shader?.PropertyNames ?? Shader.PropertiesOf(shader?.name)); }
        public Material(Material source) { shader = source?.shader; color = source?.color ?? Color.white; CopyProperties(source); }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public partial class Shader : Object
    {
        /// <summary>
        /// Never null here: any name gives a new shader, where Unity returns null for a shader it
        /// can't find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAFloat = 20 }

    public partial class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = new Color32[Math.Max(0, width * height)];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public TextureFormat format { get; private set; }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(new Color32(255, 255, 255, 255), 16))); return t; } }
        public static Texture2D blackTexture => new(4, 4);

        /// <summary>
        /// This stub always clamps, so (-3, 99) on a 4×4 texture reads (0, 3). Unity clamps or
        /// repeats by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels.Length == 0 ? Color.clear : _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Color[] GetPixels() => System.Array.ConvertAll(_pixels, p => (Color)p);
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i]; }
        /// <summary>
        /// Apply does nothing here. In Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);
    }

    public enum SpriteMeshType { FullRect, Tight }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new() { texture = texture, rect = rect, pivot = pivot * rect.size, pixelsPerUnit = pixelsPerUnit, border = border, name = texture?.name ?? "" };
    }
}

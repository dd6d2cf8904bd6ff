using UnityEngine;
using UnityEngine.UI;

namespace ModHub.Core
{
    /// <summary>
    /// Building blocks of the ModHub app's screens: texts, cards and rounded (pill) backgrounds in the app's colours.
    /// </summary>
    internal static class ModHubUI
    {
        internal static readonly Color TextWhite = new(0.95f, 0.95f, 0.97f, 1f);
        internal static readonly Color TextGray = new(0.62f, 0.62f, 0.68f, 1f);
        internal static readonly Color Purple = new(0.62f, 0.42f, 0.95f, 1f);
        internal static readonly Color Background = new(0.07f, 0.07f, 0.09f, 0.97f);
        internal static readonly Color CardBg = new(0.12f, 0.12f, 0.15f, 1f);
        internal static readonly Color SettingBg = new(0.17f, 0.17f, 0.21f, 1f);
        internal static readonly Color On = new(0.3f, 0.7f, 0.4f, 1f);
        internal static readonly Color Off = new(0.35f, 0.35f, 0.4f, 1f);

        private const int PillSize = 32;

        /// <summary>
        /// A white rounded rectangle, 9-sliced so it stretches to any size. Set by <see cref="InitSprites"/>.
        /// </summary>
        internal static Sprite PillSprite { get; private set; }

        internal static void InitSprites()
        {
            if (PillSprite != null) return;

            var tex = new Texture2D(PillSize, PillSize, TextureFormat.RGBA32, false) { name = "ModHubPill" };
            var radius = PillSize / 2f;
            var pixels = new Color[PillSize * PillSize];
            for (int y = 0; y < PillSize; y++)
            for (int x = 0; x < PillSize; x++)
            {
                // Distance from the pixel centre to the circle centre, feathered over one pixel.
                var dx = x + 0.5f - radius;
                var dy = y + 0.5f - radius;
                var alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                pixels[y * PillSize + x] = new Color(1f, 1f, 1f, alpha);
            }
            tex.SetPixels(pixels);
            tex.Apply();

            var border = radius - 1f;
            PillSprite = Sprite.Create(tex, new Rect(0, 0, PillSize, PillSize), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        /// <summary>
        /// An empty UI object under the parent.
        /// </summary>
        internal static GameObject CreateElement(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static Text CreateText(string text, Transform parent, Font font, int size, FontStyle style)
        {
            var label = CreateElement("Text", parent).AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = size;
            label.fontStyle = style;
            label.color = TextWhite;
            label.alignment = TextAnchor.MiddleLeft;
            return label;
        }

        /// <summary>
        /// A rounded panel of the given height in a vertical list.
        /// </summary>
        internal static GameObject CreateCard(string name, Transform parent, float height, Color background)
        {
            InitSprites();
            var card = CreateElement(name, parent);
            var image = card.AddComponent<Image>();
            image.sprite = PillSprite;
            image.type = Image.Type.Sliced;
            image.color = background;
            card.GetComponent<RectTransform>().sizeDelta = new Vector2(0, height);
            card.AddComponent<LayoutElement>().minHeight = height;
            return card;
        }
    }
}

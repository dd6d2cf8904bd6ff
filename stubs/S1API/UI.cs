// Stand-in for S1API's UI builders (S1API.UI.UIFactory): panels, texts and labelled buttons as plain UI objects.
using UnityEngine;
using UnityEngine.UI;

namespace S1API.UI
{
    public static class UIFactory
    {
        /// <summary>A panel with a background Image; fullAnchor stretches it over its parent.</summary>
        public static GameObject Panel(string name, Transform parent, Color bgColor, Vector2? anchorMin = null, Vector2? anchorMax = null, bool fullAnchor = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            if (fullAnchor) { anchorMin = Vector2.zero; anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }
            if (anchorMin.HasValue) rt.anchorMin = anchorMin.Value;
            if (anchorMax.HasValue) rt.anchorMax = anchorMax.Value;
            go.AddComponent<Image>().color = bgColor;
            return go;
        }

        public static Text Text(string name, string text, Transform parent, int size = 14, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.text = text; t.fontSize = size; t.alignment = anchor; t.fontStyle = style;
            return t;
        }

        /// <summary>A button of the given size with a coloured background and a centred label child "Label".</summary>
        public static (GameObject, Button, Text) RoundedButtonWithLabel(string name, string label, Transform parent, Color bgColor, float width, float height, int fontSize, Color textColor)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
            var image = go.AddComponent<Image>();
            image.color = bgColor;
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            var text = Text("Label", label, go.transform, fontSize, TextAnchor.MiddleCenter);
            text.color = textColor;
            return (go, button, text);
        }
    }
}

// Stand-in for the game's map points of interest (Il2CppScheduleOne.Map.POI) and the HUD compass (CompassManager).
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    /// <summary>A point the phone map shows at its object's position, with a label.</summary>
    public partial class POI : MonoBehaviour
    {
        public string MainText;
        public void SetMainText(string text) => MainText = text;
    }
}

namespace Il2CppScheduleOne.UI.Compass
{
    public partial class CompassManager : Singleton<CompassManager>
    {
        public sealed class Element
        {
            public Transform Transform;
            public RectTransform Rect;
            public bool Visible;
        }

        public readonly List<Element> Elements = new();

        public Element AddElement(Transform transform, RectTransform contentRectTransform, bool visible = true)
        {
            var e = new Element { Transform = transform, Rect = contentRectTransform, Visible = visible };
            Elements.Add(e);
            return e;
        }

        public void RemoveElement(Element el) => Elements.Remove(el);
    }
}

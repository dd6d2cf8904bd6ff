// Stand-in for more of Unity's immediate-mode GUI: the layout scroll view with both scrollbar styles, the bordered DrawTexture,
// the scrollbar thumb style, and window dragging (GUI.DragWindow moves the window GUI.Window returns).
namespace UnityEngine
{
    public static partial class GUILayout
    {
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
    }

    public partial class GUISkin
    {
        public GUIStyle horizontalScrollbarThumb { get; set; } = new() { name = "horizontalscrollbarthumb" };
    }

    public static partial class GUI
    {
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) => DrawTexture(position, image);

        private static int _windowId = -1, _draggedWindowId = -1;
        private static Vector2 _windowMove;

        /// <summary>A press inside the drag area starts dragging the current window; drags move it until the release.</summary>
        private static void Drag(Rect position)
        {
            var e = Event.current;
            if (e == null) return;
            if (e.type == EventType.MouseDown && position.Contains(LocalMouse())) { _draggedWindowId = _windowId; e.Use(); }
            else if (e.type == EventType.MouseDrag && _draggedWindowId == _windowId) { _windowMove += e.delta; e.Use(); }
            else if (e.type == EventType.MouseUp && _draggedWindowId == _windowId) { _draggedWindowId = -1; e.Use(); }
        }
    }
}

// Stand-in for UI raycasting (UnityEngine.UI.GraphicRaycaster, UnityEngine.EventSystems pointer data and results): every active raycast-target graphic under the canvas is hit.
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial class PointerEventData
    {
        public Vector2 position { get; set; }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class GraphicRaycaster : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Raycast(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> resultAppendList)
        {
            foreach (var g in GetComponentsInChildren<Graphic>())
                if (g.raycastTarget) resultAppendList.Add(new RaycastResult { gameObject = g.gameObject });
        }
    }
}

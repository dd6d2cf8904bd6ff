// Stand-in for UnityEngine.UI layout components: the sizes they hold (no layout pass).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
    }
}

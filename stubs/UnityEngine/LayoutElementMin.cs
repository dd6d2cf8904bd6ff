// Stand-in for UnityEngine.UI.LayoutElement's minimum height (a value only; no layout pass).
namespace UnityEngine.UI
{
    public partial class LayoutElement
    {
        public float minHeight { get; set; } = -1f;
    }
}

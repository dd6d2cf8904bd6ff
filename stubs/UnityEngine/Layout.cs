// Stand-in for Unity UI's layout components (layout groups, LayoutElement): settings held as values, no layout pass.
namespace UnityEngine.UI
{
    public partial class LayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class LayoutElement : EventSystems.UIBehaviour
    {
        public float preferredHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
    }
}

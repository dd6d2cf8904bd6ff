// Stand-in for Unity's cursor state: lock mode and visibility.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }
}

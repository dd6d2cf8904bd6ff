// Stand-in for Unity's hardware cursor (UnityEngine.Cursor): visibility and lock state as plain values.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

// Stand-in for ScriptableObject.CreateInstance by an Il2Cpp type (as IL2CPP mods call it).
namespace UnityEngine
{
    public partial class ScriptableObject
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => CreateInstance(type.ManagedType);
    }
}

// Stand-in for Il2CppInterop namespaces that parts import without calling a type in them (each needs one type to exist).
namespace Il2CppInterop.Runtime.Runtime { public static class ImportedNamespace { } }
namespace Il2CppInterop.Runtime.InteropTypes.Fields { public static class ImportedNamespace { } }

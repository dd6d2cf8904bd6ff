// Stand-in for game namespaces that parts import without calling a type in them (each needs one type to exist).
namespace Il2CppScheduleOne.UI.Phone.Settings { public static class ImportedNamespace { } }
namespace Il2CppScheduleOne.UI.Input { public static class ImportedNamespace { } }
namespace Il2CppScheduleOne.Equipping { public static class ImportedNamespace { } }
namespace Il2CppScheduleOne.InteractionSelector { public static class ImportedNamespace { } }
namespace Il2CppScheduleOne.Navigation { public static class ImportedNamespace { } }
namespace Il2CppScheduleOne.ObjectScripts { public static class ImportedNamespace { } }
namespace Il2CppFishNet.Broadcast { public static class ImportedNamespace { } }
namespace Il2CppFishNet.Object.Synchronizing { public static class ImportedNamespace { } }
namespace Il2CppFishNet.Serializing.Helping { public static class ImportedNamespace { } }
namespace Il2CppGameKit.Utilities { public static class ImportedNamespace { } }
namespace Il2CppNewtonsoft.Json.Linq { public static class ImportedNamespace { } }
namespace Il2Cpp { public static class ImportedNamespace { } }

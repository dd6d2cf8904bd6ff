// Stand-in for Il2CppSystem.IO (File, Path) of the IL2CPP game: the managed file system.
namespace Il2CppSystem.IO
{
    public static partial class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
    }

    public static partial class Path
    {
        public static string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
    }
}

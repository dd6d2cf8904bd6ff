/*
 * Identity constants for the mod; MOD_ID also names the Harmony instance and the config file.
 */
namespace PhoneWallpaper
{
    public static class ModInfo
    {
        public const string MOD_ID = "PhoneWallpaper";
        public const string MOD_NAME = "Phone Wallpaper";
        public const string MOD_VERSION = "1.1.4";
        public const string MOD_AUTHOR = "Seltarix";
    }
}

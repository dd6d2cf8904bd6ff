/*
 * Defines the mod's MelonPreferences category and its entries and binds them to a config file in
 * the UserData folder. InitializeConfig must run before any entry's Value is read, because the
 * static fields stay null until then.
 */
using MelonLoader;
using MelonLoader.Utils;
using System.IO;

namespace PhoneWallpaper
{
    internal static class PhoneWallpaperConfig
    {
        internal static MelonPreferences_Entry<bool> ShowHint;
        internal static MelonPreferences_Entry<bool> DarkMode;
        internal static MelonPreferences_Entry<bool> CenteredMSG;
        internal static MelonPreferences_Entry<bool> ColorMode;
        internal static MelonPreferences_Entry<string> Wallpaper;
        internal static MelonPreferences_Entry<int> WallpaperOpacity;
        internal static MelonPreferences_Entry<int> AppOpacity;

        internal static MelonPreferences_Category MyCategory;
        internal static void InitializeConfig()
        {
            MyCategory = MelonPreferences.CreateCategory("Phone Wallpaper");
            ShowHint = MyCategory.CreateEntry("Hint", true, null, "If text hint should be shown or hidden.");
            DarkMode = MyCategory.CreateEntry("DarkMode", true, "Dark Mode", "If UI should be dark mode or default color.");
            CenteredMSG = MyCategory.CreateEntry("CenteredMSG", true, "Centered MSG", "If message header should be centered or not.");
            ColorMode = MyCategory.CreateEntry("ColorMode", true, "Color Mode", "If color correction should be added to UI elements or not.");
            Wallpaper = MyCategory.CreateEntry("Wallpaper", "phonewallpaper.png", null, "Name of the image to load.");
            // Opacities are stored as ints with a default of 100; no range is enforced here.
            WallpaperOpacity = MyCategory.CreateEntry("WallpaperOpacity", 100, "Wallpaper Opacity", "Opacity to set the wallpaper.");
            AppOpacity = MyCategory.CreateEntry("AppOpacity", 100, "App Opacity", "Opacity to set the app icons.");

            // Resolves to UserData/PhoneWallpaper.cfg, named after ModInfo.MOD_ID.
            string fileLocation = Path.Combine(MelonEnvironment.UserDataDirectory, $"{ModInfo.MOD_ID}.cfg");
            MyCategory.SetFilePath(fileLocation);
            // An existing file overrides the defaults above; on first run the defaults are written
            // out so the file exists for editing.
            if (File.Exists(fileLocation))
            {
                MyCategory.LoadFromFile(false);
                return;
            }
            MyCategory.SaveToFile(false);
        }
    }
}

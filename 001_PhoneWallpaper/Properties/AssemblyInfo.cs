using MelonLoader;
using PhoneWallpaper;

[assembly: MelonInfo(typeof(PhoneWallpaper.PhoneWallpaper), ModInfo.MOD_NAME, ModInfo.MOD_VERSION, ModInfo.MOD_AUTHOR)]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: HarmonyDontPatchAll]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]

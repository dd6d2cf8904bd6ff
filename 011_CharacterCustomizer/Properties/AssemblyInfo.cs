using CharacterCustomizer;
using MelonLoader;

[assembly: MelonInfo(typeof(CharacterCustomizer.CharacterCustomizer), ModInfo.MOD_NAME, ModInfo.MOD_VERSION, ModInfo.MOD_AUTHOR, ModInfo.MOD_URL)]
[assembly: MelonGame(ModInfo.GAME_AUTHOR, ModInfo.GAME_NAME)]
[assembly: HarmonyDontPatchAll]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]

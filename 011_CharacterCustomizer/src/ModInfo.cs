/*
 * Constants naming the mod and the game; MOD_ID also keys the Harmony instance in
 * CharacterCustomizer.
 */
#region Namespaces

using CharacterCustomizer;

#endregion

namespace CharacterCustomizer
{
    public static class ModInfo
    {
        public const string MOD_ID = "CharacterCustomizer";
        public const string MOD_NAME = "Character Customizer";
        public const string MOD_VERSION = "1.0.5";
        public const string MOD_AUTHOR = "Seltarix";
        public const string MOD_URL = "https://www.nexusmods.com/schedule1/mods/930";
        public const string GAME_AUTHOR = "TVGS";
        public const string GAME_NAME = "Schedule I";
    }
}

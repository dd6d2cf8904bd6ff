/*
 * Registers a console command through CustomCommandsFramework's attribute; running it opens the
 * character creator in manual mode through Helper.OpenCharacterCreator.
 */
#region Namespaces

using CustomCommandsFramework;

#endregion

namespace CharacterCustomizer
{
    #region Commands

    internal static class Command
    {
        [CustomCommand(
            "charactercustomizer",
            "charactercustomizer",
            "Opens the character creator menu.",
            false
        )]
        private static void OpenMenu()
        {
            Helper.OpenCharacterCreator();
        }
    }

    #endregion
}

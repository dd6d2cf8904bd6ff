using MelonLoader;
using TheRegulars.Phone.Kit;

namespace TheRegulars.Phone;

/// <summary>
/// Wires the app into the game. The entry point stays this small so it does not have to know what the UI looks like;
/// everything below it is owned by the app.
/// </summary>
public static class PhoneSupport
{
    /// <summary>
    /// Whether anything needs installing is left to the installer.
    /// </summary>
    public static void Init() => KitPhoneAppInstaller.InstallIfNeeded();
}

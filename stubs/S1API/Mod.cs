// Stand-in for S1API as a mod: once the gameplay scene is up it installs every PhoneApp found in the loaded mods on the game's phone.
using MelonLoader;

[assembly: MelonInfo(typeof(S1API.S1APIMod), "S1API", "1.0.0", "stand-in")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace S1API
{
    public class S1APIMod : MelonMod
    {
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            if (sceneName == "Main") Phone.PhoneApps.InstallAll();
        }
    }
}

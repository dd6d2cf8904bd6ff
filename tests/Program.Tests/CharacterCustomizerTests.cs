using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.CharacterCreator;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Program.Tests;

public class CharacterCustomizerTests
{
    private static TestHost Start(bool withFramework = true)
    {
        var mods = withFramework
            ? new[] { typeof(CharacterCustomizer.ModInfo).Assembly, typeof(CustomCommandsFramework.CustomNotification).Assembly }
            : new[] { typeof(CharacterCustomizer.ModInfo).Assembly };
        // The second argument lists the framework file as present. Without it the mod logs it
        // missing and patches nothing.
        var t = new TestHost(mods, withFramework ? new[] { "CustomCommandsFramework.dll" } : Array.Empty<string>());
        t.Host.Start();
        return t;
    }

    private static CharacterCreatorInterface Interface => CharacterCreator.instance.Interface;

    [Fact]
    public void Command_fades_to_black_opens_the_creator_and_hides_the_player()
    {
        using var t = Start();
        t.Host.Submit("charactercustomizer");
        // The overlay shows at once. The creator opens only after the fade, about half a second
        // later, and the overlay is gone again by about 0.85 s.
        Assert.True(BlackOverlay.Instance.isShown);
        t.Host.RunFor(0.55f);
        Assert.True(CharacterCreator.instance.IsOpen);
        Assert.False(Player.Local.IsVisible);
        t.Host.RunFor(0.3f);
        Assert.False(BlackOverlay.Instance.isShown);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Settings_button_shows_only_in_a_loaded_game_and_opens_the_creator()
    {
        // The host is initialised and scenes are loaded by hand, so the menu scene can be checked
        // before the game scene.
        using var t = new TestHost(new[] { typeof(CharacterCustomizer.ModInfo).Assembly, typeof(CustomCommandsFramework.CustomNotification).Assembly }, "CustomCommandsFramework.dll");
        t.Host.Initialize();
        t.Host.LoadScene("Menu");
        // Two frames give the mod time to add its button after a scene loads.
        t.Host.Frames(2);
        Assert.False(GameObject.Find("CharacterCustomizer"));
        t.Host.LoadScene("Main");
        t.Host.Frames(2);
        var cc = GameObject.Find("CharacterCustomizer");
        Assert.True(cc);
        Assert.Equal(UnityEngine.Object.FindObjectOfType<SettingsScreen>().transform, cc.transform.parent);
        PauseMenu.Instance.Pause();
        cc.GetComponentInChildren<Button>().Press();
        // Pressing the button unpauses the game before the creator opens.
        Assert.False(PauseMenu.Instance.IsPaused);
        t.Host.RunFor(0.6f);
        Assert.True(CharacterCreator.instance.IsOpen);
    }

    [Fact]
    public void Creator_title_reads_customize_appearance()
    {
        using var t = Start();
        t.Host.Submit("charactercustomizer");
        t.Host.RunFor(0.6f);
        var title = Interface.transform.Find("Title Background/Title Label").GetComponent<TextMeshProUGUI>();
        Assert.Contains("Customize Appearance", title.text);
    }

    [Fact]
    public void Opened_by_the_mod_clears_clothing_and_skips_window_five()
    {
        using var t = Start();
        // The index is preset to 3 to show that opening through the mod resets it to 0.
        Interface._openWindowIndex = 3;
        t.Host.Submit("charactercustomizer");
        t.Host.RunFor(0.6f);
        var clothing = CharacterCreator.instance._currentState.Appearance.Clothing;
        Assert.False(clothing.ContainsKey("Top") || clothing.ContainsKey("Bottom") || clothing.ContainsKey("Shoes"));
        Assert.Equal(0, Interface._openWindowIndex);
        Assert.False(Interface._backButton.gameObject.activeSelf);
        // Window 5 is skipped both ways: next from 4 goes to 6, and back from 6 goes to 4. Window
        // 6 is last, so next is hidden there.
        for (int i = 0; i < 4; i++) Interface._nextButton.Press();
        Assert.Equal(4, Interface._openWindowIndex);
        Interface._nextButton.Press();
        Assert.Equal(6, Interface._openWindowIndex);
        Assert.False(Interface._nextButton.gameObject.activeSelf);
        Interface._backButton.Press();
        Assert.Equal(4, Interface._openWindowIndex);
        Assert.True(Interface._nextButton.gameObject.activeSelf);
        for (int i = 0; i < 4; i++) Interface._backButton.Press();
        Assert.Equal(0, Interface._openWindowIndex);
        Assert.False(Interface._backButton.gameObject.activeSelf);
    }

    [Fact]
    public void Opened_by_the_game_keeps_clothing_and_window_five()
    {
        using var t = Start();
        // Opened through the game's own Open, the clothing is kept and window 5 is reachable.
        CharacterCreator.instance.Open();
        Assert.True(CharacterCreator.instance._currentState.Appearance.Clothing.ContainsKey("Top"));
        for (int i = 0; i < 5; i++) Interface.Next();
        Assert.Equal(5, Interface._openWindowIndex);
    }

    [Fact]
    public void Closing_applies_the_look_shows_the_player_and_releases_the_camera()
    {
        using var t = Start();
        t.Host.Submit("charactercustomizer");
        t.Host.RunFor(0.9f);
        var edited = CharacterCreator.instance._currentState.Appearance;
        var camera = PlayerCamera.Instance;
        Assert.True(camera.FOVOverridden && camera.TransformOverridden);
        Interface.Close();
        t.Host.RunFor(0.6f);
        // The edited appearance object itself becomes the player's appearance.
        Assert.Same(edited, Player.Local.CurrentAppearance);
        Assert.True(Player.Local.Clothing.RefreshCount > 0);
        Assert.True(Player.Local.IsVisible);
        Assert.False(camera.FOVOverridden || camera.TransformOverridden);
        Assert.False(CharacterCustomizer.Helper.IsManual);
    }

    [Fact]
    public void Menu_resets_and_deinitialising_unpatches()
    {
        // This is not a using declaration, because disposal is what the test checks. Disposing
        // unloads the mod and removes its Harmony patches.
        var t = Start();
        t.Host.Submit("charactercustomizer");
        t.Host.RunFor(0.6f);
        var text = typeof(CharacterCustomizer.CharacterCreatorMenuPatch).GetField("characterCreatorText", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.NotNull(text.GetValue(null));
        // Loading the menu scene drops the cached title text.
        t.Host.LoadScene("Menu");
        Assert.Null(text.GetValue(null));
        var awake = AccessTools.Method(typeof(CharacterCreatorInterface), nameof(CharacterCreatorInterface.Awake));
        Assert.Contains(Harmony.GetPatchInfo(awake).Owners, o => o == CharacterCustomizer.ModInfo.MOD_ID);
        t.Dispose();
        Assert.True(Harmony.GetPatchInfo(awake) == null || !Harmony.GetPatchInfo(awake).Owners.Contains(CharacterCustomizer.ModInfo.MOD_ID));
        Assert.Contains(t.Log, l => l.Contains("Unloaded!"));
    }

    [Fact]
    public void Without_the_framework_nothing_is_patched()
    {
        using var t = Start(withFramework: false);
        Assert.True(t.Logged("CustomCommandsFramework.dll is missing"));
        var awake = AccessTools.Method(typeof(CharacterCreatorInterface), nameof(CharacterCreatorInterface.Awake));
        Assert.True(Harmony.GetPatchInfo(awake) == null || Harmony.GetPatchInfo(awake).Owners.Count == 0);
    }
}

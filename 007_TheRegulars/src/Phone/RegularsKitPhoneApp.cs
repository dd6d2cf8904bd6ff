/*
 * Registers the app with the phone kit: it supplies the name, label, vertical orientation and
 * icon, builds the UI through AppShell when the kit creates the container, and shuts the shell
 * down when the app is destroyed. Each hook catches and logs its own exceptions. A failed build
 * shows an error label in place of an empty container, and a failed back-step still falls through
 * to the kit's default exit.
 */
using System;
using DevUtilities = Il2CppScheduleOne.DevUtilities;
using GamePhone = Il2CppScheduleOne.UI.Phone.Phone;
using MelonLoader;
using TheRegulars.Phone.Kit;
using UnityEngine;

namespace TheRegulars.Phone;

internal sealed class RegularsKitPhoneApp : KitPhoneApp
{
    protected override string AppName => "TheRegulars_App";
    protected override string IconLabel => "Regulars";
    protected override KitOrientation Orientation => KitOrientation.Vertical;
    protected override Sprite IconSprite => Sprites.Icon("app");

    protected override void OnCreatedUI(GameObject container)
    {
        try
        {
            // IsShowing is passed as a delegate, not as a value, so each call re-checks the
            // current state.
            AppShell.Build(container, IsShowing);
        }
        catch (Exception e)
        {
            AppLog.Error("kit.build", e);
            // Falls back to a plain error label in the same container. Failures while drawing it
            // are logged and swallowed too.
            ShowLoadError(container);
        }
    }

    protected override void OnDestroyed()
    {
        try
        {
            AppShell.Shutdown();
        }
        catch (Exception e)
        {
            AppLog.Error("kit.shutdown", e);
        }
    }

    // The toolkit's default closes the handset. While the app can step back itself, the back button does that
    // instead, and only closes the handset when there is nothing left to go back to.
    internal override void Exit(KitExitAction exit)
    {
        try
        {
            // Only an exit that nothing has claimed yet, and only while the handset is open on
            // this app, is offered to the shell. When the shell handles it, the exit is marked
            // used and base is skipped, so the handset stays open.
            if (exit is { Used: false } && IsShowing())
            {
                var shell = AppShell.Current;
                if (shell != null && shell.HandleBack()) { exit.Used = true; return; }
            }
        }
        catch (Exception e)
        {
            AppLog.Error("kit.exit", e);
        }

        // Reached when the app isn't showing, when the shell had nothing to step back from, or
        // when it threw.
        base.Exit(exit);
    }

    /// <summary>
    /// InstanceExists is checked before Instance is read, so a missing phone singleton gives false
    /// instead of touching a null instance.
    /// </summary>
    private bool IsShowing() => IsOpen() && DevUtilities.PlayerSingleton<GamePhone>.InstanceExists && DevUtilities.PlayerSingleton<GamePhone>.Instance.IsOpen;

    private static void ShowLoadError(GameObject container)
    {
        try
        {
            var root = Ui.Node("TheRegularsError", container.transform);
            Ui.Stretch(root);
            Ui.Img(root, Theme.Bg);
            var label = Ui.Text(root, "Couldn't load — see MelonLoader/Latest.log", 15f, Theme.Text2, false, Il2CppTMPro.TextAlignmentOptions.Center);
            Ui.Stretch(label.rectTransform, 24f, 24f, 0f, 0f);
        }
        catch (Exception e)
        {
            AppLog.Error("kit.build.error-screen", e);
        }
    }
}

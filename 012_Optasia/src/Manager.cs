/*
 * Draws a paged IMGUI list of the mod's packs with an Off button, strength buttons, reload and
 * folder actions, a status line and the first few problems of the active pack. Toggle flips the
 * open state and hands the cursor, look and movement between the window and the player through
 * Focus. Tick and Draw are expected every frame; both return at once while the window is closed.
 * Draw wraps Contents and counts its exceptions, and the third one closes the window and keeps
 * Toggle from opening it again.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace Optasia;

/// <summary>
/// The fallback window, used when the settings tab cannot be built.
/// It frees the game's cursor while open and turns itself off for the
/// session after repeated drawing failures.
/// </summary>
internal sealed class Manager
{
    private const string UiElement = "Optasia_Manager";
    private const float W = 470f;
    private const float Pad = 10f;
    private const float BtnH = 24f;
    private const float RowH = 46f;
    /// <summary>
    /// Six pack rows per page; Contents works the page count and the last page's row count from
    /// this.
    /// </summary>
    private const int PerPage = 6;

    private readonly OptasiaMod _mod;
    private readonly MelonLogger.Instance _log;

    private bool _open;
    /// <summary>
    /// Never reset, so after three draw failures the window stays shut until the game restarts.
    /// </summary>
    private int _failures;
    private int _page;
    /// <summary>
    /// Holds the text returned by Reload or Open pack folder; while not empty it takes the place of
    /// the grading summary line.
    /// </summary>
    private string _status = "";

    internal Manager(OptasiaMod mod, MelonLogger.Instance log) { _mod = mod; _log = log; }

    internal bool IsOpen => _open;

    internal void Toggle()
    {
        // Closing is still allowed at three failures, since the check applies only when the window
        // is shut.
        if (!_open && _failures >= 3) return;
        _open = !_open;
        Focus(_open);
        // Cleared on opening so a result from an earlier session of the window is not shown again.
        if (_open) _status = "";
    }

    /// <summary>
    /// Frees the cursor and stops look and movement for the window, and
    /// gives them back to the player when it closes. Each game call has
    /// its own try, so one failing does not skip the others.
    /// </summary>
    private static void Focus(bool on)
    {
        // With no player camera there is nothing to free or give back, but the window still opens
        // and closes.
        if (!PlayerSingleton<PlayerCamera>.InstanceExists) return;

        if (on)
        {
            try { PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement(UiElement); } catch { }
            try { PlayerSingleton<PlayerCamera>.Instance.FreeMouse(true); }               catch { }
            try { PlayerSingleton<PlayerCamera>.Instance.SetCanLook(false); }       catch { }
            try { PlayerSingleton<PlayerMovement>.Instance.CanMove = false; }    catch { }
        }
        else
        {
            try { PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement(UiElement); } catch { }
            try { PlayerSingleton<PlayerCamera>.Instance.SetCanLook(true); }        catch { }
            try { PlayerSingleton<PlayerCamera>.Instance.LockMouse(true); }               catch { }
            try { PlayerSingleton<PlayerMovement>.Instance.CanMove = true; }     catch { }
        }
    }

    internal void Tick()
    {
        if (!_open) return;

        // Esc closes like the game's own menus. While the window is
        // open, a cursor the game locked again is freed once more.

        if (Input.GetKeyDown(KeyCode.Escape)) { Toggle(); return; }
        if (PlayerSingleton<PlayerCamera>.InstanceExists && Cursor.lockState != CursorLockMode.None)
            try { PlayerSingleton<PlayerCamera>.Instance.FreeMouse(true); } catch { }
    }

    internal void Draw()
    {
        if (!_open) return;

        try { Contents(); }
        catch (Exception e)
        {
            _failures++;
            _log.Warning("Optasia window draw failed (" + _failures + "/3): " + e.Message);
            // Toggle here always closes, because Draw returns early unless the window is open.
            if (_failures >= 3)
            {
                Toggle();
                _log.Warning("Optasia window disabled for this session after repeated drawing failures.");
            }
        }
    }

    private void Contents()
    {
        var packs = _mod.Packs;
        // Ceiling division, at least one page: 13 packs give (13 + 5) / 6 = 3 pages, and 0 packs
        // still give 1.
        var pages = Math.Max(1, (packs.Count + PerPage - 1) / PerPage);
        // Pulls the page back in range when a reload leaves fewer packs than before.
        if (_page >= pages) _page = pages - 1;
        // Rows on this page: with 13 packs, page index 2 shows 13 - 12 = 1 row; an empty list
        // shows 0.
        var shown = Math.Min(PerPage, packs.Count - _page * PerPage);
        var active = _mod.Active;
        var problems = active?.Problems ?? new List<string>();

        var x = 40f;
        var y = 40f;
        // Must add up the same rows the code below draws, including problem lines capped at four
        // plus one line for the rest, or the box will not fit its contents.
        var h = 64f + shown * RowH + (pages > 1 ? 30f : 0) + 60f + BtnH
            + Math.Min(problems.Count, 4) * 20f + (problems.Count > 4 ? 20f : 0) + Pad;
        GUI.Box(new Rect(x, y, W, h), $"Optasia 0.2.5 (fallback: the settings tab could not be built)   -   {_mod.MenuKeyName} / Esc closes");

        var at = y + 30f;
        if (GUI.Button(new Rect(x + Pad, at, W - 2 * Pad, BtnH),
            active == null ? "> Off - the game's own look <" : "Off - the game's own look"))
            _mod.Select(null);
        at += 30f;

        for (var i = 0; i < shown; i++)
        {
            var p = packs[_page * PerPage + i];
            var current = active != null && active.Id == p.Id;
            var label = p.Name + (p.Version.Length > 0 ? " " + p.Version : "")
                + (p.Author.Length > 0 ? "  by " + p.Author : "");
            if (GUI.Button(new Rect(x + Pad, at, W - 2 * Pad, BtnH), current ? "> " + label + " <" : label)) _mod.Select(p);
            GUI.Label(new Rect(x + Pad + 6, at + BtnH, W - 2 * Pad - 6, 22), p.Description);
            at += RowH;
        }

        if (packs.Count == 0) { GUI.Label(new Rect(x + Pad, at, W - 2 * Pad, 20), "No packs in Mods/Optasia."); at += 20; }

        if (pages > 1)
        {
            // The bounds checks keep Prev and Next from moving past the first or last page.
            if (GUI.Button(new Rect(x + Pad, at, 80, BtnH), "< Prev") && _page > 0) _page--;
            GUI.Label(new Rect(x + W / 2 - 30, at + 3, 80, 20), "page " + (_page + 1) + "/" + pages);
            if (GUI.Button(new Rect(x + W - Pad - 80, at, 80, BtnH), "Next >") && _page < pages - 1) _page++;
            at += 30f;
        }

        // Strength is shown as a rounded percentage, so 0.7 reads "70 %".
        GUI.Label(new Rect(x + Pad, at + 3, 150, 20), "Strength: " + Mathf.RoundToInt(_mod.Strength * 100) + " %");
        if (GUI.Button(new Rect(x + Pad + 160, at, 40, BtnH), "-")) _mod.SetStrength(_mod.Strength - 0.1f);
        if (GUI.Button(new Rect(x + Pad + 205, at, 40, BtnH), "+")) _mod.SetStrength(_mod.Strength + 0.1f);
        if (GUI.Button(new Rect(x + Pad + 250, at, 60, BtnH), "100 %")) _mod.SetStrength(1f);
        at += 30f;

        if (GUI.Button(new Rect(x + Pad, at, 140, BtnH), "Reload packs")) _status = _mod.Reload();
        if (GUI.Button(new Rect(x + Pad + 146, at, 140, BtnH), "Open pack folder")) _status = _mod.OpenFolder();
        // Returns right away so the rest of the closed window is not drawn this frame.
        if (GUI.Button(new Rect(x + W - Pad - 80, at, 80, BtnH), "Close")) { Toggle(); return; }
        at += 30f;

        // Status text comes first, then the active pack's grading summary, then a hint when no
        // pack is active.
        GUI.Label(new Rect(x + Pad, at, W - 2 * Pad, 22),
            _status.Length > 0 ? _status
                : active != null ? active.Name + ": " + Grading.Summary
                : "Pick a pack. Edit a pack.json, then Reload - no restart.");
        at += BtnH;

        // Problems are not hidden behind the count: the first ones are
        // shown here, the full detail is in the log.

        var shownProblems = Math.Min(problems.Count, 4);
        for (var i = 0; i < shownProblems; i++)
        {
            GUI.Label(new Rect(x + Pad, at, W - 2 * Pad, 20), "! " + problems[i]);
            at += 20;
        }
        if (problems.Count > 4)
            GUI.Label(new Rect(x + Pad, at, W - 2 * Pad, 20), "... and " + (problems.Count - 4) + " more in the log.");
    }
}

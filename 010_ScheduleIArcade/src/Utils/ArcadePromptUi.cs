/*
 * Draws centered IMGUI prompt cards with a dark body, an accent strip along the top edge and three
 * centered lines of text. The choice card adds two buttons and reports the click through Choice.
 * Both draw methods are immediate-mode, so they must run inside OnGUI on every frame the card
 * should show, and they restore GUI.color afterwards. The three text styles are built lazily from
 * GUI.skin on first use and shared by both cards.
 */
using UnityEngine;

namespace ScheduleIArcade.Utils;

/// <summary>Small full-screen arcade prompts share one centered card without taking focus.</summary>
internal static class ArcadePromptUi
{
    /// <summary>
    /// None means no button was clicked this frame, or the styles could not be built.
    /// </summary>
    internal enum Choice
    {
        None,
        Primary,
        Secondary
    }

    private static GUIStyle? _titleStyle;
    private static GUIStyle? _actionStyle;
    private static GUIStyle? _detailStyle;

    public static void DrawCard(string title, string action, string detail, float bottomOffset, Color accent)
    {
        EnsureStyles();
        if (_titleStyle == null || _actionStyle == null || _detailStyle == null) return;
        // Cards are at most 510 px wide and keep an 18 px margin on each side of narrow screens.
        var width = Mathf.Min(510, Screen.width - 36);
        var height = 76f;
        var x = (Screen.width - width) * 0.5f;
        // bottomOffset counts up from the bottom of the screen: at height 1080 and offset 120, y =
        // 1080 − 120 − 76 = 884. The clamp keeps the card at least 18 px below the top.
        var y = Mathf.Max(Screen.height - bottomOffset - height, 18f);
        var previous = GUI.color;
        GUI.color = new Color(0.015f, 0.025f, 0.06f, 0.96f);
        GUI.Box(new Rect(x, y, width, height), string.Empty);
        GUI.color = accent;
        GUI.Box(new Rect(x, y, width, 4), string.Empty);
        GUI.color = Color.white;
        GUI.Label(new Rect(x + 16, y + 9, width - 32, 20), title, _titleStyle);
        GUI.Label(new Rect(x + 16, y + 29, width - 32, 26), action, _actionStyle);
        GUI.Label(new Rect(x + 16, y + 54, width - 32, 17), detail, _detailStyle);
        GUI.color = previous;
    }

    public static Choice DrawChoiceCard(string title, string action, string detail, string primary, string secondary, Color accent)
    {
        EnsureStyles();
        if (_titleStyle == null || _actionStyle == null || _detailStyle == null) return Choice.None;

        var width = Mathf.Min(510, Screen.width - 36);
        var height = 166f;
        var x = (Screen.width - width) * 0.5f;
        var y = (Screen.height - height) * 0.5f;
        var previous = GUI.color;
        GUI.color = new Color(0.015f, 0.025f, 0.06f, 0.97f);
        GUI.Box(new Rect(x, y, width, height), string.Empty);
        GUI.color = accent;
        GUI.Box(new Rect(x, y, width, 4), string.Empty);
        GUI.color = Color.white;
        GUI.Label(new Rect(x + 16, y + 13, width - 32, 20), title, _titleStyle);
        GUI.Label(new Rect(x + 16, y + 38, width - 32, 26), action, _actionStyle);
        GUI.Label(new Rect(x + 16, y + 65, width - 32, 20), detail, _detailStyle);
        // GUI.Button is true only on the frame of the click; if both buttons report a click,
        // Primary wins.
        var selectedPrimary = GUI.Button(new Rect(x + 16, y + 97, width - 32, 28), primary);
        var selectedSecondary = GUI.Button(new Rect(x + 16, y + 132, width - 32, 22), secondary);
        GUI.color = previous;

        return selectedPrimary ? Choice.Primary : selectedSecondary ? Choice.Secondary : Choice.None;
    }

    private static void EnsureStyles()
    {
        // All three styles are assigned together in this method, so checking one of them is
        // enough.
        if (_titleStyle != null) return;
        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = false
        };
        _titleStyle.normal.textColor = new Color(0.6f, 0.82f, 1f, 1f);
        _actionStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold, wordWrap = false
        };
        _actionStyle.normal.textColor = Color.white;
        _detailStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontSize = 12, wordWrap = false
        };
        _detailStyle.normal.textColor = new Color(0.78f, 0.84f, 0.94f, 1f);
    }
}

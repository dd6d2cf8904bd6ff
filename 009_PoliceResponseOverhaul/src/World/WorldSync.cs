/*
 * Links the mod's heat level to the game world through three static classes. WorldHooks reacts to
 * dispatches, police calls and officer setup: it plays radio chatter, turns on curfew from 4
 * stars, forces a dispatch at Medium heat, and scales body searches. HeatHud draws the top-right
 * wanted stars with IMGUI and makes them flash while the phase is Searching. OverhaulCommands
 * parses "overhaul <sub> [arg]" text, then forces star levels, dispatches, final tiers or armor.
 * Failures in chatter and curfew are swallowed, and the HUD logs only its first draw error.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using MelonLoader;
using PoliceResponseOverhaul.Armor;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Heat;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Response;
using UnityEngine;

namespace PoliceResponseOverhaul.World
{
    /// <summary>
    /// World hooks on dispatch / police calls / officer setup.
    /// Chatter and curfew calls degrade silently.
    /// </summary>
    public static class WorldHooks
    {
        /// <summary>
        /// Each config toggle is checked on its own; curfew needs at least 4 stars on top of its
        /// toggle.
        /// </summary>
        public static void OnResponseDispatched(ResponsePersonality personality)
        {
            if (ModConfig.PoliceChatter.Value) PlayChatter();
            if (ModConfig.HardCurfewOnPanic.Value && HeatTracker.Stars >= 4) TryHardCurfew();
        }

        public static void OnPoliceCalled()
        {
            if (!ModConfig.CivilianRadio.Value) return;

            // Forces a dispatch only from Medium heat upward and only when no response is active,
            // so repeated calls don't stack responses.
            if (HeatTracker.CurrentTier >= HeatTier.Medium && !ResponseDispatcher.HasActiveResponse)
                ResponseDispatcher.ForceDispatch();
        }

        public static void ApplyBodySearchScaling(PoliceOfficer officer)
        {
            if (!ModConfig.BodySearchScaling.Value || officer == null) return;
            // From Medium heat up, a search always happens (chance 1); below Medium the chance is
            // 0.65. At Critical the duration drops from 6 to 4.
            officer.BodySearchChance = HeatTracker.CurrentTier >= HeatTier.Medium ? 1f : 0.65f;
            officer.BodySearchDuration = HeatTracker.CurrentTier >= HeatTier.Critical ? 4f : 6f;
        }

        private static void PlayChatter()
        {
            try
            {
                // Passing true makes the search include inactive objects; any exception, such as
                // the object type being absent, is swallowed.
                var vo = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.VoiceOver.PoliceChatterVO>(true);
                vo?.PlayChatter();
            }
            catch { }
        }

        private static void TryHardCurfew()
        {
            try
            {
                var cm = UnityEngine.Object.FindObjectOfType<CurfewManager>(true);
                // The curfew method is invoked by name through GameAccess.Call rather than called
                // directly.
                if (cm != null) GameAccess.Call(cm, "SetCurfewModeEnabled", true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Top-right wanted readout: enlarged stars, flashing while searching.
    /// </summary>
    public static class HeatHud
    {
        /// <summary>
        /// At 2.4 Hz one flash cycle lasts about 0.417 s; the stars show for the first 55% of it.
        /// </summary>
        private const float FlashHertz = 2.4f;

        private static GUIStyle _style;
        /// <summary>
        /// OnGUI can run several times a frame, so only the first failure is logged.
        /// </summary>
        private static bool _loggedDrawError;

        public static void OnGUI()
        {
            if (!ModConfig.Enabled.Value || !ModConfig.HeatHud.Value) return;
            if (!InMainGame()) return;

            try
            {
                var player = HeatTracker.LocalPlayer();
                int stars = HeatTracker.StarsFor(player);
                if (stars <= 0) return;

                WantedPhase phase = HeatTracker.PhaseFor(player);
                if (phase == WantedPhase.Clear) return;

                // Unscaled time keeps the flash going while the game is paused. For example, 1.0 s
                // gives 2.4 % 1 = 0.4 and the stars show; 1.2 s gives 2.88 % 1 = 0.88 and they
                // hide.
                bool visible = phase != WantedPhase.Searching
                    || (Time.unscaledTime * FlashHertz) % 1f < 0.55f;

                string text = StarText(stars);
                var style = LabelStyle();
                var gold = new Color(1f, 0.78f, 0.12f, 1f);
                // Hidden frames still draw, with alpha 0, instead of returning early. At 6 stars
                // the text is gold instead of white.
                style.normal.textColor = visible
                    ? (stars >= 6 ? gold : Color.white)
                    : new Color(1f, 1f, 1f, 0f);

                var content = new GUIContent(text);
                var size = style.CalcSize(content);
                float pad = 12f;
                // Right-aligned with a 28 px margin plus 12 px of pad; the rect adds the pad on
                // both sides and 10 px of height.
                float x = Screen.width - size.x - 28f - pad;
                float y = 10f;

                GUI.Label(new Rect(x, y, size.x + pad * 2f, size.y + 10f), text, style);
            }
            catch (Exception ex)
            {
                if (_loggedDrawError) return;
                _loggedDrawError = true;
                MelonLogger.Warning("Wanted HUD draw failed: " + ex.Message);
            }
        }

        private static string StarText(int stars)
        {
            // Six stars widen the row to six slots; otherwise it has five. For example, 3 gives
            // ★★★☆☆ and 6 gives ★★★★★★; any higher count fills every slot.
            int max = stars >= 6 ? 6 : 5;
            int filled = Mathf.Clamp(stars, 0, max);
            return new string('★', filled) + new string('☆', max - filled);
        }

        private static GUIStyle LabelStyle()
        {
            // Built once and cached; draw calls overwrite textColor on every frame, so the color
            // set here is only the initial one.
            if (_style != null) return _style;
            _style = new GUIStyle(GUI.skin != null ? GUI.skin.label : new GUIStyle())
            {
                fontSize = 39,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperRight,
                richText = false,
            };
            _style.normal.textColor = Color.white;
            return _style;
        }

        private static bool InMainGame()
        {
            try
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                if (!scene.IsValid()) return false;
                string n = scene.name ?? string.Empty;
                // Scene names containing menu, lobby or boot, in any case, hide the HUD; any other
                // non-empty name passes, and an exception counts as in-game.
                if (n.IndexOf("menu", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (n.IndexOf("lobby", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (n.IndexOf("boot", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                return n.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0 || n.Length > 0;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Console / chat command surface:
    ///   overhaul heat | wanted
    ///   overhaul stars &lt;0-6&gt;
    ///   overhaul alert | surge | panic | manhunt | juggernaut | lockdown
    ///   overhaul dispatch | final [tier] | armor
    ///   overhaul reset
    /// </summary>
    public static class OverhaulCommands
    {
        public static bool TryHandle(string raw)
        {
            // Returns false only for input that does not start with "overhaul"; any "overhaul ..."
            // input returns true, even an unknown subcommand.
            if (string.IsNullOrWhiteSpace(raw)) return false;

            var parts = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !parts[0].Equals("overhaul", StringComparison.OrdinalIgnoreCase))
                return false;

            // A bare "overhaul" becomes "help", which falls through to the usage message.
            string sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "help";
            switch (sub)
            {
                case "heat":
                case "wanted":
                {
                    var player = HeatTracker.LocalPlayer();
                    MelonLogger.Msg(
                        $"Wanted {HeatTracker.StarsFor(player)}★ ({HeatTracker.PhaseFor(player)}) " +
                        $"session={HeatTracker.StarLabel} daily={HeatTracker.DailyKills} streak={HeatTracker.Streak}");
                    break;
                }
                case "reset":
                    HeatTracker.ResetSession();
                    MelonLogger.Msg("Wanted level cleared.");
                    break;
                case "stars":
                {
                    // A missing or non-numeric argument means 3 stars; the value is passed on
                    // without a range check here. Zero still sets the stars but skips the
                    // dispatch.
                    int v = parts.Length > 2 && int.TryParse(parts[2], out int n) ? n : 3;
                    HeatTracker.SetStars(v, "command");
                    if (v > 0) ResponseDispatcher.ForceDispatch();
                    MelonLogger.Msg("Forced wanted " + HeatTracker.StarLabel + ".");
                    break;
                }
                // Each preset sets a fixed star count and then forces a dispatch.
                case "alert":
                    HeatTracker.SetStars(1, "command");
                    ResponseDispatcher.ForceDispatch();
                    MelonLogger.Msg("Forced 1★ response.");
                    break;
                case "surge":
                    HeatTracker.SetStars(3, "command");
                    ResponseDispatcher.ForceDispatch();
                    MelonLogger.Msg("Forced 3★ response.");
                    break;
                case "panic":
                    HeatTracker.SetStars(4, "command");
                    ResponseDispatcher.ForceDispatch();
                    MelonLogger.Msg("Forced 4★ response.");
                    break;
                case "manhunt":
                    HeatTracker.SetStars(5, "command");
                    ResponseDispatcher.ForceDispatch();
                    MelonLogger.Msg("Forced 5★ Special Response.");
                    break;
                case "juggernaut":
                case "lockdown":
                    HeatTracker.SetStars(6, "command");
                    ResponseDispatcher.ForceDispatch();
                    MelonLogger.Msg("Forced 6★ juggernaut squad.");
                    break;
                case "dispatch":
                    ResponseDispatcher.ForceDispatch();
                    MelonLogger.Msg("Forced vehicle response.");
                    break;
                case "final":
                {
                    // Tier defaults to 1 when the argument is missing or not a number.
                    int tier = parts.Length > 2 && int.TryParse(parts[2], out int v) ? v : 1;
                    Cartel.FinalResponse.ForceTier(tier);
                    break;
                }
                case "armor":
                    BodyArmor.GiveToLocal();
                    break;
                default:
                    MelonLogger.Msg("overhaul wanted|reset|stars [0-6]|alert|surge|panic|manhunt|juggernaut|dispatch|final [tier]|armor");
                    break;
            }

            return true;
        }
    }
}

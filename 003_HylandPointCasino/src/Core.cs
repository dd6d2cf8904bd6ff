/*
 * Turns casino bank state into on-screen IMGUI overlays for a MelonLoader mod. OnInitializeMelon
 * stores the instance and initializes CasinoBank once at load, and OnUpdate asks CasinoBank to
 * check proximity dismissal every frame. OnGUI builds its styles on the first call. It then draws
 * one of two things: a full-screen choice between cash and credit while
 * CasinoBank.ShowPayoutChoice is set, or a small bottom-left panel. That panel reports uncollected
 * winnings, or the last collection message for four seconds after CasinoBank.LastCollectTime.
 */
using MelonLoader;
using UnityEngine;

namespace HylandPointCasino
{
    public class Core : MelonMod
    {
        /// <summary>
        /// Assigned in OnInitializeMelon so other code can reach the loaded mod through a static
        /// field.
        /// </summary>
        public static Core Instance;

        private static GUIStyle _hudStyle;
        private static GUIStyle _hudHeaderStyle;
        private static GUIStyle _hudBoxStyle;
        private static GUIStyle _popupBoxStyle;
        private static GUIStyle _popupTitleStyle;
        private static GUIStyle _popupAmountStyle;
        private static GUIStyle _popupBtnStyle;
        private static GUIStyle _popupBtnHoverStyle;
        /// <summary>
        /// Guards InitStyles so the textures and styles are built once. The styles are static, so
        /// they are shared for the life of the process.
        /// </summary>
        private static bool _stylesInit;

        public override void OnInitializeMelon()
        {
            Instance = this;
            // Runs once at load, ahead of the per-frame callbacks below that read CasinoBank
            // state.
            CasinoBank.Initialize();
            LoggerInstance.Msg("Hyland Point Casino v1.3.0 loaded!");
        }

        public override void OnUpdate()
        {
            // Polled every frame; the dismiss rule itself lives in CasinoBank.
            CasinoBank.CheckProximityDismiss();
        }

        public override void OnGUI()
        {
            // Styles are built lazily here because GUI.skin can only be read during OnGUI, so this
            // cannot move to OnInitializeMelon.
            if (!_stylesInit) InitStyles();

            // Payout popup — big, blocks everything until chosen
            if (CasinoBank.ShowPayoutChoice)
            {
                DrawPayoutPopup();
                // Returning early keeps the small HUD from drawing while the popup is up, so the
                // popup is the only thing shown.
                return;
            }

            // Small HUD for uncollected or just collected
            bool hasPending = CasinoBank.HasUncollected;
            // The message counts as fresh for four seconds. With LastCollectTime 10.0 it shows at
            // Time.time 13.9 and is hidden from 14.0 on.
            bool justCollected = !string.IsNullOrEmpty(CasinoBank.LastCollectMessage) &&
                                 (Time.time - CasinoBank.LastCollectTime < 4f);

            if (!hasPending && !justCollected) return;

            float w = 300, h = 60;
            // Anchored 15 px from the left and bottom edges. On a 1080 px tall screen the box
            // starts at y = 1080 - 60 - 15 = 1005.
            float x = 15, y = Screen.height - h - 15;
            GUI.Box(new Rect(x, y, w, h), "", _hudBoxStyle);

            // When winnings are pending and a collection just happened, the pending line wins and
            // the collected message waits.
            if (hasPending)
            {
                GUI.Label(new Rect(x + 10, y + 8, w - 20, 22), "CASINO WINNINGS", _hudHeaderStyle);
                GUI.Label(new Rect(x + 10, y + 32, w - 20, 20),
                    $"{CasinoBank.FormatMoney(CasinoBank.UncollectedAmount)} in dead drop — go collect!", _hudStyle);
            }
            else if (justCollected)
            {
                GUI.Label(new Rect(x + 10, y + 8, w - 20, 22), "COLLECTED!", _hudHeaderStyle);
                GUI.Label(new Rect(x + 10, y + 32, w - 20, 20), CasinoBank.LastCollectMessage, _hudStyle);
            }
        }

        /// <summary>
        /// Draws a dark full-screen box, then a 360x200 panel centred on screen (at 1920x1080 it
        /// sits at x 780, y 440), with two choice buttons. Because OnGUI returns right after this,
        /// the overlay stays up until CasinoBank clears ShowPayoutChoice.
        /// </summary>
        private void DrawPayoutPopup()
        {
            // Dark overlay
            GUI.Box(new Rect(0, 0, Screen.width, Screen.height), "", _hudBoxStyle);

            float w = 360, h = 200;
            float x = (Screen.width - w) / 2;
            float y = (Screen.height - h) / 2;

            // Main box
            GUI.Box(new Rect(x, y, w, h), "", _popupBoxStyle);

            // Title
            GUI.Label(new Rect(x, y + 15, w, 30), "COLLECT WINNINGS", _popupTitleStyle);

            // Big amount
            GUI.Label(new Rect(x, y + 50, w, 30), CasinoBank.FormatMoney(CasinoBank.PendingPayout), _popupAmountStyle);

            // Question
            GUI.Label(new Rect(x, y + 80, w, 20), "How do you want your winnings?", _hudStyle);

            // Cash button (left)
            float bw = 140, bh = 45;
            // The two 140 px buttons sit either side of the centre line with a 20 px gap. bx1 is x
            // + 180 - 150 = x + 30 and bx2 is x + 190, leaving a 30 px margin on each side.
            float bx1 = x + w / 2 - bw - 10, bx2 = x + w / 2 + 10;
            float by = y + 120;

            // An invisible button (GUIStyle.none) catches the click, and the box and labels are
            // drawn over it for looks. Since the button has no style of its own, hover is worked
            // out by hand from the mouse position on the next line.
            if (GUI.Button(new Rect(bx1, by, bw, bh), "", GUIStyle.none))
                CasinoBank.PayoutAsCash();
            bool hoverCash = new Rect(bx1, by, bw, bh).Contains(Event.current.mousePosition);
            GUI.Box(new Rect(bx1, by, bw, bh), "", hoverCash ? _popupBtnHoverStyle : _popupBtnStyle);
            GUI.Label(new Rect(bx1, by, bw, 25), "CASH", _popupTitleStyle);
            // A smaller, top-centred copy of the HUD text style, used for the subtitles of both
            // buttons.
            var cashSub = new GUIStyle(_hudStyle) { fontSize = 11, alignment = TextAnchor.UpperCenter };
            GUI.Label(new Rect(bx1, by + 24, bw, 20), "Dead drop pickup", cashSub);

            // Credit button (right)
            if (GUI.Button(new Rect(bx2, by, bw, bh), "", GUIStyle.none))
                CasinoBank.PayoutAsCredit();
            bool hoverCred = new Rect(bx2, by, bw, bh).Contains(Event.current.mousePosition);
            GUI.Box(new Rect(bx2, by, bw, bh), "", hoverCred ? _popupBtnHoverStyle : _popupBtnStyle);
            GUI.Label(new Rect(bx2, by, bw, 25), "CREDIT", _popupTitleStyle);
            GUI.Label(new Rect(bx2, by + 24, bw, 20), "Instant deposit", cashSub);
        }

        /// <summary>
        /// Each custom background is a 1x1 texture filled with one RGBA colour. Apply must run
        /// after SetPixel or the texture keeps its old pixels. The alpha sets how translucent it
        /// is, for example 0.85 for the HUD box.
        /// </summary>
        private static void InitStyles()
        {
            // This style also serves as the dimming overlay behind the payout popup.
            _hudBoxStyle = new GUIStyle(GUI.skin.box);
            var bg = new Texture2D(1, 1);
            bg.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.05f, 0.85f));
            bg.Apply();
            _hudBoxStyle.normal.background = bg;

            _hudHeaderStyle = new GUIStyle(GUI.skin.label);
            _hudHeaderStyle.fontSize = 14;
            _hudHeaderStyle.fontStyle = FontStyle.Bold;
            _hudHeaderStyle.normal.textColor = new Color(0.3f, 1f, 0.3f);
            _hudHeaderStyle.alignment = TextAnchor.MiddleCenter;

            _hudStyle = new GUIStyle(GUI.skin.label);
            _hudStyle.fontSize = 12;
            _hudStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            _hudStyle.alignment = TextAnchor.MiddleCenter;

            // Popup styles
            _popupBoxStyle = new GUIStyle(GUI.skin.box);
            var pbg = new Texture2D(1, 1);
            pbg.SetPixel(0, 0, new Color(0.08f, 0.1f, 0.08f, 0.95f));
            pbg.Apply();
            _popupBoxStyle.normal.background = pbg;

            _popupTitleStyle = new GUIStyle(GUI.skin.label);
            _popupTitleStyle.fontSize = 18;
            _popupTitleStyle.fontStyle = FontStyle.Bold;
            _popupTitleStyle.normal.textColor = new Color(0.3f, 1f, 0.3f);
            _popupTitleStyle.alignment = TextAnchor.MiddleCenter;

            _popupAmountStyle = new GUIStyle(GUI.skin.label);
            _popupAmountStyle.fontSize = 28;
            _popupAmountStyle.fontStyle = FontStyle.Bold;
            _popupAmountStyle.normal.textColor = new Color(1f, 0.84f, 0f);
            _popupAmountStyle.alignment = TextAnchor.MiddleCenter;

            _popupBtnStyle = new GUIStyle(GUI.skin.box);
            var bbg = new Texture2D(1, 1);
            bbg.SetPixel(0, 0, new Color(0.15f, 0.2f, 0.15f, 1f));
            bbg.Apply();
            _popupBtnStyle.normal.background = bbg;

            _popupBtnHoverStyle = new GUIStyle(GUI.skin.box);
            var bhbg = new Texture2D(1, 1);
            bhbg.SetPixel(0, 0, new Color(0.2f, 0.35f, 0.2f, 1f));
            bhbg.Apply();
            _popupBtnHoverStyle.normal.background = bhbg;

            // Set only after every style is assigned, so OnGUI never draws with a null style.
            _stylesInit = true;
        }
    }
}

/*
 * Restyles the phone's messages app through Harmony postfixes. Start runs once until Reset: it
 * hides top-bar images, outlines the relationship tooltip and tries a local override picture for
 * the background. In dark mode only, SetBG then supplies a web or dark-gray background if that
 * override failed. RefreshNotifications, also set off from Loaded, walks the conversation screens
 * and home-list entries and applies dark- and color-mode styling. While the app is open in color
 * mode, Update wraps known tooltip texts in color tags every frame.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Tooltips;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace PhoneWallpaper;

[HarmonyPatch]
internal static class MessagesAppPatch
{
    /// <summary>
    /// One-shot guard for Start. It is set before any styling, so even a pass that exits early does
    /// not repeat, and only Reset clears it.
    /// </summary>
    private static bool hasTriggered;
    /// <summary>
    /// OverrideBG sets this to true once a custom sprite is applied, and SetBG reads it to skip its
    /// fallback. Reset leaves it unchanged.
    /// </summary>
    private static bool wasOverridden;

    // Constants
    private const string BACKGROUND = "Background";
    /// <summary>
    /// Path fragments are joined into Find paths. For example, CONTAINER_PATH +
    /// DIALOGUE_SCREEN_PATH + TOPBAR_PATH + BACKGROUND gives
    /// "Container/DialogueScreen/Topbar/Background".
    /// </summary>
    private const string CONTAINER_PATH = "Container/";
    private const string CONVERSATION_CONTAINERS = "ConversationContainers";
    private const string CANCEL_BUTTON = "CancelButton";
    private const string COMPOSE_BUTTON = "ComposeButton";
    private const string DIALOGUE_SCREEN_PATH = "DialogueScreen/";
    private const string DEBT_CONTAINER_PATH = "Debt/Container/";
    private const string ICON_MASK = "IconMask";
    private const string MESSAGES_APP = "MessagesApp";
    private const string PREVIEW = "Preview";
    private const string SENDER_MENU_PATH = "SenderInterface/Menu/";
    private const string TOPBAR_PATH = "Topbar/";
    private const string LEGACY_TEXT_SUFFIX = "/Text (Legacy)";

    /// <summary>
    /// Exact tooltip texts matched by UpdateRelationText. Together with HOSTILE below, each of
    /// these five gets its own color.
    /// </summary>
    private const string UNFRIENDLY = "Unfriendly";
    private const string NEUTRAL = "Neutral";
    private const string FRIENDLY = "Friendly";
    private const string LOYAL = "Loyal";

    /// <summary>
    /// Exact texts matched by UpdateStandardText, trailing period included. A tooltip that differs
    /// in any character stays uncolored.
    /// </summary>
    private const string LOW_STANDARDS = "Low standards.";
    private const string VERY_LOW_STANDARDS = "Very Low standards.";
    private const string MODERATE_STANDARDS = "Moderate standards.";
    private const string HIGH_STANDARDS = "High standards.";

    private const string HOSTILE = "Hostile";

    private const string PURPLE_COLOR_TAG = "<color=#6400FF>";
    private const string END = "</color>";

    [HarmonyPatch(typeof(MessagesApp), "Start")]
    [HarmonyPostfix]
    private static void Start(MessagesApp __instance)
    {
        if (!PhoneWallpaper.CommandsAvailable) return;
        if (hasTriggered) return;
        hasTriggered = true;

        var homePageTransform = __instance.homePage.transform;
        // Unity's bool conversion makes this false for a destroyed object as well as for null.
        if (homePageTransform)
        {
            // With CenteredMSG on, leading spaces inside the tag push the header title toward the
            // middle. Otherwise the title stays left-aligned.
            SpriteLoader.SetTextMessage(homePageTransform, "Header",
                PhoneWallpaperConfig.CenteredMSG.Value ? "<color=#6400FF>           Messages</color>" : "<color=#6400FF>Messages</color>");
        }

        var toolTip = __instance.relationshipTooltip.transform;
        if (toolTip)
        {
            SpriteLoader.SetImageDisabled(toolTip, BACKGROUND);
            AddOutLine(toolTip);
        }

        var instanceTransform = __instance.transform;
        // Must run before SetBG at the end, because SetBG reads the wasOverridden flag this call
        // may set.
        OverrideBG(instanceTransform);

        // These three lines hide the dialogue top bar's background, icon mask and debt panel
        // background whether or not dark mode is on.
        SpriteLoader.SetImageDisabled(instanceTransform, CONTAINER_PATH + DIALOGUE_SCREEN_PATH + TOPBAR_PATH + BACKGROUND);
        SpriteLoader.SetImageDisabled(instanceTransform, CONTAINER_PATH + DIALOGUE_SCREEN_PATH + TOPBAR_PATH + ICON_MASK);
        SpriteLoader.SetImageDisabled(instanceTransform, CONTAINER_PATH + DIALOGUE_SCREEN_PATH + TOPBAR_PATH + "Debt/Container/Content/Background");

        // Everything below is dark mode only, SetBG included. With DarkMode off, a failed override
        // therefore leaves the game's own background in place.
        if (!PhoneWallpaperConfig.DarkMode.Value) return;
        SpriteLoader.SetTextColor(instanceTransform, CONTAINER_PATH + DIALOGUE_SCREEN_PATH + TOPBAR_PATH + "Debt/Container/DebtHeader", Helper.Colors._WhiteColor);

        var dialogNameText = __instance.dialoguePageNameText.transform;
        if (dialogNameText)
        {
            // The Background image recolored here sits under the name text's parent, not under the
            // text itself.
            var bg = dialogNameText.GetParent();
            SpriteLoader.SetImageColor(bg, BACKGROUND, Helper.Colors._DarkGrayColor);
            SpriteLoader.SetTextColor(dialogNameText, string.Empty, Helper.Colors._WhiteColor);
        }

        SetBG(instanceTransform);
    }

    [HarmonyPatch(typeof(MessagesApp), "Loaded")]
    [HarmonyPostfix]
    private static void Loaded(MessagesApp __instance)
    {
        // Calling the patched RefreshNotifications also runs its postfix below, so the app is
        // restyled once it has loaded.
        __instance.RefreshNotifications();
    }

    [HarmonyPatch(typeof(MessagesApp), nameof(MessagesApp.Update))]
    [HarmonyPostfix]
    private static void Update(MessagesApp __instance)
    {
        // Runs every frame, so it returns early while the app is closed or color mode is off.
        if (!__instance.isOpen) return;
        if (!PhoneWallpaperConfig.ColorMode.Value) return;
        
        
        var standard = __instance.standardsTooltip;
        if(standard)
            UpdateStandardText(standard);
        
        var relation = __instance.relationshipTooltip;
        if(relation)
            UpdateRelationText(relation);
    }

    [HarmonyPatch(typeof(MessagesApp), "RefreshNotifications")]
    [HarmonyPostfix]
    private static void RefreshNotifications(MessagesApp __instance)
    {
        if (!PhoneWallpaper.CommandsAvailable) return;
        HandleRefresh(__instance.transform);
    }

    private static void OverrideBG(Transform t)
    {
        if (!t)
        {
            Logs.LogError("OverrideBG transform is null!");
            return;
        }
        
        // Looks up Container/Background, the same image that SetBG falls back to.
        var image = t.Find(CONTAINER_PATH + BACKGROUND).GetComponent<Image>();
        if (!image)
        {
            Logs.LogError("OverrideBG image is null!");
            return;
        }

        var messageImage = Helper.GetModImageOverrideFileName() + ".png";

        var sprite = SpriteLoader.LoadSprite(messageImage);
        // A missing or unloadable file keeps the original sprite and leaves wasOverridden false,
        // so SetBG supplies the background.
        if (!sprite) return;
        image.sprite = sprite;
        Logs.LogSuccess("Set custom message wallpaper as " + messageImage + "!");
        wasOverridden = true;
    }

    private static void SetBG(Transform t)
    {
        // A successful override from OverrideBG takes priority, so this fallback applies only when
        // no custom image was set.
        if (wasOverridden) return;
        if (!t)
        {
            Logs.LogError("SetBG transform is null!");
            return;
        }
        
        // Without a connection the background becomes flat dark gray. Otherwise a download starts,
        // and its callback fills in the image later.
        if (!Helper.HasInternet())
        {
            SpriteLoader.SetImageColor(t, CONTAINER_PATH + BACKGROUND, Helper.Colors._DarkGrayColor);
            return;
        }
        PhoneSettings.ChangeMSGWallpaperFromURL(t, CONTAINER_PATH + BACKGROUND);
    }

    private static void ProcessSlider(Transform entry)
    {
        if (!entry)
        {
            Logs.LogError("ProcessSlider transform is null!");
            return;
        }
        
        var slider = entry.Find("Slider");
        if (!slider)
        {
            Logs.LogError("Slider transform is null!");
            return;
        }
        
        // Assigns only when the scale differs, so repeated refreshes leave an already-scaled
        // slider untouched.
        if (slider.localScale != Helper.Vectors._SliderScale) slider.localScale = Helper.Vectors._SliderScale;
    }

    private static void UpdateStandardText(Tooltip tip)
    {
        if (!tip)
        {
            Logs.LogError("ToolTip is null!");
            return;
        }
        
        var orgText = tip.text;
        // The match is exact, so wrapped text is never wrapped twice. "Low standards." becomes
        // "<color=#468003>Low standards.</color>" on one frame and matches no case on the next.
        switch (orgText)
        {
            case LOW_STANDARDS:
                tip.text = "<color=#468003>" + orgText + END;
                break;
            case VERY_LOW_STANDARDS:
                tip.text = "<color=#6E1102>" + orgText + END;
                break;
            case MODERATE_STANDARDS:
                tip.text = "<color=#04C9C6>" + orgText + END;
                break;
            case HIGH_STANDARDS:
                tip.text = "<color=#750273>" + orgText + END;
                break;
        }
    }

    private static void UpdateRelationText(Tooltip tip)
    {
        if (!tip)
        {
            Logs.LogError("ToolTip is null!");
            return;
        }
        
        var orgText = tip.text;
        // Works the same single-pass way as the standards text: "Loyal" becomes
        // "<color=green>Loyal</color>" once, and any text not listed is left as is.
        switch (orgText)
        {
            case HOSTILE:
                tip.text = "<color=red>" + orgText + END;
                break;
            case UNFRIENDLY:
                tip.text = "<color=orange>" + orgText + END;
                break;
            case NEUTRAL:
                tip.text = "<color=#C2C2C2>" + orgText + END;
                break;
            case FRIENDLY:
                tip.text = "<color=#0068FF>" + orgText + END;
                break;
            case LOYAL:
                tip.text = "<color=green>" + orgText + END;
                break;
        }
    }

    private static void AddOutLine(Transform t)
    {
        if (!t)
        {
            Logs.LogError("AddOutline transform is null!");
            return;
        }
        
        var outline = t.Find("Band/Scrollbar/Sliding Area/Handle/Notch").gameObject.AddComponent<Outline>();
        if (!outline)
        {
            Logs.LogError("Outline is null!");
            return;
        }
        
        outline.effectColor = Helper.Colors._BlackColor;
        outline.effectDistance = Helper.Vectors._DefaultOutline;
    }

    /// <summary>
    /// Runs after every RefreshNotifications, so the whole pass below repeats each time and each
    /// styling step must be safe to repeat.
    /// </summary>
    private static void HandleRefresh(Transform t)
    {
        if (!t)
        {
            Logs.LogError("HandleRefresh transform is null!");
            return;
        }
        
        // Get Transforms on start
        var conversationContainers = t.Find(CONTAINER_PATH + DIALOGUE_SCREEN_PATH + CONVERSATION_CONTAINERS);
        if (!conversationContainers)
        {
            Logs.LogError("MessagesApp ConversationContainers is null!");
            return;
        }

        var content = t.Find(CONTAINER_PATH + "Home/Scroll View/Viewport/Content");
        if (!content)
        {
            Logs.LogError("MessagesApp Content is null!");
            return;
        }

        var ccCount = conversationContainers.childCount;
        var cCount = content.childCount;
        // One loop covers both lists. With 3 conversation containers and 5 home entries, i runs
        // from 0 to 4: conversations are styled for 0 to 2 and home entries for 0 to 4.
        var maxCount = Mathf.Max(ccCount, cCount);

        for (var i = 0; i < maxCount; i++)
        {
            if (i < ccCount) ApplyConversation(conversationContainers.GetChild(i));
            if (i < cCount) ApplyMain(content.GetChild(i));
        }
    }

    private static void ApplyConversation(Transform t)
    {
        // The dark-mode check comes first, so with DarkMode off this returns without checking for,
        // or logging, a missing transform.
        if (!PhoneWallpaperConfig.DarkMode.Value) return;
        if (!t)
        {
            Logs.LogError("ApplyConversation transform is null!");
            return;
        }
        
        // Paths here are relative to one conversation container, for example Responses/Background
        // or SenderInterface/Menu/CancelButton.
        var responses = "Responses/";

        SpriteLoader.SetImageColor(t, responses + BACKGROUND, Helper.Colors._DarkGrayColor);
        
        SpriteLoader.SetImageColor(t, SENDER_MENU_PATH + BACKGROUND, Helper.Colors._DarkGrayColor);
        SpriteLoader.SetImageColor(t, SENDER_MENU_PATH + CANCEL_BUTTON, Helper.Colors._CancelColor);
        SpriteLoader.SetImageColor(t, SENDER_MENU_PATH + COMPOSE_BUTTON + "/Image", Helper.Colors._DarkGrayColor);

        SpriteLoader.SetButtonHighlightColors(t, SENDER_MENU_PATH + CANCEL_BUTTON, Helper.Colors._CancelHighlightColor);
        SpriteLoader.SetButtonHighlightColors(t, SENDER_MENU_PATH + COMPOSE_BUTTON, Helper.Colors._ComposeHighlightColor);

        SpriteLoader.SetTextColor(t, SENDER_MENU_PATH + "SendTitle", Helper.Colors._WhiteColor);
        SpriteLoader.SetTextColor(t, SENDER_MENU_PATH + CANCEL_BUTTON + LEGACY_TEXT_SUFFIX, Helper.Colors._WhiteColor);
        SpriteLoader.SetTextColor(t, SENDER_MENU_PATH + COMPOSE_BUTTON + LEGACY_TEXT_SUFFIX, Helper.Colors._GrayColor, true);
        // Replaces the compose button's label with fixed text after recoloring it.
        SpriteLoader.SetTextMessage(t, SENDER_MENU_PATH + COMPOSE_BUTTON + LEGACY_TEXT_SUFFIX, "Send Message...");
    }

    private static void ApplyMain(Transform t)
    {
        if (!t)
        {
            Logs.LogError("ApplyMain transform is null!");
            return;
        }
        
        // Hiding the icon mask and scaling the slider apply in every mode. The Hide highlight
        // needs color mode, and the remaining colors need dark mode.
        SpriteLoader.SetImageDisabled(t, ICON_MASK);
        ProcessSlider(t);
        
        if (PhoneWallpaperConfig.ColorMode.Value)
            SpriteLoader.SetButtonHighlightColors(t, "Hide", Helper.Colors._RedColor);
        
        if (!PhoneWallpaperConfig.DarkMode.Value) return;
        
        SpriteLoader.SetButtonHighlightColors(t, "Button", Helper.Colors._MessageHighlightColor);
        SpriteLoader.SetTextColor(t, "Name", Helper.Colors._WhiteColor);
        SpriteLoader.SetTextColor(t, PREVIEW, Helper.Colors._TextColor, true);
        SpriteLoader.SetTextColor(t, "Category/Label", Helper.Colors._BlackColor, true);
    }

    internal static void Reset()
    {
        // Clears only hasTriggered, so the next Start postfix restyles the app again while
        // wasOverridden keeps its value.
        hasTriggered = false;
    }
}

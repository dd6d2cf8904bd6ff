using HarmonyLib;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Tooltips;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace PhoneWallpaper;

/// <summary>
/// Restyles the messages app: header, backgrounds, dark-mode colours and coloured tooltip labels.
/// </summary>
[HarmonyPatch]
internal static class MessagesAppPatch
{
    /// <summary>
    /// hasTriggered limits Start styling to once until Reset. wasOverridden records that a local
    /// image was applied, so SetBG skips the web download.
    /// </summary>
    private static bool hasTriggered;
    private static bool wasOverridden;

    // Constants
    private const string B = "Background";
    /// <summary>
    /// Path fragments are joined into Find paths. For example, C + D + T + B gives
    /// "Container/DialogueScreen/Topbar/Background".
    /// </summary>
    private const string C = "Container/";
    private const string CC = "ConversationContainers";
    private const string CB = "CancelButton";
    private const string COB = "ComposeButton";
    private const string D = "DialogueScreen/";
    private const string DE = "Debt/Container/";
    private const string I = "IconMask";
    private const string M = "MessagesApp";
    private const string P = "Preview";
    private const string S = "SenderInterface/Menu/";
    private const string T = "Topbar/";
    private const string TL = "/Text (Legacy)";

    private const string UNF = "Unfriendly";
    private const string NEU = "Neutral";
    private const string FRI = "Friendly";
    private const string LOY = "Loyal";

    private const string LS = "Low standards.";
    private const string VLS = "Very Low standards.";
    private const string MS = "Moderate standards.";
    private const string HS = "High standards.";

    private const string HOS = "Hostile";

    private const string MC = "<color=#6400FF>";
    private const string END = "</color>";

    [HarmonyPatch(typeof(MessagesApp), "Start")]
    [HarmonyPostfix]
    private static void Start(MessagesApp __instance)
    {
        if (!PhoneWallpaper.CommandsAvailable) return;
        if (hasTriggered) return;
        hasTriggered = true;

        var homePageTransform = __instance.homePage.transform;
        if (homePageTransform)
        {
            // With CenteredMSG on, the leading spaces push the header toward the middle.
            SpriteLoader.SetTextMessage(homePageTransform, "Header",
                PhoneWallpaperConfig.CenteredMSG.Value ? "<color=#6400FF>           Messages</color>" : "<color=#6400FF>Messages</color>");
        }

        var toolTip = __instance.relationshipTooltip.transform;
        if (toolTip)
        {
            SpriteLoader.SetImageDisabled(toolTip, B);
            AddOutLine(toolTip);
        }

        var instanceTransform = __instance.transform;
        // This must run before SetBG, which reads wasOverridden. The local image applies
        // regardless of dark mode.
        OverrideBG(instanceTransform);

        SpriteLoader.SetImageDisabled(instanceTransform, C + D + T + "Background");
        SpriteLoader.SetImageDisabled(instanceTransform, C + D + T + "IconMask");
        SpriteLoader.SetImageDisabled(instanceTransform, C + D + T + "Debt/Container/Content/Background");

        // Everything below, including the SetBG fallback background, applies only in dark mode.
        if (!PhoneWallpaperConfig.DarkMode.Value) return;
        SpriteLoader.SetTextColor(instanceTransform, C + D + T + "Debt/Container/DebtHeader", Helper.Colors._WhiteColor);

        var dialogNameText = __instance.dialoguePageNameText.transform;
        if (dialogNameText)
        {
            // The Background image sits on the name text's parent.
            var bg = dialogNameText.GetParent();
            SpriteLoader.SetImageColor(bg, B, Helper.Colors._DarkGrayColor);
            SpriteLoader.SetTextColor(dialogNameText, string.Empty, Helper.Colors._WhiteColor);
        }

        SetBG(instanceTransform);
    }

    [HarmonyPatch(typeof(MessagesApp), "Loaded")]
    [HarmonyPostfix]
    private static void Loaded(MessagesApp __instance)
    {
        // Forces a refresh once loaded. Entries are styled in the RefreshNotifications postfix.
        __instance.RefreshNotifications();
    }

    [HarmonyPatch(typeof(MessagesApp), nameof(MessagesApp.Update))]
    [HarmonyPostfix]
    private static void Update(MessagesApp __instance)
    {
        // Runs every frame, but only while the app is open and colour mode is on.
        if (!__instance.isOpen) return;
        if (!PhoneWallpaperConfig.ColorMode.Value) return;
        
        
        // Exact string matches mean text that is already wrapped in a colour tag no longer
        // matches. That keeps tags from nesting on later frames.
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
        
        var image = t.Find(C + B).GetComponent<Image>();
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
        if (wasOverridden) return;
        if (!t)
        {
            Logs.LogError("SetBG transform is null!");
            return;
        }
        
        // Offline, a plain dark gray fill replaces the downloaded image.
        if (!Helper.HasInternet())
        {
            SpriteLoader.SetImageColor(t, C + B, Helper.Colors._DarkGrayColor);
            return;
        }
        PhoneSettings.ChangeMSGWallpaperFromURL(t, C + B);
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
        
        // Compares first, so the scale is written only when it differs. This runs on every
        // refresh.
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
        // Text that is not one of the known labels is left unchanged.
        switch (orgText)
        {
            case LS:
                tip.text = "<color=#468003>" + orgText + END;
                break;
            case VLS:
                tip.text = "<color=#6E1102>" + orgText + END;
                break;
            case MS:
                tip.text = "<color=#04C9C6>" + orgText + END;
                break;
            case HS:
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
        switch (orgText)
        {
            case HOS:
                tip.text = "<color=red>" + orgText + END;
                break;
            case UNF:
                tip.text = "<color=orange>" + orgText + END;
                break;
            case NEU:
                tip.text = "<color=#C2C2C2>" + orgText + END;
                break;
            case FRI:
                tip.text = "<color=#0068FF>" + orgText + END;
                break;
            case LOY:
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
        
        // Called only from Start, which hasTriggered limits to once until Reset.
        var outline = t.Find("Band/Scrollbar/Sliding Area/Handle/Notch").gameObject.AddComponent<Outline>();
        if (!outline)
        {
            Logs.LogError("Outline is null!");
            return;
        }
        
        outline.effectColor = Helper.Colors._BlackColor;
        outline.effectDistance = Helper.Vectors._DefaultOutline;
    }

    private static void HandleRefresh(Transform t)
    {
        if (!t)
        {
            Logs.LogError("HandleRefresh transform is null!");
            return;
        }
        
        // Get Transforms on start
        var conversationContainers = t.Find(C + D + CC);
        if (!conversationContainers)
        {
            Logs.LogError("MessagesApp ConversationContainers is null!");
            return;
        }

        var content = t.Find(C + "Home/Scroll View/Viewport/Content");
        if (!content)
        {
            Logs.LogError("MessagesApp Content is null!");
            return;
        }

        // The two lists can differ in length. The loop walks the longer one and bounds each by its
        // own count. For example, 3 and 5 children give 5 passes, with ApplyConversation on the
        // first 3.
        var ccCount = conversationContainers.childCount;
        var cCount = content.childCount;
        var maxCount = Mathf.Max(ccCount, cCount);

        for (var i = 0; i < maxCount; i++)
        {
            if (i < ccCount) ApplyConversation(conversationContainers.GetChild(i));
            if (i < cCount) ApplyMain(content.GetChild(i));
        }
    }

    private static void ApplyConversation(Transform t)
    {
        if (!PhoneWallpaperConfig.DarkMode.Value) return;
        if (!t)
        {
            Logs.LogError("ApplyConversation transform is null!");
            return;
        }
        
        var responses = "Responses/";

        SpriteLoader.SetImageColor(t, responses + B, Helper.Colors._DarkGrayColor);
        
        SpriteLoader.SetImageColor(t, S + B, Helper.Colors._DarkGrayColor);
        SpriteLoader.SetImageColor(t, S + CB, Helper.Colors._CancelColor);
        SpriteLoader.SetImageColor(t, S + COB + "/Image", Helper.Colors._DarkGrayColor);

        SpriteLoader.SetButtonHighlightColors(t, S + CB, Helper.Colors._CancelHighlightColor);
        SpriteLoader.SetButtonHighlightColors(t, S + COB, Helper.Colors._ComposeHighlightColor);

        SpriteLoader.SetTextColor(t, S + "SendTitle", Helper.Colors._WhiteColor);
        SpriteLoader.SetTextColor(t, S + CB + TL, Helper.Colors._WhiteColor);
        SpriteLoader.SetTextColor(t, S + COB + TL, Helper.Colors._GrayColor, true);
        SpriteLoader.SetTextMessage(t, S + COB + TL, "Send Message...");
    }

    private static void ApplyMain(Transform t)
    {
        if (!t)
        {
            Logs.LogError("ApplyMain transform is null!");
            return;
        }
        
        SpriteLoader.SetImageDisabled(t, I);
        ProcessSlider(t);
        
        // The Hide highlight depends only on ColorMode, so it applies even without dark mode.
        if (PhoneWallpaperConfig.ColorMode.Value)
            SpriteLoader.SetButtonHighlightColors(t, "Hide", Helper.Colors._RedColor);
        
        if (!PhoneWallpaperConfig.DarkMode.Value) return;
        
        SpriteLoader.SetButtonHighlightColors(t, "Button", Helper.Colors._MessageHighlightColor);
        SpriteLoader.SetTextColor(t, "Name", Helper.Colors._WhiteColor);
        SpriteLoader.SetTextColor(t, P, Helper.Colors._TextColor, true);
        SpriteLoader.SetTextColor(t, "Category/Label", Helper.Colors._BlackColor, true);
    }

    /// <summary>
    /// Lets Start styling run again. wasOverridden is kept.
    /// </summary>
    internal static void Reset()
    {
        hasTriggered = false;
    }
}

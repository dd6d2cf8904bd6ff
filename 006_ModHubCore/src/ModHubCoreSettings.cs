using System;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;
#if SHARED_SOURCE_FALLBACK
using ModHub.Core.Networking;
#endif

namespace ModHub.Core
{
    /// <summary>
    /// Core mod: registers itself into Settings > Mods so Data Management (Remove Dispensary Data) appears.
    /// </summary>
    internal static class ModHubCoreSettings
    {
        internal static void Register()
        {
            ModHubCore.RegisterCustomContent("ModHub Core", RenderContent);
        }

        private static void RenderContent(Transform contentParent, UnityEngine.Font font)
        {
            ModHubUI.InitSprites();

            var header = ModHubUI.CreateText("ModHub Core Settings", contentParent, font, 16, FontStyle.Bold);
            header.color = ModHubUI.TextWhite;
            var headerRt = header.GetComponent<RectTransform>();
            headerRt.sizeDelta = new Vector2(0, 35);
            header.gameObject.AddComponent<LayoutElement>().minHeight = 35;

            var dataMgmt = ModHubUI.CreateText("MOD DATA MANAGEMENT", contentParent, font, 12, FontStyle.Bold);
            dataMgmt.color = ModHubUI.Purple;
            var dmRt = dataMgmt.GetComponent<RectTransform>();
            dmRt.sizeDelta = new Vector2(0, 24);
            dataMgmt.gameObject.AddComponent<LayoutElement>().minHeight = 24;

            var removeHint = ModHubUI.CreateText("Remove all data for a mod (config, saves, settings). Use before uninstalling.", contentParent, font, 10, FontStyle.Normal);
            removeHint.color = ModHubUI.TextGray;
            removeHint.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 36);
            removeHint.gameObject.AddComponent<LayoutElement>().minHeight = 36;

            var removeBtn = ModHubUI.CreateCard("RemoveDispensaryBtn", contentParent, 50f, ModHubUI.SettingBg);
            removeBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 50);
            var removeInner = ModHubUI.CreateElement("Inner", removeBtn.transform);
            var removeInnerRt = removeInner.GetComponent<RectTransform>();
            removeInnerRt.anchorMin = new Vector2(0.04f, 0.1f); removeInnerRt.anchorMax = new Vector2(0.96f, 0.9f);
            removeInnerRt.offsetMin = Vector2.zero; removeInnerRt.offsetMax = Vector2.zero;
            var removePill = removeInner.AddComponent<Image>();
            removePill.sprite = ModHubUI.PillSprite;
            removePill.type = Image.Type.Sliced;
            removePill.color = new Color(0.6f, 0.2f, 0.2f, 1f);
            var removeText = ModHubUI.CreateText("Remove HUB - Dispensary Data (Mod Reset)", removeInner.transform, font, 12, FontStyle.Bold);
            removeText.alignment = TextAnchor.MiddleCenter;
            removeText.color = ModHubUI.TextWhite;
            var removeTextRt = removeText.GetComponent<RectTransform>();
            removeTextRt.anchorMin = Vector2.zero; removeTextRt.anchorMax = Vector2.one;
            removeTextRt.offsetMin = Vector2.zero; removeTextRt.offsetMax = Vector2.zero;
            var removeButton = removeInner.AddComponent<Button>();
            removeButton.targetGraphic = removePill;
            // Core does not reference the Dispensary assembly; find the type by full name in any loaded assembly.
            removeButton.onClick.AddListener((Action)(() =>
            {
                if (!IsDispensaryModInstalled())
                {
                    removeText.text = "HUB - Dispensary not installed.";
                    return;
                }
                try
                {
                    var ok = InvokeDispensaryDataCleanup();
                    removeText.text = ok ? "Removed! Restart or load save." : "HUB - Dispensary not loaded.";
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[ModHub] Remove Dispensary Data failed: " + ex.Message);
                    removeText.text = "Error - see log";
                }
            }));

            var removeSpacer = new GameObject("Spacer");
            removeSpacer.transform.SetParent(contentParent, false);
            removeSpacer.AddComponent<RectTransform>().sizeDelta = new Vector2(0, 20);
            removeSpacer.AddComponent<LayoutElement>().minHeight = 20;
        }

        private static bool IsDispensaryModInstalled()
        {
            try
            {
                var modsDir = MelonEnvironment.ModsDirectory;
                if (string.IsNullOrEmpty(modsDir)) return false;
                var path = Path.Combine(modsDir, "HUB.Dispensary.dll");
                return File.Exists(path);
            }
            catch { return false; }
        }

        private static bool InvokeDispensaryDataCleanup()
        {
            foreach (var asmLoaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asmLoaded.GetType("HUB.Dispensary.Persistence.DataCleanup");
                    if (t == null) continue;
                    var m = t.GetMethod("RemoveAllData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (m == null) continue;
                    m.Invoke(null, null);
                    return true;
                }
                catch { continue; }
            }
            return false;
        }
    }
}

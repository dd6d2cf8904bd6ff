/*
 * Applies and changes the phone home-screen wallpaper, its opacity and the app icon opacity, and
 * sets the messages background from the web. FindBackground stores the home image in
 * HomeScreenPatch.PhoneImage. The wallpaper, size, URL and opacity methods all read it, and each
 * logs an error and returns while it is unset, so FindBackground must run first. Chosen file names
 * and opacities are written to PhoneWallpaperConfig and saved, while random web wallpapers are
 * shown without being stored in config.
 */
using System;
using System.IO;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Settings;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

namespace PhoneWallpaper;

internal static class PhoneSettings
{
    /// <summary>
    /// Holds the last random home texture. A replaced texture is destroyed so only the current one
    /// stays alive, and ShutDown only drops this reference.
    /// </summary>
    private static Texture2D previousTexture;

    internal static void FindBackground(Transform backgroundTransform)
    {
        var phoneBGTransform = backgroundTransform.Find("Image");
        if (!phoneBGTransform)
        {
            Logs.LogError("Phone background image transform is null!");
            return;
        }

        HomeScreenPatch.PhoneImage = phoneBGTransform.GetComponent<Image>();
    }

    internal static void SetWallpaper(Transform backgroundTransform)
    {
        if (!HomeScreenPatch.PhoneImage)
        {
            Logs.LogError("PhoneImage is null!");
            return;
        }
        
        var isDefault = false;
        var wallPaper = Helper.GetModImageFileName() + ".png";
        // Keeps the sprite from before loading, to detect a load that changed nothing.
        var spriteTest = HomeScreenPatch.PhoneImage.sprite;

        HomeScreenPatch.PhoneImage.sprite = SpriteLoader.LoadSprite(PhoneWallpaperConfig.Wallpaper.Value);
        // If the configured file yields no sprite, or the same sprite already shown, the default
        // name from Helper.GetModImageFileName is loaded instead and marked for saving.
        if (HomeScreenPatch.PhoneImage.sprite == spriteTest || !HomeScreenPatch.PhoneImage.sprite)
        {
            isDefault = true;
            HomeScreenPatch.PhoneImage.sprite = SpriteLoader.LoadSprite(wallPaper);
        }

        // Opacity is stored as a percentage, so 75 gives alpha 0.75. RGB stays white, so the
        // sprite's own colors show unchanged.
        var alpha = PhoneWallpaperConfig.WallpaperOpacity.Value / 100f;
        HomeScreenPatch.PhoneImage.color = new Color(1f, 1f, 1f, alpha);
        SetImageSize(backgroundTransform);

        if (isDefault)
        {
            // Stores the fallback file name so the config names the picture actually shown.
            PhoneWallpaperConfig.Wallpaper.Value = wallPaper;
            PhoneWallpaperConfig.MyCategory.SaveToFile(false);
        }
        
        Logs.LogSuccess("Set phone wallpaper as " + PhoneWallpaperConfig.Wallpaper.Value + "!");
    }

    internal static void SetMoneyText(Transform phoneTransform)
    {
        var phoneData = phoneTransform.transform.Find("InfoBar/Data");
        if (!phoneData)
        {
            Logs.LogError("Phone data transform is null!");
            return;
        }

        HomeScreenPatch.PhoneText = phoneData.GetComponent<Text>();

        if (!HomeScreenPatch.PhoneText)
        {
            Logs.LogError("Phone data text component is null!");
            return;
        }
        
        // Overflow lets a long money string run past the text box instead of wrapping onto a
        // second line.
        HomeScreenPatch.PhoneText.horizontalOverflow = HorizontalWrapMode.Overflow;
    }

    internal static void SetImageSize(Transform backgroundTransform)
    {
        if (!backgroundTransform)
        {
            Logs.LogError("Phone background transform is null!");
            return;
        }
        
        var phoneScreenComponent = backgroundTransform.GetComponent<RectTransform>();
        if (!phoneScreenComponent)
        {
            Logs.LogError("Phone rectTransform component is null!");
            return;
        }

        if (!HomeScreenPatch.PhoneImage)
        {
            Logs.LogError("PhoneImage is null!");
            return;
        }
        
        // The image copies the background's anchors, pivot, size and rotation so it covers the
        // same area, with an added offset and a scale of 1.13 times the background's.
        var phoneRect = HomeScreenPatch.PhoneImage.rectTransform;
        phoneRect.anchorMin = phoneScreenComponent.anchorMin;
        phoneRect.anchorMax = phoneScreenComponent.anchorMax;
        phoneRect.pivot = phoneScreenComponent.pivot;
        phoneRect.anchoredPosition = phoneScreenComponent.anchoredPosition + Helper.Vectors._DefaultImage;
        phoneRect.sizeDelta = phoneScreenComponent.sizeDelta;
        phoneRect.localRotation = phoneScreenComponent.localRotation;
        phoneRect.localScale = phoneScreenComponent.localScale * 1.13f;
    }

    internal static void ChangeWallpaper(string imageName)
    {
        if (!HomeScreenPatch.PhoneImage)
        {
            Logs.LogError("PhoneImage is null!");
            return;
        }

        var newSprite = SpriteLoader.LoadSprite(imageName);
        // Returns when the loaded sprite is the one already shown, so nothing is logged or saved.
        if (HomeScreenPatch.PhoneImage.sprite == newSprite) return;

        HomeScreenPatch.PhoneImage.sprite = newSprite;

        // A failed load restores the configured wallpaper and returns before the config is
        // touched, so a bad name is not saved.
        if (!HomeScreenPatch.PhoneImage.sprite)
        {
            HomeScreenPatch.PhoneImage.sprite = SpriteLoader.LoadSprite(PhoneWallpaperConfig.Wallpaper.Value);
            return;
        }
        
        Logs.LogSuccess("Updated phone wallpaper as " + imageName + "!");

        PhoneWallpaperConfig.Wallpaper.Value = imageName;
        PhoneWallpaperConfig.MyCategory.SaveToFile(false);
    }

    internal static void ChangeWallpaperFromURL()
    {
        if (!HomeScreenPatch.PhoneImage)
        {
            Logs.LogError("PhoneImage is null!");
            return;
        }
        
        // The callback runs once the download finishes. A result that is not a Texture2D restores
        // the configured wallpaper instead.
        RandomSpriteLoader.LoadWebImage("https://picsum.photos/850/1500.jpg", texture =>
        {
            var tex = texture as Texture2D;

            if (!tex)
            {
                HomeScreenPatch.PhoneImage.sprite = SpriteLoader.LoadSprite(PhoneWallpaperConfig.Wallpaper.Value);
                return;
            }

            // Destroys the previous random texture before keeping the new one, so repeated random
            // picks do not pile up textures. The config is left unchanged.
            if (previousTexture) Object.Destroy(previousTexture);
            previousTexture = tex;

            // Uses the whole texture as the sprite rectangle, with the pivot from
            // Helper.Vectors._DefaultScale.
            HomeScreenPatch.PhoneImage.sprite = Sprite.Create(
                tex,
                new Rect(0, 0, tex.width, tex.height),
                Helper.Vectors._DefaultScale
            );
            Logs.LogSuccess("Updated phone wallpaper as random!");
        }, true);
    }

    internal static void ChangeMSGWallpaperFromURL(Transform t, string path)
    {
        if (!t)
        {
            Logs.LogError("ChangeMSGWallpaperFromURL transform is null!");
            return;
        }
        
        var img = t.Find(path).GetComponent<Image>();
        
        if (!img)
        {
            Logs.LogError("ChangeMSGWallpaperFromURL image is null!");
            return;
        }
        
        RandomSpriteLoader.LoadWebImage("https://w0.peakpx.com/wallpaper/82/215/HD-wallpaper-cartoon-dark-black-simple-thumbnail.jpg", texture =>
        {
            var tex = texture as Texture2D;

            if (!tex)
            {
                // A failed download leaves the messages background a flat dark gray.
                SpriteLoader.SetImageColor(img, Helper.Colors._DarkGrayColor);
                return;
            }
            img.sprite = Sprite.Create(
                tex,
                new Rect(0, 0, tex.width, tex.height),
                Helper.Vectors._DefaultScale
            );
        }, false);
    }

    internal static void SetWallpaperOpacity(float alpha)
    {
        if (!HomeScreenPatch.PhoneImage)
        {
            Logs.LogError("PhoneImage is null!");
            return;
        }
        
        var color = HomeScreenPatch.PhoneImage.color;
        // Keeps the current RGB and changes only alpha. The config stores a rounded percentage, so
        // 0.456 becomes 46.
        HomeScreenPatch.PhoneImage.color = new Color(color.r, color.g, color.b, alpha);
        PhoneWallpaperConfig.WallpaperOpacity.Value = Mathf.RoundToInt(alpha * 100);
        PhoneWallpaperConfig.MyCategory.SaveToFile(false);
    }

    internal static void SetAppOpacity(float alpha, bool save)
    {
        // Rebuilds the cached app images and labels from the HomeScreen singleton when either list
        // is empty, before applying alpha.
        if (HomeScreenPatch.CachedAppImages.Count == 0 || HomeScreenPatch.CachedAppLabels.Count == 0)
            HomeScreenPatch.CacheAppUI(PlayerSingleton<HomeScreen>.Instance.transform);

        foreach (var img in HomeScreenPatch.CachedAppImages)
        {
            var c = img.color;
            c.a = alpha;
            img.color = c;
        }

        foreach (var lbl in HomeScreenPatch.CachedAppLabels)
        {
            var c = lbl.color;
            c.a = alpha;
            lbl.color = c;
            // Labels are disabled only at exactly zero alpha, and any other value enables them
            // again.
            lbl.enabled = alpha != 0;
        }

        // With save false, the new alpha is shown without being written to config.
        if(!save) return;
        
        PhoneWallpaperConfig.AppOpacity.Value = Mathf.RoundToInt(alpha * 100);
        PhoneWallpaperConfig.MyCategory.SaveToFile(false);
    }

    internal static void ShutDown()
    {
        // Drops the reference without destroying the texture.
        previousTexture = null;
    }
}

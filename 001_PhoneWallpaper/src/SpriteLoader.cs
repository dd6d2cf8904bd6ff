/*
 * Shared helpers for images and UI styling. LoadSprite and SaveTexture work on PNG files in a
 * folder under the Mods directory. Loaded sprites are cached by lowercased file name until
 * ShutDown clears the cache. LoadAvatarSprite takes a texture the game has already loaded. The
 * Set* helpers either find a child by path or take the component directly; they log an error and
 * return when the object or component is missing, and skip the write when the value already
 * matches.
 */
using CustomCommandsFramework;
using MelonLoader.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;


namespace PhoneWallpaper
{
    internal static class SpriteLoader
    {
        /// <summary>
        /// Keyed by lowercased file name, so "Wall.PNG" and "wall.png" share one entry; failed
        /// loads are never stored.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>();
        private const string FAILED_TO_FIND = "Failed to find ";

        internal static Sprite? LoadSprite(string fileName)
        {
            string modImagesPath = Path.Combine(MelonEnvironment.ModsDirectory,Helper.GetModImagesFolderName());
            if (!Directory.Exists(modImagesPath))
            {
                Logs.LogWarning($"Failed to find Path: {modImagesPath} folder. Did you forget to copy it from the template?", 5f);
                return null;
            }

            // Builds a pattern of the form *<image name>*.png from Helper's name; only the top
            // folder is searched.
            string wildCardPath = $"*{Helper.GetModImageFileName()}" + "*.png".ToLower();

            // With no matching PNG the method returns null silently. This check runs before the
            // cache lookup, so even cached sprites are not returned in that case.
            if (!Directory.EnumerateFiles(modImagesPath, wildCardPath, SearchOption.TopDirectoryOnly).Any())
                return null;

            string fileLower = fileName.ToLower();

            if (_spriteCache.TryGetValue(fileLower, out Sprite? cached))
                return cached;

            string fullPath = Path.Combine(modImagesPath, fileLower);
            if (File.Exists(fullPath))
            {
                Texture2D? texture = LoadTextureFromFile(fullPath);
                // A file that fails to decode returns null uncached, so the next call reads and
                // decodes it again.
                if (!texture)
                    return null;

                // The rect covers the whole texture; the third argument is the pivot.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    Helper.Vectors._DefaultScale
                );

                _spriteCache[fileLower] = sprite;
                return sprite;
            }

            // A missing override image returns null without any report; any other missing name
            // warns in the log and shows a 7.5-second notification.
            if (fileLower.Equals($"{Helper.GetModImageOverrideFileName()}.png"))
                return null;

            Logs.LogWarning($"{FAILED_TO_FIND}file: {fileLower}.", 5f);
            CustomNotification.ShowNotification($"<b>{Helper.GetModNameColored()}{Helper.GetNewLine()}<color=yellow>{FAILED_TO_FIND}file: '{fileLower}'.</color></b>", 0f, 7.5f);
            return null;
        }

        internal static void SaveTexture(Sprite? sprite)
        {
            if (!sprite)
            {
                Logs.LogError("SaveTexture sprite was null!", 5f);
                return;
            }

            string modImagesPath = Path.Combine(MelonEnvironment.ModsDirectory, Helper.GetModImagesFolderName());
            if (!Directory.Exists(modImagesPath))
            {
                Logs.LogWarning($"Failed to find Path: {modImagesPath} folder. Did you forget to copy it from the template?", 5f);
                return;
            }

            // Picks the first unused number: with name1.png and name2.png present, the new file is
            // name3.png. An existing numbered file is skipped, not overwritten.
            int num = 1;
            string modImageFileName = Helper.GetModImageFileName();
            string text = Path.Combine(modImagesPath, modImageFileName + $"{num}.png");
            while (File.Exists(text))
            {
                num++;
                text = Path.Combine(modImagesPath, modImageFileName + $"{num}.png");
            }

            Texture2D texture = sprite!.texture;
            Rect rect = sprite.rect;
            // Copies only the sprite's own rect, which matters when the sprite is a region of a
            // larger texture. Unity's GetPixels needs the source texture to be readable and throws
            // otherwise.
            Color[]? pixels = texture.GetPixels((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height);

            // Uses the same pixel format as the source and no mipmaps; Apply commits the SetPixels
            // data before PNG encoding.
            Texture2D texture2D = new Texture2D((int)rect.width, (int)rect.height, texture.format, false);
            texture2D.SetPixels(pixels);
            texture2D.Apply();

            byte[] array = ImageConversion.EncodeToPNG(texture2D);
            File.WriteAllBytes(text, array);
            Logs.LogSuccess($"Saved wallpaper as {modImageFileName + $"{num}.png"}.", 5f);
            CustomNotification.ShowNotification($"<b>{Helper.GetModNameColored()}{Helper.GetNewLine()}<color=green>Successfully</color> <color=#6400FF>saved wallpaper '{modImageFileName + $"{num}.png"}'!</color></b>", 0f, 5f);
        }

        internal static Sprite? LoadAvatarSprite()
        {
            // Scans every loaded Texture2D for the exact name and uses the first match; a new
            // sprite is created on each call and is not cached.
            Texture2D? texture2D = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault((Texture2D textureName) => textureName.name == "Avatar_Icon");
            if (!texture2D)
                return null;

            Sprite sprite = Sprite.Create(texture2D, new Rect(0f, 0f, (float)texture2D.width, (float)texture2D.height), Helper.Vectors._DefaultScale);
            return sprite;
        }

        internal static void SetImageColor(Transform? root, string path, Color newColor)
        {
            Transform? transform = root?.Find(path);
            if (!transform)
            {
                Logs.LogError($"Failed to find SetImageColor Path: {path}", 5f);
                return;
            }

            Image? image = transform!.GetComponent<Image>();
            if (!image)
            {
                Logs.LogError($"Failed to find Image component at: {path}", 5f);
                return;
            }

            // The tolerance check avoids reassigning colours that differ only by float rounding.
            if (ColorsAreEqual(image!.color, newColor))
                return;

            image.color = newColor;
        }

        internal static void SetImageColor(Image? image, Color newColor)
        {
            if (!image)
            {
                Logs.LogError("Failed to find SetImageColor image is null!", 5f);
                return;
            }

            if (ColorsAreEqual(image!.color, newColor))
                return;

            image.color = newColor;
        }

        internal static void SetTextColor(Transform? root, string path, Color newColor, bool bold = false, bool boldItalic = false)
        {
            Transform? transform = root?.Find(path);
            if (!transform)
            {
                Logs.LogError($"Failed to find SetTextColor Path: {path}", 5f);
                return;
            }

            Text? text = transform!.GetComponent<Text>();
            if (!text)
            {
                Logs.LogError($"Failed to find SetTextColor Text component at: {path}", 5f);
                return;
            }

            // Unlike the image and button helpers, text colour uses exact equality. The style
            // flags are applied only when the colour changes, so a text already in newColor keeps
            // its font style.
            if (text!.color.Equals(newColor))
                return;

            text.color = newColor;
            if (bold)
                text.fontStyle = FontStyle.Bold;
            // Checked after bold, so boldItalic wins when both flags are set.
            if (boldItalic)
                text.fontStyle = FontStyle.BoldAndItalic;
        }

        internal static void SetTextColor(Text? text, Color newColor, bool bold = false, bool boldItalic = false)
        {
            if (!text)
            {
                Logs.LogError("Failed to find SetTextColor text is null!", 5f);
                return;
            }

            if (text!.color.Equals(newColor))
                return;

            text.color = newColor;
            if (bold)
                text.fontStyle = FontStyle.Bold;
            if (boldItalic)
                text.fontStyle = FontStyle.BoldAndItalic;
        }

        internal static void SetTextMessage(Transform? root, string path, string message)
        {
            Transform? transform = root?.Find(path);
            if (!transform)
            {
                Logs.LogError($"Failed to find SetTextMessage Path: {path}", 5f);
                return;
            }

            Text? text = transform!.GetComponent<Text>();
            if (!text)
            {
                Logs.LogError($"Failed to find SetTextMessage Text component at: {path}", 5f);
                return;
            }

            if (text!.text.Equals(message))
                return;

            text.text = message;
        }

        internal static void SetTextMessage(Text? text, string message)
        {
            // This overload returns silently on null, unlike the path version, which logs an
            // error.
            if (!text)
                return;

            if (text!.text.Equals(message))
                return;

            text.text = message;
        }

        internal static void SetButtonHighlightColors(Transform? root, string path, Color highlightedColor)
        {
            Transform? transform = root?.Find(path);
            if (!transform)
            {
                Logs.LogError($"Failed to find SetButtonHighlightColors Path: {path}", 5f);
                return;
            }

            Button? button = transform!.GetComponent<Button>();
            if (!button)
            {
                Logs.LogError($"Failed to find SetButtonHighlightColors Button component at: {path}", 5f);
                return;
            }

            // ColorBlock is a struct, so the copy is edited and assigned back; otherwise the
            // button keeps its old colours.
            ColorBlock colorBlock = button!.colors;
            if (ColorsAreEqual(colorBlock.highlightedColor, highlightedColor))
                return;

            colorBlock.highlightedColor = highlightedColor;
            button.colors = colorBlock;
        }

        internal static void SetButtonHighlightColors(Button? button, Color highlightedColor)
        {
            if (!button)
            {
                Logs.LogError("Failed to find SetButtonHighlightColors button is null!", 5f);
                return;
            }

            ColorBlock colorBlock = button!.colors;
            if (ColorsAreEqual(colorBlock.highlightedColor, highlightedColor))
                return;

            colorBlock.highlightedColor = highlightedColor;
            button.colors = colorBlock;
        }

        internal static void SetImageDisabled(Transform? root, string path)
        {
            Transform? transform = root?.Find(path);
            if (!transform)
            {
                Logs.LogError($"Failed to find SetDisabled Path: {path}", 5f);
                return;
            }

            Image? image = transform!.GetComponent<Image>();
            if (!image)
            {
                Logs.LogError("Failed to find SetDisabled image is null!", 5f);
                return;
            }

            // Only ever turns the image off; an image that is already disabled is left as is, and
            // nothing here re-enables it.
            if (image.enabled)
                image.enabled = !image.enabled;
        }

        internal static bool ColorsAreEqual(Color a, Color b, float tolerance = 0.01f)
        {
            // Each channel must differ by strictly less than the tolerance. Example with 0.01:
            // 0.500 against 0.505 counts as equal, while 0.50 against 0.52 does not.
            return Mathf.Abs(a.r - b.r) < tolerance &&
                   Mathf.Abs(a.g - b.g) < tolerance &&
                   Mathf.Abs(a.b - b.b) < tolerance &&
                   Mathf.Abs(a.a - b.a) < tolerance;
        }

        internal static Texture2D? LoadTextureFromFile(string filePath)
        {
            // File.ReadAllBytes throws on a missing or unreadable file; LoadSprite checks
            // File.Exists first.
            byte[]? fileData = File.ReadAllBytes(filePath);
            // 2x2 is a placeholder replaced by the decoded size; data that cannot be decoded
            // returns null.
            Texture2D texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, fileData))
                return null;

            return texture;
        }

        internal static void ShutDown()
        {
            // Only drops the cached references, so the next LoadSprite reads the file again.
            _spriteCache.Clear();
        }
    }
}

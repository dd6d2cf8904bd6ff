// Stand-in for S1API's internal helpers (S1API.Internal.Utils): loading a sprite from an image file.
using System.IO;
using UnityEngine;

namespace S1API.Internal.Utils
{
    public static class ImageUtils
    {
        /// <summary>A sprite of the PNG/JPG file at path, or null when it is missing or unreadable.</summary>
        public static Sprite LoadImage(string path)
        {
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}

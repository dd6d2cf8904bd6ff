// Stand-in for Unity's ImageConversion: PNG/JPG decoding into Texture2D pixels (StbImageSharp) and PNG/JPG encoding
// (StbImageWriteSharp). Unity's textures start at the bottom row, image files at the top row.
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);

        /// <summary>
        /// The markNonReadable argument is ignored in this stub, so the texture stays readable;
        /// Unity instead frees the CPU-side pixel copy when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory((byte[])data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            if (img == null) return false;
            tex.Reinitialize(img.Width, img.Height);
            var pixels = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int src = ((img.Height - 1 - y) * img.Width + x) * 4;
                    pixels[y * img.Width + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
                }
            tex.SetPixels32(pixels);
            return true;
        }

        private static byte[] TopDownRgba(Texture2D tex)
        {
            var pixels = tex.GetPixels32();
            var bytes = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var p = pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    bytes[i] = p.r; bytes[i + 1] = p.g; bytes[i + 2] = p.b; bytes[i + 3] = p.a;
                }
            return bytes;
        }

        public static Il2CppStructArray<byte> EncodeToPNG(this Texture2D tex)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(TopDownRgba(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public static Il2CppStructArray<byte> EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        public static Il2CppStructArray<byte> EncodeToJPG(this Texture2D tex, int quality)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(TopDownRgba(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }
    }
}

// Stand-in for Unity's Texture2D block read: the pixels of a rectangle, row by row from the bottom.
namespace UnityEngine
{
    public partial class Texture2D
    {
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = GetPixel(x + i, y + j);
            return block;
        }
    }
}

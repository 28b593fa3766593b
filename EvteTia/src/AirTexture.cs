/*
 * Holds a width-by-height grid of Color4 values in one flat array and copies rectangular blocks
 * out of it and back into it. Pixels and blocks use the same column-major layout, so an array read
 * by GetPixels can be passed to SetPixels with the same block size.
 */
using System.Collections.Generic;
using System.Linq;


using Tao.OpenGl;

namespace EvteTia
{
    #region Texutre Classes

    public class AirTexture : Texture
    {
        int width, height;
        /// <summary>
        /// Column-major: pixel (x, y) is at x * height + y, so with height 3 pixel (2, 1) is index
        /// 7.
        /// </summary>
        Color4[] pixels;

        public int Width { get { return width; } }
        public int Height { get { return height; } }

        public AirTexture(int w, int h, Color4[] pixels)
        {
            this.width = w;
            this.height = h;
            this.pixels = pixels;
        }

        /// <summary>
        /// Returns blockWidth * blockHeight colors in any case; cells outside the texture come back
        /// as a default Color4, so the result stays the same length near edges.
        /// </summary>
        public Color4[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            List<Color4> block = new List<Color4>();
            for (int i = 0; i < blockWidth; i++)
            {
                int x_i = x + i;
                for (int j = 0; j < blockHeight; j++)
                {
                    int y_i = y + j;
                    if (x_i >= 0 && x_i < width && y_i >= 0 && y_i < height)
                    {
                        block.Add(pixels[x_i * height + y_i]);
                    }
                    else
                    {
                        block.Add(new Color4());
                    }
                }
            }
            return block.ToArray();
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color4[] colors)
        {
            for (int i = 0; i < blockWidth; i++)
            {
                int x_i = x + i;
                for (int j = 0; j < blockHeight; j++)
                {
                    int y_i = y + j;
                    if (x_i >= 0 && x_i < width && y_i >= 0 && y_i < height)
                    {
                        pixels[x_i * height + y_i] = colors[i * blockHeight + j];
                    }
                }
            }
        }
    }

    #endregion
}

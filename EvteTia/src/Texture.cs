/*
 * Block pixel access: reads or writes a blockWidth by blockHeight rectangle of Color4 values at
 * (x, y).
 */
using Tao.OpenGl;
using System.Drawing.Imaging;
using System.Windows.Forms;

using MyGeometry;

namespace EvteTia
{
    public interface Texture
    {
        Color4[] GetPixels(int x, int y, int blockWidth, int blockHeight);
        void SetPixels(int x, int y, int blockWidth, int blockHeight, Color4[] colors);
    }
}

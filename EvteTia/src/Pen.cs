/*
 * Stroke interface: a target Texture, then strokes of coloured points drawn into it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvteTia
{
    interface Pen
    {
        void SetTargetTexture(Texture tex);
        void NewStroke(Color4 color);
        void DrawPoint(float x, float y);
        void EndStroke();
    }
}

// Stand-in for Emgu.CV.UI.ImageViewer: a Form showing an image in a PictureBox, titled with the given name.
using System.Windows.Forms;

namespace Emgu.CV.UI
{
    public class ImageViewer : Form
    {
        public ImageViewer(IImage image, string caption)
        {
            Text = caption;
            ClientSize = image.Size;
            Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image.ToBitmap() });
        }
    }
}

// Stand-in for Emgu.CV.Structure: the Bgr and Gray colour structs.
using System.Drawing;

namespace Emgu.CV.Structure
{
    public struct Bgr
    {
        public double Blue { get; set; }
        public double Green { get; set; }
        public double Red { get; set; }

        public Bgr(double blue, double green, double red) : this()
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        public Bgr(Color color) : this(color.B, color.G, color.R)
        {
        }
    }

    public struct Gray
    {
        public double Intensity { get; set; }

        public Gray(double intensity) : this()
        {
            Intensity = intensity;
        }
    }
}

using MyGeometry;

namespace EvteTia
{
    // An orthonormal frame with origin o and axes x, y, z (z is the shape normal). Local
    // coordinates are measured along the axes from o; the xy half-extents bound the shape.
    public class CoordinateFrame
    {
        public Vector3d x, y;
        public Matrix3d XYZFrame;
        readonly Vector3d o, z;
        double xBound = double.MaxValue, yBound = double.MaxValue;

        public CoordinateFrame(Vector3d o, Vector3d x, Vector3d y, Vector3d z)
        {
            this.o = o;
            this.x = x;
            this.y = y;
            this.z = z;
            XYZFrame = new Matrix3d(x, y, z);
        }

        public void SetXYBound(double xb, double yb)
        {
            xBound = xb;
            yBound = yb;
        }

        // p is a space point; it is moved inside the frame's xy bounds.
        public void ShrinkToBound(ref Vector3d p)
        {
            Vector3d l = GetPointLocalCoord(p);
            l.x = System.Math.Max(-xBound, System.Math.Min(xBound, l.x));
            l.y = System.Math.Max(-yBound, System.Math.Min(yBound, l.y));
            p = GetPointSpaceCoord(l);
        }

        public Vector3d GetPointLocalCoord(Vector3d p)
        {
            Vector3d d = p - o;
            return new Vector3d(d.Dot(x), d.Dot(y), d.Dot(z));
        }

        public Vector3d GetPointSpaceCoord(Vector3d l)
        {
            return o + l.x * x + l.y * y + l.z * z;
        }
    }
}

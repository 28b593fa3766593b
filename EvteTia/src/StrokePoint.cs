using System.Drawing;
using MyGeometry;

namespace EvteTia
{
    // A sampled point of a stroke. pos3_origin is pos3 in the untransformed (origin) frame:
    // Transform_to_origin stores it, Transform_from_origin rebuilds pos3 from it.
    public class StrokePoint
    {
        public Vector2d pos2;
        public Vector2d pos2_origin;
        public Vector3d pos3;
        public Vector3d pos3_origin;
        public Color color = Color.Black;
        public byte opacity = 255;
        public float size;
        // Below zero until CalculateDepth sets it; the shaded draws then use opacity.
        public double depth = -1;
        public double speed;
        // The brush quad of a paint point; it moves with the point.
        public Quad3D texQuad;

        public StrokePoint(Vector2d p)
        {
            pos2 = p;
            pos2_origin = p;
        }

        public void Transform(Matrix4d T)
        {
            pos3 = (T * new Vector4d(pos3, 1.0)).XYZ();
            if (texQuad != null)
            {
                texQuad.Transform(T);
            }
        }

        public void Transform_to_origin(Matrix4d T)
        {
            pos3_origin = (T * new Vector4d(pos3, 1.0)).XYZ();
            if (texQuad != null)
            {
                texQuad.Transform_to_origin(T);
            }
        }

        public void Transform_from_origin(Matrix4d T)
        {
            pos3 = (T * new Vector4d(pos3_origin, 1.0)).XYZ();
            if (texQuad != null)
            {
                texQuad.Transform_from_origin(T);
            }
        }
    }
}

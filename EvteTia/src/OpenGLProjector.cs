using MyGeometry;
using Tao.OpenGl;

namespace EvteTia
{
    // A fixed GL transform (projection, modelview, viewport). Project and UnProject work like
    // gluProject and gluUnProject: window y counts from the bottom, window depth 0..1 spans
    // near..far.
    public class OpenGLProjector
    {
        readonly Matrix4d toClip;
        readonly int[] viewport;
        Matrix4d fromClip;

        // Captures the matrices and viewport that are current in GL.
        public OpenGLProjector()
        {
            double[] modelView = new double[16], projection = new double[16];
            viewport = new int[4];
            Gl.glGetDoublev(Gl.GL_MODELVIEW_MATRIX, modelView);
            Gl.glGetDoublev(Gl.GL_PROJECTION_MATRIX, projection);
            Gl.glGetIntegerv(Gl.GL_VIEWPORT, viewport);
            toClip = FromColumns(projection) * FromColumns(modelView);
        }

        // The viewport array is kept, not copied, so later changes to it move the window.
        internal OpenGLProjector(Matrix4d projection, Matrix4d modelView, int[] viewport)
        {
            toClip = projection * modelView;
            this.viewport = viewport;
        }

        internal static Matrix4d FromColumns(double[] m)
        {
            var r = new Matrix4d();
            for (int i = 0; i < 16; i++)
                r[i % 4, i / 4] = m[i];
            return r;
        }

        public Vector3d Project(Vector3d p)
        {
            Vector4d c = toClip * new Vector4d(p);
            return new Vector3d(viewport[0] + viewport[2] * (c.x / c.w + 1) / 2,
                viewport[1] + viewport[3] * (c.y / c.w + 1) / 2, (c.z / c.w + 1) / 2);
        }

        // A transform with no inverse throws; w = 0 gives infinite or NaN coordinates.
        public Vector3d UnProject(double x, double y, double depth)
        {
            if (fromClip == null)
                fromClip = toClip.Inverse();
            var ndc = new Vector4d(new Vector3d(2 * (x - viewport[0]) / viewport[2] - 1,
                2 * (y - viewport[1]) / viewport[3] - 1, 2 * depth - 1));
            Vector4d p = fromClip * ndc;
            return p.XYZ() / p.w;
        }
    }
}

using System;

namespace MyGeometry
{
    // Arcball over a window whose points have y pointing down. GetMatrix gives the motion from
    // the last Click to the last Drag; End drops it.
    public class Trackball
    {
        public enum MotionType
        {
            Rotation,
            Pan,
            Scale
        }

        double width, height;
        bool active;
        MotionType type;
        Vector2d start;
        Matrix4d motion = Matrix4d.IdentityMatrix();

        public Trackball(double width, double height)
        {
            SetBounds(width, height);
        }

        public void SetBounds(double width, double height)
        {
            this.width = width;
            this.height = height;
        }

        public void Click(Vector2d point, MotionType type)
        {
            this.type = type;
            start = point;
            active = true;
            motion = Matrix4d.IdentityMatrix();
        }

        public void Drag(Vector2d point)
        {
            if (!active)
                return;
            switch (type)
            {
                case MotionType.Rotation:
                    motion = Matrix4d.RotationMatrixU2V(OnSphere(start), OnSphere(point));
                    break;
                case MotionType.Pan:
                    motion = Matrix4d.TranslationMatrix(new Vector3d(point.x - start.x, start.y - point.y, 0));
                    break;
                case MotionType.Scale:
                    // Dragging up by half the window height scales by e.
                    double s = Math.Exp(2 * (start.y - point.y) / height);
                    motion = Matrix4d.ScalingMatrix(s, s, s);
                    break;
            }
        }

        public void End()
        {
            active = false;
            motion = Matrix4d.IdentityMatrix();
        }

        public Matrix4d GetMatrix() => motion;

        // The window point on the unit sphere filling the window; points beyond it go to its rim.
        Vector3d OnSphere(Vector2d p)
        {
            double r = Math.Min(width, height) / 2;
            var v = new Vector3d((p.x - width / 2) / r, (height / 2 - p.y) / r, 0);
            double d = v.x * v.x + v.y * v.y;
            if (d > 1)
                return v / Math.Sqrt(d);
            v.z = Math.Sqrt(1 - d);
            return v;
        }
    }
}

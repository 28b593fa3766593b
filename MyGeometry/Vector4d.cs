namespace MyGeometry
{
    public struct Vector4d
    {
        public double x, y, z, w;

        // A point: w = 1.
        public Vector4d(Vector3d v) : this(v, 1)
        {
        }

        public Vector4d(Vector3d v, double w)
        {
            x = v.x;
            y = v.y;
            z = v.z;
            this.w = w;
        }

        public Vector4d(Vector2d v) : this(new Vector3d(v), 1)
        {
        }

        // No division by w: callers also pass directions with w = 0.
        public Vector3d XYZ() => new Vector3d(x, y, z);
    }
}

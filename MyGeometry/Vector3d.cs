using System;

namespace MyGeometry
{
    public struct Vector3d
    {
        public double x, y, z;
        /// <summary>
        /// Seeds for a running Min and Max: Max(MinValue, p) is p.
        /// </summary>
        public static readonly Vector3d MaxValue = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        public static readonly Vector3d MinValue = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
        public static readonly Vector3d zero = new Vector3d(0, 0, 0);

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3d(Vector3d v) : this(v.x, v.y, v.z)
        {
        }

        public Vector3d(Vector2d v) : this(v.x, v.y, 0)
        {
        }

        /// <summary>
        /// Reads arr[offset] to arr[offset + 2]; Mesh passes 3 * i for vertex i.
        /// </summary>
        public Vector3d(double[] arr, int offset) : this(arr[offset], arr[offset + 1], arr[offset + 2])
        {
        }

        /// <summary>
        /// Lets loops treat x, y and z as 0, 1 and 2; the setter works only on a variable, not on a
        /// value returned from a call.
        /// </summary>
        public double this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (i)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static Vector3d Max(Vector3d a, Vector3d b) => new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3d Min(Vector3d a, Vector3d b) => new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        /// <summary>
        /// Right-handed: (1,0,0) cross (0,1,0) is (0,0,1). The length is |a| |b| times the sine of
        /// the angle between them.
        /// </summary>
        public Vector3d Cross(Vector3d v) => new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        public double Dot(Vector3d v) => x * v.x + y * v.y + z * v.z;
        public double Length() => Math.Sqrt(Dot(this));
        // A zero vector gives NaN components; callers test for that.
        public Vector3d Normalize() => this / Length();
        public double[] ToArray() => new[] { x, y, z };
        /// <summary>
        /// Same result as XY: z is dropped.
        /// </summary>
        public Vector2d ToVector2d() => new Vector2d(x, y);
        public Vector2d XY() => new Vector2d(x, y);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.x * s, v.y * s, v.z * s);
        public static Vector3d operator *(double s, Vector3d v) => v * s;
        /// <summary>
        /// Dividing by zero gives infinities or NaN, not an exception.
        /// </summary>
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.x / s, v.y / s, v.z / s);

        /// <summary>
        /// Formats with the current culture, like Vector2d.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }
}

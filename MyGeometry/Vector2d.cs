using System;

namespace MyGeometry
{
    public struct Vector2d
    {
        public double x, y;
        /// <summary>
        /// Min(MaxValue, p) is p, so a running minimum can start from MaxValue, and a running
        /// maximum from MinValue.
        /// </summary>
        public static readonly Vector2d MaxValue = new Vector2d(double.MaxValue, double.MaxValue);
        public static readonly Vector2d MinValue = new Vector2d(double.MinValue, double.MinValue);

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public Vector2d(Vector2d v) : this(v.x, v.y)
        {
        }

        /// <summary>
        /// Math.Max and Math.Min return NaN if either side is NaN.
        /// </summary>
        public static Vector2d Max(Vector2d a, Vector2d b) => new Vector2d(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2d Min(Vector2d a, Vector2d b) => new Vector2d(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public double Dot(Vector2d v) => x * v.x + y * v.y;
        public double Length() => Math.Sqrt(Dot(this));
        // A zero vector gives NaN components; callers test for that.
        public Vector2d Normalize() => this / Length();

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.x + b.x, a.y + b.y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.x - b.x, a.y - b.y);
        public static Vector2d operator *(Vector2d v, double s) => new Vector2d(v.x * s, v.y * s);
        public static Vector2d operator *(double s, Vector2d v) => v * s;
        public static Vector2d operator /(Vector2d v, double s) => new Vector2d(v.x / s, v.y / s);

        /// <summary>
        /// Doubles format with the current culture, so the decimal separator may be a comma.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}

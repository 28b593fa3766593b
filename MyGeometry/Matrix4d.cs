using System;

namespace MyGeometry
{
    // 4x4 matrix indexed [row, col]; it acts on column vectors, so A * B applies B first.
    public class Matrix4d
    {
        readonly double[] e = new double[16];

        /// <summary>
        /// All sixteen entries start at zero, e[15] included, so this is not the identity; operator
        /// * relies on the zeros to accumulate.
        /// </summary>
        public Matrix4d()
        {
        }

        /// <summary>
        /// Fills the upper-left 3x3 and e[15]; the translation column and the bottom row stay zero.
        /// </summary>
        public Matrix4d(Matrix3d m)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    e[i * 4 + j] = m.e[i * 3 + j];
            e[15] = 1;
        }

        public double this[int row, int col]
        {
            get { return e[row * 4 + col]; }
            set { e[row * 4 + col] = value; }
        }

        public static Matrix4d IdentityMatrix() => ScalingMatrix(1, 1, 1);

        public static Matrix4d ScalingMatrix(double sx, double sy, double sz)
        {
            var m = new Matrix4d();
            m.e[0] = sx;
            m.e[5] = sy;
            m.e[10] = sz;
            m.e[15] = 1;
            return m;
        }

        public static Matrix4d TranslationMatrix(Vector3d t)
        {
            var m = IdentityMatrix();
            // Entries 3, 7 and 11 form the last column, which w = 1 carries into x, y and z.
            m.e[3] = t.x;
            m.e[7] = t.y;
            m.e[11] = t.z;
            return m;
        }

        // Right-handed turn by radians about the axis (counter-clockwise looking down the axis).
        public static Matrix4d RotationMatrix(Vector3d axis, double radians)
        {
            Vector3d a = axis.Normalize();
            double c = Math.Cos(radians), s = Math.Sin(radians);
            // k is the cross-product matrix of a (k times v equals a cross v), so this is
            // Rodrigues' formula; a zero axis gives NaN entries.
            double[] k = { 0, -a.z, a.y, a.z, 0, -a.x, -a.y, a.x, 0 };
            var m = IdentityMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m.e[i * 4 + j] = (i == j ? c : 0) + (1 - c) * a[i] * a[j] + s * k[i * 3 + j];
            return m;
        }

        // The shortest turn that takes the direction of u onto the direction of v.
        public static Matrix4d RotationMatrixU2V(Vector3d u, Vector3d v)
        {
            u = u.Normalize();
            v = v.Normalize();
            Vector3d axis = u.Cross(v);
            // sin is a length and never negative, so Atan2 yields an angle from 0 to pi.
            double sin = axis.Length(), cos = u.Dot(v);
            if (sin > 1e-12)
                return RotationMatrix(axis, Math.Atan2(sin, cos));
            // Below the threshold u and v are parallel; a positive dot means they point the same
            // way.
            if (cos > 0)
                return IdentityMatrix();
            // Opposite directions: half a turn about any axis perpendicular to u.
            Vector3d p = u.Cross(Math.Abs(u.x) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0));
            // p crosses u with x unless |u.x| is at least 0.9, which keeps p well away from zero
            // length.
            return RotationMatrix(p, Math.PI);
        }

        public Matrix4d Transpose()
        {
            var m = new Matrix4d();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    m.e[j * 4 + i] = e[i * 4 + j];
            return m;
        }

        // The rows in order.
        public double[] ToArray() => (double[])e.Clone();

        // Gauss-Jordan elimination with partial pivoting.
        public Matrix4d Inverse()
        {
            double[] a = ToArray();
            var inv = IdentityMatrix();
            double[] b = inv.e;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++)
                    if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c]))
                        p = i;
                // Only an exact zero pivot throws; near-singular input still returns a result.
                if (a[p * 4 + c] == 0)
                    throw new InvalidOperationException("Matrix is singular.");
                for (int j = 0; j < 4; j++)
                {
                    // Rows of a and b are swapped together so b undergoes the same row operations
                    // as a.
                    Swap(a, c * 4 + j, p * 4 + j);
                    Swap(b, c * 4 + j, p * 4 + j);
                }
                double d = a[c * 4 + c];
                for (int j = 0; j < 4; j++)
                {
                    a[c * 4 + j] /= d;
                    b[c * 4 + j] /= d;
                }
                for (int i = 0; i < 4; i++)
                {
                    double f = a[i * 4 + c];
                    // The pivot row is skipped, and rows already zero in column c need no change.
                    if (i == c || f == 0)
                        continue;
                    for (int j = 0; j < 4; j++)
                    {
                        a[i * 4 + j] -= f * a[c * 4 + j];
                        b[i * 4 + j] -= f * b[c * 4 + j];
                    }
                }
            }
            return inv;
        }

        /// <summary>
        /// Gives the same result as Inverse.
        /// </summary>
        public Matrix4d Inverse_alglib() => Inverse();

        static void Swap(double[] a, int i, int j)
        {
            double t = a[i];
            a[i] = a[j];
            a[j] = t;
        }

        public static Matrix4d operator *(Matrix4d a, Matrix4d b)
        {
            var m = new Matrix4d();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        m.e[i * 4 + j] += a.e[i * 4 + k] * b.e[k * 4 + j];
            return m;
        }

        public static Vector4d operator *(Matrix4d m, Vector4d v)
        {
            double[] r = new double[4];
            for (int i = 0; i < 4; i++)
                r[i] = m.e[i * 4] * v.x + m.e[i * 4 + 1] * v.y + m.e[i * 4 + 2] * v.z + m.e[i * 4 + 3] * v.w;
            return new Vector4d { x = r[0], y = r[1], z = r[2], w = r[3] };
        }
    }
}

namespace MyGeometry
{
    public class Matrix2d
    {
        readonly Vector2d c0, c1;

        public Matrix2d(Vector2d c0, Vector2d c1)
        {
            this.c0 = c0;
            this.c1 = c1;
        }

        /// <summary>
        /// Columns times components: c0 = (1,0) and c1 = (0,2) times (3,4) gives (3,8).
        /// </summary>
        public static Vector2d operator *(Matrix2d m, Vector2d v) => m.c0 * v.x + m.c1 * v.y;
    }

    public class Matrix3d
    {
        /// <summary>
        /// Row-major, e[row * 3 + col]; internal so Matrix4d can read it.
        /// </summary>
        internal readonly double[] e = new double[9];

        // Nine values, row by row.
        public Matrix3d(double[] arr)
        {
            // Array.Copy throws if arr has fewer than nine values; any extra values are ignored.
            System.Array.Copy(arr, e, 9);
        }

        // The three vectors are the columns (the axes of a frame).
        public Matrix3d(Vector3d c0, Vector3d c1, Vector3d c2)
        {
            for (int i = 0; i < 3; i++)
            {
                e[i * 3] = c0[i];
                e[i * 3 + 1] = c1[i];
                e[i * 3 + 2] = c2[i];
            }
        }

        public Matrix3d Transpose()
        {
            var t = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[j * 3 + i] = e[i * 3 + j];
            return new Matrix3d(t);
        }
    }
}

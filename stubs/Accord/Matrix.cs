// Replaces Accord.Math.Matrix.Submatrix (picks the listed elements of a vector).
namespace Accord.Math
{
    public static class Matrix
    {
        public static T[] Submatrix<T>(this T[] source, int[] indexes)
        {
            return System.Array.ConvertAll(indexes, i => source[i]);
        }
    }
}

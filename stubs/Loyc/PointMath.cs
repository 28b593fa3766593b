// Replaces Loyc.Geometry Point<T> and PointMath.ComputeConvexHull (monotone chain, counter-clockwise with y up).
using System.Collections.Generic;
using System.Linq;

namespace Loyc.Geometry
{
    public struct Point<T>
    {
        public T X, Y;

        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }
    }

    public static class PointMath
    {
        public static IList<Point<double>> ComputeConvexHull(IEnumerable<Point<double>> points, bool sortingNeeded = true)
        {
            var p = points.ToList();
            if (sortingNeeded)
                p.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            if (p.Count < 3)
                return p;
            var hull = new List<Point<double>>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var q in pass == 0 ? p : Enumerable.Reverse(p))
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], q) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(q);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        static double Cross(Point<double> o, Point<double> a, Point<double> b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using MyGeometry;

namespace EvteTia
{
    // Shared tolerances, the colour palette and small 2D/3D geometry tests.
    public static class Utils
    {
        // Numeric tolerance: angles in radians, world distances, speed ratios.
        public static double thresh = 1e-3;
        // Screen tolerance in pixels for picking and merging; also the side count of stroke tubes.
        public static double pixel_thresh = 10;

        // Entries 0-2 are the x, y and z axis (vanishing direction) colours. Callers index it past
        // 5 + the number of sketches without wrapping, so it is long.
        public static Color[] ColorMall = Palette(64);

        static Color[] Palette(int n)
        {
            Color[] named = { Color.Red, Color.Green, Color.Blue, Color.Orange, Color.Magenta, Color.Cyan,
                Color.Gold, Color.Purple, Color.Brown, Color.DeepPink, Color.Teal, Color.Olive };
            Color[] c = new Color[n];
            for (int i = 0; i < n; i++)
            {
                if (i < named.Length)
                {
                    c[i] = named[i];
                    continue;
                }
                // Golden-angle hue steps keep later entries apart from their neighbours.
                double h = (i * 137.508) % 360 / 60, v = (i % 2 == 0) ? 230 : 160;
                double f = h - Math.Floor(h), p = 0, q = v * (1 - f), t = v * f;
                double[][] rgb = { new[] { v, t, p }, new[] { q, v, p }, new[] { p, v, t }, new[] { p, q, v }, new[] { t, p, v }, new[] { v, p, q } };
                double[] s = rgb[(int)h % 6];
                c[i] = Color.FromArgb((int)s[0], (int)s[1], (int)s[2]);
            }
            return c;
        }

        // A position that failed to compute: NaN, infinite or left at the Min/MaxValue sentinel.
        static bool Bad(double d)
        {
            return double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) == double.MaxValue;
        }

        public static bool isNull(Vector2d v)
        {
            return Bad(v.x) || Bad(v.y);
        }

        public static bool isNull(Vector3d v)
        {
            return Bad(v.x) || Bad(v.y) || Bad(v.z);
        }

        // Same line through the origin: parallel or opposite within about 8 degrees.
        public static bool IsVectorCoincident(Vector3d a, Vector3d b)
        {
            double la = a.Length(), lb = b.Length();
            if (la == 0 || lb == 0)
                return false;
            return Math.Abs(a.Dot(b)) / (la * lb) > 0.99;
        }

        // Axis-aligned box with the corner order of Cuboid.UnitCube: the first ring (the bottom
        // face, GetBottomFace) at the lowest z, the second ring above it.
        public static Cuboid FindBoundingBox(List<Vector3d> pts)
        {
            Vector3d lo = Vector3d.MaxValue, hi = Vector3d.MinValue;
            foreach (Vector3d p in pts)
            {
                lo = Vector3d.Min(lo, p);
                hi = Vector3d.Max(hi, p);
            }
            Point3[] c = new Point3[8];
            for (int i = 0; i < 8; i++)
            {
                int k = i % 4;
                c[i] = new Point3(k == 1 || k == 2 ? hi.x : lo.x, k >= 2 ? hi.y : lo.y, i >= 4 ? hi.z : lo.z);
            }
            return new Cuboid(c);
        }

        // Corners (minx, maxy), (maxx, maxy), (maxx, miny), (minx, miny): points_[1] is the
        // maximum and points_[3] the minimum corner.
        public static Quad2D FindBoundingBox(List<Vector2d> pts)
        {
            Vector2d lo = Vector2d.MaxValue, hi = Vector2d.MinValue;
            foreach (Vector2d p in pts)
            {
                lo = Vector2d.Min(lo, p);
                hi = Vector2d.Max(hi, p);
            }
            return new Quad2D(new Point2(new Vector2d(lo.x, hi.y)), new Point2(hi),
                new Point2(new Vector2d(hi.x, lo.y)), new Point2(lo));
        }

        // Even-odd crossing test; the polygon is closed from its last point back to the first.
        static bool InPoly(Vector2d p, int n, Func<int, Vector2d> at)
        {
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2d a = at(i), b = at(j);
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        public static bool PointInPoly(Vector2d p, IList<Point2> poly)
        {
            return InPoly(p, poly.Count, i => poly[i].pos);
        }

        // Distance from p to the segment ab (not squared).
        public static double PointTolineSegmentDistance2(Vector2d p, Vector2d a, Vector2d b)
        {
            Vector2d d = b - a;
            double len2 = d.Dot(d);
            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / len2));
            return (a + d * t - p).Length();
        }

        // Foot of the perpendicular from p on the infinite line ab; NaN when a equals b.
        public static Vector2d FindPointTolineFootPrint(Vector2d p, Vector2d a, Vector2d b)
        {
            Vector2d d = b - a;
            return a + d * ((p - a).Dot(d) / d.Dot(d));
        }

        static double Cross(Vector2d u, Vector2d v)
        {
            return u.x * v.y - u.y * v.x;
        }

        // Intersection of the infinite lines a1a2 and b1b2; parallel lines give infinity or NaN.
        public static Vector2d GetIntersectPoint(Vector2d a1, Vector2d a2, Vector2d b1, Vector2d b2)
        {
            Vector2d d1 = a2 - a1, d2 = b2 - b1;
            return a1 + d1 * (Cross(b1 - a1, d2) / Cross(d1, d2));
        }

        // Segments ab and cd share at least one point (touching counts).
        public static bool IsSegmentsIntersecting(Vector2d a, Vector2d b, Vector2d c, Vector2d d)
        {
            double o1 = Cross(b - a, c - a), o2 = Cross(b - a, d - a);
            double o3 = Cross(d - c, a - c), o4 = Cross(d - c, b - c);
            if (o1 == 0 && o2 == 0)
                return Math.Max(Math.Min(a.x, b.x), Math.Min(c.x, d.x)) <= Math.Min(Math.Max(a.x, b.x), Math.Max(c.x, d.x))
                    && Math.Max(Math.Min(a.y, b.y), Math.Min(c.y, d.y)) <= Math.Min(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return o1 * o2 <= 0 && o3 * o4 <= 0;
        }

        // The segment ab comes within r of the centre c (it touches or enters the disc).
        public static bool IsLineSegmentIntersectWithCircle(Vector2d a, Vector2d b, Vector2d c, double r)
        {
            return PointTolineSegmentDistance2(c, a, b) <= r;
        }

        // Where the segment ab crosses the circle (c, r): the first crossing from a, so with a
        // inside and b outside it is the exit point. Without a crossing, the segment point
        // nearest c.
        public static Vector2d FindLinesegmentCircleIntersection(Vector2d a, Vector2d b, Vector2d c, double r)
        {
            Vector2d d = b - a, f = a - c;
            double A = d.Dot(d), B = 2 * f.Dot(d), C = f.Dot(f) - r * r;
            double disc = B * B - 4 * A * C;
            if (A > 0 && disc >= 0)
            {
                double s = Math.Sqrt(disc), t1 = (-B - s) / (2 * A), t2 = (-B + s) / (2 * A);
                if (t1 >= 0 && t1 <= 1)
                    return a + d * t1;
                if (t2 >= 0 && t2 <= 1)
                    return a + d * t2;
            }
            double t = A == 0 ? 0 : Math.Max(0, Math.Min(1, -f.Dot(d) / A));
            return a + d * t;
        }

        // Does the segment uv cross the planar polygon pts (normal n)? ipoint is the crossing
        // with the polygon's plane, tested for lying inside the polygon.
        public static bool IsLinePlaneIntersect(Vector3d u, Vector3d v, Vector3d n, Point3[] pts, out Vector3d ipoint)
        {
            ipoint = new Vector3d();
            double den = n.Dot(v - u);
            if (pts == null || pts.Length < 3 || Math.Abs(den) < 1e-12)
                return false;
            double t = n.Dot(pts[0].pos - u) / den;
            if (t < 0 || t > 1)
                return false;
            ipoint = u + (v - u) * t;
            // Drop the normal's largest axis and test in the remaining two.
            int k = Math.Abs(n.x) > Math.Abs(n.y) ? (Math.Abs(n.x) > Math.Abs(n.z) ? 0 : 2) : (Math.Abs(n.y) > Math.Abs(n.z) ? 1 : 2);
            int i0 = k == 0 ? 1 : 0, i1 = k == 2 ? 1 : 2;
            Vector3d q = ipoint;
            return InPoly(new Vector2d(q[i0], q[i1]), pts.Length, i => new Vector2d(pts[i].pos[i0], pts[i].pos[i1]));
        }

        // The plane takes the palette colour of the room axis its normal is closest to.
        public static void ComputeVanishingColor(PlanarShape3 plane)
        {
            Vector3d n = plane.normal;
            double ax = Math.Abs(n.x), ay = Math.Abs(n.y), az = Math.Abs(n.z);
            plane.color = ColorMall[ax >= ay && ax >= az ? 0 : (ay >= az ? 1 : 2)];
        }
    }
}

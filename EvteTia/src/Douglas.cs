/*
 * Simplifies a polyline by Douglas-Peucker. Index spans wait on a stack, and a flag array marks
 * the points that are kept, so the result keeps the input order whatever order spans are split in.
 * Also holds the constant tag used for stroke style changes.
 */
using System.Collections.Generic;
using MyGeometry;

namespace EvteTia
{
    public static class Douglas
    {
        // Douglas-Peucker reduction: keeps both end points and every point farther than tolerance
        // from the chord of the span it splits.
        public static List<Vector2d> DouglasPeuckerReduction(List<Vector2d> points, double tolerance)
        {
            // With fewer than three points nothing can be dropped, so a copy comes back and the
            // caller never shares the input list. Null gives an empty list.
            if (points == null || points.Count < 3)
                return points == null ? new List<Vector2d>() : new List<Vector2d>(points);
            bool[] keep = new bool[points.Count];
            keep[0] = keep[points.Count - 1] = true;
            Stack<int[]> spans = new Stack<int[]>();
            spans.Push(new[] { 0, points.Count - 1 });
            while (spans.Count > 0)
            {
                int[] s = spans.Pop();
                int far = -1;
                // Starting farDist at tolerance means a point must strictly exceed it to split a
                // span. The value from Utils is compared with tolerance as it is.
                double farDist = tolerance;
                for (int i = s[0] + 1; i < s[1]; i++)
                {
                    double d = Utils.PointTolineSegmentDistance2(points[i], points[s[0]], points[s[1]]);
                    if (d > farDist)
                    {
                        far = i;
                        farDist = d;
                    }
                }
                // No point lies beyond tolerance, so the span keeps only its two ends.
                if (far < 0)
                    continue;
                keep[far] = true;
                // Both halves share the split point, which is already marked kept.
                spans.Push(new[] { s[0], far });
                spans.Push(new[] { far, s[1] });
            }
            List<Vector2d> result = new List<Vector2d>();
            for (int i = 0; i < points.Count; i++)
                if (keep[i])
                    result.Add(points[i]);
            return result;
        }
    }

    public static class StrokeElems
    {
        // ChangeStrokeStyle tag that rebuilds both the 2D and the 3D mesh.
        public const int MESH = 0;
    }
}

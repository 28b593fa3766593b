using System;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;

namespace EvteTia
{
    // Snaps stroke points (image pixel coordinates, x = column) onto edges of the canvas image.
    public class EZSketching
    {
        int[,] edges_;

        public EZSketching(Image<Bgr, byte> image)
        {
            edges_ = new Canny(image).EdgeMap;
        }

        // Each point moves to the nearest edge pixel within threshold; points with no edge that
        // close stay where they are. Returns a new list of the same length.
        public List<Vector2d> Refine(List<Vector2d> stroke, float threshold)
        {
            int w = edges_.GetLength(0), h = edges_.GetLength(1), r = (int)Math.Ceiling(threshold);
            List<Vector2d> result = new List<Vector2d>();
            foreach (Vector2d p in stroke)
            {
                Vector2d best = p;
                double bestDist = threshold;
                int cx = (int)Math.Round(p.x), cy = (int)Math.Round(p.y);
                for (int x = Math.Max(0, cx - r); x <= Math.Min(w - 1, cx + r); x++)
                    for (int y = Math.Max(0, cy - r); y <= Math.Min(h - 1, cy + r); y++)
                    {
                        Vector2d q = new Vector2d(x, y);
                        double d = (q - p).Length();
                        if (edges_[x, y] > 0 && d <= bestDist)
                        {
                            best = q;
                            bestDist = d;
                        }
                    }
                result.Add(best);
            }
            return result;
        }
    }
}

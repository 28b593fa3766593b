using System;
using System.Collections.Generic;
using MyGeometry;

namespace PolygonDecompose
{
    // Ear-cutting triangulation of a simple polygon: a polygon of n vertices (none straight)
    // gives n - 2 triangles, each in the polygon's own winding.
    public class CPolygonShape : CPolygon
    {
        List<Vector2d[]> triangles_ = new List<Vector2d[]>();

        public CPolygonShape(Vector2d[] points) : base(points)
        {
        }

        public int NumberOfPolygons
        {
            get { return triangles_.Count; }
        }

        public Vector2d[] Polygons(int i)
        {
            return triangles_[i];
        }

        static bool InTriangle(Vector2d p, Vector2d a, Vector2d b, Vector2d c, double sign)
        {
            return Turn(a, b, p) * sign >= 0 && Turn(b, c, p) * sign >= 0 && Turn(c, a, p) * sign >= 0;
        }

        // Cuts ears until the polygon is used up. Returns false (keeping the triangles found so
        // far) when fewer than three vertices are given or no ear is left, as for a
        // self-intersecting outline.
        public bool CutEar()
        {
            triangles_.Clear();
            List<Vector2d> v = new List<Vector2d>(vertices_);
            double area = 0;
            for (int i = 0; i < v.Count; i++)
                area += v[i].x * v[(i + 1) % v.Count].y - v[(i + 1) % v.Count].x * v[i].y;
            double sign = Math.Sign(area);
            if (v.Count < 3 || sign == 0)
                return false;
            while (v.Count > 3)
            {
                bool cut = false;
                for (int i = 0; i < v.Count && !cut; i++)
                {
                    Vector2d a = v[(i + v.Count - 1) % v.Count], b = v[i], c = v[(i + 1) % v.Count];
                    double t = Turn(a, b, c) * sign;
                    if (t < 0)
                        continue;
                    bool ear = true;
                    if (t > 0)
                        for (int j = 0; j < v.Count && ear; j++)
                        {
                            Vector2d p = v[j];
                            bool corner = (p.x == a.x && p.y == a.y) || (p.x == b.x && p.y == b.y) || (p.x == c.x && p.y == c.y);
                            ear = corner || !InTriangle(p, a, b, c, sign);
                        }
                    if (!ear)
                        continue;
                    // A straight vertex is dropped without a triangle.
                    if (t > 0)
                        triangles_.Add(new[] { a, b, c });
                    v.RemoveAt(i);
                    cut = true;
                }
                if (!cut)
                    return false;
            }
            if (Turn(v[0], v[1], v[2]) != 0)
                triangles_.Add(v.ToArray());
            return true;
        }
    }
}

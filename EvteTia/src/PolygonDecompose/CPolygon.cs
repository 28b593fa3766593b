using MyGeometry;

namespace PolygonDecompose
{
    // A simple polygon given by its vertices in order (either winding).
    public class CPolygon
    {
        protected Vector2d[] vertices_;

        public CPolygon(Vector2d[] points)
        {
            vertices_ = (Vector2d[])points.Clone();
        }

        // z of the cross product of the edges meeting at vertex i.
        protected static double Turn(Vector2d a, Vector2d b, Vector2d c)
        {
            return (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);
        }

        // Convex when every vertex turns the same way (straight vertices are ignored), concave
        // otherwise; Unknown below three vertices.
        public PolygonType GetPolygonType()
        {
            int n = vertices_.Length;
            if (n < 3)
                return PolygonType.Unknown;
            bool pos = false, neg = false;
            for (int i = 0; i < n; i++)
            {
                double t = Turn(vertices_[(i + n - 1) % n], vertices_[i], vertices_[(i + 1) % n]);
                pos |= t > 0;
                neg |= t < 0;
            }
            return pos && neg ? PolygonType.Concave : PolygonType.Convex;
        }
    }
}

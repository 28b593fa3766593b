using System;
using System.Collections.Generic;
using MyGeometry;

namespace EvteTia
{
    // Natural cubic spline through the control points, parameterised by chord length. The
    // SamplePoints methods fill the sample, unit tangent and unit normal lists; samples are evenly
    // spaced in arc length and include both ends.
    public class CubicSpline2
    {
        public List<Vector2d> jointPoints_ = new List<Vector2d>();
        public List<Vector2d> sampledPoints_ = new List<Vector2d>();
        public List<Vector2d> sampledPointsTangents_ = new List<Vector2d>();
        public List<Vector2d> sampledPointsNormals_ = new List<Vector2d>();

        Vector2d[] p_;      // control points, repeated neighbours removed
        Vector2d[] m_;      // second derivatives at the knots (zero at both ends)
        double[] t_;        // knots: cumulative chord length

        public CubicSpline2(Vector2d[] controlPoints)
        {
            // Pixel chains can repeat a point; equal neighbours would give a zero-length interval.
            List<Vector2d> pts = new List<Vector2d>();
            foreach (Vector2d p in controlPoints)
                if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length() > 1e-12)
                    pts.Add(p);
            int n = pts.Count;
            p_ = pts.ToArray();
            m_ = new Vector2d[n];
            t_ = new double[n];
            for (int i = 1; i < n; i++)
                t_[i] = t_[i - 1] + (p_[i] - p_[i - 1]).Length();

            // Tridiagonal system for the interior second derivatives, solved forward then back.
            double[] c = new double[n];
            Vector2d[] d = new Vector2d[n];
            for (int i = 1; i < n - 1; i++)
            {
                double h0 = t_[i] - t_[i - 1], h1 = t_[i + 1] - t_[i];
                double b = 2 * (h0 + h1) - h0 * c[i - 1];
                c[i] = h1 / b;
                d[i] = (6 * ((p_[i + 1] - p_[i]) / h1 - (p_[i] - p_[i - 1]) / h0) - h0 * d[i - 1]) / b;
            }
            for (int i = n - 2; i > 0; i--)
                m_[i] = d[i] - c[i] * m_[i + 1];
        }

        // Point and derivative at parameter t in [0, t_[n-1]].
        Vector2d Eval(double t, out Vector2d deriv)
        {
            int n = p_.Length;
            if (n < 2)
            {
                deriv = new Vector2d(1, 0);
                return p_[0];
            }
            int k = Array.BinarySearch(t_, t);
            if (k < 0)
                k = ~k - 1;
            k = Math.Max(0, Math.Min(n - 2, k));
            double h = t_[k + 1] - t_[k], a = (t_[k + 1] - t) / h, b = (t - t_[k]) / h;
            deriv = (p_[k + 1] - p_[k]) / h + ((1 - 3 * a * a) * m_[k] + (3 * b * b - 1) * m_[k + 1]) * (h / 6);
            return a * p_[k] + b * p_[k + 1] + ((a * a * a - a) * m_[k] + (b * b * b - b) * m_[k + 1]) * (h * h / 6);
        }

        // Dense table of (parameter, arc length) used to place samples by arc length.
        void ArcTable(out List<double> ts, out List<double> ls)
        {
            ts = new List<double> { 0 };
            ls = new List<double> { 0 };
            Vector2d d, prev = Eval(0, out d);
            for (int k = 0; k + 1 < p_.Length; k++)
                for (int j = 1; j <= 16; j++)
                {
                    double t = t_[k] + (t_[k + 1] - t_[k]) * j / 16;
                    Vector2d q = Eval(t, out d);
                    ts.Add(t);
                    ls.Add(ls[ls.Count - 1] + (q - prev).Length());
                    prev = q;
                }
        }

        public void SamplePoints(int n)
        {
            sampledPoints_ = new List<Vector2d>();
            sampledPointsTangents_ = new List<Vector2d>();
            if (p_.Length == 0)
            {
                GetSamplePointsNormals();
                return;
            }
            List<double> ts, ls;
            ArcTable(out ts, out ls);
            double total = ls[ls.Count - 1];
            int j = 0;
            for (int i = 0; i < n; i++)
            {
                double s = n > 1 ? total * i / (n - 1) : 0;
                while (j + 2 < ls.Count && ls[j + 1] < s)
                    j++;
                double t = ts[ts.Count - 1];
                if (i < n - 1 || n == 1)
                {
                    double span = ls[j + 1 < ls.Count ? j + 1 : j] - ls[j];
                    t = span > 0 ? ts[j] + (ts[j + 1] - ts[j]) * Math.Min(1, (s - ls[j]) / span) : ts[j];
                }
                Vector2d d;
                sampledPoints_.Add(Eval(t, out d));
                sampledPointsTangents_.Add(d.Normalize());
            }
            GetSamplePointsNormals();
        }

        // Samples about step apart along the curve (at least the two ends).
        public void SamplePoints(double step)
        {
            int n = 2;
            if (p_.Length > 1)
            {
                List<double> ts, ls;
                ArcTable(out ts, out ls);
                n = Math.Max(2, (int)Math.Round(ls[ls.Count - 1] / step) + 1);
            }
            SamplePoints(n);
        }

        // Unit normals: the sampled tangents turned by +90 degrees.
        public void GetSamplePointsNormals()
        {
            sampledPointsNormals_ = new List<Vector2d>();
            foreach (Vector2d t in sampledPointsTangents_)
                sampledPointsNormals_.Add(new Vector2d(-t.y, t.x).Normalize());
        }
    }
}

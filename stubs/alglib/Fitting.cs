// Replaces alglib's polynomialfit/barycentricdiff1, pcabuildbasis and lrbuild/lrunpack (least squares on MathNet).
using System;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

public partial class alglib
{
    // Power-basis coefficients in u = (t - mid) / scale.
    public class barycentricinterpolant
    {
        internal double[] c;
        internal double mid, scale;
    }

    /// <summary>
    /// Only rmserror is kept here; alglib's report also has avgerror, avgrelerror, maxerror and
    /// taskrcond.
    /// </summary>
    public class polynomialfitreport
    {
        public double rmserror;
    }

    public class linearmodel
    {
        internal double[] w;
    }

    /// <summary>
    /// Empty here, while alglib's lrreport carries error estimates such as rmserror and avgerror.
    /// </summary>
    public class lrreport
    {
    }

    public static void polynomialfit(double[] x, double[] y, int m, out int info, out barycentricinterpolant p, out polynomialfitreport rep)
    {
        int n = Math.Min(x.Length, y.Length);
        double lo = x.Take(n).Min(), hi = x.Take(n).Max();
        double mid = (lo + hi) / 2, scale = hi > lo ? (hi - lo) / 2 : 1;
        var u = x.Take(n).Select(t => (t - mid) / scale).ToArray();
        p = new barycentricinterpolant { mid = mid, scale = scale, c = Fit.Polynomial(u, y.Take(n).ToArray(), Math.Min(m, n) - 1) };
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            double f, df;
            barycentricdiff1(p, x[i], out f, out df);
            sum += (f - y[i]) * (f - y[i]);
        }
        rep = new polynomialfitreport { rmserror = Math.Sqrt(sum / n) };
        info = 1;
    }

    public static void barycentricdiff1(barycentricinterpolant p, double t, out double f, out double df)
    {
        double u = (t - p.mid) / p.scale;
        f = 0;
        df = 0;
        for (int k = p.c.Length - 1; k >= 0; k--)
        {
            df = df * u + f;
            f = f * u + p.c[k];
        }
        df /= p.scale;
    }

    public static void pcabuildbasis(double[,] x, int npoints, int nvars, out int info, out double[] s2, out double[,] v)
    {
        var X = Matrix<double>.Build.Dense(npoints, nvars, (i, j) => x[i, j]);
        var mean = X.ColumnSums() / npoints;
        var svd = Matrix<double>.Build.Dense(npoints, nvars, (i, j) => x[i, j] - mean[j]).Svd(true);
        s2 = new double[nvars];
        for (int i = 0; i < svd.S.Count; i++)
            s2[i] = svd.S[i] * svd.S[i] / Math.Max(npoints - 1, 1);
        v = svd.VT.Transpose().ToArray();
        info = 1;
    }

    public static void lrbuild(double[,] xy, int npoints, int nvars, out int info, out linearmodel lm, out lrreport rep)
    {
        lm = new linearmodel();
        rep = new lrreport();
        info = npoints < nvars + 2 || nvars < 1 ? -1 : 1;
        if (info < 0)
            return;
        var A = Matrix<double>.Build.Dense(npoints, nvars + 1, (i, j) => j < nvars ? xy[i, j] : 1);
        lm.w = (A.PseudoInverse() * Vector<double>.Build.Dense(npoints, i => xy[i, nvars])).ToArray();
    }

    public static void lrunpack(linearmodel lm, out double[] v, out int nvars)
    {
        v = (double[])lm.w.Clone();
        nvars = v.Length - 1;
    }
}

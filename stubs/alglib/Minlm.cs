// Replaces alglib's minlm* Levenberg-Marquardt least squares (box bounds, analytic or differenced Jacobian).
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

public partial class alglib
{
    public delegate void ndimensional_fvec(double[] arg, double[] fi, object obj);
    public delegate void ndimensional_jac(double[] arg, double[] fi, double[,] jac, object obj);
    public delegate void ndimensional_rep(double[] arg, double func, object obj);

    public class minlmstate
    {
        internal int m, maxits;
        internal double[] x, bndl, bndu;
        internal double diffstep, epsg, epsf, epsx;
    }

    /// <summary>
    /// Empty here; alglib's minlmreport carries terminationtype, iterationscount and call counts,
    /// which callers of this stub cannot read.
    /// </summary>
    public class minlmreport
    {
    }

    public static void minlmcreatevj(int m, double[] x, out minlmstate state)
    {
        state = new minlmstate { m = m, x = (double[])x.Clone() };
    }

    public static void minlmcreatev(int m, double[] x, double diffstep, out minlmstate state)
    {
        minlmcreatevj(m, x, out state);
        state.diffstep = diffstep;
    }

    public static void minlmsetbc(minlmstate state, double[] bndl, double[] bndu)
    {
        state.bndl = (double[])bndl.Clone();
        state.bndu = (double[])bndu.Clone();
    }

    public static void minlmsetcond(minlmstate state, double epsg, double epsf, double epsx, int maxits)
    {
        state.epsg = epsg;
        state.epsf = epsf;
        state.epsx = epsg == 0 && epsf == 0 && epsx == 0 && maxits == 0 ? 1e-6 : epsx;
        state.maxits = maxits;
    }

    public static void minlmoptimize(minlmstate state, ndimensional_fvec fvec, ndimensional_rep rep, object obj)
    {
        minlmoptimize(state, fvec, null, rep, obj);
    }

    public static void minlmoptimize(minlmstate state, ndimensional_fvec fvec, ndimensional_jac jac, ndimensional_rep rep, object obj)
    {
        int n = state.x.Length, m = state.m;
        double[] x = Clamp(state, state.x), f = new double[m], ft = new double[m];
        double[,] J = new double[m, n];
        if (jac == null)
        {
            double h = state.diffstep > 0 ? state.diffstep : 1e-6;
            double[] fp = new double[m], fm = new double[m];
            jac = (a, fi, jj, o) =>
            {
                fvec(a, fi, o);
                for (int j = 0; j < n; j++)
                {
                    double aj = a[j];
                    a[j] = aj + h;
                    fvec(a, fp, o);
                    a[j] = aj - h;
                    fvec(a, fm, o);
                    a[j] = aj;
                    for (int i = 0; i < m; i++)
                        jj[i, j] = (fp[i] - fm[i]) / (2 * h);
                }
            };
        }
        jac(x, f, J, obj);
        double cost = SumSq(f), lambda = 1e-3;
        for (int it = 0; state.maxits == 0 || it < state.maxits; it++)
        {
            var Jm = Matrix<double>.Build.DenseOfArray(J);
            var g = Jm.TransposeThisAndMultiply(Vector<double>.Build.DenseOfArray(f));
            var A = Jm.TransposeThisAndMultiply(Jm);
            // Variables held at a bound by a gradient pointing outward stay fixed this iteration.
            var free = new List<int>();
            double gnorm = 0;
            for (int j = 0; j < n; j++)
            {
                if (state.bndl != null && x[j] <= state.bndl[j] && g[j] > 0 || state.bndu != null && x[j] >= state.bndu[j] && g[j] < 0)
                    continue;
                free.Add(j);
                gnorm += g[j] * g[j];
            }
            if (Math.Sqrt(gnorm) <= state.epsg)
                break;
            double[] xt = null;
            double costT = double.NaN;
            while (lambda < 1e16)
            {
                var H = Matrix<double>.Build.Dense(free.Count, free.Count, (r, c) => A[free[r], free[c]] + (r == c ? lambda * Math.Max(A[free[r], free[r]], 1e-12) : 0));
                var d = H.Solve(Vector<double>.Build.Dense(free.Count, r => -g[free[r]]));
                xt = (double[])x.Clone();
                for (int r = 0; r < free.Count; r++)
                    xt[free[r]] += d[r];
                xt = Clamp(state, xt);
                fvec(xt, ft, obj);
                costT = SumSq(ft);
                if (costT < cost)
                    break;
                lambda *= 10;
            }
            if (!(costT < cost))
                break;
            lambda = Math.Max(lambda / 10, 1e-15);
            double step = 0;
            for (int j = 0; j < n; j++)
                step += (xt[j] - x[j]) * (xt[j] - x[j]);
            x = xt;
            // rep is called after every accepted step whenever it is non-null, while alglib calls
            // it only once minlmsetxrep has turned reporting on.
            rep?.Invoke(x, costT, obj);
            bool done = cost - costT <= state.epsf * Math.Max(Math.Max(cost, costT), 1) || Math.Sqrt(step) <= state.epsx;
            cost = costT;
            if (done)
                break;
            Array.Clear(J, 0, J.Length);
            jac(x, f, J, obj);
        }
        state.x = x;
    }

    public static void minlmresults(minlmstate state, out double[] x, out minlmreport rep)
    {
        x = (double[])state.x.Clone();
        rep = new minlmreport();
    }

    static double[] Clamp(minlmstate state, double[] x)
    {
        var r = (double[])x.Clone();
        for (int j = 0; j < r.Length; j++)
        {
            if (state.bndl != null)
                r[j] = Math.Max(r[j], state.bndl[j]);
            if (state.bndu != null)
                r[j] = Math.Min(r[j], state.bndu[j]);
        }
        return r;
    }

    static double SumSq(double[] f)
    {
        double s = 0;
        foreach (double v in f)
            s += v * v;
        return s;
    }
}

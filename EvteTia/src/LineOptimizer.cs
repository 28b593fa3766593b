using MyGeometry;
using System;
using System.Collections.Generic;

namespace EvteTia
{
    /// <summary>
    /// Fits a line ax+by+c=0 to points by Levenberg-Marquardt, using the perpendicular distance
    /// (ax+by+c)/sqrt(a*a+b*b) as the residual.
    /// </summary>
    public class LineOptimizer
    {
        double[] initialx = null;
        List<Vector2d> points = null;

        int multivariate = 1;

        public void Init(List<Vector2d> points, double[] init_x)
        {
            this.initialx = init_x;
            this.points = points;
            this.multivariate = points.Count;
        }

        public double[] Optimize()
        {
            double[] x = initialx;

            double epsg = 0.0000000001;
            double epsf = 0;
            double epsx = 0;

            int maxits = 100;

            alglib.minlmstate state;
            alglib.minlmcreatevj(multivariate, x, out state);
            alglib.minlmsetcond(state, epsg, epsf, epsx, maxits);

            // The residual is the true distance, so scaling (a, b, c) does not lower it and the
            // fit cannot run off to a=b=c=0. The result is not normalised.
            alglib.minlmoptimize(state, function, jacobi, null, null);
            alglib.minlmreport rep;
            alglib.minlmresults(state, out x, out rep);

            return x;
        }

        /// <summary>
        /// Averages the true perpendicular distance. An empty point list divides by zero, and a=b=0
        /// gives NaN.
        /// </summary>
        public double GetFittingError(double[] x)     // x - solution, average error per point
        {
            double fitting_error = 0;
            foreach (Vector2d p in points)
            {
                double[] coef = new double[3];
                coef[0] = x[0];//a
                coef[1] = x[1];//b
                coef[2] = x[2];//c
                //distance = |ax+by+c|/sqrt(a*a+b*b)
                double dist = Math.Abs(coef[0] * p.x + coef[1] * p.y + coef[2]);
                dist /= Math.Sqrt(coef[0] * coef[0] + coef[1] * coef[1]);
                fitting_error += dist;
            }
            return fitting_error / points.Count;
        }

        #region alglib functions of LM
        // caller function
        //      func[i] = f_i
        void function(double[] x, double[] func, object obj)
        {
            /*
            * this callback calculates f_i(x_0,x_1,...)
            */

            int cur = 0;
            foreach(Vector2d p in points)
            {
                double[] param = new double[3];
                param[0] = x[0];
                param[1] = x[1];
                param[2] = x[2];

                func[cur] = (param[0] * p.x + param[1] * p.y + param[2]) / Math.Sqrt(param[0] * param[0] + param[1] * param[1]);
                cur ++;
            }
        }

        void jacobi(double[] x, double[] func, double[,] jacoi, object obj)
        {
            int cur = 0;
            foreach(Vector2d p in points)
            {
                double[] param = new double[3];
                param[0] = x[0];
                param[1] = x[1];
                param[2] = x[2];

                double n = Math.Sqrt(param[0] * param[0] + param[1] * param[1]);
                double val = (param[0] * p.x + param[1] * p.y + param[2]) / n;
                func[cur] = val;

                // d/da of (ax+by+c)/n is x/n - val*a/n^2, and likewise for b; d/dc is 1/n.
                jacoi[cur, 0] = p.x / n - val * param[0] / (n * n);
                jacoi[cur, 1] = p.y / n - val * param[1] / (n * n);
                jacoi[cur,2] = 1 / n;
                cur ++;
            }
        }
        #endregion

        private void OutputEnergy(double[] x, string prefix_text)
        {
            Console.Write("x = [");
            for (int i = 0; i < x.Length; i++)
                Console.Write(x[i].ToString("f3") + ",");
            Console.WriteLine("]");

            Console.WriteLine(prefix_text + " energy = " + GetFittingError(x));
        }
    }
}

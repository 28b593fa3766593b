/*
 * Fits a circle to 2D sample points with alglib's Levenberg-Marquardt solver, solving for centre
 * x, centre y and radius. Init stores the starting guess and a flat x,y sample array, and it must
 * run before LMOptimize. LMOptimize hands function and jacobi to alglib as callbacks. Both read
 * samplepoints and give one residual per sample: the sample's distance from the centre minus the
 * radius.
 */
using MyGeometry;
using System;
using System.Windows.Forms;

namespace EvteTia
{
    public class CircleLMOptimizer
    {
        double[] initialx = null;
        /// <summary>
        /// Flat coordinate list x0,y0,x1,y1,...; an odd trailing value is ignored because sample
        /// counts use Length / 2.
        /// </summary>
        double[] samplepoints = null;

        // caller fuction
        void function(double[] x, double[] funcs, object obj)
        {
            /*
             *x*[0] = x
             *x*[1] = y
             *x*[2] = radius
             */
            int iFunc = 0;
            int nSamples = samplepoints.Length / 2;
            int iSample = 0;
            int iSp = 0;
            while (iSample < nSamples)
            {
                double xi = samplepoints[iSp];
                double yi = samplepoints[iSp + 1];

                double dx = xi - x[0];
                double dy = yi - x[1];
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Example: with centre (0,0) and radius 5, sample (3,4) gives 5-5=0 and sample
                // (6,8) gives 10-5=5.
                double Fi = length - x[2];

                funcs[iFunc++] = Fi;

                iSample++;
                iSp += 2;
            }
        }

        void jacobi(double[] x, double[] funcs, double[,] jac, object obj)
        {
            /*
             *x*[0] = x
             *x*[1] = y
             *x*[2] = radius
             */
            int iFunc = 0;
            int nSamples = samplepoints.Length / 2;
            int iSample = 0;
            int iSp = 0;
            while (iSample < nSamples)
            {
                double xi = samplepoints[iSp];
                double yi = samplepoints[iSp + 1];

                double dx = xi - x[0];
                double dy = yi - x[1];
                double length = Math.Sqrt(dx * dx + dy * dy);
                double Fi = length - x[2];
                funcs[iFunc] = Fi;

                // Partial derivatives of length - r: d/dcx = (cx-xi)/length, d/dcy =
                // (cy-yi)/length, d/dr = -1.
                jac[iFunc, 0] = (x[0] - xi) / length;
                jac[iFunc, 1] = (x[1] - yi) / length;
                jac[iFunc, 2] = -1;

                iFunc++;
                iSample++;
                iSp += 2;
            }
        }

        public void Init(double[] _initialX, double[] _samplePoints)
        {
            // alglib needs the residual count here, which is one per sample, not the parameter
            // count.
            this.multivariate = _samplePoints.Length / 2;
            this.initialx = _initialX;
            this.samplepoints = _samplePoints;
        }

        int multivariate = 1;      //sample point order: x,y
        public double[] LMOptimize()
        {
            double[] x = initialx;

            // Stops when the gradient norm drops below 1e-10 or after 100 iterations.
            // epsf and epsx set to 0 turn those limits off.
            double epsg = 0.0000000001;
            double epsf = 0;
            double epsx = 0;

            int maxits = 100;

            alglib.minlmstate state;
            alglib.minlmcreatevj(multivariate, x, out state);
            alglib.minlmsetcond(state, epsg, epsf, epsx, maxits);

            alglib.minlmoptimize(state, function, jacobi, null, null);
            alglib.minlmreport rep;
            // minlmresults replaces x with the solved centre and radius, in the same order as the
            // initial guess.
            alglib.minlmresults(state, out x, out rep);

            return x;
        }
    }
}

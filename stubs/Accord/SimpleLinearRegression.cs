// Replaces Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression (least-squares line y = Slope x + Intercept).
namespace Accord.Statistics.Models.Regression.Linear
{
    public class SimpleLinearRegression
    {
        public double Slope { get; private set; }
        public double Intercept { get; private set; }

        public double Regress(double[] x, double[] y)
        {
            double mx = 0, my = 0, sxx = 0, sxy = 0, sse = 0;
            for (int i = 0; i < x.Length; i++)
            {
                mx += x[i] / x.Length;
                my += y[i] / x.Length;
            }
            for (int i = 0; i < x.Length; i++)
            {
                sxx += (x[i] - mx) * (x[i] - mx);
                sxy += (x[i] - mx) * (y[i] - my);
            }
            Slope = sxy / sxx;
            Intercept = my - Slope * mx;
            for (int i = 0; i < x.Length; i++)
                sse += (Compute(x[i]) - y[i]) * (Compute(x[i]) - y[i]);
            return sse;
        }

        public double Compute(double x)
        {
            return Slope * x + Intercept;
        }

        public double[] Compute(double[] x)
        {
            return System.Array.ConvertAll(x, Compute);
        }
    }
}

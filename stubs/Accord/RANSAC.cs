// Replaces Accord.MachineLearning.RANSAC<TModel> (random minimal samples, keeps the model with most inliers).
using System;
using System.Linq;

namespace Accord.MachineLearning
{
    public class RANSAC<TModel> where TModel : class
    {
        int minSamples;
        Random random = new Random(0);

        public RANSAC(int minSamples)
        {
            this.minSamples = minSamples;
        }

        public double Probability { get; set; } = 0.99;
        public double Threshold { get; set; }
        public int MaxEvaluations { get; set; } = 1000;
        public Func<int[], TModel> Fitting { get; set; }
        public Func<int[], bool> Degenerate { get; set; }
        public Func<TModel, double, int[]> Distances { get; set; }

        public TModel Compute(int size, out int[] inliers)
        {
            TModel best = null;
            inliers = null;
            int k = System.Math.Min(minSamples, size);
            int[] order = Enumerable.Range(0, size).ToArray();
            double needed = double.MaxValue;
            for (int eval = 0; eval < MaxEvaluations && eval < needed; eval++)
            {
                for (int i = 0; i < k; i++)
                {
                    int j = random.Next(i, size), t = order[i];
                    order[i] = order[j];
                    order[j] = t;
                }
                int[] sample = order.Take(k).ToArray();
                if (Degenerate != null && Degenerate(sample))
                    continue;
                TModel model = Fitting(sample);
                if (model == null)
                    continue;
                int[] found = Distances(model, Threshold);
                if (found.Length > (inliers == null ? 0 : inliers.Length))
                {
                    best = model;
                    inliers = found;
                    double w = (double)found.Length / size;
                    needed = System.Math.Log(1 - Probability) / System.Math.Log(1 - System.Math.Pow(w, k));
                }
            }
            return best;
        }
    }
}

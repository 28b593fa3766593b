// Replaces MRFWrapper.MarkovRandomField (native MRF solver): iterated conditional modes from the initial labels.
using System.Collections.Generic;

namespace MRFWrapper
{
    public class MarkovRandomField
    {
        // Energy = sum of dataCost[node * nLabels + label] + sum over pairs of weight * smoothCost[labelA * nLabels + labelB].
        public unsafe double run(int nNodes, int nLabels, double* dataCost, int nPairs, int* pairs, double* smoothCost, int iterations, double* pairWeights, int* initialLabels, int* resultLabels)
        {
            var edges = new List<int>[nNodes];
            for (int i = 0; i < nNodes; i++)
            {
                edges[i] = new List<int>();
                resultLabels[i] = initialLabels != null ? initialLabels[i] : 0;
            }
            for (int e = 0; e < nPairs; e++)
            {
                edges[pairs[2 * e]].Add(e);
                if (pairs[2 * e + 1] != pairs[2 * e])
                    edges[pairs[2 * e + 1]].Add(e);
            }
            for (int it = 0; it < iterations; it++)
            {
                bool changed = false;
                for (int i = 0; i < nNodes; i++)
                {
                    int best = resultLabels[i];
                    double bestCost = NodeCost(i, best, nLabels, dataCost, pairs, smoothCost, pairWeights, resultLabels, edges[i]);
                    for (int l = 0; l < nLabels; l++)
                    {
                        double c = NodeCost(i, l, nLabels, dataCost, pairs, smoothCost, pairWeights, resultLabels, edges[i]);
                        if (c < bestCost)
                        {
                            best = l;
                            bestCost = c;
                        }
                    }
                    changed |= best != resultLabels[i];
                    resultLabels[i] = best;
                }
                if (!changed)
                    break;
            }
            double energy = 0;
            for (int i = 0; i < nNodes; i++)
                energy += dataCost[i * nLabels + resultLabels[i]];
            for (int e = 0; e < nPairs; e++)
                energy += (pairWeights != null ? pairWeights[e] : 1) * smoothCost[resultLabels[pairs[2 * e]] * nLabels + resultLabels[pairs[2 * e + 1]]];
            return energy;
        }

        static unsafe double NodeCost(int node, int label, int nLabels, double* dataCost, int* pairs, double* smoothCost, double* pairWeights, int* labels, List<int> edges)
        {
            double c = dataCost[node * nLabels + label];
            foreach (int e in edges)
            {
                int a = pairs[2 * e] == node ? label : labels[pairs[2 * e]];
                int b = pairs[2 * e + 1] == node ? label : labels[pairs[2 * e + 1]];
                c += (pairWeights != null ? pairWeights[e] : 1) * smoothCost[a * nLabels + b];
            }
            return c;
        }
    }
}

/*
 * holds a vector of doubles, where N is the length and p is the backing array. resize and init
 * replace the array and keep N equal to its length, the indexer reads and writes it directly, and
 * zero, norm and make_unit loop over the N entries.
 */
using System;

namespace EvteTia
{
    /// <summary>
    /// this is a small class for holding data. it intends to 'mimic' C++-style structs...
    /// </summary>
    public class CLDVec
    {
        private int N;
        private double[] p;

        public CLDVec()
        {
            // the default vector has one element set to 1.0, so norm() returns 1.
            this.N = 1;
            this.p = new double[1];
            this.p[0] = 1.0;
        }

        public CLDVec(int i)
        {
            this.N = i;
            this.p = new double[this.N];
        }

        ~CLDVec()
        {

        }

        public double this[int index]
        {
            get { return this.p[index]; }
            set { this.p[index] = value; }
        } // indexer declaration

        /// <summary>
        /// keeps the first min(n, old length) values and fills the rest with val, e.g. [1,2]
        /// resized to 4 with val 0 gives [1,2,0,0]; a smaller n drops the tail.
        /// </summary>
        public void resize(int n, double val)
        {
            double[] tvec = new double[n];
            for (int i = 0; i < n; i++)
            {
                if (i < this.p.Length)
                {
                    tvec[i] = this.p[i];
                }
                else
                { tvec[i] = val; }
            }
            this.p = tvec;
            this.N = n;
        }

        public void zero()
        {
            for (int i = 0; i < N; i++)
            {
                p[i] = 0;
            }
        }

        public void make_unit()
        {
            double sum;
            sum = 0;
            for (int i = 0; i < N; i++)
            {
                sum += p[i] * p[i];
            }
            sum = Math.Sqrt(sum);
            // skipped for a zero vector, which stays zero instead of turning into NaN from 0/0.
            if (sum > 0)
            {
                for (int i = 0; i < N; i++)
                {
                    p[i] = p[i] / sum;
                }
            }
        }

        public double norm()
        {
            double sum = 0;
            for (int i = 0; i < this.N; i++)
            {
                sum += p[i] * p[i];
            }
            sum = Math.Sqrt(sum);

            return sum;
        }

        public int dim()
        {
            return this.N;
        }

        /// <summary>
        /// throws away the old contents; every new entry starts at 0.0.
        /// </summary>
        public void init(int i)
        {
            this.N = i;
            this.p = new double[this.N];
        }
    }
}

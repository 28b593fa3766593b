using System;
using System.Runtime.InteropServices;

namespace MyCholmodSolver
{
    public unsafe partial class CholmodSolver : IDisposable
    {
        private CoefficientMatrix* A;
        private WorkMatrix* B;
        private SolverContext* solver; // CHOLMOD factorization object
        private CoefficientMatrix* C;


        public CholmodSolver()
        {
            this.A = null;
            this.B = null;
            this.C = null;
            this.InitializeSolver();
        }

        private void Destroy()
        {
            this.Release();
        }

        public void Add_Coef(int i, int j, double val)
        {
            Module1.AddEntry(this.A, i, j, val);
        }

        public void Set_Coef(int i, int j, double val)
        {
            CoefficientMatrix* coef_list = this.A;
            // Removing first turns this into an overwrite, so (i, j) ends up holding only val.
            // Swapping the two calls would delete the new value.
            Module1.RemoveEntry(coef_list, i, j);
            Module1.AddEntry(coef_list, i, j, val);
        }

        public void SetCoef_C(int i, int j, double val)
        {
            CoefficientMatrix* coef_list = this.C;
            Module1.RemoveEntry(coef_list, i, j);
            Module1.AddEntry(coef_list, i, j, val);
        }

        public void AddCoef_C(int i, int j, double val)
        {
            Module1.AddEntry(this.C, i, j, val);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UpdateFactorization([MarshalAs(UnmanagedType.U1)] bool update)
        {
            bool lol = true;
            // Without a second coefficient set there is nothing to apply, so the factorization is
            // left untouched and false is returned.
            if (this.C == null)
            {
                return false;
            }
            // A true argument applies C as an update; false applies it as a downdate.
            if (update == lol)
            {
                return Module1.UpdateFactor(this.solver, this.C);
            }
            return Module1.DowndateFactor(this.solver, this.C);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UpdateAT()
        {
            if (this.solver == null)
            {
                return false;
            }
            // True only means a solver exists; nothing returned by UpdateMatrix is checked.
            Module1.UpdateMatrix(this.solver, this.A);
            return true;

        }



        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool b)
        {
            if (b)
            {
                this.Release();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Native resources are already released, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}

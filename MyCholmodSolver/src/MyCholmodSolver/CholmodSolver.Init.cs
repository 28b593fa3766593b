namespace MyCholmodSolver
{
    // Opaque native objects: a coefficient list (growing triplet), a dense matrix, the solver context.
    internal struct CoefficientMatrix { }
    internal struct WorkMatrix { }
    internal struct SolverContext { }

    public partial class CholmodSolver
    {
        private unsafe void InitializeSolver()
        {
            solver = NativeMethods.NewContext();
            A = NativeMethods.NewList();
            B = NativeMethods.NewDense();
            C = NativeMethods.NewList();
        }
    }
}

namespace MyCholmodSolver
{
    // Opaque native objects: a coefficient list (growing triplet), a dense matrix, the solver context.
    internal struct cl { }
    internal struct cm { }
    internal struct cn { }

    public partial class CholmodSolver
    {
        private unsafe void InitializeSolver()
        {
            solver = Module1.NewContext();
            A = Module1.NewList();
            B = Module1.NewDense();
            C = Module1.NewList();
        }
    }
}

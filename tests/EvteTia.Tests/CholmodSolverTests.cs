/*
 * Checks the CholmodSolver wrapper on a 4 × 3 matrix A and a one-column C that are small enough to
 * trace by hand. Assembled builds both through the coefficient calls. The first test calls
 * UpdateAT, then updates with CC' once and downdates three times until the matrix stops being
 * positive definite. The second checks that calls on a released solver return false without
 * throwing, including a second Release and a later Dispose.
 */
using MyCholmodSolver;
using Xunit;

namespace EvteTia.Tests
{
    public class CholmodSolverTests
    {
        // A (4x3) gives A'A = [[7,1,1],[1,1,0],[1,0,1]], whose ordering moves column 0 last;
        // C = 2 e0, so A'A - CC' is still positive definite and A'A - 2CC' is not.
        static CholmodSolver Assembled()
        {
            var s = new CholmodSolver();
            s.Add_Coef(0, 0, 1);
            s.Add_Coef(0, 1, 1);
            s.Add_Coef(1, 0, 1);
            s.Add_Coef(1, 2, 1);
            s.Set_Coef(2, 0, 5);
            // Set_Coef replaces, so the second call turns the 5 into 1; were it added, A'A[0,0]
            // would be 1 + 1 + 36 + 4 = 42 instead of 7.
            s.Set_Coef(2, 0, 1);
            // Add_Coef accumulates: two calls leave A[3,0] = 2, which gives 4 of the 7 in A'A[0,0]
            // (1 + 1 + 1 + 4).
            s.Add_Coef(3, 0, 1);
            s.Add_Coef(3, 0, 1);
            // C has a single entry 2 in row 0, so CC' is 4 at [0,0] and zero elsewhere.
            s.AddCoef_C(0, 0, 2);
            return s;
        }

        [Fact]
        public void FactorOfAtAIsUpdatedAndDowndatedWithC()
        {
            using (var s = Assembled())
            {
                Assert.True(s.UpdateAT());
                Assert.Equal(0, s.Is_LL());
                // Starting from A'A, the four calls move the factored matrix to A'A + CC', back to
                // A'A, then to A'A − CC' (leading minors 3, 2 and 1, still positive definite) and
                // finally to A'A − 2CC', whose [0,0] entry 7 − 8 = −1 makes the last downdate
                // fail.
                Assert.True(s.UpdateFactorization(true));
                Assert.True(s.UpdateFactorization(false));
                Assert.True(s.UpdateFactorization(false));
                Assert.False(s.UpdateFactorization(false));
            }
        }

        [Fact]
        public void ReleasedSolverRefusesWorkAndReleasesTwice()
        {
            var s = Assembled();
            // A second Release must not throw, and afterwards the work calls must answer false.
            s.Release();
            s.Release();
            Assert.False(s.UpdateAT());
            Assert.False(s.UpdateFactorization(true));
            // Dispose after Release must not throw either.
            s.Dispose();
        }
    }
}

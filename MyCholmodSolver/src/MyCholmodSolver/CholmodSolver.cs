/*
 * Holds native pointers to two coefficient matrices (A and C), a dense work matrix (B) and a
 * solver context, and forwards entry edits and factor operations to NativeMethods. Callers write
 * entries into A, B or C, then UpdateAT hands A to the solver and UpdateFactorization applies C to
 * the factor as an update or a downdate. Release frees each pointer that is still set, and Dispose
 * reaches Release through Destroy.
 */
namespace MyCholmodSolver
{
	using System;

	public partial class CholmodSolver : IDisposable
	{
		private unsafe CoefficientMatrix* A;
		private unsafe WorkMatrix* B;
		private unsafe SolverContext* solver;
		private unsafe CoefficientMatrix* C;

		public unsafe CholmodSolver()
		{
			// A, B and C start null, and InitializeSolver runs last.
			A = null;
			B = null;
			C = null;
			this.InitializeSolver();
		}

		private void Destroy()
		{
			this.Release();
		}

		public unsafe void Release()
		{
			// Each pointer is freed only when non-null and is then reset to null, so calling
			// Release a second time frees nothing again.
			if (this.A != null)
			{
				NativeMethods.FreeList(this.A, 1u);
				this.A = null;
			}
			if (this.B != null)
			{
				NativeMethods.FreeDense(this.B, 1u);
				this.B = null;
			}
			if (this.C != null)
			{
				NativeMethods.FreeList(this.C, 1u);
				this.C = null;
			}
			if (this.solver != null)
			{
				NativeMethods.FreeContext(this.solver, 1u);
				this.solver = null;
			}
		}

		public unsafe void Add_Coef(int i, int j, double val)
		{
			NativeMethods.AddEntry(this.A, i, j, val);
		}

		public unsafe void Set_Coef(int i, int j, double val)
		{
			NativeMethods.SetEntry(this.A, i, j, val);
		}

		public unsafe void SetFinalPack(int flag)
		{
			NativeMethods.SetFinalPack(this.solver, flag);
		}

		public unsafe int Is_LL()
		{
			return NativeMethods.IsLL(this.solver);
		}

		public unsafe void SetCoef_C(int i, int j, double val)
		{
			NativeMethods.SetEntry(this.C, i, j, val);
		}

		public unsafe void AddCoef_C(int i, int j, double val)
		{
			NativeMethods.AddEntry(this.C, i, j, val);
		}

		public unsafe void SetCoef_B(int i, int j, double val)
		{
			NativeMethods.SetDenseEntry(this.B, i, j, val);
		}

		/// <summary>
		/// Returns false without touching the solver when C is null. True passes C to UpdateFactor
		/// and false passes it to DowndateFactor.
		/// </summary>
		public unsafe bool UpdateFactorization(bool update)
		{
			if (this.C == null)
			{
				return false;
			}
			// Here C must be filled through SetCoef_C or AddCoef_C before the call.
			if (update)
			{
				return NativeMethods.UpdateFactor(this.solver, this.C);
			}
			return NativeMethods.DowndateFactor(this.solver, this.C);
		}

		/// <summary>
		/// Returns false only when solver is null. Otherwise A is passed to UpdateMatrix, whatever its
		/// state.
		/// </summary>
		public unsafe bool UpdateAT()
		{
			if (this.solver == null)
			{
				return false;
			}
			NativeMethods.UpdateMatrix(this.solver, this.A);
			return true;
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only the disposing path releases native memory; with disposing false nothing is
			// freed.
			if (disposing)
			{
				this.Destroy();
				return;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			// SuppressFinalize runs after Release, because the native memory is already freed by
			// then.
			GC.SuppressFinalize(this);
		}
	}
}

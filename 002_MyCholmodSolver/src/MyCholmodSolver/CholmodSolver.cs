namespace MyCholmodSolver
{
	using System;

	public partial class CholmodSolver : IDisposable
	{
		private unsafe cl* A;
		private unsafe cm* B;
		private unsafe cn* solver;
		private unsafe cl* C;

		public unsafe CholmodSolver()
		{
			A = null;
			B = null;
			C = null;
			this.InitializeSolver();
		}

		private void Destroy()
		{
			this.Release();
		}

		/// <summary>
		/// Each field is set to null right after it is handed off, so a second call finds nothing
		/// left and does nothing.
		/// </summary>
		public unsafe void Release()
		{
			cn* solver;
			cl* C;
			cm* B;
			cl* A;
			void* ptrToFree;
			void* ptrToDestroy;
			void* ptrToFree2;

			if (this.A != null)
			{
				A = this.A;
				if (A != null)
				{
					ptrToFree = Module1.pe(A, 1u);
				}
				else
				{
					ptrToFree = null;
				}
				this.A = null;
			}
			if (this.B != null)
			{
				B = this.B;
				if (B != null)
				{
					ptrToDestroy = Module1.pg(B, 1u);
				}
				else
				{
					ptrToDestroy = null;
				}
				this.B = null;
			}
			if (this.C != null)
			{
				C = this.C;
				if (C != null)
				{
					ptrToFree2 = Module1.pe(C, 1u);
				}
				else
				{
					ptrToFree2 = null;
				}
				this.C = null;
			}
			if (this.solver != null)
			{
				solver = this.solver;
				if (solver != null)
				{
					ptrToFree = Module1.ph(solver, 1u);
				}
				else
				{
					ptrToFree = null;
				}
				this.solver = null;
			}
		}

		/// <summary>
		/// Add_Coef and Set_Coef both act on A and pass through to different routines, so keep to
		/// one when building a matrix.
		/// </summary>
		public unsafe void Add_Coef(int i, int j, double val)
		{
			Module1.pw(this.A, i, j, val);
		}

		public unsafe void Set_Coef(int i, int j, double val)
		{
			Module1.pv(this.A, i, j, val);
		}

		public unsafe void SetFinalPack(int flag)
		{
			Module1.po(this.solver, flag);
		}

		public unsafe int Is_LL()
		{
			return Module1.pp(this.solver);
		}

		public unsafe void SetCoef_C(int i, int j, double val)
		{
			Module1.pv(this.C, i, j, val);
		}

		public unsafe void AddCoef_C(int i, int j, double val)
		{
			Module1.pw(this.C, i, j, val);
		}

		public unsafe void SetCoef_B(int i, int j, double val)
		{
			Module1.pz(this.B, i, j, val);
		}

		/// <summary>
		/// Returns false without touching the solver when C is null. True passes C to pq and false
		/// passes it to pr.
		/// </summary>
		public unsafe bool UpdateFactorization(bool update)
		{
			bool result;
			bool b = true;
			if (this.C == null)
			{
				result = false;
			}
			else if (update == b)
			{
				result = Module1.pq(this.solver, this.C);
			}
			else
			{
				result = Module1.pr(this.solver, this.C);
			}
			return result;
		}

		/// <summary>
		/// Returns false only when solver is null. Otherwise A is passed to ps, whatever its state.
		/// </summary>
		public unsafe bool UpdateAT()
		{
			bool result;
			if (this.solver == null)
			{
				result = false;
			}
			else
			{
				Module1.ps(this.solver, this.A);
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Native memory is released only when called with true. With false nothing happens, and no
		/// finalizer is shown that would call this.
		/// </summary>
		protected virtual void Dispose(bool b)
		{
			if (b)
			{
				this.Destroy();
				return;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			// Destroy has already run, so finalization is suppressed.
			GC.SuppressFinalize(this);
		}
	}
}

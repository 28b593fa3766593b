namespace std
{
	using System.Runtime.InteropServices;

	internal struct CopyableRecord
	{
		/// <summary>
		/// Both pointers go straight to Module1 with no null check here.
		/// </summary>
		public static unsafe void CopyAssign(CopyableRecord* b, CopyableRecord* c)
		{
			Module1.ny(b, c);
		}
	}

	/// <summary>
	/// The size is fixed at 24 bytes so that pointers to this struct line up with the native layout
	/// the Module1 routines read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct SizedRecord
	{
		public static unsafe void CopyAssign(SizedRecord* b, SizedRecord* c)
		{
			Module1.qy(b, c);
		}

		public static unsafe void DestroyValue(SizedRecord* b)
		{
			Module1.qz(b);
		}
	}
	internal struct MoveRecord
	{
		public static unsafe void MoveAssign(MoveRecord* b, MoveRecord* c)
		{
			Module1.zo(b, c);
		}
	}

	internal struct AssignRecord
	{
		public static unsafe void AssignValue(AssignRecord* b, AssignRecord* c)
		{
			Module1.rl(b, c);
		}
	}

	internal struct SwapRecord
	{
		public static unsafe void SwapValues(SwapRecord* b, SwapRecord* c)
		{
			Module1.rx(b, c);
		}
	}

	internal struct ComparableRecord
	{
		public static unsafe void OrderValues(ComparableRecord* b, ComparableRecord* c)
		{
			Module1.sj(b, c);
		}
	}
}

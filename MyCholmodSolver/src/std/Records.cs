namespace std
{
	using System.Runtime.InteropServices;

	internal struct CopyableRecord
	{
		/// <summary>
		/// Both pointers go straight to NativeMethods with no null check here.
		/// </summary>
		public static unsafe void CopyAssign(CopyableRecord* destination, CopyableRecord* source)
		{
			NativeMethods.CopyAssign(destination, source);
		}
	}

	/// <summary>
	/// The size is fixed at 24 bytes so that pointers to this struct line up with the native layout
	/// the NativeMethods routines read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct SizedRecord
	{
		public static unsafe void CopyAssign(SizedRecord* destination, SizedRecord* source)
		{
			NativeMethods.CopyAssign(destination, source);
		}

		public static unsafe void DestroyValue(SizedRecord* record)
		{
			NativeMethods.DestroyValue(record);
		}
	}
	internal struct MoveRecord
	{
		public static unsafe void MoveAssign(MoveRecord* destination, MoveRecord* source)
		{
			NativeMethods.MoveAssign(destination, source);
		}
	}

	internal struct AssignRecord
	{
		public static unsafe void AssignValue(AssignRecord* destination, AssignRecord* source)
		{
			NativeMethods.AssignValue(destination, source);
		}
	}

	internal struct SwapRecord
	{
		public static unsafe void SwapValues(SwapRecord* first, SwapRecord* second)
		{
			NativeMethods.SwapValues(first, second);
		}
	}

	internal struct ComparableRecord
	{
		public static unsafe void OrderValues(ComparableRecord* first, ComparableRecord* second)
		{
			NativeMethods.OrderValues(first, second);
		}
	}
}

using System;
using System.Runtime.InteropServices;
using MyCholmodSolver;
using std;

// Native calls into libmycholmod (native/mycholmod.c) and the byte-wise record helpers of std.
internal static unsafe class NativeMethods
{
    /// <summary>
    /// DllImport resolves the library at the first call, so a missing library shows up as
    /// DllNotFoundException there, not when the class loads.
    /// </summary>
    private const string Lib = "libmycholmod";

    [DllImport(Lib, EntryPoint = "mc_new_context")] public static extern SolverContext* NewContext();
    [DllImport(Lib, EntryPoint = "mc_new_list")] public static extern CoefficientMatrix* NewList();
    [DllImport(Lib, EntryPoint = "mc_new_dense")] public static extern WorkMatrix* NewDense();
    /// <summary>
    /// The free calls return a pointer that CholmodSolver discards.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mc_free_list")] public static extern void* FreeList(CoefficientMatrix* list, uint flags);
    [DllImport(Lib, EntryPoint = "mc_free_dense")] public static extern void* FreeDense(WorkMatrix* dense, uint flags);
    [DllImport(Lib, EntryPoint = "mc_free_context")] public static extern void* FreeContext(SolverContext* solver, uint flags);
    [DllImport(Lib, EntryPoint = "mc_add")] public static extern void AddEntry(CoefficientMatrix* list, int i, int j, double val);
    [DllImport(Lib, EntryPoint = "mc_set")] public static extern void SetEntry(CoefficientMatrix* list, int i, int j, double val);
    [DllImport(Lib, EntryPoint = "mc_set_dense")] public static extern void SetDenseEntry(WorkMatrix* dense, int i, int j, double val);
    [DllImport(Lib, EntryPoint = "mc_final_pack")] public static extern void SetFinalPack(SolverContext* solver, int flag);
    [DllImport(Lib, EntryPoint = "mc_is_ll")] public static extern int IsLL(SolverContext* solver);
    /// <summary>
    /// With no MarshalAs, a bool return is read as a 4-byte int, and any nonzero value means true.
    /// </summary>
    [DllImport(Lib, EntryPoint = "mc_update")] public static extern bool UpdateFactor(SolverContext* solver, CoefficientMatrix* c);
    [DllImport(Lib, EntryPoint = "mc_downdate")] public static extern bool DowndateFactor(SolverContext* solver, CoefficientMatrix* c);
    [DllImport(Lib, EntryPoint = "mc_factor_at")] public static extern bool UpdateMatrix(SolverContext* solver, CoefficientMatrix* a);

    /// <summary>
    /// CopyableRecord, MoveRecord, AssignRecord, SwapRecord and ComparableRecord declare no fields,
    /// so sizeof gives 1 and these helpers touch one byte; SizedRecord gives 24.
    /// </summary>
    public static void CopyAssign(CopyableRecord* destination, CopyableRecord* source) => Copy(destination, source, sizeof(CopyableRecord));
    public static void CopyAssign(SizedRecord* destination, SizedRecord* source) => Copy(destination, source, sizeof(SizedRecord));
    /// <summary>
    /// A plain byte copy: the source keeps its bytes.
    /// </summary>
    public static void MoveAssign(MoveRecord* destination, MoveRecord* source) => Copy(destination, source, sizeof(MoveRecord));
    public static void AssignValue(AssignRecord* destination, AssignRecord* source) => Copy(destination, source, sizeof(AssignRecord));
    public static void SwapValues(SwapRecord* first, SwapRecord* second) => Swap((byte*)first, (byte*)second, sizeof(SwapRecord));

    public static void DestroyValue(SizedRecord* record)
    {
        // Zeroes all 24 bytes in place; nothing is freed.
        for (int k = 0; k < sizeof(SizedRecord); k++)
        {
            ((byte*)record)[k] = 0;
        }
    }

    // Puts the smaller record (bytes compared in order) first.
    public static void OrderValues(ComparableRecord* first, ComparableRecord* second)
    {
        byte* x = (byte*)first, y = (byte*)second;
        int n = sizeof(ComparableRecord), k = 0;
        // Bytes compare as unsigned values and the first difference decides: {1,5} against {1,3}
        // swaps. Equal records stay put.
        while (k < n && x[k] == y[k])
        {
            k++;
        }
        if (k < n && x[k] > y[k])
        {
            Swap(x, y, n);
        }
    }

    /// <summary>
    /// MemoryCopy takes the source first; size serves as both capacity and count, and overlapping
    /// ranges still copy correctly.
    /// </summary>
    private static void Copy(void* destination, void* source, int size) => Buffer.MemoryCopy(source, destination, size, size);

    /// <summary>
    /// Passing the same pointer twice leaves the bytes unchanged.
    /// </summary>
    private static void Swap(byte* first, byte* second, int size)
    {
        for (int k = 0; k < size; k++)
        {
            byte t = first[k];
            first[k] = second[k];
            second[k] = t;
        }
    }
}

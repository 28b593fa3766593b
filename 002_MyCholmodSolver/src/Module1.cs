using System;
using System.Runtime.InteropServices;
using MyCholmodSolver;
using std;

// Native calls into libmycholmod (native/mycholmod.c) and the byte-wise record helpers of std.
internal static unsafe class Module1
{
    private const string Lib = "libmycholmod";

    [DllImport(Lib, EntryPoint = "mc_new_context")] public static extern cn* NewContext();
    [DllImport(Lib, EntryPoint = "mc_new_list")] public static extern cl* NewList();
    [DllImport(Lib, EntryPoint = "mc_new_dense")] public static extern cm* NewDense();
    [DllImport(Lib, EntryPoint = "mc_free_list")] public static extern void* pe(cl* list, uint flags);
    [DllImport(Lib, EntryPoint = "mc_free_dense")] public static extern void* pg(cm* dense, uint flags);
    [DllImport(Lib, EntryPoint = "mc_free_context")] public static extern void* ph(cn* solver, uint flags);
    [DllImport(Lib, EntryPoint = "mc_add")] public static extern void pw(cl* list, int i, int j, double val);
    [DllImport(Lib, EntryPoint = "mc_set")] public static extern void pv(cl* list, int i, int j, double val);
    [DllImport(Lib, EntryPoint = "mc_set_dense")] public static extern void pz(cm* dense, int i, int j, double val);
    [DllImport(Lib, EntryPoint = "mc_final_pack")] public static extern void po(cn* solver, int flag);
    [DllImport(Lib, EntryPoint = "mc_is_ll")] public static extern int pp(cn* solver);
    [DllImport(Lib, EntryPoint = "mc_update")] public static extern bool pq(cn* solver, cl* c);
    [DllImport(Lib, EntryPoint = "mc_downdate")] public static extern bool pr(cn* solver, cl* c);
    [DllImport(Lib, EntryPoint = "mc_factor_at")] public static extern bool ps(cn* solver, cl* a);

    public static void ny(CopyableRecord* b, CopyableRecord* c) => Copy(b, c, sizeof(CopyableRecord));
    public static void qy(SizedRecord* b, SizedRecord* c) => Copy(b, c, sizeof(SizedRecord));
    public static void zo(MoveRecord* b, MoveRecord* c) => Copy(b, c, sizeof(MoveRecord));
    public static void rl(AssignRecord* b, AssignRecord* c) => Copy(b, c, sizeof(AssignRecord));
    public static void rx(SwapRecord* b, SwapRecord* c) => Swap((byte*)b, (byte*)c, sizeof(SwapRecord));

    public static void qz(SizedRecord* b)
    {
        for (int k = 0; k < sizeof(SizedRecord); k++)
        {
            ((byte*)b)[k] = 0;
        }
    }

    // Puts the smaller record (bytes compared in order) first.
    public static void sj(ComparableRecord* b, ComparableRecord* c)
    {
        byte* x = (byte*)b, y = (byte*)c;
        int n = sizeof(ComparableRecord), k = 0;
        while (k < n && x[k] == y[k])
        {
            k++;
        }
        if (k < n && x[k] > y[k])
        {
            Swap(x, y, n);
        }
    }

    private static void Copy(void* b, void* c, int n) => Buffer.MemoryCopy(c, b, n, n);

    private static void Swap(byte* b, byte* c, int n)
    {
        for (int k = 0; k < n; k++)
        {
            byte t = b[k];
            b[k] = c[k];
            c[k] = t;
        }
    }
}

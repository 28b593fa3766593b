// Stand-in for Tao.FreeGlut: Glut's init calls as DllImport onto freeglut (libglut.so.3.12).
using System;
using System.Runtime.InteropServices;

namespace Tao.FreeGlut
{
    public static class Glut
    {
        const string L = "libglut.so.3.12";
        public const int GLUT_RGB = 0x0000;
        public const int GLUT_DOUBLE = 0x0002;
        public const int GLUT_DEPTH = 0x0010;
        public const int GLUT_MULTISAMPLE = 0x0080;
        static bool initialized;

        [DllImport(L, EntryPoint = "glutInit")] static extern void glutInit(ref int argc, string[] argv);
        [DllImport(L)] public static extern void glutInitDisplayMode(int mode);

        // freeglut aborts the process on a second glutInit, so only the first call reaches it.
        public static void glutInit()
        {
            if (initialized)
                return;
            initialized = true;
            int argc = 1;
            glutInit(ref argc, new[] { AppDomain.CurrentDomain.FriendlyName });
        }
    }
}

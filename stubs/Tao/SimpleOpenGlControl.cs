// Stand-in for Tao.Platform.Windows.SimpleOpenGlControl: a UserControl with its own GLX context on Mono's X11 window.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tao.Platform.Windows
{
    public class SimpleOpenGlControl : UserControl
    {
        const string L = "libGL.so.1";
        [DllImport(L)] static extern IntPtr glXChooseVisual(IntPtr display, int screen, int[] attribs);
        [DllImport(L)] static extern IntPtr glXCreateContext(IntPtr display, IntPtr visual, IntPtr share, bool direct);
        [DllImport(L)] static extern void glXDestroyContext(IntPtr display, IntPtr context);
        [DllImport(L)] static extern bool glXMakeCurrent(IntPtr display, IntPtr drawable, IntPtr context);
        [DllImport(L)] static extern IntPtr glXGetCurrentContext();
        [DllImport(L)] static extern void glXSwapBuffers(IntPtr display, IntPtr drawable);

        static IntPtr display, visual;
        IntPtr context;
        bool wanted;

        /// <summary>
        /// AutoMakeCurrent starts false here, while in Tao's control it starts true, so a paint
        /// makes the context current only after a caller sets it.
        /// </summary>
        public bool AutoMakeCurrent { get; set; }

        public SimpleOpenGlControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.DoubleBuffer, false);
        }

        // The context needs the X window, so it is made now or as soon as the handle exists.
        public void InitializeContexts()
        {
            wanted = true;
            if (IsHandleCreated && context == IntPtr.Zero)
                CreateContext();
        }

        void CreateContext()
        {
            if (display == IntPtr.Zero)
            {
                Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
                BindingFlags f = BindingFlags.Static | BindingFlags.NonPublic;
                display = (IntPtr)x11.GetField("DisplayHandle", f).GetValue(null);
                int screen = (int)x11.GetField("ScreenNo", f).GetValue(null);
                visual = glXChooseVisual(display, screen, new[] { 4, 5, 12, 24, 8, 8, 9, 8, 10, 8, 0 });
                if (visual == IntPtr.Zero)
                    throw new InvalidOperationException("no GLX visual with RGBA, double buffer and depth");
            }
            context = glXCreateContext(display, visual, IntPtr.Zero, true);
            if (context == IntPtr.Zero)
                throw new InvalidOperationException("glXCreateContext failed");
            MakeCurrent();
        }

        public void MakeCurrent()
        {
            if (context != IntPtr.Zero)
                glXMakeCurrent(display, Handle, context);
        }

        /// <summary>
        /// Buffers are swapped only when this is called; Tao's control also swaps after each paint
        /// while its AutoSwapBuffers, true by default, is set.
        /// </summary>
        public void SwapBuffers()
        {
            if (context != IntPtr.Zero)
                glXSwapBuffers(display, Handle);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (wanted && context == IntPtr.Zero)
                CreateContext();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (context != IntPtr.Zero)
            {
                if (glXGetCurrentContext() == context)
                    glXMakeCurrent(display, IntPtr.Zero, IntPtr.Zero);
                glXDestroyContext(display, context);
                context = IntPtr.Zero;
            }
            base.OnHandleDestroyed(e);
        }

        // Subclasses draw in OnPaint, so the context is made current before the paint message reaches it.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x000F && AutoMakeCurrent)
                MakeCurrent();
            base.WndProc(ref m);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
    }
}

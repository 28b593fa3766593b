using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using EvteTia;
using Xunit;

// Every test that opens a window or a GL context runs in this collection, one at a time.
[CollectionDefinition("GL", DisableParallelization = true)]
public class GLCollection
{
}

// A SketchView whose mouse and key handlers the tests can call with made-up events.
public class TestView : SketchView
{
    public void Down(double x, double y, MouseButtons b = MouseButtons.Left)
    {
        OnMouseDown(new MouseEventArgs(b, 1, (int)x, (int)y, 0));
    }

    public void Move(double x, double y, MouseButtons b = MouseButtons.None)
    {
        OnMouseMove(new MouseEventArgs(b, 0, (int)x, (int)y, 0));
    }

    public void Up(double x, double y, MouseButtons b = MouseButtons.Left)
    {
        OnMouseUp(new MouseEventArgs(b, 1, (int)x, (int)y, 0));
    }

    public void Wheel(int delta)
    {
        OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta));
    }

    public void Key(Keys k)
    {
        OnKeyDown(new KeyEventArgs(k));
    }

    public void Click(double x, double y, MouseButtons b = MouseButtons.Left)
    {
        Down(x, y, b);
        Up(x, y, b);
    }

    // Presses at the first point, drags through the others in steps of about 4 pixels, releases at the last.
    public void Drag(MouseButtons b, params double[] xy)
    {
        Down(xy[0], xy[1], b);
        for (int i = 2; i < xy.Length; i += 2)
        {
            double x0 = xy[i - 2], y0 = xy[i - 1], n = Math.Max(1, Math.Ceiling(Math.Max(Math.Abs(xy[i] - x0), Math.Abs(xy[i + 1] - y0)) / 4));
            for (int k = 1; k <= n; k++)
                Move(x0 + (xy[i] - x0) * k / n, y0 + (xy[i + 1] - y0) * k / n, b);
        }
        Up(xy[xy.Length - 2], xy[xy.Length - 1], b);
    }

    public void Drag(params double[] xy)
    {
        Drag(MouseButtons.Left, xy);
    }
}

// A small photo of a room corner in a temp folder, opened in the main window.
public class TestScene : IDisposable
{
    public string dir, photo;
    public MainForm form;
    public TestView view = new TestView();
    public ImageRecord record { get { return view.CurrImageRecord; } }

    public TestScene()
    {
        dir = Path.Combine(Path.GetTempPath(), "evtetia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        photo = Path.Combine(dir, "room.png");
        using (Bitmap bmp = new Bitmap(320, 240))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Beige);
            g.FillPolygon(Brushes.SaddleBrown, new[] { new Point(0, 240), new Point(0, 170), new Point(160, 150), new Point(320, 170), new Point(320, 240) });
            g.DrawLine(Pens.Black, 160, 0, 160, 150);
            bmp.Save(photo, ImageFormat.Png);
        }
        form = new MainForm(view);
        form.Show();
        Application.DoEvents();
        form.OpenPhoto(photo);
        Application.DoEvents();
    }

    // The view's pixel (x, y from its top-left) after a repaint; Mesa keeps the frame in the back buffer after the swap.
    public Color Pixel(int x, int y)
    {
        view.Refresh();
        view.MakeCurrent();
        byte[] px = new byte[3];
        Tao.OpenGl.Gl.glReadPixels(x, view.Height - 1 - y, 1, 1, Tao.OpenGl.Gl.GL_RGB, Tao.OpenGl.Gl.GL_UNSIGNED_BYTE, px);
        return Color.FromArgb(px[0], px[1], px[2]);
    }

    // A private field of the record, for state that no public member shows.
    public T Field<T>(string name)
    {
        return (T)typeof(ImageRecord).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(record);
    }

    public void Dispose()
    {
        form.Close();
        form.Dispose();
        Application.DoEvents();
        Directory.Delete(dir, true);
    }
}

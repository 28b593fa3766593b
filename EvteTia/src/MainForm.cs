/*
 * Builds the main window: a SketchView, a column of candidate views to its right and a menu strip,
 * and opens photos into it. The constructor fills the Mode menu from the SketchView enums through
 * AddCommand, whose handlers run their action and then repaint the view. OpenPhoto loads a photo
 * and an all-white mask with Emgu CV and grows the layout with FitView. It then makes the view's
 * GL context current before uploading textures, and wraps the result in an ImageRecord that
 * becomes the view's current record and is calibrated at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;
using Tao.OpenGl;

namespace EvteTia
{
    public partial class MainForm : Form
    {
        public SketchView view;
        public List<ImageRecord> records = new List<ImageRecord>();
        /// <summary>
        /// One preview per candidate, sized from SketchView.nCandidates when the form is built; the
        /// constructor fills every slot.
        /// </summary>
        public CandidateView[] candViews = new CandidateView[SketchView.nCandidates];
        MenuStrip menu = new MenuStrip();
        /// <summary>
        /// Fixed pixel width of the preview column; each preview's height follows the photo's
        /// aspect ratio.
        /// </summary>
        const int candWidth = 200;

        public MainForm(SketchView sketchView = null)
        {
            Text = "EvteTia";
            // A supplied view is used as is; otherwise a new one is made.
            view = sketchView ?? new SketchView();
            Controls.Add(view);
            for (int i = 0; i < candViews.Length; i++)
                Controls.Add(candViews[i] = new CandidateView());
            Controls.Add(menu);
            MainMenuStrip = menu;
            // Lays out for 640x480 before any photo exists.
            FitView(640, 480);
            AddCommand("File", "Open...", () =>
            {
                using (OpenFileDialog d = new OpenFileDialog())
                    if (d.ShowDialog(this) == DialogResult.OK)
                        OpenPhoto(d.FileName);
            });
            // CreateRefGeometry needs a geometry kind, so it is left out here and gets one entry
            // per kind below.
            foreach (SketchView.EnumOperationMode m in Enum.GetValues(typeof(SketchView.EnumOperationMode)))
                if (m != SketchView.EnumOperationMode.CreateRefGeometry)
                    AddCommand("Mode", m.ToString(), () => view.SetMode(m));
            foreach (SketchView.EnumGeometryOperationMode g in Enum.GetValues(typeof(SketchView.EnumGeometryOperationMode)))
                AddCommand("Mode", "CreateRefGeometry " + g, () =>
                {
                    // Set before the mode switch; the mouse handlers pass it to the record's
                    // CreateRefGeometry calls.
                    view.CurrentGeometryMode = g;
                    view.SetMode(SketchView.EnumOperationMode.CreateRefGeometry);
                });
            foreach (EnumGeometricRelation g in Enum.GetValues(typeof(EnumGeometricRelation)))
                AddCommand("Mode", "Relation " + g, () => view.CurrentRelationMode = g);
            AddCommands();
        }

        partial void AddCommands();

        /// <summary>
        /// Uses the top-level menu whose text equals menuName, the last one if several match, or
        /// appends a new one. Each item repaints the view after its action, so actions need not
        /// refresh.
        /// </summary>
        public void AddCommand(string menuName, string item, Action action)
        {
            ToolStripMenuItem top = null;
            foreach (ToolStripMenuItem m in menu.Items)
                if (m.Text == menuName)
                    top = m;
            if (top == null)
                menu.Items.Add(top = new ToolStripMenuItem(menuName));
            top.DropDownItems.Add(item, null, (s, e) =>
            {
                action();
                view.Refresh();
            });
        }

        // The view only grows: records already made keep their photo at its top-left corner.
        void FitView(int w, int h)
        {
            // ch keeps the photo's aspect in the preview column: 640x480 gives 200 * 480 / 640 =
            // 150 pixels, truncated by integer division.
            int top = menu.PreferredSize.Height, ch = candWidth * h / w;
            // Tall enough for the photo and all stacked previews: a 480-high photo with four
            // 150-high previews gives 600.
            view.Bounds = new Rectangle(0, top, Math.Max(view.Width, w), Math.Max(view.Height, Math.Max(h, ch * candViews.Length)));
            for (int i = 0; i < candViews.Length; i++)
            {
                candViews[i].Bounds = new Rectangle(view.Width, top + i * ch, candWidth, ch);
                candViews[i].Initialize(candWidth, ch, view.Width, top + i * ch);
            }
            ClientSize = new Size(view.Width + candWidth, top + view.Height);
        }

        /// <summary>
        /// Creates a linear-filtered RGB texture in the current GL context and returns its id.
        /// Unpack alignment 1 reads rows of any byte width without padding.
        /// </summary>
        static uint Texture(byte[] pixels, int w, int h, int format)
        {
            uint[] id = new uint[1];
            Gl.glGenTextures(1, id);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, id[0]);
            Gl.glPixelStorei(Gl.GL_UNPACK_ALIGNMENT, 1);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_LINEAR);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_LINEAR);
            Gl.glTexImage2D(Gl.GL_TEXTURE_2D, 0, Gl.GL_RGB, w, h, 0, format, Gl.GL_UNSIGNED_BYTE, pixels);
            return id[0];
        }

        public void OpenPhoto(string path)
        {
            Image<Bgr, byte> canvas = new Image<Bgr, byte>(path);
            Image<Gray, byte> mask = new Image<Gray, byte>(canvas.Width, canvas.Height, new Gray(255));
            FitView(canvas.Width, canvas.Height);
            // Textures go into the view's context, so it is made current first.
            view.MakeCurrent();
            // Texture ids are static and shared by every record, so they are made once, when the
            // first photo opens.
            if (SketchView.brushTextureId == 0)
            {
                // The stroke textures' image files are not shipped: one plain white texture stands in for all.
                byte[] white = new byte[8 * 8 * 3];
                for (int i = 0; i < white.Length; i++)
                    white[i] = 255;
                SketchView.brushTextureId = SketchView.crayonTextureId = SketchView.inkTextureId = SketchView.waterColorTextureId
                    = SketchView.pencilTextureId = SketchView.charcoalTextureId = Texture(white, 8, 8, Gl.GL_RGB);
            }
            ImageRecord record = new ImageRecord(view, canvas, mask,
                Texture(canvas.Bytes, canvas.Width, canvas.Height, Gl.GL_BGR),
                Texture(mask.Bytes, mask.Width, mask.Height, Gl.GL_LUMINANCE));
            record.candviews = candViews;
            // The photo's full path without its extension, plus an underscore: pics/room.jpg gives
            // pics/room_0.skt2D and pics/room_0.skt.
            string name = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileNameWithoutExtension(path)) + "_";
            record.sketch2DnameAuto = name + "0.skt2D";
            record.sketch3DnameAuto = record.sketch3Dname = name + "0.skt";
            records.Add(record);
            // Calibrate reads CurrImageRecord, so the record is made current first.
            view.CurrImageRecord = record;
            view.Calibrate();
            view.Refresh();
        }
    }
}

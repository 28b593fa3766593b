/*
 * An OpenGL control that previews a list of sketches through a camera and a model transformation,
 * and frames them with a red outline when active. Initialize must run first to set the drawing
 * area and the highlight corners; sketches are then added with AddSketch and the pose is set with
 * SetTransformation. Each paint clears to white and, only when sketches exist, draws the 3D
 * strokes and then the 2D highlight over the same area. Double-clicking marks the view active and
 * reports it to the attached ImageRecord.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Tao.OpenGl;


namespace EvteTia
{
    public class CandidateView : Tao.Platform.Windows.SimpleOpenGlControl
    {
        private int width;
        private int height;
        private int x;
        private int y;
        /// <summary>
        /// Must be set before a paint with sketches present, since DrawScene reads its matrices
        /// without a check.
        /// </summary>
        public VPCamera camera;
        public List<MeshSketchObject> sketches = new List<MeshSketchObject>();
        public List<SketchContact> contacts = new List<SketchContact>();
        public List<SketchHinge> hinges = new List<SketchHinge>();

        private ImageRecord image;
        public bool active;

        private MyGeometry.Matrix4d modelTransformation = MyGeometry.Matrix4d.IdentityMatrix();

        // parameters for decorating an active highlight
        private MyGeometry.Vector2d[] highlightRect = new MyGeometry.Vector2d[4];
        /// <summary>
        /// Used both as the highlight line width and, minus one, as the inset of the highlight
        /// corners.
        /// </summary>
        private float offset = 3f;

        public CandidateView()
        {
            this.InitializeComponent();
            this.AutoMakeCurrent = true;
            this.InitializeContexts();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            this.Name = "CandidateView";
            this.ResumeLayout(false);
        }

        public void Initialize(int w, int h, int x, int y)
        {
            // Only sketches are reset here; contacts and hinges keep their contents.
            this.sketches = new List<MeshSketchObject>();
            this.width = w;
            this.height = h;
            this.x = x;
            this.y = y;

            // With offset 3, tin is 2, so a 200 x 150 area gets corners (2,4), (196,4), (196,148)
            // and (2,148) in top-left-origin coordinates.
            int tin = (int)(offset - 1);
            // these 4 corners are redefined so they are inside the window
            highlightRect[0] = new MyGeometry.Vector2d(tin, tin * 2);
            highlightRect[1] = new MyGeometry.Vector2d(width - tin * 2, tin * 2);
            highlightRect[2] = new MyGeometry.Vector2d(width - tin * 2, height - tin);
            highlightRect[3] = new MyGeometry.Vector2d(tin, height - tin);
        }

        public void SetImageRecord(ImageRecord img)
        {
            this.image = img;
        }

        public void AddSketch(MeshSketchObject msobj, Plane plane)
        {
            // The strokes are wrapped in a new object so that setting hostPlane does not change
            // the caller's sketch.
            MeshSketchObject tempsketch = new MeshSketchObject(msobj.strokes);
            tempsketch.hostPlane = plane;
            sketches.Add(tempsketch);
        }

        public void SetTransformation(MyGeometry.Matrix4d T)
        {
            this.modelTransformation = T;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            this.MakeCurrent();

            Gl.glClearColor(1.0f, 1.0f, 1.0f, 1.0f);
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
            Gl.glLoadIdentity();

            if (this.sketches.Count > 0)
            {
                DrawScene();     
                DrawScene2d();
            }

            this.SwapBuffers();

        }

        private void DrawScene()
        {
            // OpenGL counts viewport y from the bottom, so starting at the control height minus
            // the area height pins the area to the control's top-left corner.
            Gl.glViewport(0, this.Height - this.height, width, height);

            Gl.glPushMatrix();
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Gl.glLoadMatrixd(camera.glprojMatrix);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            Gl.glLoadMatrixd(camera.glmodelViewMatrix);

            Gl.glPushMatrix();
            // OpenGL reads the 16 values column by column, hence the transpose; the inner push/pop
            // keeps this transform out of later drawing.
            Gl.glMultMatrixd(modelTransformation.Transpose().ToArray());

            // anti-aliasing
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glEnable(Gl.GL_BLEND);
            // Depth writes are off while the smoothed, blended lines draw, so strokes do not hide
            // each other by depth; the mask is turned back on afterwards.
            Gl.glDepthMask(Gl.GL_FALSE);

            Gl.glEnable(Gl.GL_BLEND);
            DrawSketches3D(Color.Black, 2.0f, 100);

            Gl.glDisable(Gl.GL_LINE_SMOOTH);
            Gl.glDisable(Gl.GL_POINT_SMOOTH);
            Gl.glDisable(Gl.GL_BLEND);

            Gl.glDepthMask(Gl.GL_TRUE);
      
            Gl.glPopMatrix();

            Gl.glPopMatrix();
        }

        private void DrawScene2d()
        {
            // The same area as the 3D pass, so the highlight frames the drawn sketches.
            Gl.glViewport(0, this.Height - this.height, this.width, this.height);
      
            Gl.glPushMatrix();

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();

            // Bottom and top are swapped so y grows downward, matching the corner coordinates set
            // in Initialize.
            Glu.gluOrtho2D(0, width, height, 0);

            if (active)
            {
                DrawHightRect(Color.Red, offset);
            }

            // The push above saved the modelview matrix, so that is the stack popped.
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPopMatrix();
        }

        /// <summary>
        /// size is corner offset.
        /// </summary>
        private void DrawHightRect(Color c, float size)
        {
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glLineWidth(size);

            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glBegin(Gl.GL_LINES);
            // Each pass draws one side from corner i to the next; the modulo joins corner 3 back
            // to corner 0, which closes the frame.
            for (int i = 0; i < highlightRect.Length; i++)
            {
                Gl.glVertex2d(highlightRect[i].x, highlightRect[i].y);
                Gl.glVertex2d(highlightRect[(i + 1) % highlightRect.Length].x, highlightRect[(i + 1) % highlightRect.Length].y);
            }
            Gl.glEnd();

            Gl.glLineWidth(1f);
        }

        private void DrawSketches3D(Color c, float size = 2.5f, byte opacity = 100)
        {
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glPointSize(size);
            Gl.glLineWidth(size);
            foreach (MeshSketchObject so in sketches)
            {
                // Sketches without 3D data are skipped.
                if (so.has3d)
                    foreach (MeshStroke ms in so.strokes)
                    {
                        ms.Draw3DLine(c,size);                
                    }
            }
            // Sizes go back to 1 so later drawing is not affected.
            Gl.glPointSize(1.0f);
            Gl.glLineWidth(1.0f);
        }

        private void DrawPlanarCanvasOutlines(Color c, byte opacity = 30)
        {
                    Gl.glColor3ub(c.R, c.G, c.B);
        
            Gl.glLineWidth(1f);
            foreach (MeshSketchObject so in sketches)
            {
                // Sketches without a host plane have no outline to draw.
                if (so.hostPlane != null)
                {
                    so.hostPlane.DrawOutLine(c, 255);
                }
            }
            Gl.glLineWidth(1.0f);
        }

        public void Clear()
        {
            this.sketches = new List<MeshSketchObject>();
            this.contacts = new List<SketchContact>();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (this.image != null)
            {
                image.SetCandidate(this);
            }
            active = true;
            // Refresh repaints at once so the red highlight appears immediately.
            this.Refresh();

        }
    }
}

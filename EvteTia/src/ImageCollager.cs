/*
 * Lays out a shared list of image records on a Width by Height canvas and draws them with OpenGL
 * in pixel coordinates whose y axis points down. The constructor draws a horizontal guide line at
 * mid-height and drops every record at a random point. Mouse input runs through SelectImage to
 * pick a record, MoveSelectedImage to drag it and UpdateSelectedImage to commit the drag. Layer
 * order is list order: Draw walks the list front to back, so later records are painted over
 * earlier ones. parentView is never set here; it must be assigned before Draw, and before any
 * SelectImage call that hits an image.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Drawing;
using Tao.OpenGl;
using System.Windows.Forms;
using MyGeometry;

namespace EvteTia
{
    public class ImageCollager : IDisposable
    {
        /// <summary>
        /// Holds the caller's list by reference, so layer swaps reorder that same list.
        /// </summary>
        public List<ImageRecord> imageRecords_;
        public List<ImageAnchor> imageAnchors_;

        public LineSegment2 xyVanishingLine_;

        public int Width;
        public int Height;
        // Need to access the properties of the TabControl and the form controls
        public SketchView parentView;

        #region build-in UI classes

        private ImageRecord currImageRecord_;
        /// <summary>
        /// Room-box corner of the selected record, drawn as a gold point; null when nothing is
        /// selected.
        /// </summary>
        private Point2 selectedAnchor;

        #endregion

        public ImageCollager(List<ImageRecord> imagerecords, int w, int h)
        {
            Width = w;
            Height = h;

            imageRecords_ = imagerecords;

            InitVanishingLine();
            InitImageAnchors();
        }

        #region User Interface manipulation

        // Check whether the pos is inside an image's room box
        public void SelectImage(MyGeometry.Vector2d mousepos)
        {
            bool found_image = false;
            // The break leaves only the face loop, so the scan goes on through later records. The
            // last record whose face contains the point wins, which is also the topmost one drawn.
            foreach (ImageRecord record in imageRecords_)
            {
                foreach (PlanarShape3 face in record.RoomBox.textureFaces)
                {
                    if (Utils.PointInPoly(mousepos, face.points2))
                    {
                        parentView.CurrImageRecord = record;

                        currImageRecord_ = record;
                        selectedAnchor = record.RoomBox.corner;
                        found_image = true;
                        break;
                    }
                }
            }
            if (!found_image)
            {
                currImageRecord_ = null;
                selectedAnchor = null;
            }
        }

        // Move currently selected image by off
        public void MoveSelectedImage(MyGeometry.Vector2d off)
        {
            if (currImageRecord_ != null)
            {
                currImageRecord_.Move(off);
            }
        }

        public void UpdateSelectedImage()
        {
            if (currImageRecord_ != null)
            {
                currImageRecord_.UpdateOld2DPos();
            }
        }

        /// <summary>
        /// Each case is a single swap, not a shift. With [A,B,C,D] and A selected, Top gives
        /// [D,B,C,A]. Forwards on the last record asks for index Count, which SwapImageLayer
        /// ignores.
        /// </summary>
        public void MoveCurrentLayer(LayerOperation op)
        {
            if (currImageRecord_ == null)
                return;
            // IndexOf returns -1 if the record has left the list, and the bounds check then turns
            // every operation into a no-op.
            int sel_index = imageRecords_.IndexOf(currImageRecord_);
            switch (op)
            {
                case LayerOperation.Forwards:
                    SwapImageLayer(sel_index, sel_index + 1);
                    break;
                case LayerOperation.Backwards:
                    SwapImageLayer(sel_index, sel_index - 1);
                    break;
                case LayerOperation.Top:
                    SwapImageLayer(sel_index, imageRecords_.Count - 1);
                    break;
                case LayerOperation.Bottom:
                    SwapImageLayer(sel_index, 0);
                    break;
            }
        }
        private void SwapImageLayer(int i, int j)
        {
            if (i < 0 || i >= imageRecords_.Count ||
                j < 0 || j >= imageRecords_.Count)
                return;
            ImageRecord tmp = imageRecords_[i];
            imageRecords_[i] = imageRecords_[j];
            imageRecords_[j] = tmp;
        }

        #endregion

        private void InitImageAnchors()
        {
            Random r = new Random();
            foreach (ImageRecord record in imageRecords_)
            {
                // Random.Next(n) returns a value from 0 to n-1, so positions stay inside the
                // canvas. A width or height of 0 pins that coordinate to 0.
                Vector2d pos = new Vector2d(r.Next(Width), r.Next(Height));
                record.MoveTo(pos);
                // Stores the random placement as the old 2D position, the same commit that
                // UpdateSelectedImage performs after a drag.
                record.UpdateOld2DPos();
            }
        }

        private void InitVanishingLine()
        {
            // Integer division happens before the double conversion, so a Height of 481 puts the
            // line at y = 240.
            double y = Height / 2;
            double x = Width;

            this.xyVanishingLine_ = new LineSegment2(new Point2(new Vector2d(0, y)),
                                                     new Point2(new Vector2d(x, y)));
        }

        #region Helper functions

        public void Draw()
        {
            int w = (Width);
            int h = (Height);

            Gl.glPushMatrix();
            {
                // Height - h is 0 here, so the viewport covers the whole window.
                Gl.glViewport(0, this.Height - h, w, h);

                Gl.glMatrixMode(Gl.GL_PROJECTION);
                Gl.glLoadIdentity();
                // Bottom and top are passed as h and 0, which flips y so that 0 is the top edge,
                // matching mouse coordinates.
                Glu.gluOrtho2D(0, w, h, 0);
                Gl.glMatrixMode(Gl.GL_MODELVIEW);
                Gl.glPushMatrix();
                {
                    // Draw structural lines
                    DrawXYVanishingLine(xyVanishingLine_.u.pos, xyVanishingLine_.v.pos,
                                        Color.LightCoral, 2.0f);
                    // Draw image elements
                    DrawCollage();
                    // Draw anchors
                    DrawAnchors();
                    // Draw selected elements
                    HilightElements();
                }
                Gl.glPopMatrix();
            }
            Gl.glPopMatrix();
        }
        private void DrawXYVanishingLine(Vector2d u, Vector2d v, Color c, float size)
        {
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glLineWidth(size);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex2d(u.x, u.y);
            Gl.glVertex2d(v.x, v.y);
            Gl.glEnd();

            // Resets only the width; GL_LINE_SMOOTH stays enabled for later drawing.
            Gl.glLineWidth(1.0f);
        }

        private void DrawCollage()
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Color c = Color.Black;

            foreach (ImageRecord r in imageRecords_)
            {
                foreach (MeshSketchObject o in r.meshSketchObjects)
                {
                    foreach (MeshStroke s in o.strokes)
                    {
                        // Every stroke is drawn in black with alpha blending, in list order, so
                        // later records cover earlier ones.
                        s.Draw2D(c);
                    }
                }
            }

            Gl.glDisable(Gl.GL_BLEND);
        }

        private void DrawAnchors()
        {
            Color c = Color.Blue;
            Gl.glColor4ub(c.R, c.G, c.B, c.A);

            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            float new_point_size = 8;
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glPointSize(new_point_size);
            Gl.glBegin(Gl.GL_POINTS);
            {
                foreach (ImageRecord record in imageRecords_)
                {
                    // One 8-pixel point per record, at its room-box corner. This is the same point
                    // SelectImage stores as selectedAnchor.
                    Vector2d p = record.RoomBox.corner.pos;
                    Gl.glVertex2d(p.x, p.y);
                }
            }
            Gl.glEnd();
            Gl.glPointSize(1.0f);
            Gl.glDisable(Gl.GL_BLEND);
        }
        private void DrawAnchor(Vector2d pos, Color c)
        {
            // Always draws a 10-pixel gold point at pos.
            DrawPoint2D(pos, 10.0f, Color.Gold);
        }

        private void HilightElements()
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            int win_height = parentView.Height;

            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glColor3ub(128, 128, 128);
            foreach (var image_record in imageRecords_)
            {
                // The viewport is read as x, y, width, height with y measured from the bottom.
                // Subtracting from win_height converts it to this top-down space: with height 600
                // and {10,20,100,50}, the rectangle spans x 10 to 110 and y 580 to 530.
                int[] viewport = image_record.Camera.viewport;
                Gl.glRectd(viewport[0], win_height - viewport[1],
                    viewport[0] + viewport[2], win_height - viewport[1] - viewport[3]);
            }
            // Polygon mode stays at GL_LINE after this method returns.
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            
            if(selectedAnchor != null)
                DrawAnchor(selectedAnchor.pos, Color.Gold);
            
            Gl.glDisable(Gl.GL_BLEND);
        }
        private void DrawPoint2D(Vector2d p, float size, Color c)
        {
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glPointSize(size);
            Gl.glBegin(Gl.GL_POINTS);
            Gl.glVertex2d(p.x, p.y);
            Gl.glEnd();
            Gl.glPointSize(1.0f);
        }
        #endregion

        public void Dispose()
        {
        }
    }
}

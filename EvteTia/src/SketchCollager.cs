/*
 * Lays out several image records in one 2D collage view and lets the user pick, move, scale and
 * reorder them. The constructor places a horizontal guide line at mid-height and moves each record
 * to a random spot. Selection methods hit-test the mouse and store the chosen record, sketch
 * object or polygon in private fields, which the move, scale and highlight methods then act on.
 * parentView must be set before any selection hits. Draw renders in pixel coordinates, and the
 * order of imageRecords_ decides which record is drawn over which.
 */
using System;
using System.Collections.Generic;
using MyGeometry;
using System.Drawing;

using Tao.OpenGl;
namespace EvteTia
{
    public class SketchCollager:IDisposable
    {
        public List<ImageRecord> imageRecords_;
        public List<ImageAnchor> imageAnchors_;
        public LineSegment2 xyVanishingLine_;
        public int Width;
        public int Height;
        public SketchView parentView;

        /// <summary>
        /// Selection state shared by the select, move, scale and highlight methods; null means
        /// nothing is selected.
        /// </summary>
        private ImageRecord currImageRecord_ = null;
        private MeshSketchObject currSketchObject_=null;
        private Polygon2 currPolygon = null;
        private Point2 selectedAnchor = null;
        public SketchCollager(List<ImageRecord> imagerecords, int w, int h)
        {
            Width = w;
            Height = h;
            imageRecords_ = imagerecords;
            InitVanishingLine();
            InitImageAnchors();
        }

        /// <summary>
        /// Hit-tests the bounding rectangle of every sketch object; break leaves only the inner
        /// loop, so the last record in list order with a hit wins, with its first hit object.
        /// </summary>
        public void SelectSketchObject(Vector2d mousepos)
        {
            bool notDone = true;

            foreach (var imgrecord in imageRecords_)
            {
                foreach (var sketchObejct in imgrecord.meshSketchObjects)
                {
                    if (sketchObejct.axisAlignedBoundRect.ContainsPoint(mousepos))
                    {
                        currImageRecord_ = imgrecord;
                        parentView.CurrImageRecord = currImageRecord_;
                        currSketchObject_ = sketchObejct;
                        // selectedAnchor is set to the record's room box corner.
                        selectedAnchor = imgrecord.RoomBox.corner;
                        notDone = false;
                        break;
                    }
                }
            }
            // A miss clears the record, the sketch object and the anchor, but leaves currPolygon.
            if (notDone)
            {
                currImageRecord_ = null;
                currSketchObject_ = null;
                selectedAnchor = null;
            }
        }

        public void MoveSelectedSketchObject(Vector2d off)
        {
            if (currImageRecord_ != null && currSketchObject_ != null)
            {
                currSketchObject_.Move(off);
            }
        }

        /// <summary>
        /// Scales the selected polygon uniformly about its bounding box center; with center (100,
        /// 50) and ratio 2, a point at (110, 50) moves to (120, 50).
        /// </summary>
        public void ScaleSelectedCollageObject(float ratio)
        {
            if (currImageRecord_ != null && currPolygon != null)
            {
                var scalemat = Matrix4d.ScalingMatrix(ratio, ratio, ratio);
                var boundingbox = currPolygon.GetBoundingBox();
                var center = boundingbox.GetCenter();
                var m1 = Matrix4d.TranslationMatrix(new Vector3d() - new Vector3d(center));
                var m2 = Matrix4d.TranslationMatrix(new Vector3d(center));
                currPolygon.Transform(m2 * scalemat * m1);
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
        /// Reordering swaps two positions rather than shifting the rest; with [A, B, C, D] and B
        /// current, Top gives [A, D, C, B].
        /// </summary>
        public void MoveCurrentLayer(LayerOperation op)
        {
            if (currImageRecord_ == null)
                return;
            var index = imageRecords_.IndexOf(currImageRecord_);

            switch (op)
            {
                case LayerOperation.Forwards:
                    SwapImageLayer(index, index + 1);
                    break;
                case LayerOperation.Backwards:
                    SwapImageLayer(index, index - 1);
                    break;
                case LayerOperation.Top:
                    SwapImageLayer(index, imageRecords_.Count - 1);
                    break;
                case LayerOperation.Bottom:
                    SwapImageLayer(index, 0);
                    break;
            }
        }

        /// <summary>
        /// Uses the same hit-test rule as SelectSketchObject, over polygons; a miss clears the
        /// record and the polygon but keeps currSketchObject_.
        /// </summary>
        public void SelectCollageObject(Vector2d mousepos)
        {
            bool notDone = true;

            foreach (var imgrecord in imageRecords_)
            {
                foreach (var polygon in imgrecord.allPolygon2s_)
                {
                    if (polygon.ContainsPoint(mousepos))
                    {
                        currImageRecord_ = imgrecord;
                        parentView.CurrImageRecord = currImageRecord_;
                        currPolygon = polygon;
                        notDone = false;
                        break;
                    }
                }
            }
            if (notDone)
            {
                currImageRecord_ = null;
                currPolygon = null;
            }
        }

        public void MoveSelectedCollageObject(Vector2d off)
        {
            if (currImageRecord_ != null && currPolygon != null)
            {
                currPolygon.Transform(Matrix4d.TranslationMatrix(new Vector3d(off)));
            }
        }

        private void SwapImageLayer(int i, int j)
        {
            // Out-of-range indices, including a move past either end or -1 from IndexOf, leave the
            // list unchanged.
            if (i < 0 || i >= imageRecords_.Count || j < 0 || j >= imageRecords_.Count)
                return;
            var temp = imageRecords_[i];
            imageRecords_[i] = imageRecords_[j];
            imageRecords_[j] = temp;
        }

        /// <summary>
        /// Moves each record to a random position from 0 to Width-1 and 0 to Height-1, then records
        /// that as its old 2D position.
        /// </summary>
        private void InitImageAnchors()
        {
            Random random=new Random();
            foreach (var record in imageRecords_)
            {
                var point=new Vector2d(random.Next(Width), random.Next(Height));
                record.MoveTo(point);
                record.UpdateOld2DPos();
            }
        }

        private void InitVanishingLine()
        {
            // Integer division: a Height of 481 puts the line at y = 240, and the line spans the
            // full width.
            double y = Height / 2;
            double x = Width;
            xyVanishingLine_ = new LineSegment2(new Point2(new Vector2d(0, y)),
                new Point2(new Vector2d(x, y)));
        }

        /// <summary>
        /// Later steps draw over earlier ones: first the guide line, then sketches and polygons,
        /// then anchors, then highlights.
        /// </summary>
        public void Draw()
        {          
            int w = Width,h=Height;
            Gl.glPushMatrix();

            // h equals Height, so the viewport starts at 0.
            Gl.glViewport(0, Height -h, w, h);
            // A top of 0 and a bottom of h flip y so it grows downward, matching window pixel
            // coordinates.
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Glu.gluOrtho2D(0, w, h, 0);//(0,width,height,0) is the world space


            Gl.glMatrixMode(Gl.GL_MODELVIEW);//where we transform a model.
            Gl.glPushMatrix();

            //Draw anchors and guide lines          
            DrawXYVanishingLine(xyVanishingLine_.u.pos, xyVanishingLine_.v.pos, Color.LightCoral, 2);

            DrawCollage();
            DrawAnchors();
            HilightElements();
            Gl.glPopMatrix();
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
            // Line width goes back to 1 so later lines keep the default width.
            Gl.glLineWidth(1.0f);
        }

        /// <summary>
        /// All sketch strokes are drawn before any textured polygon, so polygons cover strokes
        /// whatever their layer; within each pass, later records draw over earlier ones.
        /// </summary>
        private void DrawCollage()
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            foreach (var record in imageRecords_)
            {
                foreach (var sketchobject in record.meshSketchObjects)
                {
                    sketchobject.Draw2D(Color.Black, 2.5f);
                }
            }

            foreach (var record in imageRecords_)
            {
                foreach (var polygon in record.allPolygon2s_)
                {
                    polygon.DrawWithTexture(1.0f);
                }
            }
            Gl.glDisable(Gl.GL_BLEND);
        }

        private void DrawAnchors()
        {
            Gl.glColor4ub(Color.Blue.R,Color.Blue.G,Color.Blue.B,Color.Blue.A);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            float corner_point_size = 8f;
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glColor3ub(Color.Blue.R, Color.Blue.G, Color.Blue.B);
            Gl.glPointSize(corner_point_size);
            Gl.glBegin(Gl.GL_POINTS);
            // One blue point for each record, at its room box corner, the same point
            // SelectSketchObject stores as selectedAnchor.
            foreach(var r in imageRecords_)
            {
                var p = r.RoomBox.corner.pos;
                Gl.glVertex2d(p.x, p.y);
            }            
            Gl.glEnd();
            Gl.glPointSize(1.0f);            
            Gl.glDisable(Gl.GL_BLEND);
        }
     
        private void DrawAnchor(Vector2d pos, Color c)
        {
            DrawPoint2D(pos, 10f, Color.Gold);
        }

        /// <summary>
        /// Draws the selected sketch strokes in lime and outlines the selected polygon in red, over
        /// the rest of the collage.
        /// </summary>
        private void HilightElements()
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            if (currSketchObject_ != null)
            {
                foreach (var s in currSketchObject_.strokes)
                {
                    s.Draw2D(Color.Lime);
                }
            }

            if (currPolygon != null)
            {
                currPolygon.DrawOutline(Color.Red);
            }

            Gl.glDisable(Gl.GL_BLEND);
        }

        /// <summary>
        /// Draws one smoothed point and resets the point size to 1 for later drawing.
        /// </summary>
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
        public void Dispose()
        {

        }
    }
}

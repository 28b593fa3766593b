/*
 * Defines 2D shapes drawn with immediate-mode OpenGL through Tao: a line segment between two
 * Point2 ends, a four-cornered quad and a general polygon. Quad2D and Polygon2 keep their corners
 * as Point2 objects in points_, and Transform and BindTexture change those objects in place. Each
 * shape is drawn filled, textured or outlined, and outlines close the loop from the last point
 * back to the first. BindTexture divides texture coordinates by the image size each time it runs,
 * so txpos must hold pixel coordinates when it is called, and a second call divides them again.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using Tao.OpenGl;
using Emgu.CV;
using Emgu.CV.UI;
using MyGeometry;

namespace EvteTia
{
    public class LineSegment2
    {
        public LineSegment2(Point2 a, Point2 b)
        { u = a; v = b; }
        public void Translate(Vector2d off)
        { u.Translate(off); v.Translate(off); }
        public void UpdatePos()
        { u.UpdateOldPos(); v.UpdateOldPos(); }
        public Vector2d Center() { return (u.pos + v.pos) / 2; }
        public Vector2d Dir() { return (v.pos - u.pos).Normalize(); }
        public double Length() { return (v.pos - u.pos).Length(); }
        /// <summary>
        /// Tries all four pairings of this segment's ends with the other's, and returns true as
        /// soon as one distance is strictly below thres. For example, u at (0,0), other.v at
        /// (0.5,0) and thres 1 give true.
        /// </summary>
        public bool IsEndingPointsCoIncident(LineSegment2 other, double thres)
        {
            double[] d = new double[]{
                (u.pos - other.u.pos).Length(),
                (u.pos - other.v.pos).Length(),
                (v.pos - other.u.pos).Length(),
                (v.pos - other.v.pos).Length()
            };
            foreach (double dist in d)
            {
                if (dist < thres) return true;
            }
            return false;
        }
        /// <summary>
        /// Draws with the color field, then sets the line width back to 1 so that later lines drawn
        /// elsewhere are not widened.
        /// </summary>
        public void Draw(float linewidth = 1.0f)
        {
            Gl.glColor3ub(color.R, color.G, color.B);
            Gl.glLineWidth(linewidth);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex2d(u.pos.x, u.pos.y);
            Gl.glVertex2d(v.pos.x, v.pos.y);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
        }
        public object Clone()
        {
            Point2 u1 = u.Clone() as Point2;
            Point2 v1 = v.Clone() as Point2;
            // Only the point objects are cloned, and the 3D ends only where they are set; color
            // is a value type and is copied.
            return new LineSegment2(u1, v1) { u3 = u3?.Clone() as Point3,
                                              v3 = v3?.Clone() as Point3,
                                              color = color };
        }
        public System.Drawing.Color color;
        public Point2 u, v;
        public Point3 u3, v3;
    }

    public class Quad2D : Editable
    {
        public Quad2D() { }
        /// <summary>
        /// With fewer than four points the list is ignored and points_ stays empty; otherwise the
        /// caller's list itself becomes points_, not a copy.
        /// </summary>
        public Quad2D(List<Point2> points)
        {
            if (points.Count < 4) return;
            points_ = points;
        } 
        public Quad2D(Point2 a, Point2 b, Point2 c, Point2 d)
        {
            points_.Add(a); points_.Add(b); points_.Add(c); points_.Add(d);
        }
        /// <summary>
        /// Turns pixel texture positions into the 0..1 range OpenGL uses: txpos (256,128) with w
        /// 512 and h 256 becomes (0.5,0.5). Any Point2 shared with another shape is changed for
        /// that shape too.
        /// </summary>
        public void BindTexture(uint txtid, int w, int h)
        {
            textureId_ = txtid;
            foreach (Point2 pt in points_)
            {
                pt.txpos.x /= w;
                pt.txpos.y /= h;
            }
        }

        public bool ContainsPoint(Vector2d pt)
        {
            return Utils.PointInPoly(pt, points_);
        }
        /// <summary>
        /// Each position gets w = 1 so the translation column of T applies, and only x and y of the
        /// result are kept.
        /// </summary>
        public void Transform(Matrix4d T)
        {
            foreach (Point2 pt in points_)
            {
                Vector4d a = new Vector4d(pt.pos);
                a.w = 1;
                pt.pos = (T * a).XYZ().ToVector2d();
            }
        }
        /// <summary>
        /// Takes the midpoint of corners 0 and 2, which lie across a diagonal: (0,0) and (4,2) give
        /// (2,1). At least three points must be present.
        /// </summary>
        public Vector2d GetCenter()
        {
            return (points_[0].pos + points_[2].pos) / 2;
        }
        /// <summary>
        /// Blending is enabled before the fill so its alpha of 5 out of 255 lets what lies behind
        /// show through. The red outline is drawn before blending is turned off again.
        /// </summary>
        public void Draw(Color c)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glColor4ub(c.R, c.G, c.B, 5);
            Gl.glBegin(Gl.GL_POLYGON);
            foreach (Point2 p in points_)
            {
                Gl.glVertex2d(p.pos.x, p.pos.y);
            }
            Gl.glEnd();

            this.DrawOutline(Color.Red);
            Gl.glDisable(Gl.GL_BLEND);
        }
        /// <summary>
        /// White vertex color with the given opacity leaves the texture's colors as they are under
        /// OpenGL's default modulate mode and scales only alpha. Texturing is switched off before
        /// the outline so the gray lines are not textured.
        /// </summary>
        public void DrawWithTexture(float opacity)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, textureId_);
            Gl.glColor4f(1.0f, 1.0f, 1.0f, opacity);
            Gl.glBegin(Gl.GL_POLYGON);
            foreach (Point2 p in points_)
            {
                Gl.glTexCoord2d(p.txpos.x, p.txpos.y);
                Gl.glVertex2d(p.pos.x, p.pos.y);
            }
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);

            DrawOutline(Color.Gray);
            Gl.glDisable(Gl.GL_BLEND);
        }
        /// <summary>
        /// GL_LINES takes vertices in pairs, and index (i + 1) % n closes the loop, so four points
        /// give edges 0-1, 1-2, 2-3 and 3-0. Blend state is left as the caller set it.
        /// </summary>
        public void DrawOutline(Color c)
        {
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(1);
            Gl.glBegin(Gl.GL_LINES);
            int n = points_.Count;
            for (int i = 0; i < n; ++i)
            {
                Point2 a = points_[i], b = points_[(i + 1) % n];
                Gl.glVertex2d(a.pos.x, a.pos.y);
                Gl.glVertex2d(b.pos.x, b.pos.y);
            }
            Gl.glEnd();
        }

        /// <summary>
        /// First checks whether any corner of one quad lies inside the other. This misses overlaps
        /// where no corner is inside, such as two thin bars crossing like a plus sign, so all 4 x 4
        /// edge pairs are then tested for crossings. Both quads need at least four points, and only
        /// the first four are used.
        /// </summary>
        static public bool IsIntersecting(Quad2D quad1, Quad2D quad2)
        {
            foreach (Point2 pt in quad1.points_)
            {
                if (Utils.PointInPoly(pt.pos, quad2.points_)) return true;
            }
            foreach (Point2 pt in quad2.points_)
            {
                if (Utils.PointInPoly(pt.pos, quad1.points_)) return true;
            }
            int k = 0;
            for (; k < 4; ++k)
            {
                Vector2d qa = quad1.points_[k].pos;
                Vector2d qb = quad1.points_[(k + 1) % 4].pos;
                for (int w = 0; w < 4; ++w)
                {
                    Vector2d pa = quad2.points_[w].pos;
                    Vector2d pb = quad2.points_[(w + 1) % 4].pos;
                    if (Utils.IsSegmentsIntersecting(qa, qb, pa, pb))
                        return true;
                }
            }
            return false;
        }

        public Point2 A_, B_, C_, D_;
        public List<Point2> points_ = new List<Point2>();
        private uint textureId_;
    }

    public class Polygon2 : Editable
    {
        public Polygon2() { }     
        /// <summary>
        /// Copies the references into a new list, so the list is not shared but the Point2 objects
        /// are.
        /// </summary>
        public Polygon2(List<Point2> points)
        { points_.AddRange(points); }
        public void BindTexture(uint txtid, int w, int h)
        {
            textureId_ = txtid;
            foreach (Point2 pt in points_)
            {
                pt.txpos.x /= w;
                pt.txpos.y /= h;
            }
        }

        public int GetPointCount()
        { return points_.Count; }
        public void AddPoint(Vector2d pt)
        { points_.Add(new Point2(pt)); }
        /// <summary>
        /// Does nothing on an empty polygon.
        /// </summary>
        public void PopPoint()
        {
            int n = points_.Count;
            if (n > 0) points_.RemoveAt(n - 1);
        }
        public bool ContainsPoint(Vector2d pt)
        {
            return Utils.PointInPoly(pt, points_);
        }
        public void Transform(Matrix4d T)
        {
            foreach (Point2 pt in points_)
            {
                Vector4d a = new Vector4d(pt.pos); a.w = 1;
                pt.pos = (T * a).XYZ().ToVector2d();
            }
        }
        /// <summary>
        /// Gathers the current positions and lets Utils build an axis-aligned box from them,
        /// returned as a Quad2D.
        /// </summary>
        public Quad2D GetBoundingBox()
        {
            List<Vector2d> pts = new List<Vector2d>();
            foreach (Point2 p in points_) pts.Add(p.pos);
            return Utils.FindBoundingBox(pts);
        }

        /// <summary>
        /// Same fill and outline steps as Quad2D.Draw, with any number of points.
        /// </summary>
        public void Draw(Color c)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glColor4ub(c.R, c.G, c.B, 5);
            Gl.glBegin(Gl.GL_POLYGON);
            foreach (Point2 p in points_)
            {
                Gl.glVertex2d(p.pos.x, p.pos.y);
            }
            Gl.glEnd();

            this.DrawOutline(Color.Red);
            Gl.glDisable(Gl.GL_BLEND);
        }
        public void DrawWithTexture(float opacity)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, textureId_);
            Gl.glColor4f(1.0f, 1.0f, 1.0f, opacity);
            Gl.glBegin(Gl.GL_POLYGON);
            foreach (Point2 p in points_)
            {
                Gl.glTexCoord2d(p.txpos.x, p.txpos.y);
                Gl.glVertex2d(p.pos.x, p.pos.y);
            }
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);

            DrawOutline(Color.Gray);
            Gl.glDisable(Gl.GL_BLEND);
        }
        /// <summary>
        /// Turns on line smoothing before drawing, then draws the edges with the same wrap-around
        /// pairing as Quad2D.DrawOutline.
        /// </summary>
        public void DrawOutline(Color c)
        {
            Gl.glEnable(Gl.GL_LINE_SMOOTH);

            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(1);
            Gl.glBegin(Gl.GL_LINES);
            int n = points_.Count;
            for (int i = 0; i < n; ++i)
            {
                Point2 a = points_[i], b = points_[(i + 1) % n];
                Gl.glVertex2d(a.pos.x, a.pos.y);
                Gl.glVertex2d(b.pos.x, b.pos.y);
            }
            Gl.glEnd();
        }
        public List<Point2> points_ = new List<Point2>();
        private uint textureId_;
    }
}

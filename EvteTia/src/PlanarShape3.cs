/*
 * Models a flat polygon in 3D as an array of Point3 vertices with a derived center, normal and
 * local 2D coordinates, and draws it with OpenGL. Each transform moves the vertices through Point3
 * and then recomputes center and normal from them; local coordinates are refreshed only by the
 * constructor and by GetArea. Quad3D fixes the shape as a closed quad, and Plane adds
 * sketch-driven reshaping: fitting to a sketch's stroke points, taking their convex hull, and
 * moving by a new center, normal and x axis. ComputeSketchLines builds random pencil strokes once
 * for DrawPencilSketchLine, and CompareTo orders shapes by depth.
 */
namespace EvteTia
{


    public class PlanarShape3 : Editable, System.IComparable<PlanarShape3>
    {
        public ElementalGeometry HostGeometry_;
        public bool isClosed;
        public bool snapped;
        public bool clipped;
        public double depth = -1;//depth value of this face, larger depth value implies closer to viewer.
        public System.Drawing.Color color = System.Drawing.Color.Cyan;
        public uint textureId;
        //Shape's center point:
        public MyGeometry.Vector3d center;
        //Plane's normal vector:
        public MyGeometry.Vector3d normal;

        //For image texturing:
        public Point2[] points2;

        //Shape's constituent points (which reside in the same plane):
        public Point3[] points;
        //Points' coordinate in local coordinate frame:
        public MyGeometry.Vector3d[] pointsLocalCoord;

        //for pencil line rendering:
        public Point3[] edgePoints;
        /// <summary>
        /// Pencil-stroke endpoints in pairs, filled by ComputeSketchLines: four strokes per edge
        /// with two points each.
        /// </summary>
        public Point3[] skethPoints;
        //for image texture coordinates:
        public MyGeometry.Vector2d[] texCoord;
        


        public PlanarShape3()
        {

        }

        /// <summary>
        /// Needs at least three points, because the normal and the coordinate frame are built from
        /// points 0, 1 and 2.
        /// </summary>
        public PlanarShape3(params Point3[] points3)
        {
            this.points = points3;
            this.ComputeCenter();
            this.ComputeNormal();
            this.ComputePointsLocalCoord();
        }

        /// <summary>
        /// Builds the frame at the center with x along the first edge and y as the normal crossed
        /// with x, and passes the normal as the third axis. The bounds are half the lengths of the
        /// first two edges, which suits a rectangle: edges of 2 and 4 give bounds 1 and 2.
        /// </summary>
        public CoordinateFrame GetCoordFrame()
        {
            //Compute X-Y axis directions:
            MyGeometry.Vector3d xdir = (points[1].pos - points[0].pos).Normalize();
            MyGeometry.Vector3d ydir = this.normal.Cross(xdir).Normalize();

            double xbound = (points[1].pos - points[0].pos).Length();
            double ybound = (points[2].pos - points[1].pos).Length();

            var cFrame = new CoordinateFrame(this.center, xdir, ydir, this.normal);
            cFrame.SetXYBound(xbound / 2, ybound / 2);
            return cFrame;
        }

        /// <summary>
        /// Moves each vertex in place, then recomputes center and normal; pointsLocalCoord is not
        /// refreshed here.
        /// </summary>
        public void Transform(MyGeometry.Matrix4d T)
        {
            foreach (Point3 p in this.points)
            {
                p.Transform(T);
            }

            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Rebuilds each vertex from its saved origin_pos through T, so the result does not depend
        /// on earlier transforms.
        /// </summary>
        public void Transform_from_origin(MyGeometry.Matrix4d T)
        {
            foreach (Point3 p in this.points)
            {
                p.Transform_from_origin(T);
            }

            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Only origin_pos changes, so the recomputed center and normal come out as they were.
        /// </summary>
        public void Transform_to_origin(MyGeometry.Matrix4d T)
        {
            foreach (Point3 p in this.points)
            {
                p.Transform_to_origin(T);
            }

            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Scales about the center, with the matrices acting right to left: the center moves to the
        /// origin, the shape is scaled, then it moves back. With center (1,0,0) and factor 2,
        /// vertex (2,0,0) goes to (3,0,0).
        /// </summary>
        public void Scale(float scale_factor)
        {
            MyGeometry.Matrix4d T_to_origin = MyGeometry.Matrix4d.TranslationMatrix(new MyGeometry.Vector3d() - center);
            MyGeometry.Matrix4d T_from_origin = MyGeometry.Matrix4d.TranslationMatrix(center);
            MyGeometry.Matrix4d Sc = MyGeometry.Matrix4d.ScalingMatrix(scale_factor, scale_factor, scale_factor);
            this.Transform(T_from_origin * Sc * T_to_origin);
        }

        /// <summary>
        /// Shifts the shape along z so that its lowest vertex sits at z 0: a lowest z of 0.5 gives
        /// a shift of -0.5, and a lowest z of -2 lifts the shape by 2.
        /// </summary>
        public void MakeGroundTouching()
        {
            double minZ = double.MaxValue;
            foreach(Point3 p in this.points)
            {
                if (p.pos.z < minZ)
                    minZ = p.pos.z;
            }
            MyGeometry.Vector3d trans = new MyGeometry.Vector3d(0.0, 0.0, -minZ);
            this.Transform(MyGeometry.Matrix4d.TranslationMatrix(trans));
        }

        /// <summary>
        /// Uses only the first three vertices, which must not be collinear. Swapping their order
        /// flips the result, so the normal follows the vertex winding.
        /// </summary>
        public void ComputeNormal()
        {
            MyGeometry.Vector3d v1 = points[1].pos - points[0].pos;
            MyGeometry.Vector3d v2 = points[2].pos - points[1].pos;
            this.normal = v2.Cross(v1).Normalize();
        }

        /// <summary>
        /// This is a plain average of the vertices, not the area centroid, so an extra vertex on
        /// one edge of a square pulls the center toward that edge.
        /// </summary>
        public void ComputeCenter()
        {
            MyGeometry.Vector3d c = new MyGeometry.Vector3d();
            foreach (Point3 p in this.points)
            {
                c += p.pos;
            }
            this.center = c / points.Length;
        }

        /// <summary>
        /// Shoelace sum over local coordinates; half its absolute value is the polygon area, for
        /// example 1 for a unit square.
        /// </summary>
        public double GetArea()
        {
            // Local coordinates are refreshed first, so the area reflects any transform made since
            // construction; only local x and y are used.
            this.ComputePointsLocalCoord();
            int pointNum = this.points.Length;
            double sum = 0;
            for (int i = 0; i < pointNum; i++)
            {
                MyGeometry.Vector3d pA = this.pointsLocalCoord[i];
                MyGeometry.Vector3d pB = this.pointsLocalCoord[(i + 1) % pointNum];
                double det = pA.x * pB.y - pA.y * pB.x;
                sum += det;
            }
            return System.Math.Abs(sum) / 2;
        }


        /// <summary>
        /// The copy gets new Point3 objects and shares no vertices with this shape; only geometry
        /// is copied, not color, depth, texture or flags.
        /// </summary>
        public PlanarShape3 Copy()
        {
            Point3[] thatpoints = new Point3[this.points.Length];
            for (int i = 0; i < this.points.Length; i++)
            {
                thatpoints[i] = new Point3(this.points[i].pos);
            }
            PlanarShape3 that = new PlanarShape3(thatpoints);
            that.ComputeCenter();
            that.ComputeNormal();
            return that;
        }

        public void ComputeSketchLines()
        {
            int pointNum = this.points.Length;
            //stroke number in per edge
            int strokeNum = 4;
            // Each edge gets two endpoints in edgePoints and strokeNum pairs in skethPoints;
            // stroke j of edge i sits at indices 8i+2j and 8i+2j+1.
            this.edgePoints = new Point3[pointNum * 2];
            this.skethPoints = new Point3[strokeNum * pointNum * 2];
            // One generator for all strokes: generators made in a tight loop share their
            // time-based seed and give the same values.
            System.Random r = new System.Random();
            for (int i = 0; i < pointNum; i++)
            {
                MyGeometry.Vector3d P1 = this.points[i].pos;
                MyGeometry.Vector3d P2 = this.points[(i + 1) % pointNum].pos;

                MyGeometry.Vector3d direct = (P2 - P1).Normalize();
                // Each edge line is extended past both vertices by a tenth of its length, so a
                // 10-long edge runs 1 beyond each end.
                double extend = (P1 - P2).Length() / 10;
                MyGeometry.Vector3d s = P1 - direct * extend;
                MyGeometry.Vector3d e = P2 + direct * extend;
                this.edgePoints[i * 2] = new Point3(s);
                this.edgePoints[i * 2 + 1] = new Point3(e);

                // This in-plane direction across the edge is used for the sideways jitter below.
                MyGeometry.Vector3d x = this.normal.Cross(direct).Normalize();

                MyGeometry.Vector3d center = (P1 + P2) / 2;
                for (int j = 0; j < strokeNum; j++)
                {
                    //randomize the rotation angle
                    int rand = r.Next() % 6;
                    // r.Next() % 6 gives whole degrees from 0 to 5, turned into radians here, so
                    // each stroke tilts by at most 5°.
                    double angle = ((double)rand / 180) * System.Math.PI;
                    MyGeometry.Matrix4d rt = MyGeometry.Matrix4d.RotationMatrix(this.normal, angle);
                    // The vertices are taken relative to the edge midpoint, so the rotation about
                    // the normal pivots the stroke on that midpoint.
                    Point3 pt1 = new Point3(this.points[i].pos - center);
                    Point3 pt2 = new Point3(this.points[(i + 1) % pointNum].pos - center);

                    MyGeometry.Vector3d p1 = pt1.CalTransform(rt);
                    MyGeometry.Vector3d p2 = pt2.CalTransform(rt);

                    p1 += center;
                    p2 += center;

                    direct = (p2 - p1).Normalize();
                    // Each stroke end is pulled inward by a random share of a thirtieth of the
                    // edge length, then both ends shift sideways by up to half of that. A 30-long
                    // edge gives up to 1 inward and up to 0.5 sideways.
                    extend = (P1 - P2).Length() / 30;
                    double factor = r.NextDouble();
                    factor *= extend;
                    s = p1 + direct * factor;
                    e = p2 - direct * factor;

                    factor = r.NextDouble() * extend / 2;
                    if (r.Next() % 2 == 0) { s += x * factor; e += x * factor; }
                    else { s -= x * factor; e -= x * factor; }

                    this.skethPoints[strokeNum * 2 * i + 2 * j] = new Point3(s);
                    this.skethPoints[strokeNum * 2 * i + 2 * j + 1] = new Point3(e);
                }
            }
        }
        /// <summary>
        /// Divides pixel positions by the image size, giving values from 0 to 1 for points inside
        /// the image: (320, 120) in a 640 by 480 image becomes (0.5, 0.25). Nothing happens when
        /// points2 is unset.
        /// </summary>
        public void ComputeImageTextureCoord(int imgwidth, int imgheight)
        {
            if (this.points2 == null)
                return;
            int pointNum = this.points2.Length;
            this.texCoord = new MyGeometry.Vector2d[pointNum];
            for (int i = 0; i < pointNum; ++i)
            {
                this.texCoord[i] = new MyGeometry.Vector2d(this.points2[i].pos.x / imgwidth, this.points2[i].pos.y / imgheight);
            }
        }

        /// <summary>
        /// Expresses each vertex in the frame from GetCoordFrame; GetArea relies on this array
        /// matching points in length and order.
        /// </summary>
        private void ComputePointsLocalCoord()
        {
            CoordinateFrame coordFrame = this.GetCoordFrame();
            int pointNum = this.points.Length;
            this.pointsLocalCoord = new MyGeometry.Vector3d[pointNum];
            for(int i = 0; i < pointNum; i++)
            {
                this.pointsLocalCoord[i] = coordFrame.GetPointLocalCoord(this.points[i].pos);
            }
        }

        public void DrawBlended(System.Drawing.Color c, byte opacity = 30)
        {
            GLRenderer.DrawPlanar3dBlended(this, c, opacity);
        }

        public void Draw(System.Drawing.Color c)
        {
            GLRenderer.DrawPlanar3d(this, c);
        }

        /// <summary>
        /// The face normal is sent with every vertex, so the polygon is lit flat; GL_POLYGON draws
        /// correctly only for convex outlines.
        /// </summary>
        public void DrawShaded()
        {
            MyGeometry.Vector3d nor = this.normal;
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);
            foreach (Point3 p in this.points)
            {
                Tao.OpenGl.Gl.glNormal3d(nor.x, nor.y, nor.z);
                Tao.OpenGl.Gl.glVertex3d(p.pos.x, p.pos.y, p.pos.z);
            }
            Tao.OpenGl.Gl.glEnd();
        }

        public void Draw()
        {
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);
            foreach (Point3 p in this.points)
            {
                Tao.OpenGl.Gl.glVertex3d(p.pos.x, p.pos.y, p.pos.z);
            }
            Tao.OpenGl.Gl.glEnd();
        }

        /// <summary>
        /// Emits each edge as its own GL_LINES pair, including the closing edge from the last
        /// vertex back to the first.
        /// </summary>
        public void DrawOutLine(System.Drawing.Color c, byte opacity = 255)
        {
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, opacity);
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);
            int pointNum = this.points.Length;
            for (int i = 0; i < pointNum; ++i)
            {
                Point3 p1 = this.points[i];
                Point3 p2 = this.points[(i + 1) % pointNum];
                Tao.OpenGl.Gl.glVertex3d(p1.pos.x, p1.pos.y, p1.pos.z);
                Tao.OpenGl.Gl.glVertex3d(p2.pos.x, p2.pos.y, p2.pos.z);
            }
            Tao.OpenGl.Gl.glEnd();
        }

        /// <summary>
        /// Draws each edge twice in one GL_LINES batch. The first pass uses c; the second extends
        /// each edge by ext past both ends in a color 30 brighter per channel, capped at 255. For c
        /// = (240, 100, 0) the second pass uses (255, 130, 30).
        /// </summary>
        public void DrawOutLinePlus(System.Drawing.Color c, double ext = 0.1, byte opacity = 255)
        {
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);
            int pointNum = this.points.Length;
            Tao.OpenGl.Gl.glColor3ub(c.R, c.G, c.B);
            for (int i = 0; i < pointNum; ++i)
            {
                MyGeometry.Vector3d p1 = this.points[i].pos;
                MyGeometry.Vector3d p2 = this.points[(i + 1) % pointNum].pos;
                Tao.OpenGl.Gl.glVertex3d(p1.x, p1.y, p1.z);
                Tao.OpenGl.Gl.glVertex3d(p2.x, p2.y, p2.z);
            }
            System.Drawing.Color color = System.Drawing.Color.FromArgb(
                System.Math.Min(c.R + 30, 255), 
                System.Math.Min(c.G + 30, 255), 
                System.Math.Min(c.B + 30, 255)
                );
            Tao.OpenGl.Gl.glColor3ub(color.R, color.G, color.B);
            for (int i = 0; i < pointNum; ++i)
            {
                MyGeometry.Vector3d p1 = this.points[i].pos;
                MyGeometry.Vector3d p2 = this.points[(i + 1) % pointNum].pos;
                MyGeometry.Vector3d dir = (p2 - p1).Normalize();
                MyGeometry.Vector3d q1 = p1 - ext * dir;
                MyGeometry.Vector3d q2 = p2 + ext * dir;
                Tao.OpenGl.Gl.glVertex3d(q1.x, q1.y, q1.z);
                Tao.OpenGl.Gl.glVertex3d(q2.x, q2.y, q2.z);
            }
            Tao.OpenGl.Gl.glEnd();
        }

        /// <summary>
        /// Needs ComputeSketchLines to have filled edgePoints and skethPoints first; both sets are
        /// drawn in the same color.
        /// </summary>
        public void DrawPencilSketchLine(System.Drawing.Color c, byte opacity = 255)
        {
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, opacity);
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);
            int length = this.edgePoints.Length / 2;
            for (int i = 0; i < length; i++)
            {
                Point3 p1 = this.edgePoints[2 * i];
                Point3 p2 = this.edgePoints[2 * i + 1];
                Tao.OpenGl.Gl.glVertex3d(p1.pos.x, p1.pos.y, p1.pos.z);
                Tao.OpenGl.Gl.glVertex3d(p2.pos.x, p2.pos.y, p2.pos.z);
            }
            Tao.OpenGl.Gl.glEnd();

            length = this.skethPoints.Length / 2;
            
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);
            for (int i = 0; i < length; i++)
            {
                Point3 p1 = this.skethPoints[2 * i];
                Point3 p2 = this.skethPoints[2 * i + 1];
                Tao.OpenGl.Gl.glVertex3d(p1.pos.x, p1.pos.y, p1.pos.z);
                Tao.OpenGl.Gl.glVertex3d(p2.pos.x, p2.pos.y, p2.pos.z);
            }
            Tao.OpenGl.Gl.glEnd();
        }
        /// <summary>
        /// Samples sample_rate points on the unit circle in the z = 0 plane without repeating the
        /// start point; 100 samples sit 3.6° apart. At least three samples are needed for the
        /// normal.
        /// </summary>
        public static PlanarShape3 UnitCircle3D(int sample_rate = 100)
        {
            double radii = 1.0;
            double rad = 2 * System.Math.PI / sample_rate;
            System.Collections.Generic.List<Point3> pts = new System.Collections.Generic.List<Point3>();
            for (int i = 0; i < sample_rate; i++)
            {
                double a = i * rad;
                double x = radii * System.Math.Cos(a);
                double y = radii * System.Math.Sin(a);
                MyGeometry.Vector3d p = new MyGeometry.Vector3d(x, y, 0.0);
                pts.Add(new Point3(p));
            }
            return new PlanarShape3(pts.ToArray());
        }

        /// <summary>
        /// Compares vertices pairwise in stored order within 0.001. The same outline starting from
        /// another vertex, or wound the other way, counts as different.
        /// </summary>
        public static bool IsSameShape(PlanarShape3 shape1, PlanarShape3 shape2)
        {
            if (shape1.points.Length != shape2.points.Length)
                return false;

            int len = shape1.points.Length;
            for (int i = 0; i < len; i++)
            {
                if ((shape1.points[i].pos - shape2.points[i].pos).Length() > 0.001)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The depth comparison is negated, so an ascending sort puts larger depth first, which the
        /// depth field marks as nearer the viewer; depths 1 and 3 sort as 3, 1. A null other
        /// compares as smaller.
        /// </summary>
        public int CompareTo(PlanarShape3 other)
        {
            if (other == null)  return 1;
            else return -this.depth.CompareTo(other.depth);
        }
    }

    /// <summary>
    /// A closed PlanarShape3 meant to hold four vertices; Clone copies exactly the first four.
    /// </summary>
    public class Quad3D : PlanarShape3, System.ICloneable
    {
        public Quad3D():base()
        {
            this.isClosed = true;
        }

        /// <summary>
        /// Sets center and normal but not pointsLocalCoord, unlike the PlanarShape3 constructor
        /// that takes points.
        /// </summary>
        public Quad3D(Point3[] pts) : base()
        {
            this.isClosed = true;
            this.points = pts;
            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// A unit square centered at the origin in the y = 0 plane, with corners at ±0.5 in x and
        /// z.
        /// </summary>
        public static Quad3D UnitQuad()
        {
            double radii = 0.5;
            double height = 0.0;
            Point3[] pts = new Point3[4];
            pts[0] = new Point3(-radii, height, -radii);
            pts[1] = new Point3(-radii, height, radii);
            pts[2] = new Point3(radii, height, radii);
            pts[3] = new Point3(radii, height, -radii);
            return new Quad3D(pts);
        }

        public object Clone()
        {
            // Each copied vertex is a new Point3, so the clone shares no points with this quad.
            Quad3D clone_quad = new Quad3D(new Point3[] { new Point3(this.points[0].pos), new Point3(this.points[1].pos), new Point3(this.points[2].pos), new Point3(this.points[3].pos) });
            clone_quad.ComputeCenter();
            clone_quad.ComputeNormal();
            return clone_quad;
        }
    }

    /// <summary>
    /// A quad that can follow a host sketch; its outline, hull and canvas are derived from that
    /// sketch's strokes.
    /// </summary>
    public class Plane : Quad3D, System.ICloneable
    {
        public MeshSketchObject hostSketch;

        public PlanarShape3 convexHull;
        public PlanarShape3 drawingCanvas;
        public System.Collections.Generic.List<PlanarShape3> triangleFaces;
        public System.Collections.Generic.List<StrokePoint> paintStrokePoints = new System.Collections.Generic.List<StrokePoint>();

        public Plane():base()
        {
            
        }

        public Plane(Point3[] pts3):base()
        {
            this.points = pts3;
            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Starts from the unit quad, then moves its center to c and turns its normal onto nor.
        /// </summary>
        public Plane(MyGeometry.Vector3d c, MyGeometry.Vector3d nor):base()
        {
            this.CreateFromUnitQuad();
            this.Update(c, nor);
        }

        public Plane(MyGeometry.Vector3d c, MyGeometry.Vector3d nor, MyGeometry.Vector3d x_axis):base()
        {
            this.CreateFromUnitQuad();
            this.Update(c, nor, x_axis);
        }

        /// <summary>
        /// Copies the first four vertices of quad before moving them, so quad itself is left
        /// unchanged.
        /// </summary>
        public Plane(PlanarShape3 quad, MyGeometry.Vector3d c, MyGeometry.Vector3d nor):base()
        {
            this.Create(quad);
            this.Update(c, nor);
        }

        /// <summary>
        /// Copies the first four vertices of quad but shares its HostGeometry_ reference.
        /// </summary>
        public Plane(PlanarShape3 quad):base()
        {
            points = new Point3[]{ new Point3(quad.points[0].pos), new Point3(quad.points[1].pos), new Point3(quad.points[2].pos), new Point3(quad.points[3].pos) };
            HostGeometry_ = quad.HostGeometry_;
            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Copies vertex positions only; hostSketch, the hull, the canvas and the paint points are
        /// not carried over.
        /// </summary>
        public Plane Copy()
        {
            Plane that = new Plane();
            that.points = new Point3[this.points.Length];
            for (int i = 0; i < this.points.Length; i++)
            {
                that.points[i] = new Point3(this.points[i].pos);
            }
            that.ComputeCenter();
            that.ComputeNormal();
            return that;
        }

        /// <summary>
        /// Sums every edge, including the closing one, so the unit quad gives 4.
        /// </summary>
        public double GetPerimeter()
        {
            double len = 0.0;
            for (int i = 0; i < this.points.Length; i++)
            {
                MyGeometry.Vector3d p1 = this.points[i].pos;
                MyGeometry.Vector3d p2 = this.points[(i + 1) % this.points.Length].pos;
                len += (p1 - p2).Length();
            }
            return len;
        }

        void Create(PlanarShape3 refQuad)
        {
            this.points = new Point3[]{ new Point3(refQuad.points[0].pos), new Point3(refQuad.points[1].pos), new Point3(refQuad.points[2].pos), new Point3(refQuad.points[3].pos) };
            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Scaling before any move acts about the center, because the unit quad is centered at the
        /// origin.
        /// </summary>
        void CreateFromUnitQuad(double scale = 1)
        {
            Quad3D unit_quad = Quad3D.UnitQuad();
            unit_quad.Transform(MyGeometry.Matrix4d.ScalingMatrix(scale, scale, scale));
            this.points = unit_quad.points;
            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Refits the quad to a sketch by projecting each stroke point into this plane's frame. The
        /// bounding rectangle of the local x and y values becomes the four new corners, multiplied
        /// by scale about the old center, which is the frame origin. Local x from -1 to 3 and y
        /// from 0 to 2 give corners (-1,0), (3,0), (3,2), (-1,2) before scaling. A sketch without
        /// 3D data leaves the quad alone.
        /// </summary>
        public void ShrinkToSketch(MeshSketchObject sketch, float scale = 1.0f)
        {
            if (!sketch.has3d) return;

            CoordinateFrame cFrame = this.GetCoordFrame();

            //Specify limit in one orientation:
            MyGeometry.Vector2d min_xy = MyGeometry.Vector2d.MaxValue;
            // Both bounds start at the opposite extremes, so the first stroke point sets them.
            MyGeometry.Vector2d max_xy = MyGeometry.Vector2d.MinValue;
            foreach (var s in sketch.strokes)
            {
                foreach (StrokePoint spt in s.strokePoints)
                {
                    MyGeometry.Vector2d t = cFrame.GetPointLocalCoord(spt.pos3).ToVector2d();
                    min_xy = MyGeometry.Vector2d.Min(t, min_xy);
                    max_xy = MyGeometry.Vector2d.Max(t, max_xy);
                }
            }

            //Re-compute 4 vertices based on coordinate frame:
            MyGeometry.Vector3d[] quad_pos = new MyGeometry.Vector3d[]{
                cFrame.GetPointSpaceCoord(new MyGeometry.Vector3d(min_xy.x, min_xy.y, 0) * scale),
                cFrame.GetPointSpaceCoord(new MyGeometry.Vector3d(max_xy.x, min_xy.y, 0) * scale),
                cFrame.GetPointSpaceCoord(new MyGeometry.Vector3d(max_xy.x, max_xy.y, 0) * scale),
                cFrame.GetPointSpaceCoord(new MyGeometry.Vector3d(min_xy.x, max_xy.y, 0) * scale)
                };

            Point3[] refQuad = new Point3[]{
                new Point3(quad_pos[0]),
                new Point3(quad_pos[1]),
                new Point3(quad_pos[2]),
                new Point3(quad_pos[3])
                };
            this.points = refQuad;
            this.ComputeCenter();
            this.ComputeNormal();
        }

        /// <summary>
        /// Projects each stroke point of the host sketch into this plane's local x and y and takes
        /// their 2D convex hull with Loyc.Geometry. The hull vertices are then lifted back into
        /// space at local z 0. Without a host sketch nothing changes.
        /// </summary>
        public void ComputeSketchConvexHull()
        {
            if (this.hostSketch == null)
                return;
            CoordinateFrame cFrame = this.GetCoordFrame();

            System.Collections.Generic.List<Loyc.Geometry.Point<double>> localPoints = new System.Collections.Generic.List<Loyc.Geometry.Point<double>>();

            foreach (var s in this.hostSketch.strokes)
            {
                foreach (StrokePoint spt in s.strokePoints)
                {
                    MyGeometry.Vector2d t = cFrame.GetPointLocalCoord(spt.pos3).ToVector2d();
                    localPoints.Add(new Loyc.Geometry.Point<double>(t.x, t.y));
                }
            }

            System.Collections.Generic.List<Loyc.Geometry.Point<double>> hull = System.Linq.Enumerable.ToList(Loyc.Geometry.PointMath.ComputeConvexHull(localPoints));
            System.Collections.Generic.List<Point3> refConvexHull = new System.Collections.Generic.List<Point3>();
            foreach (Loyc.Geometry.Point<double> ppt in hull)
            {
                MyGeometry.Vector3d p = new MyGeometry.Vector3d(ppt.X, ppt.Y, 0);
                MyGeometry.Vector3d p_model = cFrame.GetPointSpaceCoord(p);
                refConvexHull.Add(new Point3(p_model));
            }
            // The hull goes through the PlanarShape3 constructor, which computes center, normal
            // and local coordinates, so it needs at least three vertices.
            this.convexHull = new PlanarShape3(refConvexHull.ToArray());
        }

        /// <summary>
        /// Sets the canvas to a vertex copy of this plane; hostSketch must be set, because its
        /// strokes are read.
        /// </summary>
        public void GetDrawingCanvas()
        {
            var strokes = this.hostSketch.strokes;
            int strokenum = strokes.Count;
            this.drawingCanvas = this.Copy();
        }

        //TRANSFORM VIA CENTER AND NORMAL
        public void Update(MyGeometry.Vector3d new_center, MyGeometry.Vector3d new_normal)
        {
            // Moves the center to the origin, turns the current normal onto new_normal, then moves
            // to new_center; the spin about the normal is whatever that rotation produces.
            MyGeometry.Matrix4d T_to_origin = MyGeometry.Matrix4d.TranslationMatrix(new MyGeometry.Vector3d() - center);
            MyGeometry.Matrix4d T_rotate = MyGeometry.Matrix4d.RotationMatrixU2V(this.normal, new_normal);
            MyGeometry.Matrix4d T_from_origin = MyGeometry.Matrix4d.TranslationMatrix(new_center);
            this.Transform(T_from_origin * T_rotate * T_to_origin);
        }

        public void Update(MyGeometry.Vector3d new_center, MyGeometry.Vector3d new_normal, MyGeometry.Vector3d new_xaxis)
        {
            // The x axis is normalized but not made perpendicular to the normal, so new_xaxis
            // should already lie in the target plane.
            MyGeometry.Vector3d zaxis = new_normal.Normalize();
            MyGeometry.Vector3d xaxis = new_xaxis.Normalize();
            MyGeometry.Vector3d yaxis = zaxis.Cross(xaxis).Normalize();
            MyGeometry.Matrix3d newFrame = new MyGeometry.Matrix3d(xaxis, yaxis, zaxis);

            CoordinateFrame cFrame = this.GetCoordFrame();
            // Setting the corner entry to 1 keeps the homogeneous coordinate in both 4×4 frame
            // matrices.
            MyGeometry.Matrix4d oldFrame = new MyGeometry.Matrix4d(cFrame.XYZFrame.Transpose());
            oldFrame[3, 3] = 1;

            MyGeometry.Matrix4d newFrame4 = new MyGeometry.Matrix4d(newFrame);
            newFrame4[3, 3] = 1;

            // T_to_origin moves the current center to the origin and T_from_origin moves the
            // origin to new_center.
            MyGeometry.Matrix4d T_to_origin = MyGeometry.Matrix4d.TranslationMatrix(new MyGeometry.Vector3d() - this.center);
            MyGeometry.Matrix4d T_from_origin = MyGeometry.Matrix4d.TranslationMatrix(new_center);

            // The matrices act right to left: center to origin, then the transpose of the current
            // frame, then the new frame, then out to new_center.
            var T = T_from_origin * newFrame4 * oldFrame * T_to_origin;
            this.Transform(T);
        }

        public void Update_old(MyGeometry.Vector3d new_center, MyGeometry.Vector3d new_normal)
        {
            this.center = new_center;
            this.normal = new_normal;
            this.CreateFromUnitQuad();
        }
    }
}

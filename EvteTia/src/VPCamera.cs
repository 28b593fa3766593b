using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using MyGeometry;

namespace EvteTia
{
    // A camera calibrated from two orthogonal vanishing points, with the principal point at the
    // image centre and square pixels. Image positions are canvas pixels with a top-left origin.
    // K, R, t map a world point X to the pixel K (R X + t), with the camera looking along +z and
    // y pointing down the image. The world has o at the origin, the ground at z = 0 and z up.
    public class VPCamera
    {
        public static double zNear = 0.01, zFar = 100;
        public bool calibrated;
        public int[] viewport;
        public double[] glprojMatrix, glmodelViewMatrix;
        public Vector3d EyePos;
        public Vector2d vx, vy;
        // Room points: o is the box corner on the ground; x and y lie on its lines toward vx and
        // vy, z on its vertical line.
        public Point2 o, x, y, z;
        public List<Point2> adjustablePoints;
        public List<LineSegment2> lineSegments, xycalibrators;

        double[] K = new double[9], R = new double[9];
        Vector3d t;
        int viewHeight;
        // Signed image distances from o to x, y and z along their lines.
        readonly double[] lengths = new double[3];
        Matrix4d ball = Matrix4d.IdentityMatrix(), objectSpace = Matrix4d.IdentityMatrix();
        Matrix4d projection, modelView, invModelView;
        OpenGLProjector window;

        public void Init(Vector2d vx, Vector2d vy, int width, int height)
        {
            this.vx = vx;
            this.vy = vy;
            viewport = new[] { 0, 0, width, height };
            viewHeight = height;
            calibrated = false;
            // Two segments per vanishing point, each running from an anchor near the image middle
            // toward it, so that each pair's lines meet there.
            xycalibrators = new List<LineSegment2>();
            for (int k = 0; k < 4; k++)
            {
                Vector2d v = k < 2 ? vx : vy;
                var a = new Vector2d(width * (v.x < width / 2 ? 0.45 : 0.55), height * (k % 2 == 0 ? 0.3 : 0.7));
                var ls = new LineSegment2(new Point2(a + 0.3 * width * (v - a).Normalize()), new Point2(a));
                ls.color = k < 2 ? Color.Red : Color.Green;
                xycalibrators.Add(ls);
            }
            o = new Point2(new Vector2d(width * 0.4, height * 0.8));
            x = new Point2(o.pos + 0.25 * width * (vx - o.pos).Normalize());
            y = new Point2(o.pos + 0.25 * width * (vy - o.pos).Normalize());
            Vector2d up = AxisDir(2);
            z = new Point2(o.pos + 0.3 * height * (up.y > 0 ? -1 : 1) * up);
            adjustablePoints = new List<Point2> { o, x, y, z };
            lineSegments = new List<LineSegment2>();
            Point2[] ends = { x, y, z };
            for (int i = 0; i < 3; i++)
                lineSegments.Add(new LineSegment2(o, ends[i]) { color = Utils.ColorMall[i] });
            UpdateXYZLengths();
        }

        // Each pair of calibrators gives its vanishing point where their lines cross; parallel
        // lines give an infinite or NaN point. The room points follow along their lines.
        public void UpdateVp()
        {
            vx = Intersect(xycalibrators[0], xycalibrators[1]);
            vy = Intersect(xycalibrators[2], xycalibrators[3]);
            PlaceRoomPoints();
        }

        static Vector2d Intersect(LineSegment2 a, LineSegment2 b)
        {
            return Utils.GetIntersectPoint(a.u.pos, a.v.pos, b.u.pos, b.v.pos);
        }

        // Moving o carries x, y and z along with it at their stored distances; x, y and z
        // themselves slide only along their lines through o. off counts from the old positions.
        public void MoveRoomPoint(Point2 p, Vector2d off)
        {
            if (p == o)
            {
                o.Translate(off);
                PlaceRoomPoints();
                return;
            }
            int i = p == x ? 0 : p == y ? 1 : p == z ? 2 : -1;
            if (i < 0)
                return;
            Vector2d d = AxisDir(i);
            if (!Utils.isNull(d))
                p.pos = o.pos + (p.oldpos + off - o.pos).Dot(d) * d;
        }

        public void UpdateOldPos()
        {
            foreach (LineSegment2 ls in xycalibrators)
                ls.UpdatePos();
            foreach (Point2 p in adjustablePoints)
                p.UpdateOldPos();
        }

        public void UpdateXYZLengths()
        {
            Point2[] p = { x, y, z };
            for (int i = 0; i < 3; i++)
            {
                Vector2d d = AxisDir(i);
                if (!Utils.isNull(d))
                    lengths[i] = (p[i].pos - o.pos).Dot(d);
            }
        }

        void PlaceRoomPoints()
        {
            Point2[] p = { x, y, z };
            for (int i = 0; i < 3; i++)
            {
                Vector2d d = AxisDir(i);
                if (!Utils.isNull(d))
                    p[i].pos = o.pos + lengths[i] * d;
            }
        }

        Vector2d Centre()
        {
            return new Vector2d(viewport[2] / 2.0, viewport[3] / 2.0);
        }

        // The focal length that makes the two vanishing directions orthogonal; NaN if no finite
        // one does.
        double Focal()
        {
            Vector2d c = Centre();
            double f2 = -(vx - c).Dot(vy - c);
            return f2 > 0 && !double.IsInfinity(f2) ? Math.Sqrt(f2) : double.NaN;
        }

        // Unit image direction at o of the room axis i: toward vx, toward vy, or toward the
        // vertical vanishing point (straight down the image when there is no camera).
        Vector2d AxisDir(int i)
        {
            if (i < 2)
                return ((i == 0 ? vx : vy) - o.pos).Normalize();
            double f = Focal();
            if (double.IsNaN(f))
                return new Vector2d(0, 1);
            Vector2d c = Centre();
            Vector3d r3 = new Vector3d(vx.x - c.x, vx.y - c.y, f).Cross(new Vector3d(vy.x - c.x, vy.y - c.y, f));
            return new Vector2d(f * r3.x + (c.x - o.pos.x) * r3.z, f * r3.y + (c.y - o.pos.y) * r3.z).Normalize();
        }

        // The ray K^-1 (p, 1) through an image point.
        Vector3d Back(Vector2d p)
        {
            return new Vector3d((p.x - K[2]) / K[0], (p.y - K[5]) / K[4], 1);
        }

        // With o at camera point d0, the a for which d0 + a r comes nearest the ray q.
        static double EdgeLength(Vector3d d0, Vector3d r, Vector3d q)
        {
            double rq = r.Dot(q), qq = q.Dot(q);
            return (r.Dot(d0) * qq - rq * q.Dot(d0)) / (rq * rq - r.Dot(r) * qq);
        }

        // The axes are the back-projected vanishing points (z their cross product), each signed
        // so that its room point lies on the positive side; the world scale makes the o-x edge 1.
        // If x, y, z up would be left-handed, x and y change roles. The box has o at the origin
        // and its edges through the room points. Cuboid stays null when there is no camera.
        public void CubeCalibrate(int[] viewport, int height, out Cuboid cuboid)
        {
            cuboid = null;
            calibrated = false;
            this.viewport = (int[])viewport.Clone();
            viewHeight = height;
            double f = Focal();
            if (double.IsNaN(f))
                return;
            Vector2d c = Centre();
            K = new[] { f, 0, c.x, 0, f, c.y, 0, 0, 1 };
            Vector3d d0 = Back(o.pos);
            var r = new[] { Back(vx).Normalize(), Back(vy).Normalize(), new Vector3d() };
            var len = new double[3];
            Point2[] p = { x, y, z };
            for (int i = 0; i < 3; i++)
            {
                if (i == 2)
                    r[2] = r[0].Cross(r[1]);
                len[i] = EdgeLength(d0, r[i], Back(p[i].pos));
                if (len[i] < 0)
                {
                    r[i] = -1 * r[i];
                    len[i] = -len[i];
                }
                if (!(len[i] > 1e-9) || double.IsInfinity(len[i]))
                    return;
            }
            double scale = len[0];
            if (r[0].Cross(r[1]).Dot(r[2]) < 0)
            {
                Vector3d tr = r[0]; r[0] = r[1]; r[1] = tr;
                double tl = len[0]; len[0] = len[1]; len[1] = tl;
            }
            R = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    R[3 * i + j] = r[j][i];
            t = d0 / scale;
            cuboid = Utils.FindBoundingBox(new List<Vector3d> { new Vector3d(), new Vector3d(len[0], len[1], len[2]) / scale });
            calibrated = true;
            GetGLMatrices(viewport[2], viewport[3], zNear, zFar);
        }

        // GL projection of K for a width x height viewport, then the GL modelview (the camera
        // with y and z turned round, after the arcball and object transforms).
        Matrix4d Projection(int width, int height, double near, double far)
        {
            var m = new Matrix4d();
            m[0, 0] = 2 * K[0] / width;
            m[0, 1] = -2 * K[1] / width;
            m[0, 2] = 1 - 2 * K[2] / width;
            m[1, 1] = 2 * K[4] / height;
            m[1, 2] = 2 * K[5] / height - 1;
            m[2, 2] = -(far + near) / (far - near);
            m[2, 3] = -2 * far * near / (far - near);
            m[3, 2] = -1;
            return m;
        }

        Matrix4d View()
        {
            Matrix4d m = Matrix4d.IdentityMatrix();
            for (int i = 0; i < 3; i++)
            {
                double s = i == 0 ? 1 : -1;
                for (int j = 0; j < 3; j++)
                    m[i, j] = s * R[3 * i + j];
                m[i, 3] = s * t[i];
            }
            return m * ball * objectSpace;
        }

        public void GetGLMatrices(out double[] projMatrix, out double[] modelViewMatrix, int width, int height, double near, double far)
        {
            projMatrix = Projection(width, height, near, far).Transpose().ToArray();
            modelViewMatrix = View().Transpose().ToArray();
        }

        public void GetGLMatrices(int width, int height, double near, double far)
        {
            projection = Projection(width, height, near, far);
            UpdateModelView();
        }

        void UpdateModelView()
        {
            modelView = View();
            invModelView = modelView.Inverse();
            glprojMatrix = projection.Transpose().ToArray();
            glmodelViewMatrix = modelView.Transpose().ToArray();
            EyePos = (invModelView * new Vector4d(new Vector3d())).XYZ();
            window = new OpenGLProjector(projection, modelView, viewport);
        }

        // Column-major, as ImageRecord sends it.
        public void SetBallMatrix(double[] m)
        {
            ball = OpenGLProjector.FromColumns(m);
            if (projection != null)
                UpdateModelView();
        }

        public void SetObjectSpaceTransform(Matrix4d T)
        {
            objectSpace = T;
            if (projection != null)
                UpdateModelView();
        }

        public Vector3d GetEyePosition()
        {
            return EyePos;
        }

        public Vector3d GetDirection()
        {
            return (invModelView * new Vector4d(new Vector3d(0, 0, -1), 0)).XYZ().Normalize();
        }

        // Like gluProject, but y counts from the top of the view as image positions do.
        public Vector3d Project(double px, double py, double pz)
        {
            Vector3d w = window.Project(new Vector3d(px, py, pz));
            w.y = viewHeight - w.y;
            return w;
        }

        // The inverse of Project: 1 on success, 0 when the point has no position.
        public int UnProject(double winx, double winy, double winz, double[] result)
        {
            Vector3d p = window.UnProject(winx, viewHeight - winy, winz);
            if (Utils.isNull(p))
                return 0;
            result[0] = p.x;
            result[1] = p.y;
            result[2] = p.z;
            return 1;
        }

        public Vector2d Compute2D(Vector3d p)
        {
            return Project(p.x, p.y, p.z).ToVector2d();
        }

        public void Compute2D(PlanarShape3 shape)
        {
            if (shape.points2 == null || shape.points2.Length != shape.points.Length)
                shape.points2 = new Point2[shape.points.Length];
            for (int i = 0; i < shape.points.Length; i++)
                shape.points2[i] = new Point2(Compute2D(shape.points[i].pos));
        }

        public void Compute2D(Cuboid cuboid)
        {
            foreach (PlanarShape3 face in cuboid.planarElements)
                Compute2D(face);
        }

        // The eye ray through the pixel met with the plane through c with normal nor; r is the
        // distance from the eye along the ray (negative behind the eye).
        public void ProjectPointToPlane(Vector2d p, Vector3d c, Vector3d nor, out Vector3d v, out double r)
        {
            var far = new double[3];
            UnProject(p.x, p.y, 1, far);
            Vector3d d = (new Vector3d(far, 0) - EyePos).Normalize();
            r = (c - EyePos).Dot(nor) / d.Dot(nor);
            v = EyePos + r * d;
        }

        public Vector3d ProjectPointToPlane(Vector2d p, Vector3d c, Vector3d nor)
        {
            Vector3d v;
            double r;
            ProjectPointToPlane(p, c, nor, out v, out r);
            return v;
        }

        // "camera", then K, R (row by row) and t, one per line, as DeSerializeScene reads them.
        public void Serialize(StreamWriter writer)
        {
            writer.WriteLine("camera");
            writer.WriteLine(string.Join(" ", Array.ConvertAll(K, e => e.ToString("R"))));
            writer.WriteLine(string.Join(" ", Array.ConvertAll(R, e => e.ToString("R"))));
            writer.WriteLine(t.x.ToString("R") + " " + t.y.ToString("R") + " " + t.z.ToString("R"));
        }

        public void DeSerialize(Matrix3d k, Matrix3d rotation, Vector3d translation, int[] viewport, int height)
        {
            Matrix4d km = new Matrix4d(k), rm = new Matrix4d(rotation);
            for (int i = 0; i < 9; i++)
            {
                K[i] = km[i / 3, i % 3];
                R[i] = rm[i / 3, i % 3];
            }
            t = translation;
            this.viewport = viewport;
            viewHeight = height;
            calibrated = true;
            GetGLMatrices(viewport[2], viewport[3], zNear, zFar);
        }
    }
}

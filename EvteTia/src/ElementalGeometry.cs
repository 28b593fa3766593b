/*
 * Represents solid shapes as a point array plus planar faces built over those points. Cuboid,
 * FoldingPlanar and Prism lay out their faces from two rings or rows of points. Each constructor
 * fills points and planarElements and then calls Compute3DInfo, which derives the centroid and
 * each face's centre and normal and links each face back to its geometry; every transform method
 * calls it again after moving the points. Cuboid adds axis queries based on its paired faces, plus
 * a vanishing-point analysis. GetVanishingPoints (or GetVP) intersects the faces' projected 2D
 * edges into three averaged vanishing points stored in vp. The FindVanishing methods then read vp
 * to rank which axis a 2D line segment heads towards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;

namespace EvteTia
{
    /// <summary>
    /// Base shape: center and the faces' centres and normals are derived data, valid only after
    /// Compute3DInfo has run on the current points.
    /// </summary>
    public class ElementalGeometry
    {
        public string categoryName_ = "";
        /// <summary>
        /// Set by the RelationGraphNode constructor that wraps this geometry.
        /// </summary>
        public RelationGraphNode hostNode_;
        public Mesh bindedMesh;
        public Point3[] points;
        /// <summary>
        /// Cuboid fills this with one face per axis pair; FoldingPlanar and Prism only allocate an
        /// array of null entries, one per face.
        /// </summary>
        public PlanarShape3[] textureFaces;
        public PlanarShape3[] planarElements;
        public MeshSketchObject snappedSketch_;

        public Point3 center;

        /// <summary>
        /// Builds an axis-aligned Cuboid around the current point positions, using new corner
        /// points, so later changes to this geometry do not move the box.
        /// </summary>
        public Cuboid GetBoundingBox()
        {
            List<Vector3d> pts = new List<Vector3d>();
            foreach (Point3 p in points)
            {
                pts.Add(p.pos);
            }

            return Utils.FindBoundingBox(pts);
        }

        public void Transform(Matrix4d T)
        {
            foreach (Point3 p in points)
            {
                p.Transform(T);
            }

            // Only the points array was transformed, so the centroid and each face's centre and
            // normal are recomputed here to match the moved points.
            Compute3DInfo();
        }

        public void Transform_from_origin(Matrix4d T)
        {
            foreach (Point3 p in points)
            {
                p.Transform_from_origin(T);
            }

            Compute3DInfo();
        }

        public void Transform_to_origin(Matrix4d T)
        {
            foreach (Point3 p in points)
            {
                p.Transform_to_origin(T);
            }

            Compute3DInfo();
        }

        /// <summary>
        /// Order: the centroid first, then per-face centres and normals, then the back-link from
        /// each face to this geometry through HostGeometry_.
        /// </summary>
        public void Compute3DInfo()
        {
            ComputeCenter();
            ComputeElementsCenter();
            ComputeElementsNormal();
            LinkFaces();
        }
        /// <summary>
        /// Only the first face is checked for 2D points, so it stands for all faces.
        /// </summary>
        public bool Has2D()
        {
            return !(planarElements[0].points2 == null);
        }
        private void ComputeCenter()
        {
            // Plain average of all points: for the unit cube the eight corners at ±0.5 sum to
            // zero, giving centre (0,0,0).
            Vector3d c = new Vector3d();
            foreach (Point3 p in points)
                c = c + p.pos;
            c = c / points.Length;

            center = new Point3(c);
        }

        private void ComputeElementsCenter()
        {
            foreach (PlanarShape3 face in planarElements)
            {
                face.ComputeCenter();
            }
        }

        private void ComputeElementsNormal()
        {
            foreach (PlanarShape3 face in planarElements)
            {
                face.ComputeNormal();
            }
        }

        private void LinkFaces()
        {
            foreach (PlanarShape3 face in planarElements)
            {
                face.HostGeometry_ = this;
            }
        }

    }

    public class Cuboid : ElementalGeometry
    {
        public PlanarShape3[] snappingFaces = new PlanarShape3[2]; 

        public Point2 corner;
        /// <summary>
        /// Vanishing points in x, y, z axis order, filled by GetVanishingPoints; null until then.
        /// </summary>
        Vector2d[] vp;

        /// <summary>
        /// pts holds two rings of size corners each, with the second ring matching the first index
        /// by index; eight points give size 4 and six faces. Faces 0 to size-1 are side quads
        /// joining edge i of both rings. Face size is the first ring in reverse order and face
        /// size+1 is the second ring in order, so the two caps wind oppositely. Example: side face
        /// 1 is points 1, 2, 6, 5.
        /// </summary>
        public Cuboid(Point3[] pts)
        {
            points = pts;

            int size = pts.Length/2;

            planarElements = new Quad3D[size + 2];

            for (int i = 0; i < size + 2; i++)
                planarElements[i] = new Quad3D();

            for (int i = 0; i < size; i++)
                planarElements[i].points = new Point3[] { points[i], points[(i + 1) % size], points[(i + 1) % size + size], points[i + size] };

            planarElements[size].points = new Point3[size];
            planarElements[size + 1].points = new Point3[size];

            for (int i = 0; i < size; i++)
            {
                planarElements[size].points[i] = points[size - 1 - i];
                planarElements[size + 1].points[i] = points[i + size];
            }

            Compute3DInfo();
            SetTextureFaces();

        }
        /// <summary>
        /// Index 4 is the first-ring cap only when the cuboid was built from eight points.
        /// </summary>
        public PlanarShape3 GetBottomFace()
        {
            return planarElements[4];
        }
        /// <summary>
        /// Returns the first other face, in array order, whose normal is within about 37 degrees of
        /// parallel or anti-parallel (|cos| above 0.8); returns null if there is none.
        /// </summary>
        public PlanarShape3 GetOppositeFace(PlanarShape3 face)
        {
            foreach (PlanarShape3 f in planarElements)
                if (face != f && Math.Abs(f.normal.Dot(face.normal)) > 0.8)
                    return f;
            return null;
        }

        /// <summary>
        /// Extents as distances between centres of opposite faces, in the pairing (2,0), (3,1),
        /// (5,4); the unit cube gives (1,1,1). These are the y, x and z pairs, so the result is in
        /// y, x, z order, not x, y, z.
        /// </summary>
        public Vector3d GetScale()
        {
            double a, b, c;
            a = (planarElements[2].center - planarElements[0].center).Length();
            b = (planarElements[3].center - planarElements[1].center).Length();
            c = (planarElements[5].center - planarElements[4].center).Length();
            return new Vector3d(a, b, c);
        }

        public PlanarShape3[] GetYPairFaces()
        {
            return new PlanarShape3[] { planarElements[0], planarElements[2] };
        }

        /// <summary>
        /// Face 3 is listed before face 1 so that, in the unit cube layout, face 1's centre minus
        /// face 3's centre points along +x.
        /// </summary>
        public PlanarShape3[] GetXPairFaces()
        {
            return new PlanarShape3[] { planarElements[3], planarElements[1] };
        }

        public PlanarShape3[] GetZPairFaces()
        {
            return new PlanarShape3[] { planarElements[4], planarElements[5] };
        }

        /// <summary>
        /// Unit vectors from the first to the second face centre of each pair, in x, y, z order;
        /// for the unit cube these are (1,0,0), (0,1,0) and (0,0,1).
        /// </summary>
        public Vector3d[] GetXYZAxes()
        {
            PlanarShape3[] fx = GetXPairFaces();
            PlanarShape3[] fy = GetYPairFaces();
            PlanarShape3[] fz = GetZPairFaces();
            Vector3d[] axes = new Vector3d[3] { (fx[1].center - fx[0].center).Normalize(), (fy[1].center - fy[0].center).Normalize(), (fz[1].center - fz[0].center).Normalize() };
            return axes;
        }

        //Max length or Min length
        public double GetLongestOrShortestEdge(bool isLong)
        {
            PlanarShape3[] fx = GetXPairFaces();
            PlanarShape3[] fy = GetYPairFaces();
            PlanarShape3[] fz = GetZPairFaces();
            // Same face-pair extents as GetScale but in x, y, z order; for extents 2, 3 and 1,
            // true returns 3 and false returns 1.
            double[] lens = new double[3] { (fx[1].center - fx[0].center).Length(), (fy[1].center - fy[0].center).Length(), (fz[1].center - fz[0].center).Length() };
            double maxnum = lens[0] > lens[1] ? lens[0] : lens[1];
            maxnum = maxnum > lens[2] ? maxnum : lens[2];
            double minnum = lens[0] < lens[1] ? lens[0] : lens[1];
            minnum = minnum < lens[2] ? minnum : lens[2];
            if (isLong)
                return maxnum;
            else
                return minnum;
        }
        /// <summary>
        /// Needs points2 set on every face, and at least four 3D and four 2D points per face,
        /// because the first four corners of each face are read.
        /// </summary>
        public void GetVanishingPoints()
        {
            PlanarShape3[] fx = GetXPairFaces();
            PlanarShape3[] fy = GetYPairFaces();
            PlanarShape3[] fz = GetZPairFaces();
            Vector3d[] axes = new Vector3d[3] { (fx[1].center - fx[0].center).Normalize(), 
                                                (fy[1].center - fy[0].center).Normalize(),
                                                (fz[1].center - fz[0].center).Normalize()};

            List<Vector2d>[] pairlines = new List<Vector2d>[3] { new List<Vector2d>(), new List<Vector2d>(), new List<Vector2d>() };
            
            foreach (PlanarShape3 face in planarElements)
            {
                for (int i = 0; i < 4; i++)
                {
                    Vector3d pi = face.points[i].pos, pip1 = face.points[(i + 1) % 4].pos;
                    Vector2d pi2 = face.points2[i].pos, pip12 = face.points2[(i + 1) % 4].pos;
                    Vector3d linedir = (pip1 - pi).Normalize();

                    // Each 3D edge goes to the first axis it lies within 60 degrees of (|cos|
                    // above 0.5), and its 2D endpoints are stored as a pair, so pairlines[j] holds
                    // two entries per edge.
                    for (int j = 0; j < 3; j++)
                    {
                        if (Math.Abs(linedir.Dot(axes[j])) > 0.5)
                        {
                            pairlines[j].Add(pi2);
                            pairlines[j].Add(pip12);
                            break;
                        }
                    }
                }
            }

            vp = new Vector2d[3];

            for (int i = 0; i < 3; i++)
            {
                List<Vector2d> lines = pairlines[i];
                int lineCount = lines.Count / 2;
                Vector2d vpSum = new Vector2d();
                int lineIndex = 0;
                int start = 0;

                // Each line is intersected with the next one in the list, the last wrapping to the
                // first, and the results are averaged. With lines L0, L1 and L2 the points are
                // L0xL1, L1xL2 and L2xL0, summed and divided by 3.
                while (lineIndex < lineCount)
                {
                    Vector2d a1 = lines[start], a2 = lines[start+1], b1 = lines[(start+2)%lines.Count], b2 = lines[(start + 3) % lines.Count];
                    vpSum += Utils.GetIntersectPoint(a1, a2, b1, b2);
                    lineIndex++; 
                    start += 2;
                }

                vp[i] = vpSum / lineCount;
            }
        }
        /// <summary>
        /// Recomputes vp on every call, so the result follows the faces' current points2.
        /// </summary>
        public Vector2d[] GetVP()
        {
            GetVanishingPoints();
            return vp;
        }
        /// <summary>
        /// Needs vp filled by GetVanishingPoints or GetVP. For each vanishing point, the direction
        /// from the segment midpoint to that point is compared with the segment direction by
        /// Acos(|dot|). This gives an angle between 0 and pi/2 that ignores which way the segment
        /// runs. The smallest angle wins, and a null line gives 0. Example: a segment along (1,0)
        /// with its midpoint at the origin and a vanishing point at (100,10) gives about 0.0997
        /// rad.
        /// </summary>
        public int FindVanishingDir(LineSegment2 line)
        {
            if (line == null)
                return 0;

            Vector2d dir = (line.v.pos - line.u.pos).Normalize();
            Vector2d lineCenter = (line.v.pos + line.u.pos) / 2.0;
            Vector2d[] VanishingDirections = new Vector2d[3] { (vp[0] - lineCenter).Normalize(), (vp[1] - lineCenter).Normalize() , (vp[2] - lineCenter).Normalize() };

            //find minimum    
            int ind = 0;
            double minacos = Double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                Vector2d v = VanishingDirections[i];
                double angle = Math.Acos(Math.Abs(v.Dot(dir)));
                if (angle<minacos)
                {
                    minacos = angle;
                    ind = i;
                }
            }
            return ind;
        }

        /// <summary>
        /// Same ranking as FindVanishingDir, but it returns the smallest angle and hands back its
        /// index through vindex.
        /// </summary>
        public double FindVanishingAngleDistance(LineSegment2 line, out int vindex)
        {
            Vector2d dir = (line.v.pos - line.u.pos).Normalize();
            Vector2d lineCenter = (line.v.pos + line.u.pos) / 2.0;
            Vector2d[] VanishingDirections = new Vector2d[3] { (vp[0] - lineCenter).Normalize(), (vp[1] - lineCenter).Normalize(), (vp[2] - lineCenter).Normalize() };

            //find minimum    
            int ind = 0;
            double minacos = Double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                Vector2d v = VanishingDirections[i];
                double angle = Math.Acos(Math.Abs(v.Dot(dir)));
                if (angle < minacos)
                {
                    minacos = angle;
                    ind = i;
                }
            }

            vindex = ind;
            return minacos;
        }

        /// <summary>
        /// Returns |cos| per axis, not an angle: 1 means the segment points straight at that
        /// vanishing point and 0 means it is perpendicular. Larger is therefore better, the reverse
        /// of the Acos-based methods.
        /// </summary>
        public double[] FindVanishingAngleDistance(LineSegment2 line)
        {
            if (line == null)
                return null;

            Vector2d dir = (line.v.pos - line.u.pos).Normalize();
            Vector2d lineCenter = (line.v.pos + line.u.pos) / 2.0;
            Vector2d[] VanishingDirections = new Vector2d[3] { (vp[0] - lineCenter).Normalize(), (vp[1] - lineCenter).Normalize(), (vp[2] - lineCenter).Normalize() };

            double[] angleDistances = new double[3];
            for (int i = 0; i < 3; i++)
            {
                Vector2d v = VanishingDirections[i];
                angleDistances[i] = Math.Abs(v.Dot(dir));
            }
            return angleDistances;
        }

        /// <summary>
        /// confidence measure
        /// </summary>
        public double[] FindVanishingAngleConfidence(LineSegment2 line)
        {
            if (line == null)
                return null;

            Vector2d dir = (line.v.pos - line.u.pos).Normalize();
            Vector2d lineCenter = (line.v.pos + line.u.pos) / 2.0;
            Vector2d[] VanishingDirections = new Vector2d[3] { (vp[0] - lineCenter).Normalize(), (vp[1] - lineCenter).Normalize(), (vp[2] - lineCenter).Normalize() };

            double[] angleDistances = new double[3];
            for (int i = 0; i < 3; i++)
            {
                Vector2d v = VanishingDirections[i];
                // Angle in radians between 0 and pi/2; smaller means closer to that vanishing
                // direction.
                angleDistances[i] = Math.Acos(Math.Abs(v.Dot(dir)));
            }
            return angleDistances;
        }

        /// <summary>
        /// Keeps every axis whose angle is within a 15 percent relative gap of the best one, where
        /// the gap is (angle - min) / (angle + min). Example: angles 0.10, 0.12 and 1.2 give gaps
        /// 0, about 0.09 and about 0.85, so axes 0 and 1 are returned with scores 0.10 and 0.12.
        /// </summary>
        public void FindConfidentVanishingDirs(LineSegment2 line, out List<int> candidate_dirs, out List<double> confident_scores)
        {
            double[] angleDistances = FindVanishingAngleConfidence(line);
            double mindis = Math.Min(Math.Min(angleDistances[0], angleDistances[1]), angleDistances[2]);
            candidate_dirs = new List<int>();
            confident_scores = new List<double>();
            for (int i = 0; i < 3; i++)
            {
                // The smallest angle itself always passes, also when it is exactly 0 (0/0).
                double conf = angleDistances[i] == mindis ? 0 : Math.Abs(angleDistances[i] - mindis) / (angleDistances[i] + mindis);
                if (conf < 0.15)
                {
                    candidate_dirs.Add(i);
                    confident_scores.Add(angleDistances[i]);
                }
            }
        }

        /// <summary>
        /// Takes one face from each axis pair: face 0 from the y pair, face 3 from the x pair and
        /// face 4 from the z pair.
        /// </summary>
        private void SetTextureFaces()
        {
            textureFaces = new PlanarShape3[3];
            textureFaces[0] = planarElements[0];
            textureFaces[1] = planarElements[3];
            textureFaces[2] = planarElements[4];
        }

        public static Cuboid UnitCube()
        {
            double l = 0.5; //must be half to make center on (0,0,0)
            Point3[] unitPoints = new Point3[]{new Point3(-l,-l,-l), new Point3(l,-l,-l), new Point3(l,l,-l), new Point3(-l,l,-l),
                                               new Point3(-l,-l,l), new Point3(l,-l,l), new Point3(l,l,l), new Point3(-l,l,l)};
            // Faces are rebuilt explicitly in the constructor's layout, so that the face pairs
            // are opposite: 4 and 5 are the z = -0.5 and z = +0.5 sides, 0 and 2 the y = -0.5 and
            // y = +0.5 sides, and 1 and 3 the x = +0.5 and x = -0.5 sides.
            Cuboid cuboid = new Cuboid(unitPoints);
            cuboid.planarElements[4] = new Quad3D(new Point3[] { unitPoints[0], unitPoints[1], unitPoints[2], unitPoints[3] });
            cuboid.planarElements[5] = new Quad3D(new Point3[] { unitPoints[4], unitPoints[5], unitPoints[6], unitPoints[7] });
            cuboid.planarElements[0] = new Quad3D(new Point3[] { unitPoints[0], unitPoints[1], unitPoints[5], unitPoints[4] });
            cuboid.planarElements[1] = new Quad3D(new Point3[] { unitPoints[1], unitPoints[2], unitPoints[6], unitPoints[5] });
            cuboid.planarElements[2] = new Quad3D(new Point3[] { unitPoints[2], unitPoints[3], unitPoints[7], unitPoints[6] });
            cuboid.planarElements[3] = new Quad3D(new Point3[] { unitPoints[3], unitPoints[0], unitPoints[4], unitPoints[7] });
            // The replaced faces are new Quad3D objects, so their centres, normals and host links
            // must be derived again.
            cuboid.Compute3DInfo();
            cuboid.SetTextureFaces();

            return cuboid;
        }


    }
    /// <summary>
    /// An open strip: pts holds two rows of size points, and quad i joins columns i and i+1 of both
    /// rows, with no wrap-around and no caps. Example: six points give size 3 and two quads, the
    /// first being points 0, 1, 4, 3.
    /// </summary>
    public class FoldingPlanar : ElementalGeometry
    {
        public FoldingPlanar(Point3[] pts)
        {
            points = pts;

            int size = pts.Length / 2;

            planarElements = new Quad3D[size - 1];

            for (int i = 0; i < size - 1; i++)
            {
                planarElements[i] = new Quad3D();
                planarElements[i].points = new Point3[] { points[i], points[i + 1], points[i + size + 1], points[i + size] };
            }
            textureFaces = new PlanarShape3[size - 1];
            Compute3DInfo();
        }

        public FoldingPlanar(Point3[] points, Quad3D[] quads)
        {
            this.points = points;
            this.planarElements = quads;
            this.textureFaces = new PlanarShape3[planarElements.Length];
            Compute3DInfo();
        }
    }

    /// <summary>
    /// Same ring layout as Cuboid but with Polygon3D faces, and both caps follow ring order, so the
    /// first-ring cap is not reversed as it is in Cuboid; size corners per ring give size + 2
    /// faces.
    /// </summary>
    public class Prism : ElementalGeometry
    {
        public Prism(Point3[] pts)
        {
            points = pts;

            int size = pts.Length / 2;

            planarElements = new Polygon3D[size + 2];

            for (int i = 0; i < size + 2; i++)
                planarElements[i] = new Polygon3D();

            for (int i = 0; i < size; i++)
                planarElements[i].points = new Point3[] { points[i], points[(i + 1) % size], points[(i + 1) % size + size], points[i + size] };

            planarElements[size].points = new Point3[size];
            planarElements[size + 1].points = new Point3[size];

            for (int i = 0; i < size; i++)
            {
                planarElements[size].points[i] = points[i];
                planarElements[size + 1].points[i] = points[i + size];
            }

            textureFaces = new PlanarShape3[size + 2];
            Compute3DInfo();
        }

        public Prism(Point3[] points, Polygon3D[] polygons)
        {
            this.points = points;
            this.planarElements = polygons;
            textureFaces = new PlanarShape3[polygons.Length];
            Compute3DInfo();
        }

        /// <summary>
        /// Approximates a cylinder with 20 sides of 18 degrees each, radius 0.5 and z from -0.25 to
        /// 0.25, so its height is 0.5. Points are the bottom ring then the top ring, the layout the
        /// Prism constructor expects, giving 22 faces.
        /// </summary>
        public static Prism UnitCylinder()
        {
            double rad = 0.5; //must be half to make center on (0,0,0)
            int N = 20;

            double step = 2 * Math.PI / N;
            double topZ = rad / 2, bottomZ = -rad / 2;

            List<Point3> t = new List<Point3>(), b = new List<Point3>();
            for (int i = 0; i < N; i++)
            {
                double angle = step * i;
                double x = rad * Math.Cos(angle);
                double y = rad * Math.Sin(angle);
                b.Add(new Point3(new Vector3d(x, y, bottomZ)));
                t.Add(new Point3(new Vector3d(x, y, topZ)));
            }

            b.AddRange(t);
            return new Prism(b.ToArray());
        }
    }
}

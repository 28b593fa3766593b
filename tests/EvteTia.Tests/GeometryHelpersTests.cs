/*
 * Unit tests that each build a small input of their own and check one geometry helper: spline
 * sampling, edge detection on a synthetic step image, ear-cutting triangulation, polyline
 * reduction, shape measuring and cloning, the support walk of the relation graph, a line fit, and
 * point, segment and circle tests in Utils. No test shares state with another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using EvteTia;
using MyGeometry;
using PolygonDecompose;
using Xunit;

namespace EvteTia.Tests
{
    public class GeometryHelpersTests
    {
        static Vector2d V(double x, double y)
        {
            return new Vector2d(x, y);
        }

        [Fact]
        public void CubicSplinePassesThroughItsControlPoints()
        {
            Vector2d[] ctrl = { V(0, 0), V(10, 10), V(20, 0), V(30, 10), V(40, 0) };
            CubicSpline2 s = new CubicSpline2(ctrl);
            // 4001 samples, so index 4000 is the last one and must land on the last control point.
            // Interior control points are only checked to within 0.05, because a sample need not
            // fall exactly on them.
            s.SamplePoints(4001);
            Assert.Equal(4001, s.sampledPoints_.Count);
            Assert.Equal(0, (s.sampledPoints_[0] - ctrl[0]).Length(), 9);
            Assert.Equal(0, (s.sampledPoints_[4000] - ctrl[4]).Length(), 9);
            foreach (Vector2d c in ctrl)
                Assert.True(s.sampledPoints_.Min(p => (p - c).Length()) < 0.05);
            // Normals are unit and perpendicular to the tangents.
            Assert.Equal(1, s.sampledPointsNormals_[1234].Length(), 9);
            Assert.Equal(0, s.sampledPointsNormals_[1234].Dot(s.sampledPointsTangents_[1234]), 9);
        }

        [Fact]
        public void CannyMarksOnlyTheColumnOfAVerticalStep()
        {
            // The image is 20 wide and 16 high and starts black. Columns 10 to 19 are then set
            // white, so the only step is between columns 9 and 10. The indexer below takes row
            // first.
            Image<Bgr, byte> img = new Image<Bgr, byte>(20, 16, new Bgr(0, 0, 0));
            for (int r = 0; r < 16; r++)
                for (int c = 10; c < 20; c++)
                    img[r, c] = new Bgr(255, 255, 255);
            Canny canny = new Canny(img);
            // One pixel per row beside the step (column 9 or 10), nothing in the flat parts.
            for (int y = 1; y < 15; y++)
            {
                // EdgeMap takes column first, the other way round from img[r, c]. Only rows 1 to
                // 14 are checked here. The border rows 0 and 15 are checked on their own below.
                int[] row = Enumerable.Range(0, 20).Where(x => canny.EdgeMap[x, y] != 0).ToArray();
                Assert.Single(row);
                Assert.InRange(row[0], 9, 10);
                Assert.Equal(1, canny.EdgeMap[row[0], y]);
                // A vertical edge gives a tangent of 90 degrees. The sign is dropped, so either
                // direction passes.
                Assert.Equal(90, Math.Abs(canny.Tangent[row[0], y]), 3);
            }
            // The border stays clear: the curve extractor reads neighbours without bounds checks.
            Assert.Equal(0, Enumerable.Range(0, 20).Sum(x => canny.EdgeMap[x, 0] + canny.EdgeMap[x, 15]));
        }

        [Fact]
        public void EarCuttingSplitsAConcavePolygonIntoNMinus2Triangles()
        {
            // An L shape of area 3, and its convex bounding square.
            Vector2d[] l = { V(0, 0), V(2, 0), V(2, 1), V(1, 1), V(1, 2), V(0, 2) };
            // The vertices run counter-clockwise with one reflex corner at (1,1), which makes the
            // polygon concave.
            Assert.Equal(PolygonType.Concave, new CPolygon(l).GetPolygonType());
            Assert.Equal(PolygonType.Convex, new CPolygon(new[] { V(0, 0), V(2, 0), V(2, 2), V(0, 2) }).GetPolygonType());

            CPolygonShape shape = new CPolygonShape(l);
            Assert.True(shape.CutEar());
            // 6 vertices give 6 - 2 = 4 triangles.
            Assert.Equal(4, shape.NumberOfPolygons);
            double area = 0;
            for (int i = 0; i < shape.NumberOfPolygons; i++)
            {
                Vector2d[] t = shape.Polygons(i);
                // Half the cross product gives a signed area. A positive value means each triangle
                // keeps the polygon's counter-clockwise order.
                double a = ((t[1].x - t[0].x) * (t[2].y - t[0].y) - (t[1].y - t[0].y) * (t[2].x - t[0].x)) / 2;
                Assert.True(a > 0);
                area += a;
            }
            // The triangle areas must add up to the 2x2 square minus the 1x1 notch, which is 3.
            Assert.Equal(3, area, 9);
        }

        [Fact]
        public void DouglasPeuckerKeepsTheCornersOfAPolyline()
        {
            List<Vector2d> pts = new List<Vector2d>();
            // The points run along the x axis with a y jitter of 0.1, then up x = 10 with a
            // matching x jitter. The jitter is far below the 0.5 tolerance, so only the ends and
            // the corner (10,0) should survive.
            for (int i = 0; i < 10; i++)
                pts.Add(V(i, i % 2 * 0.1));
            for (int i = 0; i <= 10; i++)
                pts.Add(V(10 + i % 2 * 0.1, i));
            List<Vector2d> r = Douglas.DouglasPeuckerReduction(pts, 0.5);
            Assert.Equal(new[] { V(0, 0), V(10, 0), V(10, 10) }, r.ToArray());
        }

        // A unit cube's opposite faces, a unit square's area, a plane moved to a new centre, and
        // copies of a contact, a segment and a stroke that have no sketch, 3D ends or split data.
        [Fact]
        public void ShapesMeasureMoveAndCopyThemselves()
        {
            Cuboid cube = Cuboid.UnitCube();
            Assert.Equal(0, (cube.GetScale() - new Vector3d(1, 1, 1)).Length(), 9);
            // The first planar element and the first texture face must be the same object, not
            // equal copies.
            Assert.Same(cube.planarElements[0], cube.textureFaces[0]);
            Plane p = new Plane(new Vector3d(5, 0, 0), new Vector3d(0, 0, 1), new Vector3d(1, 0, 0));
            Assert.Equal(1, p.GetArea(), 9);
            // Update is given a new centre, and the centre must follow it.
            p.Update(new Vector3d(1, 2, 3), new Vector3d(0, 0, 1), new Vector3d(1, 0, 0));
            Assert.Equal(0, (p.center - new Vector3d(1, 2, 3)).Length(), 9);
            Assert.Null(((SketchContact)new SketchContact((MeshSketchObject)null, null, V(1, 1)).Clone()).sketch1);
            Assert.Null(((LineSegment2)new LineSegment2(new Point2(V(0, 0)), new Point2(V(1, 1))).Clone()).u3);
            MeshStroke k = new MeshStroke(new List<Vector2d> { V(0, 0), V(10, 0), V(20, 0) }, 2f);
            Assert.Equal(3, ((MeshStroke)k.Clone()).strokePoints.Count);
        }

        // Support edges: a walk over a cycle ends, and a removed node is gone from its neighbours.
        [Fact]
        public void TheSupportWalkEndsAndForgetsRemovedNodes()
        {
            RelationGraph g = new RelationGraph();
            RelationGraphNode[] n = Enumerable.Range(0, 3).Select(i => new RelationGraphNode(Cuboid.UnitCube(), i)).ToArray();
            foreach (RelationGraphNode x in n)
                g.AddNode(x);
            for (int i = 0; i < 3; i++)
                g.AddEdge(new RelationGraphEdge(n[(i + 1) % 3], n[i], EnumGeometricRelation.Support));
            Assert.Equal(new[] { n[1], n[2], n[0] }, n[0].GetSupportedNodes());
            g.RemoveNode(n[2]);
            // Once n[2] is removed, the walk stops after n[1].
            Assert.Equal(new[] { n[1] }, n[0].GetSupportedNodes());
        }

        // The fit finds the line through the points, not the all-zero line.
        [Fact]
        public void TheLineFitKeepsALineNormal()
        {
            // The 20 points lie on a line of slope 2/5, with 0.5 added to y at every odd i.
            List<Vector2d> pts = Enumerable.Range(0, 20).Select(i => V(100 + 5 * i, 50 + 2 * i + i % 2 * 0.5)).ToList();
            LineOptimizer opt = new LineOptimizer();
            // The fit starts from the coefficients 0.4, -1 and 10. The first two must not shrink
            // towards zero.
            opt.Init(pts, new double[] { 0.4, -1, 10 });
            double[] x = opt.Optimize();
            Assert.True(Math.Sqrt(x[0] * x[0] + x[1] * x[1]) > 0.1, string.Join(", ", x));
            Assert.True(opt.GetFittingError(x) < 0.3);
        }

        [Fact]
        public void UtilsPointAndSegmentTests()
        {
            // A U-shaped polygon: the notch is outside.
            List<Point2> u = new[] { V(0, 0), V(3, 0), V(3, 3), V(2, 3), V(2, 1), V(1, 1), V(1, 3), V(0, 3) }
                .Select(p => new Point2(p)).ToList();
            Assert.True(Utils.PointInPoly(V(0.5, 2), u));
            // (1.5, 2) lies in the notch between x = 1 and x = 2, above y = 1, so it is outside
            // the polygon.
            Assert.False(Utils.PointInPoly(V(1.5, 2), u));
            Assert.False(Utils.PointInPoly(V(4, 1), u));

            Assert.Equal(2, Utils.PointTolineSegmentDistance2(V(5, 2), V(0, 0), V(10, 0)), 9);
            // (13,4) lies beyond the end (10,0), so the distance is to that end: the square root
            // of 9 + 16, which is 5.
            Assert.Equal(5, Utils.PointTolineSegmentDistance2(V(13, 4), V(0, 0), V(10, 0)), 9);
            // The foot point is on the line through the segment but not clamped to it, so it can
            // fall past the end at (13,0).
            Assert.Equal(V(13, 0), Utils.FindPointTolineFootPrint(V(13, 4), V(0, 0), V(10, 0)));

            Assert.True(Utils.IsSegmentsIntersecting(V(0, 0), V(2, 2), V(0, 2), V(2, 0)));
            // These segments lie on the same line but do not overlap, so they do not count as
            // intersecting.
            Assert.False(Utils.IsSegmentsIntersecting(V(0, 0), V(1, 1), V(2, 2), V(3, 3)));
            Assert.Equal(V(1, 1), Utils.GetIntersectPoint(V(0, 0), V(2, 2), V(0, 2), V(2, 0)));

            Assert.True(Utils.IsLineSegmentIntersectWithCircle(V(-5, 1), V(5, 1), V(0, 0), 2));
            Assert.False(Utils.IsLineSegmentIntersectWithCircle(V(-5, 3), V(5, 3), V(0, 0), 2));
            // The segment starts at the centre and leaves the circle of radius 2 at (2,0).
            Vector2d exit = Utils.FindLinesegmentCircleIntersection(V(0, 0), V(5, 0), V(0, 0), 2);
            Assert.Equal(2, exit.x, 9);
            Assert.Equal(0, exit.y, 9);
        }
    }
}

/*
 * Checks the vanishing-point camera against a synthetic pinhole camera whose pose and focal length
 * are known. Image projects world points to pixels, and Calibrate places the images of known box
 * edges and corners on a fresh VPCamera. It calls UpdateVp before CubeCalibrate and hands back
 * both the camera and the box it builds. The tests compare the recovered box, eye and projections
 * with the true values and check that impossible vanishing points leave no calibration. Two
 * further tests drive the whole form through TestScene to check the default calibration and
 * repeated recalibration.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MyGeometry;
using Xunit;

namespace EvteTia.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one named collection one after another, so these tests never
    /// overlap CommandTests, which is in the same collection.
    /// </summary>
    [Collection("GL")]
    public class CameraTests
    {
        // A known camera: focal length 700, principal point at the centre of an 800 x 600 canvas,
        // eye at (4, 3, 2.5) looking at (0.5, 0.75, 0.5). The canvas sits at the top of a view
        // 700 high. The box is [0,1] x [0,1.5] x [0,1.2], so its o-x edge has length 1.
        const int W = 800, H = 600, ViewH = 700;
        static readonly Vector3d Eye = new Vector3d(4, 3, 2.5);
        /// <summary>
        /// Corners 0 to 3 go round the floor face z = 0 and corners 4 to 7 repeat them at z = 1.2,
        /// so corner i + 4 stands above corner i.
        /// </summary>
        static readonly Vector3d[] Corners =
        {
            new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(1, 1.5, 0), new Vector3d(0, 1.5, 0),
            new Vector3d(0, 0, 1.2), new Vector3d(1, 0, 1.2), new Vector3d(1, 1.5, 1.2), new Vector3d(0, 1.5, 1.2)
        };

        /// <summary>
        /// Builds the camera frame from the view direction f: right is f crossed with world up, and
        /// down is f crossed with right, so image y grows downward. A point's pixel is the canvas
        /// centre plus 700 times its sideways and downward offsets divided by its depth along f.
        /// The look-at point lies on f, so both offsets are 0 and it lands on the centre (400,
        /// 300).
        /// </summary>
        static Vector2d Image(Vector3d p)
        {
            Vector3d f = (new Vector3d(0.5, 0.75, 0.5) - Eye).Normalize();
            Vector3d right = f.Cross(new Vector3d(0, 0, 1)).Normalize(), down = f.Cross(right);
            Vector3d d = p - Eye;
            return new Vector2d(W / 2 + 700 * d.Dot(right) / d.Dot(f), H / 2 + 700 * d.Dot(down) / d.Dot(f));
        }

        /// <summary>
        /// Lines the segment up with the image of the box edge from corner a to corner b.
        /// </summary>
        static void Set(LineSegment2 s, int a, int b)
        {
            s.u.pos = Image(Corners[a]);
            s.v.pos = Image(Corners[b]);
        }

        // The calibrators lie on box edges along x and along y; o, x, y, z on the corners.
        static VPCamera Calibrate(out Cuboid box)
        {
            var cam = new VPCamera();
            cam.Init(new Vector2d(-200, H / 2 - 200), new Vector2d(W + 200, H / 2 - 200), W, H);
            // Calibrators 0 and 1 are images of two edges along x, the floor edge 0–1 and the top
            // edge 7–6; 2 and 3 are images of two edges along y, 0–3 and 5–6. Each pair lies on
            // different faces, so its two image lines are distinct and meet at that direction's
            // vanishing point.
            Set(cam.xycalibrators[0], 0, 1);
            Set(cam.xycalibrators[1], 7, 6);
            Set(cam.xycalibrators[2], 0, 3);
            Set(cam.xycalibrators[3], 5, 6);
            // The second test moves a calibrator, calls UpdateVp again and then sees CubeCalibrate
            // fail, so this call is what carries calibrator positions into the calibration and
            // must come before CubeCalibrate.
            cam.UpdateVp();
            cam.o.pos = Image(Corners[0]);
            cam.x.pos = Image(Corners[1]);
            cam.y.pos = Image(Corners[3]);
            cam.z.pos = Image(Corners[4]);
            // The viewport passed is {0, 100, 800, 600}, where 700 − 600 = 100 is the second
            // entry, with the view height 700 given beside it.
            cam.CubeCalibrate(new[] { 0, ViewH - H, W, H }, ViewH, out box);
            return cam;
        }

        [Fact]
        public void CubeCalibrateRecoversTheBoxSeenThroughTheVanishingPoints()
        {
            Cuboid box;
            VPCamera cam = Calibrate(out box);
            Assert.True(cam.calibrated);
            for (int i = 0; i < 8; i++)
            {
                // Corners must match to 1e-6 in world units, so the calibration has to recover the
                // true size and placement of the box, with corner 0 at the origin; reprojection
                // through Compute2D is held only to one pixel.
                Assert.True((box.points[i].pos - Corners[i]).Length() < 1e-6, "corner " + i + " at " + box.points[i].pos);
                Assert.True((cam.Compute2D(box.points[i].pos) - Image(Corners[i])).Length() < 1, "corner " + i);
            }
            Assert.True((cam.GetEyePosition() - Eye).Length() < 1e-6);
        }

        [Fact]
        public void CubeCalibrateLeavesNoBoxWhenTheVanishingPointsAllowNoCamera()
        {
            var cam = new VPCamera();
            // Both vanishing points on the same side of the centre: no focal length makes them orthogonal.
            cam.Init(new Vector2d(W + 300, 100), new Vector2d(W + 900, 500), W, H);
            Cuboid box;
            // Orthogonal directions need (v1 − c)·(v2 − c) = −f² with c the principal point (400,
            // 300); here (700, −200)·(1300, 200) = 910000 − 40000 = 870000, which is positive, so
            // no real focal length fits.
            cam.CubeCalibrate(new[] { 0, ViewH - H, W, H }, ViewH, out box);
            Assert.Null(box);
            Assert.False(cam.calibrated);

            // Parallel calibrators give no vanishing point.
            VPCamera good = Calibrate(out box);
            // The second x calibrator becomes the first one shifted 50 pixels straight down, so
            // both image lines have the same slope and never meet.
            good.xycalibrators[1].u.pos = good.xycalibrators[0].u.pos + new Vector2d(0, 50);
            good.xycalibrators[1].v.pos = good.xycalibrators[0].v.pos + new Vector2d(0, 50);
            good.UpdateVp();
            good.CubeCalibrate(new[] { 0, ViewH - H, W, H }, ViewH, out box);
            // box still held the box from the good calibration, so this Null check shows that a
            // failing CubeCalibrate overwrites its out value with null.
            Assert.Null(box);
            Assert.False(good.calibrated);
        }

        [Fact]
        public void ProjectPointToPlaneAndUnProjectInvertProject()
        {
            Cuboid box;
            VPCamera cam = Calibrate(out box);
            // The pixel lies below the canvas centre, and the camera looks downward (the eye is 2
            // units above the look-at point), so its ray meets the floor z = 0 ahead of the eye.
            var pixel = new Vector2d(330, 470);
            Vector3d onGround;
            double r;
            // The floor is given by a point on it and its unit normal; the checks below tie the
            // hit to the plane, to the eye through r, and back to the same pixel.
            cam.ProjectPointToPlane(pixel, new Vector3d(0.5, 0.5, 0), new Vector3d(0, 0, 1), out onGround, out r);
            Assert.Equal(0, onGround.z, 9);
            Assert.Equal((onGround - Eye).Length(), r, 9);
            Assert.True((cam.Compute2D(onGround) - pixel).Length() < 1e-6);

            var p = new Vector3d(0.3, 0.7, 0.9);
            // Project's third result must fall in the 0 to 1 depth range, and UnProject must
            // return 1 and write p back into the array.
            Vector3d w = cam.Project(p.x, p.y, p.z);
            Assert.InRange(w.z, 0, 1);
            var back = new double[3];
            Assert.Equal(1, cam.UnProject(w.x, w.y, w.z, back));
            Assert.True((new Vector3d(back, 0) - p).Length() < 1e-6);
        }

        // Opening a photo calibrates from the default room points: a vertical stroke leans to the vertical.
        [Fact]
        public void TheDefaultCalibrationHasAVerticalDirection()
        {
            using (var s = new TestScene())
            {
                // The stroke goes straight up the image at x = 100, from y 200 to 120, and index 2
                // of its probabilities must beat indexes 0 and 1.
                s.view.Drag(100, 200, 100, 120);
                double[] p = s.record.meshSketchObjects[0].strokes[0].vanishingDirProb;
                Assert.True(p[2] > p[0] && p[2] > p[1], string.Join(" ", p));
            }
        }

        // Two recalibrations, each after a calibrator drag, leave one room of the last calibration.
        [Fact]
        public void RecalibrationReplacesTheRoom()
        {
            using (var s = new TestScene())
            {
                ImageRecord r = s.record;
                for (int i = 0; i < 2; i++)
                {
                    // Read again each round through r.Camera, so the second drag starts from the
                    // position the first round left.
                    Vector2d u = r.Camera.xycalibrators[0].u.pos;
                    s.view.Key(Keys.C);
                    s.view.Drag(u.x, u.y, u.x, u.y + 10);
                    s.view.Key(Keys.C);
                }
                Assert.Equal(new[] { "wall_1", "wall_2", "ground" }, r.geometryObjects.Select(g => g.categoryName_));
                // Each of their points must be one of the points of the current RoomBox, which
                // ties them to the last calibration and not an earlier one.
                Assert.All(r.geometryObjects.SelectMany(g => g.points), p => Assert.Contains(p, r.RoomBox.points));
                // The relation graph must hold one node per object in the same order, with no node
                // left from an earlier room.
                Assert.Equal(r.geometryObjects, r.relationGraph.nodes_.Select(n => n.geo_));
                // The record's ground plane must share its centre with the first face of the third
                // object, the ground.
                Assert.Equal(r.geometryObjects[2].planarElements[0].center, r.groundPlane.center);
            }
        }
    }
}

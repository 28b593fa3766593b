/*
 * Checks the MyGeometry types against hand-worked values: matrix products and inverses, axis and
 * u-to-v rotations, cross products, normalisation, the trackball's drag-to-rotation mapping and
 * OBJ loading into a mesh. Apply pushes a point through a 4x4 matrix by way of a Vector4d and
 * reads back XYZ. Near compares vectors by the length of their difference.
 */
using System;
using System.IO;
using MyGeometry;
using Xunit;

namespace EvteTia.Tests
{
    public class MyGeometryTests
    {
        static void Near(Vector3d expected, Vector3d actual)
        {
            // One tolerance on the difference's length covers all three components, and the
            // message prints both vectors when the check fails.
            Assert.True((expected - actual).Length() < 1e-9, "expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// Translations take effect through this path, as the (3, 2, 2) check in the first test
        /// shows.
        /// </summary>
        static Vector3d Apply(Matrix4d m, Vector3d p) => (m * new Vector4d(p)).XYZ();

        [Fact]
        public void Matrix4dComposesRightToLeftInvertsAndListsRows()
        {
            Matrix4d t = Matrix4d.TranslationMatrix(new Vector3d(1, 0, 0));
            // t * S applies the scale first: (1, 1, 1) scales to (2, 2, 2), then moves by +1 in x
            // to (3, 2, 2).
            Matrix4d m = t * Matrix4d.ScalingMatrix(2, 2, 2);
            Near(new Vector3d(3, 2, 2), Apply(m, new Vector3d(1, 1, 1)));
            // Index 3 holds the x shift of 1 only if ToArray lists the matrix row by row.
            Assert.Equal(1, t.ToArray()[3]);

            m = m * Matrix4d.RotationMatrix(new Vector3d(1, 2, 3), 0.7);
            var p = new Vector3d(0.3, -1, 2);
            // The round trip through the inverse must give p back after a rotation about an
            // unnormalised axis has been added to m.
            Near(p, Apply(m.Inverse(), Apply(m, p)));
            // The alglib inverse is checked the other way round, by m times it acting as the
            // identity.
            Near(p, Apply(m * m.Inverse_alglib(), p));

            // Matrix3d takes vectors as columns; the 4x4 built from it keeps [3, 3] = 1.
            var frame = new Matrix4d(new Matrix3d(new Vector3d(0, 1, 0), new Vector3d(0, 0, 1), new Vector3d(1, 0, 0)));
            // The first column (0, 1, 0) is where x goes, so (1, 0, 0) maps to (0, 1, 0).
            Near(new Vector3d(0, 1, 0), Apply(frame, new Vector3d(1, 0, 0)));
            Assert.Equal(1, frame[3, 3]);
        }

        [Fact]
        public void RotationMatrixTurnsCounterClockwiseAboutTheAxis()
        {
            // The axis has length 5, so it must be normalised. A quarter turn takes x to y, a
            // right-handed turn about +z.
            Matrix4d r = Matrix4d.RotationMatrix(new Vector3d(0, 0, 5), Math.PI / 2);
            Near(new Vector3d(0, 1, 0), Apply(r, new Vector3d(1, 0, 0)));
            Near(new Vector3d(0, 0, 1), Apply(r, new Vector3d(0, 0, 1)));
        }

        [Fact]
        public void RotationMatrixU2VTurnsUOntoV()
        {
            // Inputs of length 2 and 3 show that only the directions of u and v count.
            Near(new Vector3d(0, 1, 0), Apply(Matrix4d.RotationMatrixU2V(new Vector3d(2, 0, 0), new Vector3d(0, 3, 0)), new Vector3d(1, 0, 0)));
            // Parallel u and v give a rotation that leaves u where it is.
            Near(new Vector3d(0.6, 0, 0.8), Apply(Matrix4d.RotationMatrixU2V(new Vector3d(0.6, 0, 0.8), new Vector3d(1.2, 0, 1.6)), new Vector3d(0.6, 0, 0.8)));

            // Opposite directions have no single turn axis, so the test only asks that +z goes to
            // -z and that x keeps unit length.
            Matrix4d flip = Matrix4d.RotationMatrixU2V(new Vector3d(0, 0, 1), new Vector3d(0, 0, -2));
            Near(new Vector3d(0, 0, -1), Apply(flip, new Vector3d(0, 0, 1)));
            Assert.Equal(1, Apply(flip, new Vector3d(1, 0, 0)).Length(), 9);
        }

        [Fact]
        public void CrossIsRightHandedAndNormalizeScalesToUnitLength()
        {
            // (2·6 − 3·5, 3·4 − 1·6, 1·5 − 2·4) = (−3, 6, −3).
            Near(new Vector3d(-3, 6, -3), new Vector3d(1, 2, 3).Cross(new Vector3d(4, 5, 6)));
            Near(new Vector3d(0.6, 0.8, 0), new Vector3d(3, 4, 0).Normalize());
            // |(−5, 12)| = 13, so the result (−5/13, 12/13) has length 1 to 12 places.
            Assert.Equal(1, new Vector2d(-5, 12).Normalize().Length(), 12);
            // Callers detect a degenerate axis by a NaN component.
            Assert.True(double.IsNaN(new Vector3d().Normalize().x));
        }

        [Fact]
        public void TrackballDragRightTurnsAboutTheUpAxisUntilEnd()
        {
            var ball = new Trackball(100, 100);
            ball.SetBounds(200, 100);
            // The click is at the middle of the 200 by 100 bounds, so a drag of 30 pixels to the
            // right is a purely horizontal motion.
            ball.Click(new Vector2d(100, 50), Trackball.MotionType.Rotation);
            ball.Drag(new Vector2d(130, 50));
            Matrix4d m = ball.GetMatrix();
            // The up axis stays fixed and the front swings towards +x with no y part, so the turn
            // is about y alone.
            Near(new Vector3d(0, 1, 0), Apply(m, new Vector3d(0, 1, 0)));
            Vector3d front = Apply(m, new Vector3d(0, 0, 1));
            Assert.True(front.x > 0.5 && Math.Abs(front.y) < 1e-9, front.ToString());

            // Window y points down, so dragging up turns the front upwards.
            ball.Click(new Vector2d(100, 50), Trackball.MotionType.Rotation);
            ball.Drag(new Vector2d(100, 20));
            Assert.True(Apply(ball.GetMatrix(), new Vector3d(0, 0, 1)).y > 0.5);

            // After End, GetMatrix leaves the front where it was.
            ball.End();
            Near(new Vector3d(0, 0, 1), Apply(ball.GetMatrix(), new Vector3d(0, 0, 1)));
        }

        [Fact]
        public void MeshReadsObjVerticesAndFannedFaces()
        {
            string file = Path.GetTempFileName();
            try
            {
                // The face uses the v/vt/vn, v//vn and bare v forms, and its four corners make a
                // quad.
                File.WriteAllText(file, "# square\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0.0\nvn 0 0 1\nf 1/1/1 2/2/1 3//1 4\n");
                var mesh = new Mesh(file);
                Assert.Equal(4, mesh.VertexCount);
                // OBJ indices start at 1. The quad 1 2 3 4 is fanned from its first corner into
                // triangles 0 1 2 and 0 2 3.
                Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.FaceIndex);
                mesh.ComputeFaceNormal();
                // Three numbers per triangle, both +z for the flat square.
                Assert.Equal(new double[] { 0, 0, 1, 0, 0, 1 }, mesh.FaceNormal);
                mesh.Transform(Matrix4d.TranslationMatrix(new Vector3d(0, 0, 2)));
                // Index 11 is z of the fourth vertex (0, 1, 0.0), raised by the translation to 2.
                Assert.Equal(2, mesh.VertexPos[11]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

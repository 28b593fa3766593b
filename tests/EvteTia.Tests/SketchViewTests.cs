/*
 * Drives the main window's tools through a TestScene. Each test opens a freshly drawn room photo,
 * sends mouse and key events to the view, and then checks the record's sketches, planes, contacts,
 * hinges, polygons and camera. The helpers build shared starting states and are called in a fixed
 * order. TwoSketches draws two strokes. Lift enters Viewing so that each sketch gets a host plane.
 * SelectFirst clicks the first sketch. Tools that need a canvas are used only after Lift. Private
 * record state is read by name through Field.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvteTia;
using MyGeometry;
using Xunit;
using Mode = EvteTia.SketchView.EnumOperationMode;

// The main window's tools, each driven through the view's own mouse and key handlers.
[Collection("GL")]
public class SketchViewTests
{
    /// <summary>
    /// Reads the 3D position of the first point of the first stroke. The tests compare it before
    /// and after a tool to see whether the sketch moved in space.
    /// </summary>
    static Vector3d P3(ImageRecord r, int sketch = 0)
    {
        return r.meshSketchObjects[sketch].strokes[0].strokePoints[0].pos3;
    }

    // Two separate sketches meeting at (100, 200): a vertical stroke and a floor stroke towards the right vanishing point.
    static void TwoSketches(TestScene s)
    {
        // With auto grouping on, a second stroke can join the first sketch (see
        // AStrokeBecomesASketchObject…). Turning it off gives two sketch objects.
        s.record.EnableAutoGrouping = false;
        s.view.Drag(100, 120, 100, 200);
        // Starting where the first stroke ended gives the one contact that later tests read from
        // sketchContacts.
        s.view.Drag(100, 200, 160, 160);
    }

    // Clicks the first of TwoSketches in selection mode.
    static void SelectFirst(TestScene s)
    {
        s.view.SetMode(Mode.SelectSketchObject);
        // A move comes before the click, as with a real mouse, at (100, 150) on the vertical
        // stroke.
        s.view.Move(100, 150);
        s.view.Click(100, 150);
    }

    // Three ground clicks from (140, 210) and a lift, in CreateRefGeometry mode.
    static void BuildCuboid(TestScene s)
    {
        s.view.SetMode(Mode.CreateRefGeometry);
        s.view.Click(140, 210);
        s.view.Move(180, 215);
        s.view.Click(180, 215);
        s.view.Move(180, 230);
        s.view.Click(180, 230);
        // The last point is 30 pixels above the third click and gives the lift.
        s.view.Move(180, 200);
        s.view.Click(180, 200);
    }

    // Plane optimisation on entering the view tool gives each sketch a host plane and canvas.
    static void Lift(TestScene s)
    {
        s.view.SetMode(Mode.Viewing);
        Assert.All(s.record.meshSketchObjects, o => Assert.NotNull(o.hostPlane));
    }

    [Fact]
    public void OpeningAPhotoShowsItAndMakesItsRecord()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            // The canvas takes the photo's 320 by 240 size.
            Assert.Equal(new Size(320, 240), r.Canvas.Size);
            Assert.Empty(r.SketchPoints);
            // The form's candidate views and the record's are one list, each bound to the record's
            // camera.
            Assert.Same(s.form.candViews, r.candviews);
            Assert.All(r.candviews, c => Assert.Same(r.Camera, c.camera));
            // The automatic sketch name is the photo's name plus _0.skt, in the same folder.
            Assert.Equal(Path.Combine(s.dir, "room_0.skt"), r.sketch3DnameAuto);
            // Pixel samples: beige wall at the top left, brown floor near the bottom, and white at
            // x = 330, past the photo's 320-pixel width.
            Assert.Equal(Color.Beige.ToArgb(), s.Pixel(10, 10).ToArgb());
            Assert.Equal(Color.SaddleBrown.ToArgb(), s.Pixel(10, 230).ToArgb());
            Assert.Equal(Color.White.ToArgb(), s.Pixel(330, 10).ToArgb());
            // After X the room box is hidden.
            s.view.Key(Keys.X);
            Assert.False(r.ShowRoomBox);
        }
    }

    [Fact]
    public void CalibratingMovesTheCalibratorsAndRebuildsTheRoom()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            Cuboid room = r.RoomBox;
            // A copy is kept so that the later comparison sees the old values even if the camera
            // writes into the same array.
            double[] modelView = (double[])r.Camera.glmodelViewMatrix.Clone();
            s.view.SetMode(Mode.Calibrating);
            Assert.True(r.ShowCalibratingStruct);
            Vector2d end = r.Camera.xycalibrators[0].u.pos, vx = r.Camera.vx;
            // Dragging a calibrator's end moves it by the same 20 pixels and shifts the vanishing
            // point vx.
            s.view.Drag(end.x, end.y, end.x - 20, end.y + 10);
            Assert.Equal(end.x - 20, r.Camera.xycalibrators[0].u.pos.x, 6);
            Assert.NotEqual(vx.y, r.Camera.vx.y);
            Vector2d corner = r.Camera.adjustablePoints[0].pos;
            // The right button moves an adjustable corner point instead.
            s.view.Drag(MouseButtons.Right, corner.x, corner.y, corner.x, corner.y + 8);
            Assert.NotEqual(corner.y, r.Camera.adjustablePoints[0].pos.y);
            // Leaving calibration sets calibrated, builds a new room box object, sets the ground
            // plane and changes the modelview matrix.
            s.view.SetMode(Mode.Sketching);
            Assert.False(r.ShowCalibratingStruct);
            Assert.True(r.Camera.calibrated);
            Assert.NotSame(room, r.RoomBox);
            Assert.NotNull(r.groundPlane);
            Assert.NotEqual(modelView, r.Camera.glmodelViewMatrix);
            // C switches between Calibrating and Sketching.
            s.view.Key(Keys.C);
            Assert.Equal(Mode.Calibrating, s.view.CurrentMode);
            s.view.Key(Keys.C);
            Assert.Equal(Mode.Sketching, s.view.CurrentMode);
            s.view.SetMode(Mode.Calibrating);
            // A press on the middle of calibrator 0 drags it, also when another calibrator's end
            // is nearer than its own ends, but out of reach.
            LineSegment2 c0 = r.Camera.xycalibrators[0], c3 = r.Camera.xycalibrators[3];
            Vector2d mid = c0.Center(), side = new Vector2d(-c0.Dir().y, c0.Dir().x) * 15;
            // The first drag puts calibrator 3's end 15 pixels from calibrator 0's middle, along
            // its normal.
            s.view.Drag(c3.u.pos.x, c3.u.pos.y, mid.x + side.x, mid.y + side.y);
            s.view.Drag(mid.x, mid.y, mid.x, mid.y + 20);
            // c0 is the camera's own segment object, so its centre shows the 20-pixel move.
            Assert.Equal(mid.y + 20, c0.Center().y, 6);
        }
    }

    [Fact]
    public void AStrokeBecomesASketchObjectAndTwoAreSavedBesideThePhoto()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            s.view.Drag(100, 120, 100, 200);
            Assert.Single(r.meshSketchObjects);
            Assert.Single(r.meshSketchObjects[0].strokes);
            // With auto grouping still on, this short stroke adds no new sketch object.
            s.view.Drag(200, 150, 205, 152);
            Assert.Single(r.meshSketchObjects);
            r.EnableAutoGrouping = false;
            s.view.Drag(250, 100, 250, 180);
            Assert.Equal(2, r.meshSketchObjects.Count);
            // The 2D sketch file exists with no explicit save, named after the photo with .skt2D.
            Assert.True(File.Exists(Path.Combine(s.dir, "room_0.skt2D")));
        }
    }

    [Fact]
    public void ViewingRotatesTheScene()
    {
        using (TestScene s = new TestScene())
        {
            TwoSketches(s);
            Lift(s);
            // Corner 1 of the view room box serves as a marker for the view transform.
            Vector3d corner = s.record.viewRoomBox.points[1].pos;
            s.view.Drag(300, 300, 340, 310);
            Assert.NotEqual(corner, s.record.viewRoomBox.points[1].pos);
            // Each drag step takes a new projector, and the modelview stack stays one deep.
            s.view.MakeCurrent();
            int depth;
            Tao.OpenGl.Gl.glGetIntegerv(0x0BA3, out depth); // GL_MODELVIEW_STACK_DEPTH
            Assert.Equal(1, depth);
            // Groups take palette colours, which wrap round when there are more sketches.
            s.record.meshSketchObjects.AddRange(Enumerable.Repeat(s.record.meshSketchObjects[0], 60));
            s.view.Key(Keys.G);
            // Draw has to get through 62 entries, more than the palette holds.
            s.record.Draw();
        }
    }

    [Fact]
    public void ARectangleInCandidateModeSelectsAndSamplesPlanes()
    {
        using (TestScene s = new TestScene())
        {
            TwoSketches(s);
            s.view.SetMode(Mode.ViewCandidatePlanes);
            // The rectangle covers part of the vertical stroke and none of the floor stroke, yet
            // it selects the first sketch.
            s.view.Drag(80, 110, 120, 170);
            MeshSketchObject o = Assert.Single(s.record.selectedSketchObjects);
            Assert.Same(s.record.meshSketchObjects[0], o);
            // Selecting in this mode also fills the sketch's candidate planes.
            Assert.NotEmpty(o.candidatePlanes);
        }
    }

    [Fact]
    public void ErasingTrimsWithTheLeftButtonAndDeletesWithTheRight()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            TwoSketches(s);
            s.view.SetMode(Mode.Erasing);
            // Point total over every stroke of the first sketch before erasing.
            int points = r.meshSketchObjects[0].strokes.Sum(k => k.strokePoints.Count);
            // A left drag across the vertical stroke at y = 160 removes points from it.
            s.view.Drag(90, 160, 110, 160);
            Assert.True(r.meshSketchObjects[0].strokes.Sum(k => k.strokePoints.Count) < points);
            // A right drag across the floor stroke, which runs from (100, 200) to (160, 160),
            // deletes the second sketch.
            s.view.Drag(MouseButtons.Right, 130, 170, 130, 195);
            Assert.Single(r.meshSketchObjects);
        }
    }

    // A bent stroke, its eraser circle covering the first two of its three sections.
    [Fact]
    public void ErasingPastTwoBendsLeavesTheLastSection()
    {
        using (TestScene s = new TestScene())
        {
            // The path turns at (60, 110), (110, 110) and (110, 160). The test expects the stroke
            // to be split into three regression lines.
            s.view.Drag(60, 60, 60, 110, 110, 110, 110, 160, 160, 160);
            MeshStroke k = s.record.meshSketchObjects[0].strokes[0];
            Assert.Equal(3, k.splitStrokeRegressionLines.Count);
            s.view.SetMode(Mode.Erasing);
            for (int i = 0; i < 29; i++)
                s.view.Wheel(120);
            // An almost still drag at (85, 110), midway along the first horizontal run.
            s.view.Drag(85, 110, 86, 110);
            Assert.Single(k.splitStrokeRegressionLines);
            // Only the first and last point remain as split indices, so the remaining section
            // spans the whole stroke that is left.
            Assert.Equal(new[] { 0, k.strokePoints.Count - 1 }, k.splitIndex);
        }
    }

    [Fact]
    public void PaintingOnASelectedCanvasAddsPaintPoints()
    {
        using (TestScene s = new TestScene())
        {
            TwoSketches(s);
            SelectFirst(s);
            // Before lifting there is no canvas to paint on or colour.
            s.view.SetMode(Mode.Painting);
            // Painting and colouring before the lift must not throw.
            s.view.Drag(95, 140, 105, 170);
            s.record.SetCanvasColor(Color.Red);
            Lift(s);
            SelectFirst(s);
            s.view.SetMode(Mode.Painting);
            // A move that stays where it was adds no point without a position.
            s.view.Down(95, 140);
            // Moving to the press point itself is the case that must add no NaN point.
            s.view.Move(95, 140, MouseButtons.Left);
            s.view.Move(100, 155, MouseButtons.Left);
            s.view.Up(105, 170);
            Assert.NotEmpty(s.record.meshSketchObjects[0].hostPlane.paintStrokePoints);
            // Every painted point has a finite 2D position.
            Assert.All(s.record.meshSketchObjects[0].hostPlane.paintStrokePoints, p => Assert.False(double.IsNaN(p.pos2.x)));
        }
    }

    [Fact]
    public void ACuboidIsBuiltFromThreeGroundClicksAndALift()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            // The list already holds objects (see index 2 in TheReferencePlane…), so the count is
            // taken first.
            int n = r.geometryObjects.Count;
            BuildCuboid(s);
            Assert.Equal(n + 1, r.geometryObjects.Count);
            // The new cuboid is appended at the end of the list.
            Assert.IsType<Cuboid>(r.geometryObjects[n]);
        }
    }

    [Fact]
    public void ACuboidMadeAfterACollageLiesUnderItsClicks()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            // Ground point under the first click, taken before entering Collage.
            Vector3d g = r.Camera.ProjectPointToPlane(new Vector2d(140, 210), r.groundPlane.center, r.groundPlane.normal);
            s.view.SetMode(Mode.Collage);
            // Collage mode gives the camera a viewport with a nonzero x offset.
            Assert.NotEqual(0, r.Camera.viewport[0]);
            BuildCuboid(s);
            // A corner of the new cuboid must lie within 1e-6 of that ground point despite the
            // shifted viewport.
            Assert.Contains(r.geometryObjects.Last().points, q => (q.pos - g).Length() < 1e-6);
        }
    }

    [Fact]
    public void CollageChosenWithoutAPhotoLeavesTheNextPhotoInItsMode()
    {
        using (TestScene s = new TestScene())
        {
            s.view.CurrImageRecord = null;
            // With no record the Collage choice is not kept, and the next photo opens in
            // Sketching.
            s.view.SetMode(Mode.Collage);
            s.form.OpenPhoto(s.photo);
            Assert.Equal(Mode.Sketching, s.view.CurrentMode);
        }
    }

    [Fact]
    public void TheReferencePlaneFollowsTheMouseUntilPinned()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            s.view.SetMode(Mode.SelectReferencePlane);
            // A move to (600, 400) finds no plane, so none is set.
            s.view.Move(600, 400);
            Assert.Null(r.groundPlane);
            // Projecting the centre of a planar element of geometry object 2 gives a window point
            // known to lie on it.
            Vector2d c = r.Camera.Compute2D(r.geometryObjects[2].planarElements[0].center);
            s.view.Move(c.x, c.y);
            Assert.NotNull(r.groundPlane);
            // A left click pins the plane, so moving away keeps it.
            s.view.Click(c.x, c.y);
            s.view.Move(600, 400);
            Assert.NotNull(r.groundPlane);
            // A right click unpins it, and the next move away clears it again.
            s.view.Click(600, 400, MouseButtons.Right);
            s.view.Move(600, 400);
            Assert.Null(r.groundPlane);
        }
    }

    [Fact]
    public void DraggingAContactMovesIt()
    {
        using (TestScene s = new TestScene())
        {
            TwoSketches(s);
            // TwoSketches leaves exactly one contact between the strokes.
            SketchContact c = Assert.Single(s.Field<List<SketchContact>>("sketchContacts"));
            Vector2d p = c.pos2;
            s.view.SetMode(Mode.EditConnectors);
            s.view.Move(p.x, p.y);
            s.view.Drag(p.x, p.y, p.x + 10, p.y - 5);
            // The contact follows the drag offset exactly.
            Assert.Equal(p.x + 10, c.pos2.x, 6);
            Assert.Equal(p.y - 5, c.pos2.y, 6);
        }
    }

    [Fact]
    public void MovingAndRotatingShiftTheSelectedSketch()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            TwoSketches(s);
            Lift(s);
            SelectFirst(s);
            Vector3d p = P3(r);
            s.view.SetMode(Mode.MoveSketchObjects);
            // A move drag in MoveSketchObjects mode, then a rotate drag lower down in
            // RotateSketchObjects mode, each change the point.
            s.view.Drag(150, 150, 170, 150);
            Assert.NotEqual(p, P3(r));
            p = P3(r);
            s.view.SetMode(Mode.RotateSketchObjects);
            s.view.Drag(150, 220, 190, 225);
            Assert.NotEqual(p, P3(r));
        }
    }

    [Fact]
    public void AHingeSketchTurnsAboutItsHingeAndTheWheelScalesIt()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            TwoSketches(s);
            SelectFirst(s);
            r.SetHingeSketch();
            SketchContact c = s.Field<List<SketchContact>>("sketchContacts")[0];
            s.view.SetMode(Mode.AssignHingeRelation);
            s.view.Move(c.pos2.x, c.pos2.y);
            // The same drag from the contact as in DraggingFromAContactAssignsAHinge makes the
            // hinge.
            s.view.Drag(c.pos2.x, c.pos2.y, c.pos2.x + 60, c.pos2.y + 12);
            Lift(s);
            SelectFirst(s);
            s.view.SetMode(Mode.EditHingeSketch);
            Vector3d p = P3(r);
            // A drag at (100, 130), on the upper part of the vertical stroke.
            s.view.Drag(100, 130, 120, 135);
            Assert.NotEqual(p, P3(r));
            Point3[] host = r.meshSketchObjects[0].hostPlane.points;
            double size = (host[0].pos - host[2].pos).Length();
            s.view.Wheel(120);
            // One wheel notch of 120 scales the host plane by 1.1, measured along its diagonal
            // from point 0 to point 2.
            Assert.Equal(size * 1.1, (host[0].pos - host[2].pos).Length(), 6);
        }
    }

    [Fact]
    public void DraggingFromAContactAssignsAHinge()
    {
        using (TestScene s = new TestScene())
        {
            TwoSketches(s);
            SketchContact c = s.Field<List<SketchContact>>("sketchContacts")[0];
            s.view.SetMode(Mode.AssignHingeRelation);
            s.view.Move(c.pos2.x, c.pos2.y);
            s.view.Drag(c.pos2.x, c.pos2.y, c.pos2.x + 60, c.pos2.y + 12);
            SketchHinge h = Assert.Single(s.Field<List<SketchHinge>>("sketchHingleRelations"));
            Assert.Equal(SketchHingleType.Rotatable, h.hingleType);
            // After a hinge is assigned, the view falls back to SelectSketchObject.
            Assert.Equal(Mode.SelectSketchObject, s.view.CurrentMode);
            s.view.SetMode(Mode.AssignNonAxisAlignedRefLine);
            s.view.Move(c.pos2.x, c.pos2.y);
            // The same gesture in AssignNonAxisAlignedRefLine mode adds a second hinge of type
            // NonAxisAligned.
            s.view.Drag(c.pos2.x, c.pos2.y, c.pos2.x - 40, c.pos2.y);
            Assert.Equal(SketchHingleType.NonAxisAligned, s.Field<List<SketchHinge>>("sketchHingleRelations")[1].hingleType);
            // A hinge dragged from away from any contact joins no sketches.
            s.view.SetMode(Mode.AssignHingeRelation);
            s.view.Move(250, 60);
            // This still adds a third hinge, but its sketch1 is null.
            s.view.Drag(250, 60, 290, 70);
            Assert.Null(s.Field<List<SketchHinge>>("sketchHingleRelations")[2].sketch1);
        }
    }

    [Fact]
    public void ClickingAndBrushingSelectSketchesAndStrokes()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            TwoSketches(s);
            SelectFirst(s);
            Assert.Equal(new[] { r.meshSketchObjects[0] }, r.selectedSketchObjects);
            // A drag across the floor stroke adds its sketch to the selection rather than
            // replacing it.
            s.view.Drag(130, 165, 135, 195);
            Assert.Equal(2, r.selectedSketchObjects.Count);
            s.view.SetMode(Mode.SelectStroke);
            // In SelectStroke mode a drag across the vertical stroke selects just that stroke.
            s.view.Drag(90, 150, 110, 150);
            Assert.Equal(new[] { r.meshSketchObjects[0].strokes[0] }, r.selectedStrokes);
        }
    }

    [Fact]
    public void PolygonsCutOutOfThePhotoAndOntoACanvas()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            TwoSketches(s);
            s.view.SetMode(Mode.DrawPolygon);
            s.view.Click(20, 20);
            s.view.Click(80, 20);
            s.view.Click(50, 60);
            // Three left clicks place a triangle's corners, and the right click at the last one
            // closes it.
            s.view.Click(50, 60, MouseButtons.Right);
            Assert.Single(r.allPolygon2s_);
            Lift(s);
            s.view.SetMode(Mode.SpecifyDrawingCanvas);
            // The rectangle picks the first sketch, whose canvas is then cut.
            s.view.Drag(80, 110, 120, 170);
            Assert.Single(r.selectedSketchObjects);
            Plane host = r.meshSketchObjects[0].hostPlane;
            s.view.SetMode(Mode.SelectPolygonVertex);
            s.view.Click(90, 120);
            s.view.Click(110, 120);
            s.view.Click(110, 200);
            s.view.Click(90, 200);
            // Four corners framing the vertical stroke, closed by the right click.
            s.view.Click(90, 200, MouseButtons.Right);
            Assert.Equal(4, host.drawingCanvas.points.Length);
            Assert.True(host.drawingCanvas.clipped);
            // The clipped canvas keeps four points, and the sketch gets a stroke offset polygon.
            Assert.NotNull(r.meshSketchObjects[0].strokeOffsetPolygon);
        }
    }

    [Fact]
    public void TranslationPicksAnAxisByHoverAndMovesTheSelectionOrTheView()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            TwoSketches(s);
            Lift(s);
            SelectFirst(s);
            s.view.SetMode(Mode.Translation);
            // Entering Translation shows the axis handles and fills their coordinates.
            Assert.True(r.showTransAxis);
            Assert.NotNull(s.Field<Vector3d[,]>("translationAxisCoords"));
            Vector3d p = P3(r);
            // Hover moves in x, then a drag in x, pick a translation axis and use it.
            s.view.Move(150, 150);
            s.view.Move(160, 150);
            s.view.Drag(160, 150, 190, 150);
            Vector3d axis = r.viewRoomBox.GetXYZAxes()[s.Field<int>("currTranslationAxis")], d = P3(r) - p;
            Assert.True(d.Length() > 1e-3);
            // The shift is parallel to the picked axis, since its cross product with the axis is
            // zero.
            Assert.Equal(0, d.Cross(axis).Length(), 6);
            // With nothing selected, the same tool moves the view instead. The room box corner
            // shows this.
            r.ReleaseSelection();
            s.view.SetMode(Mode.Translation);
            Vector3d corner = r.viewRoomBox.points[1].pos;
            s.view.Move(150, 150);
            s.view.Move(150, 160);
            s.view.Drag(150, 160, 150, 190);
            Assert.NotEqual(corner, r.viewRoomBox.points[1].pos);
        }
    }

    [Fact]
    public void WithUTheViewTurnsAboutTheRingPickedByHovering()
    {
        using (TestScene s = new TestScene())
        {
            ImageRecord r = s.record;
            TwoSketches(s);
            Lift(s);
            s.view.Key(Keys.U);
            double[,] ring = s.Field<double[,]>("rotationAxisCoords");
            Vector3d c = s.Field<Vector3d>("transformToolCenter");
            // ring holds (y, z) offsets in the plane x = 0 about the tool centre, and onRing
            // projects a ring point to the window.
            System.Func<int, Vector2d> onRing = k => r.Camera.Compute2D(c + new Vector3d(0, ring[k, 0], ring[k, 1]));
            Vector2d a = onRing(40), b = onRing(60);
            // Hovering onto ring point 40 from one pixel beside it picks axis 0.
            s.view.Move(a.x + 1, a.y);
            s.view.Move(a.x, a.y);
            Assert.Equal(0, s.Field<int>("currRotationAxis"));
            double[] x = r.viewRoomBox.points.Select(q => q.pos.x).ToArray();
            Vector3d corner = r.viewRoomBox.points[1].pos;
            // The drag follows the ring through points 45 and 50 to 60.
            s.view.Drag(a.x, a.y, onRing(45).x, onRing(45).y, onRing(50).x, onRing(50).y, b.x, b.y);
            Assert.NotEqual(corner, r.viewRoomBox.points[1].pos);
            // The turn is about x: every corner keeps its x while corner 1 moves.
            for (int i = 0; i < 8; i++)
                Assert.Equal(x[i], r.viewRoomBox.points[i].pos.x, 6);
        }
    }
}

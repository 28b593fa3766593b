/*
 * Drives MainForm through its menus the way a user would, with TestScene supplying the form, its
 * SketchView and the current ImageRecord. Click finds a top-level menu and one of its items by
 * their text and performs the click. Sketched draws two strokes and can lift them, while Strokes
 * and Centre read results back. Each test then checks what a command changed in the record, the
 * form or the renderer. Tests that change static settings of SketchView or GLRenderer put them
 * back in finally blocks, so later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvteTia;
using MyGeometry;
using Xunit;

// The menu commands, run through their menu items.
[Collection("GL")]
public class CommandTests
{
    /// <summary>
    /// First throws if no top-level menu or item has that text, and the Cast throws if a top-level
    /// item is not a ToolStripMenuItem, so a renamed command fails the test at once instead of
    /// doing nothing.
    /// </summary>
    static void Click(MainForm f, string menu, string item)
    {
        ToolStripMenuItem top = f.MainMenuStrip.Items.Cast<ToolStripMenuItem>().First(m => m.Text == menu);
        top.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
    }

    // A closed loop on the floor and an arc standing on it, two sketches, optionally lifted.
    static TestScene Sketched(bool lift)
    {
        var s = new TestScene();
        // With auto grouping off, the tests below expect the two drags to give two sketches.
        s.record.EnableAutoGrouping = false;
        // The loop has five points, going from (160, 175) round a diamond 64 pixels wide and 32
        // high and back to the start.
        s.view.Drag(160, 175, 128, 159, 160, 143, 192, 159, 160, 175);
        // The arc starts at the loop's bottom point (160, 175), rises to (160, 135), runs to (192,
        // 119) and comes down to (192, 159).
        s.view.Drag(160, 175, 160, 135, 192, 119, 192, 159);
        if (lift)
            Click(s.form, "Lift", "Optimize planes");
        return s;
    }

    static int Strokes(ImageRecord r)
    {
        return r.meshSketchObjects.Sum(o => o.strokes.Count);
    }

    static Vector2d Centre(MeshSketchObject o)
    {
        // Takes the midpoint of points 0 and 2 of the sketch's axis-aligned bounding rectangle;
        // the paste and collage tests use it as the sketch's position.
        List<Point2> box = o.axisAlignedBoundRect.points_;
        return (box[0].pos + box[2].pos) / 2;
    }

    [Theory]
    [InlineData("Optimize planes")]
    [InlineData("Optimize planes (old)")]
    public void OptimizeLiftsEverySketchOntoAPlane(string lift)
    {
        using (var s = Sketched(false))
        {
            // No sketch has a host plane before the lift, so every non-null plane afterwards comes
            // from the command.
            Assert.All(s.record.meshSketchObjects, o => Assert.Null(o.hostPlane));
            Click(s.form, "Lift", lift);
            Assert.Equal(2, s.record.meshSketchObjects.Count);
            Assert.All(s.record.meshSketchObjects, o => Assert.NotNull(o.hostPlane));
            // Only the new lift is checked for candidate views, and the first view must then hold
            // sketches.
            if (lift == "Optimize planes")
                Assert.NotEmpty(s.form.candViews[0].sketches);
        }
    }

    // The old lift deletes a sketch that its sampling finds no plane for, a stroke high on the
    // wall, and lifts the other.
    [Fact]
    public void OldLiftDeletesASketchWithNoCandidatePlane()
    {
        using (var s = new TestScene())
        {
            // The first stroke is vertical at x = 150 from y 75 to 165; the second is horizontal
            // at y = 75 from x 200 to 250.
            s.view.Drag(150, 75, 150, 165);
            s.view.Drag(200, 75, 250, 75);
            MeshSketchObject kept = s.record.meshSketchObjects[0];
            Click(s.form, "Lift", "Optimize planes (old)");
            // Assert.Single returns the one remaining sketch, and Same demands that it be the
            // first-drawn object itself.
            Assert.Same(kept, Assert.Single(s.record.meshSketchObjects));
            Assert.NotNull(kept.hostPlane);
        }
    }

    // An excluded sketch with a contact to the first keeps no plane through either lift while the
    // others are lifted. Post-optimize, an erase across the first, a turn in the view tool, the
    // canvas outlines and a painting save then go on without it.
    [Theory]
    [InlineData("Optimize planes")]
    [InlineData("Optimize planes (old)")]
    public void AnExcludedSketchStaysUnliftedAndTheOthersLift(string lift)
    {
        using (var s = new TestScene())
        {
            ImageRecord r = s.record;
            // There are three sketches: a vertical stroke at x = 150, a horizontal one at y = 125
            // and a short slant from (85, 150) to (120, 165), which is the one excluded.
            s.view.Drag(150, 75, 150, 165);
            s.view.Drag(170, 125, 230, 125);
            s.view.Drag(85, 150, 120, 165);
            MeshSketchObject excluded = r.meshSketchObjects[2];
            // The first and third sketches are selected together for Add contact, and the
            // selection is released after each command, so each command sees only the sketches
            // meant for it.
            r.selectedSketchObjects.AddRange(new[] { r.meshSketchObjects[0], excluded });
            Click(s.form, "Edit", "Add contact");
            Click(s.form, "Edit", "Release selection");
            r.selectedSketchObjects.Add(excluded);
            Click(s.form, "Lift", "Exclude selection from optimization");
            Click(s.form, "Edit", "Release selection");
            Click(s.form, "Lift", lift);
            Assert.Equal(3, r.meshSketchObjects.Count);
            Assert.Null(excluded.hostPlane);
            Assert.All(r.meshSketchObjects.Where(o => o != excluded), o => Assert.NotNull(o.hostPlane));
            Click(s.form, "Lift", "Post-optimize planes");
            // The erase drag crosses the first stroke at (150, 100), running from x 142 to 158.
            s.view.SetMode(SketchView.EnumOperationMode.Erasing);
            s.view.Drag(142, 100, 158, 100);
            s.view.SetMode(SketchView.EnumOperationMode.Viewing);
            // Corner 1 of the view's room box is read before a drag in viewing mode and must
            // differ after it.
            Vector3d corner = r.viewRoomBox.points[1].pos;
            s.view.Drag(300, 300, 340, 310);
            Assert.NotEqual(corner, r.viewRoomBox.points[1].pos);
            r.ShowOutLines = true;
            // The view's GL context is made current before Draw renders with outlines on.
            s.view.MakeCurrent();
            r.Draw();
            string path = Path.Combine(s.dir, "a.paint");
            // fileWork is indexed by the command's text and called directly with the record and a
            // path; the first line of the saved file must read 2.
            s.form.fileWork["Save painting..."](r, path);
            Assert.Equal("2", File.ReadLines(path).First());
        }
    }

    // A fixed point on a floor loop survives lifting, a double-click on a candidate view and
    // Post-optimize, which needs it as its one constraint.
    [Fact]
    public void FixedPointSurvivesACandidatePick()
    {
        using (var s = new TestScene())
        {
            ImageRecord r = s.record;
            s.view.Drag(160, 175, 128, 159, 160, 143, 192, 159, 160, 175);
            s.view.SetMode(SketchView.EnumOperationMode.SelectStroke);
            // (160, 175) is the loop's first and last point, and the fixed point must end up
            // within 0.01 pixels of it.
            s.view.Click(160, 175);
            Click(s.form, "Edit", "Fix point at last click");
            Click(s.form, "Lift", "Optimize planes");
            // OnMouseDoubleClick is protected, so reflection calls it on the first candidate view
            // with a left-button double click (click count 2) at (10, 10).
            typeof(Control).GetMethod("OnMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(s.form.candViews[0], new object[] { new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0) });
            // The text that FileTests.Printed returns for the Post-optimize click must not contain
            // the not-enough-constraints message.
            Assert.DoesNotContain("Not enough constraints.", FileTests.Printed(() => Click(s.form, "Lift", "Post-optimize planes")));
            Assert.NotNull(r.meshSketchObjects[0].fixePointPlane);
            Assert.True((r.meshSketchObjects[0].fixedPoint.pos2 - new Vector2d(160, 175)).Length() < 0.01);
        }
    }

    [Fact]
    public void GroupThenUngroupSketches()
    {
        using (var s = Sketched(false))
        {
            ImageRecord r = s.record;
            r.selectedSketchObjects.AddRange(r.meshSketchObjects);
            Click(s.form, "Edit", "Group sketches");
            // Grouping must keep both strokes but put them into one sketch; Ungroup must then
            // split that sketch back into two.
            Assert.Equal(2, Strokes(r));
            Assert.Single(r.meshSketchObjects);
            r.selectedSketchObjects.Add(r.meshSketchObjects[0]);
            Click(s.form, "Edit", "Ungroup");
            Assert.Equal(2, r.meshSketchObjects.Count);
        }
    }

    [Fact]
    public void EraseDivideAndRestyleStrokes()
    {
        using (var s = Sketched(false))
        {
            ImageRecord r = s.record;
            // A third stroke off to the left, from (60, 200) to (100, 205), is drawn only so that
            // Erase last stroke can remove it.
            s.view.Drag(60, 200, 100, 205);
            Assert.Equal(3, Strokes(r));
            Click(s.form, "Edit", "Erase last stroke");
            Assert.Equal(2, Strokes(r));
            // A one-stroke sketch divided at a point of its stroke keeps both halves, which share
            // that point.
            s.view.SetMode(SketchView.EnumOperationMode.SelectStroke);
            // (192, 119) is the arc's corner point, where it turns from running sideways to going
            // down.
            s.view.Click(192, 119);
            // The total point count is taken before dividing, for the one-more-point check below.
            int points = r.meshSketchObjects.Sum(o => o.strokes.Sum(k => k.strokePoints.Count));
            Click(s.form, "Edit", "Divide stroke at last click");
            // There are still two sketches but three strokes, so the arc's sketch now holds both
            // halves.
            Assert.Equal(2, r.meshSketchObjects.Count);
            Assert.Equal(3, Strokes(r));
            Assert.Equal(points + 1, r.meshSketchObjects.Sum(o => o.strokes.Sum(k => k.strokePoints.Count)));
            try
            {
                // Every stroke must get style 6; the finally block resets the static
                // SketchView.StrokeStyle to 0 whatever the assertion does, because that setting
                // outlives this test.
                Click(s.form, "Style", "All strokes: ink");
                Assert.All(r.meshSketchObjects.SelectMany(o => o.strokes), k => Assert.Equal(6, k.strokeStyle));
            }
            finally
            {
                SketchView.StrokeStyle = 0;
            }
        }
    }

    [Fact]
    public void SurfacesFromStrokesAreTexturedForDrawing()
    {
        using (var s = Sketched(true))
        {
            ImageRecord r = s.record;
            s.view.SetMode(SketchView.EnumOperationMode.SelectStroke);
            // (160, 143) is the loop's top point and (192, 140) lies on the arc's right-hand side,
            // so one stroke of each sketch is selected, the loop first.
            s.view.Click(160, 143);
            s.view.Click(192, 140);
            Assert.Equal(2, r.selectedStrokes.Count);
            MeshStroke first = r.selectedStrokes[0];
            Click(s.form, "Edit", "Symmetry surface from 2 strokes");
            Click(s.form, "Edit", "Cylinder from stroke");
            // s.Field reads the form's list named surfaces, and exactly one surface must be in it.
            FoldingPlanar surface = s.Field<List<FoldingPlanar>>("surfaces").Single();
            Assert.NotEmpty(first.geometry);
            Assert.All(surface.planarElements.Concat(first.geometry.SelectMany(g => g.planarElements)), f => Assert.NotNull(f.texCoord));
            // Each cylinder piece: its rings lie across the stroke, so each ring edge is at right
            // angles to the piece's side.
            Assert.All(first.geometry, g =>
            {
                int n = g.points.Length / 2;
                Vector3d ring = (g.points[1].pos - g.points[0].pos).Normalize(), side = (g.points[n].pos - g.points[0].pos).Normalize();
                Assert.Equal(0, ring.Dot(side), 6);
            });
            // The plane file carries the surface; loading it twice gives one slab per face.
            string path = Path.Combine(s.dir, "a.canvas");
            s.form.fileWork["Save planes..."](r, path);
            s.form.fileWork["Load planes..."](r, path);
            s.form.fileWork["Load planes..."](r, path);
            Assert.Equal(surface.planarElements.Length, s.Field<List<Cuboid>>("offsetSurfaces").Count);
        }
    }

    [Fact]
    public void AddLightPutsALightAtTheEye()
    {
        using (var s = new TestScene())
        {
            // GLRenderer's light lists are static, so their count before the call is the index the
            // new light must take.
            int n = GLRenderer.lightPositions.Count;
            s.form.AddLightAtEye(s.record, Color.Yellow);
            try
            {
                Vector3d eye = s.record.Camera.GetEyePosition();
                // The stored position is the eye with 0 as its fourth component.
                Assert.Equal(new float[] { (float)eye.x, (float)eye.y, (float)eye.z, 0f }, GLRenderer.lightPositions[n]);
            }
            finally
            {
                // The three static light lists are kept parallel, so the entry is removed from
                // each of them, even when the assertion fails, to leave the renderer's lights as
                // they were for later tests.
                GLRenderer.lightPositions.RemoveAt(n);
                GLRenderer.lightcolors.RemoveAt(n);
                GLRenderer.lightIDs.RemoveAt(n);
            }
        }
    }

    [Fact]
    public void DepthRunsFromFarthestToNearestStrokePoint()
    {
        using (var s = Sketched(true))
        {
            Click(s.form, "Diagnostics", "Depth");
            double[] depth = s.record.meshSketchObjects.SelectMany(o => o.strokes).SelectMany(k => k.strokePoints).Select(p => p.depth).ToArray();
            // Over all stroke points of all sketches together, depth must span exactly 0 to 1, to
            // 9 decimals.
            Assert.Equal(0, depth.Min(), 9);
            Assert.Equal(1, depth.Max(), 9);
        }
    }

    [Fact]
    public void AutoRotateSweepsThenStopsItself()
    {
        using (var s = Sketched(true))
        {
            ImageRecord r = s.record;
            r.left_rotate_angle = r.right_rotate_angle = 0.1;
            r.rotate_ratio_per_tick = 0.5;
            r.max_rotate_angle_per_tick = 1;
            r.totoal_angle = 9;
            Click(s.form, "View", "Auto-rotate");
            Assert.True(s.form.rotateTimer.Enabled);
            // A Windows Forms timer ticks only while messages are pumped, so the loop pumps them
            // with DoEvents every 10 ms for up to 300 rounds (about 3 seconds) and stops as soon
            // as the timer is off.
            for (int i = 0; i < 300 && s.form.rotateTimer.Enabled; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            // The timer must have stopped itself within that wait, leaving totoal_angle between
            // 0.5 and 0.7 from its start of 9 and SketchView.Opacity back at 1.
            Assert.False(s.form.rotateTimer.Enabled);
            Assert.True(r.totoal_angle > 0.5 && r.totoal_angle < 0.7, "turned " + r.totoal_angle);
            Assert.Equal(1f, SketchView.Opacity);
        }
    }

    [Fact]
    public void PasteCopiesUnderTheMouseOrOverGeometry()
    {
        using (var s = Sketched(true))
        {
            ImageRecord r1 = s.record;
            r1.selectedSketchObjects.AddRange(r1.meshSketchObjects);
            Click(s.form, "Edit", "Copy");
            // Opening the photo again gives a second record, which is then taken from s.record as
            // r2.
            s.form.OpenPhoto(s.photo);
            ImageRecord r2 = s.record;
            // currMousePosition is set directly, with no mouse event, and each pasted sketch must
            // centre within 40 pixels of it.
            s.view.currMousePosition = new Vector2d(250, 200);
            Click(s.form, "Edit", "Paste");
            Assert.Equal(2, r2.meshSketchObjects.Count);
            // None of the pasted objects may be one of the copied ones.
            Assert.Empty(r2.meshSketchObjects.Intersect(r1.meshSketchObjects));
            Assert.All(r2.meshSketchObjects, o => Assert.True((Centre(o) - s.view.currMousePosition).Length() < 40, "pasted at " + Centre(o)));
            // A box on the floor, then a paste over it.
            s.view.SetMode(SketchView.EnumOperationMode.CreateRefGeometry);
            foreach (double[] p in new[] { new double[] { 60, 200 }, new double[] { 100, 200 }, new double[] { 100, 225 }, new double[] { 100, 180 } })
            {
                s.view.Move(p[0], p[1]);
                s.view.Click(p[0], p[1]);
            }
            s.view.currMousePosition = new Vector2d(80, 210);
            // (80, 210) lies inside the box's floor points; the paste over geometry must add two
            // more copies, four sketches in all.
            Click(s.form, "Edit", "Paste over geometry");
            Assert.Equal(4, r2.meshSketchObjects.Count);
        }
    }

    [Fact]
    public void CollageMovesImagesAndSketchesAndRestacks()
    {
        using (var s = Sketched(true))
        {
            MainForm f = s.form;
            f.OpenPhoto(s.photo);
            f.ShowPhoto(f.records[0]);
            s.view.SetMode(SketchView.EnumOperationMode.Collage);
            // After the second opening there are two records, and collage mode lists both.
            Assert.Equal(2, f.collageRecords.Count);
            // Images: a drag on a room-box face moves that record's box and viewport.
            ImageRecord r = f.collageRecords[1];
            // at is the average of the four 2D points of the box's first texture face, and by is
            // the drag offset (30, 20).
            Vector2d corner = r.RoomBox.corner.pos, at = r.RoomBox.textureFaces[0].points2.Aggregate(new Vector2d(), (m, q) => m + q.pos) / 4, by = new Vector2d(30, 20);
            int[] vp = (int[])r.Camera.viewport.Clone();
            s.view.Drag(at.x, at.y, at.x + 30, at.y + 20);
            Assert.Equal(corner + by, r.RoomBox.corner.pos);
            // The viewport's first two entries shift by +30 and −20: the first follows the drag's
            // x, while the second moves opposite to screen y.
            Assert.Equal(new[] { vp[0] + 30, vp[1] - 20 }, r.Camera.viewport.Take(2));
            // Collage layer Bottom must move the dragged record to the front of collageRecords.
            Click(f, "Photos", "Collage layer Bottom");
            Assert.Same(r, f.collageRecords[0]);
            // Sketches: a drag on a sketch moves it and makes its record current.
            Click(f, "Photos", "Collage: move sketches / images");
            MeshSketchObject o = f.records[0].meshSketchObjects[0];
            Vector2d c = Centre(o);
            // The other record is shown first, so the check below proves that a drag on a sketch
            // switches the current record to the sketch's own.
            f.ShowPhoto(f.records[1]);
            s.view.Down(c.x, c.y);
            // Only a press and a move with the left button held are sent, so the sketch must have
            // moved by (30, 20) before any release.
            s.view.Move(c.x + 30, c.y + 20, MouseButtons.Left);
            Assert.Same(f.records[0], s.record);
            Assert.True((Centre(o) - (c + by)).Length() < 1e-9);
        }
    }

    [Fact]
    public void RandomMixSwapsGeometryOfOneCategoryBetweenPhotos()
    {
        using (var s = new TestScene())
        {
            s.form.OpenPhoto(s.photo);
            ImageRecord a = s.form.records[0], b = s.form.records[1];
            s.form.ShowPhoto(a);
            ElementalGeometry[] ga = a.geometryObjects.ToArray(), gb = b.geometryObjects.ToArray();
            // Mixing is random and a click may leave a's list unchanged, so it is clicked until
            // the list differs, at most 20 times.
            for (int i = 0; i < 20 && a.geometryObjects.SequenceEqual(ga); i++)
                Click(s.form, "Photos", "Random mix with next photo");
            Assert.False(a.geometryObjects.SequenceEqual(ga));
            // At each position, an object either stayed in its record or traded places with the
            // object at the same position in the other photo, and a trade passes only between
            // objects of the same category.
            for (int i = 0; i < ga.Length; i++)
                Assert.True(a.geometryObjects[i] == ga[i] && b.geometryObjects[i] == gb[i]
                    || a.geometryObjects[i] == gb[i] && b.geometryObjects[i] == ga[i] && ga[i].categoryName_ == gb[i].categoryName_);
        }
    }

    [Fact]
    public void CurvesFollowThePhotoEdges()
    {
        using (var s = new TestScene())
        {
            Click(s.form, "View", "Extract curves");
            // The photo's wall corner: a black line at x = 160 from the top down to y = 150.
            Assert.Contains(s.form.imageCurves, c => c.sampledPoints_.All(p => Math.Abs(p.x - 160) < 3) && c.sampledPoints_.Max(p => p.y) - c.sampledPoints_.Min(p => p.y) > 100);
        }
    }

    [Fact]
    public void CanvasImageTexturesTheSketchCanvases()
    {
        using (var s = Sketched(true))
        {
            // A plain 16 × 16 PNG written to the scene's folder serves as the canvas image.
            string path = Path.Combine(s.dir, "canvas.png");
            using (Bitmap bmp = new Bitmap(16, 16))
                bmp.Save(path, ImageFormat.Png);
            // The static texture id is read before loading, and loading must replace it with a new
            // one.
            uint old = SketchView.loadCanvasTexutreId;
            s.form.LoadCanvasImage(s.record, path);
            Assert.NotEqual(old, SketchView.loadCanvasTexutreId);
            // Each sketch's drawing canvas, or its host plane where it has none, must carry the
            // new id; the lift in Sketched(true) is what gives every sketch a host plane.
            Assert.All(s.record.meshSketchObjects, o => Assert.Equal(SketchView.loadCanvasTexutreId, (o.hostPlane.drawingCanvas ?? o.hostPlane).textureId));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvteTia;
using MyGeometry;
using Xunit;

// Save, load, export and ground truth through the work of the File and Ground truth menu items
// (MainForm.fileWork), which the menu runs after its file dialog.
[Collection("GL")]
public class FileTests
{
    // Two sketches sharing an edge on the photo's floor, lifted by the view tool, made parallel, a
    // rotatable hinge dragged from one of their contacts, a reference line drawn away from the
    // sketches (it joins none, so the files leave it out), and a paint stroke on a canvas.
    static TestScene Lifted()
    {
        var s = new TestScene();
        s.record.EnableAutoGrouping = false;
        s.view.Drag(160, 175, 128, 159, 160, 143, 192, 159, 160, 175);
        s.view.Drag(160, 175, 160, 135, 192, 119, 192, 159);
        s.view.SetMode(SketchView.EnumOperationMode.Viewing);
        s.record.selectedSketchObjects.AddRange(s.record.meshSketchObjects);
        s.record.AssignParallel();
        s.record.ReleaseSelection();
        s.view.SetMode(SketchView.EnumOperationMode.AssignHingeRelation);
        s.view.Move(160, 143);
        s.view.Drag(160, 143, 192, 159);
        s.view.SetMode(SketchView.EnumOperationMode.AssignNonAxisAlignedRefLine);
        s.view.Move(250, 60);
        s.view.Drag(250, 60, 290, 70);
        s.view.SetMode(SketchView.EnumOperationMode.Painting);
        s.view.Drag(150, 160, 170, 160);
        return s;
    }

    static string Run(TestScene s, string item, string name)
    {
        string path = Path.Combine(s.dir, name);
        s.form.fileWork[item](s.record, path);
        return path;
    }

    static IEnumerable<double> Xyz(Vector3d v)
    {
        return new[] { v.x, v.y, v.z };
    }

    // Each stroke's colour and size, then its points in 2D or 3D.
    static List<double> Strokes(ImageRecord r, bool in3D)
    {
        var v = new List<double>();
        foreach (MeshSketchObject m in r.meshSketchObjects)
            foreach (MeshStroke k in m.strokes)
            {
                v.Add(k.color.ToArgb());
                v.Add(k.size2);
                foreach (StrokePoint p in k.strokePoints)
                    v.AddRange(in3D ? Xyz(p.pos3) : new[] { p.pos2.x, p.pos2.y });
            }
        return v;
    }

    // Contacts (their sketches' indices and position), fixed points, parallel groups and hinges
    // (type, contacts).
    static List<double> Relations(TestScene s)
    {
        var r = s.record;
        var contacts = s.Field<List<SketchContact>>("sketchContacts");
        var v = new List<double>();
        foreach (SketchContact c in contacts)
            v.AddRange(new[] { r.meshSketchObjects.IndexOf(c.sketch1), r.meshSketchObjects.IndexOf(c.sketch2), c.pos2.x, c.pos2.y });
        foreach (MeshSketchObject m in r.meshSketchObjects.Where(m => m.fixedPoint != null))
            v.AddRange(new[] { m.fixedPoint.pos2.x, m.fixedPoint.pos2.y }.Concat(Xyz(m.fixePointPlane.normal)));
        foreach (SketchParallelRelation g in s.Field<List<SketchParallelRelation>>("parallelRelations"))
            v.AddRange(g.parallelSketches.Select(m => (double)r.meshSketchObjects.IndexOf(m)).Concat(new[] { -1.0 }));
        foreach (SketchHinge h in s.Field<List<SketchHinge>>("sketchHingleRelations").Where(h => h.sketch1 != null))
            v.AddRange(new double[] { (int)h.hingleType, contacts.IndexOf(h.contact1), contacts.IndexOf(h.contact2) });
        return v;
    }

    // Each sketch's host plane (centre, corners), its canvas corners, and the paint on it.
    static List<double> Planes(ImageRecord r)
    {
        var v = new List<double>();
        foreach (MeshSketchObject m in r.meshSketchObjects)
        {
            v.AddRange(Xyz(m.hostPlane.center).Concat(m.hostPlane.points.SelectMany(p => Xyz(p.pos))));
            v.AddRange(m.hostPlane.drawingCanvas.points.SelectMany(p => Xyz(p.pos)));
            foreach (StrokePoint p in m.hostPlane.paintStrokePoints)
                v.AddRange(new double[] { p.color.ToArgb(), p.size, p.pos2.x, p.pos2.y }.Concat(Xyz(p.pos3))
                    .Concat(p.texQuad.points.SelectMany(q => Xyz(q.pos))));
        }
        return v;
    }

    static void Near(List<double> a, List<double> b)
    {
        Assert.Equal(a.Count, b.Count);
        for (int i = 0; i < a.Count; i++)
            Assert.True(Math.Abs(a[i] - b[i]) <= 1e-9 * Math.Max(1, Math.Abs(a[i])), "item " + i + ": " + a[i] + " became " + b[i]);
    }

    [Fact]
    public void SceneFileRoundTrips()
    {
        using (var s = new TestScene())
        {
            // A cylinder stood on the floor, which supports it: two base clicks, then its height.
            s.view.CurrentRelationMode = EnumGeometricRelation.Support;
            s.view.CurrentGeometryMode = SketchView.EnumGeometryOperationMode.Cylinder;
            s.view.SetMode(SketchView.EnumOperationMode.CreateRefGeometry);
            s.view.Click(140, 165);
            s.view.Move(180, 170);
            s.view.Click(180, 170);
            s.view.Move(180, 130);
            s.view.Click(180, 130);
            Func<ImageRecord, List<string>> kinds = r => r.geometryObjects.Select(g => g.GetType().Name + " " + g.categoryName_)
                .Concat(r.relationGraph.edges_.Select(e => e.geoNode1_.index_ + " " + e.geoNode2_.index_ + " " + e.relation_)).ToList();
            Func<ImageRecord, List<double>> numbers = r => r.Camera.glprojMatrix.Concat(r.Camera.glmodelViewMatrix)
                .Concat(r.RoomBox.points.SelectMany(p => Xyz(p.pos))).Concat(r.geometryObjects.SelectMany(g => g.points.SelectMany(p => Xyz(p.pos)))).ToList();
            List<string> kinds0 = kinds(s.record);
            List<double> numbers0 = numbers(s.record);
            Assert.Equal("3 2 Support", kinds0.Last());
            string path = Run(s, "Save scene...", "a.scene");
            // A new record of the photo, its camera not yet calibrated: all comes from the file.
            s.form.OpenPhoto(s.photo);
            s.record.Camera = new VPCamera();
            s.form.fileWork["Load scene..."](s.record, path);
            Assert.True(s.record.Camera.calibrated);
            Assert.Equal(kinds0, kinds(s.record));
            Near(numbers0, numbers(s.record));
        }
    }

    [Fact]
    public void SketchFileRoundTripsWithItsPlaneAndPaintFiles()
    {
        using (var s = Lifted())
        {
            var r = s.record;
            var before = new[] { Strokes(r, false), Strokes(r, true), Relations(s), Planes(r) };
            Assert.Equal(2, r.meshSketchObjects.Count);
            Assert.Contains(r.meshSketchObjects, m => m.hostPlane.paintStrokePoints.Count > 0);
            string path = Run(s, "Save sketches...", "a.skt");
            Assert.True(File.Exists(Path.Combine(s.dir, "a.canvas")) && File.Exists(Path.Combine(s.dir, "a.paint")));
            s.form.OpenPhoto(s.photo);
            r = s.record;
            s.form.fileWork["Load sketches..."](r, path);
            var after = new[] { Strokes(r, false), Strokes(r, true), Relations(s), Planes(r) };
            for (int i = 0; i < before.Length; i++)
                Near(before[i], after[i]);
        }
    }

    [Fact]
    public void TwoDAndBinarySketchFilesRoundTrip()
    {
        using (var s = Lifted())
        {
            var before = new[] { Strokes(s.record, false), Relations(s) };
            foreach (string kind in new[] { "2D", "binary" })
            {
                string path = Run(s, "Save " + kind + " sketches...", "a." + kind);
                s.form.OpenPhoto(s.photo);
                s.form.fileWork["Load " + kind + " sketches..."](s.record, path);
                Near(before[0], Strokes(s.record, false));
                Near(before[1], Relations(s));
            }
        }
    }

    [Fact]
    public void PolygonExportWritesObjAndPolyThatReadsBack()
    {
        using (var s = Lifted())
        {
            var r = s.record;
            Func<List<double>> canvases = () => r.meshSketchObjects.SelectMany(m => m.hostPlane.drawingCanvas.points.SelectMany(p => Xyz(p.pos))).ToList();
            List<double> before = canvases();
            string obj = Run(s, "Export polygons...", "c.obj");
            Near(before, canvases());
            // The OBJ: each canvas as one face of its corners, y negated.
            var mesh = new Mesh(obj);
            Near(before.Select((x, i) => i % 3 == 1 ? -x : x).ToList(), mesh.VertexPos.ToList());
            Assert.Equal(r.meshSketchObjects.Count, File.ReadLines(obj).Count(l => l.StartsWith("f ")));
            foreach (MeshSketchObject m in r.meshSketchObjects)
                m.hostPlane.drawingCanvas = null;
            s.form.fileWork["Load polygons..."](r, Path.Combine(s.dir, "c.poly"));
            Near(before, canvases());
        }
    }

    [Fact]
    public void SingleStrokeAndOldReadersLoadTheirFormats()
    {
        using (var s = new TestScene())
        {
            var r = s.record;
            double[] xy = { 128, 159, 136, 155, 144, 151, 152, 147, 160, 143 };
            var pts = Enumerable.Range(0, 5).Select(i => xy[2 * i] + " " + xy[2 * i + 1]);
            // sketches, strokes, stroke (size A R G B), points (2D, 3D), mesh vertices, indices, vanishing direction, planes
            string single = Path.Combine(s.dir, "a.sketch_single");
            File.WriteAllLines(single, new[] { "1", "1", "2 255 10 20 30", "5" }.Concat(pts.SelectMany((p, i) => new[] { p, i + " 0 0" }))
                .Concat(new[] { "0", "0", "", "1", "0" }));
            // sketches, strokes, stroke (width A R G B), points, bounding points, associated indices
            string old = Path.Combine(s.dir, "a.old");
            File.WriteAllLines(old, new[] { "1", "1", "2 255 10 20 30", "5" }.Concat(pts).Concat(new[] { "0", "0", "" }));
            foreach (string item in new[] { "Load single-stroke sketches...", "Load old sketches..." })
            {
                s.form.fileWork[item](r, item.Contains("old") ? old : single);
                MeshStroke k = r.meshSketchObjects.Single().strokes.Single();
                Assert.Equal(System.Drawing.Color.FromArgb(255, 10, 20, 30), k.color);
                Assert.Equal(new Vector2d(128, 159), k.strokePoints[0].pos2);
                Assert.Equal(new Vector2d(160, 143), k.strokePoints.Last().pos2);
            }
        }
    }

    [Fact]
    public void ExportsWriteObjAndCameraFiles()
    {
        using (var s = Lifted())
        {
            var r = s.record;
            Func<string, string[]> lines = path => File.ReadAllLines(path);
            Func<string[], string, int> count = (l, tag) => l.Count(x => x.StartsWith(tag + " "));
            // Hosting cuboids: for each sketch, 8 corners of the box around its host plane and 6 quads.
            string[] cub = lines(Run(s, "Export hosting cuboids...", "h.obj"));
            Assert.Equal(new[] { 16, 12 }, new[] { count(cub, "v"), count(cub, "f") });
            var corners = cub.Where(l => l.StartsWith("v ")).Select(l => l.Split(' ').Skip(1).Take(3).Select(double.Parse).ToArray()).ToList();
            for (int i = 0; i < 6; i++)
            {
                var plane = r.meshSketchObjects[i / 3].hostPlane.points.Select(p => p.pos[i % 3]).ToList();
                var box = corners.Skip(i / 3 * 8).Take(8).Select(c => c[i % 3]).ToList();
                Near(new List<double> { plane.Min(), plane.Max() }, new List<double> { box.Min(), box.Max() });
            }
            // Offset polygons, written to <name>_cuboid.obj: a face for each side of each sketch's slab.
            Run(s, "Export offset polygons...", "o.obj");
            string[] off = lines(Path.Combine(s.dir, "o_cuboid.obj"));
            Assert.Equal(r.meshSketchObjects.Sum(m => m.strokeOffsetPolygon.planarElements.Length), count(off, "f"));
            Assert.Equal(r.meshSketchObjects.Sum(m => m.strokeOffsetPolygon.planarElements.Sum(e => e.points.Length)), count(off, "v"));
            // Sketch meshes: every 3D mesh vertex with y negated, every triangle.
            var strokes = r.meshSketchObjects.SelectMany(m => m.strokes).ToList();
            var um = new Mesh(Run(s, "Export sketch meshes...", "u.obj"));
            Near(strokes.SelectMany(k => k.meshVertices3.SelectMany(p => new[] { p.x, -p.y, p.z })).ToList(), um.VertexPos.ToList());
            Assert.Equal(strokes.Sum(k => k.meshFaceIndex.Count), um.FaceIndex.Length);
            // The camera file: "eye position:" then x, y, z.
            Run(s, "Export camera...", "k.obj");
            string[] cam = lines(Path.Combine(s.dir, "k.camera"));
            int at = Array.IndexOf(cam, "eye position:");
            Near(Xyz(r.Camera.GetEyePosition()).ToList(), cam.Skip(at + 1).Take(3).Select(l => double.Parse(l.Substring(4))).ToList());
        }
    }

    // Runs the action, closing any message box or dialog it shows (their titles go to closed);
    // returns what it printed.
    internal static string Printed(Action a, List<string> closed = null)
    {
        var printed = new StringWriter();
        TextWriter old = System.Console.Out;
        var timer = new Timer { Interval = 100 };
        timer.Tick += (o, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                closed?.Add(f.Text);
                f.Close();
            }
        };
        System.Console.SetOut(printed);
        timer.Start();
        try
        {
            a();
        }
        finally
        {
            timer.Dispose();
            System.Console.SetOut(old);
        }
        return printed.ToString();
    }

    // Before lifting, the items that need host planes say so instead of asking for a file.
    [Fact]
    public void ItemsNeedingLiftedSketchesSaySoBeforeLifting()
    {
        using (var s = new TestScene())
        {
            s.view.Drag(160, 175, 128, 159, 160, 143);
            ToolStripMenuItem file = s.form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().First(m => m.Text == "File");
            string[] items = { "Export polygons...", "Export camera...", "Load polygons...", "Load painting..." };
            var closed = new List<string>();
            foreach (string item in items)
                Printed(() => file.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick(), closed);
            Assert.Equal(items, closed);
        }
    }

    [Fact]
    public void GroundTruthIsLoadedEvaluatedRotatedAndSaved()
    {
        using (var s = Lifted())
        {
            var r = s.record;
            // An OBJ made of the sketches' own 3D points at twice their size, so that scaling it to
            // them puts it back in place, with a triangle of each sketch's points: on its host
            // plane, so the error is nil.
            // The triangle's corners i have i % 3 != the axis they stand for, so that reading a
            // corner's index as a coordinate's index gives another point.
            var obj = new List<string>();
            var faces = new List<string>();
            foreach (MeshSketchObject m in r.meshSketchObjects)
            {
                var pts = m.strokes.SelectMany(k => k.strokePoints).ToList();
                faces.Add("f" + string.Concat(Enumerable.Range(0, 3).Select(k =>
                    " " + (1 + Enumerable.Range(obj.Count + k * pts.Count / 3, 3).First(i => i % 3 == (k + 1) % 3)))));
                obj.AddRange(pts.Select(p => "v " + string.Join(" ", Xyz(p.pos3 * 2).Select(c => c.ToString("R")))));
            }
            string path = Path.Combine(s.dir, "truth.obj");
            File.WriteAllLines(path, obj.Concat(faces));
            s.form.fileWork["Open mesh..."](r, path);
            Mesh mesh = ((MeshRecord)s.form.meshGrid.SelectedObject).Mesh;
            Assert.Equal(obj.Count, mesh.VertexCount);
            string printed = Printed(r.EvaluateWithGroundTruth);
            string error = printed.Split('\n').Single(l => l.StartsWith("Evaluation error per point: "));
            Assert.True(double.Parse(error.Substring(28).TrimEnd('.', '\r')) < 1e-9, error);
            double x = mesh.VertexPos[0], y = mesh.VertexPos[1];
            r.RotXY();
            Assert.Equal(new[] { -y, x }, mesh.VertexPos.Take(2));
            var saved = new Mesh(Run(s, "Save edited mesh...", "edited.obj"));
            Near(mesh.VertexPos.ToList(), saved.VertexPos.ToList());
            Assert.Equal(mesh.FaceIndex, saved.FaceIndex);
        }
    }
}

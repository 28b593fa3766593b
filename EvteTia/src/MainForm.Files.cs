/*
 * Registers the File and Ground truth menu items. FileCommand is the one route for file items: it
 * stores a wrapped action under the item text and adds a handler that checks readiness, opens a
 * dialog and calls the stored action. Loading a ground-truth mesh also shows its properties in one
 * grid window, which is reused while it stays open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using MyGeometry;

namespace EvteTia
{
    // Save, load and export through file dialogs, and the ground-truth mesh. Each item's work takes
    // the current record and a path, so it can run without its dialog (fileWork[item]).
    public partial class MainForm
    {
        /// <summary>
        /// Keyed by item text. Registering the same text twice keeps only the last action, because
        /// the indexer overwrites.
        /// </summary>
        public Dictionary<string, Action<ImageRecord, string>> fileWork = new Dictionary<string, Action<ImageRecord, string>>();
        /// <summary>
        /// Grid inside the ground-truth window. It is created again, with a new window, once that
        /// window is closed.
        /// </summary>
        public PropertyGrid meshGrid;

        partial void AddFileCommands()
        {
            const string obj = "Wavefront OBJ|*.obj";
            Func<ImageRecord, bool> not3D = r => r.notReadyToSave3D();
            FileCommand("File", "Save scene...", "Scene|*.scene", null, (r, p) => r.SerializeScene(p));
            FileCommand("File", "Save sketches...", "Sketches|*.skt", not3D, (r, p) => r.SaveSketchObjects(p));
            FileCommand("File", "Save 2D sketches...", "2D sketches|*.skt2D", r => r.notReadyToSave2D(), (r, p) => r.SaveSketchObjects2D(p));
            FileCommand("File", "Save binary sketches...", "Binary sketches|*.sktb", null, (r, p) => r.SaveSketchObjectsBinary(p));
            FileCommand("File", "Save planes...", "Planes|*.canvas", not3D, (r, p) => r.SaveHostingPlanesToFile(p));
            FileCommand("File", "Save painting...", "Painting|*.paint", r => r.notReadyToSavePainting(), (r, p) => r.SavePaintingStrokes(p));
            // The photo's calibration already made room geometry: the scene's replaces it, read as
            // into a record not yet calibrated.
            FileCommand("File", "Load scene...", "Scene|*.scene", null, (r, p) =>
            {
                // These resets must come before DeSerializeScene; after it they would wipe what
                // was just read.
                r.geometryObjects.Clear();
                r.relationGraph = null;
                r.groundPlane = null;
                r.DeSerializeScene(p);
            });
            FileCommand("File", "Load sketches...", "Sketches|*.skt;*.sketch_xml", null, (r, p) => r.ReadSketchObjects(p));
            FileCommand("File", "Load 2D sketches...", "2D sketches|*.skt2D", null, (r, p) => r.ReadSketchObjects2D(p));
            FileCommand("File", "Load binary sketches...", "Binary sketches|*.sktb", null, (r, p) => r.ReadSketchObjectsBinary(p));
            FileCommand("File", "Load single-stroke sketches...", "Single-stroke sketches|*.sketch_single", null, (r, p) => r.ReadSketchObjects_singleStroke(p));
            FileCommand("File", "Load old sketches...", "Old sketches|*.*", null, (r, p) => r.ReadSketchObjects_old(p));
            FileCommand("File", "Load planes...", "Planes|*.canvas", null, (r, p) => r.ReadHostingPlanesFromFile(p));
            FileCommand("File", "Load painting...", "Painting|*.paint", not3D, (r, p) => r.ReadPaintingStrokes(p));
            FileCommand("File", "Load polygons...", "Polygons|*.poly", not3D, (r, p) => r.ReadPolygonFile(p));
            FileCommand("File", "Export polygons...", obj, not3D, (r, p) => r.SaveStrokPolygon(p));
            FileCommand("File", "Export offset polygons...", obj, null, (r, p) => r.SaveStrokeOffsetPolygons(p));
            FileCommand("File", "Export hosting cuboids...", obj, null, (r, p) => r.SaveHostingCuboids(p));
            FileCommand("File", "Export sketch meshes...", obj, null, (r, p) => r.SaveUserSketches(p));
            FileCommand("File", "Export camera...", "Camera|*.camera", not3D, (r, p) => r.SaveCameraParamter(p));
            // The mesh loader also goes through FileCommand, and its item text starts with Open,
            // so it gets an open dialog.
            FileCommand("Ground truth", "Open mesh...", obj, null, LoadGroundTruth);
            // These two items need no file. They use AddCommand directly and do nothing without a
            // current record.
            AddCommand("Ground truth", "Rotate XY", () => view.CurrImageRecord?.RotXY());
            AddCommand("Ground truth", "Evaluate", () => view.CurrImageRecord?.EvaluateWithGroundTruth());
            FileCommand("Ground truth", "Save edited mesh...", obj, null, (r, p) => r.SaveEditedGroudTruthMesh(p));
        }

        // Items named Load or Open ask for a file to read, the others for a file to write. While
        // notReady holds (nothing ready to write, or sketches not lifted for what needs their
        // planes) the item says so instead of asking for a file.
        void FileCommand(string menuName, string item, string filter, Func<ImageRecord, bool> notReady, Action<ImageRecord, string> work)
        {
            // The stored action makes the GL context current itself, so direct calls through
            // fileWork get this too.
            fileWork[item] = (r, path) =>
            {
                view.MakeCurrent();
                work(r, path);
            };
            AddCommand(menuName, item, () =>
            {
                ImageRecord r = view.CurrImageRecord;
                if (r == null)
                    return;
                // A null notReady means the item is always ready. Otherwise, while it returns
                // true, the message shows and no dialog opens.
                if (notReady != null && notReady(r))
                {
                    MessageBox.Show(this, "Not all strokes have been optimized.", item);
                    return;
                }
                // The dialog type depends only on the item text. A Load or Open prefix gives an
                // open dialog and anything else a save dialog, so "Export camera..." saves.
                using (FileDialog d = item.StartsWith("Load") || item.StartsWith("Open") ? (FileDialog)new OpenFileDialog() : new SaveFileDialog())
                {
                    // An All files choice is always added after the item's own filter.
                    d.Filter = filter + "|All files|*.*";
                    // The handler looks up fileWork at click time, so replacing fileWork[item]
                    // later changes what the menu item does.
                    if (d.ShowDialog(this) == DialogResult.OK)
                        fileWork[item](r, d.FileName);
                }
            });
        }

        void LoadGroundTruth(ImageRecord r, string path)
        {
            // The mesh is read first; if reading throws, the record and grid stay as they were.
            Mesh m = new Mesh(path);
            r.SetGroundTruthMesh(m);
            // One grid window is reused. A new one opens only when none exists or the previous one
            // was closed, which disposes it.
            if (meshGrid == null || meshGrid.IsDisposed)
            {
                Form f = new Form { Text = "Ground truth", Width = 320, Height = 360, Owner = this };
                f.Controls.Add(meshGrid = new PropertyGrid { Dock = DockStyle.Fill });
                f.Show();
            }
            // Each load gives the grid a new MeshRecord naming the file; "chair.obj" gives objName
            // "chair".
            meshGrid.SelectedObject = new MeshRecord(m) { Filename = path, objName = Path.GetFileNameWithoutExtension(path) };
        }
    }
}

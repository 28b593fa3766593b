/*
 * Builds the menu commands that act on the view's current image record. It also holds the state
 * those commands need: a copied record, an auto-rotate timer, extracted image curves and two
 * collagers. Each command added through cmd does nothing when no record is current and makes the
 * view's GL context current before it runs. Curve extraction remembers its record, so the overlay
 * only appears over that photo. The collage handlers use the collagers without null checks, so
 * StartCollage must run first. After that, collageSketches routes drawing, mouse and layer
 * commands to the sketch collager or the image collager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

namespace EvteTia
{
    public partial class MainForm
    {
        /// <summary>
        /// The record last copied. Paste and Paste over geometry read it.
        /// </summary>
        public ImageRecord clipboard;
        /// <summary>
        /// Records that have a RoomBox, gathered by StartCollage. Null until then.
        /// </summary>
        public List<ImageRecord> collageRecords;
        public ImageCollager imageCollager;
        public SketchCollager sketchCollager;
        /// <summary>
        /// Chooses the collager that the collage draw, mouse and layer commands act on: true means
        /// sketches, false means images.
        /// </summary>
        public bool collageSketches;
        /// <summary>
        /// Press position in collage mode. Image drags measure the total offset from it.
        /// </summary>
        Vector2d collageDown;
        /// <summary>
        /// Curves from the last ExtractCurves run. Null before the first run.
        /// </summary>
        public List<CubicSpline2> imageCurves;
        /// <summary>
        /// A Windows Forms timer that ticks about every 30 ms on the UI thread while auto-rotating.
        /// </summary>
        public Timer rotateTimer = new Timer { Interval = 30 };
        /// <summary>
        /// The extractor that DrawOverlay draws, paired with the record it ran on.
        /// </summary>
        CurvilinearExtractor curves;
        ImageRecord curvesRecord;

        /// <summary>
        /// Read from the view on every use, so it follows photo switches.
        /// </summary>
        ImageRecord rec { get { return view.CurrImageRecord; } }

        partial void AddFileCommands();

        partial void AddCommands()
        {
            AddFileCommands();
            // cmd reads the record when the item is clicked, not when it is registered. With no
            // current record it returns silently; otherwise it makes the GL context current and
            // passes the record on.
            Action<string, string, Action<ImageRecord>> cmd = (m, i, a) => AddCommand(m, i, () =>
            {
                if (rec == null)
                    return;
                view.MakeCurrent();
                a(rec);
            });
            cmd("Lift", "Optimize planes", r => r.ViewToolMouseDown(false));
            cmd("Lift", "Optimize planes (old)", r => r.ViewToolMouseDown(true));
            cmd("Lift", "Post-optimize planes", r => r.PlanePostOptimization());
            cmd("Lift", "Estimate hinges", r => r.EstimateHingeInfo());
            cmd("Lift", "Place sketches without contacts", r => r.HandleZeroContactSketches());
            cmd("Lift", "Sample candidate planes of selection", r => r.SampleSelectedSketchCandPlanes());
            cmd("Lift", "Refresh candidate views", r => r.RefreshCandidatViews());
            cmd("Lift", "Exclude selection from optimization", r => r.ExcludeSelectedSketchesFromOptimization());
            cmd("Lift", "Include selection in optimization", r => r.IncludeSelectedSketchesToOptimization());
            cmd("Lift", "Make selection hinge sketches", r => r.SetHingeSketch());
            cmd("Lift", "Draw in reference geometry box", r => r.SetReferenceDrawingCuboid());

            cmd("Edit", "Group strokes", r => r.GroupStrokes());
            cmd("Edit", "Ungroup", r => r.UnGroup());
            cmd("Edit", "Group sketches", r => r.GroupSketchObject());
            cmd("Edit", "Make parallel", r => r.AssignParallel());
            cmd("Edit", "Remove duplicates", r => r.RemoveDuplicate());
            cmd("Edit", "Add contact", r => r.AddAContact());
            cmd("Edit", "Delete selected contact", r => r.DeleteCurrentSelected());
            cmd("Edit", "Release selection", r => r.ReleaseSelection());
            cmd("Edit", "Release fixed selection", r => r.ReleaseFixSelection());
            cmd("Edit", "Set current layer", r => r.SetCurrentLayer());
            cmd("Edit", "Release layer", r => r.ReleaseLayer());
            // The command works at the last mouse-down position, so the stroke point there is
            // selected before the stroke is divided.
            cmd("Edit", "Divide stroke at last click", r => { r.SelectStrokePoint(view.mouseDownPosition); r.DividStroke(); });
            cmd("Edit", "Fix point at last click", r => { r.SelectStrokePoint(view.mouseDownPosition); r.AssignFixedPoint(); });
            cmd("Edit", "Erase last stroke", r => r.EraseLastStroke());
            cmd("Edit", "Erase brush strokes", r => r.EraseAllStrokes());
            cmd("Edit", "Delete paint strokes", r => r.DeletePaintStrokes());
            cmd("Edit", "Remove paint from selection", r => r.RemovePaintFromSketch());
            cmd("Edit", "Symmetry surface from 2 strokes", r => r.AssignSymmetryCurve());
            cmd("Edit", "Cylinder from stroke", r => r.AssignCylinder());
            cmd("Edit", "Copy", r => clipboard = r);
            cmd("Edit", "Paste", r => { if (clipboard != null) r.Insert(clipboard, view.currMousePosition); });
            cmd("Edit", "Paste over geometry", r => PasteOver(r, view.currMousePosition));
            // Shortcut finds items by menu and item text, so it must run after those items have
            // been added.
            Shortcut("Edit", "Paste", Keys.Control | Keys.V);
            Shortcut("Edit", "Paste over geometry", Keys.Control | Keys.Shift | Keys.V);

            cmd("Style", "Stroke colour...", r => PickColour(r.SetStrokeColor));
            cmd("Style", "Canvas colour...", r => PickColour(r.SetCanvasColor));
            string[] styles = { "speed", "plain", "fading ends", "tapered", "weighted ends", "crayon", "ink", "water colour", "pencil", "charcoal" };
            for (int i = 0; i < styles.Length; i++)
            {
                // style copies the loop index so each lambda keeps its own value. The index into
                // styles becomes SketchView.StrokeStyle, so "crayon" sets 5.
                int style = i;
                cmd("Style", "All strokes: " + styles[i], r => { SketchView.StrokeStyle = style; r.SetAllStrokeStyle(); });
            }
            cmd("Style", "Larger pen", r => r.UpdateDrawingRadius(1.25f));
            cmd("Style", "Smaller pen", r => r.UpdateDrawingRadius(-1.25f));
            // Both slab items scale the shared SketchView.offset by 1.5, so Thicker then Thinner
            // returns it to its old value up to rounding.
            cmd("Style", "Thicker slabs", r => { SketchView.offset *= 1.5; r.ResetPolygonOffset(); });
            cmd("Style", "Thinner slabs", r => { SketchView.offset /= 1.5; r.ResetPolygonOffset(); });

            cmd("View", "Add light at eye...", r => PickColour(c => AddLightAtEye(r, c)));
            cmd("View", "Reset view", r => r.ResetView());
            cmd("View", "Revert view point", r => r.RevertViewPoint());
            cmd("View", "Fly to canvas", r => r.FlyCamera2Canvas());
            // One item toggles rotation: the timer's running state decides whether it stops or
            // starts.
            cmd("View", "Auto-rotate", r => { if (rotateTimer.Enabled) StopAutoRotate(); else StartAutoRotate(); });
            // Subscribed once here rather than in StartAutoRotate, so restarting adds no extra
            // handlers.
            rotateTimer.Tick += (s, e) => RotateTick();
            cmd("View", "Extract curves", r => ExtractCurves(r));
            // A cancelled dialog gives null, and the canvas stays as it was.
            cmd("View", "Canvas image...", r => { string f = AskOpen("Images|*.png;*.jpg;*.jpeg;*.bmp"); if (f != null) LoadCanvasImage(r, f); });

            // Wraps from the last record to the first: with 3 records, index 2 goes to index 0. A
            // record missing from the list gets IndexOf -1 and so goes to the first record.
            cmd("Photos", "Next photo", r => ShowPhoto(records[(records.IndexOf(r) + 1) % records.Count]));
            cmd("Photos", "Collage: move sketches / images", r => collageSketches = !collageSketches);
            // Adds one item per LayerOperation value; each lambda keeps its own op.
            foreach (LayerOperation op in Enum.GetValues(typeof(LayerOperation)))
                cmd("Photos", "Collage layer " + op, r =>
                {
                    // Layer moves go to the sketch collager only in sketch mode and when it
                    // exists, otherwise to the image collager. If neither has been started, the
                    // item does nothing.
                    if (collageSketches && sketchCollager != null)
                        sketchCollager.MoveCurrentLayer(op);
                    else if (imageCollager != null)
                        imageCollager.MoveCurrentLayer(op);
                });
            cmd("Photos", "Random mix with next photo", r =>
            {
                // With a single record, other is r itself and nothing happens. Both records also
                // need a relation graph.
                ImageRecord other = records[(records.IndexOf(r) + 1) % records.Count];
                if (other != r && r.relationGraph != null && other.relationGraph != null)
                    new ImageCollager3(records).RandomMix(r, other);
            });

            cmd("Diagnostics", "Vanishing probabilities of selection", r => r.PrintSketchVanishingProbability());
            cmd("Diagnostics", "Visibility", r => r.CalculateVisibility());
            cmd("Diagnostics", "Depth", r => r.CalculateDepth());
            cmd("Diagnostics", "Nearest plane point at last click", r => Console.WriteLine("nearest plane point: " + r.FindNearestPlaneProjection(view.mouseDownPosition)));
        }

        // Paste goes to the cursor, so it has keys; the form sees them first where the menu does not take them itself.
        void Shortcut(string menuName, string item, Keys keys)
        {
            // An item matches only when both the top-level menu text and the item text agree.
            foreach (ToolStripMenuItem m in menu.Items)
                foreach (ToolStripMenuItem i in m.DropDownItems)
                    if (m.Text == menuName && i.Text == item)
                    {
                        i.ShortcutKeys = keys;
                        // KeyPreview lets the form's KeyDown see the keys first. Setting Handled
                        // stops them reaching the focused control, and PerformClick runs the
                        // item's own action.
                        KeyPreview = true;
                        KeyDown += (s, e) =>
                        {
                            if (e.KeyData == keys)
                            {
                                e.Handled = true;
                                i.PerformClick();
                            }
                        };
                    }
        }

        void PickColour(Action<Color> use)
        {
            // use runs only when the dialog ends with OK; cancelling changes nothing.
            using (ColorDialog d = new ColorDialog())
                if (d.ShowDialog(this) == DialogResult.OK)
                    use(d.Color);
        }

        string AskOpen(string filter)
        {
            // Returns the chosen path, or null when the dialog is cancelled.
            using (OpenFileDialog d = new OpenFileDialog { Filter = filter })
                return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
        }

        public void AddLightAtEye(ImageRecord r, Color c)
        {
            // The light sits at the camera's eye position, in the colour that was picked.
            r.AddLight(r.Camera.GetEyePosition(), c);
        }

        public void ShowPhoto(ImageRecord r)
        {
            view.CurrImageRecord = r;
            // Switching photos also points every candidate view at the new record's camera.
            foreach (CandidateView cv in candViews)
                cv.camera = r.Camera;
        }

        // The copied sketches replace the first geometry (walls and ground aside) with a face under pos.
        public void PasteOver(ImageRecord r, Vector2d pos)
        {
            // Nothing happens without a copied record or when pos lies over no face. Faces without
            // 2D points are skipped, and only the first matching geometry is replaced.
            if (clipboard == null)
                return;
            foreach (ElementalGeometry g in r.geometryObjects)
                if (g.categoryName_ != "wall_1" && g.categoryName_ != "wall_2" && g.categoryName_ != "ground")
                    foreach (PlanarShape3 face in g.planarElements)
                        if (face.points2 != null && Utils.PointInPoly(pos, face.points2))
                        {
                            r.Replace(clipboard, g);
                            return;
                        }
        }

        public void StartAutoRotate()
        {
            // Both angles restart at zero, so the stop test in RotateTick measures only this
            // sweep.
            rec.rotate_angle = rec.totoal_angle = 0;
            rotateTimer.Start();
        }

        public void StopAutoRotate()
        {
            rotateTimer.Stop();
            SketchView.Opacity = 1f;
        }

        // AutoRotateCamera ends its sweep itself (opacity back to 1) once it has turned 2.5 times its range.
        void RotateTick()
        {
            ImageRecord r = rec;
            // A missing record or ground plane stops rotation at once and resets opacity.
            if (r == null || r.groundPlane == null)
            {
                StopAutoRotate();
                return;
            }
            view.MakeCurrent();
            r.AutoRotateCamera();
            // Stops after 2.5 times the sum of both ranges: left -20 and right 30 give 50 × 2.5 =
            // 125. Only the timer stops here; opacity is left to AutoRotateCamera.
            if (r.totoal_angle > (Math.Abs(r.left_rotate_angle) + Math.Abs(r.right_rotate_angle)) * 2.5)
                rotateTimer.Stop();
            view.Refresh();
        }

        public void ExtractCurves(ImageRecord r)
        {
            // The record is kept so the overlay shows only on this photo. The new extractor
            // replaces any earlier one.
            curvesRecord = r;
            curves = new CurvilinearExtractor(r.Canvas);
            curves.ExtractCurves();
            imageCurves = curves.imageCurves_;
        }

        public void LoadCanvasImage(ImageRecord r, string path)
        {
            // Texture gets the image's raw bytes with GL_BGR, which matches the Bgr pixel layout.
            Image<Bgr, byte> img = new Image<Bgr, byte>(path);
            // MakeCurrent comes before Texture, so the texture id belongs to the view's GL
            // context.
            view.MakeCurrent();
            SketchView.loadCanvasTexutreId = Texture(img.Bytes, img.Width, img.Height, Gl.GL_BGR);
            r.BindTexturesToSketchDrawingCanvases_loadCanvas();
        }

        // Drawn by the view over the photo, in view pixels.
        public void DrawOverlay()
        {
            // Draws only while the current photo is the one the curves came from.
            if (curves != null && rec == curvesRecord)
                curves.Draw();
        }

        // The collage mode of the view: both collagers share the calibrated records, which they lay out at random.
        public void StartCollage()
        {
            // The list is gathered again on every call, and both new collagers get it along with
            // the view's size.
            collageRecords = records.FindAll(r => r.RoomBox != null);
            imageCollager = new ImageCollager(collageRecords, view.Width, view.Height) { parentView = view };
            sketchCollager = new SketchCollager(collageRecords, view.Width, view.Height) { parentView = view };
        }

        // The collagers draw flat in view pixels from whatever modelview is loaded, and leave polygons in line mode.
        public void DrawCollage()
        {
            // Depth testing goes off and the modelview is reset so the collage layers draw flat.
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            if (collageSketches)
                sketchCollager.Draw();
            else
                imageCollager.Draw();
            // Restores filled polygons for whatever draws next.
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
        }

        // Left button picks an image (or a sketch), right button a cut-out polygon.
        public void CollageMouseDown(Vector2d p, MouseEventArgs e)
        {
            // The press point is stored for image drags, which measure from it.
            collageDown = p;
            if (!collageSketches)
                imageCollager.SelectImage(p);
            else if (e.Button == MouseButtons.Right)
                sketchCollager.SelectCollageObject(p);
            else
                sketchCollager.SelectSketchObject(p);
        }

        public void CollageMouseMove(Vector2d prev, Vector2d p, MouseEventArgs e)
        {
            // Image drags pass the offset from the press point; sketch and cut-out drags pass the
            // step since the last move. Example: press at (10,10), then moves to (12,10) and
            // (15,10). The image gets (2,0) then (5,0); a sketch gets (2,0) then (3,0).
            if (!collageSketches)
                imageCollager.MoveSelectedImage(p - collageDown);
            else if (e.Button == MouseButtons.Right)
                sketchCollager.MoveSelectedCollageObject(p - prev);
            else
                sketchCollager.MoveSelectedSketchObject(p - prev);
        }

        public void CollageMouseUp()
        {
            // Release commits the selection in whichever collager is active.
            if (collageSketches)
                sketchCollager.UpdateSelectedImage();
            else
                imageCollager.UpdateSelectedImage();
        }

        public void CollageWheel(float ratio)
        {
            // Wheel scaling applies only in sketch mode, to the selected collage object.
            if (collageSketches)
                sketchCollager.ScaleSelectedCollageObject(ratio);
        }
    }
}

/*
 * An OpenGL control that forwards mouse, wheel and key input to the current ImageRecord according
 * to the operation mode, and paints that record. Mode changes go through SetMode, which finishes
 * the leaving mode's tool and sets up the entering one. The mouse handlers make the GL context
 * current before calling into the record, and handlers that act repaint afterwards. Without a
 * current record input is ignored and painting shows only white. Tool settings and texture ids are
 * static, so every view and record shares them.
 */
using System.Drawing;
using System.Windows.Forms;
using MyGeometry;
using Tao.OpenGl;

namespace EvteTia
{
    public class SketchView : Tao.Platform.Windows.SimpleOpenGlControl
    {
        /// <summary>
        /// The tool the mouse drives; the press, move and release handlers each switch on it, and a
        /// mode one of them does not list does nothing in that event.
        /// </summary>
        public enum EnumOperationMode
        {
            Sketching, Erasing, Painting, SelectStroke, SelectSketchObject, EditConnectors,
            ViewCandidatePlanes, SpecifyDrawingCanvas,
            Calibrating, CreateRefGeometry, SelectReferencePlane, MoveSketchObjects, RotateSketchObjects,
            EditHingeSketch, AssignHingeRelation, AssignNonAxisAlignedRefLine, Viewing, Translation,
            DrawPolygon, SelectPolygonVertex, Collage
        }

        /// <summary>
        /// Shape built while in CreateRefGeometry mode.
        /// </summary>
        public enum EnumGeometryOperationMode { Cuboid, Cylinder, FoldingPlanar, Polygonal }

        public interface IMeshDisplay
        {
        }

        public static float Opacity = 1.0f;
        public static float StrokeSize = 2.0f;
        public static float BrushSize = 8.0f;
        public static int StrokeStyle = 0;
        public static float StrokeDecomposeThreshold = 20f;
        public static float connectorSize = 6.0f;
        /// <summary>
        /// Sets the length of MainForm's candidate view array when a form is built, so a later
        /// change adds no views.
        /// </summary>
        public static int nCandidates = 4;
        public static double offset = 0.02;
        public static Color StrokeColor = Color.Black;
        public static Color PaintColor = Color.SteelBlue;
        public static Color PencilColor = Color.DimGray;
        public static Color ShadingColor = Color.LightSteelBlue;
        public static Color HighlightColor = Color.Orange;
        public static Color ConnectorColor = Color.Red;
        /// <summary>
        /// Zero until MainForm.OpenPhoto creates them; it tests brushTextureId for zero to detect
        /// the first photo.
        /// </summary>
        public static uint brushTextureId, crayonTextureId, inkTextureId, waterColorTextureId, pencilTextureId,
            charcoalTextureId, loadCanvasTexutreId;

        /// <summary>
        /// Setting this field directly skips SetMode's entry and exit steps.
        /// </summary>
        public EnumOperationMode CurrentMode = EnumOperationMode.Sketching;
        public EnumGeometryOperationMode CurrentGeometryMode = EnumGeometryOperationMode.Cuboid;
        public EnumGeometricRelation CurrentRelationMode = EnumGeometricRelation.None;
        public ImageRecord CurrImageRecord;
        public Vector2d currMousePosition = new Vector2d();
        public Vector2d mouseDownPosition = new Vector2d();
        /// <summary>
        /// True between a press and a release; the move handler uses it to tell drags from
        /// hovering.
        /// </summary>
        public bool isMouseDown;
        GLRenderer renderer;
        /// <summary>
        /// Looked up on each use; null when the view is not on a MainForm, which OnPaint checks
        /// before drawing the overlay.
        /// </summary>
        MainForm Main { get { return FindForm() as MainForm; } }

        /// <summary>
        /// The GL contexts are set up before the renderer is built on this view.
        /// </summary>
        public SketchView()
        {
            AutoMakeCurrent = true;
            InitializeContexts();
            renderer = new GLRenderer(this);
        }

        // Modes whose tool needs setting up on entry, or putting away on leaving, do it here.
        public void SetMode(EnumOperationMode mode)
        {
            ImageRecord r = CurrImageRecord;
            // Without a record the mode stays as it is.
            if (r == null)
                return;
            MakeCurrent();
            // Leaving Calibrating hides the structure and calibrates from the moved calibrators, as c does.
            if (CurrentMode == EnumOperationMode.Calibrating && mode != EnumOperationMode.Calibrating)
            {
                r.ShowCalibratingStruct = false;
                Calibrate();
            }
            // Leaving Collage puts each photo's viewport back at the view's top-left corner.
            if (CurrentMode == EnumOperationMode.Collage && mode != EnumOperationMode.Collage)
                foreach (ImageRecord c in Main.collageRecords)
                {
                    // The record is moved by the opposite of its viewport origin, with y flipped:
                    // origin (100, 50), a 600-high view and a 480-high canvas give (-100, 50 -
                    // 120) = (-100, -70). View y counts down and GL viewport y counts up.
                    c.Move(new Vector2d(-c.Camera.viewport[0], c.Camera.viewport[1] - (Height - c.Canvas.Height)));
                    c.UpdateOld2DPos();
                }
            this.CurrentMode = mode;
            // View-axis coordinates are computed for both Viewing and Translation before their
            // tools start below.
            if (mode == EnumOperationMode.Viewing || mode == EnumOperationMode.Translation)
                r.CalculateViewAxisCoords();
            if (mode == EnumOperationMode.Calibrating)
                r.ShowCalibratingStruct = true;
            else if (mode == EnumOperationMode.RotateSketchObjects)
                r.CreateRotationalMetaphor();
            else if (mode == EnumOperationMode.EditHingeSketch && r.selectedSketchObjects.Count > 0
                && r.selectedSketchObjects[0].isHingeSketch)
                r.CreateHingeRotationalMetaphor();
            else if (mode == EnumOperationMode.Viewing)
                r.ViewToolMouseDown(false);
            else if (mode == EnumOperationMode.Translation)
                r.TranslationToolMouseDown();
            else if (mode == EnumOperationMode.Collage)
                Main.StartCollage();
        }

        /// <summary>
        /// Calibrates the current record's camera and, if that worked, gives the camera to each of
        /// the record's candidate views. Needs a current record.
        /// </summary>
        public void Calibrate()
        {
            ImageRecord r = CurrImageRecord;
            MakeCurrent();
            r.CalibrateCamera();
            if (r.Camera.calibrated && r.candviews != null)
                foreach (CandidateView cv in r.candviews)
                    cv.camera = r.Camera;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            MakeCurrent();
            ImageRecord r = CurrImageRecord;
            Gl.glClearColor(1f, 1f, 1f, 1f);
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
            // Collage mode draws the collage in place of the record.
            if (r != null && CurrentMode == EnumOperationMode.Collage)
                Main.DrawCollage();
            else if (r != null)
            {
                // The record's 2D passes push onto whatever modelview is loaded.
                Gl.glMatrixMode(Gl.GL_MODELVIEW);
                Gl.glLoadIdentity();
                r.Draw();
                // Brush strokes (2D, view pixels) and the mask's sketch points (3D) are drawn by no one else.
                Gl.glViewport(0, 0, Width, Height);
                Gl.glMatrixMode(Gl.GL_PROJECTION);
                Gl.glLoadIdentity();
                // Top-left origin with y down, matching mouse pixel coordinates.
                Glu.gluOrtho2D(0, Width, Height, 0);
                Gl.glMatrixMode(Gl.GL_MODELVIEW);
                Gl.glLoadIdentity();
                foreach (BrushStroke s in r.brushStrokes)
                    renderer.DrawBrushStroke(s);
                if (Main != null)
                    Main.DrawOverlay();
                // The sketch points need the calibrated camera's matrices.
                if (r.Camera.calibrated)
                {
                    // The photo sits at the view's top-left; GL counts y from the bottom, so a
                    // 480-high canvas in a 600-high view starts at y = 120.
                    Gl.glViewport(0, Height - r.Canvas.Height, r.Canvas.Width, r.Canvas.Height);
                    Gl.glMatrixMode(Gl.GL_PROJECTION);
                    Gl.glLoadMatrixd(r.Camera.glprojMatrix);
                    Gl.glMatrixMode(Gl.GL_MODELVIEW);
                    Gl.glLoadMatrixd(r.Camera.glmodelViewMatrix);
                    renderer.DrawSketchPoints(r.SketchPoints, 2f);
                }
            }
            SwapBuffers();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus lets key presses reach OnKeyDown.
            Focus();
            MakeCurrent();
            // Both positions start at the press point; drags in the calibrating and selection
            // modes measure from mouseDownPosition.
            mouseDownPosition = currMousePosition = new Vector2d(e.X, e.Y);
            isMouseDown = true;
            ImageRecord r = CurrImageRecord;
            // The position is recorded even without a record.
            if (r == null)
                return;
            Vector2d p = currMousePosition;
            switch (CurrentMode)
            {
                case EnumOperationMode.Sketching: r.SketchingMouseDown(p); break;
                case EnumOperationMode.Erasing: r.ErasingMouseDown(p, e); break;
                case EnumOperationMode.Painting: r.PaintingMouseDown(p); break;
                case EnumOperationMode.SelectStroke: r.SelectStrokesByRadius(p, r.SelectionRadius); break;
                case EnumOperationMode.SelectSketchObject: r.SelectSketchObjectMouseDown(p, e); break;
                case EnumOperationMode.EditConnectors: r.EditConenctorsMouseDown(p, e); break;
                case EnumOperationMode.ViewCandidatePlanes: r.ViewCandidatePlanesMouseDown(p, e); break;
                case EnumOperationMode.Calibrating:
                    // A right press picks a room element, any other button a calibrating element;
                    // the move handler follows the same split.
                    if (e.Button == MouseButtons.Right)
                        r.SelectRoomElement(p);
                    else
                        r.SelectCalibratingElement(p);
                    break;
                case EnumOperationMode.CreateRefGeometry:
                    // Reference geometry needs a ground plane; before one exists presses do
                    // nothing.
                    if (r.groundPlane != null)
                        r.CreateRefGeometryMouseDown(p, CurrentGeometryMode, e);
                    break;
                case EnumOperationMode.SelectReferencePlane: r.SelectReferencePlaneMouseDown(e); break;
                case EnumOperationMode.MoveSketchObjects: r.MoveSketchObjectsMouseDown(p, e); break;
                case EnumOperationMode.RotateSketchObjects: r.RotateSketchObjectsMouseDown(e); break;
                case EnumOperationMode.EditHingeSketch: r.EditMouseDown(p, e); break;
                case EnumOperationMode.AssignHingeRelation:
                case EnumOperationMode.AssignNonAxisAlignedRefLine: r.AssignHingeRelationMouseDown(p); break;
                case EnumOperationMode.Viewing: r.ViewingMouseDown(p, e); break;
                case EnumOperationMode.Translation: r.TranslationMouseDown(p, e); break;
                case EnumOperationMode.DrawPolygon: r.DrawPolygonMouseDown(p, e); break;
                // A press in this mode calls the same handler as a drag.
                case EnumOperationMode.SelectPolygonVertex: r.SelectPolygonVertexMouseMove(p); break;
                case EnumOperationMode.Collage: Main.CollageMouseDown(p, e); break;
            }
            Refresh();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            MakeCurrent();
            // prev is the position from the previous mouse event; the drag handlers take their
            // step from it.
            Vector2d prev = currMousePosition, p = currMousePosition = new Vector2d(e.X, e.Y);
            ImageRecord r = CurrImageRecord;
            if (r == null)
                return;
            bool down = isMouseDown;
            switch (CurrentMode)
            {
                case EnumOperationMode.Sketching: if (down) r.SketchingMouseMove(p); break;
                case EnumOperationMode.Erasing: r.ErasingMouseMove(p, e); break;
                case EnumOperationMode.Painting: if (down) r.PaintingMouseMove(prev, p); break;
                case EnumOperationMode.SelectStroke: if (down) r.SelectStrokesByRadius(p, r.SelectionRadius); break;
                case EnumOperationMode.SelectSketchObject:
                    r.SelectSketchObjectMouseMove(p, down);
                    if (down)
                        r.SelectSketchesByRadius(p, r.SelectionRadius);
                    break;
                case EnumOperationMode.EditConnectors: r.EditConenctorsMouseMove(prev, p, down); break;
                case EnumOperationMode.ViewCandidatePlanes:
                // Both modes select by the rectangle from the press point to the cursor.
                case EnumOperationMode.SpecifyDrawingCanvas: if (down) r.SelectSketchesByRect(mouseDownPosition, p); break;
                case EnumOperationMode.Calibrating:
                    if (down)
                    {
                        // Calibrators move by the whole drag since the press, in unscaled GL units.
                        Vector2d a = p, b = mouseDownPosition;
                        r.GetActualGLPoint(ref a);
                        r.GetActualGLPoint(ref b);
                        // A right drag moves the room element, any other button the calibrating
                        // element.
                        if (e.Button == MouseButtons.Right)
                            r.MoveRoomElement(a - b);
                        else
                            r.MoveCalibratingElement(a - b);
                    }
                    break;
                case EnumOperationMode.CreateRefGeometry:
                    if (r.groundPlane != null)
                        r.CreateRefGeometryMouseMove(p, CurrentGeometryMode);
                    break;
                case EnumOperationMode.SelectReferencePlane: r.SelectReferencePlaneMouseMove(p); break;
                case EnumOperationMode.MoveSketchObjects: if (down) r.MoveSketchObjectsMouseMove(prev, p); break;
                case EnumOperationMode.RotateSketchObjects: if (down) r.RotateSketchObjectsMouseMove(prev, p); break;
                case EnumOperationMode.EditHingeSketch: r.EditMouseMove(prev, p, down); break;
                case EnumOperationMode.AssignHingeRelation:
                case EnumOperationMode.AssignNonAxisAlignedRefLine: r.AssignHingeRelationMouseMove(p, down); break;
                // Between drags, hovering picks the rotation ring (while the rings are on) or the translation axis.
                case EnumOperationMode.Viewing:
                    if (r.inSelectRotationAxis && r.showRotAxis)
                        r.SelectRotationAxis(p);
                    else if (down)
                        r.ViewingMouseMove(prev, p, e);
                    break;
                case EnumOperationMode.Translation:
                    if (r.inSelectTranslationAxis)
                        r.SelectTranslationAxis(p, prev);
                    else if (down)
                        r.TranslationMouseMove(prev, p, e);
                    break;
                case EnumOperationMode.DrawPolygon: r.DrawPolygonMouseMove(p); break;
                case EnumOperationMode.SelectPolygonVertex: if (down) r.SelectPolygonVertexMouseMove(p); break;
                case EnumOperationMode.Collage: if (down) Main.CollageMouseMove(prev, p, e); break;
            }
            Refresh();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            MakeCurrent();
            // Cleared first, even when there is no record.
            isMouseDown = false;
            Vector2d p = currMousePosition = new Vector2d(e.X, e.Y);
            ImageRecord r = CurrImageRecord;
            if (r == null)
                return;
            switch (CurrentMode)
            {
                case EnumOperationMode.Sketching: r.SketchingMouseUp(); break;
                case EnumOperationMode.Erasing: r.ErasingMouseUp(e, p); break;
                case EnumOperationMode.Painting: r.PaintingMouseUp(); break;
                case EnumOperationMode.SelectSketchObject: r.SelectSketchObjectMouseUp(); break;
                case EnumOperationMode.EditConnectors: r.EditConenctorsMouseUp(e); break;
                case EnumOperationMode.ViewCandidatePlanes:
                    // The rectangle is applied once more at release, then the selection's
                    // candidate planes are sampled, in that order.
                    r.SelectSketchesByRect(mouseDownPosition, p);
                    r.ViewCandidatePlanesMouseUp();
                    r.SampleSelectedSketchCandPlanes();
                    break;
                case EnumOperationMode.SpecifyDrawingCanvas: r.SelectSketchesByRect(mouseDownPosition, p); break;
                case EnumOperationMode.Calibrating: r.UpdateCalibratingElements(); break;
                case EnumOperationMode.MoveSketchObjects: r.MoveSketchObjectsMouseUp(); break;
                case EnumOperationMode.RotateSketchObjects: r.RotateSketchObjectsMouseUp(); break;
                case EnumOperationMode.EditHingeSketch: r.EditMouseUp(); break;
                // True only for a left-button release.
                case EnumOperationMode.AssignHingeRelation: r.AssignHingeRelationMouseUp(e.Button == MouseButtons.Left); break;
                case EnumOperationMode.AssignNonAxisAlignedRefLine: r.AssignNonAxisAlignedRefLineMouseUp(); break;
                case EnumOperationMode.Viewing: r.ViewingMouseUp(); break;
                case EnumOperationMode.Translation: r.TranslationMouseUp(); break;
                case EnumOperationMode.SelectPolygonVertex: r.SelectPolygonVertexMouseUp(p, e); break;
                case EnumOperationMode.Collage: Main.CollageMouseUp(); break;
            }
            Refresh();
        }

        // The wheel zooms the photo while calibrating, scales the selection in the 3D edit modes,
        // and otherwise scales the pen, eraser and selection radii.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ImageRecord r = CurrImageRecord;
            if (r == null)
                return;
            MakeCurrent();
            // Only the sign of Delta counts, so a multi-notch event steps by the same amount as
            // one notch.
            bool up = e.Delta > 0;
            if (CurrentMode == EnumOperationMode.Collage)
                Main.CollageWheel(up ? 1.1f : 1 / 1.1f);
            else if (CurrentMode == EnumOperationMode.Calibrating)
            {
                if (up)
                    r.EnlargeScale();
                else
                    r.ReduceScale();
            }
            else if (CurrentMode == EnumOperationMode.MoveSketchObjects || CurrentMode == EnumOperationMode.RotateSketchObjects
                || CurrentMode == EnumOperationMode.EditHingeSketch)
                r.EditMouseWheel(up ? 1.1f : 1 / 1.1f);
            else
                r.UpdateDrawingRadius(up ? 1.1f : -1.1f);
            Refresh();
        }

        /// <summary>
        /// Keys toggle display flags of the current record; a key not listed returns without
        /// repainting.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ImageRecord r = CurrImageRecord;
            if (r == null)
                return;
            switch (e.KeyCode)
            {
                case Keys.P: r.ShowCanvas = !r.ShowCanvas; break;
                case Keys.T: r.ShowConnectors = !r.ShowConnectors; break;
                case Keys.M: r.ShowTextures = !r.ShowTextures; break;
                case Keys.K: r.ShowRegressionLines = !r.ShowRegressionLines; break;
                case Keys.O: r.ShowCandidatePlanes = !r.ShowCandidatePlanes; break;
                case Keys.I: r.ShowGeometry = !r.ShowGeometry; break;
                case Keys.Y: r.ShowInitialPlanes = !r.ShowInitialPlanes; break;
                case Keys.N: r.DrawTransparent = !r.DrawTransparent; break;
                case Keys.U:
                    // showRotAxis is always set to the opposite of the new FixAxisRotation value.
                    r.FixAxisRotation = !r.FixAxisRotation;
                    r.showRotAxis = !r.FixAxisRotation;
                    break;
                case Keys.A: r.ShowHostingPlane = !r.ShowHostingPlane; break;
                case Keys.R: r.ShowConvexHull = !r.ShowConvexHull; break;
                case Keys.X: r.ShowRoomBox = !r.ShowRoomBox; break;
                case Keys.B: r.showCuboid = !r.showCuboid; break;
                case Keys.L: r.ShowPencilOutLines = !r.ShowPencilOutLines; break;
                case Keys.D1: r.ShowOutLines = !r.ShowOutLines; break;
                case Keys.Z: r.ShowOcclusion = !r.ShowOcclusion; break;
                case Keys.H: r.ShowAllContacts = !r.ShowAllContacts; break;
                case Keys.G: r.ShowGroups = !r.ShowGroups; break;
                case Keys.C:
                    // Goes through SetMode so the entry and exit steps run; whether the
                    // calibrating structure is shown decides the direction.
                    SetMode(r.ShowCalibratingStruct ? EnumOperationMode.Sketching : EnumOperationMode.Calibrating);
                    break;
                default: return;
            }
            Refresh();
        }
    }
}

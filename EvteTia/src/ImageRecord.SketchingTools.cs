/*
 * Handles the mouse-driven editing tools of an image record: picking contacts and geometry,
 * drawing polygons, rotating and scaling sketch objects or the mesh, turning freehand strokes into
 * mesh strokes and sketch objects, painting, and erasing. Each tool is a Down/Move/Up triple that
 * shares per-gesture state on the class: polygon2 for polygon drawing, currBrushStroke,
 * currMeshStroke and currStrokeSpeeds for sketching, currPaintStroke for painting, and
 * currEraseStrokes with lastEffectiveMousePos for erasing. The Down handler creates that state,
 * Move extends it and Up consumes and clears it. Move handlers dereference it without checks, so
 * the matching Down must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using MyGeometry;
using Emgu.CV;
using Emgu.CV.Structure;

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        #region functions for lable drawing
        /// <summary>
        /// Picks the visible contact whose 2D position is nearest the cursor, but only within 50
        /// pixels. The selection is cleared first, so a miss leaves selectedContact null.
        /// Comparison is strict, so of two equally near contacts the earlier one in sketchContacts
        /// wins. fixSelection freezes the current choice.
        /// </summary>
        public void SelectContactByPoint(Vector2d mousepos)
        {
            if (fixSelection) return;

            double mindist = double.MaxValue;
            selectedContact = null;
            foreach (SketchContact contact in sketchContacts)
            {
                if (!ShowAllContacts && !contact.visible) continue;
                double dist = (contact.pos2 - mousepos).Length();
                if (dist < mindist&&dist<50)
                {
                    selectedContact = contact;
                    mindist = dist;
                }
            }
        }

        /// <summary>
        /// Takes the first contact in list order whose 2D position lies in the dragged rectangle,
        /// then stops. Unlike SelectContactByPoint it does not clear selectedContact first, so if
        /// nothing falls inside, the previous selection stays.
        /// </summary>
        public void SelectContactsByRect(Vector2d mousedpos, Vector2d mousepos)
        {
            if (fixSelection) return;

            // Min and Max normalise the two corners, so dragging in any direction works: from
            // (100,80) to (40,20) gives min (40,20) and size (60,60). Rectangle.Contains excludes
            // the right and bottom edges.
            Vector2d min = Vector2d.Min(mousedpos, mousepos);
            Vector2d size = Vector2d.Max(mousedpos, mousepos) - min;
            Rectangle rect = new Rectangle((int)(min.x), (int)(min.y), (int)(size.x), (int)(size.y));

            foreach (SketchContact contact in sketchContacts)
            {
                if (rect.Contains((int)(contact.pos2.x), (int)(contact.pos2.y)))
                {
                    selectedContact = contact;
                    break;
                }
            }
        }

        /// <summary>
        /// Left clicks append vertices, creating the polygon on the first click. A right click
        /// closes it. currPolygonPointsCount_ counts clicked vertices, so DrawPolygonMouseMove can
        /// tell them apart from its trailing preview point.
        /// </summary>
        public void DrawPolygonMouseDown(Vector2d mousepos, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (polygon2 == null)
                {
                    polygon2 = new Polygon2();
                }
                // After a move, the preview point already sits at the click position, so a click
                // briefly leaves two equal points. The next move pops one of them: [A,C] plus a
                // click at C gives [A,C,C], then a move to D gives [A,C,D].
                polygon2.AddPoint(mousepos);
                currPolygonPointsCount_++;
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                if (polygon2 != null)
                {
                    // The count includes the preview point added by moves, so two clicks followed
                    // by a move already form a keepable triangle. Shorter polygons are dropped.
                    if (polygon2.GetPointCount() > 2)
                    {
                        // The polygon is bound to the canvas texture before it is stored in
                        // allPolygon2s_.
                        polygon2.BindTexture(CanvasTextureId, Canvas.Width, Canvas.Height);
                        allPolygon2s_.Add(polygon2);
                    }
                }

                // Reset happens whether the polygon was kept or discarded, so the next left click
                // starts a new polygon.
                polygon2 = null;
                currPolygonPointsCount_ = 0;
            }
        }

        /// <summary>
        /// Rubber-band preview: keeps exactly one extra point after the clicked vertices and moves
        /// it to the cursor.
        /// </summary>
        public void DrawPolygonMouseMove(Vector2d mousepos)
        {
            if (polygon2 == null)
                return;

            // The point count only exceeds the click count once a preview point exists. The first
            // move after a click therefore pops the duplicate click point, and later moves pop the
            // previous preview.
            if (polygon2.GetPointCount() > currPolygonPointsCount_)
            {
                polygon2.PopPoint();
            }
            polygon2.AddPoint(mousepos);
        }

        /// <summary>
        /// Samples 100 points on a circle of radius drawingRadius around the cursor. For each
        /// object it finds a sample inside one of its 2D planar shapes and scores that hit by the
        /// distance to the shape's nearest vertex. The object with the lowest score becomes the
        /// only entry of selectedGeometryObjects. The list is cleared first, so no hit leaves it
        /// empty.
        /// </summary>
        void SelectGeometryObject(Vector2d mousepos)
        {
            selectedGeometryObjects.Clear();
            //search in a circle
            double range_radius = drawingRadius;
            int sample_count = 100;
            // 2π / 100 ≈ 0.0628 rad, i.e. one sample every 3.6 degrees.
            double sample_dradian = 2.0 * Math.PI / sample_count;

            ElementalGeometry bestObject = null;
            double bestmindist = double.MaxValue;
            foreach (ElementalGeometry geometry in this.geometryObjects)
            {
                // Objects in these three categories can never be picked.
                if (geometry.categoryName_ == "wall_1"
                    || geometry.categoryName_ == "wall_2"
                    || geometry.categoryName_ == "ground")
                    continue;

                bool foundShape = false;
                for (int k = 0; k < sample_count; k++)
                {
                    double radian = sample_dradian * k;

                    Vector2d offpoint = new Vector2d(mousepos.x + range_radius * Math.Cos(radian),
                        mousepos.y + range_radius * Math.Sin(radian));

                    foreach (PlanarShape3 shape in geometry.planarElements)
                    {
                        if (Utils.PointInPoly(offpoint, shape.points2))
                        {
                            double mindist = double.MaxValue;

                            foreach (Point2 p in shape.points2)
                            {
                                double dist = (p.pos - offpoint).Length();
                                if (dist < mindist)
                                {
                                    mindist = dist;
                                }
                            }

                            // foundShape is only set when a hit beats the best score so far. An
                            // object whose hits do not improve on it keeps being sampled at later
                            // angles and with its other shapes.
                            if (mindist < bestmindist)
                            {
                                bestObject = geometry;
                                bestmindist = mindist;
                                foundShape = true;
                                // This break leaves the shape loop, and the check below leaves the
                                // sample loop, so each object contributes at most one improving
                                // hit.
                                break;
                            }
                        }
                    }
                    if (foundShape) break;
                }
            }

            if (bestObject != null)
            {
                selectedGeometryObjects.Add(bestObject);
            }
        }

        /// <summary>
        /// A right click drops the sketch selection and the rotation helper, which ends any hinge
        /// rotation.
        /// </summary>
        public void EditMouseDown(Vector2d mousepos, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                selectedSketchObjects.Clear();
                rotateMetaphor = null;
            }
        }

        /// <summary>
        /// While the button is held and the first selected object is a hinge sketch, rotates that
        /// object's whole host sketch with rotateMetaphor. rotateMetaphor is read without a null
        /// check, so it must be set whenever such a drag can happen.
        /// </summary>
        public void EditMouseMove(Vector2d prevmousepos, Vector2d mousepos, bool ismousedown)
        {
            if (ismousedown)
            {
                if (selectedSketchObjects.Count < 1) return;

                MeshSketchObject obj = selectedSketchObjects[0];
                if (!obj.isHingeSketch) return;

                Plane parentplane = obj.hostPlane;
                SketchHinge hinge = obj.hinge;

                //map the hinge onto selectedObject's plane
                Vector3d hingepos1 = Camera.ProjectPointToPlane(hinge.contact1.pos2,
                    parentplane.center, parentplane.normal);
                Vector3d hingepos2 = Camera.ProjectPointToPlane(hinge.contact2.pos2,
                    parentplane.center, parentplane.normal);

                Vector3d dir = (hingepos2 - hingepos1).Normalize();               

                Vector3d center = rotateMetaphor.center;
                Vector3d normal = rotateMetaphor.normal;

                // transform the object by rotation
                Vector3d p3d = Camera.ProjectPointToPlane(prevmousepos, center, normal);
                Vector3d c3d = Camera.ProjectPointToPlane(mousepos, center, normal);

                Matrix4d T = rotateMetaphor.GetRotationMatrix(p3d, c3d);
                // The transform is applied to parentplane.hostSketch, so every object sharing that
                // sketch turns with the selected one.
                parentplane.hostSketch.Transform(T);

                // After rotating, plane normals are re-oriented toward the eye position.
                RectifyPlaneNormalsToEyepos(parentplane);
            }
        }

        /// <summary>
        /// Only a hinge-sketch edit ends with a 2D GL refresh. Other selections leave the view as
        /// it is.
        /// </summary>
        public void EditMouseUp()
        {
            if (selectedSketchObjects.Count < 1) return;

            MeshSketchObject obj = selectedSketchObjects[0];
            if (!obj.isHingeSketch) return;

            GLUpdate2D();
        }

        /// <summary>
        /// Scales the selected objects uniformly by ratio about the centre of their combined
        /// bounding box, then shifts them so the bottom face centre stays fixed. Only host-plane
        /// points feed the box. With nothing selected, the loaded mesh is scaled instead.
        /// </summary>
        public void EditMouseWheel(float ratio)
        {
            if (selectedSketchObjects.Count < 1)
            {
                EditMouseWheel_mesh(ratio);
                return;
            }

            List<Vector3d> points = new List<Vector3d>();
            foreach (MeshSketchObject obj in selectedSketchObjects)
            {
                if (obj.hostPlane != null)
                {
                    foreach (Point3 p in obj.hostPlane.points)
                    {
                        points.Add(p.pos);
                    }
                }
            }
            Cuboid bbox = Utils.FindBoundingBox(points);
            Vector3d center = bbox.center.pos;


            Matrix4d T1 = Matrix4d.TranslationMatrix(new Vector3d() - center);
            Matrix4d S = Matrix4d.ScalingMatrix(ratio, ratio, ratio);
            Matrix4d T2 = Matrix4d.TranslationMatrix(center);

            // Read right to left: move the centre to the origin, scale, move back.
            Matrix4d T = T2 * S * T1;

            //don't try to adjust the height of selected objects
            Vector3d bottomcenter = bbox.GetBottomFace().center;
            // Example: centre (0,5,0), bottom centre (0,0,0), ratio 2. Scaling about the centre
            // sends the bottom to (0,-5,0). addshift = (0,0,0) - (0,-10,0) - (0,5,0) = (0,5,0),
            // which brings it back to (0,0,0).
            Vector3d addshift = bottomcenter - (bottomcenter - center) * ratio - center;

            Matrix4d T3 = Matrix4d.TranslationMatrix(addshift);
            T = T3 * T;

            foreach (MeshSketchObject obj in selectedSketchObjects)
            {
                obj.Transform(T);
            }
            // Called once, after every selected object has been transformed.
            AfterTransformSelectedObjects();
        }

        /// <summary>
        /// Same centre-scale-and-keep-bottom transform as EditMouseWheel, applied to the whole
        /// mesh. It does nothing when no mesh is loaded.
        /// </summary>
        public void EditMouseWheel_mesh(float ratio)
        {
            if (mesh == null) return;

            List<Vector3d> points = new List<Vector3d>();
            {
                int pointcount = 0;
                int index = 0;
                // VertexPos is a flat array with three coordinates per vertex, so vertex n starts
                // at index 3n; vertex 2 starts at index 6.
                while (pointcount < mesh.VertexCount)
                {
                    Vector3d p = new Vector3d(mesh.VertexPos[index],
                        mesh.VertexPos[index + 1], mesh.VertexPos[index + 2]);
                    points.Add(p);
                    ++pointcount;
                    index += 3;
                }
            }

            Cuboid bbox = Utils.FindBoundingBox(points);
            Vector3d center = bbox.center.pos;


            Matrix4d T1 = Matrix4d.TranslationMatrix(new Vector3d() - center);
            Matrix4d S = Matrix4d.ScalingMatrix(ratio, ratio, ratio);
            Matrix4d T2 = Matrix4d.TranslationMatrix(center);

            Matrix4d T = T2 * S * T1;

            //don't try to adjust the height of selected objects
            Vector3d bottomcenter = bbox.GetBottomFace().center;
            Vector3d addshift = bottomcenter - (bottomcenter - center) * ratio - center;

            Matrix4d T3 = Matrix4d.TranslationMatrix(addshift);
            T = T3 * T;

            mesh.Transform(T);
        }

        /// <summary>
        /// Reports a stroke as ambiguous when two axes have nearly equal vanishing probabilities
        /// and their reference axes look almost parallel on screen. Probabilities (0.6, 0.55, 0.1)
        /// pick axes 0 and 1: they differ by 0.05 and 0.6 exceeds 0.5.
        /// </summary>
        bool IsBadPerspective(MeshStroke stroke)
        {
            // 10 degrees in radians, about 0.1745.
            double angleThreshold = 10 * Math.PI / 180;
            int axis1 = -1, axis2 = -1;
            for (int k = 0; k < 2; k++)
                for (int j = k + 1; j < 3; j++)
                {
                    if (Math.Abs(stroke.vanishingDirProb[k] - stroke.vanishingDirProb[j]) < 0.1 &&
                        stroke.vanishingDirProb[k] > 0.5)
                    {
                        axis1 = k;
                        axis2 = j;
                        // This break leaves only the inner loop, so a matching pair found with k =
                        // 1 replaces one found with k = 0.
                        break;
                    }
                }

            if (axis1 != -1)
            {
                // refAxes holds two screen points per axis: axis a runs from refAxes[2a] to
                // refAxes[2a+1].
                Vector2d dir1 = refAxes[axis1 * 2 + 1] - refAxes[axis1 * 2];
                dir1 = dir1.Normalize();
                Vector2d dir2 = refAxes[axis2 * 2 + 1] - refAxes[axis2 * 2];
                dir2 = dir2.Normalize();
                // The absolute dot product ignores the axis direction, so theta lies in [0, π/2].
                // A dot product of 0.99 gives about 8.1 degrees, below the threshold.
                double theta = Math.Acos(Math.Abs(dir1.Dot(dir2)));

                if (theta < angleThreshold)
                {
                    return true;
                }
            }
            return false;
        }

        //make a sketch, use the brush to represents the curve
        public void SketchingMouseDown(Vector2d mousedpos)
        {
            // Reference axes are computed at the press point and shown while the stroke is drawn.
            // SketchingMouseUp hides them again.
            showReferenceAxis = true;
            CalculateReferenceAxis(mousedpos);

            // Two parallel representations start at the press point: a brush stroke for on-screen
            // display and sampling, and a mesh stroke.
            currBrushStroke = new BrushStroke(1, SketchView.brushTextureId, brushColor);
            BrushPoint first = new BrushPoint();
            first.pos2 = mousedpos;
            first.size = SketchView.StrokeSize;
            first.color = brushColor;
            currBrushStroke.AddBrushPoint(first);
            currStrokeLength = 0.0;

            showRotAxis = false;
            currMeshStroke = new MeshStroke(SketchView.StrokeSize);
            currMeshStroke.strokeStyle = SketchView.StrokeStyle;
            currMeshStroke.color = SketchView.StrokeColor;
            currMeshStroke.AddPoint_tri(mousedpos);

            // The speed list is seeded with 0 for the first brush point, so speeds stay one per
            // brush point as samples are added.
            this.currStrokeSpeeds = new List<double>();
            this.currStrokeSpeeds.Add(0.0);

            this.startTime = System.DateTime.Now.Ticks;
        }

        /// <summary>
        /// Resamples the cursor path so that consecutive brush points are at most 3 pixels apart,
        /// and records a speed for each new point. Distance is measured from the last brush point,
        /// not the last mouse position, so small moves pile up until they reach the sampling
        /// distance. currStrokeLength grows on every call, including calls that add no samples.
        /// </summary>
        public void SketchingMouseMove(Vector2d mousepos)
        {
            Vector2d prevpos = currBrushStroke.BrushPoints[currBrushStroke.BrushPoints.Count - 1].pos2;
            Vector2d moveoffset = mousepos - prevpos;
            Vector2d movedir = moveoffset.Normalize();
            double movedis = moveoffset.Length();
            currStrokeLength += movedis;
            //sample

            double sample_dis = 3.0;

            if (movedis >= sample_dis)
            {
                this.endTime = System.DateTime.Now.Ticks;
                // DateTime ticks are 100 ns, so 10000 ticks make a millisecond and speed is in
                // pixels per millisecond. Example: 30 pixels over 200000 ticks (20 ms) gives 1.5,
                // which is clamped to 1.0.
                double speed = (currStrokeLength * 10000) / (endTime - startTime);

                // Intervals shorter than Utils.thresh ticks are treated as full speed, which also
                // avoids a near-zero divisor.
                if (endTime - startTime < Utils.thresh)
                {
                    speed = 1.0;
                }
                if (speed > 1.0) speed = 1.0;

                // Example: movedis 7.5 gives 3 samples spaced 2.5 apart. The last sample (i =
                // newSample) lands exactly on mousepos, and the spacing always stays under 3.
                int newSample = (int)(movedis / sample_dis) + 1;
                double dis = movedis / newSample;

                // The clamp to 1.0 happens before this multiplication, so stored values can exceed
                // 1. A speed of 0.8 over 3 samples records 2.4 for each of them.
                speed *= newSample;

                for (int i = 1; i <= newSample; i++)
                {
                    Vector2d samplepos = prevpos + movedir * (i * dis);
                    BrushPoint point = new BrushPoint();
                    point.pos2 = samplepos;
                    point.size = SketchView.StrokeSize;
                    point.color = brushColor;
                    currBrushStroke.AddBrushPoint(point);
                    currMeshStroke.AddPoint_tri(samplepos);

                    currStrokeSpeeds.Add(speed);
                }

                // Each timing window starts where the last sampled move ended.
                startTime = endTime;
                currStrokeLength = 0;
            }
        }

        /// <summary>
        /// Smooths per-point speeds. It fits a spline through (index, speed), resamples it at
        /// max(5, n/10) points, fits a second spline through those and reads it back at each index.
        /// For n = 120 the coarse pass uses 12 points; for n = 40 it uses 5. The smoothed values
        /// are also written back into the list passed in. Afterwards every value is raised to at
        /// least the smallest positive smoothed speed, and never below cylinderRadius.
        /// </summary>
        List<double> SmoothSpeed(List<double> speeds)
        {
            List<Vector2d> fitPoints = new List<Vector2d>();
            int pointCount = speeds.Count;
            for (int i = 0; i < pointCount; i++)
            {
                fitPoints.Add(new Vector2d(i, speeds[i]));
            }

            CubicSpline2 spline = new CubicSpline2(fitPoints.ToArray());
            int sampleCount = pointCount / 10;
            spline.SamplePoints(sampleCount < 5 ? 5 : sampleCount);

            List<Vector2d> samplePoints = spline.sampledPoints_;
            spline = new CubicSpline2(samplePoints.ToArray());
            spline.SamplePoints(pointCount);

            List<Vector2d> finalPoints = spline.sampledPoints_;

            // finalPoints is read at every index below pointCount, so the second sampling must
            // yield at least that many points.
            for (int i = 0; i < pointCount; i++)
            {
                speeds[i] = finalPoints[i].y;
            }

            double minSpeed = double.MaxValue;
            for (int i = 0; i < pointCount; i++)
            {
                if (speeds[i] > 0 && minSpeed > speeds[i])
                    minSpeed = speeds[i];
            }
            // If no smoothed speed is positive, minSpeed stays double.MaxValue and every result
            // entry is raised to it.
            minSpeed = Math.Max(minSpeed, cylinderRadius);

            List<double> result = new List<double>();
            for (int i = 0; i < pointCount; i++)
            {
                if (speeds[i] < minSpeed)
                {
                    result.Add(minSpeed);
                }
                else
                {
                    result.Add(speeds[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// A stroke passes only if its length reaches min_stroke_length and at least one side of
        /// its bounding box does too. With a minimum of 20, a 25-pixel scribble inside a 10×12 box
        /// fails.
        /// </summary>
        bool IsStrokeLongEnough(BrushStroke stroke)
        {
            double strokeLength = stroke.Length();
            if (strokeLength < min_stroke_length)
            {
                return false;
            }

            List<Vector2d> strokePoints = new List<Vector2d>();
            foreach (BrushPoint p in stroke.BrushPoints)
            {
                strokePoints.Add(p.pos2);
            }

            Quad2D bbox = Utils.FindBoundingBox(strokePoints);

            // Corner 0 shares one side with corner 1 and another with corner 3, so these are the
            // box's two side lengths.
            double edge0 = (bbox.points_[0].pos - bbox.points_[1].pos).Length();
            double edge1 = (bbox.points_[0].pos - bbox.points_[3].pos).Length();

            if (edge0 < min_stroke_length && edge1 < min_stroke_length)
                return false;

            return true;
        }

        /// <summary>
        /// Finishes a sketch stroke. The brush stroke is fitted to a mesh stroke, tagged with
        /// vanishing information, optionally straightened and given per-point speeds. It is then
        /// pushed onto the undo stack and either treated as an oversketch or wrapped in a new
        /// sketch object. That object joins the selected object, joins an existing plane, or is
        /// split and grouped as a new object. Per-gesture state is cleared afterwards whatever
        /// happened.
        /// </summary>
        public void SketchingMouseUp()
        {
            if (currBrushStroke != null
                && currBrushStroke.BrushPoints.Count > 1)
            {
                bool longEnough = IsStrokeLongEnough(currBrushStroke);
                if (longEnough)
                {

                    MeshStroke currTriMeshStroke = new MeshStroke();

                    // A null fit skips all stroke processing, but the reset and autosave at the
                    // end still run.
                    currTriMeshStroke = ApproxSplineMeshStroke(currBrushStroke);
                    if (currTriMeshStroke != null)
                    {
                        AssociateStrokeVanishingInfo(currTriMeshStroke);

                        bool isBadSketch = false;

                        if (!isBadSketch)
                        {
                            Vector2d[] refAxisDir = new Vector2d[3];
                            for (int i = 0; i < refAxes.Length; i += 2)
                            {
                                refAxisDir[i / 2] = (refAxes[i + 1] - refAxes[i]).Normalize();
                            }

                            if (enableLineRectification)
                                currTriMeshStroke.TryRectifyToLine();

                            currTriMeshStroke.strokeStyle = SketchView.StrokeStyle;

                            // SmoothSpeed writes spline values back into currStrokeSpeeds, so the
                            // maximum taken next is over those values, before the minimum floor is
                            // applied.
                            List<double> smoothedSpeeds = SmoothSpeed(this.currStrokeSpeeds);
                            // Integer division picks evenly spaced speeds. 90 speeds over 30
                            // stroke points gives step 3 and indices 0, 3, …, 87. With more stroke
                            // points than speeds, step is 0 and every point gets the first speed.
                            int step = currStrokeSpeeds.Count / currTriMeshStroke.strokePoints.Count;
                            double speedmax = currStrokeSpeeds.Max();

                            // currStrokeSpeeds is reused to hold one speed per fitted stroke
                            // point. TryDividSketch reads it in that form further down.
                            currStrokeSpeeds.Clear();
                            for (int i = 0; i < currTriMeshStroke.strokePoints.Count; i++)
                            {
                                int speedIndex = i * step;
                                currStrokeSpeeds.Add(smoothedSpeeds[speedIndex]);
                                if (double.IsInfinity(smoothedSpeeds[speedIndex]) ||
                                    double.IsNaN(smoothedSpeeds[speedIndex]))
                                {
                                    Console.WriteLine("Invaid speed" + smoothedSpeeds[speedIndex]);
                                }
                            }
                            currTriMeshStroke.RecordSpeed(this.currStrokeSpeeds, speedmax);

                            currTriMeshStroke.color = SketchView.StrokeColor;
                            currTriMeshStroke.ChangeStrokeStyle(2);

                            // Every accepted stroke goes on strokeStack, including oversketches,
                            // so EraseLastStroke can undo it.
                            strokeStack.Add(currTriMeshStroke);

                            //determine if it is overlapped sketch
                            bool overSketched = false;
                            //try to find an overlap with an existing stroke

                            if (!drawNewPlane)
                            {
                                // Oversketch matching is skipped while drawNewPlane is set, which
                                // forces a new sketch object path.
                                overSketched = FindOverSketchStroke(currTriMeshStroke);
                            }
                            if (!overSketched)
                            {
                                //step 2:construct a mesh sketch from the mesh stroke
                                MeshSketchObject newSketchedObject = new MeshSketchObject(currTriMeshStroke);

                                // strokeIndex records the stroke's position in meshStrokes.
                                currTriMeshStroke.strokeIndex = meshStrokes.Count;
                                meshStrokes.Add(currTriMeshStroke);


                                //step 3:decide if this sketch is to add a new plane 
                                //       or extent an existing plane
                                MeshSketchObject existSketchedObject = null;
                                //if it is just selected to extent
                                if (selectedSketchObjects.Count == 1)
                                {
                                    existSketchedObject = selectedSketchObjects[0];
                                    IfSketchInExistedPlane(newSketchedObject, existSketchedObject);
                                    foreach (MeshSketchObject so in activeSketchedObjects)
                                    {
                                        AnalyzeMultipleSketchContacts(so);
                                    }
                                }
                                else if (!drawNewPlane)
                                {
                                    // Otherwise an existing plane is searched for; a null result
                                    // means the stroke starts a new sketch object.
                                    existSketchedObject = IfSketchInExistedPlane(newSketchedObject, null);
                                }

                                if (existSketchedObject == null)
                                {
                                    TryDividSketch(newSketchedObject, currStrokeSpeeds);


                                    AnalyzeMultipleSketchContacts(newSketchedObject);

                                    MeshSketchObject selectedSO = newSketchedObject;
                                    // Auto-grouping may hand back an existing object. The new
                                    // object is only registered in meshSketchObjects and
                                    // activeSketchedObjects when it comes back unchanged.
                                    if (EnableAutoGrouping)
                                        selectedSO = TryMergeNewSketchObject(newSketchedObject);

                                    if (selectedSO == newSketchedObject)
                                    {
                                        meshSketchObjects.Add(newSketchedObject);
                                        activeSketchedObjects.Add(newSketchedObject);
                                    }
                                    else
                                    {
                                        newSketchedObject = selectedSO;
                                    }
                                }
                                else
                                {
                                    newSketchedObject = existSketchedObject;
                                }

                                if (!newSketchedObject.determined)
                                {
                                    AnalyzeMultipleSketchContacts(newSketchedObject);
                                }

                                needOptimForView = true;

                            }
                        }
                    }
                }
            }

            // Cleared on every path, so SketchingMouseMove must not run again before the next
            // SketchingMouseDown.
            currBrushStroke = null;
            currMeshStroke = null;

            OutputStrokeCount();

            showReferenceAxis = false;
            hasUpdate = true;


            //sketch count
            if (activeSketchedObjects.Count > 1)
            {
                UpdateSketchAutoname();
                SaveSketchObjects2D(sketch2DnameAuto);
                SaveSketchObjects(sketch3DnameAuto);
            }
        }

        /// <summary>
        /// For each selected object, samples candidate plane groups only if none exist yet. It then
        /// rebuilds candidatePlanes as the concatenation of all groups, replacing any previous
        /// list.
        /// </summary>
        public void SampleSelectedSketchCandPlanes()
        {
            foreach (MeshSketchObject obj in selectedSketchObjects)
            {
                if (obj.candidatePlaneGroups.Count == 0)
                {
                    SampleSketchCandidatePlanes(obj);
                }

                obj.candidatePlanes = new List<Plane>();

                for (int i = 0; i < obj.candidatePlaneGroups.Count; i++)
                {
                    obj.candidatePlanes.AddRange(obj.candidatePlaneGroups[i]);
                }
            }
        }

        /// <summary>
        /// Starts a paint stroke at the press point. strokeVec2d mirrors every brush position as a
        /// plain vector, and startTime and strokeEdgeLength restart for this stroke.
        /// </summary>
        public void PaintingMouseDown(Vector2d mousedpos)
        {
            currPaintStroke = new PaintStroke(SketchView.brushTextureId, brushColor);
            BrushPoint first = new BrushPoint();
            first.pos2 = mousedpos;
            first.size = SketchView.StrokeSize;
            first.color = SketchView.PaintColor;
            currPaintStroke.AddBrushPoint(first);
            currPaintStroke.strokeVec2d.Add(mousedpos);
            this.startTime = System.DateTime.Now.Ticks;
            this.strokeEdgeLength = 0.0;
        }

        public void PaintingMouseMove(Vector2d prevmousepos, Vector2d mousepos)
        {
            Vector2d offset = mousepos - prevmousepos;
            float dx = (float)offset.x;
            float dy = (float)offset.y;
            float dis = (float)(Math.Sqrt(dx * dx + dy * dy));

            // One brush point every 2 pixels along the segment. When prev and current positions
            // are equal, dis is 0 and the single point at i=0 takes the current position.
            for (int i = 0; i < (int)dis + 1; i += 2)
            {
                BrushPoint point = new BrushPoint();
                // Example: dis = 5.3 runs i = 0, 2, 4, giving s = 0, 0.377 and 0.755. The segment
                // start is included and the cursor position itself is reached only when dis is an
                // even integer.
                double s = dis > 0 ? (double)(i) / dis : 0;
                point.pos2 = prevmousepos * (1.0 - s) + mousepos * s;
                point.size = SketchView.StrokeSize;
                point.color = SketchView.PaintColor;
                currPaintStroke.AddBrushPoint(point);
                currPaintStroke.strokeVec2d.Add(point.pos2);
            }
        }

        /// <summary>
        /// Finishes a paint stroke with more than one point. Each point is projected to 3D. With
        /// exactly one selected sketch, the stroke either fills a closed loop of that sketch's
        /// strokes or is bound to the sketch. currPaintMeshStroke is appended to paintMeshStrokes
        /// in every case.
        /// </summary>
        public void PaintingMouseUp()
        {
            if (currPaintStroke != null && currPaintStroke.strokePoints.Count > 1)
            {
                this.endTime = System.DateTime.Now.Ticks;
                double averagelength = strokeEdgeLength / currPaintStroke.strokePoints.Count;
                averagelength += SketchView.BrushSize;
                double speed = (strokeEdgeLength * 10000) / (endTime - startTime);

                averagelength *= speed;
                foreach (BrushPoint point in currPaintStroke.strokePoints)
                {
                    StrokePoint strokepoint = new StrokePoint(point.pos2);
                    strokepoint.size = drawingRadius;
                    strokepoint.color = SketchView.PaintColor;
                    // The byte cast truncates: an opacity of 0.5 gives 127.
                    strokepoint.opacity = (byte)(SketchView.Opacity * 0xff);
                    ProjectStrokePointTo3D(strokepoint);
                }

                if (this.selectedSketchObjects.Count == 1)
                {
                    List<MeshStroke> stack = FindStrokeCircle(this.selectedSketchObjects[0]);
                    if (stack.Count > 0)
                    {
                        FillSketchCircle(this.selectedSketchObjects[0], stack);
                    }
                    else
                    {
                        BindPaintStrokeToSketch(this.currPaintMeshStroke, this.selectedSketchObjects[0]);
                    }
                }

                paintMeshStrokes.Add(currPaintMeshStroke);
                currPaintStroke = null;
            }
        }

        /// <summary>
        /// Searches the sketch's strokes for a closed loop and returns it in chain order, or an
        /// empty list if there is none. Each start stroke i is tried in turn, and only strokes
        /// after i are considered as links. The search relies on FindSketchObjectIntersectingPoint
        /// returning null when two strokes do not meet.
        /// </summary>
        List<MeshStroke> FindStrokeCircle(MeshSketchObject sketch)
        {
            int strokeCount = sketch.strokes.Count;
            for (int i = 0; i < strokeCount - 1; i++)
            {
                MeshStroke firstStroke = sketch.strokes[i];
                Vector2d firstStart = firstStroke.strokePoints[0].pos2;
                Vector2d firstEnd = firstStroke.strokePoints[firstStroke.strokePoints.Count - 1].pos2;
                List<MeshStroke> stack = new List<MeshStroke>();
                // Flag 1 means the stroke is walked from its first point, so the chain continues
                // from its last point. Flag 0 means the reverse.
                List<int> stack1StartFlag = new List<int>();
                stack.Add(firstStroke);
                stack1StartFlag.Add(1);
                int count = 0;
                int maxCount = strokeCount - i - 1;
                bool hasCircle = false;
                // Each pass adds at most one stroke, so maxCount passes are enough to use every
                // later stroke once. A pass that finds no link still counts.
                while (count < maxCount)
                {
                    MeshStroke currStroke = stack[stack.Count - 1];
                    Vector2d currStart = currStroke.strokePoints[0].pos2;
                    Vector2d currEnd = currStroke.strokePoints[0].pos2;

                    if (stack1StartFlag[stack1StartFlag.Count - 1] == 1)
                    {
                        currStart = currStroke.strokePoints[currStroke.strokePoints.Count - 1].pos2;
                    }
                    else
                    {
                        currEnd = currStroke.strokePoints[currStroke.strokePoints.Count - 1].pos2;
                    }

                    for (int j = i + 1; j < strokeCount; j++)
                    {
                        MeshStroke secondStroke = sketch.strokes[j];
                        if (stack.Contains(secondStroke))
                            continue;

                        Vector2d secondStart = secondStroke.strokePoints[0].pos2;
                        Vector2d secondEnd = secondStroke.strokePoints[secondStroke.strokePoints.Count - 1].pos2;

                        Point2 p0 = FindSketchObjectIntersectingPoint(currStroke, secondStroke);

                        if (p0 != null)
                        {
                            Vector2d v01 = p0.pos - currStart;
                            Vector2d v02 = p0.pos - currEnd;
                            // A candidate is accepted only if it crosses the current stroke at
                            // least as close to the free end as to the end already linked.
                            if (v01.Length() <= v02.Length())
                            {
                                stack.Add(secondStroke);
                                Vector2d v11 = p0.pos - secondStart;
                                Vector2d v12 = p0.pos - secondEnd;

                                // The new stroke's flag records which of its ends met the chain,
                                // so the next search continues from its other end.
                                if (v11.Length() < v12.Length())
                                {
                                    stack1StartFlag.Add(1);
                                }
                                else
                                {
                                    stack1StartFlag.Add(0);
                                }

                                Point2 p1 = FindSketchObjectIntersectingPoint(firstStroke, secondStroke);
                                if (p1 != null)
                                {
                                    Vector2d v1 = p1.pos - firstStart;
                                    Vector2d v2 = p1.pos - firstEnd;
                                    // The loop is closed when the newly added stroke also crosses
                                    // the first stroke near its starting point. For a triangle A,
                                    // B, C, this happens when C meets A near A's first point.
                                    if (v1.Length() < v2.Length())
                                    {
                                        hasCircle = true;
                                        break;
                                    }
                                }
                                // One stroke links to the current one; the next link is
                                // searched from it.
                                break;
                            }
                        }
                    }

                    if (hasCircle)
                        break;

                    count++;
                }

                if (hasCircle)
                {
                    return stack;
                }
            }

            return new List<MeshStroke>();
        }

        /// <summary>
        /// Replaces the host plane's paint points with a grid of about 10×10 points over the
        /// bounding box of the loop's 2D points. Each point is projected onto the plane's drawing
        /// canvas and given a texture quad. A 200×100 box gives steps of 20 and 10, and a point
        /// size of 10.
        /// </summary>
        void FillSketchCircle(MeshSketchObject sketch, List<MeshStroke> stack)
        {
            List<Vector2d> ps = new List<Vector2d>();
            foreach (MeshStroke s in stack)
            {
                ps.AddRange(s.Get2DPoints());
            }

            Quad2D bbox = Utils.FindBoundingBox(ps);
            Plane plane = sketch.hostPlane;
            PlanarShape3 drawingCanvas = plane.drawingCanvas;
            // By how the code uses them, corner 3 supplies the minimum coordinates and corner 1
            // the maximum.
            double minx = bbox.points_[3].pos.x;
            double miny = bbox.points_[3].pos.y;
            double maxx = bbox.points_[1].pos.x;
            double maxy = bbox.points_[1].pos.y;

            double xstep = (maxx - minx) / 10.0;
            double ystep = (maxy - miny) / 10.0;
            plane.paintStrokePoints.Clear();


            float size = (float)Math.Min(xstep, ystep);
            // The grid includes the minimum edges but not the maximum ones. A zero-width or
            // zero-height box yields no points, because the first comparison already fails.
            for (double tx = minx; tx < maxx; tx += xstep)
            {
                for (double ty = miny; ty < maxy; ty += ystep)
                {
                    StrokePoint p = new StrokePoint(new Vector2d(tx, ty));
                    p.size = size;
                    p.color = SketchView.PaintColor;
                    p.opacity = 0xff;

                    p.pos3 = ProjectPointToPlane(p.pos2, drawingCanvas.center, drawingCanvas.normal);
                    p.texQuad = this.CreateTexQuadForPaintStrokePoint(p.pos3, p.pos2, p.size, plane);
                    plane.paintStrokePoints.Add(p);
                }
            }
        }

        /// <summary>
        /// Collects every stroke of every sketch object that has a point within drawingRadius of
        /// the cursor. With mincount 0, a single point is enough. The cursor is remembered as
        /// lastEffectiveMousePos only when something was hit.
        /// </summary>
        void SelectEraseSketch(Vector2d mousepos)
        {
            int mincount = 0;
            this.currEraseStrokes = new List<MeshStroke>();
            for (int i = 0; i < this.meshSketchObjects.Count; i++)
            {
                MeshSketchObject sketch = this.meshSketchObjects[i];
                foreach (MeshStroke stroke in sketch.strokes)
                {
                    int count = 0;
                    foreach (StrokePoint p in stroke.strokePoints)
                    {
                        double dist = (p.pos2 - mousepos).Length();
                        if (dist < this.drawingRadius)
                        {
                            count++;
                            if (count > mincount)
                            {
                                currEraseStrokes.Add(stroke);
                                break;
                            }
                        }
                    }
                }
            }
            if (currEraseStrokes.Count > 0)
            {
                lastEffectiveMousePos = mousepos;
            }
        }

        /// <summary>
        /// The press always refreshes the erase candidates. Only the left button also tones the
        /// stroke under the cursor.
        /// </summary>
        public void ErasingMouseDown(Vector2d mousedpos, System.Windows.Forms.MouseEventArgs e)
        {
            this.SelectEraseSketch(mousedpos);
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                this.ToneStroke(mousedpos);
            }
        }

        /// <summary>
        /// A left drag tones strokes as it passes. A right drag deletes every stroke found under
        /// the cursor, then empties the candidate list.
        /// </summary>
        public void ErasingMouseMove(Vector2d mousepos, System.Windows.Forms.MouseEventArgs e)
        {
            SelectEraseSketch(mousepos);
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                this.ToneStroke(mousepos);
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                SelectEraseSketch(mousepos);
                foreach (MeshStroke s in this.currEraseStrokes)
                {
                    this.EraseStroke(s);
                }
                currEraseStrokes = new List<MeshStroke>();
            }
        }

        /// <summary>
        /// The zero vector written here is what DeleteOutlierStrokePoints treats as "no last
        /// position".
        /// </summary>
        public void ErasingMouseUp(System.Windows.Forms.MouseEventArgs e, Vector2d mousepos)
        {
            currEraseStrokes = new List<MeshStroke>();
            lastEffectiveMousePos = new Vector2d();
            hasUpdate = true;
        }

        /// <summary>
        /// Undoes the most recent stroke on strokeStack through DeleteMeshStroke. The current
        /// sketch is cleared first, and nothing is removed when no sketch object exists.
        /// </summary>
        public void EraseLastStroke()
        {
            SetCurrentSketch(null);
            if (meshSketchObjects.Count == 0)
            {
                return;
            }

            if (strokeStack.Count > 0)
            {
                int lastInx = strokeStack.Count - 1;
                DeleteMeshStroke(strokeStack[lastInx]);
                strokeStack.RemoveAt(lastInx);
            }
        }

        /// <summary>
        /// Removes the stroke from every sketch object's list, deletes it and its contacts, and
        /// deletes the host sketch when it ends up empty or holds only strokes hosted elsewhere.
        /// hostSketch is captured before removal because the checks below need it.
        /// </summary>
        void EraseStroke(MeshStroke stroke)
        {
            MeshSketchObject hostSketch = stroke.hostSketchObject;
            foreach (MeshSketchObject so in meshSketchObjects)
            {
                if (so.strokes.Contains(stroke))
                {
                    so.strokes.Remove(stroke);
                }
            }
            this.DeleteMeshStroke(stroke);

            int i = 0, count = stroke.contacts.Count;
            // Index 0 is read on each pass, so this relies on DeleteSketchContact removing the
            // contact from stroke.contacts. The loop runs exactly as many times as there were
            // contacts at the start.
            while (i < count)
            {
                SketchContact contact = stroke.contacts[0];
                DeleteSketchContact(contact);
                i++;
            }

            int foreignStrokeCount = 0;
            foreach (MeshStroke s in hostSketch.strokes)
            {
                if (s.hostSketchObject != hostSketch) foreignStrokeCount++;
            }
            if (hostSketch.strokes.Count == 0 || foreignStrokeCount == hostSketch.strokes.Count)
            {
                DeleteSketchObject(hostSketch);
            }
        }

        /// <summary>
        /// Crops erase candidates back to the contact point under the last effective cursor
        /// position. If no candidates are held, they are re-selected at that position first; the
        /// zero vector means there is none.
        /// </summary>
        void DeleteOutlierStrokePoints()
        {
            if (currEraseStrokes.Count == 0)
            {
                if (lastEffectiveMousePos.Length() > 0)
                {
                    SelectEraseSketch(lastEffectiveMousePos);
                }
                else
                {
                    return;
                }
            }

            if (currEraseStrokes.Count == 0)
            {
                return;
            }

            MeshStroke currStroke = currEraseStrokes[0];
            // The loop ends because every pass removes currStroke: either directly, or through
            // mousedStrokes, which always includes it when non-empty.
            while (currEraseStrokes.Count > 0)
            {
                currStroke = currEraseStrokes[0];
                List<MeshStroke> mousedStrokes = new List<MeshStroke>();
                Vector2d hitContact = new Vector2d();
                if (currStroke.contacts.Count == 0)
                {
                    currEraseStrokes.Remove(currStroke);
                    continue;
                }
                foreach (SketchContact contact in currStroke.contacts)
                {
                    MeshStroke partner = contact.GetPartner(currStroke);
                    // Only contacts within Utils.pixel_thresh of the remembered cursor position
                    // count as hit. The partner strokes at those contacts are cropped as well.
                    if ((contact.pos2 - lastEffectiveMousePos).Length() < Utils.pixel_thresh)
                    {
                        mousedStrokes.Add(partner);
                        hitContact += contact.pos2;
                    }
                }

                if (mousedStrokes.Count > 0)
                {
                    // Multiple hit contacts are averaged: (10,10) and (12,14) give a cut point of
                    // (11,12).
                    hitContact /= mousedStrokes.Count;
                    mousedStrokes.Add(currStroke);
                    foreach (MeshStroke s in mousedStrokes)
                    {
                        CropStroke(s, hitContact);
                        if (currEraseStrokes.Contains(s))
                        {
                            currEraseStrokes.Remove(s);
                        }
                    }
                }
                else
                {
                    currEraseStrokes.Remove(currStroke);
                }
            }
        }

        /// <summary>
        /// Cuts the stroke at the given point on whichever end is nearer; a tie goes to the start.
        /// The new endpoint is exactly the intersection. The stroke is re-projected onto its host
        /// plane when that plane exists. stroke.hostSketchObject must be set.
        /// </summary>
        void CropStroke(MeshStroke stroke, Vector2d intersection)
        {
            bool prefix = true;
            int count = stroke.strokePoints.Count;
            double firstDist = (stroke.strokePoints[0].pos2 - intersection).Length();
            double lastDist = (stroke.strokePoints[count - 1].pos2 - intersection).Length();

            if (firstDist > lastDist)
            {
                prefix = false;
            }

            if (prefix)
            {
                //use prefix
                int i = 0;
                for (; i < count - 2; i++)
                {
                    Vector2d p0 = stroke.strokePoints[i].pos2;
                    Vector2d p1 = stroke.strokePoints[i + 1].pos2;
                    double dist = Utils.PointTolineSegmentDistance2(intersection, p0, p1);
                    // The first segment, counted from the start, that passes within Utils.thresh
                    // of the cut point marks where the stroke is trimmed.
                    if (dist < Utils.thresh)
                    {
                        break;
                    }
                }

                // Removes points 0..i; point i+1, the far end of the matching segment, becomes the
                // one right after the new endpoint. Without a match i stops at count - 2, so the
                // far end stays.
                for (int k = 0; k <=i; k++)
                {
                    stroke.strokePoints.RemoveAt(0);
                }

                stroke.strokePoints.Insert(0, new StrokePoint(intersection));
            }
            else
            {
                //use suffix
                int i = count - 1;
                // Mirrors the prefix search from the end, testing segment (i-1, i). The loop stops
                // at i = 1, so point 0 is never tested as a segment end.
                for (; i > 1; i--)
                {
                    Vector2d p0 = stroke.strokePoints[i].pos2;
                    Vector2d p1 = stroke.strokePoints[i - 1].pos2;
                    double dist = Utils.PointTolineSegmentDistance2(intersection, p0, p1);
                    if (dist < Utils.thresh)
                    {
                        break;
                    }
                }

                // Example: 10 points with a match at i = 7 removes points 9, 8 and 7, keeps 0 to 6
                // and appends the intersection. Without a match, i ends at 1 and only point 0
                // remains before the intersection.
                for (int k = count - 1; k >= i; k--)
                {
                    stroke.strokePoints.RemoveAt(k);
                }

                stroke.strokePoints.Add(new StrokePoint(intersection));
            }

            if (stroke.hostSketchObject.hostPlane != null)
            {
                ProjectMeshStroke2Plane(stroke, stroke.hostSketchObject.hostPlane.center,
                    stroke.hostSketchObject.hostPlane.normal);
            }
        }
        #endregion
    }
}

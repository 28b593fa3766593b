/*
 * Turns 2D mouse positions into edits of one image record's scene: calibrator and room-point
 * dragging, ground-plane reference-geometry creation, axis-constrained translation and rotation of
 * sketch objects, contact and hinge editing, hover, rectangle and radius selection, and a timed
 * camera swing. Most interactions follow a down–move–up pattern: the down handler sets or clears
 * selection and locks (fixSelection, selectedContact, meshT), each move applies only the step
 * between the previous and current mouse positions, and the up handler commits or resets. Screen
 * points are mapped into GL coordinates with GetActualGLPoint before calibrator picking. Points on
 * a 3D plane are found with Camera.ProjectPointToPlane. Shared fields such as groundPlane,
 * currTranslationAxis, rotateMetaphor, modelTransformation and selectedSketchObjects carry state
 * between these calls, so a move handler relies on what its down handler left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using MyGeometry;

//Implementation related to defining positions(any mouse event)-two position difference

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        #region Auto Rotate
        /// <summary>
        /// Compute the trace of a free-rotating object
        /// </summary>
        /// <param name="prevmousepos"></param>
        /// <param name="mousepos"></param>
        private void ComputemModelTransformationFixRotation(Vector2d prevmousepos, Vector2d mousepos)
        {
            // Without a ground plane there is no surface to rotate against, so the camera arcball
            // matrix is refreshed instead and the model transform comes from the arcball.
            if (groundPlane == null)
            {
                this.UpdateCameraBallMat();
                return;
            }
            // Both mouse positions are cast onto the ground plane, giving two 3D points whose
            // directions from the plane center define the rotation; the distance written to d is
            // not read afterwards.
            PlanarShape3 plane3 = groundPlane;
            Vector3d center = plane3.center;
            Vector3d p1, p2;
            double d;
            //first project the mouse proint to the plane
            Camera.ProjectPointToPlane(
                prevmousepos, plane3.center, plane3.normal, out p1, out d);
            Camera.ProjectPointToPlane(mousepos, plane3.center, plane3.normal, out p2, out d);
            double cosAngle;
            double radian;
            Vector3d axis;
            //cosine of the angle
            cosAngle = (p2 - center).Normalize().Dot((p1 - center).Normalize());
            //compute the angle
            radian = Math.Acos(cosAngle);
            // Math.Acos only gives an angle in [0, π], so the turning direction is carried by this
            // axis; the operand order (p2 × p1) sets the sign. If the two points line up with the
            // center, the cross product is zero, and a NaN from normalizing it falls into the
            // identity branch below.
            axis = (p2 - center).Cross(p1 - center).Normalize();
            Matrix4d rotation, tranback, tranorigin;//rotate around the center
            rotation = Matrix4d.IdentityMatrix();
            // Only the x component is tested, because a NaN from normalization shows up in every
            // component.
            if (double.IsNaN(axis.x))
            {
                rotation = Matrix4d.IdentityMatrix();
            }
            else
            {
                rotation = Matrix4d.RotationMatrix(axis, radian);
                //translate back 
                tranorigin = Matrix4d.TranslationMatrix(new Vector3d(0, 0, 0) - center);                
                tranback = Matrix4d.TranslationMatrix(center);

                // Read right to left: move the center to the origin, rotate, then move it back, so
                // the object turns in place about the plane center. For example, a point at center
                // + (1,0,0) rotated 90° stays at distance 1 from the center rather than orbiting
                // the world origin.
                rotation = tranback * rotation * tranorigin;
            }
            // The result replaces modelTransformation instead of accumulating into it; its base is
            // always currTransformation, so repeated calls with the same inputs give the same
            // matrix.
            modelTransformation = rotation * currTransformation;
        }
        /// <summary>
        /// Compute the trace of a fixed-axis-rotating object
        /// </summary>
        /// <param name="prevmousepos"></param>
        /// <param name="mousepos"></param>
        private void ComputeModelTransformationFixedAxisRotation(Vector2d prevmousepos, Vector2d mousepos)
        {
            // The room box is needed as well, because the projection plane comes from viewRoomBox
            // faces.
            if (groundPlane == null || RoomBox == null)
            {
                this.UpdateCameraBallMat();
                return;
            }
            // A zero requested angle leaves modelTransformation as it was.
            if (this.rotationAngle == 0)
                return;
            //get the selected dimension            
            Vector3d axis = new Vector3d();
            // Unit axis along the chosen dimension; currRotationAxis must be 0, 1 or 2 for the
            // indexer.
            axis[this.currRotationAxis] = 1;
            // Indices 0 and 1 are swapped and 2 is kept to choose the face: axis 0 uses
            // textureFaces[1], axis 1 uses textureFaces[0], axis 2 uses textureFaces[2].
            int selectedpIndex = currRotationAxis;
            if (selectedpIndex == 0)
                selectedpIndex = 1;
            else if (selectedpIndex == 1)
                selectedpIndex = 0;
            //get the perpendicular face
            PlanarShape3 plane3 = viewRoomBox.textureFaces[selectedpIndex];
            Vector3d p1, p2;
            double d;
            //first project the mouse proint to the plane
            Camera.ProjectPointToPlane(
                 prevmousepos, plane3.center, plane3.normal, out p1, out d);
            Camera.ProjectPointToPlane(mousepos, plane3.center, plane3.normal, out p2, out d);
            double cosAngle;
            double radian;
            Vector3d raxis;
            // The pivot is the sketch center, not the face center.
            Vector3d center = this.sketchCenter;
            //cosine of the angle
            cosAngle = (p2 - center).Normalize().Dot((p1 - center).Normalize());
            //compute the angle
            radian = Math.Acos(cosAngle);
            raxis = (p1 - center).Cross(p2 - center).Normalize();
            //reset RadiationAngle
            radian = rotationAngle;
            raxis = axis;
            Matrix4d rotation, tranback, tranorigin;//rotate around the center
            rotation = Matrix4d.IdentityMatrix();
            if (double.IsNaN(raxis.x))
            {
                rotation = Matrix4d.IdentityMatrix();
            }
            else
            {
                rotation = Matrix4d.RotationMatrix(raxis, radian);
                //translate back 
                tranorigin = Matrix4d.TranslationMatrix(new Vector3d(0, 0, 0) - center);
                tranback = Matrix4d.TranslationMatrix(center);

                // Same conjugation as in the free rotation, applied about sketchCenter.
                rotation = tranback * rotation * tranorigin;
            }
            modelTransformation = rotation * currTransformation;
        }
        /// <summary>
        /// Compute the trace of a fixed-axis-translating object
        /// </summary>
        /// <param name="prevmousepos"></param>
        /// <param name="mousepos"></param>
        private Matrix4d ComputeModelTransformationFixedAxisTranslation(Vector2d prevmousepos, Vector2d mousepos)
        {
            // A currTranslationAxis of -1 means no axis has been chosen yet. In that case, and
            // when the plane or box is missing, the identity is returned so callers can still
            // apply the result safely.
            if (groundPlane == null || RoomBox == null || this.currTranslationAxis == -1)
            {
                this.UpdateCameraBallMat();
                return Matrix4d.IdentityMatrix();
            }
            Vector3d axis = new Vector3d();//we need to determine the plane the mouse move lies on           
            if (this.currTranslationAxis == 2)
                axis[0] = 1;
            else
                axis[2] = 1;
            // Motion along axis 2 is measured on one of the X-pair faces, and motion along the
            // other axes on the bottom face, so the projection plane contains the movement
            // direction.
            PlanarShape3 plane3 = this.viewRoomBox.GetBottomFace();
            if (this.currTranslationAxis == 2)
                plane3 = this.viewRoomBox.GetXPairFaces()[0];
            // The chosen face's normal replaces the placeholder axis set above and is what the
            // projection uses.
            axis = plane3.normal;
            Vector3d p1, p2;
            double d;
            //first project the mouse proint to the plane
            Camera.ProjectPointToPlane(
                 prevmousepos, plane3.center, axis, out p1, out d);
            Camera.ProjectPointToPlane(mousepos, plane3.center, axis, out p2, out d);
            // Only the length of the drag on the plane is kept; the sign is recovered next.
            double tdistance = (p2 - p1).Length();
            //check its angle with axis
            Vector3d oldaxis = this.viewRoomBox.GetXYZAxes()[this.currTranslationAxis];
            // The drag direction is compared with the room axis. Above 90° the drag points against
            // the axis, so the distance is negated; for example, a 3-unit drag opposite the axis
            // gives -3.
            double radianAngle = Math.Acos((p2 - p1).Normalize().Dot(oldaxis));
            if (radianAngle > Math.PI / 2)
            {
                tdistance = tdistance * -1;
            }
            Vector3d offset = new Vector3d();
            //synchronous with the cuboid
            offset = tdistance * viewRoomBox.GetXYZAxes()[this.currTranslationAxis];

            Matrix4d translation = Matrix4d.TranslationMatrix(offset);

            //The de-tranformation of sketch object.change
            Vector3d rvector = new Vector3d();
            // meshT gets the same signed distance, but along the canonical unit axis in the room's
            // own frame. MoveSketchObjectsMouseMove applies it to the mesh, so this method has
            // that side effect besides its return value.
            rvector[this.currTranslationAxis] = 1;
            rvector = tdistance * rvector;
            this.meshT = Matrix4d.TranslationMatrix(rvector);
            // The world translation for sketch objects is returned; the caller applies it as the
            // step between the two mouse positions.
            return translation;
        }

        /// <summary>
        /// The method to rotate the camera around the axis brush display.
        /// </summary>
        public void AutoRotateCamera()
        {
            // With no ground plane there is no rotation axis, so the camera falls back to the
            // arcball matrix.
            if (groundPlane == null)
            {
                this.UpdateCameraBallMat();
                return;
            }
            //calculate rotate_angle_per_tick from 1)all rotation angles 2) required rotation amount 3)required time
            //make sure that satisfy all vars are in the range
            double total_ration = Math.Abs(left_rotate_angle) + Math.Abs(right_rotate_angle);
            double rrate = total_ration * rotate_ratio_per_tick;
            rrate = Math.Min(rrate, max_rotate_angle_per_tick);
            rrate = Math.Max(rrate, min_rotate_angle_per_tick);
            double drotate_angle = rrate;
            //check the range
            if (rotate_angle <= (-right_rotate_angle))
            {
                // Reaching or passing the lower bound turns the swing positive, and rotate_angle
                // is snapped to the bound so the overshoot does not build up.
                rot_dir = 1;
                rotate_angle = -right_rotate_angle;//make sure precision
            }
            // The upper bound mirrors this and turns the swing negative.
            if (rotate_angle >= left_rotate_angle)
            {
                rot_dir = -1;
                rotate_angle = left_rotate_angle;
            }
            //check the rotate direction 
            drotate_angle *= rot_dir;
            //iterate
            rotate_angle += rot_dir*Math.Abs(drotate_angle);
            // Unsigned travel builds up across ticks. Once it passes 2.5 times the span (150 for a
            // span of 60), the animation stops: the sketch view becomes fully opaque and geometry
            // is hidden again.
            totoal_angle += Math.Abs(drotate_angle);
            if (totoal_angle > total_ration*2.5)//rotate complete
            {                
                SketchView.Opacity = 1.0f;
                this.ShowGeometry = false;
                return;
            }
            // The sketch view fades by 0.05 per tick, about 20 ticks from 1 to 0, and geometry is
            // shown only after it is fully transparent.
            if (SketchView.Opacity > 0)
                SketchView.Opacity -= 0.05f;                                   
            else
                this.ShowGeometry = true;
            if (this.ShowOcclusion)//show the occluded points 
                this.CalculateVisibility();
            //rotating camera by computing rotation matrix
            //we can calculate the rotaton matrix directly from the ground plane
            Vector3d normal = groundPlane.normal;
            // The step rotates about the ground-plane normal through the origin, with the per-tick
            // signed angle.
            Matrix4d onlyRotation = Matrix4d.RotationMatrix(normal, drotate_angle);//rotation along the normal on the plane
            // The step is post-multiplied onto the current model transform, both views are drawn
            // with it, and then modelTransformation is reset to identity so the same step is not
            // applied again on the next tick.
            modelTransformation = modelTransformation * onlyRotation;            
            UpdateEntireViews(false);//show in both views
            modelTransformation = Matrix4d.IdentityMatrix();
            ObtainGLProjector();
        }
        #endregion
        private void UpdateCameraBallMat()
        {
            // modelTransformation gets the arcball rotation composed with currTransformation and
            // no pivot. The camera copy below is conjugated about currTransCenter so the view
            // turns around that point.
            Matrix4d rotationMatrix = arcBall.GetMatrix() * currTransformation;
            modelTransformation = rotationMatrix;
            rotationMatrix = Matrix4d.TranslationMatrix(currTransCenter) * rotationMatrix
                * Matrix4d.TranslationMatrix(new Vector3d(0, 0, 0) - currTransCenter);
            // The matrix is transposed before flattening, and the array in that layout is passed
            // to Camera.SetBallMatrix.
            double[] m = rotationMatrix.Transpose().ToArray();
            Camera.SetBallMatrix(m);
        }

        #region Calibration

        /// <summary>
        /// Select the nearest calibrating point, segment or adjustable room point
        /// </summary>
        public void SelectCalibratingElement(Vector2d mousepos)
        {
            // Without a camera there are no calibrators to pick, and the earlier selection is
            // kept.
            if (this.Camera == null)
            {
                return;
            }
            Vector2d actualpoint = mousepos;
            // Calibrator positions live in GL coordinates, so the mouse position is un-panned and
            // un-scaled first.
            GetActualGLPoint(ref actualpoint);
            // Both selections are cleared so that a click far from everything leaves nothing
            // selected.
            this.selectedPoint2 = null;
            this.selectedSegment2 = null;
            double minPointDist = double.MaxValue;
            double minSegmentDist = double.MaxValue;
            double dis;
            Point2 point1 = null;
            LineSegment2 segment1 = null, segment2 = null;
            // Both endpoints of every calibrator compete for one shared minimum, so point1 is the
            // single nearest endpoint over all segments.
            foreach (LineSegment2 ls in Camera.xycalibrators)
            {
                //for the first pivotal point
                dis = (ls.u.pos - actualpoint).Length();
                if (dis < minPointDist)
                {
                    point1 = ls.u;
                    segment1 = ls;
                    minPointDist = dis;
                }
                //for the second pivotal point
                dis = (ls.v.pos - actualpoint).Length();
                if (dis < minPointDist)
                {
                    point1 = ls.v;
                    segment1 = ls;
                    minPointDist = dis;
                }
                // A segment body is tested separately, with its own minimum and segment. A nearby
                // endpoint wins over a segment even when the segment is closer.
                dis = Utils.PointTolineSegmentDistance2(actualpoint,ls.u.pos,ls.v.pos);
                if (dis < minSegmentDist)
                {
                    segment2 = ls;
                    minSegmentDist = dis;
                }
            }
            // An endpoint within Utils.pixel_thresh is taken first; a segment is selected only
            // when no endpoint qualifies.
            if (minPointDist < Utils.pixel_thresh)
            {
                this.selectedPoint2 = point1;
            }
            else if (minSegmentDist < Utils.pixel_thresh)
            {
                this.selectedSegment2 = segment2;
            }
            //search the adjustable points
            this.isAdjustingRoom = false;
            Point2 nearestpoint = null;            
            // minPointDist still holds the nearest endpoint distance, so a room point is chosen only
            // when it is nearer than every calibrator endpoint. It then replaces any point or
            // segment selected above.
            foreach (Point2 ap in Camera.adjustablePoints)
            {
                double dist = (ap.pos - actualpoint).Length();
                if (dist < minPointDist)
                {
                    minPointDist = dist;
                    nearestpoint = ap;
                }
            }
            // A room point wins only if it beat the endpoint minimum and is also within the pixel
            // threshold. It then clears any segment selection, so exactly one element is active.
            if (nearestpoint != null && minPointDist < Utils.pixel_thresh)
            {
                this.isAdjustingRoom = true;
                this.selectedPoint2 = nearestpoint;
                this.selectedSegment2 = null;
            }
        }
        /// <summary>
        /// Move the picked points
        /// </summary>
        /// <param name="off">offset vector</param>
        public void MoveCalibratingElement(Vector2d off)
        {
            // Nothing is moved unless the last pick found something.
            if (this.selectedPoint2 == null && this.selectedSegment2 == null)
                return;
            // A room point is moved through the camera rather than translated directly, and
            // calibrator updates are skipped.
            if (isAdjustingRoom)//adjust the room
            {
                Camera.MoveRoomPoint(selectedPoint2, off);
                return;
            }
            if (this.selectedPoint2 != null)
            {
                // After a calibrator endpoint moves, Camera.UpdateVp runs so camera state built
                // from the calibrators follows every drag step.
                selectedPoint2.Translate(off);
                Camera.UpdateVp();
                return;
            }
            if (this.selectedSegment2 != null)
            {
                // A segment moves as a whole by the same offset, and the camera is updated the
                // same way.
                selectedSegment2.Translate(off);
                Camera.UpdateVp();
            }
        }

        public void UpdateCalibratingElements()
        {
            // Records the current pan as the reference for the next interaction, then lets the
            // camera record positions and lengths when one exists.
            OldGlTrans = GlTrans;
            if (Camera != null)
            {
                //simply record the old position positions and assign the new positions
                Camera.UpdateOldPos();
                Camera.UpdateXYZLengths();
            }
        }
        /// <summary>
        /// Select the nearest adjustable room point
        /// </summary>
        /// <param name="mousepos">Mouse position</param>
        public void SelectRoomElement(Vector2d mousepos)
        {
            // Works like the calibrator pick but looks only at adjustable room points, and it
            // leaves selectedSegment2 untouched.
            if (this.Camera == null)
            {
                return;
            }
            Vector2d actualpoint = mousepos;
            GetActualGLPoint(ref actualpoint);
            this.selectedPoint2 = null;
            double minDist = double.MaxValue;
            Point2 nearestpoint = null;            
            foreach (Point2 ap in Camera.adjustablePoints)
            {
                double dist = (ap.pos - actualpoint).Length();
                if (dist < minDist)
                {
                    minDist = dist;
                    nearestpoint = ap;
                }
            }
            // Without a point within Utils.pixel_thresh, selectedPoint2 stays null and
            // MoveRoomElement does nothing.
            if (minDist < Utils.pixel_thresh)
            {
                this.selectedPoint2 = nearestpoint;               
            }            
        }

        /// <summary>
        /// Move the picked points
        /// </summary>
        /// <param name="off">offset vector</param>
        public void MoveRoomElement(Vector2d off)
        {
            if (this.selectedPoint2 == null )
                return;           
            // Assumes Camera is set, which holds whenever SelectRoomElement has chosen a point.
            Camera.MoveRoomPoint(selectedPoint2, off);
        }

        /// <summary>
        /// Convert sketched mouse position to real glPoint system
        /// </summary>
        /// <param name="p">input point</param>                        
        public void GetActualGLPoint(ref Vector2d p)
        {
            //deduct current translation,dv the current scale factor
            p = p - this.GlTrans;
            p = p / glScale;
        }       
        
        /// <summary>
        /// Lower bound that ReduceScale keeps glScale from going below.
        /// </summary>
        const double minscale = 0.1094189891315125;
        /// <summary>
        /// Enlarge the GL scale
        /// </summary>
        public void EnlargeScale()
        { this.glScale /= 0.9; return; }
        /// <summary>
        /// Reduce the GL scale and the size of the objects
        /// </summary>
        public void ReduceScale()
        {
            double mulfactor = 0.9;
            // Each call shrinks the scale by 10%; once it drops below minscale it is pinned to the
            // fixed floor value.
            this.glScale *= mulfactor;
            if (this.glScale < minscale)
                this.glScale = 0.1094189891315124;
            return;
        }

        public void AdjustCalibratingElement(Vector2d off)
        {
            // Same guard as MoveCalibratingElement, which it forwards to.
            if (this.selectedPoint2 == null && this.selectedSegment2 == null)
                return;
            MoveCalibratingElement(off);
        }
        #endregion

        #region Reference geometry

        public void CreateRefGeometryMouseDown(Vector2d mousedpos,
            SketchView.EnumGeometryOperationMode mode,MouseEventArgs e)
        {
            Vector3d onground;            
            double t;
            // Each click is projected onto the ground plane and appended before the mode is
            // checked, so groundPlane must be set; the click that finishes or restarts a shape is
            // recorded first.
            Camera.ProjectPointToPlane(mousedpos,
                 this.groundPlane.center, this.groundPlane.normal, out onground, out t);
            this.geometryPoints_.Add(new Point3(onground));
            switch(mode)
            {
                case SketchView.EnumGeometryOperationMode.Cuboid:
                    {
                        // A cuboid needs three ground points: two for the first edge and one for
                        // the width. The third click marks the base as ready, and later mouse
                        // moves then lift it.
                        if (this.geometryPoints_.Count == 3)
                            { planarshapeReady = true; return; }
                        else if (this.geometryPoints_.Count > 3)
                        {
                            geometryPoints_.Clear();
                            planarshapeReady = false;
                            if (this.refGeometry != null)
                            { AddGeometry(this.refGeometry); }
                        }
                        break;
                    }                    
                case SketchView.EnumGeometryOperationMode.Cylinder:
                    {
                        // A cylinder base is ready after two clicks; a third click commits the
                        // shape and clears the points in the same way.
                        if (this.geometryPoints_.Count == 2)
                            { planarshapeReady = true; return; }
                        else if (this.geometryPoints_.Count > 2)
                        {
                            geometryPoints_.Clear();
                            planarshapeReady = false;
                            if (this.refGeometry != null)
                            { AddGeometry(this.refGeometry); }
                        }
                        break;
                    }
                case SketchView.EnumGeometryOperationMode.FoldingPlanar:
                case SketchView.EnumGeometryOperationMode.Polygonal:
                    {
                        // Polygonal and folding shapes take any number of points. A right click,
                        // whose point was already appended, ends the base.
                        if (e.Button == MouseButtons.Right)
                        { planarshapeReady = true; return; }
                        // The next click after a finished shape clears everything, including this
                        // click's point, and commits the previous geometry.
                        if (planarshapeReady)
                        {
                            geometryPoints_.Clear();
                            planarshapeReady = false;
                            if (this.refGeometry != null)
                            { AddGeometry(this.refGeometry); }
                        }
                        break;
                    }
            }
        }

        public void CreateRefGeometryMouseMove(Vector2d mousepos,
            SketchView.EnumGeometryOperationMode mode)
        {
            switch (mode)
            {
                case SketchView.EnumGeometryOperationMode.Cuboid:
                case SketchView.EnumGeometryOperationMode.Cylinder:
                case SketchView.EnumGeometryOperationMode.FoldingPlanar:
                case SketchView.EnumGeometryOperationMode.Polygonal:                
                    {
                        // Until the base is ready, the mouse point on the ground previews the next
                        // base vertex.
                        if (!planarshapeReady)
                        {
                            //project the mouse position onto the ground
                            Vector3d onground;
                            double t;
                            Camera.ProjectPointToPlane(mousepos,
                                this.groundPlane.center, this.groundPlane.normal,
                                out onground, out t);
                            // The cuboid's third point is constrained to the ground direction
                            // perpendicular to the first edge. With p0 (0,0,0), p1 (2,0,0) and
                            // normal (0,1,0), zaxis is (0,0,1), so a mouse point at (3,0,4)
                            // becomes (2,0,4).
                            if (mode == SketchView.EnumGeometryOperationMode.Cuboid
                                && geometryPoints_.Count == 2)
                            {
                                //give the onground position another Y value
                                Vector3d yaxis = this.groundPlane.normal;
                                Vector3d xaxis = geometryPoints_[1].pos - geometryPoints_[0].pos;
                                Vector3d zaxis = xaxis.Cross(yaxis).Normalize();
                                Vector3d vec = (onground - geometryPoints_[1].pos);
                                //Recalcualte the onground position
                                onground = geometryPoints_[1].pos + vec.Dot(zaxis) * zaxis;                                
                            }
                            CreateGeometryBase(onground, mode);
                            return;
                        }
                        else//lift the shape from the ground
                        {
                            // Once the base is ready, the mouse sets a height. The lifting point
                            // is found from the first edge and the ground normal, and its offset
                            // from the second base point is passed to CreateGeometry.
                            Vector3d oncrossingpos = GetLiftingPointPos(
                                mousepos, geometryPoints_[0].pos, geometryPoints_[1].pos, this.groundPlane.normal);
                            CreateGeometry(oncrossingpos - geometryPoints_[1].pos, mode);
                            return;
                        }
                    }
            }
        }

        #endregion

        public void SelectReferencePlaneMouseDown(MouseEventArgs e)
        {
            // A left click locks the hovered plane as the reference, but only when one is under
            // the mouse; a right click unlocks hovering.
            if (e.Button == MouseButtons.Left && this.groundPlane != null)
            {
                this.fixSelection = true;
            }
            else if (e.Button == MouseButtons.Right)
            {
                this.fixSelection = false;
            }
        }

        public void SelectReferencePlaneMouseMove(Vector2d mousepos)
        {
            if (fixSelection)
                return;
            // groundPlane is cleared before the search, so hovering over empty space leaves no
            // reference plane.
            this.groundPlane = null;
            double mindis = double.MaxValue;
            Vector2d p;
            double dis;
            foreach (ElementalGeometry g in geometryObjects)
            {
                // Among all planar elements whose screen polygon contains the mouse, the one whose
                // projected center is nearest wins, and a new Plane is built from it on each
                // improvement.
                foreach (PlanarShape3 planar in g.planarElements)
                {
                    //whether the mouse is covered                    
                    if (Utils.PointInPoly(mousepos, planar.points2))
                    {
                        p = Camera.Compute2D(planar.center);
                        dis = (p - mousepos).Length();
                        if (dis < mindis)
                        {
                            mindis = dis;
                            this.groundPlane = new Plane(planar);
                        }
                    }
                }
            }            
        }

        #region Sketch Concept

        public void ViewCandidatePlanesMouseDown(Vector2d mousepos, MouseEventArgs e)
        {
            // Pressing unlocks selection and releasing locks it, so candidate planes can only be
            // browsed while the button is down.
            fixSelection = false;
        }
        public void ViewCandidatePlanesMouseUp()
        {
            fixSelection = true;
        }
        public void EditConenctorsMouseDown(Vector2d mousedpos, MouseEventArgs e)
        {
            // The edited flag is reset on every press and set only once a drag actually moves the
            // contact.
            selectedContactEdited = false;
            if (e.Button == MouseButtons.Left)
            {
                // A left press on a hovered, unlocked contact starts a drag. With Ctrl held, a
                // clone is added and dragged instead, so the original stays where it was.
                if (this.selectedContact != null && !fixSelection)
                {
                    fixSelection = true;
                    if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                    {
                        SketchContact contactCopy = this.selectedContact.Clone() as SketchContact;
                        sketchContacts.Add(contactCopy);
                        this.selectedContact = contactCopy;
                    }
                    // The starting position is pushed here; the release handler pops this entry
                    // and replaces it.
                    string op = "edit " + selectedContact.pos2.ToString() + " ";
                    operationStack.Push(op);
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                // A right click drops the contact and unlocks hovering.
                selectedContact = null;
                fixSelection = false;
            }
        }
        public void EditConenctorsMouseMove(Vector2d prevmousepos,
            Vector2d mousepos, bool ismousedown)
        {
            // While dragging a locked contact, it moves by the step between the previous and
            // current mouse positions; without a lock, moving only updates the hovered contact.
            if (ismousedown && fixSelection)//dragging mouse
            {
                if (this.selectedContact != null)
                {
                    this.selectedContact.Translate(mousepos - prevmousepos);
                    selectedContactEdited = true;
                }
            }
            else if (!this.fixSelection)
            {
                this.SelectContactByPoint(mousepos);
            }
        }
        public void EditConenctorsMouseUp(MouseEventArgs e)
        {
            // Releasing with no contact leaves the lock and the operation stack unchanged.
            if (this.selectedContact == null) return;
            fixSelection = false;
            string op = "";
            // The entry pushed on press is popped, and a string holding only the final position is
            // pushed in its place.
            if (operationStack.Count > 0)
            {
                operationStack.Pop();
            }
            op += selectedContact.pos2.ToString();
            operationStack.Push(op);
        }
        /// <summary>
        /// Update Candidate planes and mark the sketch as active
        /// </summary>
        /// <param name="sketch"></param>
        public void UpdateSketchObjects(MeshSketchObject sketch)
        {            
            // The sketch is tagged and its candidate planes are resampled. It is then added to the
            // active set without duplicates, and the flag requests an optimization pass for the
            // view.
            sketch.TagAsUndetermined();//when object has not been drawn completely
            this.SampleSketchCandidatePlanes(sketch);//an optimization process is needed.
            //update the set
            if (!activeSketchedObjects.Contains(sketch))
                activeSketchedObjects.Add(sketch);
            //optimize for the hinges
            needOptimForView = true;
        }
        #endregion

        #region MoveSketchObjects
        public void MoveSketchObjectsMouseDown(Vector2d mousepos, MouseEventArgs e)
        {
            // The press position is kept and the mesh step is reset so a new drag starts from no
            // offset; a right press also empties the selection.
            this.mouseDownPos = mousepos;

            meshT = Matrix4d.IdentityMatrix();
            if (e.Button == MouseButtons.Right)
                this.selectedSketchObjects.Clear();
        }
        /// <summary>
        /// move a sketch according to the mouse position
        /// </summary>
        /// <param name="prevmousepos"></param>
        /// <param name="currmousepos"></param>
        public void MoveSketchObjectsMouseMove(Vector2d prevmousepos, Vector2d currmousepos)
        {
            // Moving needs a calibrated camera, a ground plane, and either selected sketches or a
            // mesh.
            if (!Camera.calibrated || groundPlane == null
                || (selectedSketchObjects.Count == 0 && mesh == null))
                return;
            // The translation axis is chosen on the first move of a drag and kept until release,
            // so the whole drag stays on one axis.
            if (this.currTranslationAxis == -1)//no translation axis selected yet
            {
                SelectTranslationAxis(currmousepos, prevmousepos);
            }
            // The matrix holds only the step between the two mouse positions and is applied on top
            // of each sketch's current state. This call also sets meshT, used below.
            Matrix4d transformationMatrix = ComputeModelTransformationFixedAxisTranslation(prevmousepos, currmousepos);
            if (selectedSketchObjects.Count > 0)
            {
                foreach (MeshSketchObject sketch in selectedSketchObjects)
                {
                    //transformation scheme:based on center translation
                    sketch.Transform(transformationMatrix);
                }
                // Hosting plane normals are corrected after all selected sketches have moved.
                RectifyPlaneNormalsToEyepos(allHostingPlanes);
            }
            if (mesh != null)
            {
                mesh.Transform(meshT);
            }
        }
        public void MoveSketchObjectsMouseUp()
        {
            // On release, the selection and its shared contacts are moved back to the origin, and
            // the axis is reset to -1 so the next drag picks a new one.
            AfterTransformSelectedObjects();
            this.rotateMetaphor = null;
            this.currTranslationAxis = -1;
            meshT = Matrix4d.IdentityMatrix();
            GLUpdate2D();
        }
        #endregion

        public void RotateSketchObjectsMouseDown(MouseEventArgs e)
        {
            // A right press clears both the selection and the rotation metaphor, which turns off
            // rotation until a new metaphor is created.
            if(e.Button == MouseButtons.Right)
            {
                this.selectedSketchObjects.Clear();
                this.rotateMetaphor = null;
            }
        }
        public void RotateSketchObjectsMouseMove(Vector2d prevmousepos, Vector2d currmousepos)
        {
            // Rotation needs a metaphor created beforehand by CreateRotationalMetaphor or
            // CreateHingeRotationalMetaphor.
            if (!Camera.calibrated || groundPlane == null
                || selectedSketchObjects.Count == 0
                || rotateMetaphor==null)
                return;
            Vector3d prevOnGround = Camera.ProjectPointToPlane(prevmousepos, groundPlane.center, groundPlane.normal);
            Vector3d currOnGround = Camera.ProjectPointToPlane(currmousepos, groundPlane.center, groundPlane.normal);
            // The metaphor turns the two ground points into the rotation for this step only, and
            // it is applied to every selected sketch.
            Matrix4d rotationMatrix = rotateMetaphor.GetRotationMatrix(prevOnGround, currOnGround);
            foreach (MeshSketchObject sketch in selectedSketchObjects)
            {
                sketch.Transform(rotationMatrix);
            }
            // Normals are corrected in a second pass, after every sketch has been transformed.
            foreach (MeshSketchObject sketch in selectedSketchObjects)
            {
                RectifyPlaneNormalsToEyepos(sketch.hostPlane);
            }
        }
        public void RotateSketchObjectsMouseUp()
        {
            AfterTransformSelectedObjects();
            this.GLUpdate2D();
        }
        /// <summary>
        /// Operations after MouseMove and MouseUp
        /// We need to put the selected sketches and their shared contacts back to the origin for candidate planes
        /// </summary>
        private void AfterTransformSelectedObjects()
        {
            // With an empty selection nothing is moved.
            if (selectedSketchObjects.Count > 0)
            {
                //We should put the sketch group to the origin for best occlusions in the candidate planes
                Sketch_Transform_to_origin(ref this.selectedSketchObjects,
                    this.invViewMatrix);
                {//find and compute connectors from the sketches
                    List<SketchContact> selectedconnectors = new List<SketchContact>();
                    // Only contacts whose partner is also selected are collected, so contacts
                    // joining a selected sketch to an unselected one stay in place. The Contains
                    // check stops a contact shared by two selected sketches from being added
                    // twice.
                    foreach (MeshSketchObject s in selectedSketchObjects)
                    {
                        foreach (SketchContact sc in s.contacts)
                        {
                            MeshSketchObject partner = sc.GetPartner(s);
                            if (selectedSketchObjects.Contains(partner))
                                if (!selectedconnectors.Contains(sc))
                                    selectedconnectors.Add(sc);
                        }
                    }
                    Contact_Transform_to_origin(ref selectedconnectors, this.invViewMatrix);
                }
            }
        }

        #region AssignRelation
        /// <summary>
        /// NonAxisAligned Gizmo to create a hinge like the axis
        /// </summary>
        /// <param name="mousedpos"></param>
        public void AssignHingeRelationMouseDown(Vector2d mousedpos)
        {
            // If a contact is hovered, a clone joins sketchContacts and becomes the temporary end
            // of the new hinge, while the hovered contact stays the first end.
            if (selectedContact != null)
            {
                SketchContact contactCopy = selectedContact.Clone() as SketchContact;
                sketchContacts.Add(contactCopy);
                this.tempContact = contactCopy;
                return;
            }
            // Otherwise both ends start as fresh unattached contacts at the click point, and
            // neither is added to sketchContacts here.
            this.selectedContact = new SketchContact((MeshSketchObject)null, (MeshSketchObject)null, mousedpos);
            this.tempContact = new SketchContact((MeshSketchObject)null, (MeshSketchObject)null, mousedpos);
        }

        public void AssignHingeRelationMouseMove(Vector2d mousepos, bool ismousedown)
        {
            if (ismousedown)
            {
                // While the button is down, the temporary end follows the mouse; otherwise moving
                // only updates the hovered contact.
                if (this.tempContact != null)
                    tempContact.pos2 = mousepos;
                return;
            }
            else
            {
                this.SelectContactByPoint(mousepos);
            }
            return;
        }
        /// <summary>
        /// Create a hinge between the selected contact and the temporary contact
        /// </summary>
        /// <param name="isHingleRotatable"></param>
        public void AssignHingeRelationMouseUp(bool isHingleRotatable)
        {
            // A hinge is created only when both ends exist. Its type follows the flag, and
            // candidate planes are updated for it.
            if (this.selectedContact != null && this.tempContact != null)
            {                
                SketchHingleType hingeType = (isHingleRotatable ?
                    SketchHingleType.Rotatable : SketchHingleType.Static);
                SketchHinge relation = new SketchHinge(selectedContact,
                    tempContact, hingeType);
                sketchHingleRelations.Add(relation);
                this.UpdateCandidatePlanes(relation);
            }           
            // Both ends are cleared and the view goes back to selection mode whether or not a
            // hinge was made.
            selectedContact = tempContact = null;
            //revert to selection mode
            parentView.SetMode(SketchView.EnumOperationMode.SelectSketchObject);
        }

        public void AssignNonAxisAlignedRefLineMouseUp()
        {
            if (this.selectedContact != null && this.tempContact != null)
            {
                //mark relevant sketches as non-axis align
                foreach (MeshSketchObject s in this.selectedSketchObjects)
                    s.isNonAxisAligned = true;
                SketchHinge relation = new SketchHinge(selectedContact,
                    tempContact, SketchHingleType.NonAxisAligned);
                sketchHingleRelations.Add(relation);
                nonAxisAlgiendHinge = relation;
            }
            // The selection is emptied and the view returns to selection mode even when no hinge
            // was made.
            selectedSketchObjects.Clear();
            selectedContact = tempContact = null;
            //revert to selection mode
            parentView.SetMode(SketchView.EnumOperationMode.SelectSketchObject);
        }
        /// <summary>
        /// Selected Sketches need to be on the ground plane
        /// </summary>
        public void CreateRotationalMetaphor()
        {
            // Needs a calibrated camera, a ground plane and at least one selected sketch. The
            // circle is built from the selection's bounding box, with a fallback on the ground
            // plane if none was set.
            if (!Camera.calibrated || groundPlane == null || selectedSketchObjects.Count == 0)
                return;
            CreateRotationalMetaphorFromSelectedSketches();
            if (this.rotateMetaphor == null)
                this.rotateMetaphor = new RotationalCircleMetaphor(groundPlane,
                    100);
        }
        /// <summary>
        /// Selected Sketches need to be on the ground plane
        /// </summary>
        public void CreateHingeRotationalMetaphor()
        {
            if (!Camera.calibrated || groundPlane == null || selectedSketchObjects.Count == 0)
                return;
            // Only the first selected sketch is used, and its hinge must be set, since both
            // contacts are read.
            MeshSketchObject selectedSketch = selectedSketchObjects[0];
            Plane hostPlane = selectedSketch.hostPlane;
            SketchHinge refLine = selectedSketch.hinge;
            // The two hinge contacts are projected onto the sketch's host plane. The circle is
            // centered at their midpoint, faces along the hinge line, and has half the hinge
            // length as its radius: ends (0,0,0) and (4,0,0) give center (2,0,0), normal (1,0,0)
            // and radius 2.
            Vector3d p1s =Camera.ProjectPointToPlane(
                refLine.contact1.pos2, hostPlane.center, hostPlane.normal);
            Vector3d p2s = Camera.ProjectPointToPlane(
                refLine.contact2.pos2, hostPlane.center, hostPlane.normal);
            Vector3d normal = (p2s - p1s).Normalize();
            Vector3d position = (p1s + p2s) * 0.5;
            rotateMetaphor = new RotationalCircleMetaphor(position, normal,
                (p1s - p2s).Length()*0.5, 100);
            if (this.rotateMetaphor == null)
                this.rotateMetaphor = new RotationalCircleMetaphor(groundPlane,
                    100);
        }
        #endregion
        /// <summary>
        /// Use the bottom face as rotation plane
        /// </summary>
        private void CreateRotationalMetaphorFromSelectedSketches()
        {
            if (selectedSketchObjects.Count == 0)
                return;
            List<Vector3d> cornerPositions = new List<Vector3d>();
            foreach (MeshSketchObject s in this.selectedSketchObjects)
            {
                // The host-plane corners of every selected sketch are collected, so the bounding
                // box spans the whole selection.
                List<Vector3d> planeCorners = new List<Vector3d>(Array.ConvertAll<Point3, Vector3d>(s.hostPlane.points, new Converter<Point3, Vector3d>(delegate(Point3 p3) {return p3.pos; })));
                cornerPositions.AddRange(planeCorners);
            }
            Cuboid boundingBox = Utils.FindBoundingBox(cornerPositions);
            PlanarShape3 planar = boundingBox.GetBottomFace();
            //transform to origin
            Matrix4d transtorigin = Matrix4d.TranslationMatrix(planar.center) * resetMatrix *
                Matrix4d.TranslationMatrix(new Vector3d() - planar.center);                      
            planar.Transform(transtorigin);            
            this.rotateMetaphor = new RotationalCircleMetaphor(planar,
                100);
            
        }
        #region SelectObject
        public void SelectSketchObjectMouseDown(Vector2d mousepos, MouseEventArgs e)
        {
            //check ctrl key
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                if (selectedSketchObjects.Contains(currentSketchObject))
                {
                    selectedSketchObjects.Remove(currentSketchObject);
                }
                currentSketchObject = null;
                return;
            }
            if (currentSketchObject == null)
                return;            
            // A left click adds the hovered sketch once, and a right click only drops the hover.
            if (e.Button == MouseButtons.Left)
            {
                if (!selectedSketchObjects.Contains(currentSketchObject))
                    selectedSketchObjects.Add(currentSketchObject);
            }
            else if (e.Button == MouseButtons.Right)
            {
                currentSketchObject = null;
            }           
        }
        public void SelectSketchObjectMouseMove(Vector2d mousepos,bool ismousedown)
        {
            // A locked selection stops hover updates.
            if (fixSelection)
                return;
            double selectRadius = drawingRadius;
            // The hover is cleared, then set to the sketch with any stroke point within
            // drawingRadius of the mouse. The break only leaves the stroke loop, so a later
            // matching sketch in meshSketchObjects replaces an earlier one.
            currentSketchObject = null;
            foreach (MeshSketchObject s in meshSketchObjects)
            {
                //check ctrl
                if ((Control.ModifierKeys & Keys.Control) == Keys.Control
                    || !selectedSketchObjects.Contains(s))
                {
                    foreach (MeshStroke stroke in s.strokes)
                    {
                        bool firstbreak = false;
                        foreach (StrokePoint sp in stroke.strokePoints)
                        {
                            {
                                double dis = (sp.pos2 - mousepos).Length();
                                if (dis < selectRadius)
                                {
                                    firstbreak = true;
                                    currentSketchObject = s;
                                    break;
                                }
                            }
                        }
                        if (firstbreak)
                            break;
                    }
                }
            }        
        }
        public void SelectSketchObjectMouseUp()
        {
            if (selectedSketchObjects.Count > 0)
            {
                // Reports the first selected sketch's index and stroke count to the console.
                System.Console.WriteLine("selected sketch index: " +
                    meshSketchObjects.IndexOf(selectedSketchObjects[0]) +
                    ", num of strokes: "
                    + selectedSketchObjects[0].strokes.Count);
            }
        }
        public void SelectSketchesByRect(Vector2d mousedpos, Vector2d mousepos)
        {
            if (fixSelection) return;
            // The two corners are sorted into a top-left point and a size, so dragging in any
            // direction gives the same rectangle; coordinates are truncated to integers.
            Vector2d minp = Vector2d.Min(mousedpos, mousepos);
            Vector2d sizep = Vector2d.Max(mousedpos, mousepos);
            sizep = sizep - minp;//width and height
            //a rectangle for selecting
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle((int)minp.x, (int)minp.y, (int)sizep.x, (int)sizep.y);
            // Without Ctrl or Shift the rectangle replaces the selection; Ctrl removes hits and
            // Shift adds them.
            if ((Control.ModifierKeys & Keys.Control) != Keys.Control
                && (Control.ModifierKeys & Keys.Shift) != Keys.Shift)
                this.selectedSketchObjects.Clear();
            foreach (MeshSketchObject s in meshSketchObjects)
            {
                foreach (MeshStroke stroke in s.strokes)
                {
                    bool firstbreak = false;
                    foreach (StrokePoint sp in stroke.strokePoints)
                    {
                        // Rectangle.Contains excludes the right and bottom edges. Once one point
                        // of a sketch is inside, its other strokes are skipped, so each sketch is
                        // handled once per call and the plain add cannot duplicate after the
                        // clear.
                        if (rect.Contains((int)(sp.pos2.x), (int)(sp.pos2.y)))
                        {
                            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            {
                                selectedSketchObjects.Remove(s);
                            }
                            else if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                            {
                                if (!selectedSketchObjects.Contains(s))
                                    selectedSketchObjects.Add(s);
                            }
                            else
                            {
                                selectedSketchObjects.Add(s);
                            }
                            firstbreak = true;
                            break;
                        }
                    }
                    if (firstbreak)
                        break;
                }
            }
        }

        public void SelectStrokesByRect(Vector2d mousedpos, Vector2d mousepos)
        {
            // Works like the sketch version but selects individual strokes: each stroke is tested
            // on its own and the break only ends the scan of its points.
            if (fixSelection) return;
            Vector2d minp = Vector2d.Min(mousedpos, mousepos);
            Vector2d sizep = Vector2d.Max(mousedpos, mousepos);
            sizep = sizep - minp;//width and height
            //a rectangle for selecting
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle((int)minp.x, (int)minp.y, (int)sizep.x, (int)sizep.y);
            if ((Control.ModifierKeys & Keys.Control) != Keys.Control
                && (Control.ModifierKeys & Keys.Shift) != Keys.Shift)
                this.selectedStrokes.Clear();
            foreach (MeshSketchObject s in meshSketchObjects)
            {
                foreach (MeshStroke stroke in s.strokes)
                {
                    foreach (StrokePoint sp in stroke.strokePoints)
                    {
                        if (rect.Contains((int)(sp.pos2.x), (int)(sp.pos2.y)))
                        {
                            // Ctrl removes hit strokes; with Shift or no modifier a hit stroke is
                            // added once.
                            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            {
                                selectedStrokes.Remove(stroke);
                            }
                            else if (!selectedStrokes.Contains(stroke))
                            {
                                selectedStrokes.Add(stroke);
                            }
                            break;
                        }
                    }
                }
            }
        }
        public void SelectSketchesByRadius(Vector2d mousepos, double radius)
        {
            // Adds to or removes from the selection without clearing it first. A sketch counts as
            // hit when any segment between two consecutive stroke points crosses the circle.
            if (fixSelection) return;
            foreach (MeshSketchObject s in meshSketchObjects)
            {
                foreach (MeshStroke stroke in s.strokes)
                {
                    bool firstbreak = false;
                    int pointNum = stroke.strokePoints.Count;
                    // A stroke with fewer than two points has no segments and can never be hit.
                    for (int i = 0; i < pointNum - 1; ++i)
                    {
                        Vector2d start = stroke.strokePoints[i].pos2;
                        Vector2d end = stroke.strokePoints[i + 1].pos2;
                        if (Utils.IsLineSegmentIntersectWithCircle(start, end, mousepos, radius))
                        {
                            // Ctrl removes the sketch; otherwise it is added once, and its
                            // remaining strokes are skipped.
                            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            {
                                selectedSketchObjects.Remove(s);
                            }
                            else if (!selectedSketchObjects.Contains(s))
                            {
                                selectedSketchObjects.Add(s);
                            }
                            firstbreak = true;
                            break;
                        }
                    }
                    if (firstbreak)
                        break;
                }
            }
        }
        public void SelectStrokesByRadius(Vector2d mousepos, double radius)
        {
            // Works like the sketch version but adds or removes single strokes, so several strokes
            // of one sketch can change in one call.
            if (fixSelection) return;
            foreach (MeshSketchObject s in meshSketchObjects)
            {
                foreach (MeshStroke stroke in s.strokes)
                {                    
                    int pointNum = stroke.strokePoints.Count;
                    for (int i = 0; i < pointNum - 1; ++i)
                    {
                        Vector2d start = stroke.strokePoints[i].pos2;
                        Vector2d end = stroke.strokePoints[i + 1].pos2;
                        if (Utils.IsLineSegmentIntersectWithCircle(start, end, mousepos, radius))
                        {
                            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            {
                                selectedStrokes.Remove(stroke);
                            }
                            else if (!selectedStrokes.Contains(stroke))
                            {
                                selectedStrokes.Add(stroke);
                            }
                            break;
                        }
                    }
                }
            }
        }
        #endregion
    }
}

/*
 * Supports interactive moving of sketch objects and lifts 2D sketches onto 3D host planes. The
 * first part picks rotation or translation axes from mouse drags and builds the gizmo geometry: a
 * 360-sample circle, arrow points and a small sliding cube whose movement gives a signed rotation
 * angle. These methods share state on the record (sceneAxis, rotationAxisCoords,
 * translationAxisCoords, cubePositions, lastCubePosition, rotationAngle), so
 * CalculateViewAxisCoords must run before FindSlidecube, and FindSlidecube before UpdateSlideCube.
 * The second part finds hinge relations between sketches. PlaneOptimization then tries every
 * combination of candidate-plane groups, ranks them by energy, applies the lowest one and copies
 * the best few into candidate views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;

namespace EvteTia
{
    public partial class ImageRecord:IDisposable
    {
        #region Manipulation


        #region IO when using axis

        /// <summary>
        /// Find the rotation axis which is closest to the moving direction.
        /// </summary>
        /// <param name="prevmousepos"></param>
        /// <param name="mousepos"></param>
        public void SelectRotationAxis_noAxes(Vector2d prevmousepos, Vector2d mousepos)
        {
            Vector2d movingDir = (mousepos - prevmousepos).Normalize();
            double minAngle = double.MaxValue;
            PlanarShape3[][] pairs = new PlanarShape3[3][];
            // Each entry holds the two opposite faces of one box axis; the screen direction of
            // axis i is the line between the projected centers of its two faces.
            pairs[0] = RoomBox.GetXPairFaces(); pairs[1] = RoomBox.GetYPairFaces(); pairs[2] = RoomBox.GetZPairFaces();
            for (int i = 0; i < 3; i++)
            {
                Vector3d c1 = pairs[i][0].center, c2 = pairs[i][1].center;
                Vector2d p1 = Camera.Project(c1.x, c1.y, c1.z).XY();
                Vector2d p2 = Camera.Project(c2.x, c2.y, c2.z).XY();
                Vector2d axisDir = (p2 - p1).Normalize();
                // Abs makes the test ignore the sign of the drag, so the angle lies in [0, π/2]. A
                // drag along the projected axis gives |dot| = 1 and angle 0. A perpendicular drag
                // gives dot 0 and angle π/2.
                double angle = Math.Acos(Math.Abs(movingDir.Dot(axisDir)));
                // Strict comparison means a tie keeps the lower axis index.
                if (angle < minAngle)
                {
                    minAngle = angle;
                    currRotationAxis = i;
                }
            }
        }

        /// <summary>
        /// Find the translation axis which is closest to the moving direction.
        /// </summary>
        /// <param name="mousepos"></param>
        /// <param name="prevmousepos"></param>
        public void SelectTranslationAxis(Vector2d mousepos, Vector2d prevmousepos)
        {
            // sceneAxis is built lazily, on the first call that needs it.
            if (sceneAxis == null)
                CalculateSceneAxis();
            double minAngle = double.MaxValue;
            Vector2d movingDir = (mousepos - prevmousepos).Normalize();
            for (int i = 0; i < 3; i++)
            {
                // Row 0 and row 1 of column i are the negative and positive ends of axis i, as
                // laid out by CalculateSceneAxis.
                Vector3d c1 = sceneAxis[0, i], c2 = sceneAxis[1, i];
                Vector2d p1 = Camera.Project(c1.x, c1.y, c1.z).ToVector2d();
                Vector2d p2 = Camera.Project(c2.x, c2.y, c2.z).ToVector2d();
                Vector2d axisDir = (p2 - p1).Normalize();
                // Same sign-agnostic angle test as in SelectRotationAxis_noAxes; the axis whose
                // projected ends line up best with the drag wins, and ties keep the lower index.
                double angle = Math.Acos(Math.Abs(movingDir.Dot(axisDir)));
                if (angle < minAngle)
                {
                    minAngle = angle;
                    currTranslationAxis = i;
                }
            }
        }

        #endregion

        #region IO when without using hard axis

        /// <summary>
        /// Calculate the points to draw the rotation and translation axes of the object to move.
        /// </summary>
        public void CalculateViewAxisCoords()
        {
            // Without a view box or any sketch there is nothing to draw, and the gizmo arrays keep
            // their previous contents.
            if (viewRoomBox == null || meshSketchObjects.Count == 0)
                return;
            // The tool center is the midpoint of the centers of planar elements 4 and 5.
            transformToolCenter = (viewRoomBox.planarElements[5].center + viewRoomBox.planarElements[4].center) / 2;
            // One tenth of the length of the sum of the two centers, which is one fifth of the
            // distance from the origin to the tool center. Example: centers (0,0,-4) and (0,0,-6)
            // give a sum of length 10, so axisLen = 1 and the tool center is (0,0,-5).
            double axisLen = (viewRoomBox.planarElements[5].center + viewRoomBox.planarElements[4].center).Length() / 10;
            // The circle is sampled 360 times, one degree apart, as 2D offsets of radius axisLen;
            // FindSlidecube later maps them into the plane perpendicular to the chosen axis.
            int nDivisions = 360;
            double theta = 2 * Math.PI / nDivisions;
            rotationAxisCoords = new double[nDivisions, 2];
            for (int i = 0; i < nDivisions; i++)
            {
                double angle = i * theta;
                rotationAxisCoords[i, 0] = axisLen * Math.Cos(angle);
                rotationAxisCoords[i, 1] = axisLen * Math.Sin(angle);
            }
            // Layout [row, axis]: row 0 is the negative end at -axisLen, rows 1, 3 and 5 are the
            // tip at +axisLen, and rows 2 and 4 are the two arrowhead side points, set back
            // cubeLen from the tip and offset by ±cubeLen.
            translationAxisCoords = new Vector3d[6, 3];
            double cubeLen = axisLen / 10;
            for (int i = 0; i < 3; i++)
            {
                translationAxisCoords[0, i][i] = -axisLen;
                for (int j = 1; j <= 5; j += 2)
                    translationAxisCoords[j, i][i] = axisLen;
                // The x and y arrows spread their side points along z; the z arrow spreads them
                // along x.
                if (i == 0)
                {
                    translationAxisCoords[2, i] = new Vector3d(axisLen - cubeLen, 0, -cubeLen);
                    translationAxisCoords[4, i] = new Vector3d(axisLen - cubeLen, 0, cubeLen);
                }
                else if (i == 1)
                {
                    translationAxisCoords[2, i] = new Vector3d(0, axisLen - cubeLen, -cubeLen);
                    translationAxisCoords[4, i] = new Vector3d(0, axisLen - cubeLen, cubeLen);
                }
                else
                {
                    translationAxisCoords[2, i] = new Vector3d(-cubeLen, 0, axisLen - cubeLen);
                    translationAxisCoords[4, i] = new Vector3d(cubeLen, 0, axisLen - cubeLen);
                }
            }
        }

        /// <summary>
        /// Moves the translation gizmo to sketchCenter. It needs sceneAxis and a 6×3
        /// translationAxisCoords to exist already.
        /// </summary>
        private void MoveObjectTranslationAxis()
        {
            for (int i = 0; i < 6; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // sceneAxis already contains the offset viewRoomBox.center.pos / 2, so halving
                    // it places each point at sketchCenter + localOffset / 2 + center / 4.
                    translationAxisCoords[i, j] = sketchCenter + sceneAxis[i, j] / 2.0;
                }
            }
        }

        private void CalculateSceneAxis()
        {
            if (viewRoomBox == null)
                return;
            double[] len = new double[3];
            // Half the distance between the centers of the two opposite faces on each axis, which
            // is the box half-extent along that axis. Example: faces at x = ±3 give len[0] = 3.
            len[0] = (viewRoomBox.GetXPairFaces()[0].center - viewRoomBox.GetXPairFaces()[1].center).Length() / 2;
            len[1] = (viewRoomBox.GetYPairFaces()[0].center - viewRoomBox.GetYPairFaces()[1].center).Length() / 2;
            len[2] = (viewRoomBox.GetZPairFaces()[0].center - viewRoomBox.GetZPairFaces()[1].center).Length() / 2;
            sceneAxis = new Vector3d[6, 3];
            // Arrowhead size is one fifth of the smallest half-extent. Example: len = {3, 2, 5}
            // gives cubeLen = 0.4.
            double cubeLen = Math.Min(Math.Min(len[0], len[1]), len[2]) / 5;
            // The per-axis row layout matches translationAxisCoords in CalculateViewAxisCoords,
            // with the box half-extent in place of a single axisLen.
            for (int i = 0; i < 3; i++)
            {
                sceneAxis[0, i][i] = -len[i];
                for (int j = 1; j <= 5; j += 2)
                    sceneAxis[j, i][i] = len[i];
                if (i == 0)
                {
                    sceneAxis[2, i] = new Vector3d(len[i] - cubeLen, 0, -cubeLen);
                    sceneAxis[4, i] = new Vector3d(len[i] - cubeLen, 0, cubeLen);
                }
                else if (i == 1)
                {
                    sceneAxis[2, i] = new Vector3d(0, len[i] - cubeLen, -cubeLen);
                    sceneAxis[4, i] = new Vector3d(0, len[i] - cubeLen, cubeLen);
                }
                else
                {
                    sceneAxis[2, i] = new Vector3d(-cubeLen, 0, len[i] - cubeLen);
                    sceneAxis[4, i] = new Vector3d(cubeLen, 0, len[i] - cubeLen);
                }
            }
            // All 18 points are shifted by half the box center.
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 3; j++)
                    sceneAxis[i, j] += viewRoomBox.center.pos / 2;
        }

        /// <summary>
        /// Each of the 18 axis points is treated as a homogeneous point with w = 1; XYZ keeps the
        /// first three components without dividing by w.
        /// </summary>
        private void TransformScenAxis(Matrix4d T)
        {
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 3; j++)
                {
                    sceneAxis[i, j] = (T * new Vector4d(sceneAxis[i, j], 1)).XYZ();
                }
        }

        /// <summary>
        /// For each of the three vanishing points, builds a segment of 2 × 60 = 120 screen units,
        /// centered on the mouse and aimed at that vanishing point. Entries 0/1, 2/3 and 4/5 are
        /// the two ends for vanishing points 0, 1 and 2.
        /// </summary>
        private void CalculateReferenceAxis(Vector2d mousepos)
        {
            double axisLength = 60.0;
            Vector2d[] vps = viewRoomBox.GetVP();
            refAxes[0] = mousepos - axisLength * ((mousepos - vps[0]).Normalize());
            refAxes[1] = mousepos + axisLength * ((mousepos - vps[0]).Normalize());
            refAxes[2] = mousepos - axisLength * ((mousepos - vps[1]).Normalize());
            refAxes[3] = mousepos + axisLength * ((mousepos - vps[1]).Normalize());
            refAxes[4] = mousepos - axisLength * ((mousepos - vps[2]).Normalize());
            refAxes[5] = mousepos + axisLength * ((mousepos - vps[2]).Normalize());

        }

        /// <summary>
        /// Caches the view box vanishing points in xyVPs.
        /// </summary>
        private void GetXYVPs()
        {
            xyVPs = viewRoomBox.GetVP();
        }

        private void UpdateViewTransformCenter(List<MeshSketchObject> sketches)
        {
            // With no sketches, sketchCenter falls back to currTransCenter, and rotationAngle is
            // left unchanged on this path.
            if (sketches == null || sketches.Count == 0)
            {
                sketchCenter = currTransCenter;
                return;
            }
            Vector3d center = new Vector3d();
            int count = 0;
            // Averages the host-plane centers of the sketches that have one. If none has a plane,
            // sketchCenter keeps its previous value.
            foreach (MeshSketchObject ms in sketches)
            {
                if (ms.hostPlane != null)
                {
                    center += ms.hostPlane.center;
                    count++;
                }
            }
            if (count > 0)
                sketchCenter = center / count;
            rotationAngle = 0;
        }

        /// <summary>
        /// Compute the cube positions along the rotation circle of the current rotation axis.
        /// </summary>
        private void FindSlidecube()
        {
            int axis = this.currRotationAxis;
            // A negative axis means no rotation axis is selected; a null circle means
            // CalculateViewAxisCoords has not produced one yet.
            if (axis < 0 || this.rotationAxisCoords == null)
                return;
            int nCubes = rotationAxisCoords.GetLength(0);
            cubePositions = new Vector3d[nCubes];
            for (int i = 0; i < nCubes; i++)
            {
                double x = rotationAxisCoords[i, 0];
                double y = rotationAxisCoords[i, 1];
                Vector3d cubePos = this.transformToolCenter;
                // The circle offset (x, y) is placed in the plane perpendicular to the axis.
                // Example: axis 2 at sample 90 gives (0, axisLen), which becomes
                // transformToolCenter + (0, axisLen, 0).
                if (axis == 0)
                    cubePos += new Vector3d(0, x, y);
                else if (axis == 1)
                    cubePos += new Vector3d(x, 0, y);
                else if (axis == 2)
                    cubePos += new Vector3d(x, y, 0);
                cubePositions[i] = cubePos;
            }
        }

        /// <summary>
        /// Puts the slide cube at the circle sample nearest the mouse on screen and turns the move
        /// from the previous sample into a signed angle around the rotation axis.
        /// </summary>
        private void UpdateSlideCube(Vector2d mousepos)
        {
            if (cubePositions == null)
                return;
            int axis = this.currRotationAxis;
            int nCubes = cubePositions.Length;
            double minDist = double.MaxValue;
            Vector3d minPoint = new Vector3d();
            Vector3d dir = new Vector3d();
            double length = 0;
            for (int i = 0; i < nCubes; i++)
            {
                Vector3d p1 = cubePositions[i];
                // The modulo wraps the last sample back to the first, so dir is always the tangent
                // toward the next sample.
                Vector3d p2 = cubePositions[(i + 1) % nCubes];
                Vector2d xy = Camera.Project(p1.x, p1.y, p1.z).ToVector2d();
                double dist = (xy - mousepos).Length();
                length += (p1 - p2).Length();
                if (dist < minDist)
                {
                    minDist = dist;
                    minPoint = p1;
                    dir = (p2 - p1).Normalize();
                }
            }

            // n is the unit vector of the rotation axis; v1 = dir × n is perpendicular to both the
            // tangent and the axis, which makes it radial in the circle plane.
            Vector3d n = new Vector3d();
            n[axis] = 1;
            Vector3d v1 = dir.Cross(n).Normalize();
            Point3[] cubePoints = new Point3[8];
            // The cube is 0.02 world units on a side, whatever axisLen is.
            double halfExtent = 0.01;
            cubePoints[0] = new Point3(minPoint + dir * halfExtent + v1 * halfExtent - n * halfExtent);
            cubePoints[1] = new Point3(minPoint + dir * halfExtent - v1 * halfExtent - n * halfExtent);
            cubePoints[2] = new Point3(minPoint - dir * halfExtent - v1 * halfExtent - n * halfExtent);
            cubePoints[3] = new Point3(minPoint - dir * halfExtent + v1 * halfExtent - n * halfExtent);
            // The top four corners are the bottom four moved 2 * halfExtent along n, which closes
            // the box.
            for (int i = 4; i < 8; i++)
                cubePoints[i] = new Point3(cubePoints[i - 4].pos + n * halfExtent * 2);

            slideCube = new Cuboid(cubePoints);

            #region Find angle from last position to the current position
            // A zero lastCubePosition is treated as having no previous position. On that first
            // call, or when the cube has not moved, the angle is 0 and only the position is
            // stored.
            if (lastCubePosition.Length() == 0 || (lastCubePosition - minPoint).Length() == 0)
            {
                lastCubePosition = minPoint;
                rotationAngle = 0;
                return;
            }
            Vector3d v2 = (minPoint - lastCubePosition).Normalize();
            Vector3d u1 = (minPoint - transformToolCenter).Normalize();
            Vector3d u2 = (lastCubePosition - this.transformToolCenter).Normalize();
            // The unsigned angle between the radius vectors to the old and new positions, in [0,
            // π]. Example: two neighbouring samples, one degree apart, give about 0.0175 rad.
            rotationAngle = Math.Abs(Math.Acos(u1.Dot(u2)));
            // u2 × v2 points along +n when the move turns counter-clockwise about n. An angle to n
            // above 90° means it points along -n, so the rotation is made negative.
            Vector3d u3 = u2.Cross(v2);
            double theta = Math.Acos(u3.Dot(n));
            if (theta > Math.PI / 2)
                rotationAngle *= -1;

            lastCubePosition = minPoint;
            // Signed angles add up in viewChangeDegree. Once the total passes 0.1 rad in either
            // direction, the background is switched off; this method never switches it back on.
            viewChangeDegree += rotationAngle;

            if (Math.Abs(viewChangeDegree) > 0.1)
                this.showBackground = false;
            #endregion
        }

        #endregion

        #endregion

        /// <summary>
        /// Determine if a sketch is hingable.
        /// A sketch is hingable is it has more than half strokes which are non-vanishing lines.
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns>if it is hingable, return the non-straigt sketching stroke which is first go through. otherwise return null.</returns>
        private MeshStroke IsHingeable(MeshSketchObject sketch)
        {
            // A sketch with fewer than two strokes never counts as hingeable.
            if (sketch.strokes.Count <= 1)
                return null;
            int count = 0;
            MeshStroke s = null;
            foreach (MeshStroke ms in sketch.strokes)
            {
                // A stroke counts as non-vanishing when its highest probability over the three
                // vanishing directions is below 0.5. The first such stroke is the one returned.
                double maxProb = 0;
                for (int i = 0; i < 3; i++)
                    maxProb = maxProb > ms.vanishingDirProb[i] ? maxProb : ms.vanishingDirProb[i];
                if (maxProb < 0.5)
                {
                    count++;
                    if (s == null)
                        s = ms;
                }
            }
            // Integer division sets the threshold to floor(n/2). Example: 5 strokes need at least
            // 2 non-vanishing strokes, and 4 strokes also need 2.
            if (count < sketch.strokes.Count / 2)
                return null;
            return s;
        }

        /// <summary>
        /// For each active hingeable sketch, takes the first contact whose partner sketch is not
        /// itself hingeable. It builds a rotatable hinge from the two ends of the sketching
        /// stroke's regression line, then breaks, so each sketch gets at most one hinge per call.
        /// </summary>
        public void EstimateHingeInfo()
        {
            if (activeSketchedObjects.Count == 0)
                return;
            foreach (MeshSketchObject ms in activeSketchedObjects)
            {
                MeshStroke sketchingStroke = IsHingeable(ms);
                if (sketchingStroke == null || sketchingStroke.contacts.Count == 0)
                    continue;
                foreach (SketchContact c in sketchingStroke.contacts)
                {
                    MeshStroke partnerStroke = c.GetPartner(sketchingStroke);
                    MeshSketchObject msPartner = partnerStroke.hostSketchObject;
                    if (IsHingeable(msPartner) != null)
                        continue;
                    Vector2d startPoint, endPoint;
                    // The regression line is oriented so that the start is the end nearer the
                    // contact's 2D position.
                    if ((sketchingStroke.regressLine.u.pos - c.pos2).Length() < (sketchingStroke.regressLine.v.pos - c.pos2).Length())
                    {
                        startPoint = sketchingStroke.regressLine.u.pos;
                        endPoint = sketchingStroke.regressLine.v.pos;
                    }
                    else
                    {
                        endPoint = sketchingStroke.regressLine.u.pos;
                        startPoint = sketchingStroke.regressLine.v.pos;
                    }
                    SketchHingleType hingleType = SketchHingleType.Rotatable;
                    ms.isHingeSketch = true;

                    // Both new contacts reference the same stroke pair; one sits at each end of
                    // the stroke, and together they define the hinge axis.
                    SketchContact contact1 = new SketchContact(ms, msPartner, sketchingStroke, partnerStroke, startPoint);
                    SketchContact contact2 = new SketchContact(ms, msPartner, sketchingStroke, partnerStroke, endPoint);

                    sketchContacts.Add(contact1);
                    sketchContacts.Add(contact2);
                    SketchHinge hinge = new SketchHinge(contact1, contact2, hingleType);
                    sketchHingleRelations.Add(hinge);

                    // The new hinge is used at once to update the candidate planes.
                    UpdateCandidatePlanes(hinge);
                    break;
                }
            }
        }

        /// <summary>
        /// Estimate the hinge relationships among mesh sketches.
        /// hinge:      Find 2 parallel sketching strokes of through one sketch. For each parallel sketching strokes, find two sketching strokes which are
        ///             connected through one contact. Take the 2 contacts as the axis line which can help refine the constraint hypothesis plane.
        /// </summary>
        public void EstimateHingeInfo_old()
        {
            if (activeSketchedObjects.Count == 0)
                return;
            
            foreach (MeshSketchObject ms in activeSketchedObjects)
            {
                // Sketches already marked as hinges are skipped.
                if (ms.isHingeSketch)
                    continue;
                MeshStroke sketchingStroke = IsHingeable(ms);
                if (sketchingStroke == null || sketchingStroke.contacts.Count == 0)
                    continue;
                int count = 0;
                List<Pair<MeshStroke, MeshStroke>> parallelStrokes = new List<Pair<MeshStroke, MeshStroke>>();
                // Enumeration runs over a snapshot, so changes to ms.contacts during the loop do
                // not invalidate it.
                List<SketchContact> tmpContacts = new List<SketchContact>(ms.contacts);
                foreach (SketchContact c in tmpContacts)
                {
                    MeshSketchObject msPartner = c.GetPartner(ms);
                    //obtain parallel sketching strokes.
                    foreach (MeshStroke mss1 in ms.strokes)
                        foreach (SketchContact tc in mss1.contacts)
                        {
                            MeshStroke mss2 = tc.GetPartner(mss1);
                            if (msPartner.strokes.Contains(mss2))
                            {
                                count++;
                                parallelStrokes.Add(new Pair<MeshStroke, MeshStroke>(mss1, mss2));
                            }
                        }
                    // At least two stroke contacts must link the sketches before a hinge is
                    // considered.
                    if (count < 2 || parallelStrokes.Count == 0)
                        continue;
                    // A partner that is undetermined and hingeable is skipped.
                    if (!msPartner.determined && IsHingeable(msPartner) != null)
                        continue;
                    bool isValidHinge = false;
                    double minAngle = double.MaxValue;
                    Vector2d startPoint = new Vector2d(), endPoint = new Vector2d();
                    List<Vector2d> tmpPoints = new List<Vector2d>();
                    foreach (Pair<MeshStroke, MeshStroke> pair in parallelStrokes)
                    {
                        Point2 intersectionPoint = FindSketchObjectIntersectingPoint(pair.Item1, pair.Item2);

                        Vector2d u1 = pair.Item1.regressLine.u.pos;
                        Vector2d v1 = pair.Item1.regressLine.v.pos;
                        Vector2d u2 = pair.Item2.regressLine.u.pos;
                        Vector2d v2 = pair.Item2.regressLine.v.pos;


                        // Each regression line is reoriented so that u is the end nearer the
                        // intersection point of the pair, which makes the directions l1 and l2
                        // comparable.
                        if ((intersectionPoint.pos - v1).Length() < (intersectionPoint.pos - u1).Length())
                        {
                            u1 = pair.Item1.regressLine.v.pos;
                            v1 = pair.Item1.regressLine.u.pos;
                        }
                        if ((intersectionPoint.pos - v2).Length() < (intersectionPoint.pos - u2).Length())
                        {
                            u2 = pair.Item2.regressLine.v.pos;
                            v2 = pair.Item2.regressLine.u.pos;
                        }
                        Vector2d l1 = (v1 - u1).Normalize();
                        Vector2d l2 = (v2 - u2).Normalize();

                        // The pair with the smallest angle between its oriented directions wins.
                        // Each time the minimum improves, the start point of that pair is recorded
                        // in tmpPoints.
                        double angle = Math.Acos(l1.Dot(l2));
                        if (angle < minAngle)
                        {
                            minAngle = angle;
                            startPoint = u1; endPoint = v1;
                            isValidHinge = true;
                            tmpPoints.Add(u1);
                        }
                    }
                    // If the minimum improved at least twice, the hinge axis becomes the first two
                    // recorded start points instead of the best pair's segment.
                    if (tmpPoints.Count >= 2)
                    {
                        startPoint = tmpPoints[0];
                        endPoint = tmpPoints[1];
                    }

                    if (isValidHinge)
                    {
                        SketchHingleType hingleType = SketchHingleType.Rotatable;
                        ms.isHingeSketch = true;

                        SketchContact contact1 = new SketchContact(ms, msPartner, startPoint);
                        SketchContact contact2 = new SketchContact(ms, msPartner, endPoint);

                        sketchContacts.Add(contact1);
                        sketchContacts.Add(contact2);
                        SketchHinge hinge = new SketchHinge(contact1, contact2, hingleType);
                        sketchHingleRelations.Add(hinge);

                        UpdateCandidatePlanes(hinge);
                        // Only one hinge is built per sketch, so the loop over partners stops
                        // here.
                        break;
                    }
                }
            }
        }

        #region Candidate Views

        /// <summary>
        /// If a view is not active, refresh it.
        /// </summary>
        public void RefreshCandidatViews()
        {
            // Nothing happens when no candidate views exist.
            if (candviews != null)
                foreach (CandidateView cand in candviews)
                    cand.Refresh();
        }

        #endregion

        #region new 3D vp method

        /// <summary>
        /// Removes trivial strokes, samples candidate planes for the sketches that need them and
        /// reduces those candidates. It then runs the axis-aligned, non-axis-aligned and hinge
        /// stages in that order, and finally rebuilds host planes, hulls, canvases and textures.
        /// </summary>
        public void PlaneOptimization_old()
        {
            RemoveTrivialStrokes();
            useOld = true;
            enumerate = false;
            List<MeshSketchObject> need_optiom_sketches = NeedAdaptiveOptimization();
            if (need_optiom_sketches.Count > 0)
            {
                int i;
                foreach (MeshSketchObject sketch in need_optiom_sketches)
                {
                    sketch.candidatePlanes = new List<Plane>();
                    SampleSketchCandidatePlanes_old(sketch);
                    // When the old sampler finds no plane, all of the new sampler's groups are
                    // flattened into one candidate list.
                    if (sketch.candidatePlanes.Count == 0)
                    {
                        SampleSketchCandidatePlanes(sketch);
                        sketch.candidatePlanes = new List<Plane>();
                        for (i = 0; i < sketch.candidatePlaneGroups.Count; i++)
                        {
                            sketch.candidatePlanes.AddRange(sketch.candidatePlaneGroups[i]);
                        }
                    }
                }
                ReduceSketchesCandidatePlanes_old(need_optiom_sketches);
            }

            Console.WriteLine("------------------ stage 1: axis-aligned optimization -------------------");
            AxisAlignedPlaneOptimization(need_optiom_sketches, true);
            Console.WriteLine("done");
            Console.WriteLine("------------------ stage 2: non axis-aligned optimization ---------------");
            NonAxisAlignedPlaneOptimization();
            Console.WriteLine("done");
            Console.WriteLine("------------------ stage 3: rotational hinge optimization ---------------");
            RotationalHingePlaneOptimization(need_optiom_sketches);
            Console.WriteLine("done");
            GetAllHostingPlanes();
            GetAllSketchesConvexHull();
            GetAllSketchesDrawingCanvas();
            BindTexturesToSketchDrawingCanvases();
            BindTextureToTriangleFace(CanvasTextureId);
        }

        public void PlaneOptimization()
        {
            // sketches is the same list object as activeSketchedObjects, so every RemoveAt below
            // also removes the sketch from the active list.
            List<MeshSketchObject> sketches = activeSketchedObjects;
            List<SketchContact> contacts = new List<SketchContact>();

            useOld = false;

            for (int i = 0; i < sketches.Count; i++ )
            {
                MeshSketchObject ms = sketches[i];
                // An excluded sketch leaves the active list and stays unlifted, as in
                // NeedAdaptiveOptimization.
                if (ms.excludeFromOptimization)
                {
                    sketches.RemoveAt(i);
                    // Stepping i back keeps the index on the element that moved into the removed
                    // slot.
                    i--;
                    continue;
                }
                SampleSketchCandidatePlanes(ms);
                // A sketch for which no candidate group can be sampled is deleted from the scene,
                // not just skipped.
                if (ms.candidatePlaneGroups.Count == 0)
                {
                    Console.WriteLine("Wrong candidate plane group.");
                    sketches.RemoveAt(i);
                    i--;
                    DeleteSketchObject(ms);
                    continue;
                }
                // The first group serves as the default candidate list before the combinations are
                // enumerated.
                ms.candidatePlanes = ms.candidatePlaneGroups[0];
            }

            foreach (MeshSketchObject ms in sketches)
            {
                foreach (SketchContact c in ms.contacts)
                {
                    // A contact between two sketches appears in both of their lists, so it is
                    // added only once. A contact with an excluded sketch is left out, as in
                    // GetAxisAlignedSketchesToOptimize.
                    if (!contacts.Contains(c) &&
                        !c.sketch1.excludeFromOptimization && !c.sketch2.excludeFromOptimization)
                        contacts.Add(c);
                }
            }

            Console.WriteLine("#of sketches " + sketches.Count);


            // index[k] holds the group chosen for sketches[k] during the recursive enumeration.
            int[] index = new int[sketches.Count];

            GetAllCandidatePlanes(sketches);
            List<double> energies = new List<double>();
            List<int> removeContact = new List<int>();
            List<List<Plane>> candidates = new List<List<Plane>>();
            if (sketches.Count > 0)
            {
                // After the enumeration, candidates is ordered by ascending energy, holds at most
                // SketchView.nCandidates + 1 entries, and lists planes in the order of sketches.
                CombinationOfHostingPlanes(sketches, contacts, 0, ref index, ref energies, ref removeContact, ref candidates);
            }
            else
            {
                // Because sketches and activeSketchedObjects are the same list, this call receives
                // that same empty list.
                RotationalHingePlaneOptimization(activeSketchedObjects);
            }


            if (candidates.Count > 0)
            {
                #region Set planes and sketches

                #region set the selected (optimal) hosting planes to the sketches
                // meshSketchObjects is reordered: sketches outside this optimization come first,
                // then the optimized ones in the order of sketches. The candidate view code below
                // relies on that order through nBack.
                List<MeshSketchObject> tmpSketches = new List<MeshSketchObject>();
                foreach (MeshSketchObject s in this.meshSketchObjects)
                {
                    if (!sketches.Contains(s))
                        tmpSketches.Add(s);
                }
                tmpSketches.AddRange(sketches);
                for (int i = 0; i < sketches.Count; i++)
                {
                    MeshSketchObject ms = sketches[i];
                    // candidates[0] has the lowest energy, and its entry i belongs to sketches[i].
                    ms.hostPlane = candidates[0][i];
                    ms.hostPlane.hostSketch = ms;
                    Plane host = ms.hostPlane;
                    ProjectMeshSketchObject2Plane(ms, host.center, host.normal);
                    ms.TagAsDetermined();
                    host.ShrinkToSketch(ms, 1f);
                }

                if (removeContact.Count > 0 && removeContact[0] >= 0 && removeContact[0] < contacts.Count)
                {
                    SketchContact sc = contacts[removeContact[0]];
                    if (this.sketchContacts.Contains(sc))
                        DeleteSketchContact(sc);
                    RemoveAContact(contacts, 0);
                }

                // Each contact gets two 3D points, made by projecting its 2D position onto each of
                // its two sketches' host planes.
                foreach (SketchContact sc in contacts)
                {
                    sc.pos3 = new Vector3d[2];
                    sc.pos3[0] = Camera.ProjectPointToPlane(sc.pos2, sc.sketch1.hostPlane.center, sc.sketch1.hostPlane.normal);
                    sc.pos3[1] = Camera.ProjectPointToPlane(sc.pos2, sc.sketch2.hostPlane.center, sc.sketch2.hostPlane.normal);
                }
                this.meshSketchObjects = tmpSketches;
                #endregion

                #region set candidates
                if (this.candviews != null)
                {
                    // All views are cleared first, so views beyond the number of candidates show
                    // no sketches.
                    int nCandidates = Math.Min(candidates.Count, SketchView.nCandidates);
                    foreach (CandidateView cand in this.candviews)
                        cand.sketches = new List<MeshSketchObject>();
                    for (int r = 0; r < nCandidates; r++)
                    {
                        CandidateView cand = candviews[r];
                        List<Plane> hostPlanes = new List<Plane>();
                        // The first nBack sketches, which were not optimized, keep their current
                        // planes; the rest take the planes of candidate r.
                        int nBack = meshSketchObjects.Count - sketches.Count;
                        for (int k = 0; k < nBack; k++)
                        {
                            hostPlanes.Add(meshSketchObjects[k].hostPlane);
                        }
                        for (int k = nBack; k < meshSketchObjects.Count; k++)
                        {
                            hostPlanes.Add(candidates[r][k - nBack]);
                        }
                        cand.active = false;
                        AssignCandView(cand, hostPlanes, this.meshSketchObjects, this.sketchContacts, this.sketchHingleRelations);
                    }
                    // The first view matches candidates[0], which has already been applied to the
                    // scene, so it is shown as the active one.
                    candviews[0].BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
                    candviews[0].active = true;
                }
                #endregion
                #endregion
            }

            #region Check for the final result.
            // Any active sketch that ended with a host plane is tagged as determined; a sketch
            // still undetermined is deleted.
            for (int i = 0; i < activeSketchedObjects.Count; i++)
            {
                MeshSketchObject ms = activeSketchedObjects[i];
                if (ms.hostPlane != null)
                    ms.TagAsDetermined();
                if (!ms.determined)
                {
                    Console.WriteLine("Not optimized.");
                    DeleteSketchObject(ms);
                    i--;
                }
            }
            foreach (SketchContact sc in contacts)
                sc.TagDetermined();

            // Every stroke is reset to style 0 before the geometry and textures are rebuilt.
            UpdateStrokeStyle();

            GetAllHostingPlanes();
            GetAllSketchesConvexHull();
            GetAllSketchesDrawingCanvas();
            BindTexturesToSketchDrawingCanvases();
            BindTextureToTriangleFace(CanvasTextureId);
            #endregion
        }

        private void UpdateStrokeStyle()
        {
            foreach (MeshSketchObject ms in this.meshSketchObjects)
            {
                foreach (MeshStroke s in ms.strokes)
                    s.ChangeStrokeStyle(0);
            }
        }

        /// <summary>
        /// Recursive enumeration over one candidate group per sketch. The leaves number the product
        /// of the group counts; example: 3 sketches with 2, 3 and 2 groups give 12 leaves. Each
        /// leaf runs both optimization stages on its combination and records the result if it ranks
        /// among the lowest energies.
        /// </summary>
        private void CombinationOfHostingPlanes(List<MeshSketchObject> sketches, List<SketchContact> contacts, int curr, ref int[] index, ref List<double> energies, ref List<int> removeContact, ref List<List<Plane>> candidates)
        {
            if (curr == sketches.Count)
            {
                List<Plane> hostPlanes = new List<Plane>();
                for (int i = 0; i < sketches.Count; i++)
                {
                    // Assigning the chosen group to candidatePlanes is what the two optimization
                    // calls below read.
                    sketches[i].candidatePlanes = sketches[i].candidatePlaneGroups[index[i]];
                    hostPlanes.AddRange(sketches[i].candidatePlanes);
                }
                AxisAlignedPlaneOptimization(sketches, false);
                RotationalHingePlaneOptimization(sketches);

                ComputeCombinationEnergy(sketches, contacts, index);
                // The energy of a combination is the sum of the axis-aligned and rotational MRF
                // energies set by ComputeCombinationEnergy.
                double e = e_mrf_axis + e_mrf_rot;

                List<Plane> planes = new List<Plane>();
                foreach (MeshSketchObject ms in sketches)
                {
                    // Each host plane is stored as a Copy, in the order of sketches, so that entry
                    // i belongs to sketches[i].
                    planes.Add(ms.hostPlane.Copy());
                }

                #region Save planes.
                // Insertion keeps energies in ascending order, with a new value placed before
                // existing equal ones. Example: [1.0, 3.0] with e = 2.0 stops at index 0 and
                // inserts at 1, giving [1.0, 2.0, 3.0].
                int indexInsert = energies.Count - 1;
                for (; indexInsert >= 0; indexInsert--)
                {
                    if (e > energies[indexInsert])
                        break;
                }
                energies.Insert(indexInsert + 1, e);
                candidates.Insert(indexInsert + 1, planes);

                // One entry is added per leaf, so removing a single tail entry keeps the list at
                // nCandidates + 1.
                if (energies.Count > SketchView.nCandidates + 1)
                {
                    energies.RemoveAt(SketchView.nCandidates + 1);
                    candidates.RemoveAt(SketchView.nCandidates + 1);
                }
                #endregion
            }
            else
                for (int i = 0; i < sketches[curr].candidatePlaneGroups.Count; i++)
                {
                    // index[curr] is fixed before recursing; deeper levels overwrite only later
                    // entries.
                    index[curr] = i;
                    CombinationOfHostingPlanes(sketches, contacts, curr + 1, ref index, ref energies, ref removeContact, ref candidates);
                }
        }

        public void AssignCandView(CandidateView cand, List<Plane> hostPlanes, List<MeshSketchObject> sketches, List<SketchContact> contacts, List<SketchHinge> hinges)
        {
            // Binds the view to this record, builds copies of the sketches lifted onto hostPlanes,
            // then moves sketches and contacts with invViewMatrix and marks every copied contact
            // as determined.
            cand.SetImageRecord(this);

            CopySketches(ref cand.sketches, ref cand.contacts, ref cand.hinges, hostPlanes, sketches, contacts, hinges);
            Sketch_Transform_to_origin(ref cand.sketches, this.invViewMatrix);

            Contact_Transform_to_origin(ref cand.contacts, this.invViewMatrix);

            TransformObjects(false, invViewMatrix, ref cand.sketches, ref cand.contacts);

            foreach (SketchContact sc in cand.contacts)
            {
                sc.TagDetermined();
            }
        }

        /// <summary>
        /// Copy a list of sketches, a list of hinges and a list of contacts.
        /// </summary>
        /// <param name="ori_sketches"></param>
        /// <param name="ori_contacts"></param>
        /// <param name="ori_hinges"></param>
        /// <param name="hostPlanes"></param>
        /// <param name="sketches"></param>
        /// <param name="contacts"></param>
        /// <param name="hinges"></param>
        public void CopySketches(ref List<MeshSketchObject> ori_sketches, ref List<SketchContact> ori_contacts, ref List<SketchHinge> ori_hinges, List<Plane> hostPlanes, List<MeshSketchObject> sketches, List<SketchContact> contacts, List<SketchHinge> hinges)
        {
            // Each sketch is rebuilt from clones of its strokes. A fixed point is copied only when
            // both the point and its plane are present.
            ori_sketches = new List<MeshSketchObject>();
            foreach (MeshSketchObject ms in sketches)
            {
                List<MeshStroke> ori_strokes = new List<MeshStroke>();

                foreach (MeshStroke s in ms.strokes)
                {
                    ori_strokes.Add(s.Clone() as MeshStroke);
                }
                MeshSketchObject tmpMs = new MeshSketchObject(ori_strokes);
                if (ms.fixedPoint != null && ms.fixePointPlane != null)
                {
                    StrokePoint newFp = new StrokePoint(ms.fixedPoint.pos2);
                    newFp.pos3 = new Vector3d(ms.fixedPoint.pos3);
                    tmpMs.fixedPoint = newFp;
                    tmpMs.fixePointPlane = ms.fixePointPlane.Copy();
                }
                ori_sketches.Add(tmpMs);
            }

            // hostPlanes[i] must match sketches[i] by position. A sketch without a plane is copied
            // unlifted.
            for (int i = 0; i < ori_sketches.Count; i++)
            {
                MeshSketchObject ms = ori_sketches[i];
                // hostPlanes[i] must match sketches[i] by position. A sketch without a plane is
                // copied unlifted.
                if (hostPlanes[i] == null)
                    continue;
                ms.hostPlane = hostPlanes[i].Copy();
                ProjectMeshSketchObject2Plane(ms, ms.hostPlane.center, ms.hostPlane.normal);
                ms.hostPlane.hostSketch = ms;
                ms.TagAsDetermined();
                // Candidate normals are copied one by one, so the source sketch must have a
                // candidatePlaneNormals array.
                ms.candidatePlaneNormals = new Vector3d[sketches[i].candidatePlaneNormals.Length];
                for (int j = 0; j < sketches[i].candidatePlaneNormals.Length; j++ )
                    ms.candidatePlaneNormals[j] = new Vector3d(sketches[i].candidatePlaneNormals[j]);

            }
            ori_contacts = new List<SketchContact>();
            foreach (SketchContact c in contacts)
            {
                MeshSketchObject ms1 = c.sketch1, ms2 = c.sketch2;
                // Contacts are remapped to the copies by list position. The first contact whose
                // sketch is not in the list stops the copying of all remaining contacts.
                int i1 = sketches.IndexOf(ms1), i2 = sketches.IndexOf(ms2);
                if (i1 == -1 || i2 == -1)
                {
                    Console.WriteLine("Wrong index.");
                    break;
                }
                MeshSketchObject tmpSketch1 = ori_sketches[i1], tmpSketch2 = ori_sketches[i2];
                SketchContact tmpContact = null;
                // When both strokes are found, the contact links the cloned strokes at the same
                // indices; otherwise it links only the two sketches.
                int t1 = ms1.strokes.IndexOf(c.stroke1); int t2 = ms2.strokes.IndexOf(c.stroke2);
                if (t1 != -1 && t2 != -1)
                    tmpContact = new SketchContact(tmpSketch1, tmpSketch2, tmpSketch1.strokes[t1], tmpSketch2.strokes[t2], new Vector2d(c.pos2));
                else
                    tmpContact = new SketchContact(tmpSketch1, tmpSketch2, new Vector2d(c.pos2));
                ori_contacts.Add(tmpContact);
            }

            ori_hinges = new List<SketchHinge>();
            foreach (SketchHinge h in hinges)
            {
                SketchContact c1 = h.contact1, c2 = h.contact2;
                // Hinges are remapped through the positions of their contacts, and the first
                // unmatched hinge stops the loop.
                int i1 = contacts.IndexOf(c1), i2 = contacts.IndexOf(c2);
                if (i1 == -1 || i2 == -1)
                {
                    Console.WriteLine("Wrong index.");
                    break;
                }
                SketchHinge tmpHinge = new SketchHinge(ori_contacts[i1], ori_contacts[i2], h.hingleType);
                ori_hinges.Add(tmpHinge);
                // The hinged side is sketch1 when it carries the hinge flag, otherwise sketch2;
                // its copy gets the flag and a link to the copied hinge.
                MeshSketchObject hingedSketch = h.sketch1.isHingeSketch ? h.sketch1 : h.sketch2;
                int index = sketches.IndexOf(hingedSketch);
                ori_sketches[index].isHingeSketch = true;
                ori_sketches[index].hinge = tmpHinge;
            }
        }
        #endregion

    }
}

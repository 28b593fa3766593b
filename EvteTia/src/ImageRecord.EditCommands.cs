/*
 * Editing commands for an image record's sketch. They pick and split strokes, pin a fixed point,
 * build a clipped canvas polygon from clicked vertices, and extrude strokes into folded surfaces
 * or cylinder chains. They also add lights and compute a transform that turns the ground plane
 * toward the viewer. Several commands act on selection state left by earlier calls:
 * SelectStrokePoint sets what DividStroke and AssignFixedPoint use, and
 * SelectPolygonVertexMouseMove sets the hover vertex that SelectPolygonVertexMouseUp records or
 * consumes. Built surfaces are moved by invViewMatrix and textured through
 * BindTextureToTriangleFace with CanvasTextureId.
 */
using System;
using System.Collections.Generic;
using MyGeometry;
using System.Windows.Forms;
using System.Drawing;
using Tao.OpenGl;

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        /// <summary>
        /// BasicSketch has no explicit value, so it follows PencilSketch as 2.
        /// </summary>
        public enum SketchStyleMode { Original=0, PencilSketch=1, BasicSketch };

        /// <summary>
        /// Builds a transform that turns the scene so the ground plane faces the eye and stores it
        /// in currTransformation; the camera itself is not moved.
        /// </summary>
        public void FlyCamera2Canvas()
        {
            // Without a plane or camera the method returns and currTransformation keeps its
            // previous value.
            if (groundPlane == null || Camera == null)
                return;

            Vector3d curPlanePos = groundPlane.center;
            Vector3d curPlaneNormal = groundPlane.normal;
            Vector3d curCameraPos = Camera.GetEyePosition();

            Vector3d lookDirection = Camera.GetDirection().Normalize();
            // Direction from the eye to the plane center; the first rotation pivots about the eye,
            // about the common perpendicular of this and the view direction, by the angle between
            // them.
            Vector3d meshNormalDirection = (curPlanePos - curCameraPos).Normalize();
            var merge_matrix = Matrix4d.IdentityMatrix();
            Vector3d axis = meshNormalDirection.Cross(lookDirection).Normalize();
            // Parallel directions give a zero cross product; when normalizing it yields NaN, the
            // first rotation is skipped and merge_matrix stays the identity.
            if (!double.IsNaN(axis.x))
            {
                double cos_theta = meshNormalDirection.Dot(lookDirection);
                double theta = Math.Acos(cos_theta);
                var m1 = Matrix4d.TranslationMatrix(new Vector3d() - curCameraPos);
                var m2 = Matrix4d.TranslationMatrix(curCameraPos);
                Matrix4d rotation_matrix = Matrix4d.RotationMatrix(axis, theta);
                // Translating the eye to the origin, rotating, then translating back makes the eye
                // the pivot.
                merge_matrix = m2 * rotation_matrix * m1;
            }

            // The normal is carried with w = 0 so translation does not touch it, while the plane
            // center uses w = 1 and follows the full transform.
            Vector3d rotatedup = (merge_matrix * new Vector4d(curPlaneNormal, 0)).XYZ().Normalize();
            curPlanePos = (merge_matrix * new Vector4d(curPlanePos, 1)).XYZ();

            // The reversed view direction points back at the eye; flipping the normal into the
            // same half-space keeps the second rotation angle at most 90 degrees.
            lookDirection = new Vector3d() - lookDirection;
            if (rotatedup.Dot(lookDirection) < 0)
                rotatedup = new Vector3d() - rotatedup;

            Vector3d axis2 = rotatedup.Cross(lookDirection).Normalize();
            // If the normal already lines up with the reversed view direction the axis is NaN and
            // no second rotation is added.
            if (!double.IsNaN(axis2.x))
            {
                double cos_theta = rotatedup.Dot(lookDirection);
                double theta = Math.Acos(cos_theta);
                Matrix4d m1 = Matrix4d.TranslationMatrix(new Vector3d() - curPlanePos);
                Matrix4d m2 = Matrix4d.TranslationMatrix(curPlanePos);
                var rmatrix = Matrix4d.RotationMatrix(axis2, theta);
                // The second rotation pivots about the already moved plane center and is applied
                // after the first.
                merge_matrix = m2 * rmatrix * m1 * merge_matrix;
            }

            currTransformation = merge_matrix;

        }
        //select  a point on stroke
        public void SelectStrokePoint(Vector2d mousepos)
        {
            // Scans every point of every stroke of every sketch object for the smallest screen
            // distance to mousepos; ties keep the first point found because the test is strict.
            double min_dist = double.MaxValue;
            currSelectedStroke = null;
            currSelectedStrokePointIndex = -1;
            currentSketchObject = null;
            foreach (var sketchobject in meshSketchObjects)
            {
                foreach (var stroke in sketchobject.strokes)
                {
                    int index = 0;                   
                    foreach (var point in stroke.strokePoints)
                    {
                        double dist = (point.pos2 - mousepos).Length();
                        if(dist<min_dist)
                        {
                            min_dist = dist;
                            currentSketchObject = sketchobject;
                            currSelectedStroke = stroke;
                            currSelectedStrokePointIndex = index;
                        }
                        index++;
                    }
                }
            }

            // A best match farther than 50 units clears the selection, as does an empty scene,
            // since min_dist stays at MaxValue; a nearest point at 30 is kept, one at 60 is
            // dropped.
            if (min_dist > 50)
            {
                currentSketchObject = null;
                currSelectedStroke = null;
                currSelectedStrokePointIndex = -1;
            }
        }

        /// <summary>
        /// Splits the selected stroke at the selected point into two strokes with the same size2,
        /// replaces it in its sketch object, and clears the selection.
        /// </summary>
        public void DividStroke()
        {
            if (currentSketchObject != null && currSelectedStroke != null && currSelectedStrokePointIndex != -1)
            {
                // The last point cannot be a split point; with 5 points, indices 0 to 3 are
                // accepted, and index 2 gives halves of points 0-2 and 2-4.
                if (currSelectedStrokePointIndex > currSelectedStroke.strokePoints.Count - 2)
                {
                    Console.WriteLine("cannot divide a stroke into points < 2");
                    return;
                }
                List<Vector2d> pointset1=new List<Vector2d>();
                List<Vector2d> pointset2=new List<Vector2d>();
                List<Vector2d> all2dpoint=currSelectedStroke.Get2DPoints();
                pointset1.AddRange(all2dpoint.GetRange(0,currSelectedStrokePointIndex+1));
                // Both halves keep the split point: the first has index+1 points, the second the
                // rest up to the last point of the original stroke.
                pointset2.AddRange(all2dpoint.GetRange(currSelectedStrokePointIndex,all2dpoint.Count-currSelectedStrokePointIndex));
                MeshStroke newstroke1=new MeshStroke(pointset1, currSelectedStroke.size2);
                MeshStroke newstroke2 = new MeshStroke(pointset2, currSelectedStroke.size2);
                // Vanishing information is computed for each new stroke rather than carried over
                // from the stroke being removed.
                AssociateStrokeVanishingInfo(newstroke1);
                AssociateStrokeVanishingInfo(newstroke2);
 
                int index = currentSketchObject.strokes.IndexOf(currSelectedStroke);
                currentSketchObject.AddStroke(newstroke1);
                currentSketchObject.AddStroke(newstroke2);
                // The original stroke is deleted only after both halves are added, and then
                // candidate planes are resampled for the changed sketch object.
                DeleteMeshStroke(currSelectedStroke);
                SampleSketchCandidatePlanes(currentSketchObject);
                currSelectedStroke = null;
                currentSketchObject = null;
                currSelectedStrokePointIndex = -1;
            }        
        }

        /// <summary>
        /// Pins the selected stroke point as the current sketch object's fixed point and finds its
        /// 3D position on a new plane built from groundPlane.
        /// </summary>
        public void AssignFixedPoint()
        {
            if (groundPlane == null)
            {
                Console.WriteLine("no reference plane selected!");
                return;
            }

            if (currentSketchObject != null && currSelectedStroke != null && currSelectedStrokePointIndex != -1)
            {
                currentSketchObject.fixedPoint = new StrokePoint(currSelectedStroke.strokePoints[currSelectedStrokePointIndex].pos2);
                // Every call appends to allFixedPoint, while the sketch object keeps only the
                // latest fixed point, so repeated calls leave earlier entries in the list.
                allFixedPoint.Add(currentSketchObject.fixedPoint);
                currentSketchObject.fixePointPlane = new Plane(groundPlane);
                // pos3 is found on the stored fixePointPlane, not on groundPlane directly.
                currentSketchObject.fixedPoint.pos3 = ProjectPointToPlane(currentSketchObject.fixedPoint.pos2, currentSketchObject.fixePointPlane.center, currentSketchObject.fixePointPlane.normal);
                Console.WriteLine("fixed point assigned!");
            }  
        }

        /// <summary>
        /// Deletes the selected contact and ends the fixed selection; selectedContact is passed on
        /// without a null check here.
        /// </summary>
        public void DeleteCurrentSelected()
        {
            DeleteSketchContact(selectedContact);
            selectedContact = null;
            fixSelection = false;
        }

        /// <summary>
        /// Unlike ReleaseSelection, this also clears the selected strokes and the current sketch
        /// object, but leaves selectedContact as it is.
        /// </summary>
        public void ReleaseFixSelection()
        {
            fixSelection = false;
            selectedSketchObjects.Clear();
            selectedStrokes.Clear();
            currentSketchObject = null;
        }

        /// <summary>
        /// Leaves fixSelection, the selected strokes and the current sketch object unchanged.
        /// </summary>
        public void ReleaseSelection()
        {
            selectedContact = null;
            selectedSketchObjects.Clear();
        }

        /// <summary>
        /// Snaps mousepos to the nearest outline vertex, outline edge or stroke point of the first
        /// selected object's host plane and returns a 3D point; needs at least one selected object
        /// with a host plane.
        /// </summary>
        public Vector3d SelectPolygonVertex(Vector2d mousepos)
        {
            double threshold = 10;
            var currShape=selectedSketchObjects[0];
            int outlinePointCount = currShape.hostPlane.points.Length;
            // The 2D outline positions are computed on demand the first time and reused afterward.
            if (currShape.hostPlane.points2 == null)
                Compute2D(currShape.hostPlane);
            
            double min_distance = double.MaxValue;
            Vector3d selectedPoint = new Vector3d();
            // Pass one checks the outline vertices, and a hit returns the vertex's 3D position.
            for (int i = 0; i < outlinePointCount; i++)
            {
                var p = currShape.hostPlane.points2[i];
                double dist = (p.pos - mousepos).Length();
                if (dist < min_distance)
                {
                    selectedPoint = currShape.hostPlane.points[i].pos;
                    min_distance = dist;
                }
            }

            // Pass two checks each outline edge, wrapping from the last vertex back to the first;
            // a closer edge gives the foot of the mouse on that edge's line, mapped onto the host
            // plane.
            for (int i = 0; i < outlinePointCount; i++)
            {
                var u = currShape.hostPlane.points2[i];
                var v = currShape.hostPlane.points2[(i + 1) % outlinePointCount];
                double dist = Utils.PointTolineSegmentDistance2(mousepos, u.pos, v.pos);
                var dirvector = (v.pos - u.pos).Normalize();
                var pudir = mousepos - u.pos;
                var proj = u.pos + pudir.Dot(dirvector) * dirvector;
                if (dist < min_distance)
                {
                    min_distance = dist;
                    selectedPoint = ProjectPointToPlane(proj, currShape.hostPlane.center, currShape.hostPlane.normal);
                }
            }


            //snap to mesh vertex
            foreach (var stroke in currShape.strokes)
            {
                // Pass three checks stroke points; each pass replaces the candidate only when
                // strictly closer, so a stroke point wins only over a farther vertex or edge.
                for (int i = 0; i < stroke.strokePoints.Count; i++)
                {
                    Vector2d point = stroke.strokePoints[i].pos2;
                    double dist = (point-mousepos).Length();
                    if (dist < min_distance)
                    {
                        min_distance = dist;
                        selectedPoint = stroke.strokePoints[i].pos3;
                    }
                }
            }

            // Snapping applies below 10 units; beyond that the raw mouse position is mapped onto
            // the host plane as a new point.
            if (min_distance < threshold)
                return selectedPoint;
            else
            {
                //newly added point
                return ProjectPointToPlane(mousepos, currShape.hostPlane.center, currShape.hostPlane.normal);
            }                  
        }

        /// <summary>
        /// Updates the hover vertex only when exactly one sketch object is selected and that object
        /// has a host plane.
        /// </summary>
        public void SelectPolygonVertexMouseMove(Vector2d mousepos)
        {
            if (selectedSketchObjects == null || selectedSketchObjects.Count == 0||selectedSketchObjects.Count>1)
            {
                return;
            }

            if (selectedSketchObjects[0].hostPlane == null)
            {
                MessageBox.Show("Please optimize/select a canvas.");
                return;
            }
            Vector3d snapped = SelectPolygonVertex(mousepos);
            // currPolygonVertex holds the snapped point until a mouse-up records or consumes it.
            currPolygonVertex = new Point3(snapped);
        }

        /// <summary>
        /// A click with any button other than the right appends the hover vertex to the polygon
        /// being built; a right click turns the collected vertices into the clipped canvas and
        /// resets the tool.
        /// </summary>
        public void SelectPolygonVertexMouseUp(Vector2d mousepos, MouseEventArgs e)
        {
            // Nothing is recorded until a mouse move has set a hover vertex.
            if (currPolygonVertex == null)
                return;

            if (e.Button == MouseButtons.Right)
            {                
                var currShape = selectedSketchObjects[0];
                // The right click adds no vertex of its own; only points gathered by earlier
                // clicks form the canvas.
                int pointcount = currSelectedPolygonVertices.Count;
                var surface3dpoints = new Point3[pointcount];
                var allpoints = new Point3[pointcount * 2];
                var normal = currShape.hostPlane.normal;

                for (int i = 0; i < pointcount; i++)
                {
                    var vertex = currSelectedPolygonVertices[i];
                    surface3dpoints[i] = new Point3(vertex);
                    allpoints[i] = new Point3(vertex);
                    // Each back vertex sits SketchView.offset behind its front vertex along the
                    // negative normal; front vertices fill the first half of allpoints and back
                    // vertices the second, forming the slab.
                    var backVertex = vertex - SketchView.offset * normal;
                    allpoints[i + pointcount] = new Point3(backVertex);
                }
                // The canvas must be assigned before TrianglePolygon, which returns early without
                // it; passing false sends every polygon through ear cutting.
                currShape.hostPlane.drawingCanvas = new PlanarShape3(surface3dpoints);
                TrianglePolygon(currShape, false);
                currShape.hostPlane.drawingCanvas.clipped = true;
                currShape.strokeOffsetPolygon = new Cuboid(allpoints);
                RectifyPlaneNormalsToEyepos(currShape.hostPlane.drawingCanvas);

                BindTextureToTriangleFace(currShape, CanvasTextureId);
                // The canvas and each of its triangles are moved by the same invViewMatrix, so
                // they stay aligned.
                currShape.hostPlane.drawingCanvas.Transform_to_origin(invViewMatrix);
                foreach (var triangle in currShape.hostPlane.triangleFaces)
                {
                    triangle.Transform_to_origin(invViewMatrix);
                }
                currPolygonVertex = null;
                // Fresh lists end the tool: later mouse moves return early until an object is
                // selected again.
                selectedSketchObjects = new List<MeshSketchObject>();
                currSelectedPolygonVertices = new List<Vector3d>();
            }
            else
            {
                currSelectedPolygonVertices.Add(currPolygonVertex.pos);
            }
        }


        #region triangle polygon


        /// <summary>
        /// Splits the host plane's drawing canvas into triangle faces stored in
        /// hostPlane.triangleFaces, working in the canvas's local 2D frame and mapping the results
        /// back to 3D.
        /// </summary>
        private void TrianglePolygon(MeshSketchObject shape, bool onlyConcave)
        {
            if (shape.hostPlane == null || shape.hostPlane.drawingCanvas == null)
                return;

            Vector3d[][] faces;
            var plane = shape.hostPlane.drawingCanvas;
            int plane_points_number = plane.points.Length;
            Vector2d[] pointlist2d = new Vector2d[plane_points_number];
            double planearea = plane.GetArea();
            Camera.Compute2D(plane);
            // The x and y of pointsLocalCoord form the 2D polygon used for classification and ear
            // cutting.
            for (int i = 0; i < plane_points_number; i++)
            {
                pointlist2d[i] = new Vector2d(plane.pointsLocalCoord[i].x, plane.pointsLocalCoord[i].y);
            }

            PolygonDecompose.CPolygon poly = new PolygonDecompose.CPolygon(pointlist2d);
            var type = poly.GetPolygonType();

            // With onlyConcave set, a polygon that is not concave is kept as a single face made of
            // its 3D points.
            if (onlyConcave && type != PolygonDecompose.PolygonType.Concave)
            {
                faces = new Vector3d[1][];
                faces[0] = new Vector3d[plane_points_number];
                for (int i = 0; i < plane_points_number; i++)
                {
                    faces[0][i] = plane.points[i].pos;
                }
            }
            else
            {
                PolygonDecompose.CPolygonShape poly2 = new PolygonDecompose.CPolygonShape(pointlist2d);
                // On success, each polygon from ear cutting is lifted from local 2D, with z = 0,
                // back to 3D through the plane's coordinate frame.
                bool success = poly2.CutEar();
                if (success)
                {
                    int number = poly2.NumberOfPolygons;
                    faces = new Vector3d[number][];
                    for (int i = 0; i < number; i++)
                    {
                        Vector2d[] coorindate = poly2.Polygons(i);
                        faces[i] = new Vector3d[coorindate.Length];
                        for (int j = 0; j < coorindate.Length; j++)
                        {
                            faces[i][j] = plane.GetCoordFrame().GetPointSpaceCoord(new Vector3d(coorindate[j].x, coorindate[j].y, 0));
                        }
                    }
                }
                else
                {
                    // When ear cutting fails, the fallback makes two triangles, 0-1-3 and 1-2-3,
                    // which needs at least four outline points.
                    faces = new Vector3d[2][];
                    faces[0] = new Vector3d[3];
                    faces[1] = new Vector3d[3];
                    faces[0][0] = plane.points[0].pos;
                    faces[0][1] = plane.points[1].pos;
                    faces[0][2] = plane.points[3].pos;
                    faces[1][0] = plane.points[1].pos;
                    faces[1][1] = plane.points[2].pos;
                    faces[1][2] = plane.points[3].pos;
                }
            }
            // Any earlier faces are replaced; each face becomes a triangle from its first three
            // vertices, with its normal turned toward the eye.
            shape.hostPlane.triangleFaces = new List<PlanarShape3>();
            int facessize = faces.Length;
            for (int i = 0; i < facessize; i++)
            {
                Point3[] triangle = new Point3[3];
                for (int j = 0; j < 3; j++)
                {
                    triangle[j] = new Point3(faces[i][j]);
                }
                var triangleshape = new PlanarShape3(triangle);
                RectifyPlaneNormalsToEyepos(triangleshape);
                shape.hostPlane.triangleFaces.Add(triangleshape);
            }
        }
        #endregion


        /// <summary>
        /// Extrudes the first selected stroke toward the second stroke's plane into a folded
        /// surface, adds a thin slab behind each of its faces, and then rebinds the canvas texture.
        /// </summary>
        public void AssignSymmetryCurve()
        {
            if (selectedStrokes.Count != 2)
            {
                MessageBox.Show("Select two strokes.");
                return;
            }

            MeshStroke front = null;
            MeshStroke back = null;

            // Order matters: the first selected stroke supplies the points and the normal, while
            // the second supplies only its plane center.
            front = selectedStrokes[0];
            back = selectedStrokes[1];                

            double height = 0;                     

            Vector3d offset = back.hostSketchObject.hostPlane.center - front.hostSketchObject.hostPlane.center;
            Vector3d norm = front.hostSketchObject.hostPlane.normal;
            // Height is the distance between the planes along the front normal, and offset takes
            // the normal's sign toward the back plane; a dot product of -3 gives offset = -normal
            // and height 3.
            height = offset.Dot(norm);
            if (height < 0)
            {
                offset = -1 * norm;
            }
            else
            {
                offset = norm;
            }
            height = Math.Abs(height);

            var vertextnumber = front.strokePoints.Count;
            // Front points fill the first half, and their copies moved by height along offset fill
            // the second half at the matching index.
            var points3 = new Point3[vertextnumber * 2];//double the point number                        
            offset = offset.Normalize();
            int index = 0;
            int frontstrokeindex = 0;
            while (index < vertextnumber)
            {
                var point3 = front.strokePoints[frontstrokeindex].pos3;
                points3[index] = new Point3(point3);
                var backpoint = point3 + offset * height;
                points3[index + vertextnumber] = new Point3(backpoint);
                index++;
                frontstrokeindex++;
            }
                        
            var folding_planar = new FoldingPlanar(points3);
            // The surface is moved by invViewMatrix before its slabs are built, so the slabs are
            // built from the moved faces.
            folding_planar.Transform_to_origin(invViewMatrix);
            surfaces.Add(folding_planar);

            foreach (var planarelem in folding_planar.planarElements)
            {
                int pointsize = planarelem.points.Length;
                var cuboidpoints = new Point3[pointsize * 2];
                var elemnormal = planarelem.normal;
                for (int i = 0; i < pointsize; i++)
                {
                    var basepoint = planarelem.points[i].pos;
                    cuboidpoints[i] = new Point3(basepoint);
                    // Each slab's back face lies SketchView.offset behind its element along the
                    // element's normal.
                    basepoint -= SketchView.offset * planarelem.normal;
                    cuboidpoints[i + pointsize] = new Point3(basepoint);

                }
                var cuboid = new Cuboid(cuboidpoints);
                offsetSurfaces.Add(cuboid);
            }            
            BindTextureToTriangleFace(CanvasTextureId);
        }

        /// <summary>
        /// Replaces the first selected stroke's geometry with a chain of cylinders along its 3D
        /// points; any other selected strokes are dropped from selectedStrokes.
        /// </summary>
        public void AssignCylinder()
        {
            if (selectedStrokes.Count == 0)
            {
                MessageBox.Show("Select at least one stroke.");
                return;
            }
            // Ring resolution comes from Utils.pixel_thresh truncated to an integer, and theta is
            // the step angle 2π/edges.
            int edges = (int)Utils.pixel_thresh;
            double theta = Math.PI / edges * 2;
            MeshStroke stroke = selectedStrokes[0];
            // selectedStrokes becomes a one-element list, so the loop below runs once.
            selectedStrokes = new List<MeshStroke>();
            selectedStrokes.Add(stroke);

            foreach(var tubeStroke in selectedStrokes)
            {
                tubeStroke.geometry = new List<FoldingPlanar>();
                int numberofpoints = tubeStroke.strokePoints.Count;

            // Segments join points i and i+2, stepping by 2: 7 points give (0,2), (2,4), (4,6), 6
            // points give (0,2), (2,4), and fewer than 3 points give none.
            for (int i = 0; i < numberofpoints - 2; i += 2)
            {
                Vector3d a = tubeStroke.strokePoints[i].pos3;
                Vector3d c = tubeStroke.strokePoints[i + 2].pos3;
                // dir runs from c back to a, so each ring starts at c and the top ring, moved by
                // dist along dir, lands around a.
                Vector3d dir = (a - c).Normalize();
                double dist = (a - c).Length();
                double xx = 0.2;
                double yy = 0.2;
                double zz = 0;
                Vector3d abpv;
                // Builds a vector perpendicular to dir by solving the plane equation for the axis
                // whose dir component is nonzero; zz is already that axis's offset from a, so the
                // other two are taken from a as well.
                if (dir.z != 0)
                {
                    zz = -1 * (dir.x * (xx - a.x) + dir.y * (yy - a.y)) / dir.z;
                    abpv = new Vector3d(xx - a.x, yy - a.y, zz).Normalize();
                }
                else if (dir.y != 0)
                {
                    zz = -1 * (dir.x * (xx - a.x) + dir.z * (yy - a.z)) / dir.y;
                    abpv = new Vector3d(xx - a.x, zz, yy - a.z).Normalize();
                }
                else
                {
                    zz = -1 * (dir.y * (xx - a.y) + dir.z * (yy - a.z)) / dir.x;
                    abpv = new Vector3d(zz, xx - a.y, yy - a.z).Normalize();
                }
                // abpv and cross are two perpendicular unit vectors across the segment that span
                // each ring.
                Vector3d cross = abpv.Cross(dir).Normalize();
                Vector3d center = c;
                // The base ring fills the first edges slots and the top ring the next edges slots,
                // with index j matching across both.
                Point3[] cyclinderpoints = new Point3[edges * 2];
                for (int j = 0; j < edges; j++)
                {
                    Vector3d basepoint = center + cylinderRadius * Math.Cos(theta * j) * abpv + cylinderRadius * Math.Sin(theta * j) * cross;
                    Vector3d topeoint = basepoint + dist * dir;
                        cyclinderpoints[j] = new Point3(basepoint);
                        cyclinderpoints[j + edges] = new Point3(topeoint);
                }
                var singleCylinder = new FoldingPlanar(cyclinderpoints);
                tubeStroke.geometry.Add(singleCylinder);
            }

            }
            BindTextureToTriangleFace(CanvasTextureId);
        }

        /// <summary>
        /// Turns each planar element's normal away from the centroid of all element centers, so the
        /// normals face out of the cuboid.
        /// </summary>
        private void CorrectFaceNormal(ref Cuboid geo)
        {
            Vector3d center = new Vector3d();
            for (int i = 0; i < geo.planarElements.Length; i++)
            {
                center += geo.planarElements[i].center;
            }
            center /= geo.planarElements.Length;

            for (int i = 0; i < geo.planarElements.Length; i++)
            {
                Vector3d normal = geo.planarElements[i].normal;
                var toCenter = center - geo.planarElements[i].center;
                toCenter = toCenter.Normalize();
                double cos_theta = normal.Dot(toCenter);
                // A flipped face also has its vertices swapped in pairs, vertex j with 2*half-1-j;
                // for four points that swaps 0 with 3 and 1 with 2.
                if (cos_theta > 0)
                {
                    geo.planarElements[i].normal = -1 * geo.planarElements[i].normal;
                    var points = geo.planarElements[i].points;
                    int sizehalf = geo.planarElements[i].points.Length / 2;
                    for (int j = 0; j < sizehalf; j++)
                    {
                        Point3 temp = points[j];
                        points[j] = points[sizehalf * 2 - 1 - j];
                        points[sizehalf * 2 - 1 - j] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Registers a light by appending to GLRenderer's position, color and id lists, at the same
        /// index in each.
        /// </summary>
        public void AddLight(Vector3d pos, Color col)
        {
            // Ids start at GL_LIGHT3 and rise by one for each light already registered: the first
            // call gets GL_LIGHT3, the second GL_LIGHT4.
            int lightid = GLRenderer.lightPositions.Count + Gl.GL_LIGHT3;
            // A w of 0 makes this a directional light in fixed-function OpenGL, so pos acts as a
            // direction.
            var posarray = new float[] { (float)pos.x, (float)pos.y, (float)pos.z, 0f };
            GLRenderer.lightPositions.Add(posarray);
            // Byte channels are scaled to the range 0 to 1, so an R of 255 becomes 1.0; alpha is
            // fixed at 1.
            var carray = new float[] { col.R / 255.0f, col.G / 255.0f, col.B / 255.0f, 1.0f };
            GLRenderer.lightcolors.Add(carray);
            GLRenderer.lightIDs.Add(lightid);
        }
        /// <summary>
        /// Needs groundPlane and a RoomBox with at least seven points.
        /// </summary>
        public Vector3d FindNearestPlaneProjection(Vector2d vec2)
        {
            Vector3d center = groundPlane.center;
            var unprojectedpoint = RoomBox.points[0].pos;
            var p0 = Camera.Project(unprojectedpoint.x, unprojectedpoint.y, unprojectedpoint.z);
            var p6 = RoomBox.points[6].pos;
            var p1 = Camera.Project(p6.x, p6.y, p6.z);
            var ratio = (vec2.y - p0.y) / (p1.y - p0.y);
            double z = ratio * (p6.z - unprojectedpoint.z);
            center.z = z;
            // The returned point keeps the ground plane center's x and y and takes as z the
            // midpoint of room box points 0 and 6; z values 0 and 4 give 2.
            center.z = (unprojectedpoint.z + p6.z) / 2d;

            return center;

        }
    }
}

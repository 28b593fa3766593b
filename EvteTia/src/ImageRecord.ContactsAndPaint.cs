/*
 * Finds where two sketched stroke groups come closest in the image, records such points as
 * contacts between sketches, and scores plane assignments with an MRF energy. That energy's
 * pairwise term measures how far a contact lands on two candidate planes. It also computes how far
 * a plane can slide along its normal while its center stays on screen, and maps
 * vanishing-direction indices to candidate plane normals. It builds per-point 3D texture quads
 * that draw paint and sketch strokes on their host plane. A last group splits one long stroke into
 * polyline sections by recursive farthest-point subdivision, and fits a smooth polynomial curve
 * through a sketch's points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using EvteTia;
using MyGeometry;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Windows.Forms;
using Tao.OpenGl;

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        /// <summary>
        /// Returns the closest-approach point over every stroke pair of the two sketches, and
        /// reports which stroke of each sketch produced it. Pairs for which the stroke-level search
        /// returns null are skipped. When threshed is true, a second limit of half
        /// min_stroke_length is applied to the winning distance. The out strokes stay null only if
        /// no pair produced a point; after that final limit they can be set while the return value
        /// is null.
        /// </summary>
        Point2 FindSketchObjectIntersectingPoint(MeshSketchObject new_sketch,
            MeshSketchObject other_sketch, 
            out MeshStroke object1_stroke,
            out MeshStroke object2_stroke,
            bool threshed)
        {
            double min_dis = double.MaxValue;
            Point2 min_pos = null;
            object1_stroke = null;
            object2_stroke = null;
            // A pair wins only with a strictly smaller distance, so on ties the first pair in
            // iteration order is kept.
            foreach (MeshStroke stroke1 in new_sketch.strokes)
            {
                foreach (MeshStroke stroke2 in other_sketch.strokes)
                {
                    double mindis = double.MaxValue;
                    Point2 fpoint = FindMeshStrokeIntersectingPoint(stroke1, stroke2, out mindis, threshed);
                    if (fpoint != null && mindis < min_dis)
                    {
                        min_dis = mindis;
                        min_pos = fpoint;
                        object1_stroke = stroke1;
                        object2_stroke = stroke2;
                    }
                }
            }
            if (threshed)
            {
                // Example: with min_stroke_length 40, a best distance of 25 exceeds 20 and the
                // point is dropped, even though the stroke-level cutoff may already have accepted
                // it.
                if (min_dis > min_stroke_length / 2)
                {
                    min_pos = null;
                }
            }
            return min_pos;
        }

        /// <summary>
        /// Same pairwise search as above, but each stroke pair must meet near one of its endpoints,
        /// as checked by FindMeshStrokeIntersectingPointAtEndpoint. No extra sketch-level limit is
        /// applied here.
        /// </summary>
        Point2 FindSketchObjectIntersectingPointAtEndPoint(MeshSketchObject new_sketch,
        MeshSketchObject other_sketch,
        out MeshStroke object1_stroke,
        out MeshStroke object2_stroke)
        {
            double min_dis = double.MaxValue;
            Point2 min_pos = null;
            object1_stroke = null;
            object2_stroke = null;
            foreach (MeshStroke stroke1 in new_sketch.strokes)
            {
                foreach (MeshStroke stroke2 in other_sketch.strokes)
                {
                    double mindis = double.MaxValue;
                    Point2 fpoint = FindMeshStrokeIntersectingPointAtEndpoint(stroke1, stroke2, out mindis);
                    if (fpoint != null && mindis < min_dis)
                    {
                        min_dis = mindis;
                        min_pos = fpoint;
                        object1_stroke = stroke1;
                        object2_stroke = stroke2;
                    }
                }
            }            
            return min_pos;
        }



        /// <summary>
        /// Accepts the thresholded closest point of the two strokes only if it lies within
        /// min_stroke_length / 2 of at least one of the four stroke endpoints (first and last point
        /// of each stroke). mindis is filled by the inner search even when null is returned. Both
        /// strokes need at least one point, because index 0 and Count - 1 are read directly.
        /// </summary>
        Point2 FindMeshStrokeIntersectingPointAtEndpoint(MeshStroke new_stroke, MeshStroke other_stroke, out double mindis)
        {
            Vector2d p1_1 = new_stroke.strokePoints[0].pos2;
            Vector2d p1_2 = new_stroke.strokePoints[new_stroke.strokePoints.Count - 1].pos2;
            Vector2d p2_1 = other_stroke.strokePoints[0].pos2;
            Vector2d p2_2 = other_stroke.strokePoints[other_stroke.strokePoints.Count - 1].pos2;
            double len1 = (p1_1 - p1_2).Length();
            double len2 = (p2_1 - p2_2).Length();
            Point2 min_pos = null;
            Point2 point = FindMeshStrokeIntersectingPoint(new_stroke, other_stroke, out mindis, true);
            double dt = min_stroke_length / 2.0;

            if (point != null)
            {
                double dis11 = (point.pos - p1_1).Length();
                double dis12 = (point.pos - p1_2).Length();
                double dis21 = (point.pos - p2_1).Length();
                double dis22 = (point.pos - p2_2).Length();
                // Example: min_stroke_length 30 gives dt 15. A meeting point 10 pixels from the
                // end of the other stroke passes even if it lies mid-way along the new stroke, so
                // a T-junction counts.
                if (dis11 < dt || dis12 < dt || dis21 < dt || dis22 < dt)
                {
                    min_pos = point;
                }
            }
            return min_pos;
        }

        /// <summary>
        /// Brute-force closest-pair scan of every point of stroke1 against every point of stroke2,
        /// costing n·m distance checks. The result is the midpoint of the two closest points' 2D
        /// positions, and mindis receives their distance. With threshed false the result is never
        /// null, even for strokes far apart. If either stroke has no points, mindis stays
        /// double.MaxValue and the default Vector2d is wrapped.
        /// </summary>
        Point2 FindMeshStrokeIntersectingPoint(MeshStroke stroke1, MeshStroke stroke2, out double mindis, bool threshed)
        {
            mindis = double.MaxValue;
            Vector2d min_pos = new Vector2d();
            foreach (StrokePoint p1 in stroke1.strokePoints)
            {
                foreach (StrokePoint p2 in stroke2.strokePoints)
                {
                    double dis = (p2.pos2 - p1.pos2).Length();
                    // When both host sketches lie on planes, distance is measured between camera
                    // projections of the 3D positions, so the comparison reflects where the points
                    // now render. The midpoint below still uses pos2.
                    if (stroke1.hostSketchObject.hostPlane != null && stroke2.hostSketchObject.hostPlane != null)
                    {
                        Vector3d proj1 = Camera.Project(p1.pos3.x, p1.pos3.y, p1.pos3.z);
                        Vector2d po1 = proj1.ToVector2d();
                        Vector2d po2 = Camera.Project(p2.pos3.x, p2.pos3.y, p2.pos3.z).ToVector2d();
                        dis = (po1 - po2).Length();
                    }
                    if (dis < mindis)
                    {
                        mindis = dis;
                        min_pos = (p1.pos2 + p2.pos2) / 2;
                    }
                }
            }
            // Canvas sizes are integers, so the division truncates. A 600×800 canvas gives 600 /
            // 40 = 15, under the cap; a 1000-pixel short side gives 25, capped to 20.
            double thre = Math.Min(Math.Min(this.Canvas.Size.Height, this.Canvas.Size.Width) / 40, 20);
            if (threshed)
            {
                if (mindis > thre)
                {
                    return null;
                }
            }
            return new Point2(min_pos);

        }

        /// <summary>
        /// Single stroke-pair form of the scan above with the fixed cutoff Utils.pixel_thresh
        /// instead of the canvas-based one, and no distance output. It returns null whenever the
        /// closest pair is farther apart than that cutoff.
        /// </summary>
        Point2 FindSketchObjectIntersectingPoint(MeshStroke stroke1, MeshStroke stroke2)
        {
            double min_dis = double.MaxValue;
            Vector2d min_pos = new Vector2d();
            foreach (StrokePoint p1 in stroke1.strokePoints)
            {
                foreach (StrokePoint p2 in stroke2.strokePoints)
                {
                    double dis = (p2.pos2 - p1.pos2).Length();
                    if(stroke1.hostSketchObject.hostPlane != null && stroke2.hostSketchObject.hostPlane != null)
                    {
                        Vector3d proj1 = Camera.Project(p1.pos3.x, p1.pos3.y, p1.pos3.z);
                        Vector2d po1 = proj1.ToVector2d();
                        Vector2d po2 = Camera.Project(p2.pos3.x, p2.pos3.y, p2.pos3.z).ToVector2d();
                        dis = (po1 - po2).Length();
                    }
                    if (dis < min_dis)
                    {
                        min_dis = dis;
                        min_pos = (p1.pos2 + p2.pos2) / 2;
                    }
                }
            }
            if (min_dis > EvteTia.Utils.pixel_thresh)
            {
                return null;
            }
            return new Point2( min_pos);

        }

        /// <summary>
        /// Creates a contact between exactly two selected stroke groups at their unthresholded
        /// closest point, so the contact is placed even when the groups never touch. Any other
        /// selection count shows a message box and leaves sketchContacts unchanged.
        /// </summary>
        public void AddAContact()
        {
            if (selectedSketchObjects.Count < 2)
            {
                System.Windows.Forms.MessageBox.Show("Please select two stroke groups.");
                return;
            }

            if (selectedSketchObjects.Count > 2)
            {
                System.Windows.Forms.MessageBox.Show("Please select only two stroke groups.");
                return;
            }
            MeshSketchObject sketch1 = selectedSketchObjects[0];
            MeshSketchObject sketch2 = selectedSketchObjects[1];
            MeshStroke stroke1, stroke2;
            Point2 contact_pos = FindSketchObjectIntersectingPoint(sketch1, sketch2, out stroke1, out stroke2, false);
            SketchContact sc = new SketchContact(sketch1, sketch2, stroke1, stroke2, contact_pos.pos);
            sketchContacts.Add(sc);
            Console.WriteLine("Add a contact.");
        }


        /// <summary>
        /// Searches only sketch_object1's own contacts list and matches the other sketch on either
        /// side of a contact, returning the first match. A contact that was never added to that
        /// sketch's list is not found.
        /// </summary>
        SketchContact FindContact(MeshSketchObject sketch_object1, MeshSketchObject sketch_object2)
        {
            foreach (SketchContact sc in sketch_object1.contacts)
            {
                if (sc.sketch1 == sketch_object2 || sc.sketch2 == sketch_object2)
                {
                    return sc;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as FindContact, reduced to a yes/no answer.
        /// </summary>
        bool IsInContact(MeshSketchObject sketch1, MeshSketchObject sketch2)
        {
            foreach (SketchContact sc in sketch1.contacts)
            {
                if (sc.sketch1 == sketch2 || sc.sketch2 == sketch2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pairwise MRF cost between two candidate planes. The contact's 2D position is
        /// back-projected onto each plane, and the 3D gap between the two hits, times 100, measures
        /// how badly the planes disagree at the contact. Example: hits 0.03 apart cost 3. Sketches
        /// without a contact cost 0.
        /// </summary>
        double ComputePlanesMRFPairwiseDistance(Plane plane1, Plane plane2)
        {
            MeshSketchObject sketch1 = plane1.hostSketch;
            MeshSketchObject sketch2 = plane2.hostSketch;
            SketchContact contact_p = FindContact(sketch1, sketch2);
            if (contact_p != null)
            {
                Vector3d contact_1 = Camera.ProjectPointToPlane(contact_p.pos2, plane1.center, plane1.normal);
                Vector3d contact_2 = Camera.ProjectPointToPlane(contact_p.pos2, plane2.center, plane2.normal);
                return (contact_1 - contact_2).Length() * 100;
            }
            return 0;
        }

        /// <summary>
        /// Sums unary and pairwise costs for one labeling. labelCost is a row-major numnodes ×
        /// numlabels table, so node 2 with label 1 and 3 labels reads labelCost[7]. pairs holds
        /// npairs node-index pairs back to back, so it needs at least 2·npairs entries. labelDist
        /// is a numlabels × numlabels table indexed by the two nodes' labels.
        /// </summary>
        double ComputeMRFEnergy(int[] labels, double[] labelCost, double[] labelDist, int[] pairs, int npairs, int numlabels, int numnodes)
        {
            double total_energy = 0;
            for (int i = 0; i < numnodes; i++)
            {
                int label = labels[i];
                total_energy += labelCost[i * numlabels + label];
            }
            int count = 0;
            int idx = 0;
            while (count < npairs)
            {
                int label1 = labels[pairs[idx]];
                int label2 = labels[pairs[idx + 1]];
                total_energy += labelDist[label1 * numlabels + label2];
                count++;
                idx += 2;
            }
            return total_energy;
        }

        /// <summary>
        /// Finds how far the plane can be offset along its normal, each way, before its center
        /// projects outside the canvas, and returns [backward limit, forward limit]. Returns null
        /// if the camera is not calibrated or there is no canvas. Each side doubles a step until
        /// the point leaves the image, then bisects between 0 and that step to 0.001. The bisection
        /// assumes the unshifted center is inside the image.
        /// </summary>
        double[] GetPlaneVisibleSlidingRange(Plane plane)
        {
            if(!Camera.calibrated || this.Canvas == null)
            {
                return null;
            }
            //compute the front one
            double[] range = new double[2];
            // Steps go 5, 10, 20, ..., 640, 1280, and the first step outside the image becomes the
            // outer bound of the bisection.
            double d = 5;
            while (true)
            {
                Vector3d pos = plane.center + d * plane.normal;
                Vector2d proj = Camera.Compute2D(pos);
                if (!IsPointinImage(proj))
                {
                    break;
                }
                d = d * 2;
            }
            // Reached only when the point was still visible at 640; the forward limit is then set
            // to a fixed 10 instead of bisecting.
            if(d > 1000)
            {
                range[1] = 10;
            }
            else
            {
                double min_d = 0;
                double max_d = d;
                // min_d always holds a visible offset and max_d an invisible one, so min_d
                // converges to the last visible offset. Example: if 5 is already outside, mid is
                // 2.5, then 1.25 or 3.75, and so on until the gap is under 0.001.
                while (max_d - min_d > 0.001)
                {
                    double mid = (max_d + min_d) * 0.5;
                    Vector3d pos = plane.center + mid * plane.normal;
                    Vector2d proj = Camera.Compute2D(pos);
                    if (!IsPointinImage(proj))
                    {
                        max_d = mid;
                    }
                    else
                    {
                        min_d = mid;
                    }
                }
                range[1] = min_d;
            }

            // Mirror search on the negative side: d runs -5, -10, -20, ..., and a bound below
            // -1000 sets the limit to -10.
            d = -5;
            while (true)
            {
                Vector3d pos = plane.center + d * plane.normal;
                Vector2d proj = Camera.Compute2D(pos);
                if (!IsPointinImage(proj))
                {
                    break;
                }
                d = d * 2;
            }
            if(d < - 1000)
            {
                range[0] = -10;
            }
            else
            {
                double max_d = d;
                double min_d = 0;
                // Here max_d is negative and min_d starts at 0, so the gap is min_d - max_d. min_d
                // again tracks the last visible offset, moving from 0 toward the negative bound.
                while (min_d - max_d > 0.001)
                {
                    double mid = (max_d + min_d) * 0.5;
                    Vector3d pos = plane.center + mid * plane.normal;
                    Vector2d proj = Camera.Project(pos.x, pos.y, pos.z).ToVector2d();
                    if (!IsPointinImage(proj))
                    {
                        max_d = mid;
                    }
                    else
                    {
                        min_d = mid;
                    }
                }
                range[0] = min_d;
            }
            // If the two limits cross, a fixed ±0.5 window is used instead.
            if (range[0] > range[1])
            {
                range[0] = -0.5;
                range[1] = 0.5;
            }
            return range;
        }

        /// <summary>
        /// The inequalities are strict, so points exactly on the canvas border count as outside.
        /// Without a canvas no point is inside.
        /// </summary>
        bool IsPointinImage(Vector2d point)
        {
            if(this.Canvas == null)
            {
                return false;
            }
            return point.x > 0 && point.x < Canvas.Width && point.y > 0 && point.y < Canvas.Height;
        }

        /// <summary>
        /// Returns the room-box axes whose indices are not listed as vanishing directions, as
        /// candidate plane normals. Example: indices {0, 2} give only axis 1. If all three indices
        /// are listed, all three axes are returned rather than an empty array.
        /// </summary>
        Vector3d[] GetPlaneNormalsWrtVanishingDirs(List<int> vanishing_dir_indices)
        {
            Vector3d[] dirs = viewRoomBox.GetXYZAxes();
            List<Vector3d> ortho_dirs = new List<Vector3d>();
            for(int i = 0; i < 3; ++i)
            {
                if(!vanishing_dir_indices.Contains(i))
                {
                    ortho_dirs.Add(dirs[i]);
                }
            }
            if(ortho_dirs.Count == 0)
            {
                return dirs;
            }
            return ortho_dirs.ToArray();
        }
            

        /// <summary>
        /// Index-only form of GetPlaneNormalsWrtVanishingDirs with the same all-three fallback.
        /// Indices outside 0–2 have no effect.
        /// </summary>
        List<int> GetPlaneNormalsDirs(List<int> vanishing_dir_indices)
        {
            List<int> ortho_dirs = new List<int>();
            List<int> all_dirs = new List<int>();
            for (int i = 0; i < 3; ++i)
            {
                all_dirs.Add(i);
                if (!vanishing_dir_indices.Contains(i))
                {
                    ortho_dirs.Add(i);
                }
            }
            if (ortho_dirs.Count == 0)
            {
                ortho_dirs = all_dirs;
            }
            return ortho_dirs;
        }

        /// <summary>
        /// Returns the world unit axis whose index differs from both arguments, using fixed axes
        /// rather than the room box. Example: 0 and 2 give (0, 1, 0). If both arguments are equal,
        /// the lowest other axis is returned, so 1 and 1 give (1, 0, 0).
        /// </summary>
        Vector3d GetPlaneNormalWrtVanishingDirs(int vanishing_dir_1, int vanishing_dir_2)
        {
            Vector3d[] axes = new Vector3d[] { new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1) };
            for(int i = 0; i < 3; ++i)
            {
                if(i != vanishing_dir_1 && i != vanishing_dir_2)
                {
                    return axes[i];
                }
            }
            return axes[0];
        }

        /// <summary>
        /// Numbers sketches 0 to n-1 in list order, overwriting any earlier index. The indices
        /// match list positions only until the list changes.
        /// </summary>
        void AssignSketchIndex()
        {
            int count = 0;
            foreach (MeshSketchObject mso in this.meshSketchObjects)
            {
                mso.index = count++;
            }
        }

        /// <summary>
        /// Paint points live on the host plane, not on the sketch, so each selected sketch's plane
        /// has its whole list cleared. Sketches without a host plane are skipped.
        /// </summary>
        public void DeletePaintStrokes()
        {
            foreach (MeshSketchObject sketch in this.selectedSketchObjects)
            {
                if (sketch.hostPlane != null)
                {
                    sketch.hostPlane.paintStrokePoints.Clear();
                }
            }
        }

        /// <summary>
        /// Does nothing unless both arguments are given and the sketch has a host plane. The stroke
        /// is projected onto the host plane before its quads are built, since each quad is centered
        /// on a point's pos3. Only after that is the stroke added to the sketch.
        /// </summary>
        public void BindPaintStrokeToSketch(MeshStroke paint_stroke, MeshSketchObject sketch)
        {
            if(paint_stroke == null || sketch == null)
            {
                return;
            }
            if(sketch.hostPlane == null)
            {
                return;
            }
            Plane host_plane = sketch.hostPlane;
            ProjectMeshStroke2Plane(paint_stroke, host_plane.center, host_plane.normal);
            CreatePaintStrokePointsTextureQuad(paint_stroke, host_plane);
            sketch.AddPaintStroke(paint_stroke);
        }

        /// <summary>
        /// Gives every point of the paint stroke a square 3D quad lying in the plane's drawing
        /// canvas, or in the plane itself when it has none. The square's half-size comes from
        /// back-projecting four image points offset by ±size2 onto that surface. So a brush of
        /// fixed pixel size yields larger quads where the surface is farther away or more oblique.
        /// </summary>
        void CreatePaintStrokePointsTextureQuad(MeshStroke paint_stroke, Plane host_plane)
        {            
            if(host_plane == null)
            {
                return;
            }
            PlanarShape3 shape = host_plane.drawingCanvas;
            if(shape == null)
            {
                shape = host_plane;
            }
            CoordinateFrame frame = shape.GetCoordFrame();
            Vector3d frame_axis_x = frame.x;
            Vector3d frame_axis_y = frame.y;
            int i = 0;
            // The counter i only mirrors the foreach position, so pos2 read through it belongs to
            // the current point.
            float size2d = paint_stroke.size2;
            foreach (StrokePoint point in paint_stroke.strokePoints)
            {
                Vector2d pos2 = paint_stroke.strokePoints[i].pos2;
                Vector2d up2 = pos2 + new Vector2d(0, size2d);
                Vector2d down2 = pos2 + new Vector2d(0, -size2d);
                Vector2d left2 = pos2 + new Vector2d(size2d, 0);
                Vector2d right2 = pos2 + new Vector2d(-size2d, 0);

                Vector3d up3 = Camera.ProjectPointToPlane(up2, shape.center, shape.normal);
                Vector3d down3 = Camera.ProjectPointToPlane(down2, shape.center, shape.normal);
                Vector3d left3 = Camera.ProjectPointToPlane(left2, shape.center, shape.normal);
                Vector3d right3 = Camera.ProjectPointToPlane(right2, shape.center, shape.normal);
                // Each of the two distances spans 2·size2 pixels in the image, so their sum
                // divided by 4 is the average 3D half-span. Example: spans of 0.2 and 0.3 give
                // size 0.125, a quad 0.25 across.
                double left_right_dis = (up3 - down3).Length();
                double up_down_dis = (left3 - right3).Length();
                double size = (left_right_dis + up_down_dis) / 4;

                // Corners run (-x,+y), (+x,+y), (+x,-y), (-x,-y) in the frame, so consecutive
                // corners go around the square.
                Vector3d texpos00 = point.pos3 - size * frame_axis_x + size * frame_axis_y;
                Vector3d texpos01 = point.pos3 + size * frame_axis_x + size * frame_axis_y;
                Vector3d texpos10 = point.pos3 + size * frame_axis_x - size * frame_axis_y;
                Vector3d texpos11 = point.pos3 - size * frame_axis_x - size * frame_axis_y;
                Quad3D texQuad = new Quad3D(new Point3[] { 
                new Point3(texpos00),
                new Point3(texpos01),
                new Point3(texpos10),
                new Point3(texpos11)});
                point.texQuad = texQuad;
                ++i;
            }
        }

        /// <summary>
        /// Same per-point quad construction as for paint strokes, except the square always lies in
        /// the host plane's own frame, with no drawing canvas used.
        /// </summary>
        void CreateSketchStrokePointsTextureQuad(MeshStroke sketch_stroke, Plane host_plane)
        {
            if (host_plane == null)
            {
                return;
            }
            Plane frame = host_plane;
            CoordinateFrame plane_frame = frame.GetCoordFrame();
            Vector3d frame_axis_x = plane_frame.x;
            Vector3d frame_axis_y = plane_frame.y;
            float size2d = sketch_stroke.size2;
            foreach (StrokePoint point in sketch_stroke.strokePoints)
            {
                Vector2d pos2 = point.pos2;
                Vector2d up2 = pos2 + new Vector2d(0, size2d);
                Vector2d down2 = pos2 + new Vector2d(0, -size2d);
                Vector2d left2 = pos2 + new Vector2d(size2d, 0);
                Vector2d right2 = pos2 + new Vector2d(-size2d, 0);

                Vector3d up3 = Camera.ProjectPointToPlane(up2, host_plane.center, host_plane.normal);
                Vector3d down3 = Camera.ProjectPointToPlane(down2, host_plane.center, host_plane.normal);
                Vector3d left3 = Camera.ProjectPointToPlane(left2, host_plane.center, host_plane.normal);
                Vector3d right3 = Camera.ProjectPointToPlane(right2, host_plane.center, host_plane.normal);
                double left_right_dis = (up3 - down3).Length();
                double up_down_dis = (left3 - right3).Length();
                double size = (left_right_dis + up_down_dis) / 4;

                Vector3d texpos00 = point.pos3 - size * frame_axis_x + size * frame_axis_y;
                Vector3d texpos01 = point.pos3 + size * frame_axis_x + size * frame_axis_y;
                Vector3d texpos10 = point.pos3 + size * frame_axis_x - size * frame_axis_y;
                Vector3d texpos11 = point.pos3 - size * frame_axis_x - size * frame_axis_y;
                Quad3D texQuad = new Quad3D(new Point3[] { 
                new Point3(texpos00),
                new Point3(texpos01),
                new Point3(texpos10),
                new Point3(texpos11)});
                point.texQuad = texQuad;
            }
        }

        /// <summary>
        /// Builds exactly the same quads as CreateSketchStrokePointsTextureQuad: one per stroke
        /// point, in the host plane's frame.
        /// </summary>
        void CreateSketchMeshVertexTextureQuad(MeshStroke sketch_stroke, Plane host_plane)
        {
            if (host_plane == null)
            {
                return;
            }
            Plane frame = host_plane;
            CoordinateFrame plane_frame = frame.GetCoordFrame();
            Vector3d frame_axis_x = plane_frame.x;
            Vector3d frame_axis_y = plane_frame.y;
            float size2d = sketch_stroke.size2;
            foreach (StrokePoint point in sketch_stroke.strokePoints)
            {
                Vector2d pos2 = point.pos2;
                Vector2d up2 = pos2 + new Vector2d(0, size2d);
                Vector2d down2 = pos2 + new Vector2d(0, -size2d);
                Vector2d left2 = pos2 + new Vector2d(size2d, 0);
                Vector2d right2 = pos2 + new Vector2d(-size2d, 0);

                Vector3d up3 = Camera.ProjectPointToPlane(up2, host_plane.center, host_plane.normal);
                Vector3d down3 = Camera.ProjectPointToPlane(down2, host_plane.center, host_plane.normal);
                Vector3d left3 = Camera.ProjectPointToPlane(left2, host_plane.center, host_plane.normal);
                Vector3d right3 = Camera.ProjectPointToPlane(right2, host_plane.center, host_plane.normal);
                double left_right_dis = (up3 - down3).Length();
                double up_down_dis = (left3 - right3).Length();
                double size = (left_right_dis + up_down_dis) / 4;

                Vector3d texpos00 = point.pos3 - size * frame_axis_x + size * frame_axis_y;
                Vector3d texpos01 = point.pos3 + size * frame_axis_x + size * frame_axis_y;
                Vector3d texpos10 = point.pos3 + size * frame_axis_x - size * frame_axis_y;
                Vector3d texpos11 = point.pos3 - size * frame_axis_x - size * frame_axis_y;
                Quad3D texQuad = new Quad3D(new Point3[] { 
                new Point3(texpos00),
                new Point3(texpos01),
                new Point3(texpos10),
                new Point3(texpos11)});
                point.texQuad = texQuad;
            }
        }

        /// <summary>
        /// Builds one quad for a single point with the same sizing as the per-stroke versions. It
        /// then passes each corner through the frame's ShrinkToBound before building the quad.
        /// Returns null without a host plane.
        /// </summary>
        Quad3D CreateTexQuadForPaintStrokePoint(Vector3d pos3, Vector2d pos2, float size2d, Plane host_plane)
        {
            if (host_plane == null)
            {
                return null;
            }
            Plane frame = host_plane;
            Vector2d up2 = pos2 + new Vector2d(0, size2d);
            Vector2d down2 = pos2 + new Vector2d(0, -size2d);
            Vector2d left2 = pos2 + new Vector2d(size2d, 0);
            Vector2d right2 = pos2 + new Vector2d(-size2d, 0);

            Vector3d up3 = Camera.ProjectPointToPlane(up2, host_plane.center, host_plane.normal);
            Vector3d down3 = Camera.ProjectPointToPlane(down2, host_plane.center, host_plane.normal);
            Vector3d left3 = Camera.ProjectPointToPlane(left2, host_plane.center, host_plane.normal);
            Vector3d right3 = Camera.ProjectPointToPlane(right2, host_plane.center, host_plane.normal);
            double left_right_dis = (up3 - down3).Length();
            double up_down_dis = (left3 - right3).Length();
            double size = (left_right_dis + up_down_dis) / 4;
            CoordinateFrame plane_frame = frame.GetCoordFrame();
            Vector3d frame_axis_x = plane_frame.x;
            Vector3d frame_axis_y = plane_frame.y;
            Vector3d texpos00 = pos3 - size * frame_axis_x + size * frame_axis_y;
            Vector3d texpos01 = pos3 + size * frame_axis_x + size * frame_axis_y;
            Vector3d texpos10 = pos3 + size * frame_axis_x - size * frame_axis_y;
            Vector3d texpos11 = pos3 - size * frame_axis_x - size * frame_axis_y;
            plane_frame.ShrinkToBound(ref texpos00);
            plane_frame.ShrinkToBound(ref texpos01);
            plane_frame.ShrinkToBound(ref texpos11);
            plane_frame.ShrinkToBound(ref texpos10);
            Quad3D texQuad = new Quad3D(new Point3[] { 
                new Point3(texpos00),
                new Point3(texpos01),
                new Point3(texpos10),
                new Point3(texpos11)});
            return texQuad;
        }

        /// <summary>
        /// Same effect as DeletePaintStrokes, with an added guard for a null selection list.
        /// </summary>
        public void RemovePaintFromSketch()
        {
            if(selectedSketchObjects == null)
            {
                return;
            }
            foreach(MeshSketchObject sketch in selectedSketchObjects)
            {
                if(sketch.hostPlane != null)
                {
                    sketch.hostPlane.paintStrokePoints.Clear();
                }
            }
        }

        ////fan stroke decompose

        List<int> FitPolyLines(List<Vector2d> points, double epsilon, int nepsilon, int start, int end, int level)
        {
            // Recursive farthest-point subdivision of points[start..end], returning the indices of
            // the kept polyline vertices in order. It returns an empty list when the range is
            // shorter than nepsilon or the depth limit is hit. Only levels 0 and 1 can split, and
            // level-2 calls return empty. A segment whose farthest point is within epsilon is kept
            // whole, unless that point is past half of epsilon and the vanishing-direction test
            // below asks for a split.
            if (end - start < nepsilon  || level >= 2)
            {
                return new List<int>();
            }
            else
            {
                Vector2d line1 = points[start];
                Vector2d line2 = points[end];
                double maxdis = double.MinValue;
                int maxindex = 0;
                Vector3d xyLine = this.GetLineParameter(line1, line2);
                // The scan stops before end, and end lies on the reference segment, so skipping it
                // changes nothing.
                for (int i = start; i < end; i++)
                {
                    Vector2d pos = points[i];
                    double dis = EvteTia.Utils.PointTolineSegmentDistance2(pos, line1, line2);
                    if (dis > maxdis)
                    {
                        maxdis = dis;
                        maxindex = i;
                    }
                }
                if (maxdis < epsilon)
                {
                    double ori_dis = 0;
                    double dis1 = 0;
                    double dis2 = 0;
                    bool bContinue = false;
                    // Borderline case: the chord and the two halves split at the farthest point
                    // are matched against vanishing directions. A split is forced when the halves
                    // match different directions and the chord's vanishing-angle distance is no
                    // greater than the halves' mean.
                    if (maxdis > 0.5 * epsilon)
                    {
                        LineSegment2 orgLine = new LineSegment2(new Point2(points[start]), new Point2(points[end]));
                        LineSegment2 line11 = new LineSegment2(new Point2(points[start]), new Point2(points[maxindex]));
                        LineSegment2 line12 = new LineSegment2(new Point2(points[maxindex]), new Point2(points[end]));
                        int ivp;
                        ori_dis = viewRoomBox.FindVanishingAngleDistance(orgLine, out ivp);
                        int iv1;
                        dis1 = viewRoomBox.FindVanishingAngleDistance(line11, out iv1);
                        int iv2;
                        dis2 = viewRoomBox.FindVanishingAngleDistance(line12, out iv2);
                        if (iv1 != iv2 && ori_dis <= (dis1 + dis2) / 2)
                        {
                            bContinue = true;
                        }
                    }

                    if (!bContinue)
                    {
                        return new List<int>() { start, end };
                    }
                }

                // The left half includes maxindex and the right half starts after it. Merging
                // drops part1's last index and appends part2; an empty half is replaced by its own
                // endpoints. Example: part1 {0, 10} and part2 {11, 20} merge to {0, 11, 20}, while
                // part1 {0, 10} with an empty part2 gives {0, 10, 20}.
                List<int> part1 = FitPolyLines(points, epsilon, nepsilon, start, maxindex, level + 1);
                List<int> part2 = FitPolyLines(points, epsilon, nepsilon, maxindex + 1, end, level + 1);
                List<int> whole = new List<int>();
                if (part1.Count > 0)
                {
                    whole.AddRange(part1);
                    whole.RemoveAt(whole.Count - 1);
                }
                else
                {
                    whole.Add(start);
                }
                if (part2.Count > 0)
                {
                    whole.AddRange(part2);
                }
                else
                {
                    whole.Add(maxindex);
                    whole.Add(end);
                }
                return whole;
            }
        }

        /// <summary>
        /// Returns ptSpeeds wrapped in a one-element list unless the sketch is a single stroke at
        /// least a tenth of the canvas height long in 2D. For such a stroke it runs TrySplitStroke,
        /// whose result is stored on the stroke, and returns the list still empty.
        /// </summary>
        List<List<double>> TryDividSketch(MeshSketchObject sketch, List<double> ptSpeeds)
        {
            List<List<double>> children = new List<List<double>>();
            double total_2dLength = 0;
            foreach(MeshStroke stroke in sketch.strokes)
            {
                total_2dLength += stroke.Get2DLength();
            }
            if(sketch == null || sketch.strokes.Count != 1 || total_2dLength < this.Canvas.Height / 10)
            {
                children.Add(ptSpeeds);
                return children;
            }
            else
            {
                MeshStroke stroke = sketch.strokes[0];
                TrySplitStroke(stroke);
                return children;
            }

        }

        /// <summary>
        /// Splits one stroke into near-straight sections. It stores each section's regression line,
        /// vanishing direction and direction probabilities on the stroke, in parallel lists indexed
        /// by section. The child strokes are only used to compute these values and are not kept.
        /// </summary>
        void TrySplitStroke(MeshStroke stroke)
        {
            List<Vector2d> points2d = stroke.Get2DPoints();
            Vector2d min_point = Vector2d.MaxValue;
            Vector2d max_point = Vector2d.MinValue;
            foreach(Vector2d spoint in points2d)
            {
                min_point = Vector2d.Min(min_point, spoint);
                max_point = Vector2d.Max(max_point, spoint);
            }
            float st_split_threshold = SketchView.StrokeDecomposeThreshold;
            // epsilon scales with the bounding-box diagonal: a 200-pixel diagonal with a threshold
            // of 20 gives 10. nepsilon is a quarter of the point count capped at 5, so 12 points
            // give 3 and 100 points give 5.
            double epsilon = (max_point - min_point).Length() / st_split_threshold;
            int nepsilon = Math.Min(points2d.Count / 4, 5);
            List<int> splitpoints = FitPolyLines(points2d, epsilon, nepsilon, 0, points2d.Count - 1, 0);
            
            // When no split was produced, the whole stroke becomes one section.
            if(splitpoints.Count == 0)
            {
                splitpoints.Add(0);
                splitpoints.Add(points2d.Count - 1);
            }
            int nsections = splitpoints.Count - 1;
            List<MeshStroke> children = new List<MeshStroke>();
            for (int i = 0; i < nsections; i++)
            {
                int index_st = splitpoints[i];
                int index_ed = splitpoints[i + 1];
                int len = index_ed - index_st + 1;
                // Each section after the first is extended one point back, and any section with
                // room one point forward, so neighbors overlap. Example: splits {0, 10, 20} over
                // 21 points give sections 0–11 and 9–20.
                if(i > 0)
                {
                    index_st --;
                }
                if(index_st + len < points2d.Count)
                {
                    len ++;
                }

                MeshStroke child = new MeshStroke(points2d.GetRange(index_st, len), stroke.size2);
                AssociateStrokeVanishingInfo(child);
                children.Add(child);
            }
            stroke.splitIndex = splitpoints;
            stroke.splitStrokeRegressionLines = new List<LineSegment2>();
            stroke.splitStrokeVanishingDirs = new List<int>();
            stroke.splitStrokeVanishingDirProb = new List<double[]>();
            for(int i = 0; i < children.Count; ++ i)
            {
                stroke.splitStrokeRegressionLines.Add(children[i].regressLine);
                stroke.splitStrokeVanishingDirs.Add(children[i].vanishingDir);
                stroke.splitStrokeVanishingDirProb.Add(children[i].vanishingDirProb);
            }
            
        }


        /// <summary>
        /// Replaces a sketch with one smoothed stroke. The points of all its strokes are
        /// concatenated in order, run through a cubic spline and resampled, then moved onto a
        /// least-squares polynomial. Returns the fit's RMS error. mstroke uses the current pen size
        /// and brush color.
        /// </summary>
        double SmoothMeshStroke(MeshSketchObject sketch, out MeshStroke mstroke)
        {
            List<Vector2d> points2d = new List<Vector2d>();
            double total_2dLength = 0;
            foreach (MeshStroke stroke in sketch.strokes)
            {
                foreach (StrokePoint p in stroke.strokePoints)
                {
                    points2d.Add(p.pos2);
                }
                total_2dLength += stroke.Get2DLength();
            }
            CubicSpline2 spline = new CubicSpline2(points2d.ToArray());
            // One sample per 15 pixels of 2D length, with a floor of 5: a length of 300 gives 20
            // samples, a length of 60 gives 5.
            int sample_num = (int)(total_2dLength / 15);
            spline.SamplePoints(sample_num > 5 ? sample_num : 5);
            
            int num = spline.sampledPoints_.Count;
            bool swap_sort = false;
            double[] x = new double[num];
            double[] y = new double[num];
            double min_x = double.MaxValue;
            double max_x = double.MinValue;
            double min_y = double.MaxValue;
            double max_y = double.MinValue;

            for (int i = 0; i < num; ++i)
            {
                Vector2d p = spline.sampledPoints_[i];
                x[i] = p.x;
                y[i] = p.y;
                min_x = min_x < p.x ? min_x : p.x;
                max_x = max_x > p.x ? max_x : p.x;
                min_y = min_y < p.y ? min_y : p.y;
                max_y = max_y > p.y ? max_y : p.y;
            }

            // The polynomial is taken as a function of the axis with the larger extent, so steep
            // strokes are fitted as x = f(y) and stay single-valued.
            if ((max_x - min_x) < (max_y - min_y))
            {
                // sort according to y values
                swap_sort = true;
            }
            // alglib's m counts basis functions, so 3 gives a quadratic.
            int info; int m = 3;
            alglib.barycentricinterpolant p_st_line;
            alglib.polynomialfitreport rep;
            if (swap_sort)
            {
                alglib.polynomialfit(y, x, m, out info, out p_st_line, out rep);
            }
            else
            {
                alglib.polynomialfit(x, y, m, out info, out p_st_line, out rep);
            }
            System.Console.WriteLine("Stroke fit: {0}", info);
            for (int i = 0; i < num; i++)
            {
                Vector2d temp = spline.sampledPoints_[i];
                double d1; double d2; double d3;
                double fx, fy; double fdx, fdy;
                if (swap_sort)
                {
                    d1 = temp.y;
                    alglib.barycentricdiff1(p_st_line, d1, out fx, out fdx);
                    fy = d1;
                    // The fitted curve is (f(y), y), so its tangent is (f'(y), 1).
                    fdy = 1;
                    spline.sampledPoints_[i] = new Vector2d(fx, d1);
                    spline.sampledPointsTangents_[i] = new Vector2d(fdx, fdy);
                }
                else
                {
                    d1 = temp.x;
                    fx = d1;
                    // The fitted curve is (x, f(x)), so its tangent is (1, f'(x)).
                    fdx = 1;
                    alglib.barycentricdiff1(p_st_line, d1, out fy, out fdy);
                    spline.sampledPoints_[i] = new Vector2d(d1, fy);
                    spline.sampledPointsTangents_[i] = new Vector2d(fdx, fdy);
                }
            }
            // Called only after every sample's position and tangent have been replaced by the
            // polynomial's values.
            spline.GetSamplePointsNormals();
            mstroke = MeshStroke.ConstructFromSpline(spline.sampledPoints_, spline.sampledPointsNormals_, penBrushSize, brushColor);
            return rep.rmserror;
        }
    }
}

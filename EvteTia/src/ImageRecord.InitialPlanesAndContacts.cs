/*
 * Picks a host plane for each sketch object from its candidate planes, then keeps the 3D data that
 * depends on that choice up to date. Plane selection first builds label arrays: each determined or
 * fixed-point sketch seeds one array, which is spread breadth-first through sketch contacts. It
 * scores each array with the MRF energy and passes the lowest to the native MarkovRandomField
 * solver. A later pass slides the chosen planes within per-sketch ranges. Contacts must already be
 * in each sketch's contacts and in sketchContacts, since both selection and propagation read them.
 * hostPlane must be set before the normal, canvas, hull and shrink routines, which skip sketches
 * without one.
 */
using System;
using System.Collections.Generic;
using MyGeometry;
using System.Linq;
using MRFWrapper;

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        // given random initial plane selection, guess more initial plans based on
        /// local sketching layer
        List<int[]> GuessInitialPlanes(List<MeshSketchObject> sketches)
        {
            int sketch_count = sketches.Count;
            List<int[]> initial_guesses = new List<int[]>();

            // Labels in this overload are positions in the concatenation of every sketch's current
            // candidatePlanes, taken sketch by sketch in list order, so a guess array can be
            // decoded against this same list.
            List<Plane> all_current_candidate_planes = GetAllCurrentCandidatePlanes(sketches);

            foreach (MeshSketchObject sketch in sketches)
            {
                // Position of the sketch in the caller's list; each guess array is indexed by this
                // position, one slot per sketch.
                int sketch_index = sketches.IndexOf(sketch);
                // Only sketches with a known plane or a fixed point can seed a guess, so the
                // result holds one array per such sketch.
                if (sketch.determined || sketch.fixedPoint != null)
                {
                    // Starting from a random full assignment gives every sketch a valid label,
                    // including sketches the propagation below never reaches.
                    int[] initial_guess = this.RandomizedInitialGuess(sketches, all_current_candidate_planes);
                    // Marks sketches already labelled from this seed; each new seed starts with a
                    // fresh array, so the guesses do not interfere with each other.
                    bool[] picked = new bool[sketch_count];
                    if (sketch.determined)
                    {
                        // A determined sketch keeps its own hostPlane; if that plane is not among
                        // the current candidates, IndexOf gives -1 and the guess is rejected with
                        // an exception.
                        initial_guess[sketch_index] = all_current_candidate_planes.IndexOf(sketch.hostPlane);
                        if (initial_guess[sketch_index] == -1)
                        {
                            throw new Exception();
                        }
                    }
                    else
                    {
                        // For a fixed point, choose the candidate whose projection of the fixed
                        // point lies closest to fixePointPlane; with no candidates, the random
                        // label stays.
                        Plane picked_plane = sketch.fixePointPlane;
                        double min_dist = double.MaxValue;
                        foreach (Plane candidate in sketch.candidatePlanes)
                        {
                            Vector3d projected_pos3 = this.Camera.ProjectPointToPlane(sketch.fixedPoint.pos2, candidate.center, candidate.normal);
                            // Distance is measured along the fixed plane's normal; with a unit
                            // normal, a projection at center + 3·normal gives 3, and any point
                            // inside the plane gives 0.
                            double cur_dist = Math.Abs((projected_pos3 - picked_plane.center).Dot(picked_plane.normal));
                            if (min_dist > cur_dist)
                            {
                                initial_guess[sketch_index] = all_current_candidate_planes.IndexOf(candidate);
                                min_dist = cur_dist;
                            }
                        }
                    }
                    // The seed itself is marked so that propagation never overwrites its label.
                    picked[sketch_index] = true;
                    // propagate the constraint
                    Queue<MeshSketchObject> seeds = new Queue<MeshSketchObject>();
                    // Breadth-first walk outward from the seed: each sketch reached through a
                    // contact picks the candidate that best agrees with the sketch it was reached
                    // from.
                    seeds.Enqueue(sketch);
                    while (seeds.Count > 0)
                    {
                        MeshSketchObject seed = seeds.Dequeue();
                        int seed_index = sketches.IndexOf(seed);
                        // The seed's plane is read back from the guess array, so a neighbor's
                        // label depends on whatever was chosen for the sketch that reached it.
                        Plane hostPlane = all_current_candidate_planes[initial_guess[seed_index]];
                        foreach (SketchContact c in seed.contacts)
                        {
                            // GetPartner returns the sketch on the other side of the contact from
                            // seed.
                            MeshSketchObject neighbor = c.GetPartner(seed);
                            int neighbor_index = sketches.IndexOf(neighbor);
                            // A partner that is missing from the list (IndexOf gives -1) is
                            // skipped. The picked check labels each sketch at most once per seed
                            // and stops the walk on cycles.
                            if (neighbor_index != -1 && !picked[neighbor_index])
                            {
                                // The contact's 2D position lifted onto the seed's plane; the
                                // neighbor should meet the seed at this 3D point.
                                Vector3d projected_pos3_toSeedPlane = this.Camera.ProjectPointToPlane(c.pos2, hostPlane.center, hostPlane.normal);
                                double min_dist = double.MaxValue;
                                foreach (Plane candidate in neighbor.candidatePlanes)
                                {
                                    Vector3d neighbor_projected_pos3 = this.Camera.ProjectPointToPlane(c.pos2, candidate.center, candidate.normal);
                                    // Gap between the contact lifted onto the neighbor's candidate
                                    // and onto the seed's plane. For example, points 0.2 apart
                                    // beat points 1.5 apart, so planes that meet at the contact
                                    // win.
                                    double cur_dist = (neighbor_projected_pos3 - projected_pos3_toSeedPlane).Length();
                                    if (cur_dist < min_dist)
                                    {
                                        initial_guess[neighbor_index] = all_current_candidate_planes.IndexOf(candidate);
                                        min_dist = cur_dist;
                                    }
                                }
                                // The neighbor becomes a seed in turn, so the choice spreads along
                                // chains of contacts to every connected sketch.
                                seeds.Enqueue(neighbor);
                                picked[neighbor_index] = true;
                            }
                        }
                    }
                    initial_guesses.Add(initial_guess);
                }
            }
            // With no determined or fixed-point sketch, one fully random guess is returned, so
            // callers always get at least one array.
            if (initial_guesses.Count == 0)
            {
                initial_guesses.Add(this.RandomizedInitialGuess(sketches, all_current_candidate_planes));
            }

            Console.WriteLine("#" + initial_guesses.Count + " initial guesses generated");
            return initial_guesses;
        }

        // based on a specific subset of planes
        List<int[]> GuessInitialPlanes(List<MeshSketchObject> sketches, List<Plane> candidate_planes)
        {
            // Same procedure as the overload above, but labels are positions in the caller's
            // candidate_planes, which MRFPlanesSelection uses as its label set, so guesses and MRF
            // labels match.
            int sketch_count = sketches.Count;
            List<int[]> initial_guesses = new List<int[]>();

            foreach (MeshSketchObject sketch in sketches)
            {
                int sketch_index = sketches.IndexOf(sketch);
                if (sketch.determined || sketch.fixedPoint != null)
                {
                    // Random start for this seed, with indices taken from candidate_planes.
                    int[] initial_guess = this.RandomizedInitialGuess(sketches, candidate_planes);
                    bool[] picked = new bool[sketch_count];
                    if (sketch.determined)
                    {
                        // Throws when the determined sketch's hostPlane is not in the supplied
                        // list.
                        initial_guess[sketch_index] = candidate_planes.IndexOf(sketch.hostPlane);
                        if (initial_guess[sketch_index] == -1)
                        {
                            throw new Exception();
                        }
                    }
                    else
                    {
                        Plane picked_plane = sketch.fixePointPlane;
                        double min_dist = double.MaxValue;
                        foreach (Plane candidate in sketch.candidatePlanes)
                        {
                            Vector3d projected_pos3 = this.Camera.ProjectPointToPlane(sketch.fixedPoint.pos2, candidate.center, candidate.normal);
                            // Same fixed-point distance as above: the absolute offset of the
                            // projected point along fixePointPlane's normal.
                            double cur_dist = Math.Abs((projected_pos3 - picked_plane.center).Dot(picked_plane.normal));
                            if (min_dist > cur_dist)
                            {
                                // Each winning candidate is stored as its position in
                                // candidate_planes, not in the sketch's own list.
                                initial_guess[sketch_index] = candidate_planes.IndexOf(candidate);
                                min_dist = cur_dist;
                            }
                        }
                    }
                    picked[sketch_index] = true;
                    // propagate the constraint
                    Queue<MeshSketchObject> seeds = new Queue<MeshSketchObject>();
                    seeds.Enqueue(sketch);
                    while (seeds.Count > 0)
                    {
                        MeshSketchObject seed = seeds.Dequeue();
                        int seed_index = sketches.IndexOf(seed);
                        // Labels stored earlier are decoded against candidate_planes, the same
                        // list used to encode them.
                        Plane hostPlane = candidate_planes[initial_guess[seed_index]];
                        foreach (SketchContact c in seed.contacts)
                        {
                            MeshSketchObject neighbor = c.GetPartner(seed);
                            int neighbor_index = sketches.IndexOf(neighbor);
                            if (neighbor_index != -1 && !picked[neighbor_index])
                            {
                                // The contact point lifted onto the seed's chosen plane serves as
                                // the target for each neighbor candidate.
                                Vector3d projected_pos3_toSeedPlane = this.Camera.ProjectPointToPlane(c.pos2, hostPlane.center, hostPlane.normal);
                                double min_dist = double.MaxValue;
                                foreach (Plane candidate in neighbor.candidatePlanes)
                                {
                                    Vector3d neighbor_projected_pos3 = this.Camera.ProjectPointToPlane(c.pos2, candidate.center, candidate.normal);
                                    // Euclidean distance between the two 3D lifts of the same 2D
                                    // contact.
                                    double cur_dist = (neighbor_projected_pos3 - projected_pos3_toSeedPlane).Length();
                                    if (cur_dist < min_dist)
                                    {
                                        initial_guess[neighbor_index] = candidate_planes.IndexOf(candidate);
                                        min_dist = cur_dist;
                                    }
                                }
                                seeds.Enqueue(neighbor);
                                picked[neighbor_index] = true;
                            }
                        }
                    }
                    initial_guesses.Add(initial_guess);
                }
            }
            // Guarantees at least one guess for the energy comparison in MRFPlanesSelection.
            if (initial_guesses.Count == 0)
            {
                initial_guesses.Add(this.RandomizedInitialGuess(sketches, candidate_planes));
            }

            Console.WriteLine("#" + initial_guesses.Count + " initial guesses generated");
            return initial_guesses;
        }

        /// <summary>
        /// Gathers every plane from every group in candidatePlaneGroups, not just each sketch's
        /// current candidatePlanes, in sketch then group order.
        /// </summary>
        List<Plane> GetAllCandidatePlanes(List<MeshSketchObject> sketches)
        {
            List<Plane> ret = new List<Plane>();
            foreach (MeshSketchObject msketch in sketches)
            {
                for (int layer_idx = 0; layer_idx < msketch.candidatePlaneGroups.Count; layer_idx++)
                {
                    ret.AddRange(msketch.candidatePlaneGroups[layer_idx]);
                }
            }
            return ret;
        }

        /// <summary>
        /// Concatenates each sketch's current candidatePlanes in list order; GuessInitialPlanes
        /// relies on this order for its label indices.
        /// </summary>
        List<Plane> GetAllCurrentCandidatePlanes(List<MeshSketchObject> sketches)
        {
            List<Plane> ret = new List<Plane>();
            foreach (MeshSketchObject msketch in sketches)
            {
                ret.AddRange(msketch.candidatePlanes);
            }
            return ret;
        }

        /// <summary>
        /// Rebuilds allHostingPlanes from scratch with one entry per sketch that has a plane, then
        /// turns every normal, including surface and stroke geometry, toward the eye.
        /// </summary>
        private void GetAllHostingPlanes()
        {
            this.allHostingPlanes.Clear();
            foreach (MeshSketchObject sketchobj in meshSketchObjects)
            {
                if (sketchobj.hostPlane != null)
                {
                    // Sketch lines are computed for each plane before it joins the list.
                    sketchobj.hostPlane.ComputeSketchLines();
                    allHostingPlanes.Add(sketchobj.hostPlane);
                }
            }
            RectifyPlaneNormalsToEyepos(this.allHostingPlanes);
            RectifyAdditionalSurfaceNormal();
        }

        /// <summary>
        /// Orients the normals of extra geometry; surfaces may be null and is then skipped, as is
        /// any stroke without geometry.
        /// </summary>
        private void RectifyAdditionalSurfaceNormal()
        {
            if (this.surfaces != null)
            {
                foreach (FoldingPlanar item in this.surfaces)
                {
                    foreach (PlanarShape3 shape in item.planarElements)
                    {
                        this.RectifyPlaneNormalsToEyepos(shape);
                    }
                }
            }
            foreach (MeshSketchObject msobj in this.meshSketchObjects)
            {
                foreach (MeshStroke stroke in msobj.strokes)
                {
                    if (stroke.geometry != null)
                    {
                        foreach (FoldingPlanar item in stroke.geometry)
                        {
                            foreach (PlanarShape3 shape in item.planarElements)
                            {
                                this.RectifyPlaneNormalsToEyepos(shape);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fits each host plane to its sketch with a factor of 1f; sketches without a plane are
        /// left as they are.
        /// </summary>
        private void ShrinkAllPlanesToSketch()
        {
            foreach (MeshSketchObject sketchobj in meshSketchObjects)
            {
                if (sketchobj.hostPlane != null)
                    sketchobj.hostPlane.ShrinkToSketch(sketchobj, 1f);
            }
        }

        /// <summary>
        /// The hull list is replaced on each call. For each sketch with a plane, the hull is
        /// computed before its 2D projection.
        /// </summary>
        private void GetAllSketchesConvexHull()
        {
            allConvexHulls = new List<PlanarShape3>();
            foreach (MeshSketchObject sketchobj in meshSketchObjects)
            {
                if (sketchobj.hostPlane != null)
                {
                    sketchobj.hostPlane.ComputeSketchConvexHull();
                    allConvexHulls.Add(sketchobj.hostPlane.convexHull);
                    this.Camera.Compute2D(sketchobj.hostPlane.convexHull);
                }
            }
        }

        /// <summary>
        /// For each sketch with a plane, the order matters: canvas first, then its 2D form, then
        /// its normal turned toward the eye, and last the offset polygon. The offset is built from
        /// that corrected normal, so it moves away from the viewer.
        /// </summary>
        private void GetAllSketchesDrawingCanvas()
        {
            foreach (MeshSketchObject sketchobj in meshSketchObjects)
            {
                if (sketchobj.hostPlane != null)
                {
                    sketchobj.hostPlane.GetDrawingCanvas();
                    this.Camera.Compute2D(sketchobj.hostPlane.drawingCanvas);
                    RectifyPlaneNormalsToEyepos(sketchobj.hostPlane.drawingCanvas);
                    sketchobj.strokeOffsetPolygon = GetOffsetPolygon(sketchobj);
                }
            }
        }

        // mark which drawing canvas is actually clipped
        private void MarkAllDrawingCanvas()
        {
            // Sets drawingCanvas.clipped on every sketch with a plane; a canvas is created lazily
            // when missing.
            foreach (MeshSketchObject sketchobj in meshSketchObjects)
            {
                if (sketchobj.hostPlane != null)
                {
                    // Lazy creation repeats the same steps as GetAllSketchesDrawingCanvas, minus
                    // the offset polygon.
                    if (sketchobj.hostPlane.drawingCanvas == null)
                    {
                        sketchobj.hostPlane.GetDrawingCanvas();
                        this.Camera.Compute2D(sketchobj.hostPlane.drawingCanvas);
                        RectifyPlaneNormalsToEyepos(sketchobj.hostPlane.drawingCanvas);
                    }
                    // Reset before the test, so a flag left from an earlier call never survives.
                    sketchobj.hostPlane.drawingCanvas.clipped = false;
                    // A canvas counts as clipped whenever its shape differs from the host plane's
                    // shape.
                    if (!PlanarShape3.IsSameShape(sketchobj.hostPlane, sketchobj.hostPlane.drawingCanvas))
                        sketchobj.hostPlane.drawingCanvas.clipped = true;
                }
            }
        }

        // create an offset polygon starting from the current sketch object's drawing canvas
        private Cuboid GetOffsetPolygon(MeshSketchObject msobj)
        {
            // Returns null for a sketch with no plane or no canvas; ResetPolygonOffset uses a
            // non-null polygon as its marker for which sketches to rebuild.
            if (msobj.hostPlane == null || msobj.hostPlane.drawingCanvas == null)
            {
                return null;
            }
            // Builds a prism with 2n points. Points 0..n-1 are the canvas vertices and points
            // n..2n-1 are the same vertices pushed back by SketchView.offset times the canvas
            // normal. For example, a 4-vertex canvas gives 8 points, and vertex i pairs with i +
            // 4.
            int vertices_count = msobj.hostPlane.drawingCanvas.points.Length;
            Point3[] points = new Point3[vertices_count * 2];
            for (int i = 0; i < vertices_count; i++)
            {
                Vector3d pos = msobj.hostPlane.drawingCanvas.points[i].pos;
                points[i] = new Point3(pos);
                // After the normal is turned toward the eye, subtracting it moves the copy to the
                // side away from the viewer.
                pos -= SketchView.offset * msobj.hostPlane.drawingCanvas.normal;
                points[i + vertices_count] = new Point3(pos);
            }
            Cuboid offset_poly = new Cuboid(points);
            return offset_poly;
        }

        // update all polygon offset
        public void ResetPolygonOffset()
        {
            // Only sketches that already have an offset polygon are rebuilt, so new
            // SketchView.offset values reach them without adding polygons to other sketches.
            foreach (MeshSketchObject msobj in meshSketchObjects)
            {
                if (msobj.strokeOffsetPolygon != null)
                {
                    msobj.strokeOffsetPolygon = GetOffsetPolygon(msobj);
                }
            }

            // update surface polygon
            offsetSurfaces = new List<Cuboid>();
            foreach (FoldingPlanar b in this.surfaces)
            {
                foreach (PlanarShape3 planarElement in b.planarElements)
                {
                    int vertices_count = planarElement.points.Length;
                    Point3[] points4 = new Point3[vertices_count * 2];
                    for (int i = 0; i < vertices_count; i++)
                    {
                        Vector3d pos = planarElement.points[i].pos;
                        points4[i] = new Point3(pos);
                        pos -= SketchView.offset * planarElement.normal;
                        points4[i + vertices_count] = new Point3(pos);
                    }
                    Cuboid offset_poly = new Cuboid(points4);
                    offsetSurfaces.Add(offset_poly);
                }
            }
        }

        private void RectifyPlaneNormalsToEyepos(List<Plane> planes)
        {
            // Makes every plane's normal face the eye: a negative dot product between the
            // eye-to-center vector and the normal means it points away.
            Vector3d eyepos = this.Camera.GetEyePosition();
            foreach (Plane plane in planes)
            {
                // The list holds null for a sketch without a plane after DecidePlaneOptimization.
                if (plane == null)
                    continue;
                Vector3d eye2plane = eyepos - plane.center;
                if (eye2plane.Dot(plane.normal) < 0)
                    plane.normal = new Vector3d() - plane.normal.Normalize();

                Plane shape = plane;
                // The canvas is tested against its own center, separately from its plane, because
                // it can lie on a different side relative to the eye.
                if (shape.drawingCanvas != null)
                {
                    Vector3d eye2center_dt = eyepos - shape.drawingCanvas.center;
                    if (eye2center_dt.Dot(shape.drawingCanvas.normal) < 0)
                    {
                        shape.drawingCanvas.normal = new Vector3d() - shape.drawingCanvas.normal.Normalize();
                        // When the canvas normal is flipped, every triangle face takes the canvas
                        // normal so that they stay consistent; faces are not touched when no flip
                        // happens.
                        if (shape.triangleFaces != null)
                        {
                            foreach (PlanarShape3 planarElement in shape.triangleFaces)
                            {
                                planarElement.normal = shape.drawingCanvas.normal;
                            }
                        }
                    }
                }
            }
        }

        private void RectifyPlaneNormalsToEyepos(PlanarShape3 shape)
        {
            Vector3d eyepos = this.Camera.GetEyePosition();
            // Single-shape version of the same test. For example, with the eye at (0,0,10), center
            // at the origin and normal (0,0,-1), the dot product is -10, so the normal becomes
            // (0,0,1).
            Vector3d eye2center = eyepos - shape.center;
            if (eye2center.Dot(shape.normal) < 0)
                shape.normal = new Vector3d() - shape.normal.Normalize();
        }

        /// <summary>
        /// the single current candidate plane based hosting plane
        /// </summary>
        /// <param name="sketches"></param>
        /// <returns></returns>
        int[] RandomizedInitialGuess(List<MeshSketchObject> sketches, List<Plane> candidate_planes)
        {
            // Returns one label per sketch, in sketch order; each label is the position in
            // candidate_planes of a uniformly chosen member of that sketch's own candidatePlanes.
            int obj_count = sketches.Count;
            int[] ret = new int[obj_count];
            Random random = new Random();// random number generator
            int sketch_index = 0;
            int ncandidate, pick_index;
            foreach (MeshSketchObject msketch in sketches)
            {
                ncandidate = msketch.candidatePlanes.Count;
                // Next(0, n) returns a value from 0 to n-1, so each sketch needs at least one
                // candidate or the indexer below throws.
                pick_index = random.Next(0, ncandidate);
                ret[sketch_index] = candidate_planes.IndexOf(msketch.candidatePlanes[pick_index]);
                sketch_index++;
            }
            // Every sketch's pick must occur in candidate_planes; a missing one gives -1 and the
            // whole guess is rejected.
            foreach (int i in ret)
            {
                if (i == -1)
                {
                    throw new Exception();
                }
            }
            return ret;
        }

        /// <summary>
        /// solve a graph labeling problem of seleting best planes for strokes
        /// use MRF optimization
        /// </summary>
        /// <param name="sketches">list of sketches</param>
        /// <param name="contacts">list of all sketch contacts</param>
        /// <param name="all_candidate_planes">candidate planes of all sketches</param>
        /// <returns>the optimized minimum engery</returns>
        private double MRFPlanesSelection(List<MeshSketchObject> sketches, // sketches
                                        List<SketchContact> contacts, // contacts
                                        List<Plane> all_candidate_planes // surfaces
                                        )
        {
            // An empty sketch list skips optimization and reports the largest possible energy.
            if (sketches.Count < 1)
            {
                return double.MaxValue;
            }

            // 1. get the data energy matrix
            // -----------------------

            // a. define the smoothness matrix
            double max_plane_energy = 100000;
            // Each candidate plane is one label. The smoothness matrix is labels × labels,
            // row-major and symmetric, and its diagonal stays 0.
            int labels = all_candidate_planes.Count;
            double[] smoothness_energy = new double[labels * labels];
            for (int i = 0; i < labels - 1; i++)
            {
                Plane plane1 = all_candidate_planes[i];
                for (int j = i + 1; j < labels; j++)
                {
                    Plane plane2 = all_candidate_planes[j];

                    // With 3 labels, i = 0 and j = 2, the pair fills cells 2 and 6, which are
                    // mirrors of each other.
                    int index12 = i * labels + j;
                    int index21 = j * labels + i;
                    // Two planes of the same sketch get the full penalty. Sketches that do not
                    // touch get a flat 100. Only touching sketches pay the computed pairwise
                    // distance.
                    if (plane1.hostSketch == plane2.hostSketch)
                        smoothness_energy[index12] = smoothness_energy[index21] = max_plane_energy; // don't let them be neighbor
                    else if (!IsInContact(plane1.hostSketch, plane2.hostSketch))
                        smoothness_energy[index12] = smoothness_energy[index21] = 100; // this value should tend to 0
                    else
                    {
                        double energy = ComputePlanesMRFPairwiseDistance(plane1, plane2);
                        smoothness_energy[index12] = smoothness_energy[index21] = energy;
                    }
                }
            }

            // b. compute the data constrction
            int nnodes = sketches.Count;
            // Data cost is nnodes × labels, row-major, with one row per sketch: a label from
            // another sketch costs 100000, so each sketch is in practice held to its own
            // candidates.
            double[] data_constraints = new double[nnodes * labels];
            for (int row = 0; row < nnodes; row++)
            {
                MeshSketchObject current_sketch = sketches[row];
                for (int col = 0; col < labels; col++)
                {
                    Plane candidate_plane = all_candidate_planes[col];
                    if (candidate_plane.hostSketch != current_sketch)
                    {
                        data_constraints[row * labels + col] = max_plane_energy; //infinity
                    }
                    // otherwise the cost is only determined by the constraint
                    else if (current_sketch.fixedPoint != null)
                    {
                        Plane fixed_plane = current_sketch.fixePointPlane;
                        Vector3d projected_point = this.Camera.ProjectPointToPlane(current_sketch.fixedPoint.pos2, candidate_plane.center, candidate_plane.normal);
                        // Fixed-point cost is 0.1 × distance × 100000 = 10000 × distance; a
                        // projection 0.5 off the fixed plane costs 5000, so nearer planes are
                        // strongly preferred.
                        double cur_dist = Math.Abs((projected_point - fixed_plane.center).Dot(fixed_plane.normal));
                        data_constraints[row * labels + col] = 0.1 * cur_dist * max_plane_energy;
                    }
                    else
                        data_constraints[row * labels + col] = 0.1;
                }
            }

            // 2. get the pair energy and contact array
            // ------------------------------------
            List<SketchContact> topology_contacts = new List<SketchContact>();
            // Keeps the first contact for each unordered sketch pair, so (a, b) and (b, a) or
            // repeated hits add only one edge to the solver.
            foreach (SketchContact s_contact in contacts)
            {
                // some times may find same pairs
                MeshSketchObject sketch_1 = s_contact.sketch1;
                MeshSketchObject sketch_2 = s_contact.sketch2;
                bool exists_c = false;
                foreach (SketchContact tmp_c in topology_contacts)
                {
                    if ((tmp_c.sketch1 == sketch_1 && tmp_c.sketch2 == sketch_2) ||
                        (tmp_c.sketch2 == sketch_1 && tmp_c.sketch1 == sketch_2))
                    {
                        exists_c = true;
                        break;
                    }
                }
                if (!exists_c)
                {
                    topology_contacts.Add(s_contact);
                }
            }

            int npairs = topology_contacts.Count;
            // Edges are flattened as [a0, b0, a1, b1, ...], using sketch positions in the list,
            // which is the layout passed to mrf.run.
            int[] pair_contacts = new int[npairs * 2];
            int contact_index = 0;

            foreach (SketchContact s_contact in topology_contacts)
            {
                int sketch_1_index = sketches.IndexOf(s_contact.sketch1);
                int sketch_2_index = sketches.IndexOf(s_contact.sketch2);
                pair_contacts[contact_index] = sketch_1_index;
                pair_contacts[contact_index + 1] = sketch_2_index;
                contact_index += 2;
            }

            // Every edge gets weight 1.0, so all contacts count equally in the pairwise energy.
            double[] pair_weights = new double[npairs];
            for (int i = 0; i < npairs; i++)
            {
                pair_weights[i] = 1.0;
            }

            //-------------------
            // first search all possible initial results to find a good one
            int iterations = 100;
            int[] results = new int[nnodes];
            int[] initial_guess = null;
            double min_init_energy = double.MaxValue;
            // Candidate starts come from the contact-propagated guesses, encoded against
            // all_candidate_planes so that they match the label numbering above.
            List<int[]> initial_guesses = GuessInitialPlanes(sketches, all_candidate_planes);
            foreach (int[] cur_initial_guess in initial_guesses)
            {
                double cur_init_energy = this.ComputeMRFEnergy(cur_initial_guess, data_constraints, smoothness_energy,
                                                        pair_contacts, npairs, labels,
                                                        nnodes);
                // Strict comparison keeps the earliest guess on ties.
                if (cur_init_energy < min_init_energy)
                {
                    min_init_energy = cur_init_energy;
                    initial_guess = cur_initial_guess;
                }
            }

            // then this initial guess can be given as the initial guess for final MRF optimation
            double finalEnergy;
            double discrete_energy = double.MaxValue;
            if (initial_guess != null)
            {
                double initial_energy = ComputeMRFEnergy(initial_guess, data_constraints, smoothness_energy,
                                                        pair_contacts, npairs, labels,
                                                        nnodes);
                Console.WriteLine("----------------------------------------------------------------");
                Console.WriteLine("initial MRF energy: " + initial_energy, true);
                MarkovRandomField mrf = new MarkovRandomField();
                unsafe
                {
                    // The arrays are pinned so that the native solver can read the inputs and
                    // write its labels into results through raw pointers during the call.
                    fixed (int* con_contacts = pair_contacts, init_guess_results = initial_guess, results_results = results)
                    {
                        fixed (double* d_constrs = data_constraints, sm_energy = smoothness_energy, pair_ws = pair_weights)
                        {
                            finalEnergy = mrf.run(nnodes, labels,
                                d_constrs, npairs, con_contacts,
                                sm_energy, iterations, pair_ws, init_guess_results, results_results);
                        }
                    }
                }

                // Energy is recomputed on the solver's labels with the same managed function, so
                // the value returned can be compared with the initial energy printed above.
                discrete_energy = ComputeMRFEnergy(results, data_constraints, smoothness_energy,
                    pair_contacts, npairs, labels, nnodes);
                Console.WriteLine("final MRF energy: " + discrete_energy, true);
                Console.WriteLine("----------------------------------------------------------------");
            }

            // 3. analyze the result accordingly
            // ------------------------
            for (int sketch_index = 0; sketch_index < nnodes; sketch_index++)
            {
                // results[k] is the chosen label for sketch k; the label is decoded through
                // all_candidate_planes to set the host plane, project the sketch, recolor it and
                // fit the plane.
                int plane_index = results[sketch_index];
                Plane host_plane = all_candidate_planes[plane_index];
                sketches[sketch_index].hostPlane = host_plane;
                this.ProjectMeshSketchObject2Plane(sketches[sketch_index], host_plane.center, host_plane.normal);

                // visualization
                sketches[sketch_index].color = System.Drawing.Color.Black;
                host_plane.ShrinkToSketch(sketches[sketch_index], 1f);
            }
            // Each kept contact stores its point lifted onto both host planes; the gap between
            // pos3[0] and pos3[1] shows how well the two planes meet.
            foreach (SketchContact s_contact in topology_contacts)
            {
                s_contact.pos3 = new Vector3d[2];

                s_contact.pos3[0] = this.Camera.ProjectPointToPlane(s_contact.pos2, s_contact.sketch1.hostPlane.center,
                                                            s_contact.sketch1.hostPlane.normal);

                s_contact.pos3[1] = this.Camera.ProjectPointToPlane(s_contact.pos2, s_contact.sketch2.hostPlane.center,
                                                            s_contact.sketch2.hostPlane.normal);

            }

            return discrete_energy;
        }

        // post optimization
        public void PlanePostOptimization()
        {
            // A sketch without a plane, and its contacts, are left out.
            List<MeshSketchObject> lifted = meshSketchObjects.Where(s => s.hostPlane != null).ToList();
            // Forwards only the contacts whose two sketches both have planes, because the overload
            // reads hostPlane on both ends.
            this.PlanePostOptimization(lifted,
                sketchContacts.Where(c => lifted.Contains(c.sketch1) && lifted.Contains(c.sketch2)).ToList());
        }
        public double PlanePostOptimization(List<MeshSketchObject> sketches, List<SketchContact> contacts)
        {
            // Nothing to optimize for an empty list; the largest energy is reported.
            if (sketches.Count < 1)
            {
                return double.MaxValue;
            }

            // 1. based on the determined plane, refine the location by sliding along the planes
            Console.WriteLine("------------------ post plane offset optimization -----------------------");
            PlaneOffsetOptimizer2 optimizer = new PlaneOffsetOptimizer2();
            List<Plane> cur_planes = new List<Plane>();
            List<double[]> sliding_ranges = new List<double[]>();

            // cur_planes and sliding_ranges are filled in step, so entry k of each belongs to
            // sketch k.
            foreach (MeshSketchObject s in sketches)
            {
                cur_planes.Add(s.hostPlane);
                double[] range = null;
                if (s.determined)
                {
                    // A zero-width range keeps a determined sketch's plane fixed.
                    range = new double[2] { 0, 0 };
                }
                else if (IsSketchHingeRotational(s))
                {
                    // A full ±π range is given when IsSketchHingeRotational reports the sketch as
                    // rotating about a hinge.
                    range = new double[2] { -Math.PI, Math.PI };
                }
                else
                {
                    // Other sketches slide within the range GetPlaneVisibleSlidingRange computes
                    // for their plane.
                    range = GetPlaneVisibleSlidingRange(s.hostPlane);
                }
                sliding_ranges.Add(range);
            }
            optimizer.Init(this.Camera, cur_planes, sliding_ranges, contacts);
            optimizer.Optimize();
            // The returned cost is the optimizer's own energy, not the MRF energy.
            double ret_cost = optimizer.GetEnergy();

            // utilize optimized visible range to shrink the plane
            for (int plane_index = 0; plane_index < sketches.Count; plane_index++)
            {
                MeshSketchObject msketch = sketches[plane_index];
                Plane cur_plane = msketch.hostPlane;
                // Each sketch is projected again onto its current hostPlane and then the plane is
                // fitted to it, so the 3D strokes follow the optimized planes.
                ProjectMeshSketchObject2Plane(msketch, cur_plane.center, cur_plane.normal);
                // When useOld is set, sketches are also marked as determined, which gives them a
                // zero sliding range in later passes.
                if (useOld)
                {
                    msketch.TagAsDetermined();
                }
                cur_plane.ShrinkToSketch(msketch, 1f);
            }

            // Contact 3D points are refreshed only when useOld is set.
            if (useOld)
            {
                foreach (SketchContact contact in contacts)
                {
                    contact.pos3 = new Vector3d[2];

                    contact.pos3[0] = this.Camera.ProjectPointToPlane(contact.pos2, contact.sketch1.hostPlane.center,
                                                                contact.sketch1.hostPlane.normal);

                    contact.pos3[1] = this.Camera.ProjectPointToPlane(contact.pos2, contact.sketch2.hostPlane.center,
                                                                contact.sketch2.hostPlane.normal);
                }

            }
            Console.WriteLine("------------------ post optimization done -------------------------------");
            return ret_cost;
        }

        // evaluate the optimization cost 
        private double OptimizationCost(List<SketchContact> contacts)
        {
            // Sums, over all contacts, the distance between the contact's lifts onto its two host
            // planes, overwriting pos3 as a side effect. For example, lifts at (0,0,1) and (0,0,4)
            // add 3; both sketches need a plane.
            double ret = 0;
            foreach (SketchContact sketchContact in contacts)
            {
                sketchContact.pos3 = new Vector3d[2];

                sketchContact.pos3[0] = this.Camera.ProjectPointToPlane(sketchContact.pos2, sketchContact.sketch1.hostPlane.center,
                                                            sketchContact.sketch1.hostPlane.normal);

                sketchContact.pos3[1] = this.Camera.ProjectPointToPlane(sketchContact.pos2, sketchContact.sketch2.hostPlane.center,
                                                            sketchContact.sketch2.hostPlane.normal);
                ret += (sketchContact.pos3[0] - sketchContact.pos3[1]).Length();
            }
            return ret;
        }

        private void ProjectAllContactsToPlane()
        {
            // project the contact point to its host plane
            // now we need to make sure: 1) the contact sketch is just tagged as host sketch; 2) contacts are found
            foreach (SketchContact c in this.sketchContacts)
            {
                // Every contact in sketchContacts is lifted onto both of its sketches' host
                // planes, so each of them must have a plane.
                c.pos3 = new Vector3d[2];

                c.pos3[0] = this.Camera.ProjectPointToPlane(c.pos2, c.sketch1.hostPlane.center,
                                                            c.sketch1.hostPlane.normal);

                c.pos3[1] = this.Camera.ProjectPointToPlane(c.pos2, c.sketch2.hostPlane.center,
                                                            c.sketch2.hostPlane.normal);
            }
        }

        private void AnalyzeSketchContacts()
        {
            // Rebuilds all contacts from scratch, testing each unordered pair once (i < j) and
            // keeping at most one contact per pair; 4 sketches give 6 tests.
            int sketch_count = this.meshSketchObjects.Count;
            sketchContacts.Clear();
            for (int i = 0; i < sketch_count - 1; i++)
            {
                MeshSketchObject si = this.meshSketchObjects[i];
                for (int j = i + 1; j < sketch_count; j++)
                {
                    MeshSketchObject sj = this.meshSketchObjects[j];
                    MeshStroke msi, msj;
                    // A null result means the pair has no contact; otherwise msi and msj receive
                    // the strokes involved.
                    Point2 contact_pos = FindSketchObjectIntersectingPoint(si, sj, out msi, out msj, true);
                    if (contact_pos != null)
                    {
                        // tag the two sketches have contacts
                        SketchContact new_sketch_contact = new SketchContact(si, sj, msi, msj, contact_pos.pos);
                        this.sketchContacts.Add(new_sketch_contact);

                        Console.WriteLine("contact: " + i + " <-> " + j);
                    }
                }
            }
            Console.WriteLine("# of contacts: " + this.sketchContacts.Count);
        }

        private void AnalyzeSketchContacts(MeshSketchObject new_sketch)
        {
            // clear previous contact with  new_sketch
            List<SketchContact> new_sketch_contacts = new List<SketchContact>();
            // The loop runs over a copy, so it stays valid if DeleteSketchContact changes
            // new_sketch.contacts while contacts are removed.
            new_sketch_contacts.AddRange(new_sketch.contacts);
            foreach (SketchContact sketch_contact in new_sketch_contacts)
            {
                this.DeleteSketchContact(sketch_contact);
            }

            int sketch_count = this.meshSketchObjects.Count;
            // Only sketches on an active layer are tested against the new sketch, giving at most
            // one contact each; the new sketch is always sketch1.
            for (int i = 0; i < sketch_count; i++)
            {
                MeshSketchObject si = this.meshSketchObjects[i];
                if (si != new_sketch && si.layerActive)
                {
                    MeshStroke msi, msj;
                    Point2 contact_pos = FindSketchObjectIntersectingPoint(new_sketch, si, out msi, out msj, true);
                    if (contact_pos != null)
                    {
                        // tag the two sketches have contacts
                        SketchContact new_sketch_contact = new SketchContact(new_sketch, si, msi, msj, contact_pos.pos);
                        this.sketchContacts.Add(new_sketch_contact);

                        Console.WriteLine("new sketch <-> " + i);
                    }
                }
            }
        }

        /// <summary>
        /// clear the existing contacts that are associated with the new sketch, then re-find sketch contacts
        /// take adavantage of overlapped sketches
        /// </summary>
        /// <param name="new_sketch"></param>
        private void AnalyzeMultipleSketchContacts(MeshSketchObject new_sketch)
        {
            // clear previous contact with  new_sketch
            List<SketchContact> new_sketch_contacts = new List<SketchContact>();
            // Clears the new sketch's contacts the same way, iterating over a copy.
            new_sketch_contacts.AddRange(new_sketch.contacts);
            foreach (SketchContact sketch_contact in new_sketch_contacts)
            {
                this.DeleteSketchContact(sketch_contact);
            }

            int sketch_count = this.meshSketchObjects.Count;
            for (int i = 0; i < sketch_count; i++)
            {
                MeshSketchObject si = this.meshSketchObjects[i];
                if (si != new_sketch && si.layerActive)
                {
                    // overlapped sketches can have multiple contacts
                    FindSketchIntersectingPointsAtEndPoint(new_sketch, si);
                }
            }
        }

        /// <summary>
        /// given two sketches, find their end point intersecteing points
        /// in addition, to check whether new stroke of 'new_sketch' is overlapped with existing stroes in other_sketch, filter them
        /// </summary>
        /// <param name="new_sketch"></param>
        /// <param name="other_sketch"></param>
        private void FindSketchIntersectingPointsAtEndPoint(MeshSketchObject new_sketch, MeshSketchObject other_sketch)
        {
            // first detect 2D contacts
            List<Vector2d> inter_2d = new List<Vector2d>();
            List<Pair<MeshStroke, MeshStroke>> ms_corresponds = new List<Pair<MeshStroke, MeshStroke>>();

            foreach (MeshStroke msi in new_sketch.strokes)
            {
                // Each stroke is cut at its splitIndex entries. A segment after the first starts
                // one point early, and any segment ends one point late when room remains, so
                // neighboring segments overlap. For example, with 20 points and splits [0,7,19],
                // the segments cover points 0..8 and 6..19.
                List<Vector2d> cur_ms_pts = msi.Get2DPoints();
                for (int old_seghead_index = 0; old_seghead_index < msi.splitIndex.Count - 1; old_seghead_index++)
                {
                    int segheadi = msi.splitIndex[old_seghead_index];
                    int segend_index = msi.splitIndex[old_seghead_index + 1];
                    int new_seglen = segend_index - segheadi + 1;
                    if (old_seghead_index > 0)
                    {
                        segheadi--;
                    }
                    if (segheadi + new_seglen < cur_ms_pts.Count)
                    {
                        new_seglen++;
                    }
                    // Segments are temporary strokes used only for the test; hits are recorded
                    // against the full original strokes msi and msj.
                    MeshStroke seg_msi = new MeshStroke(cur_ms_pts.GetRange(segheadi, new_seglen), SketchView.StrokeSize);
                    seg_msi.hostSketchObject = new_sketch;

                    foreach (MeshStroke msj in other_sketch.strokes)
                    {
                        List<Vector2d> cur_msj_pts = msj.Get2DPoints();
                        for (int old_seghead_index2 = 0; old_seghead_index2 < msj.splitIndex.Count - 1; old_seghead_index2++)
                        {
                            int seghead2 = msj.splitIndex[old_seghead_index2];
                            int segend_index2 = msj.splitIndex[old_seghead_index2 + 1];
                            int new_seglen2 = segend_index2 - seghead2 + 1;
                            if (old_seghead_index2 > 0)
                            {
                                seghead2--;
                            }
                            if (seghead2 + new_seglen2 < cur_msj_pts.Count)
                            {
                                new_seglen2++;
                            }
                            MeshStroke seg_msj = new MeshStroke(cur_msj_pts.GetRange(seghead2, new_seglen2), SketchView.StrokeSize);
                            seg_msj.hostSketchObject = other_sketch;

                            double dist = double.MaxValue;
                            // A non-null result marks an endpoint contact between the two
                            // segments; dist is not used afterwards.
                            Point2 cur_inter = FindMeshStrokeIntersectingPointAtEndpoint(seg_msi, seg_msj, out dist);
                            if (cur_inter != null)
                            {
                                inter_2d.Add(cur_inter.pos);
                                ms_corresponds.Add(new Pair<MeshStroke, MeshStroke>(msi, msj));
                            }
                        }
                    }
                }
            }

            // With no hits, no contact is added.
            if (inter_2d.Count == 0)
                return;

            // only keep up to two contacts
            List<Vector2d> valid_pts = new List<Vector2d>();
            List<Pair<MeshStroke, MeshStroke>> valid_pairs = new List<Pair<MeshStroke, MeshStroke>>();
            // With more than two hits, the farthest-apart pair is kept when it spans more than
            // twice min_stroke_length; otherwise only the first point of that pair is kept.
            if (inter_2d.Count > 2)
            {
                double max_d = double.MinValue;
                int pt_a = -1, pt_b = -1;
                // find the two points that are farthest
                for (int r = 0; r < inter_2d.Count - 1; r++)
                {
                    for (int c = r + 1; c < inter_2d.Count; c++)
                    {
                        Vector2d p = inter_2d[r] - inter_2d[c];
                        double dist = p.Length();
                        if (dist > max_d)
                        {
                            max_d = dist;
                            pt_a = r;
                            pt_b = c;
                        }
                    }
                }
                Vector2d pp = inter_2d[pt_a] - inter_2d[pt_b];
                double dt = pp.Length();
                if (dt > min_stroke_length * 2)
                {
                    valid_pts.Add(inter_2d[pt_a]);
                    valid_pts.Add(inter_2d[pt_b]);
                    valid_pairs.Add(ms_corresponds[pt_a]);
                    valid_pairs.Add(ms_corresponds[pt_b]);
                }
                else
                {
                    valid_pts.Add(inter_2d[pt_a]);
                    valid_pairs.Add(ms_corresponds[pt_a]);
                }

            }
            else if (inter_2d.Count == 2)
            {
                // Two hits closer than Utils.pixel_thresh count as one contact, and only the first
                // is kept.
                if ((inter_2d[0] - inter_2d[1]).Length() < Utils.pixel_thresh)
                {
                    valid_pts.Add(inter_2d[0]);
                    valid_pairs.Add(ms_corresponds[0]);
                }
                else
                {
                    valid_pts.AddRange(inter_2d);
                    valid_pairs.AddRange(ms_corresponds);
                }
            }
            else
            {
                valid_pts.AddRange(inter_2d);
                valid_pairs.AddRange(ms_corresponds);
            }

            // Contacts are added straight to sketchContacts, with new_sketch as sketch1 and the
            // strokes that produced each point.
            for (int i = 0; i < valid_pts.Count; i++)
            {
                SketchContact sketch_contact = new SketchContact(new_sketch, other_sketch, valid_pairs[i].Item1, valid_pairs[i].Item2, valid_pts[i]);
                this.sketchContacts.Add(sketch_contact);
                Console.WriteLine("Add a contact.");
            }
        }

        /// <summary>
        /// to see whether the given sketch overlaps with the sketches on the previous drawings
        /// </summary>
        /// <param name="stroke"></param>
        private bool FindOverSketchStroke(MeshStroke stroke)
        {
            double min_dist = double.MaxValue;
            int matching_sketch_ind = -1;
            int matching_stroke_ind = -1;

            // Looks for an existing stroke that the new stroke redraws. The candidate must have a
            // similar length and direction and a mean point distance of at most 5; the closest
            // match is replaced.
            double length = stroke.Get2DLength();
            for (int i = 0; i < meshSketchObjects.Count; i++)
            {
                MeshSketchObject msobj = meshSketchObjects[i];
                for (int j = 0; j < msobj.strokes.Count; j++)
                {
                    MeshStroke cur_mstroke = msobj.strokes[j];
                    double cur_length = cur_mstroke.Get2DLength();
                    // 3. angle threshold
                    if (Math.Abs(length - cur_length) > cur_length * 0.5)
                    {
                        continue;
                    }
                    double cos_angle = stroke.regressLine.Dir().Dot(cur_mstroke.regressLine.Dir());
                    // Acos of |cos| falls in 0..π/2, so strokes drawn in opposite directions
                    // compare as parallel; anything beyond π/6 (30°) is rejected.
                    double rad = Math.Acos(Math.Abs(cos_angle));
                    if (rad > Math.PI / 6)
                    {
                        continue;
                    }
                    // 1. 2d distance threshold
                    double dist = 0.0;
                    foreach (StrokePoint sp in stroke.strokePoints)
                    {
                        dist += Utils.PointTolineSegmentDistance2(sp.pos2, cur_mstroke.regressLine.u.pos, cur_mstroke.regressLine.v.pos);
                    }
                    // With no stroke points this divides by zero and gives NaN, which never passes
                    // the < test, so such a stroke never matches.
                    double mean_dist = dist / stroke.strokePoints.Count;
                    if (mean_dist < min_dist)
                    {
                        min_dist = mean_dist;
                        matching_sketch_ind = i;
                        matching_stroke_ind = j;
                    }
                }
            }

            // When no candidate passes the filters, min_dist stays at double.MaxValue and the
            // method returns here, so the -1 indices are never used.
            if (min_dist > 5) // 5 pixels
            {
                return false;
            }

            // The new stroke takes over the old stroke's index, host sketch and slot in the
            // strokes list.
            stroke.strokeIndex = meshSketchObjects[matching_sketch_ind].strokes[matching_stroke_ind].strokeIndex;
            stroke.hostSketchObject = meshSketchObjects[matching_sketch_ind];
            meshSketchObjects[matching_sketch_ind].strokes[matching_stroke_ind] = stroke;

            Plane pi = stroke.hostSketchObject.hostPlane;
            // When the host sketch already has a plane, the stroke is given 3D data right away: it
            // is projected onto the plane, its vanishing-direction points are computed, and it is
            // moved by invViewMatrix.
            if (pi != null)
            {
                this.ProjectMeshStroke2Plane(stroke, pi.center, pi.normal);
                this.GetStrokeVanihingdirPoints(stroke);
                stroke.Transform_to_origin(this.invViewMatrix);
                stroke.has3d = true;
            }

            return true;
        }

    }
}

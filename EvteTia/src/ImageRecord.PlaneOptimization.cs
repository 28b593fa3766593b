/*
 * Chooses and refines the 3D plane that hosts each sketch object, in three stages: axis-aligned
 * sketches first, then sketches tied to the non-axis-aligned hinge, then sketches on rotatable
 * hinges. Each stage gathers a seed set of undetermined sketches, the contacts that pass its
 * filters and the sketches at the far end of those contacts. It then assigns host planes by MRF
 * selection or a random pick, and either refines them with PlanePostOptimization or tags them
 * determined, keeping some energies in e_mrf_axis or e_mrf_rot. The non-axis-aligned stage first
 * builds nonAxisAlignedRefPlane from the hinge's two contact points, which requires the hinge's
 * axis-aligned partner to be determined already. SetCandidate applies a CandidateView wholesale
 * and rebuilds drawing state, ComputeCombinationEnergy scores a plane assignment from contact
 * gaps, and the helpers prune candidate orientations or match planes by angle and center distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        /// <summary>
        /// set this candidate view, will require mesh computation to rebuild mesh sketchObjects
        /// </summary>
        /// <param name="cand"></param>
        public void SetCandidate(CandidateView cand)
        {
            // A candidate must carry exactly one sketch per current mesh sketch object; otherwise
            // the method logs and returns before any state has been changed.
            if (cand.sketches == null || cand.sketches.Count != meshSketchObjects.Count)
            {
                Console.WriteLine("Not matched sketches!");
                return;
            }
            // Host planes are collected in the candidate's sketch order, so candidates[k] is the
            // plane of cand.sketches[k] when both lists go to CopySketches.
            List<Plane> candidates = new List<Plane>();
            foreach (var s in cand.sketches)
            {
                candidates.Add(s.hostPlane);
            }
            // The current sketch, contact and hinge lists are passed by ref, so CopySketches may
            // replace them; every later step reads meshSketchObjects and sketchContacts afresh
            // rather than through an earlier reference.
            CopySketches(ref meshSketchObjects, ref sketchContacts, ref sketchHingleRelations, candidates, cand.sketches, cand.contacts, cand.hinges);
            // Both transform-to-origin calls use the identity matrix, and they run before the
            // reset transform below.
            Sketch_Transform_to_origin(ref meshSketchObjects, Matrix4d.IdentityMatrix());
            Contact_Transform_to_origin(ref sketchContacts, Matrix4d.IdentityMatrix());

            // Read right to left, T moves points by -sketchCenter, applies resetMatrix, then moves
            // them back, so resetMatrix acts about sketchCenter; for example, if resetMatrix is a
            // pure rotation, a point at sketchCenter stays where it is.
            Matrix4d T = Matrix4d.TranslationMatrix(sketchCenter) * resetMatrix * Matrix4d.TranslationMatrix((-1.0) * sketchCenter);
            TransformObjects(false, T, ref meshSketchObjects, ref sketchContacts);
            UpdateViewTransformCenter(meshSketchObjects);

            // Every candidate view first gets a flat border, and then the chosen one gets a 3D
            // border, so only the chosen view is marked.
            foreach (CandidateView v in candviews)
            {
                v.BorderStyle = BorderStyle.FixedSingle;
            }
            cand.BorderStyle = BorderStyle.Fixed3D;

            // All candidate views, the chosen one included, are set inactive once the candidate
            // has been applied.
            for (int i = 0; i < candviews.Length; ++i)
            {
                candviews[i].active = false;
            }
            // Each contact re-tags itself after the copy and the transforms have been applied.
            foreach (var c in sketchContacts)
            {
                c.TagDetermined();
            }

            // The rebuild runs in this order: stroke style, host planes, convex hulls, drawing
            // canvases, then textures for those canvases and the triangle face, and finally a
            // repaint. Textures are bound only after the canvases they attach to have been
            // rebuilt.
            UpdateStrokeStyle();
            GetAllHostingPlanes();
            GetAllSketchesConvexHull();
            GetAllSketchesDrawingCanvas();
            BindTexturesToSketchDrawingCanvases();
            BindTextureToTriangleFace(CanvasTextureId);
            parentView.Refresh();
        }
        /// <summary>
        /// get the candidate planes of current meshSketchObject
        /// </summary>
        /// <param name="sketches"></param>
        /// <param name="candidate_planes"></param>
        /// <returns></returns>
        private List<int> GetCurrentHostingPlanes(List<MeshSketchObject> sketches, List<Plane> candidate_planes)
        {
            // The result holds, for each sketch in order, the index of its host plane in
            // candidate_planes, or -1 when IndexOf finds no equal entry; for example, planes [A,
            // B, C] with hosts [C, A] give [2, 0].
            List<int> current_hosting_planes_index = new List<int>();
            for (int i = 0; i < sketches.Count; ++i)
            {
                // A single sketch without a host plane makes the whole result null rather than a
                // partial list, so callers must check for null before indexing.
                if (sketches[i].hostPlane == null)
                {
                    Console.WriteLine("Wrong hosting plane");
                    return null;
                }
                int match_idx = candidate_planes.IndexOf(sketches[i].hostPlane);
                current_hosting_planes_index.Add(match_idx);
            }
            return current_hosting_planes_index;
        }
        /// <summary>
        /// remove contact from both sides of sketches and strokes
        /// </summary>
        /// <param name="contacts"></param>
        /// <param name="index"></param>
        private void RemoveAContact(List<SketchContact> contacts, int index)
        {
            // The contact is read before RemoveAt so that it can then be detached from both
            // sketches' contact lists and from each stroke that is set. Strokes may be null here,
            // while sketch1 and sketch2 are used directly.
            SketchContact c = contacts[index];
            contacts.RemoveAt(index);
            c.sketch1.contacts.Remove(c);
            c.sketch2.contacts.Remove(c);
            if (c.stroke1 != null)
            {
                c.stroke1.contacts.Remove(c);
            }
            if (c.stroke2 != null)
            {
                c.stroke2.contacts.Remove(c);
            }
        }
        /// <summary>
        /// Returns the power of ten that brings value into (0.1, 1]. For example, 0.034 gives 10
        /// (0.34), 5 gives 0.1 (0.5), 50 gives 0.01 (0.5), and exactly 1 gives 1.
        /// </summary>
        private double GetScaleOfEnergy(double value)
        {
            // A zero value returns a scale of 0, which makes every scaled energy 0 in ScaleEnergy.
            // It also keeps the loop below from running for ever, since zero times ten never
            // exceeds 1.
            if (value == 0)
            {
                return 0.0;
            }
            double scale = 1.0;
            // Large values are first brought down to (1, 10], for example 50 to 5 with scale 0.1.
            while (value > 10.0)
            {
                value /= 10.0;
                scale /= 10.0;
            }
            // Small values are raised until they exceed 1, and the final division by ten moves the
            // range into (0.1, 1]; for example, 0.5 becomes 5 with scale 10, and the division
            // leaves scale 1.
            while(value <= 1.0)
            {
                value *= 10.0;
                scale *= 10.0;
            }
            scale /= 10.0;
            return scale;
        }
        private double ScaleEnergy(List<double> energies)
        {
            // Empty input returns 0, so the division by Count below never divides by zero.
            if (energies.Count == 0)
            {
                return 0.0;
            }
            double sum = 0.0;
            // Every value is multiplied by the power of ten chosen from the largest one and then
            // averaged, so the largest value maps into (0.1, 1]; for example, [0.02, 0.05] has max
            // 0.05 and scale 10, which gives 0.2 and 0.5 and a mean of 0.35.
            double max = energies.Max();
            double scale = GetScaleOfEnergy(max);
            foreach (double d in energies)
            {
                sum += d* scale;
            }
            sum /= energies.Count;
            return sum;
        }
        private double ComputeCombinationEnergy(List<MeshSketchObject> sketches, List<SketchContact> contacts, int[] index)
        {
            //compute scale1:
            double scale_contact = 0.3;
            // These weights combine the sampled pair-curve term (0.3) and the per-contact
            // plane-gap term (0.5) in the returned energy.
            double scale_plane = 0.5;

            double e_plane = 0.0;
            double e_cos = 0.0;
            List<double> ener_plane = new List<double>();
            List<double> ener_cos = new List<double>();
            // objPairs[i] and uniqueContacts[i] stay aligned: each unordered pair of sketches is
            // recorded once, together with the first contact that joined them.
            List<Pair<MeshSketchObject,MeshSketchObject>> objPairs = new List<Pair<MeshSketchObject, MeshSketchObject>>();
            List<SketchContact> uniqueContacts = new List<SketchContact>();

            // ex_concontacts is filled two entries at a time: the pair's first contact, then a
            // later contact of the same pair. A pair with three contacts therefore yields two
            // couples, both starting with its first contact.
            List<SketchContact> ex_concontacts = new List<SketchContact>();
            foreach (var mc in contacts)
            {
                MeshSketchObject sketch1 = mc.sketch1 as MeshSketchObject;
                MeshSketchObject sketch2 = mc.sketch2 as MeshSketchObject;

                // Each contact's 2D point is projected onto both sketches' host planes and stored
                // in pos3. The distance between the two 3D points is that contact's plane gap,
                // which is zero when both projections coincide.
                mc.pos3 = new Vector3d[2] { Camera.ProjectPointToPlane(mc.pos2, mc.sketch1.hostPlane.center, mc.sketch1.hostPlane.normal),
                                             Camera.ProjectPointToPlane(mc.pos2, mc.sketch2.hostPlane.center, mc.sketch2.hostPlane.normal) };
                double gap = (mc.pos3[0] - mc.pos3[1]).Length();
                ener_plane.Add(gap);
                e_plane += gap;
                
                // The absolute dot product of the two host normals is 1 for parallel planes and 0
                // for perpendicular ones, whichever way the normals point.
                double cos_angle = Math.Abs(mc.sketch1.hostPlane.normal.Dot(mc.sketch2.hostPlane.normal));
                ener_cos.Add(cos_angle);
                e_cos += cos_angle;

                bool bNewPair = true;
                for (int i = 0; i < objPairs.Count; ++i)
                {
                    Pair<MeshSketchObject, MeshSketchObject> pair = objPairs[i];
                    // Pairs are unordered, so (A, B) and (B, A) count as the same pair of
                    // sketches.
                    if ((pair.Item1 == sketch1 && pair.Item2 == sketch2) || (pair.Item1 == sketch2 && pair.Item2 == sketch1))
                    {
                        ex_concontacts.Add(uniqueContacts[i]);

                        ex_concontacts.Add(mc);
                        bNewPair = false;
                        break;
                    }
                }
                if (bNewPair)
                {
                    objPairs.Add(new Pair<MeshSketchObject, MeshSketchObject>(sketch1, sketch2));
                    uniqueContacts.Add(mc);
                }
            }

            // For each couple, the 2D segment between its two contact points is sampled at 10
            // evenly spaced points, each projected onto the planes of the first contact's
            // sketches; for example, (0,0) and (10,0) give step 1 and samples at x = 0 through 9,
            // so the second point itself is not sampled.
            int pair_curve_nseg = 10;
            List<double> ener_pairCurve = new List<double>();
            for (int i = 0; i < ex_concontacts.Count; i += 2)
            {
                Plane p1 = ex_concontacts[i].sketch1.hostPlane;
                Plane p2 = ex_concontacts[i].sketch2.hostPlane;
                Vector2d pos2_1 = ex_concontacts[i].pos2;
                Vector2d pos2_2 = ex_concontacts[i + 1].pos2;

                double dist_process = (pos2_1 - pos2_2).Length();

                double step = dist_process / pair_curve_nseg;
                Vector2d dir = (pos2_2 - pos2_1).Normalize();
                for (int iseg = 0; iseg < pair_curve_nseg; iseg++)
                {
                    Vector2d pos_now = pos2_1 + dir * step * iseg;
                    Vector3d pos_scene_plane1 = Camera.ProjectPointToPlane(pos_now, p1.center, p1.normal);
                    Vector3d pos_scene_plane2 = Camera.ProjectPointToPlane(pos_now, p2.center, p2.normal);
                    double gap = (pos_scene_plane1 - pos_scene_plane2).Length();
                    ener_pairCurve.Add(gap);
                }
            }

            // Each term is normalized on its own by ScaleEnergy, so plane gaps and pair-curve gaps
            // are each scaled by their own largest value before the weights apply.
            e_plane = ScaleEnergy(ener_plane);
            e_cos = ScaleEnergy(ener_cos);
            double smo_pc = ScaleEnergy(ener_pairCurve);
            // With n couples there are 10n samples, so multiplying their mean by 10 gives each
            // couple the weight of its ten summed samples, averaged over couples.
            smo_pc *= pair_curve_nseg;

            double intersection_loss = 0.0;
            double penalty_strenght = 0.2;
            for (int i = 0; i < sketches.Count - 1; ++i)
            {
                List<MeshSketchObject> connected_mesh = new List<MeshSketchObject>();
                foreach (var c in sketches[i].contacts)
                {
                    MeshSketchObject o = c.GetPartner(sketches[i]);
                    if (!connected_mesh.Contains(o))
                    {
                        connected_mesh.Add(o);
                    }
                }

                for (int j = i + 1; j < sketches.Count; ++j)
                {
                    if (!connected_mesh.Contains(sketches[j]))
                    {
                        if (sketches[i].IsIntersect(sketches[j]) || sketches[j].IsIntersect(sketches[i]))
                        {
                            intersection_loss += penalty_strenght;
                        }
                    }
                }
            }

            // Both weighted terms are non-negative, so the energy is 0 when every projection pair
            // coincides, and lower values mean better agreement.
            return scale_contact * smo_pc + scale_plane * e_plane;
        }
        private void AxisAlignedPlaneOptimization(List<MeshSketchObject> all_sketches, bool useMRFOptimization=true)
        {
            //1. pick up objects to optimize
            List<MeshSketchObject> sketches = null;
            List<SketchContact> contacts = null;
            // Seeds and contacts come from GetAxisAlignedSketchesToOptimize, which may first
            // delete sketches that have no candidate planes.
            GetAxisAlignedSketchesToOptimize(all_sketches, out sketches, out contacts);
            Console.WriteLine("#of sketches " + sketches.Count);
            // With no seed, the sketches that are already determined and axis-aligned can still be
            // refined when UsePostOptim is on; the method returns in either case.
            if (sketches.Count < 1)
            {
                if (UsePostOptim)
                {
                    GetAxisAlignedSketchesToPostOptimize(out sketches, out contacts);
                    PlanePostOptimization(sketches, contacts);
                }
                return;
            }
            //3. MRF optimization
            List<Plane> candidate_planes = GetAllCurrentCandidatePlanes(sketches);
            // MRF selection's energy is stored in e_mrf_axis. The random path instead gives each
            // sketch one of its own candidatePlanes (Next excludes its upper bound, so the index
            // runs from 0 to Count-1) and keeps a copy as initialPlane.
            if (useMRFOptimization)
            {
                this.e_mrf_axis=MRFPlanesSelection(sketches, contacts, candidate_planes);
            }
            else
            {
                Random rand = new Random();
                foreach (var sketch in sketches)
                {
                    int rand_index = rand.Next(0, sketch.candidatePlanes.Count);
                    sketch.hostPlane = sketch.candidatePlanes[rand_index];
                    sketch.initialPlane = sketch.hostPlane.Copy();
                }
            }

            //final adaptive optimization
            if (UsePostOptim)
            {
                // With post-optimization on, its returned energy replaces the MRF energy in
                // e_mrf_axis; otherwise the chosen planes are accepted by tagging every gathered
                // sketch determined.
                this.e_mrf_axis=PlanePostOptimization(sketches, contacts);
            }
            else
            {
                foreach (var sketch in sketches)
                {
                    sketch.TagAsDetermined();
                }
            }
        }
        private void NonAxisAlignedPlaneOptimization()
        {
            // Without a non-axis-aligned hinge this stage does nothing.
            if (nonAxisAlgiendHinge == null)
            {
                return;
            }
            //1. find non axis aligned plane
            GetNonAxisAlignedRefPlane();
            // When the hinge joins two sketches, the one flagged non-axis-aligned gets the
            // reference plane as its only plane: its candidates are cleared, the plane is bound
            // and set as its host, and the sketch is tagged determined. This keeps it out of the
            // seed set gathered below.
            if (nonAxisAlignedRefPlane != null && nonAxisAlgiendHinge.sketch1 != null && nonAxisAlgiendHinge.sketch2 != null)
            {
                SketchHinge nonAxisHinge = nonAxisAlgiendHinge;
                MeshSketchObject nonAxisAlignedObject = nonAxisHinge.sketch1.isNonAxisAligned ? nonAxisHinge.sketch1 : nonAxisHinge.sketch2;
                Plane refPlane = nonAxisAlignedRefPlane;

                nonAxisAlignedObject.candidatePlanes.Clear();
                BindPlaneToSketch(refPlane, nonAxisAlignedObject);
                nonAxisAlignedObject.hostPlane = refPlane;
                nonAxisAlignedObject.TagAsDetermined();
            }
            //2. pick up objects to optimize
            List<MeshSketchObject> nonaxis_Sketches = null;
            List<SketchContact> nonaxis_contacts = null;
            // The seeds are the undetermined non-axis-aligned sketches, whose
            // excludeFromOptimization flag is cleared during the gather. Partners reached through
            // their contacts join whatever their alignment.
            GetNonAxisAlignedSketchesToOptimize(out nonaxis_Sketches, out nonaxis_contacts);
            if (nonaxis_Sketches.Count < 1)
            {
                return;
            }
            // A count is logged only when there is something to optimize.
            Console.WriteLine("#of sketches " + nonaxis_Sketches.Count);
            //3. re-sample candidate planes
            ResampleCandidatePlanes(nonaxis_Sketches, nonAxisAlgiendHinge);
            //4. MRF optimization
            bool useMRFOptimization = true;
            // The pool is collected after ResampleCandidatePlanes has replaced viewRoomBox and
            // recomputed the sketches' candidates.
            List<Plane> candidate_planes = GetAllCurrentCandidatePlanes(nonaxis_Sketches);
            if (useMRFOptimization)
            {
                // Unlike the axis-aligned stage, the MRF energy is not stored here.
                MRFPlanesSelection(nonaxis_Sketches, nonaxis_contacts, candidate_planes);
            }
            else
            {
                Random rand = new Random();
                foreach (var sketch in nonaxis_Sketches)
                {
                    int rand_index = rand.Next(0, sketch.candidatePlanes.Count);
                    sketch.hostPlane = sketch.candidatePlanes[rand_index];
                    sketch.initialPlane = sketch.hostPlane.Copy();
                }
            }
            //final adaptive optimization
            if (UsePostOptim)
            {
                // The acceptance rule is the same as in the axis-aligned stage, either
                // post-optimization or tagging every gathered sketch determined, but no energy is
                // kept.
                PlanePostOptimization(nonaxis_Sketches, nonaxis_contacts);
            }
            else
            {
                foreach (var sketch in nonaxis_Sketches)
                {
                    sketch.TagAsDetermined();
                }
            }

        }
        private void RotationalHingePlaneOptimization(List<MeshSketchObject> all_sketches)
        {
            //1. pick up objects to optimize
            List<MeshSketchObject> sketches = null;
            List<SketchContact> contacts = null;
            // The seeds are undetermined sketches on rotatable hinges, whose
            // excludeFromOptimization flag is cleared; any non-excluded partner across a contact
            // joins, axis-aligned or not.
            GetRotationalHingeSketchesToOptimize(all_sketches, out sketches, out contacts);
            if (sketches.Count < 1)
            {
                return;
            }
            Console.WriteLine("#of sketches " + sketches.Count);

            //final adaptive optimization
            Random rand = new Random();
            // There is no MRF step here: each gathered sketch that is undetermined or has no host
            // plane gets a random candidate to start from, while determined partners keep their
            // planes. Post-optimization always runs, and its energy goes to e_mrf_rot.
            foreach (var sketch in sketches)
            {
                if (!sketch.determined || sketch.hostPlane == null)
                {
                    int rand_index = rand.Next(0, sketch.candidatePlanes.Count);
                    sketch.hostPlane = sketch.candidatePlanes[rand_index];
                    sketch.initialPlane = sketch.hostPlane.Copy();
                }
            }
            this.e_mrf_rot=PlanePostOptimization(sketches, contacts);
        }
        /// <summary>
        /// compute a reference plane for computing all candidate planes for non-axis aligned objects, using current plane index assignment
        /// </summary>
        private void ResampleCandidatePlanes(List<MeshSketchObject> sketches, SketchHinge hinge)
        {
            // The reference plane is computed only when it is not set yet, and groundPlane is used
            // when none results, for example when there is no non-axis-aligned hinge.
            if (nonAxisAlignedRefPlane == null)
            {
                GetNonAxisAlignedRefPlane();
            }
            PlanarShape3 ref_plane = nonAxisAlignedRefPlane==null?groundPlane:nonAxisAlignedRefPlane;
            PlanarShape3 another_plane = ref_plane.Copy();

            // A copy of the reference plane shifted 0.3 along +z gives the box some height; a
            // plane lying at z = 0, for example, yields a cuboid from z = 0 to 0.3.
            double epsilon = 0.3;
            Matrix4d T = Matrix4d.TranslationMatrix(new Vector3d(0.0, 0.0, epsilon));
            another_plane.Transform(T);

            List<Point3> ps = new List<Point3>();
            ps.AddRange(ref_plane.points);
            ps.AddRange(another_plane.points);
            // The cuboid around both outlines is projected by the camera and becomes viewRoomBox
            // before RecomputeCandidatePlanes is called.
            Cuboid bbox = new Cuboid(ps.ToArray());
            Camera.Compute2D(bbox);

            viewRoomBox = bbox;

            RecomputeCandidatePlanes(sketches);
        }
        private void GetNonAxisAlignedRefPlane()
        {
            // With no hinge, nonAxisAlignedRefPlane keeps its previous value.
            if (nonAxisAlgiendHinge == null)
            {
                return;
            }

            SketchHinge nonAxisHinge = nonAxisAlgiendHinge;
            Plane refPlane = null;
            // A hinge missing either sketch uses the ground plane as its reference. Otherwise the
            // reference is the host plane of the hinge's axis-aligned sketch, which must already
            // be determined, or an ArgumentException is thrown.
            if (nonAxisAlgiendHinge.sketch1 == null || nonAxisAlgiendHinge.sketch2 == null)
            {
                refPlane = this.groundPlane;
            }
            else
            {
                MeshSketchObject otherAxisAligned = nonAxisHinge.sketch1.isNonAxisAligned ? nonAxisHinge.sketch2 : nonAxisHinge.sketch1;
                if (!otherAxisAligned.determined)
                {
                    throw new ArgumentException("first stage optimization not performed @ResampleCandidatePlanes");
                }
                refPlane = otherAxisAligned.hostPlane;
            }
            // The hinge's two contact points, projected onto the reference plane, give the hinge
            // direction dir1 in 3D.
            Vector3d pos1 = Camera.ProjectPointToPlane(nonAxisHinge.contact1.pos2, refPlane.center, refPlane.normal);
            Vector3d pos2 = Camera.ProjectPointToPlane(nonAxisHinge.contact2.pos2, refPlane.center, refPlane.normal);

            Vector3d dir1 = pos2 - pos1;
            // dir2 and dir3 are two consecutive outline edges of the reference plane (points 0 to
            // 1 and 1 to 2). The one more parallel to dir1 by absolute cosine is chosen; for
            // example, 0.9 against 0.2 picks dir2.
            Vector3d dir2 = refPlane.points[1].pos - refPlane.points[0].pos;
            Vector3d dir3 = refPlane.points[2].pos - refPlane.points[1].pos;

            double align2 = Math.Abs(dir2.Normalize().Dot(dir1.Normalize()));
            double align3 = Math.Abs(dir3.Normalize().Dot(dir1.Normalize()));

            Vector3d edir = align2 > align3 ? dir2 : dir3;

            Vector3d scale_dir = edir.Cross(dir1);
            scale_dir.Normalize();

            // The reference copy is moved so its center sits at the origin, rotated by the matrix
            // that carries edir onto dir1, and moved back, matching the right-to-left product T3 *
            // T1 * T2; the result is stored as nonAxisAlignedRefPlane.
            Matrix4d T1 = Matrix4d.RotationMatrixU2V(edir, dir1);
            Matrix4d T2 = Matrix4d.TranslationMatrix(new Vector3d((-1.0) * refPlane.center));
            Matrix4d T3 = Matrix4d.TranslationMatrix(refPlane.center);

            Plane nonAxisAlignedPlane = refPlane.Copy();
            nonAxisAlignedPlane.Transform(T3 * T1 * T2);

            this.nonAxisAlignedRefPlane = nonAxisAlignedPlane;
        }
        /// <summary>
        /// get axis aligned sketches to optimize as first step
        /// </summary>
        /// <param name="all_sketches"></param>
        /// <param name="sketches"></param>
        /// <param name="contacts"></param>
        private void GetAxisAlignedSketchesToOptimize(List<MeshSketchObject> all_sketches, out List<MeshSketchObject> sketches, out List<SketchContact> contacts)
        {
            // The out lists are always created fresh, so callers get empty lists, never null, when
            // nothing qualifies.
            sketches = new List<MeshSketchObject>();
            contacts = new List<SketchContact>();
            List<MeshSketchObject> ill_posed_sketch = new List<MeshSketchObject>();
            // Sketches without any candidate plane are collected first and deleted afterwards, so
            // no list is changed while it is being enumerated. The ill_posed_sketch check below
            // keeps them out of the seeds even if all_sketches still holds them.
            foreach (var mko in all_sketches)//delete ill-posed sketch
            {
                if (mko.candidatePlanes.Count == 0)
                {
                    ill_posed_sketch.Add(mko);
                }
            }
            foreach (var mko in ill_posed_sketch)
            {
                DeleteSketchObject(mko);
            }
            foreach (var mko in all_sketches)
            {
                // The seed set is undetermined sketches that are axis-aligned, not excluded, not
                // deleted above and not on a rotatable hinge.
                if (!mko.determined && !mko.isNonAxisAligned && !mko.excludeFromOptimization && !ill_posed_sketch.Contains(mko) &&
                    !IsSketchHingeRotational(mko))
                {
                    sketches.Add(mko);
                }
            }
            // When no seed qualifies, the method logs and returns with an empty contact list.
            if (sketches.Count < 1)
            {
                Console.WriteLine("no sketches to optimize!");
                return;
            }
            //get all associated contacts
            foreach (var mko in sketches)
            {
                // A contact is kept only when both of its ends are non-excluded, axis-aligned and
                // not on a rotatable hinge; Contains keeps each contact once, even when both ends
                // are seeds.
                foreach (var contact in mko.contacts)
                {
                    if (!contact.sketch1.excludeFromOptimization && !contact.sketch2.excludeFromOptimization &&
                        !contact.sketch1.isNonAxisAligned && !contact.sketch2.isNonAxisAligned && !IsSketchHingeRotational(contact.sketch1)
                        && !IsSketchHingeRotational(contact.sketch2))
                    {
                        if (!contacts.Contains(contact))
                        {
                            contacts.Add(contact);
                        }
                    }
                }
            }
            // Every end of a kept contact already passes those filters, so each partner not yet in
            // the list is added, determined or not. Only one hop is taken, because contacts of the
            // added partners are not gathered.
            foreach (var contact in contacts)
            {
                if (!contact.sketch1.excludeFromOptimization && !contact.sketch1.isNonAxisAligned && 
                    !sketches.Contains(contact.sketch1) && !IsSketchHingeRotational(contact.sketch1))
                {
                    sketches.Add(contact.sketch1);
                }
                if (!contact.sketch2.excludeFromOptimization && !contact.sketch2.isNonAxisAligned && 
                    !sketches.Contains(contact.sketch2) && !IsSketchHingeRotational(contact.sketch2))
                {
                    sketches.Add(contact.sketch2);
                }
            }
        }
        private void GetAxisAlignedSketchesToPostOptimize(out List<MeshSketchObject> sketches, out List<SketchContact> contacts)
        {
            // This works like GetAxisAlignedSketchesToOptimize, except that it scans
            // meshSketchObjects instead of a passed list and seeds with sketches that are already
            // determined.
            sketches = new List<MeshSketchObject>();
            contacts = new List<SketchContact>();
            List<MeshSketchObject> ill_posed_sketch = new List<MeshSketchObject>();
            foreach (var mko in this.meshSketchObjects)//delete ill-posed sketch
            {
                if (mko.candidatePlanes.Count == 0)
                {
                    ill_posed_sketch.Add(mko);
                }
            }
            foreach (var mko in ill_posed_sketch)
            {
                DeleteSketchObject(mko);
            }
            foreach (var mko in this.meshSketchObjects)
            {
                if (mko.determined && !mko.isNonAxisAligned && !mko.excludeFromOptimization && !IsSketchHingeRotational(mko))
                {
                    sketches.Add(mko);
                }
            }
            if (sketches.Count < 1)
            {
                Console.WriteLine("no sketches to post-optimize!");
                return;
            }
            //get all associated contacts
            foreach (var mko in sketches)
            {
                foreach (var contact in mko.contacts)
                {
                    if (!contact.sketch1.excludeFromOptimization && !contact.sketch2.excludeFromOptimization &&
                        !contact.sketch1.isNonAxisAligned && !contact.sketch2.isNonAxisAligned && !IsSketchHingeRotational(contact.sketch1)
                        && !IsSketchHingeRotational(contact.sketch2))
                    {
                        if (!contacts.Contains(contact))
                        {
                            contacts.Add(contact);
                        }
                    }
                }
            }
            // One hop of partners is added exactly as in the first-stage gather.
            foreach (var contact in contacts)
            {
                if (!contact.sketch1.excludeFromOptimization && !contact.sketch1.isNonAxisAligned && 
                    !sketches.Contains(contact.sketch1) && !IsSketchHingeRotational(contact.sketch1))
                {
                    sketches.Add(contact.sketch1);
                }
                if (!contact.sketch2.excludeFromOptimization && !contact.sketch2.isNonAxisAligned && 
                    !sketches.Contains(contact.sketch2) && !IsSketchHingeRotational(contact.sketch2))
                {
                    sketches.Add(contact.sketch2);
                }
            }
        }
        /// <summary>
        /// get non-axis aligned sketches to optimize as second step
        /// </summary>
        /// <param name="sketches"></param>
        /// <param name="contacts"></param>
        private void GetNonAxisAlignedSketchesToOptimize(out List<MeshSketchObject> sketches, out List<SketchContact> contacts)
        {
            // Fresh lists are created here too, so an empty result means no undetermined
            // non-axis-aligned sketch was found.
            sketches = new List<MeshSketchObject>();
            contacts = new List<SketchContact>();

            foreach (var mko in this.meshSketchObjects)
            {
                // Each seed has excludeFromOptimization cleared, so a previously excluded sketch
                // is optimized here and also passes the contact filters below.
                if (!mko.determined && mko.isNonAxisAligned)
                {
                    mko.excludeFromOptimization = false;
                    sketches.Add(mko);
                }
            }
            if (sketches.Count < 1)
            {
                return;
            }
            //get all associated contacts
            foreach (var mko in sketches)
            {
                foreach (var contact in mko.contacts)
                {
                    // Contacts are dropped only for excluded or rotatable-hinge ends; axis
                    // alignment is not checked, so axis-aligned neighbours join in the partner
                    // pass.
                    if (!contact.sketch1.excludeFromOptimization && !contact.sketch2.excludeFromOptimization
                        && !IsSketchHingeRotational(contact.sketch1) && !IsSketchHingeRotational(contact.sketch2))
                    {
                        if (!contacts.Contains(contact))
                        {
                            contacts.Add(contact);
                        }
                    }
                }
            }
            foreach (var contact in contacts)
            {
                if (!contact.sketch1.excludeFromOptimization && !sketches.Contains(contact.sketch1) && !IsSketchHingeRotational(contact.sketch1))
                {
                    sketches.Add(contact.sketch1);
                }
                if (!contact.sketch2.excludeFromOptimization && !sketches.Contains(contact.sketch2) && !IsSketchHingeRotational(contact.sketch2))
                {
                    sketches.Add(contact.sketch2);
                }
            }
        }
        /// <summary>
        /// look for sketche_objects that have rotational hinges
        /// </summary>
        /// <param name="sketches"></param>
        /// <param name="contacts"></param>
        private void GetRotationalHingeSketchesToOptimize(List<MeshSketchObject> all_sketches,out List<MeshSketchObject> sketches, out List<SketchContact> contacts)
        {
            // Fresh lists are created here too, so an empty result means no undetermined
            // rotatable-hinge sketch was found.
            sketches = new List<MeshSketchObject>();
            contacts = new List<SketchContact>();

            foreach (var mko in all_sketches)
            {
                // Seeds have excludeFromOptimization cleared, as in the non-axis-aligned gather.
                if (!mko.determined && IsSketchHingeRotational(mko))
                {
                    mko.excludeFromOptimization = false;
                    sketches.Add(mko);
                }
            }
            if (sketches.Count < 1)
            {
                return;
            }
            //get all associated contacts
            foreach (var mko in sketches)
            {
                foreach (var contact in mko.contacts)
                {
                    // Only exclusion filters contacts here, so partners of any alignment or hinge
                    // type may join.
                    if (!contact.sketch1.excludeFromOptimization && !contact.sketch2.excludeFromOptimization)
                    {
                        if (!contacts.Contains(contact))
                        {
                            contacts.Add(contact);
                        }
                    }
                }
            }
            foreach (var contact in contacts)
            {
                if (!contact.sketch1.excludeFromOptimization && !sketches.Contains(contact.sketch1))
                {
                    sketches.Add(contact.sketch1);
                }
                if (!contact.sketch2.excludeFromOptimization && !sketches.Contains(contact.sketch2))
                {
                    sketches.Add(contact.sketch2);
                }
            }
        }
        private bool IsSketchHingeRotational(MeshSketchObject sketch)
        {
            // The && short-circuits, so hinge is read only for hinge sketches.
            return sketch.isHingeSketch && sketch.hinge.hingleType == SketchHingleType.Rotatable;
        }
        private void ReduceSketchesCandidatePlanes_old(List<MeshSketchObject> sketches)
        {
            // This variant prunes candidatePlanes and candidatePlaneNormals directly, while
            // ReduceSketchesCandidatePlanes prunes candidatePlaneGroups; problematicSketchObjects
            // is cleared at each call.
            Console.WriteLine("reducing candidate planes by networking ... ");
            problematicSketchObjects.Clear();
            foreach (var sketch in sketches)
            {
                // Hinge sketches and sketches with a single orientation are left as they are.
                if (!sketch.isHingeSketch && sketch.candidatePlaneNormals.Length > 1)
                {
                    // Copies of the normals and planes are kept so that the sketch can be restored
                    // if pruning removes everything.
                    List<Vector3d> removed_normals = new List<Vector3d>();
                    List<Plane> removed_candidatePlanes = new List<Plane>();
                    removed_normals.AddRange(sketch.candidatePlaneNormals);
                    removed_candidatePlanes.AddRange(sketch.candidatePlanes);
                    List<Vector3d> remove_dirs = new List<Vector3d>();
                    // A partner that is not a hinge sketch and has exactly one candidate normal
                    // rules that orientation out for this sketch; for example, normals {x, y, z}
                    // with single-normal partners x and z leave only y.
                    foreach (var contact in sketch.contacts)
                    {
                        MeshSketchObject other_sketch = contact.GetPartner(sketch);
                        if (other_sketch.candidatePlaneNormals.Length == 1 && !other_sketch.isHingeSketch)
                        {
                            remove_dirs.AddRange(other_sketch.candidatePlaneNormals);
                        }
                    }
                    List<Plane> remove_candidates = new List<Plane>();
                    // Planes are gathered first and removed afterwards, so candidatePlanes is not
                    // modified while it is enumerated.
                    foreach (var candplane in sketch.candidatePlanes)
                    {
                        foreach (var remove_dir in remove_dirs)
                        {
                            if (Utils.IsVectorCoincident(candplane.normal, remove_dir))
                            {
                                remove_candidates.Add(candplane);                                
                                break;
                            }
                        }
                    }

                    foreach (var c in remove_candidates)
                    {
                        sketch.candidatePlanes.Remove(c);
                    }

                    List<Vector3d> remain_dirs = new List<Vector3d>();
                    foreach (var n in sketch.candidatePlaneNormals)
                    {
                        bool bRemove = false;
                        foreach (var remove_dir in remove_dirs)
                        {
                            if (Utils.IsVectorCoincident(n, remove_dir))
                            {
                                bRemove = true;
                                break;
                            }
                        }
                        if (!bRemove)
                        {
                            remain_dirs.Add(n);
                        }
                    }
                    sketch.candidatePlaneNormals = remain_dirs.ToArray();
                    // If pruning leaves no normal or no plane, the backups replace the pruned
                    // lists and the sketch is recorded as problematic, so the sketch keeps its
                    // full set of choices.
                    if (sketch.candidatePlaneNormals.Length == 0 || sketch.candidatePlanes.Count == 0)
                    {
                        problematicSketchObjects.Add(sketch);
                        sketch.candidatePlanes = removed_candidatePlanes;
                        sketch.candidatePlaneNormals = removed_normals.ToArray();
                        Console.WriteLine("problematic sketch found! #sketch " + meshSketchObjects.IndexOf(sketch) + "@ReduceSketchesCandidatePlanes");
                    }

                    // Any remaining ambiguity is logged with the sketch's index in
                    // meshSketchObjects.
                    if (sketch.candidatePlaneNormals.Length > 1)
                    {
                        Console.Write("multiple candidate orientations: #sketch " + meshSketchObjects.IndexOf(sketch) + ": (");
                        foreach (var n in sketch.candidatePlaneNormals)
                        {
                            Console.Write("(" + n.x + " " + n.y + " " + n.z + ")");
                        }
                        Console.WriteLine(")");
                    }
                }
            }
        }
        private void ReduceSketchesCandidatePlanes(List<MeshSketchObject> sketches)
        {
            Console.WriteLine("reducing candidate planes by networking ... ");
            problematicSketchObjects.Clear();
            foreach (var sketch in sketches)
            {
                // Hinge sketches and sketches with a single orientation are left as they are.
                if (!sketch.isHingeSketch && sketch.candidatePlaneNormals.Length > 1)
                {
                    List<Vector3d> removed_normals = new List<Vector3d>();
                    List<List<Plane>> removed_candidateGroups = new List<List<Plane>>();
                    removed_normals.AddRange(sketch.candidatePlaneNormals);
                    // Empty groups are removed from the sketch itself while the backup is built,
                    // so they stay removed even if the restore below runs; each non-empty group is
                    // copied into a new list.
                    for (int i = 0; i < sketch.candidatePlaneGroups.Count; ++i)
                    {
                        if (sketch.candidatePlaneGroups[i].Count == 0)
                        {
                            sketch.candidatePlaneGroups.RemoveAt(i); i--; continue;
                        }
                        List<Plane> gps = new List<Plane>();
                        foreach (var p in sketch.candidatePlaneGroups[i])
                        {
                            gps.Add(p);
                        }
                        removed_candidateGroups.Add(gps);
                    }
                    // The rule is the same as in the list-based variant: a non-hinge partner with
                    // exactly one normal rules that normal out here.
                    List<Vector3d> remove_dirs = new List<Vector3d>();
                    foreach (var contact in sketch.contacts)
                    {
                        MeshSketchObject other_sketch = contact.GetPartner(sketch);
                        if (other_sketch.candidatePlaneNormals.Length == 1 && !other_sketch.isHingeSketch)
                        {
                            remove_dirs.AddRange(other_sketch.candidatePlaneNormals);
                        }
                    }
                    // A group is judged by the normal of its first plane. Removing a group steps i
                    // back so that the next group is not skipped, and break stops checking the
                    // removed index.
                    for (int i = 0; i < sketch.candidatePlaneGroups.Count; ++i)
                    {
                        Plane p = sketch.candidatePlaneGroups[i][0];
                        foreach (var remove_dir in remove_dirs)
                        {
                            if (Utils.IsVectorCoincident(p.normal, remove_dir))
                            {
                                sketch.candidatePlaneGroups.RemoveAt(i);
                                i--;
                                break;
                            }
                        }
                    }

                    List<Vector3d> remain_dirs = new List<Vector3d>();
                    foreach (var n in sketch.candidatePlaneNormals)
                    {
                        bool bRemove = false;
                        foreach (var remove_dir in remove_dirs)
                        {
                            if (Utils.IsVectorCoincident(n, remove_dir))
                            {
                                bRemove = true;
                                break;
                            }
                        }
                        if (!bRemove)
                        {
                            remain_dirs.Add(n);
                        }
                    }
                    sketch.candidatePlaneNormals = remain_dirs.ToArray();
                    // If nothing survives, the copied groups and the original normals replace the
                    // pruned ones and the sketch is recorded as problematic.
                    if (sketch.candidatePlaneNormals.Length == 0 || sketch.candidatePlaneGroups.Count == 0)
                    {
                        problematicSketchObjects.Add(sketch);
                        sketch.candidatePlaneGroups = removed_candidateGroups;
                        sketch.candidatePlaneNormals = removed_normals.ToArray();
                        Console.WriteLine("problematic sketch found! #sketch " + meshSketchObjects.IndexOf(sketch) + "@ReduceSketchesCandidatePlanes");
                    }

                    if (sketch.candidatePlaneNormals.Length > 1)
                    {
                        Console.Write("multiple candidate orientations: #sketch " + meshSketchObjects.IndexOf(sketch) + ": (");
                        foreach (var n in sketch.candidatePlaneNormals)
                        {
                            Console.Write("(" + n.x + " " + n.y + " " + n.z + ")");
                        }
                        Console.WriteLine(")");
                    }
                }
            }
        }
        /// <summary>
        /// get sketches that have no hosting plane yet and are not excluded from optimization.
        /// </summary>
        /// <returns></returns>
        private List<MeshSketchObject> NeedAdaptiveOptimization()
        {
            // Only a missing host plane and the exclusion flag are tested, so the determined flag
            // plays no part; the result keeps the order of meshSketchObjects.
            List<MeshSketchObject> re_optim_sketches = new List<MeshSketchObject>();
            foreach (var s in meshSketchObjects)
            {
                if (s.hostPlane == null && !s.excludeFromOptimization)
                {
                    re_optim_sketches.Add(s);
                }
            }
            return re_optim_sketches;
        }
        /// <summary>
        /// find index of a hosting plane in terms of current candidate plane
        /// </summary>
        /// <param name="candidate_planes"></param>
        /// <param name="hostPlane"></param>
        /// <returns></returns>
        private int MatchHostingPlane(List<Plane> candidate_planes, Plane hostPlane)
        {
            // Returns the index of the first candidate whose normal lies within Utils.thresh
            // radians of the host normal and whose center lies within Utils.thresh distance, or -1
            // if none does. Opposite normals (angle π) never match.
            int match_idx = -1;
            for (int i = 0; i < candidate_planes.Count; ++i)
            {
                Plane cp = candidate_planes[i];
                double acos = Math.Acos(cp.normal.Dot(hostPlane.normal));
                if (Math.Abs(acos) > Utils.thresh)
                {
                    continue;
                }
                double d = (cp.center - hostPlane.center).Length();
                if (d < Utils.thresh)
                {
                    return i;
                }
            }
            return match_idx;
        }
    }
}

/*
 * Proposes and tests 3D planes for a 2D sketch and keeps the 3D scene in step with view changes.
 * SampleSketchCandidatePlanes sweeps room-box faces along the sketch's likely axes and keeps each
 * position whose screen box overlaps the sketch. TryBindPlaneToSketch then projects the sketch
 * onto each such plane, and SampleSketchContactPlanes adds planes through contacts with already
 * hosted sketches. UpdateEntireViews rotates the room, ground, candidate views and all objects
 * about sketchCenter, while the Transform_to_origin methods push optimized results back through
 * invViewMatrix. Depth and visibility passes rank strokes and planes by eye distance, and the
 * remaining methods set colors, styles and the picked rotation axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;
using System.Drawing;

namespace EvteTia
{
	public partial class ImageRecord : IDisposable
	{
		#region sketch image functions
		/// <summary>
		/// Builds sketch_object.candidatePlaneGroups and candidatePlanes. It picks the world axes
		/// the sketch may face and matches each axis to the room-box face pair nearly parallel to
		/// it. It then steps that face across the room in SAMPLE_COUNT moves, keeping each step
		/// that overlaps the sketch on screen and accepts the projected sketch. Earlier candidates
		/// for this sketch are overwritten.
		/// </summary>
		void SampleSketchCandidatePlanes(MeshSketchObject sketch_object)
		{
			// Without calibration, Compute2D and the plane projections below have no meaning, so
			// the sketch keeps its old candidates.
			if (Camera == null || !Camera.calibrated)
			{
				Console.WriteLine("error at SampleSketchCandidatePlanes(): camera is not ready");
				return;
			}
			// Number of steps per sweep; each step moves the face by one fifteenth of the distance
			// between the paired faces.
			const int SAMPLE_COUNT = 15;

			List<int> vanishing_dir_indices = sketch_object.GetVanishingDirIndices_o();
			List<int> indices = GetPlaneNormalsDirs(vanishing_dir_indices);
			Vector3d[] normals = GetPlaneNormalsWrtVanishingDirs(vanishing_dir_indices);

			List<PlanarShape3> raysProcFaces = new List<PlanarShape3>();
			List<Vector3d> raysProcTrans = new List<Vector3d>();
			List<double> raysLens = new List<double>();

			// One pair of opposite faces per world axis: fpair[0] is where a sweep starts and
			// fpair[1] is the face it travels toward.
			PlanarShape3[][] sorted_faces = new PlanarShape3[][] { viewRoomBox.GetXPairFaces()
				, viewRoomBox.GetYPairFaces(), viewRoomBox.GetZPairFaces() };

			// Fills sketch_object.vanishingDirProb, which both the pruning and the enumeration
			// branches below read.
			CalculateSketchObjectCanvasNormalProb(sketch_object);

			// With all three axes possible, any axis whose probability is under 30% of the best is
			// dropped. Example: probabilities 0.9, 0.2, 0.5 give ratios 1, 0.22, 0.56, so axis 1
			// is removed and two sweeps remain.
			if (indices.Count == 3)
			{
				double max = sketch_object.vanishingDirProb.Max();
				for (int i = 0; i < 3; i++)
					if ((sketch_object.vanishingDirProb[i] / max) < 0.3)
						indices.Remove(i);
				// The sweep below runs over the normals, so they follow the pruned indices.
				Vector3d[] axes = viewRoomBox.GetXYZAxes();
				normals = indices.Select(i => axes[i]).ToArray();
			}
			// do vanishing point detection if enumeration is needed
			else if (enumerate && indices.Count < 2)
			{
				// Enumeration with at most one axis: the most likely axis is found, and any other
				// axis above half its probability is also accepted. Example: 0.2, 0.6, 0.4 give a
				// max of 0.6 at axis 1; the ratios 0.33 and 0.67 add axis 2 only.
				double max = double.MinValue;
				int maxIndex = -1;
				List<int> cands = new List<int>();

				for (int i = 0; i < 3; i++)
				{
					if (max < sketch_object.vanishingDirProb[i])
					{
						max = sketch_object.vanishingDirProb[i];
						maxIndex = i;
					}
				}

				// maxIndex stays -1 only if no probability exceeds double.MinValue, for instance
				// when all are NaN, and then normals are left unchanged.
				if (maxIndex != -1)
				{
					// add viewing cands probabilities
					cands.Add(maxIndex);
					for (int i = 0; i < 3; i++)
					{
						if (i != maxIndex)
						{
							if (Math.Abs(sketch_object.vanishingDirProb[i] / max) > 0.5)
								cands.Add(i);
						}
					}

					// Merging keeps indices free of duplicates, so an axis already listed is not
					// swept twice.
					foreach (int c in cands)
					{
						if (!indices.Contains(c))
							indices.Add(c);
					}

					// generate new normals
					Vector3d[] r_normals = viewRoomBox.GetXYZAxes();
					normals = new Vector3d[indices.Count];
					for (int j = 0; j < indices.Count; j++)
						normals[j] = r_normals[indices[j]];

					if (normals.Length > 3)
						Console.WriteLine("Wrong normals.");
				}
			}

			// align raylet with sorted faces
			foreach (Vector3d norm in normals)
			{
				// Each normal takes the first face pair whose normal is within about 37 degrees of
				// it (|cos| > 0.8), and only one pair. A normal matching no pair gets no sweep, so
				// raysProcFaces can be shorter than normals.
				foreach (PlanarShape3[] fpair in sorted_faces)
				{
					if (Math.Abs(fpair[0].normal.Dot(norm)) > 0.8)
					{
						raysProcFaces.Add(fpair[0]);
						// Unit sweep direction and the full distance from the start face's center
						// to the opposite face's center.
						raysProcTrans.Add((fpair[1].center - fpair[0].center).Normalize());
						raysLens.Add((fpair[1].center - fpair[0].center).Length());
						break;
					}
				}
			}

			// Stored even when some normal found no face pair to sweep.
			sketch_object.candidatePlaneNormals = normals;
			if (normals.Length > 1)
			{
				Console.Write("multiple candidate orientations: #sketch " + meshSketchObjects.IndexOf(sketch_object) + ": (");
				foreach (int i in vanishing_dir_indices)
					Console.Write(i + " ");
				Console.WriteLine(")");
			}

			// Earlier candidates are dropped so that repeated calls do not pile up groups.
			sketch_object.candidatePlanes.Clear();
			sketch_object.candidatePlaneGroups.Clear();

			// Collects planes that overlap the sketch on screen, whether or not binding succeeded.
			// It is used only as a fallback when no sweep or contact plane binds.
			List<List<Plane>> canvasGroup = new List<List<Plane>>();

			for (int ii = 0; ii < raysProcFaces.Count; ii++)
			{
				// occupied holds planes the sketch accepted; hosting holds every overlapping plane
				// of this sweep.
				List<Plane> occupied = new List<Plane>();
				List<Plane> hosting = new List<Plane>();

				Vector3d rdir = raysProcTrans[ii];
				Vector3d quad_center = raysProcFaces[ii].center;
				Vector3d orig_dir = rdir;
				Vector3d ray_tail = quad_center;

				double raylen = raysLens[ii];

				// The face moves by one step on each pass, so the translation accumulates. With
				// raylen 3 the step is 0.2: after pass j the face has moved (j + 1) * 0.2, while
				// ray_tail sits j * 0.2 from the start.
				for (int j = 0; j < SAMPLE_COUNT; j++)
				{
					double d = raylen / SAMPLE_COUNT;
					rdir = d * raysProcTrans[ii];

					ray_tail = quad_center + (j * rdir);
					Matrix4d T = Matrix4d.TranslationMatrix(rdir);
					raysProcFaces[ii].Transform(T);

					// The face's screen points are refreshed here because the 2D overlap test
					// reads them.
					Camera.Compute2D(raysProcFaces[ii]);
					// copy a new plane
					if (IsAGoodCandidatePlane(sketch_object, raysProcFaces[ii]))
					{
						// The plane is built from the face at its current step, together with
						// ray_tail and the unit sweep direction.
						Plane plane = new Plane(raysProcFaces[ii], ray_tail, orig_dir);
						plane.Scale(0.6f);

						// Planes whose normal has a z component below 0.1 are made to touch the
						// ground.
						if (plane.normal.z < 0.1)
							plane.MakeGroundTouching();

						Utils.ComputeVanishingColor(plane);

						// On success the sketch keeps its projection on this plane and records it
						// through AddCandidatePlane; on failure its previous 3D positions are
						// restored.
						bool success = TryBindPlaneToSketch(plane, sketch_object);
						if (success)
							occupied.Add(plane);

						if (plane != null)
						{
							plane.hostSketch = sketch_object;
							hosting.Add(plane);
						}

					}
				}

				// reset transform
				Matrix4d TInv = Matrix4d.TranslationMatrix(quad_center - raysProcFaces[ii].center);
				// Translating by quad_center minus the current center returns the face to where
				// the sweep began, so the room-box face is not left displaced. Compute2D then
				// refreshes its screen points.
				raysProcFaces[ii].Transform(TInv);
				Camera.Compute2D(raysProcFaces[ii]);

				// bounding area with any sketch motions
				if (occupied.Count > 0)
				{
					// Each sweep axis that bound at least once becomes one group.
					sketch_object.candidatePlaneGroups.Add(occupied);
				}

				if (hosting.Count > 0)
					canvasGroup.Add(hosting);
			}

			// candidatePlanes takes the first sweep group; contact planes added next do not change
			// it.
			if (sketch_object.candidatePlaneGroups.Count > 0)
				sketch_object.candidatePlanes = sketch_object.candidatePlaneGroups[0];

			// Adds a contact-based group only for a sketch without a hostPlane that touches at
			// least two hosted sketches.
			SampleSketchContactPlanes(sketch_object);

			// The overlap-only planes are used only if neither the sweeps nor the contacts
			// produced a bound group.
			if (sketch_object.candidatePlaneGroups.Count == 0)
				sketch_object.candidatePlaneGroups = canvasGroup;

			if (sketch_object.candidatePlanes.Count < 1)
				Console.WriteLine("error: no candidate planes found! @sketch #" + this.meshSketchObjects.IndexOf(sketch_object));
		}

		/// <summary>
		/// Determine where the orthogonal contacting surface is
		/// </summary>
		bool SampleSketchContactPlanes(MeshSketchObject sketch)
		{
			// no sampling of planes if the sketch already has a host
			if (sketch.hostPlane != null)
				return false;

			// project the 3D points of the contacting point orthogonal to it
			List<Vector3d> proj_points = new List<Vector3d>();
			// cont_points keeps the 2D contact positions in the same order as proj_points, so
			// index i refers to one contact in both lists.
			List<Vector2d> cont_points = new List<Vector2d>();

			List<MeshSketchObject> proj_hosts = new List<MeshSketchObject>();
			// A contact whose partner has no host plane has no 3D position and is skipped.
			foreach (SketchContact contact in sketch.contacts)
			{
				MeshSketchObject host = contact.GetPartner(sketch);

				if (host.hostPlane != null)
				{
					// The 2D contact position is lifted onto the partner's host plane, giving the
					// 3D point where the two sketches touch.
					proj_points.Add(Camera.ProjectPointToPlane(contact.pos2, host.hostPlane.center, host.hostPlane.normal));
					cont_points.Add(contact.pos2);
					if (!proj_hosts.Contains(host))
					{
						proj_hosts.Add(host);
					}
				}
			}

			// if there's no contact with host, we should not sample any plane for it
			if (proj_hosts.Count < 2)
				return false;

			int point_num = proj_points.Count;
			if (point_num < 2)
				return false;

			int contact_triggered = 0;

			List<Plane> cand_planes = new List<Plane>();

			// Every pair of lifted contact points is tried: n points give n(n-1)/2 pairs, so 3
			// points give 3 pairs.
			for (int i = 0; i < point_num - 1; i++)
			{
				Vector3d u = proj_points[i];
				Vector2d up = cont_points[i];
				for (int j = i + 1; j < point_num; j++)
				{
					Vector3d v = proj_points[j];
					Vector2d vp = cont_points[j];
					// if they indeed form a segment, then create candidate planes

					if ((up - vp).Length() < Utils.pixel_thresh / 2) 
						continue;

					// A pair too close on screen has already been skipped; a direction whose x is
					// NaN is dropped by the next check.
					Vector3d linenorm = (v - u).Normalize();
					Vector3d linecenter = (v + u) * 0.5;
					if (double.IsNaN(linenorm.x))
						continue;

					List<int> hostVanisDirs_o = sketch.GetVanishingDirIndices_o();
					foreach (int idx in hostVanisDirs_o)
					{
						Vector3d world_norm = viewRoomBox.GetXYZAxes()[idx];
						// Crossing with a world axis gives a normal whose plane contains both the
						// contact line and that axis; a result whose x is NaN is skipped.
						Vector3d cand_planeNorm = linenorm.Cross(world_norm).Normalize();
						if (!double.IsNaN(cand_planeNorm.x))
						{
							Plane cand_plane = new Plane(linecenter, cand_planeNorm);
							// sometimes maybe bad sketch 3d strokes
							bool samp_success = TryBindPlaneToSketch(cand_plane, sketch);
							if (samp_success)
								cand_planes.Add(cand_plane);
							// Counts every plane tried, including those the sketch rejected.
							contact_triggered++;
						}
					}
				}
			}

			Console.WriteLine("--- sampled " + contact_triggered + " contacting planes --- ");

			// All bound contact planes form one extra group.
			if (cand_planes.Count > 0)
			{
				sketch.candidatePlaneGroups.Add(cand_planes);
				return true;
			}
			else
			{
				return false;
			}

		}

		// this is a trivial method that determine whether the sketch stroke region overlap
		// the bounding are of candidate quad
		bool IsAGoodCandidatePlane_old(MeshSketchObject sketch_object, PlanarShape3 quad)
		{
			// calculate area intersection
			int pCount = 0;
			int totalCount = 0;
			foreach (MeshStroke stk in sketch_object.strokes)
			{
				foreach (StrokePoint sp in stk.strokePoints)
					if (Utils.PointInPoly(sp.pos2, quad.points2))
						pCount++;

				totalCount += stk.strokePoints.Count;
			}

			// This is the fraction of all stroke points that lie inside the quad's screen polygon,
			// and more than half must be inside. Example: 6 of 10 points gives 0.6 and passes.
			// With no points the ratio is 0/0, which is NaN, and the test fails.
			float inter_ratio = ((float)(pCount) / (float)totalCount);

			return inter_ratio > 0.5f;
		}

		/// <summary>
		/// A cheaper test used by the sweep. It is true when the sketch's axis-aligned screen
		/// rectangle overlaps the rectangle around the quad's projected points, so any overlap
		/// counts, however small.
		/// </summary>
		bool IsAGoodCandidatePlane(MeshSketchObject sketch_object, PlanarShape3 quad)
		{
			var bound1 = sketch_object.axisAlignedBoundRect;
			List<Vector2d> pts2d = new List<Vector2d>();
			foreach (var pt in quad.points2)
			{
				pts2d.Add(pt.pos);
			}
			Quad2D bound2 = Utils.FindBoundingBox(pts2d);
			return Quad2D.IsIntersecting(bound1, bound2);
		}

		// this method does bind, but unregulated
		void BindPlaneToSketch(Plane plane, MeshSketchObject sketch)
		{
			// Saves the current 3D positions so that a rejected projection can be undone by
			// CopyTmpPosition3.
			sketch.StoreTmpPosition3();
			ProjectMeshSketchObject2Plane(sketch, plane.center, plane.normal);

			// Rejects the plane when the sketch is over ten times the plane perimeter, fails
			// reprojection, or has a stroke longer than the ground perimeter. Unlike
			// TryBindPlaneToSketch, it does not check strokeLengthLimit and returns no result.
			double sketch_length = sketch.Get3DLength();
			if (sketch_length > plane.GetPerimeter() * 10 || !IsSketch3DConsistentWith2D(sketch) || !IsSketchStrokeInReasonableLength(sketch))
			{
				sketch.CopyTmpPosition3();
				sketch.Tag3D(false);
				return;
			}
			else
				sketch.AddCandidatePlane(plane);

			sketch.Tag3D(false);
		}

		/// <summary>
		/// Projects the sketch onto the plane and tests the result. It either keeps the projection
		/// and records the plane, or restores the saved positions, and returns whether the plane
		/// was accepted. Both paths end with Tag3D(false).
		/// </summary>
		bool TryBindPlaneToSketch(Plane plane, MeshSketchObject sketch)
		{
			sketch.StoreTmpPosition3();

			ProjectMeshSketchObject2Plane(sketch, plane.center, plane.normal);
			
			double sketch_length = sketch.Get3DLength();
			bool proposed = true;
			// The loop stops at the first stroke over strokeLengthLimit, since one such stroke is
			// enough to reject the plane.
			foreach (MeshStroke s in sketch.strokes)
			{
				double len = s.Get3DLength();
				if (len > strokeLengthLimit)
				{
					proposed = false;
					break;
				}
			}

			// The sketch is kept on this plane only if no stroke is longer than strokeLengthLimit,
			// its total 3D length stays under ten times the plane's perimeter, it still reprojects
			// onto its 2D strokes, and no stroke is longer than the ground plane's perimeter.
			proposed = proposed && sketch_length < plane.GetPerimeter() * 10;
			// don't discard the best plane candidate
			if (!proposed || !IsSketch3DConsistentWith2D(sketch) || !IsSketchStrokeInReasonableLength(sketch))
			{
				sketch.CopyTmpPosition3();
				sketch.Tag3D(false);
				return false;
			}
			else
				sketch.AddCandidatePlane(plane);

			sketch.Tag3D(false);
			return true;
		}

		/// <summary>
		/// Reprojects every stroke point's 3D position and fails on the first one landing more than
		/// 10 screen units from its 2D position. A sketch without 3D fails at once.
		/// </summary>
		bool IsSketch3DConsistentWith2D(MeshSketchObject sketch)
		{
			if (!sketch.has3d)
				return false;

			foreach (MeshStroke stk in sketch.strokes)
			{
				int i = 0;
				foreach (StrokePoint sp in stk.strokePoints)
				{
					Vector2d p2 = Camera.Compute2D(sp.pos3);
					// i runs in step with the foreach, so sp and stk.strokePoints[i] are the same
					// point.
					double dis = (p2 - stk.strokePoints[i].pos2).Length();
					// do a quick test
					if (dis > 10.0)
					{
						Console.WriteLine("stroke 3d inconsistent with 2d ..." + meshSketchObjects.IndexOf(sketch));
						return false;
					}
					i++;
				}
			}

			return true;
		}

		/// <summary>
		/// Uses groundPlane's perimeter as the upper bound on the 3D length of any single stroke.
		/// </summary>
		bool IsSketchStrokeInReasonableLength(MeshSketchObject sketch)
		{
			double groundPerimeter = groundPlane.GetPerimeter();
			foreach (MeshStroke stk in sketch.strokes)
			{
				double length = stk.Get3DLength();
				if (length > groundPerimeter)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// This trivial method delete all small strokes, which could be caused by single click occured when 
		/// user trying to enter a viewpoint.
		/// </summary>
		void RemoveTrivialStrokes()
		{
			// A sketch with fewer than three stroke points in total is deleted. Stepping i back
			// after a deletion re-checks the same index, so when the list shrinks the next sketch
			// is not skipped.
			for (int i = 0; i < meshSketchObjects.Count; i++)
			{
				int pointCount = 0;
				MeshSketchObject sketch = meshSketchObjects[i];
				foreach (MeshStroke stk in sketch.strokes)
				{
					pointCount += stk.strokePoints.Count;
				}
				if (pointCount < 3)
				{
					DeleteSketchObject(sketch);
					i--;
				}
			}
		}

		#endregion

		/// <summary>
		/// Gives every candidate view the same matrix; UpdateEntireViews passes the accumulated
		/// rotation about sketchCenter.
		/// </summary>
		void SetCandViewTransformation(Matrix4d T)
		{
			foreach (CandidateView view in candviews)
			{
				view.SetTransformation(T);
			}
		}

		/// <summary>
		/// Applies modelTransformation as a rotation about sketchCenter to the room box, ground,
		/// scene axes, candidate views and all sketches, then recomputes screen data. With reset
		/// true, shapes are placed with the identity from their origin poses and candViewMatrix
		/// becomes the identity.
		/// </summary>
		void UpdateEntireViews(bool reset)
		{
			if (viewRoomBox == null)
				return;

			// Views are not updated until a sketch has a host plane. The lift puts sketches left
			// out of it first, so the first sketch alone does not tell.
			if (meshSketchObjects.Count > 0 && meshSketchObjects.TrueForAll(s => s.hostPlane == null))
				return;

			// calculate transfrom matrix
			Matrix4d rotationMatrix = this.modelTransformation;

			// T(c) * R * T(-c) rotates about sketchCenter instead of the world origin, so a point
			// at sketchCenter stays where it is.
			viewMatrix = Matrix4d.TranslationMatrix(sketchCenter) * rotationMatrix * Matrix4d.TranslationMatrix(new Vector3d() - sketchCenter);
			// resetMatrix accumulates every rotation so far, with the newest on the left.
			resetMatrix = rotationMatrix * resetMatrix;
			// invViewMatrix becomes the inverse of the accumulated rotation about sketchCenter.
			// DecidePlaneOptimization uses it to bring optimized results back to origin poses.
			invViewMatrix = Matrix4d.TranslationMatrix(sketchCenter) * resetMatrix * Matrix4d.TranslationMatrix(new Vector3d() - sketchCenter);
			candViewMatrix = Matrix4d.TranslationMatrix(sketchCenter) * resetMatrix * Matrix4d.TranslationMatrix(new Vector3d() - sketchCenter);
			invViewMatrix = invViewMatrix.Inverse_alglib();

			Matrix4d identity = Matrix4d.IdentityMatrix();
			if (reset)
			{
				viewRoomBox.Transform_from_origin(identity);
				groundPlane.Transform_from_origin(identity);
				CalculateSceneAxis();
				candViewMatrix = Matrix4d.IdentityMatrix();
			}
			else
			{
				viewRoomBox.Transform(viewMatrix);
				groundPlane.Transform(viewMatrix);
				TransformScenAxis(viewMatrix);
			}

			// hacking: ordr matters here! candviews must be update 
			SetCandViewTransformation(candViewMatrix);

			// update camera view
			if (viewRoomBox != null)
			{
				Camera.Compute2D(viewRoomBox);
				// The room corner's screen position is taken from the first point of the first
				// planar element, after Compute2D has refreshed it.
				viewRoomBox.corner = viewRoomBox.planarElements[0].points2[0];
			}

			viewRoomBox.GetVanishingPoints();

			// Sketches follow the same step as the room: the identity from origin on reset, or the
			// incremental viewMatrix otherwise.
			if (reset)
				TransformObjects(true, identity, ref meshSketchObjects, ref sketchContacts);
			else
				TransformObjects(false, viewMatrix, ref meshSketchObjects, ref sketchContacts);

			// Runs after all objects have moved, so plane normals are compared with the current
			// eye position.
			RectifyPlaneNormalsToEyepos(this.allHostingPlanes);
			GetXYVPs();
		}

		/// <summary>
		/// Moves fixed points, strokes, paint strokes, host planes, contacts and surfaces by T.
		/// With reset, T is applied from each shape's origin pose; otherwise it is applied to the
		/// current pose. Screen positions are then recomputed with the Camera.
		/// </summary>
		public void TransformObjects(bool reset, Matrix4d T, ref List<MeshSketchObject> sketches, ref List<SketchContact> contacts)
		{
			// A stroke can belong to more than one sketch, so recordedStrks keeps each stroke from
			// being moved twice; paint strokes are not checked this way.
			List<MeshStroke> recordedStrks = new List<MeshStroke>();
			foreach (MeshSketchObject s in sketches)
			{
				if (s.fixedPoint != null && s.fixePointPlane != null)
				{
					if (reset)
					{
						s.fixePointPlane.Transform_from_origin(T);
						s.fixedPoint.Transform_from_origin(T);
					}
					else
					{
						s.fixePointPlane.Transform(T);
						s.fixedPoint.Transform(T);
					}

					// The fixed point's screen position is refreshed from its moved 3D position.
					Vector3d vp = s.fixedPoint.pos3;
					s.fixedPoint.pos2 = Camera.Project(vp.x, vp.y, vp.z).XY();
				}
				// The strokes of a sketch not lifted yet have no 3D, so they keep their 2D place.
				if (s.hostPlane == null)
					continue;

				foreach (MeshStroke stk in s.strokes)
				{
					if (!recordedStrks.Contains(stk))
					{
						recordedStrks.Add(stk);
						stk.TransformMeshStroke(reset, T, Camera);
					}
				}
				foreach (MeshStroke stk in s.paintStrokes)
				{
					stk.TransformMeshStroke(reset, T, Camera);
				}
				if (s.hostPlane != null)
				{
					TransformHostPlane(ref s.hostPlane, reset, T);
				}
			}

			foreach (SketchContact cont in contacts)
			{
				// A contact with a sketch not lifted yet has no 3D point to move.
				if (cont.pos3 == null)
					continue;
				if (reset)
				{
					cont.Transform_from_origin(T);
				}
				else
				{
					cont.Transform(T);
				}

				// The contact's screen position becomes the mean of its projected 3D points.
				// Example: points projecting to (10, 20) and (14, 24) give (12, 22).
				cont.pos2 = new Vector2d();
				for (int i = 0; i < cont.pos3.Length; i++)
				{
					cont.pos2 += Camera.Project(cont.pos3[i].x, cont.pos3[i].y, cont.pos3[i].z).ToVector2d();
				}
				cont.pos2 /= cont.pos3.Length;
			}

			// Surfaces follow the same reset-or-incremental rule.
			foreach (FoldingPlanar s in surfaces)
			{
				if (reset)
					s.Transform_from_origin(T);
				else
					s.Transform(T);
			}
		}

		/// <summary>
		/// Moves a host plane, plus the canvas, triangle faces and paint points attached to it,
		/// with the same rule as TransformObjects.
		/// </summary>
		void TransformHostPlane(ref Plane hostPlane, bool reset, Matrix4d T)
		{
			if (hostPlane == null)
				return;

			if (reset)
			{
				hostPlane.Transform_from_origin(T);
			}
			else
			{
				hostPlane.Transform(T);
			}

			if (hostPlane.drawingCanvas != null)
			{
				if (reset)
					hostPlane.drawingCanvas.Transform_from_origin(T);
				else
					hostPlane.drawingCanvas.Transform(T);
			}
			if (hostPlane.triangleFaces != null)
			{
				foreach (PlanarShape3 q in hostPlane.triangleFaces)
				{
					if (reset)
						q.Transform_from_origin(T);
					else
						q.Transform(T);
				}
			}
			foreach (StrokePoint sp in hostPlane.paintStrokePoints)
			{
				if (reset)
					sp.Transform_from_origin(T);
				else
					sp.Transform(T);
			}
		}

		/// <summary>
		/// Calculate just the 3D structures align with 2D
		/// </summary>
		public void Sketch_Transform_to_origin(ref List<MeshSketchObject> sketches, Matrix4d T)
		{
			// Brings optimized 3D results to origin poses with T, which DecidePlaneOptimization
			// passes as invViewMatrix. Shared strokes are moved once and marked as having 3D.
			List<MeshStroke> recordedStrks = new List<MeshStroke>();
			foreach (MeshSketchObject s in sketches)
			{
				// push back fixed point
				if (s.fixePointPlane != null && s.fixedPoint != null)
				{
					// The plane moves before the fixed point's 3D position is rebuilt from its 2D
					// position on that plane; the rebuilt point is then moved by the same T.
					s.fixePointPlane.Transform_to_origin(T);
					s.fixedPoint.pos3 = ProjectPointToPlane(s.fixedPoint.pos2, s.fixePointPlane.center, s.fixePointPlane.normal);
					s.fixedPoint.Transform_to_origin(T);
				}

				foreach (MeshStroke stk in s.strokes)
				{
					// sometimes stroke may be shared!

					if (!recordedStrks.Contains(stk))
					{
						recordedStrks.Add(stk);
						stk.Transform_to_origin(T);
						stk.has3d = true;
					}
				}

				foreach (MeshStroke stk in s.paintStrokes)
				{
					stk.Transform_to_origin(T);
				}

				if (s.hostPlane != null)
				{
					s.hostPlane.Transform_to_origin(T);
					if (s.hostPlane.drawingCanvas != null)
					{
						s.hostPlane.drawingCanvas.Transform_to_origin(T);   // we don't have perfect plane always!!!!
					}
					if (s.hostPlane.triangleFaces != null)
					{
						foreach (PlanarShape3 q in s.hostPlane.triangleFaces)
						{
							q.Transform_to_origin(T);
						}
					}
					foreach (StrokePoint sp in s.hostPlane.paintStrokePoints)
					{
						sp.Transform_to_origin(T);
					}
				}

				// Vanishing-direction points are rebuilt in a second pass, after the host plane
				// has moved, because they are lifted onto it.
				foreach (MeshStroke stk in s.strokes)
				{
					GetStrokeVanihingdirPoints(stk);
				}
			}
		}

		/// <summary>
		/// Rebuilds each contact's two 3D points by lifting its 2D position onto both sketches'
		/// host planes, moves them by T and re-averages the screen position. It stops at the first
		/// contact with an unhosted side, leaving later contacts as they were.
		/// </summary>
		void Contact_Transform_to_origin(ref List<SketchContact> contacts, Matrix4d T)
		{
			foreach (SketchContact c in contacts)
			{
				if (c.sketch1.hostPlane == null || c.sketch2.hostPlane == null)
				{
					Console.WriteLine("Unoptimized!");
					return;
				}

				c.pos3 = new Vector3d[] 
				{
					Camera.ProjectPointToPlane(c.pos2, c.sketch1.hostPlane.center, c.sketch1.hostPlane.normal)
					,Camera.ProjectPointToPlane(c.pos2, c.sketch2.hostPlane.center, c.sketch2.hostPlane.normal) 
				};

				c.Transform_to_origin(T);

				c.pos2 = new Vector2d();
				for (int i = 0; i < c.pos3.Length; i++)
				{
					c.pos2 += Camera.Project(c.pos3[i].x, c.pos3[i].y, c.pos3[i].z).ToVector2d();
				}
				c.pos2 /= c.pos3.Length;
			}
		}

		/// <summary>
		/// Does the same as the host-plane part of Sketch_Transform_to_origin, without moving paint
		/// points.
		/// </summary>
		void Transform_to_origin_HostPlane(ref Plane hostPlane, Matrix4d T)
		{
			// we already got line from sketch
			hostPlane.Transform_to_origin(T);
			if (hostPlane.drawingCanvas != null)
				hostPlane.drawingCanvas.Transform_to_origin(T);   // we don't have perfect plane always!!!!
			if (hostPlane.triangleFaces != null)
			{
				foreach (PlanarShape3 q in hostPlane.triangleFaces)
				{
					q.Transform_to_origin(T);
				}
			}
		}

		/// <summary>
		/// Gives each stroke point a normalized depth from its distance to the eye, 1 for the
		/// nearest point and 0 for the farthest. Each hosting plane gets the mean eye distance of
		/// its points.
		/// </summary>
		public void CalculateDepth()
		{
			Vector3d eyepos = Camera.GetEyePosition();
			List<double> depth_values = new List<double>();

			double mx = double.MinValue;
			double mn = double.MaxValue;

			List<MeshStroke> recordedStrks = new List<MeshStroke>();

			foreach (MeshSketchObject sk in meshSketchObjects)
			{
				foreach (MeshStroke stk in sk.strokes)
				{
					if (!recordedStrks.Contains(stk))
					{
						recordedStrks.Add(stk);

						foreach (StrokePoint sp in stk.strokePoints)
						{
							double val = (eyepos - sp.pos3).Length();

							mx = val > mx ? val : mx;
							mn = val < mn ? val : mn;

							depth_values.Add(val);
						}
					}
				}
			}

			double range = (mx - mn);

			foreach (MeshStroke stk in recordedStrks)
			{
				foreach (StrokePoint sp in stk.strokePoints)
				{
					double val = (eyepos - sp.pos3).Length();
					// Example: with mn 2 and mx 6, a point at distance 3 gets 1 - (3 - 2) / 4 =
					// 0.75.
					sp.depth = 1 - (val - mn) / range;
				}
			}

			foreach (Plane p in allHostingPlanes)
			{
				// The list holds null for a sketch without a plane after DecidePlaneOptimization.
				if (p == null)
					continue;
				int i_len = p.points.Length;
				double distSum = 0;
				for (int i = 0; i < i_len; i++)
				{
					distSum += (eyepos - p.points[i].pos).Length();
				}
				// Plane depth stays a raw distance, unlike the normalized stroke depth, so a
				// larger value means farther away.
				p.depth = distSum / i_len;
			}


		}

		/// <summary>
		/// Refreshes the screen points of convex hulls and canvases. Each hosted stroke point is
		/// then marked hidden (depth 0) when it falls inside the screen region of another plane
		/// nearer the eye, and visible (depth 1) otherwise. This overwrites the depths
		/// CalculateDepth gave those points.
		/// </summary>
		public void CalculateVisibility()
		{
			GetAllSketchesConvexHull();

			CalculateDepth();

			Vector3d eyepos = Camera.GetEyePosition();

			testLines = new List<Vector3d>();

			// Hull screen points are rebuilt from their 3D points because the 2D test below reads
			// them.
			foreach (PlanarShape3 cvhull in this.allConvexHulls)
			{
				// project the convex hull points
				int len = cvhull.points.Length;
				cvhull.points2 = new Point2[len];
				for (int i = 0; i < len; i++)
				{
					Vector2d pt2d = Camera.Project(cvhull.points[i].pos.x, cvhull.points[i].pos.y, cvhull.points[i].pos.z).XY();
					cvhull.points2[i] = new Point2(pt2d);
				}
			}
							

			foreach (Plane pn in this.allHostingPlanes)
			{
				PlanarShape3 cv = pn?.drawingCanvas;
				if (cv != null)
				{
					// The canvas keeps its old point count, and each of its 3D points is projected
					// again.
					int cv_len = cv.points2.Length;
					cv.points2 = new Point2[cv_len];
					for (int i = 0; i < cv_len; i++)
					{
						Vector2d pt2d = Camera.Project(cv.points[i].pos.x, cv.points[i].pos.y, cv.points[i].pos.z).XY();
						cv.points2[i] = new Point2(pt2d);
					}
				}
			}

			List<MeshStroke> recordedStrks = new List<MeshStroke>();

			foreach (MeshSketchObject sk in meshSketchObjects)
			{
				foreach (MeshStroke stk in sk.strokes)
				{
					if (!recordedStrks.Contains(stk))
					{
						recordedStrks.Add(stk);

						Plane hostplane = stk.hostSketchObject.hostPlane;
						if (stk.hostSketchObject != null && hostplane != null)
						{
							
							// transform strokes
							foreach (StrokePoint sp in stk.strokePoints)
							{
								sp.depth = 1;

								if (IsIntersectHostingPlane2D(sp.pos2, hostplane))
								{
									// Hidden points are also collected in testLines, which starts
									// empty on each call.
									sp.depth = 0.0;
									testLines.Add(sp.pos3);
								}

							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true at the first other hosting plane that segment u–v crosses, and false if
		/// none does.
		/// </summary>
		bool IsIntersectHostingPlane(Vector3d u, Vector3d v, Plane hostplane, out Vector3d ipoint)
		{
			ipoint = new Vector3d();
			foreach (Plane pn in this.allHostingPlanes)
			{
				if (pn != hostplane && Utils.IsLinePlaneIntersect(u, v, pn.normal, pn.points, out ipoint))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// True if v falls in the screen region of another plane nearer the eye than hostplane. The
		/// canvas is used when present, else the convex hull, and a plane with neither never hides
		/// anything.
		/// </summary>
		bool IsIntersectHostingPlane2D(Vector2d v, Plane hostplane)
		{

			foreach (Plane pn in this.allHostingPlanes)
			{
				// exclude itself, and the null entry of a sketch without a plane
				if (pn != hostplane && pn != null)
				{
					bool is_intersected = false;
					PlanarShape3 cvt = pn.drawingCanvas;
					if (cvt != null)
					{
						is_intersected = Utils.PointInPoly(v, cvt.points2);
					}
					else if (pn.convexHull != null && pn.convexHull.points2 != null)
					{
						is_intersected = Utils.PointInPoly(v, pn.convexHull.points2);
					}

					// Depth here is mean eye distance, so a smaller pn.depth means pn lies in
					// front of hostplane.
					if (is_intersected && hostplane.depth > pn.depth)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Only sketches in selectedSketchObjects are changed.
		/// </summary>
		public void SetStrokeColor(Color c)
		{
			foreach (MeshSketchObject s in this.selectedSketchObjects)
			{
				foreach (MeshStroke stk in s.strokes)
				{
					stk.color = c;
				}
			}
		}

		public void SetCanvasColor(Color c)
		{
			foreach (MeshSketchObject s in this.selectedSketchObjects)
			{
				if (s.hostPlane != null)
					s.hostPlane.color = c;
			}
		}

		/// <summary>
		/// After taking the global SketchView.StrokeStyle, strokes of sketches without a host plane
		/// get style 2 and strokes of hosted sketches get style 3.
		/// </summary>
		public void SetAllStrokeStyle()
		{
			foreach (MeshSketchObject s in this.meshSketchObjects)
			{
				foreach (MeshStroke stk in s.strokes)
				{
					stk.strokeStyle = SketchView.StrokeStyle;

					if (s.hostPlane == null)
						stk.ChangeStrokeStyle(2);
					else
						stk.ChangeStrokeStyle(3);
				}
			}
		}

		/// <summary>
		/// With sketches present and optimization pending, solves planes with the chosen optimizer
		/// and brings the results back to origin poses through invViewMatrix. Otherwise, if
		/// hasUpdate is set, it rebuilds hulls and hosting planes and reassigns them to the first
		/// candidate view. With no sketches, it only tags every contact as determined.
		/// </summary>
		public void DecidePlaneOptimization(bool old)
		{
			if (meshSketchObjects.Count == 0)
			{
				foreach (SketchContact cont in sketchContacts)
				{
					cont.TagDetermined();
				}
				return;
			}

			// Trivial sketches are dropped first, so neither path works on them.
			RemoveTrivialStrokes();

			if (needOptimForView && activeSketchedObjects.Count > 0)
			{
				if(!old)
					PlaneOptimization();
				else
					PlaneOptimization_old();
				
				// Contacts come after sketches because their 3D points are lifted onto host planes
				// that Sketch_Transform_to_origin has just moved.
				Sketch_Transform_to_origin(ref meshSketchObjects, invViewMatrix);
				Contact_Transform_to_origin(ref sketchContacts, invViewMatrix);

				UpdateViewTransformCenter(meshSketchObjects);
				hasUpdate = false;
			}
			else
			{
				if (hasUpdate)
				{
					GetAllSketchesConvexHull();

					// regenerate all views
					foreach (CandidateView cv in this.candviews)
						cv.sketches = new List<MeshSketchObject>();

					// determined planes: ready for the current view!
					allHostingPlanes = new List<Plane>();
					// One entry per sketch, in the same order, with null for a sketch that has no
					// host plane; later loops skip those entries.
					foreach (MeshSketchObject s in meshSketchObjects)
						allHostingPlanes.Add(s.hostPlane);

					AssignCandView(candviews[0], allHostingPlanes, meshSketchObjects, sketchContacts, this.sketchHingleRelations);
				}
			}
		}

		/// <summary>
		/// Rebuilds stroke.vanishingDirPoints. A line through the stroke's regression center along
		/// its vanishing axis is projected to screen, and the stroke points are dropped onto it.
		/// The feet are kept and lifted onto the host plane only if they lie near the stroke.
		/// </summary>
		void GetStrokeVanihingdirPoints(MeshStroke stroke)
		{
			if (viewRoomBox == null)
				return;

			if (stroke.hostSketchObject.hostPlane == null)
				return;

			PlanarShape3 hostshape = stroke.hostSketchObject.hostPlane;
			Vector2d stkcenter = (stroke.regressLine.u.pos + stroke.regressLine.v.pos) / 2;
			// The 2D regression length serves as the 3D length of the axis segment, which is
			// centered on the lifted center point.
			double length = (stroke.regressLine.u.pos - stroke.regressLine.v.pos).Length();

			Vector3d p = Camera.ProjectPointToPlane(stkcenter, hostshape.center,
				hostshape.normal);
			Vector3d[] axes = viewRoomBox.GetXYZAxes();
			Vector3d vd = axes[stroke.vanishingDir];
			Vector3d p1 = p + vd * length / 2;
			Vector3d p2 = p - vd * length / 2;

			Vector2d p1x = Camera.Project(p1.x, p1.y, p1.z).XY();
			Vector2d p2x = Camera.Project(p2.x, p2.y, p2.z).XY();

			stroke.vanishingDirPoints = new List<StrokePoint>();

			bool hasNaN = false;

			List<StrokePoint> footPoints = new List<StrokePoint>();
			double footDistSum = 0;
			foreach (StrokePoint sp in stroke.strokePoints)
			{
				Vector2d fpt = Utils.FindPointTolineFootPrint(sp.pos2, p1x, p2x);
				footPoints.Add(new StrokePoint(fpt));
				footDistSum += (fpt - sp.pos2).Length();

				// NaN feet are only reported at the end; they still count toward footDistSum.
				if (double.IsNaN(fpt.x) || double.IsNaN(fpt.y))
					hasNaN = true;
			}

			// this is because the sketch infomation is unrelizable! 
			if (footDistSum / stroke.strokePoints.Count < 5)
				stroke.vanishingDirPoints.AddRange(footPoints);

			// get corresponding 3d points
			foreach (StrokePoint p3 in stroke.vanishingDirPoints)
			{
				// When the mean foot distance is 5 screen units or more, vanishingDirPoints stays
				// empty and this loop does nothing. Example: 4 points with a total distance of 12
				// give a mean of 3, so they are kept.
				p3.pos3 = Camera.ProjectPointToPlane(p3.pos2, hostshape.center, hostshape.normal);
			}

			if (hasNaN)
			{
				Console.WriteLine("NaN in @GetStrokeVanihingdirPoints" + stroke.hostSketchObject.index);
			}
		}


		/// <summary>
		/// Picks currRotationAxis by projecting sample points of each axis's ring around
		/// transformToolCenter and taking the axis whose sample lands nearest mousepos. Each row of
		/// rotationAxisCoords holds two in-plane offsets.
		/// </summary>
		public void SelectRotationAxis(Vector2d mousepos)
		{
			if (rotationAxisCoords == null)
				return;

			double mindist = double.MaxValue;
			int len = rotationAxisCoords.GetLength(0);
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < len; j++)
				{
					// get coord a ray
					double u0 = rotationAxisCoords[j, 0];
					double u1 = rotationAxisCoords[j, 1];

					Vector3d p0 = transformToolCenter;
					// Axis i's ring lies in the plane where coordinate i is zero; for example,
					// axis 0 uses the y–z plane.
					if (i == 0)
						p0 += new Vector3d(0, u0, u1);
					else if (i == 1)
						p0 += new Vector3d(u0, 0, u1);
					else if (i == 2)
						p0 += new Vector3d(u0, u1, 0);

					Vector2d p2x = Camera.Project(p0.x, p0.y, p0.z).ToVector2d();;

					double dist = (p2x - mousepos).Length();
					// The strict comparison keeps the earlier axis on ties.
					if (dist < mindist)
					{
						mindist = dist;
						currRotationAxis = i;
					}
				}
			}
		}
	}
}

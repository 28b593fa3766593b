/*
 * Implements eraser edits on strokes, grouping and ungrouping of strokes and sketches, the
 * narrowing of several sketches to shared candidate plane normals, and the screen-to-3D projection
 * these edits rely on. ToneStroke walks the strokes gathered in currEraseStrokes. It trims a
 * stroke whose end lies under the eraser and hands any other stroke to SplitStrokeByEraser, whose
 * surviving pieces are added back to that list and to the parent sketch. A stroke's splitIndex
 * boundaries carry one regression line, vanishing direction and probability per segment, and
 * ToneStroke cuts these lists in step with the points. Deleting strokes or sketches cascades
 * through the shared lists of sketches, contacts, hosting planes, hinges and fixed points. Screen
 * points are turned into 3D by casting a ray through glProjector, which ObtainGLProjector builds
 * from the calibrated camera matrices and which the projection helpers create on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;
using System.Drawing;

namespace EvteTia
{
    public partial  class ImageRecord : IDisposable
    {
        /// <summary>
        /// Cuts out the first run of points within drawingRadius of pos and replaces the stroke
        /// with up to two pieces. start is the first point inside the eraser and end is the first
        /// point after that run that lies outside again. For a 10-point stroke whose points 3 to 5
        /// are inside, start is 3 and end is 6, so the front piece gets points 0..2 and the back
        /// piece gets points 6..9. Contacts that named the original stroke are moved to the nearer
        /// piece, and the original is then erased.
        /// </summary>
        private void SplitStrokeByEraser(MeshStroke stroke, Vector2d pos)
        {
            double pickRadius = this.drawingRadius;
            int start = -1;
            int end = -1;

            int count = stroke.strokePoints.Count;
            for (int start_idx = 0; start_idx < count; start_idx++)
            {
                StrokePoint sp = stroke.strokePoints[start_idx];
                // Only the first contiguous run counts: the loop breaks at the first outside point
                // after a run has begun, so later runs stay inside the pieces.
                if ((pos - sp.pos2).Length() < pickRadius)
                {
                    if (start == -1)
                    {
                        start = start_idx;
                    }
                }
                else
                {
                    if (start != -1)
                    {
                        end = start_idx;
                        break;
                    }
                }
            }
            // Nothing changes when no point is inside the eraser, or when the run reaches the last
            // point, because end is then never set.
            if (start == -1 || end == -1) return;

            // The front piece stops before start and the back piece begins at end, so every point
            // of the run is dropped; when start is 0 the front piece is empty.
            List<StrokePoint> strokePoints1 = stroke.strokePoints.GetRange(0, start);
            List<StrokePoint> strokePoints2 = stroke.strokePoints.GetRange(end, count - end);

            MeshStroke stroke1 = new MeshStroke(strokePoints1);
            MeshStroke stroke2 = new MeshStroke(strokePoints2);

            MeshSketchObject parent = stroke.hostSketchObject;
            // A piece shorter than min_stroke_length is set to null, which keeps it out of the
            // plane projection and the contact reassignment below. Kept pieces get vanishing info
            // and splitting, then inherit size, color and style from the original.
            if (stroke1.Get2DLength() >= min_stroke_length)
            {
                AssociateStrokeVanishingInfo(stroke1);
                TrySplitStroke(stroke1);
                stroke1.size2 = stroke.size2;
                stroke1.size3 = stroke.size3;
                stroke1.color = stroke.color;
                stroke1.strokeStyle = stroke.strokeStyle;
                stroke1.ChangeStrokeStyle();

                // Adding the piece to currEraseStrokes makes ToneStroke treat it like any other
                // erase stroke, including later in the same ToneStroke pass that called this
                // method.
                currEraseStrokes.Add(stroke1);
                parent.AddStroke(stroke1);
            }
            else stroke1 = null;

            if (stroke2.Get2DLength() >= min_stroke_length)
            {
                AssociateStrokeVanishingInfo(stroke2);
                TrySplitStroke(stroke2);

                stroke2.size2 = stroke.size2;
                stroke2.size3 = stroke.size3;
                stroke2.color = stroke.color;
                stroke2.strokeStyle = stroke.strokeStyle;
                stroke2.ChangeStrokeStyle();

                currEraseStrokes.Add(stroke2);
                parent.AddStroke(stroke2);
            }
            else stroke2 = null;
            // The pieces of a stroke on a plane are put on it, as ToneStroke does a trimmed one.
            foreach (MeshStroke piece in new[] { stroke1, stroke2 })
            {
                if (piece != null && parent.hostPlane != null)
                {
                    this.ProjectMeshStroke2Plane(piece, parent.hostPlane.center, parent.hostPlane.normal);
                    piece.Transform_to_origin(invViewMatrix);
                }
            }
            // Each contact that refers to the original stroke is handed to one piece. If one piece
            // is missing, the other takes the contact; if both are missing, the contact's stroke
            // slot becomes null, which DeleteSketchContact tolerates. Otherwise the contact goes
            // to the front piece when its screen position is closer to the first point or to the
            // start of the cut than to the end of the cut or to the last point.
            foreach (SketchContact sc in parent.contacts)
            {
                if (sc.stroke1 != stroke && sc.stroke2 != stroke) continue;
                MeshStroke associatedStroke = null;
                if (stroke1 == null) associatedStroke = stroke2;
                else if (stroke2 == null) associatedStroke = stroke1;
                else
                {
                    double dist1 = (sc.pos2 - stroke.strokePoints[0].pos2).Length();
                    double dist2 = (sc.pos2 - stroke.strokePoints[start].pos2).Length();
                    double dist3 = (sc.pos2 - stroke.strokePoints[end].pos2).Length();
                    double dist4 = (sc.pos2 - stroke.strokePoints[count - 1].pos2).Length();
                    if (Math.Min(dist1, dist2) < Math.Min(dist3, dist4))
                        associatedStroke = stroke1;
                    else associatedStroke = stroke2;
                }
                // The slot that held the original is overwritten, and the chosen piece records the
                // contact, so both sides refer to each other.
                if (sc.stroke1 == stroke) sc.stroke1 = associatedStroke;
                else sc.stroke2 = associatedStroke;
                if (associatedStroke != null)
                    associatedStroke.AddContacts(sc);
            }
            // The original is erased last, after the loop above has read its points at start and
            // end and moved its contacts to the pieces.
            EraseStroke(stroke);
        }

        /// <summary>
        /// Applies the eraser at pos to each stroke in currEraseStrokes. A stroke whose first or
        /// last point lies within drawingRadius is trimmed at that end. Its points inside the
        /// eraser are dropped, a new end point is placed where the stroke crosses the eraser
        /// circle, and the splitIndex segments with their regression lines are cut back to match.
        /// Other strokes go to SplitStrokeByEraser. A stroke left shorter than min_stroke_length is
        /// erased and removed from the list.
        /// </summary>
        private void ToneStroke(Vector2d pos)
        {
            if (currEraseStrokes.Count == 0) return;

            double radius = this.drawingRadius;
            // The bound is re-read on every pass, so pieces that SplitStrokeByEraser appends are
            // visited in this same call. Each removal is followed by i-- so the stroke that shifts
            // into slot i is not skipped.
            for (int i = 0; i < currEraseStrokes.Count; i++)
            {
                MeshStroke stroke = currEraseStrokes[i];
                List<int> indices = new List<int>();
                double dist1 = (pos - stroke.strokePoints[0].pos2).Length();
                double dist2 = (pos - stroke.strokePoints[stroke.strokePoints.Count - 1].pos2).Length();
                bool fromStart = dist1 < radius;
                bool fromEnd = dist2 < radius;
                // With both ends outside the eraser, the stroke leaves currEraseStrokes either
                // way. SplitStrokeByEraser cuts it when the eraser covers an interior run and
                // changes nothing when the eraser covers no point.
                if (!fromStart && !fromEnd)
                {
                    SplitStrokeByEraser(stroke, pos);
                    currEraseStrokes.RemoveAt(i);
                    i--;
                    continue;
                }
                // indices collects every point inside the eraser in increasing order, including
                // points away from the ends, and every index in it is removed below.
                for (int j = 0; j < stroke.strokePoints.Count; j++)
                {
                    double dist = (pos - stroke.strokePoints[j].pos2).Length();
                    if (dist < radius)
                        indices.Add(j);
                }

                // Both ends inside the eraser means the stroke comes back into it. If indices has
                // no gap, it runs from 0 to the last point, which is every point, and the clearing
                // branch below handles that.
                if (fromStart && fromEnd)
                {
                    int lastBeforeGap = -1;
                    for (int j = 0; j < indices.Count - 1; j++)
                    {
                        // lastBeforeGap is the last position before a gap in indices. For example,
                        // for indices {0,1,2,9,10} lastBeforeGap is 2, leaving 3 at the front and 2
                        // at the back, so the back cluster is dropped and fromEnd cleared.
                        if (indices[j + 1] - indices[j] > 1) lastBeforeGap = j;
                    }
                    if (lastBeforeGap >= 0)
                    {
                        // The back cluster has indices.Count-lastBeforeGap-1 entries and is
                        // dropped only when lastBeforeGap exceeds that count; otherwise entries
                        // 0..lastBeforeGap are dropped. For {0,1,2,9,10}, lastBeforeGap is 2 and
                        // the back count is 2, so 2 > 2 fails, 0, 1 and 2 are removed and
                        // fromStart is cleared. Either way exactly one flag stays set, so the code
                        // below trims a single end.
                        if (lastBeforeGap > indices.Count - lastBeforeGap - 1)
                        {
                            int count = indices.Count - lastBeforeGap - 1;
                            for (int j = 0; j < count; j++)
                                indices.RemoveAt(indices.Count - 1);
                            fromEnd = false;
                        }
                        else
                        {
                            for (int j = 0; j <= lastBeforeGap; j++)
                                indices.RemoveAt(0);
                            fromStart = false;
                        }
                    }
                }
                // indices holds point 0 or the last point whenever an end is inside the eraser, so
                // this check only guards the reads of its first and last entries.
                if (indices.Count == 0) continue;
                // start and end are the lowest and highest erased indices. For a front trim, end
                // closes the front run; for a back trim, start opens the back run, and the
                // splitIndex fix-ups read them that way.
                int start = indices[0];
                int end = indices[indices.Count - 1];
                // With every point inside the eraser, the stroke is emptied here and left to the
                // length check at the bottom.
                if (indices.Count == stroke.strokePoints.Count)
                {
                    stroke.strokePoints.Clear();
                }
                else
                {
                    // frontKepnotBeErased ends up as the last erased point of the front run, the
                    // point just before the first kept index; for a run 0..4 it is point 4.
                    // Together with the first kept point it spans the segment that crosses the
                    // eraser circle. lastKepnotBeErased mirrors this as the first erased point of
                    // the back run.
                    StrokePoint frontKepnotBeErased = stroke.strokePoints[0];
                    if (fromStart)
                    {
                        for (int j = 0; j < stroke.strokePoints.Count; j++)
                            if (!indices.Contains(j))
                            {
                                frontKepnotBeErased = stroke.strokePoints[j - 1];
                                break;
                            }
                    }
                    StrokePoint lastKepnotBeErased = stroke.strokePoints[stroke.strokePoints.Count - 1];
                    if (fromEnd)
                    {
                        for (int j = stroke.strokePoints.Count - 1; j >= 0; j--)
                            if (!indices.Contains(j))
                            {
                                lastKepnotBeErased = stroke.strokePoints[j + 1];
                                break;
                            }
                    }
                    // The kept points keep their order, and every index in indices is left out,
                    // whether it lies at an end or in between.
                    List<StrokePoint> newStrokePoints = new List<StrokePoint>();
                    for (int j = 0; j < stroke.strokePoints.Count; j++)
                        if (!indices.Contains(j))
                            newStrokePoints.Add(stroke.strokePoints[j]);

                    // A front trim replaces the run 0..end with one point where the segment from
                    // the last erased point to the first kept point meets the eraser circle, so
                    // old index k > end becomes k - end. For a run 0..5 with splitIndex
                    // {0,10,20,30}, the loop below removes nothing and boundary stays 1. Segment 0
                    // is refit on points 6..10, and the shift gives {0,5,15,25}.
                    if (fromStart)
                    {
                        StrokePoint p1 = frontKepnotBeErased;
                        StrokePoint p2 = newStrokePoints[0];
                        Vector2d pitr = Utils.FindLinesegmentCircleIntersection(p1.pos2, p2.pos2, pos, this.drawingRadius);
                        newStrokePoints.Insert(0, new StrokePoint(pitr));
                        int boundary = 1;
                        // Segment k lies between splitIndex[k] and splitIndex[k+1] and owns entry
                        // k of the regression-line, vanishing-probability and vanishing-direction
                        // lists, so all four are cut together. While end reaches splitIndex[j+1],
                        // interior boundary j goes together with segment j-1's data, and j--
                        // rechecks the same slot against the boundary that moved into it.
                        for (int j = 1; j < stroke.splitIndex.Count - 1; j++)
                            if (end >= stroke.splitIndex[j + 1])
                            {
                                stroke.splitIndex.RemoveAt(j);
                                stroke.splitStrokeRegressionLines.RemoveAt(j-1);
                                stroke.splitStrokeVanishingDirProb.RemoveAt(j-1);
                                stroke.splitStrokeVanishingDirs.RemoveAt(j-1);
                                boundary = j;
                                j--;
                            }
                        // When the straight distance from the last erased point to
                        // splitIndex[boundary] exceeds min_stroke_length, or that boundary is the
                        // last one, the segment is refit on old points end+1..splitIndex[boundary]
                        // and colored by its vanishing direction. Otherwise that boundary is
                        // merged away and the first boundary set to end. For {0,10,20,30} with end
                        // 8 on the short path, this gives {0,20,30}, then {8,20,30}, and after the
                        // shift {0,12,22}.
                        double dist = (stroke.strokePoints[end].pos2 - stroke.strokePoints[stroke.splitIndex[boundary]].pos2).Length();
                        if (dist > this.min_stroke_length || boundary == stroke.splitIndex.Count - 1)
                        {   
                            int sz = stroke.splitIndex[boundary] - end;
                            List<StrokePoint> newList = stroke.strokePoints.GetRange(end + 1, sz);
                            MeshStroke newStroke = new MeshStroke(newList);
                            newStroke.RectLineRegression();
                            stroke.splitStrokeRegressionLines[boundary - 1] = newStroke.regressLine;
                            stroke.splitStrokeRegressionLines[boundary - 1].color = Utils.ColorMall[stroke.splitStrokeVanishingDirs[boundary - 1]];
                        }
                        else
                        {
                            stroke.splitIndex.RemoveAt(boundary);
                            stroke.splitStrokeRegressionLines.RemoveAt(boundary-1);
                            stroke.splitStrokeVanishingDirProb.RemoveAt(boundary-1);
                            stroke.splitStrokeVanishingDirs.RemoveAt(boundary-1);
                            stroke.splitIndex[boundary-1] = end;
                            boundary--;
                        }
                        // Subtracting end realigns the boundaries with newStrokePoints: for a
                        // contiguous front run, end+1 points were removed and one intersection
                        // point was inserted at the front.
                        for (int j = boundary; j < stroke.splitIndex.Count; j++)
                            stroke.splitIndex[j] -= end;
                    }
                    // A back trim mirrors this. The run start..last is replaced by one point
                    // appended where the segment from the first erased point to the last kept
                    // point meets the circle, so kept indices stay the same and the new point
                    // lands at index start. For splitIndex {0,10,20,30} and a run 25..30, no
                    // boundary is removed and boundary stays 3. Segment 2 is refit on points
                    // 20..24, and the last boundary becomes 25.
                    if (fromEnd)
                    {
                        StrokePoint p1 = lastKepnotBeErased;
                        StrokePoint p2 = newStrokePoints[newStrokePoints.Count - 1];
                        Vector2d pitr = Utils.FindLinesegmentCircleIntersection(p1.pos2, p2.pos2, pos, this.drawingRadius);
                        newStrokePoints.Add(new StrokePoint(pitr));
                        int boundary = stroke.splitIndex.Count - 1;
                        // Walking down from the end, each segment whose start boundary
                        // splitIndex[j-1] is at or after start lies inside the erased run. Its end
                        // boundary and data are removed, and boundary ends on the last boundary
                        // that is kept.
                        for (int j = stroke.splitIndex.Count - 1; j > 0; j--)
                            if (start <= stroke.splitIndex[j - 1])
                            {
                                stroke.splitIndex.RemoveAt(j);
                                stroke.splitStrokeRegressionLines.RemoveAt(j-1);
                                stroke.splitStrokeVanishingDirProb.RemoveAt(j-1);
                                stroke.splitStrokeVanishingDirs.RemoveAt(j-1);
                                boundary = j - 1;
                            }
                        // The segment ending at boundary is refit on old points
                        // splitIndex[boundary-1]..start-1 when that stretch spans more than
                        // min_stroke_length in straight distance, or when it is the only segment.
                        // Otherwise it is removed, and the previous boundary becomes the last one.
                        double dist = (stroke.strokePoints[start].pos2 - stroke.strokePoints[stroke.splitIndex[boundary - 1]].pos2).Length();
                        if (dist > this.min_stroke_length || (stroke.splitIndex.Count == 2 && boundary == stroke.splitIndex.Count - 1))
                        {
                            int sz = start - stroke.splitIndex[boundary - 1];
                            List<StrokePoint> newList = stroke.strokePoints.GetRange(stroke.splitIndex[boundary - 1], sz);
                            MeshStroke newStroke = new MeshStroke(newList);
                            newStroke.RectLineRegression();
                            stroke.splitStrokeRegressionLines[boundary - 1] = newStroke.regressLine;
                            stroke.splitStrokeRegressionLines[boundary - 1].color = Utils.ColorMall[stroke.splitStrokeVanishingDirs[boundary - 1]];
                        }
                        else
                        {
                            stroke.splitIndex.RemoveAt(boundary);
                            stroke.splitStrokeRegressionLines.RemoveAt(boundary-1);
                            stroke.splitStrokeVanishingDirProb.RemoveAt(boundary-1);
                            stroke.splitStrokeVanishingDirs.RemoveAt(boundary-1);
                            boundary--;
                        }
                        // The last boundary moves to start, which is the index of the appended
                        // intersection point.
                        stroke.splitIndex[boundary] = start;
                    }

                    // The new list replaces the old one only after both fix-ups, because they read
                    // old indices of strokePoints. A stroke on a host plane is projected onto that
                    // plane again, as SplitStrokeByEraser does for its pieces.
                    stroke.strokePoints = newStrokePoints;
                    if (stroke.hostSketchObject.hostPlane != null)
                    {
                        this.ProjectMeshStroke2Plane(stroke, stroke.hostSketchObject.hostPlane.center,
                            stroke.hostSketchObject.hostPlane.normal);
                        stroke.Transform_to_origin(invViewMatrix);
                    }
                }
                // Length is measured after trimming. A stroke below min_stroke_length is erased
                // and leaves currEraseStrokes, and i-- keeps the loop on the next stroke.
                if (stroke.Get2DLength() < this.min_stroke_length)
                {
                    this.EraseStroke(stroke);
                    currEraseStrokes.RemoveAt(i);
                    i--;
                    continue;
                }
                stroke.ChangeStrokeStyle();
                stroke.Transform_to_origin(invViewMatrix);
            }
        }

        /// <summary>
        /// Groups the current selection. Selected sketches are merged into one new black sketch
        /// that replaces them. Selected strokes become one new sketch. Host sketches that are fully
        /// selected are deleted first. Strokes that share a host and whose segments point to more
        /// than one vanishing direction are removed from that host. The new sketch is then built
        /// from all selected strokes, given candidate planes and checked for contacts.
        /// </summary>
        public void GroupStrokes()
        {
            //group selected sketch objects
            if (selectedSketchObjects.Count > 0)
            {
                MeshSketchObject group = new MeshSketchObject(selectedSketchObjects);
                group.SetColor(System.Drawing.Color.Black);
                meshSketchObjects.Add(group);
                // DeleteSketchObject removes the sketch from selectedSketchObjects, so index 0
                // holds the next one; count-- undoes the increment, and the loop ends only once
                // that list is empty.
                for (int count = 0; count < selectedSketchObjects.Count; count++)
                {
                    DeleteSketchObject(selectedSketchObjects[count]);
                    count--;
                }
                // Contacts are analysed after the old sketches are gone, by which point their
                // contacts have been removed through DeleteSketchContact.
                AnalyzeMultipleSketchContacts(group);
                activeSketchedObjects.Add(group);
            }

            if (selectedStrokes.Count > 0)
            {
                List<MeshSketchObject> curSkts = new List<MeshSketchObject>();
                foreach (MeshStroke mstroke in selectedStrokes)
                {
                    if (!curSkts.Contains(mstroke.hostSketchObject))
                        curSkts.Add(mstroke.hostSketchObject);
                }
                // A host whose every stroke is selected is deleted as a sketch object. Its strokes
                // stay in selectedStrokes and go into the new group.
                foreach (MeshSketchObject skt in curSkts)
                {
                    bool contains = true;
                    foreach (MeshStroke ms in skt.strokes)
                    {
                        if (!selectedStrokes.Contains(ms))
                        {
                            contains = false;
                            break;
                        }
                    }
                    if (contains)
                        DeleteSketchObject(skt);
                }
                // Selected strokes are partitioned by host sketch. The outer loop stops at
                // count-2, so a last stroke that shares a host with no earlier stroke forms no
                // partition here.
                int count = selectedStrokes.Count;
                bool[] visited = new bool[count];
                for (int i = 0; i < count - 1; i++)
                {
                    if (!visited[i])
                    {
                        List<MeshStroke> sketchStrokes = new List<MeshStroke>();
                        visited[i] = true;
                        MeshStroke s1 = selectedStrokes[i];
                        sketchStrokes.Add(s1);
                        for (int j = i + 1; j < count; j++)
                        {
                            if (!visited[j])
                            {
                                MeshStroke s2 = selectedStrokes[j];
                                if (s1.hostSketchObject == s2.hostSketchObject)
                                {
                                    sketchStrokes.Add(s2);
                                    visited[j] = true;
                                }
                            }
                        }
                        // The vanishing directions of all segments in a partition are collected
                        // without duplicates. With two or more distinct directions, for example 0
                        // and 2, each stroke of the partition goes through RemoveStrokeFromSketch,
                        // which deletes the host once it is empty.
                        List<int> vanishingDirs = new List<int>();
                        foreach (MeshStroke ms in sketchStrokes)
                        {
                            foreach (int dir in ms.splitStrokeVanishingDirs)
                                if (!vanishingDirs.Contains(dir)) vanishingDirs.Add(dir);
                        }
                        if (vanishingDirs.Count > 1)
                        {
                            foreach (MeshStroke ms in sketchStrokes)
                            {
                                RemoveStrokeFromSketch(ms);
                            }
                        }
                    }
                }

                {
                    // The new sketch takes every selected stroke, including the strokes removed
                    // from their hosts above.
                    MeshSketchObject group = new MeshSketchObject(selectedStrokes);
                    SampleSketchCandidatePlanes(group);
                    meshSketchObjects.Add(group);
                    //cross validation
                    AnalyzeMultipleSketchContacts(group);
                    selectedStrokes.Clear();
                }
            }
        }

        /// <summary>
        /// Splits each selected sketch into single-stroke sketches and releases selected strokes
        /// from the sketches that hold them. A selected group with one stroke is left as it is.
        /// </summary>
        public void UnGroup()
        {
            if (selectedSketchObjects.Count > 0)
            {
                for (int i = 0; i < selectedSketchObjects.Count; i++)
                {
                    MeshSketchObject group = selectedSketchObjects[i];
        
                     // The strokes are copied because releasing them removes them from
                     // group.strokes. When the group is deleted, it also leaves
                     // selectedSketchObjects, so i-- revisits the slot the next group moved into.
                     List<MeshStroke> strokes = new List<MeshStroke>(group.strokes);
                     bool deleted = ReleaseStrokesFromSketch(strokes, group);
                     if (deleted) i--;
                }
                selectedSketchObjects.Clear();
            }
            if (selectedStrokes.Count > 0)
            {
                UpGroupStrokes(selectedStrokes);
                selectedStrokes.Clear();
            }
        }

        /// <summary>
        /// Runs the narrowing on the selected sketches; with at least two selected, the selection
        /// list is emptied.
        /// </summary>
        public void AssignParallel()
        { 
            AssignParallel(selectedSketchObjects);
        }

        /// <summary>
        /// Restricts each sketch's candidate planes and candidatePlaneNormals to the normals that
        /// every sketch shares, then records a parallel relation. For plane normals {x,y,z} and
        /// {y,z,w}, the shared set is {y,z}: the first sketch loses its x plane, the second its w
        /// plane, and two are counted. Fewer than two sketches leave everything unchanged. Normals
        /// match through Utils.IsVectorCoincident, not exact equality.
        /// </summary>
        private void AssignParallel(List<MeshSketchObject> sketches)
        { 
            if(sketches.Count<2) return;
            // First pass builds the union of all candidate normals, keeping each direction once.
            List<Vector3d> commonNormals = new List<Vector3d>();
            foreach (MeshSketchObject sketch in sketches)
            {
                foreach (Plane p in sketch.candidatePlanes)
                {
                    bool exist = false;
                    foreach (Vector3d v in commonNormals)
                    {
                        if (Utils.IsVectorCoincident(p.normal, v))
                        {
                            exist = true; break;
                        }
                    }
                    if (!exist)
                        commonNormals.Add(p.normal);
                }
            }
            // A union normal is marked notCommon as soon as one sketch has no candidate plane
            // coincident with it.
            bool[] notCommon = new bool[commonNormals.Count];
            for (int i = 0; i < commonNormals.Count; i++)
            {
                bool exist = true;
                Vector3d normal = commonNormals[i];
                foreach (MeshSketchObject sketch in sketches)
                {
                    exist = false;
                    foreach (Plane p in sketch.candidatePlanes)
                    {
                        if (Utils.IsVectorCoincident(p.normal, normal))
                        {
                            exist = true; break;
                        }
                    }
                    if (!exist)
                    {
                        notCommon[i] = true;
                        break;
                    }
                }
            }
            List<Vector3d> shrinkedCommonNormals = new List<Vector3d>();
            for (int i = 0; i < commonNormals.Count; i++)
            {
                if (!notCommon[i])
                    shrinkedCommonNormals.Add(commonNormals[i]);
            }
            commonNormals = shrinkedCommonNormals;
            // With no shared normal, every sketch except the last gets a copy of the last sketch's
            // normal array and its candidate planes, each plane copy reassigned to its new host,
            // so all sketches end with the same candidates.
            if (commonNormals.Count == 0)
            {
                System.Console.WriteLine("the strokes do not have common normals, will using the first one's normals @AssignParallel");
                int last = sketches.Count - 1;
                for (int i = 0; i < last; i++)
                {
                    MeshSketchObject sketch = sketches[i];
                    int index = meshSketchObjects.IndexOf(sketch);
                    int src = meshSketchObjects.IndexOf(sketches[last]);
                    sketch.candidatePlaneNormals = (sketches[last].candidatePlaneNormals.Clone() as Vector3d[]);
                    
                    System.Console.WriteLine("removed " + sketch.candidatePlanes.Count + " from " + index);
                    sketch.candidatePlanes.Clear();
                    foreach (Plane p in sketches[last].candidatePlanes)
                    {
                        Plane q = p.Copy();
                        q.hostSketch = sketch;
                        sketch.candidatePlanes.Add(q);
                    }
                    System.Console.WriteLine("cloned " + sketch.candidatePlanes.Count + " from " + src);
                }
                // On both paths the relation is recorded and the passed list is cleared; for the
                // public overload that list is selectedSketchObjects.
                parallelRelations.Add(new SketchParallelRelation(sketches));
                sketches.Clear();
                return;
            }
            int count = 0;
            foreach (MeshSketchObject sketch in sketches)
            {
                // Planes are collected first and removed after the scan, because removing from
                // candidatePlanes inside the foreach would invalidate its enumerator.
                List<Plane> toBeRemoved = new List<Plane>();
                foreach (Plane p in sketch.candidatePlanes)
                {
                    bool exist = false;
                    foreach (Vector3d v in commonNormals)
                    {
                        if (Utils.IsVectorCoincident(p.normal, v))
                        {
                            exist = true; break;
                        }
                    }
                    if (!exist)
                    {
                        toBeRemoved.Add(p);
                    }
                }
                foreach (Plane p in toBeRemoved)
                {
                    sketch.candidatePlanes.Remove(p);
                }
                count += toBeRemoved.Count;
                // candidatePlaneNormals is filtered against the same shared set, keeping the
                // array's order.
                if(shrinkedCommonNormals.Count>0)
                {
                    int length = sketch.candidatePlaneNormals.Length;
                    List<Vector3d> newCandidatePlaneNormals = new List<Vector3d>();
                    for (int i = 0; i < length; i++)
                    {
                        foreach (Vector3d v in commonNormals)
                        {
                            if (Utils.IsVectorCoincident(sketch.candidatePlaneNormals[i], v)) {
                                newCandidatePlaneNormals.Add(sketch.candidatePlaneNormals[i]);
                                break;
                            }
                        }
                    }
                    sketch.candidatePlaneNormals = newCandidatePlaneNormals.ToArray();
                }
            }
            parallelRelations.Add(new SketchParallelRelation(sketches));
            sketches.Clear();
            System.Console.WriteLine("success @AssignParallel, " + count + " candidate planes removed...");
        }

        /// <summary>
        /// Releases each given stroke from every sketch in meshSketchObjects that holds it. When a
        /// release deletes the sketch, i-- and break restart the stroke scan at the same index,
        /// which now holds the next sketch. count is read once, so the loop covers only the
        /// positions that existed at the start.
        /// </summary>
        private void UpGroupStrokes(List<MeshStroke> strokes, MeshSketchObject sketch_to_exclude = null)
        {
            int count = meshSketchObjects.Count;
            for (int i = 0; i < count; i++)
            {
                MeshSketchObject sketch = meshSketchObjects[i];
                foreach (MeshStroke stroke in strokes)
                {
                    if (IsStrokeContainedInSketch(stroke, sketch))
                    {
                       bool deleted = ReleaseStrokeFromSketch(stroke, sketch);
                       if (deleted)
                       {
                           i--;
                           break;
                       }
                    }
                }
            }
        }

        /// <summary>
        /// Takes one stroke out of a sketch and returns true when that empties the sketch and it is
        /// deleted. A sketch with a single stroke is only marked ungrouped. A sketch that keeps
        /// strokes gets fresh candidate planes and contacts. If no sketch holds the released stroke
        /// any more, it becomes a sketch of its own with sampled planes and contacts, added to
        /// meshSketchObjects and activeSketchedObjects.
        /// </summary>
        private bool ReleaseStrokeFromSketch(MeshStroke stroke, MeshSketchObject sketch)
        {
            if (sketch.strokes.Count == 1)
            {
                sketch.grouped = false;
                return false;
            }
            bool contained = IsStrokeContainedInSketch(stroke, sketch);
            if (!contained) return false;
            

            // DeleteMeshStroke works on stroke.hostSketchObject and removes the stroke from
            // meshStrokes as well.
            DeleteMeshStroke(stroke);
            bool deleted = false;
            if (sketch.strokes.Count > 0)
            {
                               
                SampleSketchCandidatePlanes(sketch);
                AnalyzeSketchContacts(sketch);
            }
            else
            {
                DeleteSketchObject(sketch);
                deleted = true;
            }
            // The isolation check runs after the removal, so a stroke that still belongs to
            // another sketch is not wrapped again.
            if (IsStrokeIsolated(stroke))
            {
                MeshSketchObject skt = new MeshSketchObject(stroke);
                SampleSketchCandidatePlanes(skt);
                //cross validation
                AnalyzeSketchContacts(skt);
                meshSketchObjects.Add(skt);
                activeSketchedObjects.Add(skt);
            }
            return deleted;
        }

        //no cross validation...
        private bool ReleaseStrokesFromSketch(List<MeshStroke> strokes, MeshSketchObject sketch)
        {
            if (sketch.strokes.Count == 1) return false;
            bool contained = false;
            foreach (MeshStroke stroke in strokes)
            {
                if (IsStrokeContainedInSketch(stroke, sketch))
                {
                    contained = true;break;
                }
            }
            if (!contained) return false;

            foreach (MeshStroke stroke in strokes)
            {
                DeleteMeshStroke(stroke);
            }
            bool deleted = false;
            if (sketch.strokes.Count > 0)
            {
                AnalyzeSketchContacts(sketch);
            }
            else
            {
                DeleteSketchObject(sketch);
                deleted = true;
            }

            foreach (MeshStroke stroke in strokes)
            {
                if (IsStrokeIsolated(stroke))
                {
                    MeshSketchObject skt = new MeshSketchObject(stroke);
                    AnalyzeSketchContacts(skt);
                    meshSketchObjects.Add(skt);
                    activeSketchedObjects.Add(skt);
                }
            }
            return deleted;
        }

        /// <summary>
        /// True when no sketch in meshSketchObjects lists the stroke.
        /// </summary>
        private bool IsStrokeIsolated(MeshStroke stroke)
        {
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                if (sketch.strokes.Contains(stroke)) return false;
            }
            return true;
        }

        /// <summary>
        /// True when every stroke is in sketch; an empty list gives true.
        /// </summary>
        private bool AreStrokesContainedInSketch(List<MeshStroke> strokes, MeshSketchObject sketch)
        {
            foreach (MeshStroke stroke in strokes)
            { 
                if(!sketch.strokes.Contains(stroke))
                    return false;
            }
            return true;
        }

        private bool IsStrokeContainedInSketch(MeshStroke stroke, MeshSketchObject sketch)
        {
            return sketch.strokes.Contains(stroke);
        }
        #region operations on sketch

        /// <summary>
        /// Merges the selected sketches into one new black sketch, added to meshSketchObjects and
        /// activeSketchedObjects, without the contact analysis that GroupStrokes runs. The loop
        /// walks a copy because DeleteSketchObject removes each sketch from selectedSketchObjects.
        /// </summary>
        public void GroupSketchObject()
        {
            if (selectedSketchObjects.Count > 0)
            {
                MeshSketchObject group = new MeshSketchObject(selectedSketchObjects);
                group.SetColor(System.Drawing.Color.Black);
                meshSketchObjects.Add(group);
                activeSketchedObjects.Add(group);
                foreach (MeshSketchObject obj in new List<MeshSketchObject>(selectedSketchObjects))
                {
                    DeleteSketchObject(obj);
                }
                selectedSketchObjects.Clear();
            }
        }

        
        /// <summary>
        /// Detaches a sketch from the shared lists, its contacts, its host plane, hinge relations
        /// and fixed point. Its strokes are left in sketch.strokes and meshStrokes.
        /// </summary>
        private void DeleteSketchObject(MeshSketchObject sketch)
        {
            if (activeSketchedObjects.Contains(sketch))
            {
                activeSketchedObjects.Remove(sketch);
            }
            if (meshSketchObjects.Contains(sketch))
            {
                meshSketchObjects.Remove(sketch);
            }
            if (selectedSketchObjects.Contains(sketch))
            {
                selectedSketchObjects.Remove(sketch);
            }
            // DeleteSketchContact removes the contact from the contacts of both its sketches. When
            // this sketch is one of them, taking the last entry each time shrinks the list until
            // it is empty.
            while (sketch.contacts.Count > 0)
            {
                this.DeleteSketchContact(sketch.contacts[sketch.contacts.Count - 1]);
            }
            if (sketch.hostPlane != null)
            {
                allHostingPlanes.Remove(sketch.hostPlane);
                sketch.hostPlane = null;
            }
            // i-- after RemoveAt keeps the hinge that shifts into slot i from being skipped.
            for (int i = 0; i < sketchHingleRelations.Count; i++)
            {
                SketchHinge hinge = sketchHingleRelations[i];
                if (hinge.sketch1 == sketch || hinge.sketch2 == sketch)
                {
                    sketchHingleRelations.RemoveAt(i);
                    i--;
                }
            }
            if (sketch.fixedPoint != null)
            {
                allFixedPoint.Remove(sketch.fixedPoint);
            }
        }

        /// <summary>
        /// Removes a stroke from its host sketch and from meshStrokes, and deletes the sketch once
        /// it is empty; a stroke with no host is left alone. The pass over candidateGroups drops
        /// every empty group, whichever strokes it held, and i-- makes sure neighbouring empty
        /// groups are all removed.
        /// </summary>
        public void DeleteMeshStroke(MeshStroke stroke)
        {
            MeshSketchObject sketch = stroke.hostSketchObject;
            if (sketch == null) return;
            sketch.strokes.Remove(stroke);
            meshStrokes.Remove(stroke);
            for (int i = 0; i < candidateGroups.Count; i++)
            {
                List<List<int>> candidateGroup = candidateGroups[i];
                if (candidateGroup.Count == 0)
                {
                    candidateGroups.RemoveAt(i);
                    i--;
                }
            }
            if (sketch.strokes.Count == 0)
                DeleteSketchObject(sketch);
            
        }

        /// <summary>
        /// The stroke leaves its parent's list before EraseStroke, and the parent is deleted once
        /// it has no strokes; hostSketchObject must be set.
        /// </summary>
        private void RemoveStrokeFromSketch(MeshStroke stroke)
        {
            MeshSketchObject parent = stroke.hostSketchObject;
            parent.strokes.Remove(stroke);
            EraseStroke(stroke);
            if (parent.strokes.Count == 0)
                DeleteSketchObject(parent);
        }

        /// <summary>
        /// A contact's stroke slots can be null, as SplitStrokeByEraser leaves them when neither
        /// piece survives, so only non-null strokes are touched. Both sketch slots are dereferenced
        /// and must be set.
        /// </summary>
        private void DeleteSketchContact(SketchContact contact)
        {
            if (contact == null)
                return;

            contact.sketch1.contacts.Remove(contact);
            contact.sketch2.contacts.Remove(contact);
            if(contact.stroke1 != null)
                contact.stroke1.contacts.Remove(contact);
            if(contact.stroke2 != null)
                contact.stroke2.contacts.Remove(contact);
            sketchContacts.Remove(contact);
        }

        /// <summary>
        /// Gives a paint point a 3D position on a host plane's drawing canvas, a texture quad, and
        /// a place in that plane's paintStrokePoints.
        /// </summary>
        private void ProjectStrokePointTo3D(StrokePoint point)
        {
            Plane hostPlane = null;
            PlanarShape3 drawingCanvas = null;
            // An explicit selection takes priority over the depth search. Only the first selected
            // sketch is used; before it is lifted it has no plane, and the point stays unattached.
            if (selectedSketchObjects.Count > 0)
            {
                hostPlane = selectedSketchObjects[0].hostPlane;
                drawingCanvas = hostPlane?.drawingCanvas;
            }
            else
            {
                // first find a plane containing the point and has max depth...
                double maxd = double.MinValue;
                // Among canvases whose screen outline contains the point, the one with the largest
                // ray parameter d wins; d is the weight ProjectPointToPlane gives the point
                // unprojected at depth -1. A canvas's 2D outline is computed on first use.
                foreach (MeshSketchObject sket in this.meshSketchObjects)
                {
                    if (sket.hostPlane == null || sket.hostPlane.drawingCanvas == null) continue;
                    Plane hp = sket.hostPlane;
                    PlanarShape3 dc = hp.drawingCanvas;
                    if (dc.points2 == null)
                        Camera.Compute2D(dc);
                    if (Utils.PointInPoly(point.pos2, dc.points2))
                    {
                        Vector3d pplane;
                        double d;
                        ProjectPointToPlane(point.pos2, dc.center, dc.normal, out pplane, out d);
                        if (d > maxd)
                        {
                            maxd = d;
                            hostPlane = hp;
                            drawingCanvas = dc;
                        }
                    }
                }
            }

            // When no canvas is found, including a selected sketch whose plane has no canvas, the
            // point gets no 3D position and joins no plane.
            if (drawingCanvas != null)
            {
                point.pos3 = ProjectPointToPlane(point.pos2, drawingCanvas.center, drawingCanvas.normal);
                point.texQuad = CreateTexQuadForPaintStrokePoint(point.pos3, point.pos2, point.size, hostPlane);
                hostPlane.paintStrokePoints.Add(point);
            }
        }

        /// <summary>
        /// Casts a ray through a screen point and returns where it meets the plane through c with
        /// normal nor. The y flip turns top-down screen rows into the bottom-up rows that OpenGL
        /// window coordinates use, and p1 and p2 are the ray's points at depths -1 and 1. Solving
        /// (t*p1 + (1-t)*p2 - c)·nor = 0 gives t. With p2 = (0,0,0), p1 = (0,0,2), c = (0,0,1) and
        /// nor = (0,0,1), t is 0.5 and the result is (0,0,1). A ray parallel to the plane makes the
        /// denominator 0.
        /// </summary>
        private Vector3d ProjectPointToPlane(Vector2d screenpt, Vector3d c, Vector3d nor)
        {
            
            if (this.glProjector == null)
                this.ObtainGLProjector();
            screenpt.y = parentView.Height - screenpt.y;
            Vector3d p1 = this.glProjector.UnProject(screenpt.x, screenpt.y, -1);
            Vector3d p2 = this.glProjector.UnProject(screenpt.x, screenpt.y, 1);
            Vector3d p3 = c - p2;
            double t = p3.Dot(nor) / (p1 - p2).Dot(nor);
            return t * p1 + (1 - t) * p2;
        }


        /// <summary>
        /// Same ray-plane intersection, but it also returns the ray parameter as r, which
        /// ProjectStrokePointTo3D compares across canvases.
        /// </summary>
        private void ProjectPointToPlane(Vector2d screenpt, Vector3d c, Vector3d nor, out Vector3d v, out double r)
        {
            if (this.glProjector == null)
                this.ObtainGLProjector();
            screenpt.y = parentView.Height - screenpt.y;
            Vector3d p1 = this.glProjector.UnProject(screenpt.x, screenpt.y, -1);
            Vector3d p2 = this.glProjector.UnProject(screenpt.x, screenpt.y, 1);
            r = (c - p2).Dot(nor) / (p1 - p2).Dot(nor);
            v = r * p1 + (1 - r) * p2;
        }

        /// <summary>
        /// Projects each 3D point of the shape to screen space with y flipped to top-down rows and
        /// stores the results in points2. The array is allocated only when missing, so an existing
        /// one is reused.
        /// </summary>
        private void Compute2D(PlanarShape3 shape)
        {
            if (glProjector == null)
                ObtainGLProjector();
            if (shape.points2 == null)
            {
                shape.points2 = new Point2[shape.points.Length];
            }
            int count = 0;
            foreach (Point3 p in shape.points)
            {
                Vector2d tmp = glProjector.Project(p.pos).ToVector2d();
                tmp.y = parentView.Height - tmp.y;
                shape.points2[count++] = new Point2(tmp);
            }
        }

        /// <summary>
        /// Single-point form of the projection above, with the same y flip.
        /// </summary>
        private Vector2d Compute2D(Vector3d point)
        {
            if (glProjector == null) ObtainGLProjector();
            Vector2d ret = glProjector.Project(point).ToVector2d();
            ret.y = this.parentView.Height - ret.y;
            return ret;
        }

        /// <summary>
        /// Builds glProjector from the calibrated camera. With an uncalibrated camera it returns at
        /// once, and glProjector keeps its previous value, which may be null.
        /// </summary>
        public void ObtainGLProjector()
        {
            if (!Camera.calibrated) return;
            int width = Canvas.Width;
            int height = Canvas.Height;
            // The viewport has the canvas size and starts at parentView.Height - height, because
            // OpenGL counts window rows from the bottom.
            Tao.OpenGl.Gl.glViewport(0, parentView.Height - height, width, height);
            Tao.OpenGl.Gl.glPushMatrix();
            Tao.OpenGl.Gl.glMatrixMode(Tao.OpenGl.Gl.GL_PROJECTION);
            Tao.OpenGl.Gl.glLoadIdentity();
            Tao.OpenGl.Gl.glLoadMatrixd(Camera.glprojMatrix);
            Tao.OpenGl.Gl.glMatrixMode(Tao.OpenGl.Gl.GL_MODELVIEW);
            Tao.OpenGl.Gl.glLoadIdentity();
            Tao.OpenGl.Gl.glLoadMatrixd(Camera.glmodelViewMatrix);

            Matrix4d modelTransformation = this.modelTransformation;
            // The model transformation is applied about currTransCenter: translate the center to
            // the origin, transform, then translate back.
            modelTransformation = MyGeometry.Matrix4d.TranslationMatrix(currTransCenter) * modelTransformation * MyGeometry.Matrix4d.TranslationMatrix(new Vector3d() - currTransCenter);
            Tao.OpenGl.Gl.glPushMatrix();
            // The matrix is transposed before it is passed as 16 values, the column-major order
            // glMultMatrixd reads. The projector is created while that product is current, and the
            // inner pop then removes it.
            Tao.OpenGl.Gl.glMultMatrixd(modelTransformation.Transpose().ToArray());
            glProjector = new OpenGLProjector();
            Tao.OpenGl.Gl.glPopMatrix();
            // This pop matches the push at the start, so the matrix stack does not grow.
            Tao.OpenGl.Gl.glPopMatrix();
        }

        /// <summary>
        /// Same as ObtainGLProjector, but with the identity in place of the model transformation,
        /// so projections use only the camera matrices.
        /// </summary>
        public void ObtainGLProjector_Identity()
        {
            if (!Camera.calibrated) return;
            int width = Canvas.Width;
            int height = Canvas.Height;
            Tao.OpenGl.Gl.glViewport(0, parentView.Height - height, width, height);
            Tao.OpenGl.Gl.glPushMatrix();
            Tao.OpenGl.Gl.glMatrixMode(Tao.OpenGl.Gl.GL_PROJECTION);
            Tao.OpenGl.Gl.glLoadIdentity();
            Tao.OpenGl.Gl.glLoadMatrixd(Camera.glprojMatrix);
            Tao.OpenGl.Gl.glMatrixMode(Tao.OpenGl.Gl.GL_MODELVIEW);
            Tao.OpenGl.Gl.glLoadIdentity();
            Tao.OpenGl.Gl.glLoadMatrixd(Camera.glmodelViewMatrix);

            Matrix4d modelTransformation = MyGeometry.Matrix4d.IdentityMatrix();
            Tao.OpenGl.Gl.glPushMatrix();
            Tao.OpenGl.Gl.glMultMatrixd(modelTransformation.Transpose().ToArray());
            glProjector = new OpenGLProjector();
            Tao.OpenGl.Gl.glPopMatrix();
            // This pop matches the push at the start, so the matrix stack does not grow.
            Tao.OpenGl.Gl.glPopMatrix();
        }
        #endregion
    }
}

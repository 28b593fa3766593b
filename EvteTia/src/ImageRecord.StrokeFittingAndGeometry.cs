/*
 * Turns raw 2D sketch input into fitted strokes, and moves sketch data between the screen and 3D
 * planes through the calibrated camera. Stroke smoothing resamples a cubic spline and then
 * replaces it with a low-degree polynomial fit. Sketch fitting chains strokes end to end by their
 * nearest endpoints, splits the chain into near-straight sections by recursive farthest-point
 * splitting, and tags each section with vanishing information from viewRoomBox. Projection methods
 * cast 2D points onto a plane to set 3D positions, and Update2D and GLUpdate2D go the other way
 * after the view changes. Reference geometry is built in two calls, CreateGeometryBase then
 * CreateGeometry, and AddGeometry registers objects in geometryObjects and the relation graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.UI;
using MyGeometry;

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        /// <summary>
        /// Returns the RMS error of the fit and outputs a new stroke built from the smoothed
        /// samples with the pen brush size and brush color; the input stroke's points are only
        /// read.
        /// </summary>
        private double SmoothMeshStroke(MeshStroke stroke, out MeshStroke mstroke)
        {
            // prepare data
            List<Vector2d> points2d = new List<Vector2d>();
            foreach (StrokePoint p in stroke.strokePoints)
            {
                points2d.Add(p.pos2);
            }

            // The spline runs through the pos2 of every stroke point, in stroke order.
            CubicSpline2 cbs = new CubicSpline2(points2d.ToArray<Vector2d>());
            // The sample count is the 2D length divided by 15 with a floor of 5, so a 120-pixel
            // stroke gives 8 samples and a 60-pixel one gives 5.
            int ns = (int)(stroke.Get2DLength() / 15);
            cbs.SamplePoints(ns > 5 ? ns : 5);
            int n = cbs.sampledPoints_.Count;
            bool xyswitched = false;
            double[] xs = new double[n];
            double[] ys = new double[n];

            // Double.MinValue is the most negative double, so the first sample always replaces
            // both starting extremes.
            double minX = Double.MaxValue;
            double maxX = Double.MinValue;
            double minY = Double.MaxValue;
            double maxY = Double.MinValue;
            for (int i = 0; i < n; i++)
            {
                Vector2d p = cbs.sampledPoints_[i];
                xs[i] = p.x;
                ys[i] = p.y;
                minX = Math.Min(minX, p.x);
                maxX = Math.Max(maxX, p.x);
                minY = Math.Min(minY, p.y);
                maxY = Math.Max(maxY, p.y);
            }

            // When the samples span more in y than in x, the fit is done as x over y so a mostly
            // vertical stroke stays single-valued; a box 10 wide and 80 tall sets the switch.
            if (maxX - minX < maxY - minY)
            {
                xyswitched = true;
            }

            // pressure y as a polynomial of x
            int info;
            alglib.barycentricinterpolant p1;
            alglib.polynomialfitreport rep;

            // In ALGLIB's polynomialfit the third argument counts basis functions, so m = 3 fits a
            // polynomial of degree 2 by least squares.
            int m = 3;
            if (xyswitched)
                alglib.polynomialfit(ys, xs, m, out info, out p1, out rep);
            else
                alglib.polynomialfit(xs, ys, m, out info, out p1, out rep);
            // info is ALGLIB's completion code; the fitted curve is used whatever its value.
            Console.WriteLine("Stroke fit: " + info);

            // Each sample keeps its independent coordinate and takes the fitted value there, so
            // samples move only along y, or only along x when switched; the tangent is stored
            // unnormalized, so a slope of 0.5 gives (1, 0.5).
            for (int i = 0; i < n; i++)
            {
                Vector2d p = cbs.sampledPoints_[i];
                double newy = 0;
                double newx = 0;
                double dx = 0;
                double dy = 0;

                if (xyswitched)
                {
                    newy = p.y;
                    // The fitted curve is (x(y), y), so the tangent's y part is 1.
                    dy = 1;
                    alglib.barycentricdiff1(p1, newy, out newx, out dx);
                }
                else
                {
                    newx = p.x;
                    // The fitted curve is (x, y(x)), so the tangent's x part is 1.
                    dx = 1;
                    alglib.barycentricdiff1(p1, newx, out newy, out dy);
                }
                cbs.sampledPoints_[i] = new Vector2d(newx, newy);
                cbs.sampledPointsTangents_[i] = new Vector2d(dx, dy);
            }
            // Called after the tangents are overwritten and before ConstructFromSpline reads
            // sampledPointsNormals_.
            cbs.GetSamplePointsNormals();
            mstroke = null;
            mstroke = MeshStroke.ConstructFromSpline(cbs.sampledPoints_, cbs.sampledPointsNormals_, this.penBrushSize, this.brushColor);
            // When the axes are switched this error is measured along x rather than y.
            return rep.rmserror;
        }
        /// <summary>
        /// Chains all strokes of the object into one polyline, splits it into near-straight
        /// sections and replaces the object's stroke list with them. A null object or one with no
        /// strokes is left as it is.
        /// </summary>
        private void FitUserSketchObj(MeshSketchObject msobj)
        {
            if (msobj == null || msobj.strokes.Count == 0) return;
            List<Vector2d> allPoints = new List<Vector2d>();

            int numStrokes = msobj.strokes.Count;
            // Stroke 0 seeds the chain, so counting starts at one and index 0 is never searched as
            // a candidate.
            int numProcessed = 1;

            bool[] used = new bool[numStrokes];
            used[0] = true;
            allPoints.AddRange(msobj.strokes[0].Get2DPoints());
            Vector2d headPoint = new Vector2d();
            Vector2d tailPoint = new Vector2d();

            // Each pass attaches one unused stroke: the one whose nearest endpoint lies closest to
            // either end of the chain.
            while (numProcessed < numStrokes)
            {
                int otherIdx = 0;
                double[] selectedDist = new double[4];
                double minMindist = double.MaxValue;
                for (int i = 0; i < 4; ++i) selectedDist[i] = double.MaxValue;
                // Read again on every pass, because the previous pass may have reversed the chain.
                headPoint = allPoints[0];
                tailPoint = allPoints[allPoints.Count - 1];
                for (int otherI = 1; otherI < numStrokes; ++otherI)
                {
                    if (!used[otherI])
                    {
                        MeshStroke curStroke = msobj.strokes[otherI];
                        Vector2d headpt = curStroke.strokePoints[0].pos2;
                        Vector2d tailpt = curStroke.strokePoints[curStroke.strokePoints.Count - 1].pos2;
                        // The four gaps are stroke head to chain head, stroke tail to chain head,
                        // stroke head to chain tail and stroke tail to chain tail.
                        double[] curdists = new double[4];
                        curdists[0] = (headpt - headPoint).Length();
                        curdists[1] = (tailpt - headPoint).Length();
                        curdists[2] = (headpt - tailPoint).Length();
                        curdists[3] = (tailpt - tailPoint).Length();
                        double minDist = double.MaxValue;
                        for (int i = 0; i < 4; ++i)
                            if (curdists[i] < minDist) minDist = curdists[i];
                        if (minDist < minMindist)
                        {
                            for (int i = 0; i < 4; ++i) selectedDist[i] = curdists[i];
                            otherIdx = otherI;
                            minMindist = minDist;
                        }

                    }
                }
                used[otherIdx] = true;
                numProcessed++;

                // Picks the closest of the four pairings; on a tie the lower index wins, since
                // only a strictly smaller gap replaces it.
                int endIdx = 0;
                minMindist = double.MaxValue;
                for (int i = 0; i < 4; ++i) if (selectedDist[i] < minMindist) { endIdx = i; minMindist = selectedDist[i]; }

                // For indices 0 and 1 the joint is at the chain head, so the chain is reversed to
                // bring that head to its end; for 1 and 3 the stroke's tail is the joined end, so
                // the stroke is reversed. Index 2 appends the stroke as drawn.
                if (endIdx == 0 || endIdx == 1)
                {
                    allPoints.Reverse();
                }
                // Copied into a new list so reversing leaves the stroke's own point order
                // untouched.
                List<Vector2d> otherStrokePoints = new List<Vector2d>(msobj.strokes[otherIdx].Get2DPoints());
                if (endIdx == 1 || endIdx == 3)
                {
                    otherStrokePoints.Reverse();
                }
                allPoints.AddRange(otherStrokePoints);
            }
            // epsilon is the bounding-box diagonal divided by SketchView.StrokeDecomposeThreshold;
            // a 300-pixel diagonal with a threshold of 20 allows 15 pixels of deviation per
            // section.
            Vector2d min = Vector2d.MaxValue;
            Vector2d max = Vector2d.MinValue;
            foreach (Vector2d d in allPoints)
            {
                min = Vector2d.Min(min, d);
                max = Vector2d.Max(max, d);
            }
            
            float stripThre = SketchView.StrokeDecomposeThreshold;
            double epsilon = (max - min).Length() / stripThre;
            // Spans shorter than nepsilon points are never split: a quarter of the chain's points
            // with a floor of 10, so 200 points give 50 and 24 points give 10.
            int nepsilon =Math.Max(allPoints.Count / 4, 10);
            List<int> points = FitPolyLines(allPoints, epsilon, nepsilon, 0, allPoints.Count - 1);
            // FitPolyLines returns nothing when the whole chain is shorter than nepsilon, and then
            // the chain becomes a single section.
            if (points.Count == 0)
            {
                points.Add(0); points.Add(allPoints.Count - 1);
            }
            // Neighbouring sections share their boundary point, and the last one drops the chain's
            // final point: breakpoints [0, 40, 99] give points 0..40 (41 points) and 40..98 (59
            // points).
            int sectionNumber = points.Count - 1;
            // The original strokes are dropped here; each section becomes a new stroke of width 3
            // and gets vanishing information before it is added back.
            msobj.strokes = new List<MeshStroke>();
            for (int i = 0; i < sectionNumber; ++i)
            {
                int start = points[i];
                int end = points[i + 1];
                int nums = end - start + 1;
                if (i == sectionNumber - 1) nums--;
                MeshStroke ms = new MeshStroke(allPoints.GetRange(start, nums), 3f);
                AssociateStrokeVanishingInfo(ms);
                msobj.AddStroke(ms);
            }
        }
        /// <summary>
        /// Recursive split in the manner of Douglas–Peucker. It finds the point farthest from the
        /// line through points[start] and points[end]; within epsilon the span is one section,
        /// otherwise both halves are fitted and their breakpoint lists joined. The result is
        /// ascending indices from start to end, or an empty list when end - start is below
        /// nepsilon.
        /// </summary>
        private List<int> FitPolyLines(List<Vector2d> points, double epsilon, int nepsilon, int start, int end)
        {
            if (end - start < nepsilon) return new List<int>();
            Vector2d headP = points[start];
            Vector2d tailP = points[end];
            double maxDist = double.MinValue;
            int maxIdx = 0;
            Vector3d lineParams = GetLineParameter(headP, tailP);
            // The loop stops before end, which lies on its own line; the first point examined
            // always sets maxDist, since it starts at the most negative double.
            for (int i = start; i < end; ++i)
            {
                Vector2d vp = points[i];
                double pointDist = PointDist2Line(lineParams, vp);
                if (pointDist > maxDist)
                {
                    maxDist = pointDist;
                    maxIdx = i;
                }
            }
            if (maxDist < epsilon)
            {
                return new List<int> { start, end };
            }
            else
            {
                // The left half ends at maxIdx and the right half starts at maxIdx + 1.
                List<int> lhs = FitPolyLines(points, epsilon, nepsilon, start, maxIdx);
                List<int> rhs = FitPolyLines(points, epsilon, nepsilon, maxIdx + 1, end);
                // Joining drops the left list's last entry (maxIdx) and appends the right list
                // whole: with start 0, maxIdx 60, end 100 and halves [0, 60] and [61, 100], the
                // result is [0, 61, 100]. An empty left half contributes only start; an empty
                // right half contributes maxIdx and end.
                List<int> result = new List<int>();
                if (lhs.Count > 0)
                {
                    result.AddRange(lhs);
                    result.RemoveAt(result.Count - 1);
                }
                else result.Add(start);
                if (rhs.Count > 0)
                    result.AddRange(rhs);
                else
                {
                    result.Add(maxIdx);
                    result.Add(end);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns (a, b, c) of the line a*x + b*y + c = 0 through both points. Points whose x
        /// differ by less than Utils.thresh give x = mean x; failing that, near-equal y gives y =
        /// mean y; otherwise a is the slope and b is -1, so (0, 0) and (2, 4) give (2, -1, 0).
        /// </summary>
        private Vector3d GetLineParameter(Vector2d v1, Vector2d v2)
        {
            double a = 0, b = 0, c = 0;

            if (Math.Abs(v1.x - v2.x) < Utils.thresh)
            {
                a = 1;
                b = 0;
                c = -(v1.x + v2.x) / 2;
            }
            else if (Math.Abs(v1.y - v2.y) < Utils.thresh)
            {
                a = 0;
                b = 1;
                c = -(v1.y + v2.y) / 2;
            }
            else
            {
                a = (v2.y - v1.y) / (v2.x - v1.x);
                b = -1;
                c = v1.y - a * v1.x;
            }
            return new Vector3d(a, b, c);
        }
        /// <summary>
        /// Perpendicular distance |a*x + b*y + c| / sqrt(a² + b²); for the line (2, -1, 0) and the
        /// point (1, 0) it is 2 / sqrt(5), about 0.894. Lines from GetLineParameter always have a
        /// or b nonzero.
        /// </summary>
        private double PointDist2Line(Vector3d lineParams, Vector2d v)
        {
            double a = lineParams.x, b = lineParams.y, c = lineParams.z;
            double dist = (v.x * a + v.y * b + c) / Math.Sqrt(a * a + b * b);
            return Math.Abs(dist);
        }
        public void ExcludeSelectedSketchesFromOptimization()
        {
            foreach (MeshSketchObject obj in this.selectedSketchObjects)
            {
                obj.excludeFromOptimization = true;
            }
        }
        /// <summary>
        /// Re-including a sketch also resamples its contact planes, which excluding leaves alone.
        /// </summary>
        public void IncludeSelectedSketchesToOptimization()
        {
            foreach (MeshSketchObject obj in this.selectedSketchObjects)
            {
                obj.excludeFromOptimization = false;
                SampleSketchContactPlanes(obj);
            }
        }
        /// <summary>
        /// Marks every selected sketch as a hinge sketch and then empties the selection.
        /// </summary>
        public void SetHingeSketch()
        {
            foreach (MeshSketchObject obj in this.selectedSketchObjects)
            {
                obj.isHingeSketch = true;
            }
            this.selectedSketchObjects.Clear();
        }
        /// <summary>
        /// refGeometry must be a Cuboid here, because the cast throws otherwise; the view box's 2D
        /// projection is then recomputed for the current camera.
        /// </summary>
        public void SetReferenceDrawingCuboid()
        {
            if (this.refGeometry != null)
            {
                this.viewRoomBox = (Cuboid)this.refGeometry;
                this.Camera.Compute2D(this.viewRoomBox);
            }
        }
        /// <summary>
        /// Only sketches not yet determined are touched. Strokes that already carry split vanishing
        /// directions are skipped inside AssociateStrokeVanishingInfo, so for those only the
        /// candidate planes are resampled.
        /// </summary>
        public void RecomputeCandidatePlanes(List<MeshSketchObject> sketches)
        {
            foreach (MeshSketchObject obj in sketches)
            {
                if (!obj.determined)
                {
                    foreach (MeshStroke stroke in obj.strokes)
                    {
                        this.AssociateStrokeVanishingInfo(stroke);
                    }
                    this.SampleSketchCandidatePlanes(obj);
                }
            }
        }

        /// <summary>
        /// Needs a camera and a view room box, and does nothing for a stroke that already has split
        /// vanishing directions, so repeated calls add no entries. Otherwise the stroke's
        /// regression line is matched to the box's vanishing directions and recorded as a single
        /// split from point 0 to the last point.
        /// </summary>
        private void AssociateStrokeVanishingInfo(MeshStroke stroke)
        {
            if (this.Camera == null || this.viewRoomBox == null) return;
            if (stroke.splitStrokeVanishingDirs.Count > 0) return;
            stroke.RectLineRegression();
            stroke.vanishingDir = this.viewRoomBox.FindVanishingDir(stroke.regressLine);
            this.viewRoomBox.FindConfidentVanishingDirs(stroke.regressLine, out stroke.confidentVanishingDirs, out stroke.confidentVanishingScores);
            // The line's color is taken from Utils.ColorMall by the vanishing direction index.
            stroke.regressLine.color = Utils.ColorMall[stroke.vanishingDir];
            stroke.splitStrokeVanishingDirs.Add(stroke.vanishingDir);
            stroke.splitStrokeRegressionLines.Add(stroke.regressLine);
            stroke.splitIndex = new List<int>();
            stroke.splitIndex.Add(0);
            stroke.splitIndex.Add(stroke.strokePoints.Count - 1);
            CalculateStrokeVaninshinglineProbability(stroke);
        }
        /// <summary>
        /// Get points to fit spline
        /// </summary>
        /// <param name="bstroke"></param>
        /// <returns></returns>
        private MeshStroke GetEZStroke(BrushStroke bstroke)
        {
            // Positions are thinned by Douglas–Peucker with a tolerance of 0.5, then refined with
            // half the brush size before the spline is fitted.
            List<Vector2d> cbspoints = new List<Vector2d>();
            foreach (BrushPoint spt in bstroke.BrushPoints) { cbspoints.Add(spt.pos2); }
            cbspoints = Douglas.DouglasPeuckerReduction(cbspoints, 0.5);
            float thre = SketchView.BrushSize;
            Console.WriteLine("num of points before optimize: " + cbspoints.Count);
            cbspoints = ezSketcher.Refine(cbspoints, thre / 2.0f);
            // convert Polyline to cspline
            CubicSpline2 cbs = new CubicSpline2(cbspoints.ToArray());
            cbs.SamplePoints(3.0);
            MeshStroke msPlane = MeshStroke.ConstructFromSpline(cbs.sampledPoints_, cbs.sampledPointsNormals_, this.penBrushSize, brushColor);

            Console.WriteLine("num of points after optimize and b-spline fit: " + cbs.sampledPoints_.Count);
            return msPlane;
        }
        /// <summary>
        /// Collects the brush point positions and passes the full list to the list overload, which
        /// returns null for fewer than four points.
        /// </summary>
        private MeshStroke ApproxSplineMeshStroke(BrushStroke bstroke)
        {
            List<Vector2d> points = new List<Vector2d>();
            foreach (BrushPoint bp in bstroke.BrushPoints) points.Add(bp.pos2);
            List<Vector2d> polypoints = Douglas.DouglasPeuckerReduction(points, 0.5);
            int gap = 4;
            if (polypoints.Count < gap)
            {
                gap = 4;
                polypoints = new List<Vector2d>();
                for (int i = 0; i < points.Count; i += gap)
                    polypoints.Add(points[i]);
            }
            return ApproxSplineMeshStroke(points);
        }
        /// <summary>
        /// Smooths by resampling twice: a spline through all points is sampled at count / 7 points
        /// with a floor of 5, and a spline through those samples is sampled back at the original
        /// count. 70 points give 10 and then 70; 21 points give 5 and then 21. Null or fewer than
        /// four points return null.
        /// </summary>
        private MeshStroke ApproxSplineMeshStroke(List<Vector2d> points)
        {
            if (points == null || points.Count < 4) return null;
            int originNum = points.Count;
            double length = 0;
            for (int i = 0; i < points.Count - 1; ++i) length += (points[i] - points[i + 1]).Length();

            int count = 7;
            CubicSpline2 cbs = new CubicSpline2(points.ToArray());
            int ns = points.Count / count;
            cbs.SamplePoints(ns > 5 ? ns : 5);
            points = cbs.sampledPoints_;

            cbs = new CubicSpline2(points.ToArray());
            cbs.SamplePoints(originNum);
            MeshStroke msPlane = MeshStroke.ConstructFromSpline(cbs.sampledPoints_, cbs.sampledPointsNormals_, SketchView.StrokeSize, brushColor);
            return msPlane;
        }
        /// <summary>
        /// Builds the stroke straight from the points with no smoothing, under the same null rule
        /// as the spline version.
        /// </summary>
        private MeshStroke ApproxSplineMeshStroke2(List<Vector2d> points)
        {
            if (points == null || points.Count < 4) return null;
            MeshStroke msPlane = new MeshStroke(points, SketchView.StrokeSize);
            return msPlane;
        }
        /// <summary>
        /// Gives a hinge sketch candidate planes derived from the sketch it is hinged to. A hinge
        /// of type None or NonAxisAligned, or one missing a sketch at its first contact, changes
        /// nothing.
        /// </summary>
        private void UpdateCandidatePlanes(SketchHinge hinge)
        {
            if (hinge.hingleType == SketchHingleType.None
                || hinge.hingleType == SketchHingleType.NonAxisAligned)
            {
                return;
            }
            MeshSketchObject sketch1 = hinge.contact1.sketch1;
            MeshSketchObject sketch2 = hinge.contact1.sketch2;
            // A hinge dragged from away from any contact joins no sketches.
            if (sketch1 == null || sketch2 == null)
            {
                return;
            }
            MeshSketchObject sketchToUpdate = null;
            MeshSketchObject sketchToRemain = null;
            List<Plane> newCandidatePlanes = new List<Plane>();
            // When both sketches are hinge sketches, the one without a hinge yet is updated
            // (sketch1 if neither has one); when neither is, both stay null and the method logs
            // and returns.
            if (sketch1.isHingeSketch && sketch2.isHingeSketch)
            {
                sketchToUpdate = sketch1.hinge == null ? sketch1 : sketch2;
                sketchToRemain = sketch1.hinge == null ? sketch2 : sketch1;
            }
            else if (sketch1.isHingeSketch)
            {
                sketchToUpdate = sketch1;
                sketchToRemain = sketch2;
            }
            else if (sketch2.isHingeSketch)
            {
                sketchToUpdate = sketch2;
                sketchToRemain = sketch1;
            }
            if (sketchToUpdate == null || sketchToRemain == null)
            {
                Console.WriteLine("Error in UpdateCandidatePlanes: sketch (to_update or to_remain) is null");
                return;
            }
            Vector2d contactPos1 = hinge.contact1.pos2;
            Vector2d contactPos2 = hinge.contact2.pos2;
            // Rotatable: the other sketch's planes are copied one for one by center and normal.
            if (hinge.hingleType == SketchHingleType.Rotatable)
            {
                sketchToUpdate.candidatePlanes.Clear();
                foreach (Plane cp in sketchToRemain.candidatePlanes)
                {
                    Plane newCP = new Plane(cp.center, cp.normal);
                    sketchToUpdate.AddCandidatePlane(newCP);
                    newCandidatePlanes.Add(newCP);
                }
            }
            else
            {
                // Otherwise both contact points are projected onto each of the other sketch's
                // planes. The new plane is centred at their midpoint and given the cross product
                // of the unit hinge direction with the old normal, together with that hinge
                // direction.
                sketchToUpdate.candidatePlanes.Clear();
                foreach (Plane p in sketchToRemain.candidatePlanes)
                {
                    Vector3d lineStart = Camera.ProjectPointToPlane(contactPos1, p.center, p.normal);
                    Vector3d lineEnd = Camera.ProjectPointToPlane(contactPos2, p.center, p.normal);
                    Vector3d yAxis = (lineEnd - lineStart);
                    Vector3d yAxisNormal = yAxis.Normalize();
                    Vector3d center = (lineStart + lineEnd) * 0.5;
                    Vector3d xAxis = yAxisNormal.Cross(p.normal).Normalize();
                    // A NaN x component means the cross product could not be normalized, for
                    // instance when both contacts project to one point, and the method then
                    // throws.
                    if (double.IsNaN(xAxis.x))
                    {
                        throw new Exception();
                    }
                    Plane newp = new Plane(center, xAxis, yAxisNormal.Normalize());
                    newp.color = Utils.ColorMall[1];
                    sketchToUpdate.AddCandidatePlane(newp);
                    newCandidatePlanes.Add(newp);
                }
            }
            // The hinge is recorded even when no planes were made; a plane group is added only
            // when non-empty, and older groups stay in candidatePlaneGroups.
            sketchToUpdate.hinge = hinge;
            if (newCandidatePlanes.Count > 0)
            {
                sketchToUpdate.candidatePlaneGroups.Add(newCandidatePlanes);
            }
            Console.WriteLine("assigned hinge to sketch # " + sketchToUpdate.index);
        }
        public void ProjectStroke2Plane(BrushStroke bs, PlanarShape3 shape)
        {
            ProjectStroke2Plane(bs, shape.center, shape.normal);
        }
        /// <summary>
        /// 将给定的涂鸦笔划映射到指定的平面上
        /// set pos3 and reset plane
        /// </summary>
        /// <param name="bs"></param>
        /// <param name="c">平面的中心位置</param>
        /// <param name="nor">平面的法向量</param>
        public void ProjectStroke2Plane(BrushStroke bs, Vector3d c, Vector3d nor)
        {
            // Does nothing until the camera is calibrated. Each brush point's pos2 is then cast
            // onto the plane with center c and normal nor, and the stroke's plane is replaced.
            if (!Camera.calibrated) return;

            Vector3d p;
            double scale;
            // reproject brush stroke
            foreach (BrushPoint bp in bs.BrushPoints)
            {
                Camera.ProjectPointToPlane(bp.pos2, c, nor, out p, out scale);
                bp.pos3 = new Point3(p);
            }
            // replane the stroke point
            bs.plane = new Plane(c, nor);
        }
        //MeshStroke in IBrusher
        public void ProjectMeshStroke2Plane(MeshStroke stroke, Vector3d plane_center, Vector3d plane_normal)
        {
            // Does nothing until the camera is calibrated. Stroke points, mesh vertices and both
            // ends of every split regression line all get 3D positions on the same plane.
            if (!Camera.calibrated) return;

            Vector3d newpos3;
            double scale;

            //change the sketchpoints of 3D position by the coordinates of the structure line
            Vector3d c = plane_center;
            Vector3d nor = plane_normal;
            int cnt = 0;
            // cnt follows the foreach order, so each point's pos3 comes from its own pos2.
            foreach (StrokePoint pt in stroke.strokePoints)
            {
                Camera.ProjectPointToPlane(pt.pos2, c, nor, out newpos3, out scale);
                stroke.strokePoints[cnt++].pos3 = newpos3;
            }

            Vector3d pos3;
            double scale_;
            // A stroke whose host sketch has a host plane rebuilds its mesh through
            // ChangeStrokeStyle(3); any other stroke gets meshVertices3 rebuilt by projecting each
            // 2D mesh vertex.
            if (stroke.hostSketchObject != null && stroke.hostSketchObject.hostPlane != null)
            {
                stroke.ChangeStrokeStyle(3);
            }
            else
            {
                stroke.meshVertices3.Clear();
                foreach (Vector2d pt in stroke.meshVertices2)
                {
                    Camera.ProjectPointToPlane(pt, c, nor, out pos3, out scale_);
                    stroke.meshVertices3.Add(pos3);
                }
            }
            Vector3d pos;
            double s;
            foreach (LineSegment2 ls in stroke.splitStrokeRegressionLines)
            {
                Camera.ProjectPointToPlane(ls.u.pos, c, nor, out pos, out s);
                ls.u3 = new Point3(pos);
                Camera.ProjectPointToPlane(ls.v.pos, c, nor, out pos, out s);
                ls.v3 = new Point3(pos);
            }
        }
        /// <summary>
        /// Projects every stroke onto the one plane, then tags the object as 3D.
        /// </summary>
        public void ProjectMeshSketchObject2Plane(MeshSketchObject obj, Vector3d plane_center, Vector3d plane_normal)
        {
            foreach (MeshStroke s in obj.strokes)
            {
                this.ProjectMeshStroke2Plane(s, plane_center, plane_normal);
            }
            obj.Tag3D(true);
        }
        /// <summary>
        /// Takes the ground plane from the first planar element of geometryObjects[2], the slot
        /// InitGeometryList fills with the face named "ground"; once RoomBox is set, at least three
        /// geometry objects must exist.
        /// </summary>
        private void SetReferencePlane()
        {
            if (RoomBox == null)
            {
                return;
            }
            else
            {
                groundPlane = new Plane(geometryObjects[2].planarElements[0]);
            }
        }
        /// <summary>
        /// Create geometry base.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="mode"></param>
        private void CreateGeometryBase(Vector3d point, SketchView.EnumGeometryOperationMode mode)
        {
            // Needs at least one stored click; the passed point is appended as the last corner
            // without being stored.
            if (geometryPoints_.Count < 1)
            {
                return;
            }
            List<Point3> points = new List<Point3>();
            points.AddRange(this.geometryPoints_);
            points.Add(new Point3(point));
            switch (mode)
            {
                case SketchView.EnumGeometryOperationMode.Cuboid:
                    {
                        // With one stored click the new point is doubled so three corners exist;
                        // the fourth completes a parallelogram as p0 + p2 - p1, so (0,0,0),
                        // (1,0,0) and (1,0,1) give (0,0,1).
                        if (points.Count == 2)
                        {
                            points.Add(new Point3(point));
                        }
                        Vector3d end = points[0].pos + points[2].pos - points[1].pos;
                        points.Add(new Point3(end));
                        refGeometryBase = new Quad3D(points.ToArray());
                        break;
                    }
                case SketchView.EnumGeometryOperationMode.Cylinder:
                    {
                        // points[0] is the center, the distance to points[1] sets the size and the
                        // ground plane normal is the up axis; the unit circle is scaled by twice
                        // that distance. A NaN z axis, for example from a zero radius vector,
                        // leaves refGeometryBase unchanged.
                        Vector3d radiusVec = points[1].pos - points[0].pos;
                        Vector3d xAxis = radiusVec.Normalize();
                        Vector3d yAxis = groundPlane.normal;
                        Vector3d zAxis = yAxis.Cross(xAxis).Normalize();
                        Vector3d center = points[0].pos;
                        if (double.IsNaN(zAxis.x))
                        {
                            return;
                        }
                        double radius = radiusVec.Length() * 2.0f;
                        Matrix4d scaleMat = Matrix4d.ScalingMatrix(radius, radius, radius);
                        Matrix4d transMat = Matrix4d.TranslationMatrix(center);
                        Matrix3d rotMatRaw = new Matrix3d(xAxis, zAxis, yAxis);
                        Matrix4d rotMat = new Matrix4d(rotMatRaw);
                        // Set so the homogeneous corner is one whatever the 3x3 constructor leaves
                        // there.
                        rotMat[3, 3] = 1.0;
                        refGeometryBase = Polygon3D.UnitCircle();
                        refGeometryBase.Transform(transMat * rotMat * scaleMat);
                        break;
                    }
                case SketchView.EnumGeometryOperationMode.FoldingPlanar:
                    {
                        // FoldingPlanar keeps the clicked points as an open polyline, while
                        // Polygonal closes them.
                        refGeometryBase = new Polygon3D(points.ToArray());
                        refGeometryBase.isClosed = false;
                        break;
                    }
                case SketchView.EnumGeometryOperationMode.Polygonal:
                    {
                        refGeometryBase = new Polygon3D(points.ToArray());
                        refGeometryBase.isClosed = true;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
        /// <summary>
        /// Create geometry (i.e. reference geometry) from geometry base.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="mode"></param>
        private void CreateGeometry(Vector3d offset, SketchView.EnumGeometryOperationMode mode)
        {
            // Needs a base from CreateGeometryBase. The base points are followed by copies shifted
            // by offset, so a four-corner base yields eight points, the base first and the shifted
            // copy after.
            if (refGeometryBase == null)
            {
                return;
            }

            // copy
            Point3[] points = refGeometryBase.points;
            List<Point3> newPoints = new List<Point3>();
            newPoints.AddRange(points);

            // new points
            foreach (Point3 p in points)
            {
                newPoints.Add(new Point3(p.pos + offset));
            }

            switch (mode)
            {
                case SketchView.EnumGeometryOperationMode.Cuboid:
                    {
                        this.refGeometry = new Cuboid(newPoints.ToArray());
                        break;
                    }
                // Cylinder and Polygonal bases both become prisms; a mode without a case leaves
                // refGeometry unchanged.
                case SketchView.EnumGeometryOperationMode.Cylinder:
                case SketchView.EnumGeometryOperationMode.Polygonal:
                    {
                        this.refGeometry = new Prism(newPoints.ToArray());
                        break;
                    }
                case SketchView.EnumGeometryOperationMode.FoldingPlanar:
                    {
                        this.refGeometry = new FoldingPlanar(newPoints.ToArray());
                        break;
                    }
            }
        }

        /// <summary>
        /// Get the 3D position of lifting point
        /// </summary>
        /// <param name="point2"></param>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <param name="normal"></param>
        /// <returns></returns>
        private Vector3d GetLiftingPointPos(Vector2d point2, Vector3d u, Vector3d v, Vector3d normal)
        {
            // Returns a point on the line through v along normal. The screen point is cast onto a
            // plane through v whose normal is the camera direction, and only the offset's
            // component along normal is kept, which with a unit normal is the projection onto that
            // line.
            Vector3d viewPlanePos;
            double scale;
            Vector3d yAxis = v - u;
            yAxis.Normalize();
            Vector3d camDir = Camera.GetDirection();
            Camera.ProjectPointToPlane(point2, v, camDir, out viewPlanePos, out scale);
            return v + (viewPlanePos - v).Dot(normal) * normal;
        }

        /// <summary>
        /// 建立相机视点的位置参数
        /// </summary>
        private void CreateCamera()
        {
            // Init gets two points 200 pixels beyond the left and right canvas edges, both at
            // height / 2 - 200, plus the canvas size.
            int width = Canvas.Width;
            int height = Canvas.Height;
            this.Camera = new VPCamera();
            Camera.Init(new Vector2d(-200, height / 2 - 200), new Vector2d(width + 200, height / 2 - 200), width, height);
        }
        /// <summary>
        /// 分析得出用户的Sketch笔刷涂鸦点数据
        /// </summary>
        private void ComputeSketchPoints()
        {
            // Any sketch-mask pixel below 255 intensity becomes a point, colored from the same
            // pixel of Canvas. Images are indexed [row, column], hence [j, i], and the points come
            // out column by column.
            Image<Gray, Byte> Sketch = this.Sketch;
            this.SketchPoints = new List<BrushPoint>();
            for (int i = 0; i < Sketch.Width; i++)
            {
                for (int j = 0; j < Sketch.Height; j++)
                {
                    if (Sketch[j, i].Intensity < 255)
                    {
                        Bgr col = Canvas[j, i];
                        BrushPoint bp = new BrushPoint();
                        bp.pos2 = new Vector2d(i, j);
                        bp.color = Color.FromArgb((byte)col.Red, (byte)col.Green, (byte)col.Blue);
                        bp.size = 2.0f;
                        this.SketchPoints.Add(bp);
                    }
                }
            }
        }
        /// <summary>
        /// 分析得出用户笔触涂鸦的三位坐标点
        /// </summary>
        private void ComputeSketchPoints3DPos()
        {
            // Requires a room box, computed sketch points and a calibrated camera.
            if (RoomBox == null || SketchPoints == null)
            {
                return;
            }

            if (!Camera.calibrated)
            {
                return;
            }

            // Refreshes each face's 2D outline so the point-in-polygon tests below use the current
            // camera.
            foreach (PlanarShape3 ps in RoomBox.planarElements)
            {
                ps.points2 = new Point2[ps.points.Length];
                for (int i = 0; i < ps.points.Length; i++)
                {
                    Vector3d tmp3 = ps.points[i].pos;
                    Vector2d tmp2 = Camera.Project(tmp3.x, tmp3.y, tmp3.z).ToVector2d();
                    ps.points2[i] = new Point2(tmp2);
                }
            }

            // Among the faces whose 2D outline contains the point, the projection with the
            // smallest scale wins; a point inside no face keeps its previous pos3.
            foreach (BrushPoint pt in this.SketchPoints)
            {
                bool in_one_poly = false;
                Vector3d nearest3d = new Vector3d(0, 0, double.MaxValue);
                double min_scale = double.MaxValue;
                foreach (PlanarShape3 ps in RoomBox.planarElements)
                {
                    if (!Utils.PointInPoly(pt.pos2, ps.points2))
                    {
                        continue;
                    }
                    in_one_poly = true;
                    Vector3d temppos;
                    double tempscale;
                    Camera.ProjectPointToPlane(pt.pos2, ps.center, ps.normal, out temppos, out tempscale);
                    if (min_scale > tempscale)
                    {
                        min_scale = tempscale;
                        nearest3d = temppos;
                    }
                }
                if (in_one_poly)
                {
                    pt.pos3 = new Point3(nearest3d);
                }
            }
        }
        /// <summary>
        /// Recomputes 2D data from 3D for the given camera: both room boxes, and the mesh vertices
        /// and points of every stroke that has 3D data. meshVertices2 must hold at least as many
        /// entries as meshVertices3.
        /// </summary>
        private void Update2D(VPCamera camera)
        {
            if (RoomBox != null)
            {
                camera.Compute2D(RoomBox);
                // The corner is the first face's first 2D point; UpdateCameraViewport compares its
                // pos with its oldpos.
                RoomBox.corner = RoomBox.planarElements[0].points2[0];
            }
            if (viewRoomBox != null)
            {
                camera.Compute2D(viewRoomBox);
                viewRoomBox.corner = viewRoomBox.planarElements[0].points2[0];
                // The stroke readers match strokes to these before any view change computes them.
                viewRoomBox.GetVanishingPoints();
            }
            foreach (MeshSketchObject sketchObj in this.meshSketchObjects)
            {
                foreach (MeshStroke str in sketchObj.strokes)
                {
                    if (str.has3d)
                    {
                        int vnum = str.meshVertices3.Count;
                        for (int i = 0; i < vnum; ++i)
                        {
                            Vector3d p3 = str.meshVertices3[i];
                            str.meshVertices2[i] = camera.Compute2D(p3);
                        }
                        vnum = str.strokePoints.Count;
                        for (int i = 0; i < vnum; ++i)
                        {
                            str.strokePoints[i].pos2 = camera.Compute2D(str.strokePoints[i].pos3);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same refresh as Update2D but through this object's Compute2D, and it also covers each
        /// sketch's host plane and that plane's drawing canvas; viewRoomBox is not touched here.
        /// </summary>
        private void GLUpdate2D()
        {
            if (RoomBox != null)
            {
                foreach (PlanarShape3 ps in RoomBox.planarElements)
                {
                    this.Compute2D(ps);
                }
                RoomBox.corner = RoomBox.planarElements[0].points2[0];
            }

            foreach (MeshSketchObject sketchObj in this.meshSketchObjects)
            {
                foreach (MeshStroke str in sketchObj.strokes)
                {
                    if (str.has3d)
                    {
                        int vnum = str.meshVertices3.Count;
                        for (int i = 0; i < vnum; ++i)
                        {
                            Vector3d p3 = str.meshVertices3[i];
                            str.meshVertices2[i] = this.Compute2D(p3);
                        }
                        vnum = str.strokePoints.Count;
                        for (int i = 0; i < vnum; ++i)
                        {
                            str.strokePoints[i].pos2 = this.Compute2D(str.strokePoints[i].pos3);
                        }
                    }
                }
                if (sketchObj.hostPlane != null)
                {
                    this.Compute2D(sketchObj.hostPlane);
                    if (sketchObj.hostPlane.drawingCanvas != null)
                    {
                        this.Compute2D(sketchObj.hostPlane.drawingCanvas);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the stroke color to the mean image color under its points, truncating coordinates
        /// to pixel indices with y as the row; every point must lie inside the image.
        /// </summary>
        private void GetStrokeColor(MeshStroke ms, Image<Bgr, byte> img)
        {
            double souR = 0, souG = 0, souB = 0;
            foreach (StrokePoint sp in ms.strokePoints)
            {
                Bgr oldpix = img[(int)sp.pos2.y, (int)sp.pos2.x];
                souR += oldpix.Red;
                souG += oldpix.Green;
                souB += oldpix.Blue;
            }
            int pnum = ms.strokePoints.Count;
            souR /= pnum;
            souG /= pnum;
            souB /= pnum;
            ms.color = Color.FromArgb(255, (int)souR, (int)souG, (int)souB);
        }

       /// <summary>
       /// Shifts the viewport by the corner's movement rounded to whole pixels: a move of (2.6,
       /// 3.2) adds 3 to viewport[0] and subtracts 3 from viewport[1].
       /// </summary>
       private void UpdateCameraViewport()
        {
            Vector2d dist = RoomBox.corner.pos - RoomBox.corner.oldpos;
            Camera.viewport[0] += (int)Math.Round(dist.x);
            Camera.viewport[1] -= (int)Math.Round(dist.y);
        }
        /// <summary>
        /// Turns each texture face of the room box into a FoldingPlanar named "wall_1", "wall_2"
        /// and "ground" in order; the names cover three faces. While fewer than three geometry
        /// objects exist each face is added as new, and later runs replace the object in the same
        /// slot and rebind its graph node.
        /// </summary>
        private void InitGeometryList()
        {
            if (RoomBox == null)
            {
                return;
            }
            string[] geoCategory = new string[] { "wall_1", "wall_2", "ground" };
            int i = 0;
            foreach (PlanarShape3 ps in RoomBox.textureFaces)
            {
                int n = ps.points.Length;
                // reorder
                Point3[] orderedPts = new Point3[ps.points.Length];
                // The second half of the points is reversed, so [p0, p1, p2, p3] becomes [p0, p1,
                // p3, p2].
                for (int j = 0; j < n / 2; j++)
                {
                    orderedPts[j] = ps.points[j];
                }
                for (int j = n / 2; j < n; j++)
                {
                    orderedPts[j] = ps.points[n / 2 + n - 1 - j];
                }
                FoldingPlanar mr = new FoldingPlanar(orderedPts);
                mr.categoryName_ = geoCategory[i++];
                if (geometryObjects.Count < 3)
                {
                    AddGeometry(mr);
                    continue;
                }
                // A recalibration: the new face takes the old one's place and graph node.
                ComputeFoldingPlanarVisibleFaces(mr);
                BindTexturesToRefGeometry(mr);
                geometryObjects[i - 1] = mr;
                mr.hostNode_ = relationGraph.nodes_[i - 1];
                mr.hostNode_.geo_ = mr;
            }
        }

        /// <summary>
        /// Computes visible faces (the FoldingPlanar variant when it applies), binds textures,
        /// appends the object and gives its graph node the next index, creating the graph on first
        /// use.
        /// </summary>
        private void AddGeometry(ElementalGeometry geo)
        {
            if (geo is FoldingPlanar)
            {
                ComputeFoldingPlanarVisibleFaces(geo as FoldingPlanar);
            }
            else
            {
                ComputeVisibleFaces(geo);
            }

            BindTexturesToRefGeometry(geo);
            geometryObjects.Add(geo);
            if (this.relationGraph == null) this.relationGraph = new RelationGraph();
            RelationGraphNode node = new RelationGraphNode(geo, this.relationGraph.nodes_.Count);
            this.relationGraph.AddNode(node);

            // With a ground plane set and a relation mode other than None, the new node gets an
            // edge to the ground plane's host node in that mode.
            if (this.groundPlane != null && this.parentView.CurrentRelationMode != EnumGeometricRelation.None)
            {
                // plane spatial relation
                RelationGraphNode parent = this.groundPlane.HostGeometry_.hostNode_;
                RelationGraphEdge edge = new RelationGraphEdge(node, parent, parentView.CurrentRelationMode);
                this.relationGraph.AddEdge(edge);
            }
        }

        /// <summary>
        /// Skipped until the camera is calibrated.
        /// </summary>
        private void BindTexturesToRoomBox()
        {
            if (!Camera.calibrated)
            {
                return;
            }
            this.BindTexturesToRefGeometry(RoomBox);
        }
    }
}

/*
 * Represents one sketched stroke as an ordered list of points and turns it into a ribbon mesh.
 * Each point gets a pair of vertices offset to either side along the perpendicular of the local
 * direction, and consecutive pairs are joined by two triangles or one quad in the flat
 * meshFaceIndex list. ChangeStrokeStyle rebuilds the 2D and 3D vertex lists with per-point width
 * and opacity set by the chosen style, then adds head and tail cap triangles; the shaded and
 * textured draw methods later read that opacity back from the stroke points. Line fitting
 * (bounding rectangles, regression, RANSAC) fills regressLine and lineRegressionError, which
 * TryRectifyToLine uses to snap points onto a line. Transform methods move the 3D data either
 * relative to its current state or from stored origin copies, then reproject it to 2D through a
 * camera, and the face layout of three or four indices must match the draw method used.
 */
using MyGeometry;
using System;
using System.Collections.Generic;

namespace EvteTia
{
    public class MeshStroke
    {
        /// <summary>
        /// Selects the draw path: the 2D shaded and textured triangle methods return at once when
        /// this is true, and the 3D shaded and textured methods return when it is false.
        /// </summary>
        public bool has3d = false;
        /// <summary>
        /// Filled by RectLineRegression from the minimum and maximum of the 2D point coordinates.
        /// </summary>
        public Quad2D axisAlignedBoundRect;
        /// <summary>
        /// Rectangle aligned with the PCA axes of the 2D points; set together with principalDir in
        /// ComputePCABoudRect.
        /// </summary>
        public Quad2D pcaBoundRect;
        public Vector2d principalDir;
        /// <summary>
        /// Fitting error returned by LineRegression. TryRectifyToLine compares it with 2% of the 2D
        /// length and skips rectification when it is larger or NaN; double.MaxValue means the
        /// stroke had fewer than two points.
        /// </summary>
        public double lineRegressionError;
        /// <summary>
        /// Segment between the extreme projections of the stroke points onto the fitted line; null
        /// until a regression has run or a copy supplies one.
        /// </summary>
        public LineSegment2 regressLine;
        /// <summary>
        /// When its hostPlane is set, the plane normal orients the 3D vertex offsets and the 3D cap
        /// vertices. Several 3D draw methods dereference it and its plane with no null check, so 3D
        /// drawing needs both set.
        /// </summary>
        public MeshSketchObject hostSketchObject = null;
        public MeshSketchObject otherHostSketchObject = null;
        public List<FoldingPlanar> geometry = null;

        // stroke attributes
        public int strokeStyle = SketchView.StrokeStyle;

        public float base_size = 2f;
        /// <summary>
        /// Half-width of the 2D ribbon: vertices sit size2 on each side of a point, so the drawn
        /// width is twice this before any style scaling. The line draw methods also use it as GL
        /// point size and line width.
        /// </summary>
        public float size2 = 2f;
        /// <summary>
        /// Divisor linking the 2D and 3D widths: size3 becomes size2 / div whenever a constructor
        /// or NewStroke assigns a size. Assigning size2 directly, as SubStroke and Clone do, leaves
        /// size3 as set separately.
        /// </summary>
        private float div = 500f;
        /// <summary>
        /// Half-width used for the meshVertices3 offsets; with the default divisor a size of 2
        /// gives 2 / 500 = 0.004, the same as this initial value.
        /// </summary>
        public float size3 = 0.004f;
        /// <summary>
        /// Used by the shaded and wireframe draw methods when no highlight colour is asked for; the
        /// textured methods draw in white so the texture's own colour shows.
        /// </summary>
        public System.Drawing.Color color = System.Drawing.Color.Black;
        /// <summary>
        /// Stroke-wide value that SubStroke and Clone carry over; the draw methods take alpha from
        /// each stroke point's opacity instead.
        /// </summary>
        public byte opacity = 100;
        public int vanishingDir = -1;
        public List<double> confidentVanishingScores = new List<double>();

        public List<int> confidentVanishingDirs = new List<int>();

        // contact info
        public List<StrokeContact> strokeContacts = new List<StrokeContact>();

        //
        public List<StrokePoint> strokePoints = new List<StrokePoint>(); // record all points

        // mesh data
        public List<Vector3d> meshVertices3_origin = new List<Vector3d>();

        /// <summary>
        /// 2D ribbon vertices. Before caps, point i owns index 2i on one side and 2i + 1 on the
        /// other; AddHeadTail2D prepends one vertex, shifting every index by one, and appends
        /// another.
        /// </summary>
        public List<Vector2d> meshVertices2 = new List<Vector2d>();
        /// <summary>
        /// 3D counterpart of meshVertices2, addressed by the same meshFaceIndex; AddHeadTail3D
        /// prepends and appends one vertex in the same way so both lists stay in step.
        /// </summary>
        public List<Vector3d> meshVertices3 = new List<Vector3d>();
        /// <summary>
        /// Flat index list into the vertex lists. The triangle builders store three indices per
        /// face and the quad builders four; each draw method steps by 3 or by 4 and assumes the
        /// matching layout.
        /// </summary>
        public List<int> meshFaceIndex = new List<int>();

        /// <summary>
        /// Kept free of duplicates by AddContacts.
        /// </summary>
        public List<SketchContact> contacts = new List<SketchContact>();

        //
        public List<StrokePoint> vanishingDirPoints = new List<StrokePoint>();

        /// <summary>
        /// Per-point weight from AssignGradients: 1 at the first point falling to 0, 0 through the
        /// middle, and rising back to 1 at the last point. Styles 4 and 9 turn it into an opacity
        /// ramp.
        /// </summary>
        private List<double> gradientChanges = new List<double>();

        /// <summary>
        /// Per-point ratios stored by RecordSpeed as 1 - speed / maxSize; ChangeStrokeStyle fills
        /// it with 1s when empty, and SubStroke and Clone copy it by point index.
        /// </summary>
        public List<double> speedRatios = new List<double>();
        public double[]     vanishingDirProb = new double[3];
        public List<int>    splitIndex = new List<int>();

        // support vanishing line spltting after stroke inference
        public List<int>           splitStrokeVanishingDirs = new List<int>();

        /// <summary>
        /// Kept the same length as splitStrokeVanishingDirs: SubStroke and Clone copy neither list
        /// when the counts differ. More than one entry makes both TryRectifyToLine overloads return
        /// without change.
        /// </summary>
        public List<LineSegment2>  splitStrokeRegressionLines = new List<LineSegment2>();

        /// <summary>
        /// One three-entry array per split direction; the copy loops in SubStroke and Clone read
        /// indices 0 to 2 of each, so every array needs at least three entries.
        /// </summary>
        public List<double[]>      splitStrokeVanishingDirProb = new List<double[]>();

        /// <summary>
        /// use with SketchView.strokes
        /// </summary>
        public int strokeIndex = -1;

        /// <summary>
        /// Leaves every list empty and the sizes at their defaults; SubStroke, Clone and
        /// ConstructFromSpline start from this and fill the fields themselves.
        /// </summary>
        public MeshStroke()
        {
        }

        /// <summary>
        /// Sets only the widths; size3 follows from size2 through div, so a size of 5 gives 5 / 500
        /// = 0.01.
        /// </summary>
        public MeshStroke(float size)
        {
            size2 = size;
            size3 = size / div;
        }

        /// <summary>
        /// Builds a triangle ribbon straight from 2D points, without caps, then runs the bounding
        /// and line fits. Example: points (0,0), (10,0), (20,0) with size 2 give tangent (1,0),
        /// side vector (0,1), vertices (0,2), (0,-2), (10,2), (10,-2), (20,2), (20,-2) and faces
        /// 0-1-3, 0-3-2, 2-3-5 and 2-5-4.
        /// </summary>
        public MeshStroke(List<Vector2d> points, float size)
        {
            strokePoints = new List<StrokePoint>();
            foreach (Vector2d p in points)
            {
                strokePoints.Add(new StrokePoint(p));
            }//
            size2 = size;
            size3 = size / div;
            int nPnt = points.Count;
            for (int i = 0; i < nPnt; i++)
            {
                // Central difference for the tangent; at either end the point itself stands in for
                // the missing neighbour, giving a one-sided difference instead.
                int last = i - 1 >= 0 ? i - 1 : i;
                int next = i + 1 < nPnt ? i + 1 : i;
                Vector2d p0 = points[last];
                Vector2d p1 = points[next];
                Vector2d p = points[i];

                Vector2d tan = (p1 - p0).Normalize();
                // Rotating the tangent a quarter turn counterclockwise gives the side direction;
                // the + vertex is stored first and the - vertex second, which the face pattern
                // below relies on.
                Vector2d biTan = new Vector2d(-tan.y, tan.x).Normalize();

                meshVertices2.Add(p + size2 * biTan);
                meshVertices2.Add(p - size2 * biTan);
            }//

            // One segment per consecutive pair of points: segment j uses its start pair 2j, 2j + 1
            // and its end pair 2j + 2, 2j + 3, so n points give 2(n - 1) triangles.
            int j = 0;
            int vid = 0;
            while (j < nPnt - 1)
            {
                AddTriFace(vid, vid + 1, vid + 3);
                AddTriFace(vid, vid + 3, vid + 2);
                j++;
                vid += 2;
            }//

            // RectLineRegression reads strokePoints, so it has to follow the loop that fills them.
            RectLineRegression();
        }

        /// <summary>
        /// Keeps a reference to the caller's list rather than building a new one; no mesh exists
        /// until a builder such as ChangeStrokeStyle runs.
        /// </summary>
        public MeshStroke(List<StrokePoint> points)
        {
            this.strokePoints = points;
        }

        /// <summary>
        /// Same as the previous constructor but also sets the widths, with size3 derived from size2
        /// through div.
        /// </summary>
        public MeshStroke(List<StrokePoint> points, float size)
        {
            this.strokePoints = points;
            size2 = size;
            size3 = size / div;
        }

        /// <summary>
        /// Rebuilds meshFaceIndex in the two-triangles-per-segment layout from the point count.
        /// When vertices exist but are not exactly two per point, it logs and returns with the old
        /// face list untouched, so meshVertices2 has to be filled first. Example: 4 points need 8
        /// vertices and yield 3 segments, 6 triangles and 18 indices.
        /// </summary>
        private void ConstructTriMesh()
        {
            int n = strokePoints.Count;
            if (meshVertices2.Count > 0)
            {
                if (n * 2 != meshVertices2.Count)
                {
                    System.Console.WriteLine("Mesh vertex not matched");
                    return;
                }
            }//
             // tri mesh
            meshFaceIndex = new List<int>();
            int i = 0;
            int vid = 0;
            while (i < n - 1)
            {
                meshFaceIndex.Add(vid);
                meshFaceIndex.Add(vid + 1);
                meshFaceIndex.Add(vid + 3);
                meshFaceIndex.Add(vid);
                meshFaceIndex.Add(vid + 3);
                meshFaceIndex.Add(vid + 2);
                i++;
                vid += 2;
            }
        }

        /// <summary>
        /// Same vertex-count check as ConstructTriMesh, but writes one quad per segment in the
        /// order 2i, 2i + 1, 2i + 3, 2i + 2, which walks around the quad; 4 points give 12 indices.
        /// </summary>
        private void ConstructQuadMesh()
        {
            int n = strokePoints.Count;
            if (meshVertices2.Count > 0)
            {
                if (n * 2 != meshVertices2.Count)
                {
                    System.Console.WriteLine("Mesh vertex not matched");
                    return;
                }
            }//
            meshFaceIndex = new List<int>();
            int i = 0;
            int vid = 0;
            while (i < n - 1)
            {
                // quad mesh
                meshFaceIndex.Add(vid);
                meshFaceIndex.Add(vid + 1);
                meshFaceIndex.Add(vid + 3);
                meshFaceIndex.Add(vid + 2);
                i++;
                vid += 2;
            }
        }

        /// <summary>
        /// Builds a per-point ramp: the first interval values fall linearly from 1, the middle is
        /// 0, and the last interval + 1 values rise linearly back to 1, where interval is a tenth
        /// of the point count but at least 2. Example with 25 points: interval 2, step 0.5, values
        /// 1, 0.5, then 20 zeros, then 0, 0.5, 1, which is 25 entries. The count matches the point
        /// count only with at least 2 × interval + 1 points.
        /// </summary>
        private void AssignGradients()
        {
            this.gradientChanges = new List<double>();
            int numOfPoint = this.strokePoints.Count;
            int interval = numOfPoint / 10;
            interval = Math.Max(2, interval);
            double iv = 1.0 / interval;
            double current = 1.0;
            for (int i = 0; i < interval; i++)
            {
                gradientChanges.Add(current - i * iv);
            }//for
            // Runs only when at least 2 × interval + 1 points exist; shorter strokes get no zeros
            // in the middle.
            for (int i = interval; i < numOfPoint - interval - 1; i++)
            {
                gradientChanges.Add(0.0);
            }//
            current = 0.0;
            // j counts from 0 at the start of the tail, so the last point gets interval × iv = 1.
            for (int i = numOfPoint - interval - 1; i < numOfPoint; i++)
            {
                int j = i - (numOfPoint - interval - 1);
                gradientChanges.Add(current + j * iv);
            }
        }

        /// <summary>
        /// Turns per-point speeds into ratios 1 - speed / maxSize, stores them in speedRatios and
        /// on each stroke point, and refreshes gradientChanges. Example: speed 30 with maxSize 120
        /// gives 0.75; a lower speed gives a larger ratio, and style 0 scales the width by it.
        /// speedSizes needs at least one entry per stroke point.
        /// </summary>
        public void RecordSpeed(List<double> speedSizes, double maxSize)
        {
            // The raw copy only sizes the list; entries up to the point count are overwritten
            // below with ratios.
            this.speedRatios = new List<double>();
            for (int i = 0; i < speedSizes.Count; i++)
            {
                this.speedRatios.Add(speedSizes[i]);
            }//

            this.AssignGradients();

            for (int i = 0; i < this.strokePoints.Count; i++)
            {
                StrokePoint sp = this.strokePoints[i];
                double ratio = 1 - (speedSizes[i] / maxSize);
                speedRatios[i] = ratio;

                sp.speed = ratio;
            }
        }

        /// <summary>
        /// Rebuilds the ribbon from the current point positions with width and opacity set by
        /// strokeStyle, writing each point's opacity as it goes. tag 2 rebuilds only the 2D mesh,
        /// tag 3 only the 3D mesh, and any other value both. The 2D path ends with ConstructTriMesh
        /// and the cap triangles; the 3D vertices share that face list and get caps only when a
        /// host plane exists.
        /// </summary>
        public void ChangeStrokeStyle(int tag = 0)
        {
            int n = this.strokePoints.Count;
            // Float copy of the count, so the ratio divisions in styles 2, 3, 6 and 7 are
            // floating-point rather than integer divisions.
            float numOfPoints = n;

            // Gives every point a speed ratio of 1 when none were recorded, so SubStroke's
            // per-index copy finds one entry per point.
            if (this.speedRatios.Count == 0)
            {
                for (int i = 0; i < n; i++)
                {
                    this.speedRatios.Add(1);
                }//
            }//

            // Only the lists being rebuilt are cleared: with tag 2 the old 3D vertices stay, and
            // with tag 3 the old 2D vertices and face list stay.
            if (tag != 3)
                this.meshVertices2 = new List<Vector2d>();
            if (tag != 2)
                this.meshVertices3 = new List<Vector3d>();

            // Recomputed here because styles 4 and 9 index gradientChanges by point.
            this.AssignGradients();

            for (int i = 0; i < n; i++)
            {
                var current = this.strokePoints[i];

                int last = i - 1 >= 0 ? i - 1 : i;
                int next = i + 1 < n ? i + 1 : i;

                Vector2d p0 = this.strokePoints[last].pos2;
                Vector2d p1 = this.strokePoints[next].pos2;
                Vector2d p = this.strokePoints[i].pos2;

                Vector2d tan = (p1 - p0).Normalize();
                Vector2d biTan = new Vector2d(-tan.y, tan.x).Normalize();

                // Without a host plane these keep their default values, and the 3D vertices
                // written below are not derived from the stroke points.
                Vector3d q0 = new Vector3d(), q1 = new Vector3d(), q = new Vector3d(), biTan3 = new Vector3d();

                // In 3D the side direction is the plane normal crossed with the 3D tangent; being
                // perpendicular to the normal, it keeps the offsets inside the host plane.
                if (this.hostSketchObject != null && this.hostSketchObject.hostPlane != null)
                {
                    q0 = this.strokePoints[last].pos3;
                    q1 = this.strokePoints[next].pos3;
                    q = this.strokePoints[i].pos3;
                    Vector3d tan3 = (q1 - q0).Normalize();
                    biTan3 = this.hostSketchObject.hostPlane.normal.Cross(tan3);
                    biTan3 = biTan3.Normalize();
                }

                // Defaults for styles that leave the width alone; the point's own opacity survives
                // only for style values with no case below.
                double theSize = this.size2;
                double theSize3 = this.size3;
                int opacity = current.opacity;

                switch (this.strokeStyle)
                {
                    // Width scaled by the point's speed ratio, capped at 1, and ratios under
                    // Utils.thresh are raised to 0.1; the opacity ends at 255 whatever the point
                    // held. Example: ratio 0.6 with size2 2 gives half-width 1.2.
                    case 0:
                        {
                            double ratio = current.speed;
                            if (ratio > 1)
                                ratio = 1;
                            if (ratio < Utils.thresh)
                                ratio = 0.1;
                            theSize = this.size2 * ratio;
                            theSize3 = this.size3 * ratio;

                            if (opacity > 255)
                                opacity = 255;

                            opacity = 255;
                        }
                        break;

                    // Constant width, fully opaque.
                    case 1:
                    case 8:
                        {
                            opacity = 255;
                        }
                        break;

                    // Constant width with opacity 155.
                    case 5:
                        {
                            opacity = 155;
                        }
                        break;

                    // Linear taper from thin start to full width at the end: with 10 points the
                    // first gets 0.1 × size2 and the last 1.0 × size2, and the 3D width follows
                    // the same ratio.
                    case 3:
                        {
                            theSize = (i + 1) / numOfPoints * this.size2;
                            theSize3 = (i + 1) / numOfPoints * this.size3;
                            opacity = 255;
                        }
                        break;

                    // Opacity follows gradientChanges as weight × 155 + 100, so 255 at the ends
                    // where the weight is 1 and 100 in the middle where it is 0; the width stays
                    // constant.
                    case 4:
                    case 9:
                        {
                            double weight = this.gradientChanges[i];
                            opacity = (int)(weight * 155);

                            opacity = opacity + 100;
                            if (opacity > 255)
                            {
                                opacity = 255;
                            }//
                        }
                        break;

                    // Gaussian profile along the stroke: weight is e^(-x²/10) with x running from
                    // -4 at the first point to just under 4 at the last. Middle point: x = 0,
                    // weight 1, opacity clamped to 255. First point: x = -4, weight e^-1.6 ≈ 0.20,
                    // half-width 0.20 × size2 and opacity (0.20 + 0.1) × 255 ≈ 76.
                    case 2:
                    case 6:
                        {
                            double weight = (i - (numOfPoints / 2f)) / numOfPoints * 8f;
                            weight = Math.Pow(Math.E, -(weight * weight) / 10);
                            theSize = weight * this.size2;
                            theSize3 = weight * this.size3;

                            opacity = (int)((weight + 0.1) * 255);
                            if (opacity > 255)
                                opacity = 255;
                        }
                        break;

                    case 7:
                        {
                            // Same Gaussian weight as styles 2 and 6, before the inversion below.
                            double weight = (i - (numOfPoints / 2f)) / numOfPoints * 8f;
                            weight = Math.Pow(Math.E, -(weight * weight) / 10);

                            // weight is at most 1 here, so this inverts the Gaussian. Adding 0.2
                            // then gives width and opacity of about 0.2 at the middle and about
                            // 1.0 at the ends: a stroke that is heavier at its ends.
                            if (weight < 1)
                            {
                                weight = 1 - weight;
                            }
                            else
                            {
                                weight = weight - 1;
                            }
                            weight = weight + 0.2;
                            if (weight > 1.0)
                            {
                                weight = 1.0;
                            }//
                            theSize = weight * this.size2;
                            theSize3 = weight * this.size3;

                            opacity = (int)(weight * 255);
                        }
                        break;
                }

                // The opacity chosen above is stored on the point, where the shaded and textured
                // draw methods read it for each face.
                current.opacity = (byte)(opacity);

                // The + side goes in first, keeping the 2i / 2i + 1 layout that ConstructTriMesh
                // and the face patterns expect.
                if (tag != 3)
                {
                    this.meshVertices2.Add(p + theSize * biTan);
                    this.meshVertices2.Add(p - theSize * biTan);
                }//
                if (tag != 2)
                {
                    this.meshVertices3.Add(q + theSize3 * biTan3);
                    this.meshVertices3.Add(q - theSize3 * biTan3);
                }
            }//

            // Order matters: ConstructTriMesh needs exactly two vertices per point, so it must run
            // before AddHeadTail2D adds the single cap vertices.
            if (tag != 3)
            {
                this.ConstructTriMesh();
                this.AddHeadTail2D();
            }

            // Adds only the 3D cap vertices; the face indices were already shifted by
            // AddHeadTail2D, and with tag 3 no 2D caps or new faces are added here.
            if (tag != 2)
                this.AddHeadTail3D();
        }

        // following two methods are used for split _test stroke
        public object SubStroke(int s, int e)
        {
            // Copies points s through e - 1 (e is exclusive) into a new stroke with fresh
            // positions and speed; no mesh is built, so the caller has to rebuild it, for example
            // with ChangeStrokeStyle. speedRatios and gradientChanges need at least e entries.
            // Vanishing and split data are copied whole, not cut to the range, and colour is left
            // at its default.
            MeshStroke ns = new MeshStroke();

            ns.size2 = this.size2;
            ns.size3 = this.size3;
            ns.strokeStyle = this.strokeStyle;
            ns.strokePoints = new List<StrokePoint>();
            ns.opacity = this.opacity;
            ns.speedRatios = new List<double>();
            ns.gradientChanges = new List<double>();

            // Example: s = 2 and e = 5 copy points 2, 3 and 4.
            for (int i = s; i < e; i++)
            {
                StrokePoint sp = this.strokePoints[i];
                StrokePoint nsp = new StrokePoint(sp.pos2);
                nsp.pos2_origin = new Vector2d(sp.pos2_origin);
                nsp.pos3 = new Vector3d(sp.pos3);
                nsp.pos3_origin = new Vector3d(sp.pos3_origin);
                nsp.speed = sp.speed;
                ns.strokePoints.Add(nsp); // deep copy
                ns.speedRatios.Add(speedRatios[i]);
                ns.gradientChanges.Add(gradientChanges[i]);
            }//
            ns.hostSketchObject = this.hostSketchObject;
            ns.vanishingDir = this.vanishingDir;
            ns.confidentVanishingScores = new List<double>();
            foreach (var x in confidentVanishingScores)
            {
                ns.confidentVanishingScores.Add(x);
            }//
            ns.vanishingDirPoints = new List<StrokePoint>();
            foreach (var x in this.vanishingDirPoints)
            {
                // Each vanishing point is rebuilt from its 2D position alone.
                ns.vanishingDirPoints.Add(new StrokePoint(x.pos2));
            }
            ns.confidentVanishingDirs = new List<int>();
            foreach (var x in this.confidentVanishingDirs)
            {
                ns.confidentVanishingDirs.Add(x);
            }

            ns.splitIndex = new List<int>();
            ns.splitStrokeVanishingDirs = new List<int>();
            ns.splitStrokeRegressionLines = new List<LineSegment2>();
            ns.splitStrokeVanishingDirProb = new List<double[]>();

            // When the two split lists differ in length the copy stops here, with empty split
            // lists and regressLine left unset on the new stroke.
            if (this.splitStrokeVanishingDirs.Count != this.splitStrokeRegressionLines.Count)
            {
                Console.WriteLine("not matched vanishing lines");
                return ns;
            }

            for (int i = 0; i < splitIndex.Count; i++)
            {
                ns.splitIndex.Add(splitIndex[i]);
            }//

            for (int i = 0; i < this.splitStrokeVanishingDirs.Count; i++)
            {
                ns.splitStrokeVanishingDirs.Add(this.splitStrokeVanishingDirs[i]);
                ns.splitStrokeRegressionLines.Add(this.splitStrokeRegressionLines[i].Clone() as LineSegment2);

                // A fresh array per entry, so editing the copy's probabilities does not reach this
                // stroke's arrays.
                double[] prob = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    prob[k] = splitStrokeVanishingDirProb[i][k];
                }
                ns.splitStrokeVanishingDirProb.Add(prob);
            }//

            // Without any split regression line the stroke's own line is copied.
            ns.regressLine = ns.splitStrokeRegressionLines.Count > 0 ? ns.splitStrokeRegressionLines[0] : this.regressLine?.Clone() as LineSegment2;

            return ns;
        }

        /// <summary>
        /// Copies points, mesh and split data into new lists. hostSketchObject is shared, not
        /// duplicated. As in SubStroke, regressLine is taken from the first split line, or copied
        /// from the stroke's own when there is none.
        /// </summary>
        public object Clone()
        {
            // Unlike SubStroke, the mesh lists, origin vertices and colour are carried over, so
            // the clone can be drawn without a rebuild; contacts, strokeContacts and the points'
            // opacity and depth are not.
            MeshStroke ns = new MeshStroke();

            ns.size2 = this.size2;
            ns.size3 = this.size3;
            ns.strokeStyle = this.strokeStyle;
            ns.strokePoints = new List<StrokePoint>();
            ns.color = this.color;

            foreach (StrokePoint sp in this.strokePoints)
            {
                StrokePoint nsp = new StrokePoint(sp.pos2);
                nsp.pos2_origin = new Vector2d(sp.pos2_origin);
                nsp.pos3 = new Vector3d(sp.pos3);
                nsp.pos3_origin = new Vector3d(sp.pos3_origin);
                nsp.speed = sp.speed;
                ns.strokePoints.Add(nsp); // deep copy
            }//
            ns.meshFaceIndex = new List<int>();
            foreach (var x in this.meshFaceIndex)
            {
                ns.meshFaceIndex.Add(x);
            }
            ns.meshVertices2 = new List<Vector2d>();
            foreach (var x in this.meshVertices2)
            {
                ns.meshVertices2.Add(x);
            }
            ns.meshVertices3 = new List<Vector3d>();
            foreach (var x in this.meshVertices3)
            {
                ns.meshVertices3.Add(x);
            }
            ns.meshVertices3_origin = new List<Vector3d>();
            foreach (var x in this.meshVertices3_origin)
            {
                ns.meshVertices3_origin.Add(x);
            }
            ns.opacity = this.opacity;
            ns.speedRatios = new List<double>();
            foreach (var x in this.speedRatios)
            {
                ns.speedRatios.Add(x);
            }
            ns.gradientChanges = new List<double>();
            foreach (var x in this.gradientChanges)
            {
                ns.gradientChanges.Add(x);
            }

            ns.hostSketchObject = this.hostSketchObject;
            ns.vanishingDir = this.vanishingDir;
            ns.confidentVanishingScores = new List<double>();
            foreach (var x in confidentVanishingScores)
            {
                ns.confidentVanishingScores.Add(x);
            }//
            ns.vanishingDirPoints = new List<StrokePoint>();
            foreach (var x in this.vanishingDirPoints)
            {
                ns.vanishingDirPoints.Add(new StrokePoint(x.pos2));
            }
            ns.confidentVanishingDirs = new List<int>();
            foreach (var x in this.confidentVanishingDirs)
            {
                ns.confidentVanishingDirs.Add(x);
            }
            ns.splitIndex = new List<int>();
            ns.splitStrokeVanishingDirs = new List<int>();
            ns.splitStrokeRegressionLines = new List<LineSegment2>();
            ns.splitStrokeVanishingDirProb = new List<double[]>();

            // Same early exit as SubStroke when the split lists differ in length; everything
            // copied above stays in the clone.
            if (this.splitStrokeVanishingDirs.Count != this.splitStrokeRegressionLines.Count)
            {
                Console.WriteLine("not matched vanishing lines");
                return ns;
            }
            for (int i = 0; i < this.splitIndex.Count; i++)
            {
                ns.splitIndex.Add(this.splitIndex[i]);
            }//

            for (int i = 0; i < this.splitStrokeVanishingDirs.Count; i++)
            {
                ns.splitStrokeVanishingDirs.Add(this.splitStrokeVanishingDirs[i]);
                ns.splitStrokeRegressionLines.Add(this.splitStrokeRegressionLines[i].Clone() as LineSegment2);

                double[] prob = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    prob[k] = splitStrokeVanishingDirProb[i][k];
                }
                ns.splitStrokeVanishingDirProb.Add(prob);
            }

            ns.regressLine = ns.splitStrokeRegressionLines.Count > 0 ? ns.splitStrokeRegressionLines[0] : this.regressLine?.Clone() as LineSegment2;

            return ns;
        }

        /// <summary>
        /// Builds a quad ribbon where each point has its own half-width and opacity; sizes and
        /// opacities need one entry per point, and sizes[0] sets size2 and size3 for later
        /// rebuilds. Example: sizes 2 and 4 at points (0,0) and (10,0) give vertices (0,2), (0,-2),
        /// (10,4), (10,-4) and one quad 0-1-3-2.
        /// </summary>
        public MeshStroke(List<Vector2d> points, List<float> sizes, List<byte> opacities)
        {
            this.strokePoints = new List<StrokePoint>();
            int n = points.Count;
            for (int i = 0; i < n; i++)
            {
                StrokePoint sp = new StrokePoint(points[i]);
                sp.opacity = opacities[i];
                sp.size = sizes[i];
                this.strokePoints.Add(sp);
            }

            this.size2 = sizes[0];
            this.size3 = this.size2 / div;

            for (int i = 0; i < n; i++)
            {
                int last = i - 1 >= 0 ? i - 1 : i;
                int next = i + 1 < n ? i + 1 : i;
                Vector2d p0 = points[last];
                Vector2d p1 = points[next];
                Vector2d p = points[i];

                Vector2d tan = (p1 - p0).Normalize();
                Vector2d biTan = new Vector2d(-tan.y, tan.x).Normalize();

                this.meshVertices2.Add(p + sizes[i] * biTan);
                this.meshVertices2.Add(p - sizes[i] * biTan);
            }//

            // Four indices per segment, so a stroke built here pairs with the quad draw methods.
            int j = 0;
            int vId = 0;
            while (j < n - 1)
            {
                // quad mesh
                this.meshFaceIndex.Add(vId);
                this.meshFaceIndex.Add(vId + 1);
                this.meshFaceIndex.Add(vId + 3);
                this.meshFaceIndex.Add(vId + 2);
                j++;
                vId += 2;
            }
            this.RectLineRegression();
        }

        #region 2D and 3D plane

        /// <summary>
        /// Applies T to the current 3D vertices in place, so successive calls compound; stroke
        /// points and the 2D mesh are left as they are.
        /// </summary>
        public void Transform(Matrix4d T)
        {
            for (int i = 0; i < this.meshVertices3.Count; i++)
            {
                // The vertex is lifted to homogeneous form with w = 1 so the translation part of T
                // applies.
                this.meshVertices3[i] = (T * new Vector4d(this.meshVertices3[i], 1.0)).XYZ();
            }
        }

        /// <summary>
        /// Sets the 3D vertices to T applied to the stored origin copy, so each call replaces the
        /// previous transform instead of compounding: calling with T1 and then T2 leaves T2 ×
        /// origin. The origin copy is taken from the current vertices only on first use.
        /// </summary>
        public void Transform_from_origin(Matrix4d T)
        {
            // Later calls need the origin list to hold at least as many entries as meshVertices3,
            // since it is not refreshed here when the vertex count changes.
            if (this.meshVertices3_origin.Count == 0)
            {
                for (int i = 0; i < this.meshVertices3.Count; i++)
                {
                    meshVertices3_origin.Add(new Vector3d(this.meshVertices3[i]));
                }
            }

            for (int i = 0; i < this.meshVertices3.Count; i++)
            {
                this.meshVertices3[i] = (T * new Vector4d(this.meshVertices3_origin[i], 1.0)).XYZ();
            }

            // Split lines without u3 are skipped, matching Transform_to_origin.
            foreach (var x in splitStrokeRegressionLines)
            {
                if (x.u3 == null)
                {
                    continue;
                }
                x.u3.Transform_from_origin(T);
                x.v3.Transform_from_origin(T);
            }
        }

        /// <summary>
        /// Writes T applied to the current 3D vertices into the origin list and moves the stroke
        /// points, vanishing points and split lines into their origin form as well; a later
        /// Transform_from_origin starts from these values.
        /// </summary>
        public void Transform_to_origin(Matrix4d T)
        {
            // Rebuilt when empty or out of step with the vertex count, so the index-by-index write
            // below stays in range.
            if (this.meshVertices3_origin.Count == 0 || this.meshVertices3_origin.Count != this.meshVertices3.Count)
            {
                this.meshVertices3_origin = new List<Vector3d>();
                for (int i = 0; i < this.meshVertices3.Count; i++)
                {
                    meshVertices3_origin.Add(new Vector3d(this.meshVertices3[i]));
                }
            }

            for (int i = 0; i < this.meshVertices3.Count; i++)
            {
                this.meshVertices3_origin[i] = (T * new Vector4d(this.meshVertices3[i], 1.0)).XYZ();
            }

            foreach (var x in strokePoints)
            {
                x.Transform_to_origin(T);
            }

            foreach (var x in vanishingDirPoints)
            {
                x.Transform_to_origin(T);
            }

            foreach (var x in splitStrokeRegressionLines)
            {
                // Split lines may lack 3D endpoints. Those are skipped here, as in
                // Transform_from_origin.
                if (x.u3 == null)
                {
                    continue;
                }
                x.u3.Transform_to_origin(T);
                x.v3.Transform_to_origin(T);
            }
        }

        /// <summary>
        /// Moves all 3D data by T and reprojects it to 2D through camera. With reset, positions
        /// come from their origin copies and ChangeStrokeStyle(0) regenerates both vertex lists and
        /// the caps; without reset, the existing 3D vertices are transformed in place.
        /// </summary>
        public void TransformMeshStroke(bool reset, Matrix4d T, VPCamera camera)
        {
            foreach (StrokePoint sp in strokePoints)
            {
                if (reset)
                {
                    sp.Transform_from_origin(T);
                }
                else
                {
                    sp.Transform(T);
                }

                // The 2D position is replaced by the projection of the new 3D position, so any
                // separate 2D edit is overwritten.
                sp.pos2 = camera.Project(sp.pos3.x, sp.pos3.y, sp.pos3.z).ToVector2d();
            }//

            foreach (StrokePoint sp in vanishingDirPoints)
            {
                if (reset)
                {
                    sp.Transform_from_origin(T);
                }
                else
                {
                    sp.Transform(T);
                }

                sp.pos2 = camera.Project(sp.pos3.x, sp.pos3.y, sp.pos3.z).ToVector2d();
            }

            if (reset)
            {
                // The argument is the rebuild tag, not the style; 0 rebuilds both the 2D and the
                // 3D lists.
                this.ChangeStrokeStyle(0);
            }
            else
            {
                Transform(T);
            }

            // meshVertices2 needs at least as many entries as meshVertices3; each 2D vertex is
            // overwritten by the projection of the 3D vertex at the same index, so the shared face
            // list keeps addressing matching vertices.
            for (int i = 0; i < this.meshVertices3.Count; i++)
            {
                meshVertices2[i] = camera.Project(meshVertices3[i].x, meshVertices3[i].y, meshVertices3[i].z).ToVector2d();
            }//

            // Here every split line needs u3 and v3 set, since both are used without a null check.
            foreach (var x in splitStrokeRegressionLines)
            {
                if (reset)
                {
                    x.u3.Transform_from_origin(T);
                    x.v3.Transform_from_origin(T);
                }
                else
                {
                    x.u3.Transform(T);
                    x.v3.Transform(T);
                }

                x.u.pos = camera.Project(x.u3.pos.x, x.u3.pos.y, x.u3.pos.z).ToVector2d();
                x.v.pos = camera.Project(x.v3.pos.x, x.v3.pos.y, x.v3.pos.z).ToVector2d();
            }//
        }

        #endregion

        #region contacts

        /// <summary>
        /// List.Contains uses the contact's equality, so adding an equal contact twice keeps a
        /// single entry.
        /// </summary>
        public void AddContacts(SketchContact contact)
        {
            if (this.contacts.Contains(contact))
            {
                return;
            }
            this.contacts.Add(contact);
        }

        #endregion

        /// <summary>
        /// Replaces the points with plain 2D stroke points; the mesh lists are not touched, so a
        /// builder has to run before the mesh matches.
        /// </summary>
        public void Create(List<Vector2d> points)
        {
            this.strokePoints = new List<StrokePoint>();
            foreach (Vector2d p in points)
            {
                this.strokePoints.Add(new StrokePoint(p));
            }
        }

        /// <summary>
        /// Adds a cap triangle at each end of the 2D ribbon. The head vertex is prepended half the
        /// first pair's spacing beyond that pair's midpoint, away from the rest of the stroke; the
        /// tail vertex is appended a full spacing beyond the last pair. Example for a stroke along
        /// +x with pairs (0,2), (0,-2) and (20,2), (20,-2): head (-2,0), tail (24,0). Needs at
        /// least two vertices in the two-per-point layout.
        /// </summary>
        public void AddHeadTail2D()
        {
            Vector2d last = meshVertices2[1];
            Vector2d first = meshVertices2[0];

            Vector2d tan = (last - first).Normalize();
            double length = (last - first).Length();
            Vector2d biTan = new Vector2d(-tan.y, tan.x).Normalize();

            biTan = -1 * biTan;
            Vector2d center = (last + first) / 2.0;

            Vector2d firstExtend = center + biTan * length / 2.0;

            // Prepending shifts every existing vertex index by one, hence the increment loop below
            // for all faces after the new one.
            meshVertices2.Insert(0, firstExtend);

            // Inserted in reverse so the list starts 0, 1, 2: the cap vertex and the old first
            // pair, now at indices 1 and 2.
            meshFaceIndex.Insert(0, 2);
            meshFaceIndex.Insert(0, 1);
            meshFaceIndex.Insert(0, 0);

            // Starts at 3 to skip the cap triangle just inserted.
            for (int i = 3; i < meshFaceIndex.Count; i++)
            {
                meshFaceIndex[i]++;
            }

            StrokePoint fh = new StrokePoint(firstExtend);
            fh.opacity = 255;

            // nv counts the prepended vertex, so nv - 1 and nv - 2 are the last pair and the new
            // tail vertex gets index nv.
            int nv = meshVertices2.Count;

            last = meshVertices2[nv - 1];
            first = meshVertices2[nv - 2];

            tan = (last - first).Normalize();
            length = (last - first).Length();
            biTan = new Vector2d(-tan.y, tan.x).Normalize();
            center = (last + first) / 2.0;

            Vector2d lastExtend = center + biTan * length;
            meshVertices2.Add(lastExtend);

            // The tail triangle joins the new vertex nv to the last pair.
            AddTriFace(nv, nv - 1, nv - 2);

            StrokePoint lh = new StrokePoint(lastExtend);
            lh.opacity = 255;
        }

        /// <summary>
        /// Adds the 3D cap vertices at the same list positions as AddHeadTail2D, one prepended and
        /// one appended, so meshVertices3 lines up with the shifted face list. Returns without
        /// change when no host plane exists and adds no faces of its own.
        /// </summary>
        public void AddHeadTail3D()
        {
            if (this.hostSketchObject == null || this.hostSketchObject.hostPlane == null)
            {
                return;
            }

            Vector3d last = meshVertices3[1];
            Vector3d first = meshVertices3[0];
            Vector3d tan = (last - first).Normalize();
            double length = (last - first).Length();
            // tan × normal here and normal × tan for the tail point the two offsets in opposite
            // directions, as the sign flip does for the 2D head.
            Vector3d biTan = tan.Cross(this.hostSketchObject.hostPlane.normal).Normalize();

            Vector3d center = (last + first) / 2.0;
            Vector3d firstExtend = center + biTan * length / 2.0;
            meshVertices3.Insert(0, firstExtend);

            int nv = meshVertices3.Count;

            last = meshVertices3[nv - 1];
            first = meshVertices3[nv - 2];
            tan = (last - first).Normalize();
            length = (last - first).Length();
            biTan = this.hostSketchObject.hostPlane.normal.Cross(tan).Normalize();
            center = (last + first) / 2.0;
            Vector3d lastExtend = center + biTan * length;
            meshVertices3.Add(lastExtend);
        }

        /// <summary>
        /// Builds a stroke from sampled spline points using caller-supplied normals instead of
        /// tangents from neighbours; splineNormals needs one entry per point. Produces the
        /// two-triangle layout without caps, then runs the line fits.
        /// </summary>
        public static MeshStroke ConstructFromSpline(List<Vector2d> splinePoints, List<Vector2d> splineNormals, float size, System.Drawing.Color color)
        {
            var ms = new MeshStroke();
            ms.NewStroke(size, color);

            // construct from spline
            ms.meshVertices2.Clear();
            ms.meshFaceIndex.Clear();
            ms.Create(splinePoints);

            int n = splinePoints.Count;
            for (int i = 0; i < n; i++)
            {
                var p = splinePoints[i];
                // Normalised so the offset is exactly size2 whatever the supplied normal's length.
                var normal = splineNormals[i].Normalize();

                ms.meshVertices2.Add(p + ms.size2 * normal);
                ms.meshVertices2.Add(p - ms.size2 * normal);
            }//

            // tri mesh
            int j = 0;
            int vId = 0;
            while (j < n - 1)
            {
                ms.meshFaceIndex.Add(vId);
                ms.meshFaceIndex.Add(vId + 1);
                ms.meshFaceIndex.Add(vId + 3);
                ms.meshFaceIndex.Add(vId);
                ms.meshFaceIndex.Add(vId + 3);
                ms.meshFaceIndex.Add(vId + 2);
                j++;
                vId += 2;
            }
            ms.RectLineRegression();

            return ms;
        }

        /// <summary>
        /// Two points are the minimum for one mesh segment, so a one-point stroke counts as empty.
        /// </summary>
        public bool IsEmpty()
        {
            return this.strokePoints.Count < 2;
        }

        /// <summary>
        /// size3 follows from size2 through div, as in the constructors.
        /// </summary>
        public void NewStroke(float size, System.Drawing.Color c)
        {
            size2 = size;
            size3 = size / div;
            this.color = c;
        }

        /// <summary>
        /// Extends the triangle ribbon by one point at a time. The first point is only stored; the
        /// second creates both pairs and two triangles; each later point adds one pair and two
        /// triangles. Side offsets use only the newest segment's direction, and earlier vertices
        /// are not revised.
        /// </summary>
        public void AddPoint_tri(Vector2d v)
        {
            int nv = this.meshVertices2.Count;
            if (this.strokePoints.Count == 0)
            {
                this.strokePoints.Add(new StrokePoint(v));
                return;
            }

            if (this.strokePoints.Count == 1)
            {
                Vector2d last = this.strokePoints[0].pos2;
                Vector2d tan = (v - last).Normalize();
                // This quarter turn is (y, -x), the opposite of the builders' (-y, x), so the +
                // vertex here lies on the other side.
                Vector2d biTan = new Vector2d(tan.y, -tan.x);

                Vector2d last1 = last + biTan * size2;
                Vector2d last2 = last - biTan * size2;

                Vector2d curr1 = v + biTan * size2;
                Vector2d curr2 = v - biTan * size2;

                this.meshVertices2.Add(last1);
                this.meshVertices2.Add(last2);
                this.meshVertices2.Add(curr1);
                this.meshVertices2.Add(curr2);

                // With an empty vertex list nv is 0, giving faces 0-1-3 and 0-3-2.
                this.meshFaceIndex.Add(nv);
                this.meshFaceIndex.Add(nv + 1);
                this.meshFaceIndex.Add(nv + 3);
                this.meshFaceIndex.Add(nv);
                this.meshFaceIndex.Add(nv + 3);
                this.meshFaceIndex.Add(nv + 2);
            }
            else
            {
                Vector2d last = this.strokePoints[this.strokePoints.Count - 1].pos2;
                Vector2d tan = (v - last).Normalize();
                Vector2d biTan = new Vector2d(tan.y, -tan.x);

                Vector2d lastLast = this.meshVertices2[nv - 2];
                Vector2d lastCurr = this.meshVertices2[nv - 1];

                Vector2d curr1 = v + biTan * size2;
                Vector2d curr2 = v - biTan * size2;

                this.meshVertices2.Add(curr1);
                this.meshVertices2.Add(curr2);

                // Joins the new pair (nv, nv+1) to the previous pair (nv-2, nv-1), using the
                // same two-triangle pattern as the full builders.
                this.meshFaceIndex.Add(nv - 2);
                this.meshFaceIndex.Add(nv - 1);
                this.meshFaceIndex.Add(nv + 1);
                this.meshFaceIndex.Add(nv - 2);
                this.meshFaceIndex.Add(nv + 1);
                this.meshFaceIndex.Add(nv);
            }

            this.strokePoints.Add(new StrokePoint(v));
        }

        /// <summary>
        /// Same incremental growth as AddPoint_tri but writes one quad of four indices per segment,
        /// for the quad draw methods; calling both on one stroke would mix three- and four-index
        /// faces.
        /// </summary>
        public void AddPoint(Vector2d v)
        {
            int nv = this.meshVertices2.Count;
            // before add any point, return
            if (this.strokePoints.Count == 0)
            {
                this.strokePoints.Add(new StrokePoint(v));
                return;
            }

            if (this.strokePoints.Count == 1)
            {
                Vector2d last = this.strokePoints[0].pos2;
                Vector2d tan = (v - last).Normalize();
                Vector2d biTan = new Vector2d(tan.y, -tan.x);

                Vector2d last1 = last + biTan * this.size2;
                Vector2d last2 = last - biTan * this.size2;

                Vector2d curr1 = v + biTan * this.size2;
                Vector2d curr2 = v - biTan * this.size2;

                this.meshVertices2.Add(last1);
                this.meshVertices2.Add(last2);
                this.meshVertices2.Add(curr1);
                this.meshVertices2.Add(curr2);

                // With nv at 0 this is the quad 0-1-3-2, walking around the first segment.
                this.meshFaceIndex.Add(nv);
                this.meshFaceIndex.Add(nv + 1);
                this.meshFaceIndex.Add(nv + 3);
                this.meshFaceIndex.Add(nv + 2);
            }
            else
            {
                Vector2d last = this.strokePoints[this.strokePoints.Count - 1].pos2;
                Vector2d tan = (v - last).Normalize();
                Vector2d biTan = new Vector2d(tan.y, -tan.x);

                Vector2d lastLast = this.meshVertices2[nv - 2];
                Vector2d lastCurr = this.meshVertices2[nv - 1];

                Vector2d curr1 = v + biTan * this.size2;
                Vector2d curr2 = v - biTan * this.size2;

                this.meshVertices2.Add(curr1);
                this.meshVertices2.Add(curr2);

                // Previous pair nv - 2, nv - 1 and new pair nv, nv + 1, walked in the same order
                // as the quad builders.
                this.meshFaceIndex.Add(nv - 2);
                this.meshFaceIndex.Add(nv - 1);
                this.meshFaceIndex.Add(nv + 1);
                this.meshFaceIndex.Add(nv);
            }

            this.strokePoints.Add(new StrokePoint(v));
        }

        /// <summary>
        /// Sum of segment lengths between consecutive 2D points; 0 for fewer than two points.
        /// Example: (0,0), (3,4), (3,10) give 5 + 6 = 11.
        /// </summary>
        public double Get2DLength()
        {
            int n = this.strokePoints.Count;

            double length = 0;
            for (int i = 0; i < n - 1; i++)
            {
                var pi = strokePoints[i].pos2;
                var pii = strokePoints[i + 1].pos2;
                length += (pi - pii).Length();
            }
            return length; ;
        }

        /// <summary>
        /// Same sum taken over the 3D positions.
        /// </summary>
        public double Get3DLength()
        {
            int n = this.strokePoints.Count;

            double length = 0;
            for (int i = 0; i < n - 1; i++)
            {
                var pi = strokePoints[i].pos3;
                var pii = strokePoints[i + 1].pos3;
                length += (pi - pii).Length();
            }
            return length; ;
        }

        /// <summary>
        /// Builds a fresh list of 2D positions in point order; LineRegression hands it to
        /// LineOptimizer.
        /// </summary>
        public List<Vector2d> Get2DPoints()
        {
            List<Vector2d> points = new List<Vector2d>();
            foreach (var pt in strokePoints)
            {
                points.Add(pt.pos2);
            }//
            return points;
        }

        /// <summary>
        /// Fresh list of 3D positions in point order.
        /// </summary>
        public List<Vector3d> Get3DPoints()
        {
            List<Vector3d> points = new List<Vector3d>();
            foreach (var pt in strokePoints)
            {
                points.Add(pt.pos3);
            }//
            return points;
        }

        private void AddTriFace(int i, int j, int k)
        {
            meshFaceIndex.Add(i);
            meshFaceIndex.Add(j);
            meshFaceIndex.Add(k);
        }

        #region analysis

        /// <summary>
        /// Refreshes both bounding rectangles and the regression line; LineRegression sets
        /// regressLine as a side effect and its return becomes lineRegressionError.
        /// </summary>
        public void RectLineRegression()
        {
            ComputeAxisAlignedBoundRect();
            ComputePCABoudRect();
            this.lineRegressionError = LineRegression();
        }

        /// <summary>
        /// Axis-aligned box of the 2D points, corners listed from (min.x, min.y) through (max.x,
        /// min.y), (max.x, max.y) and (min.x, max.y). Example: points (1,5) and (4,2) give (1,2),
        /// (4,2), (4,5), (1,5). With no points the corners stay at the double extremes.
        /// </summary>
        private void ComputeAxisAlignedBoundRect()
        {
            Vector2d min = new Vector2d(double.MaxValue, double.MaxValue);
            Vector2d max = new Vector2d(double.MinValue, double.MinValue);

            foreach (StrokePoint sp in strokePoints)
            {
                max = Vector2d.Max(sp.pos2, max);
                min = Vector2d.Min(sp.pos2, min);
            }
            Vector2d v0 = min;
            Vector2d v1 = new Vector2d(max.x, min.y);
            Vector2d v2 = max;
            Vector2d v3 = new Vector2d(min.x, max.y);

            axisAlignedBoundRect = new Quad2D(new Point2(v0), new Point2(v1), new Point2(v2), new Point2(v3));
        }

        /// <summary>
        /// Finds the oriented bounding rectangle of the 2D points along their PCA axes.
        /// alglib.pcabuildbasis returns the basis vectors as columns of v in order of decreasing
        /// variance, so e0 is the principal direction. Points are projected onto e0 and e1 relative
        /// to the first point; the midpoint of each projection range moves the centre, and half the
        /// range gives the half-extent.
        /// </summary>
        private void ComputePCABoudRect()
        {
            int n = strokePoints.Count;
            int m = 2;

            double[,] X = new double[n, m];

            int i = 0;
            foreach (StrokePoint sp in strokePoints)
            {
                X[i, 0] = sp.pos2.x;
                X[i, 1] = sp.pos2.y;
                i++;
            }

            int info;
            double[] s;
            double[,] v;

            alglib.pcabuildbasis(X, n, m, out info, out s, out v);

            // Column 0 of v gives e0 and column 1 gives e1.
            Vector2d e0 = new Vector2d(v[0, 0], v[1, 0]).Normalize();
            Vector2d e1 = new Vector2d(v[0, 1], v[1, 1]).Normalize();

            principalDir = e0;

            double max0 = double.MinValue;
            double max1 = double.MinValue;
            double min0 = double.MaxValue;
            double min1 = double.MaxValue;
            // Projections are measured from the first point rather than the mean, which is why the
            // centre is moved by the midpoints of the ranges afterwards.
            Vector2d pc = strokePoints[0].pos2;

            int j = 0;
            for (int k = 0; k < n; k++)
            {
                Vector2d xy = new Vector2d(X[k, 0], X[k, 1]);
                double p0 = (xy - pc).Dot(e0);
                double p1 = (xy - pc).Dot(e1);
                if (max0 < p0) max0 = p0;
                if (min0 > p0) min0 = p0;
                if (max1 < p1) max1 = p1;
                if (min1 > p1) min1 = p1;
                j += 3;
            }

            // Example: projections on e0 from -2 to 10 give a centre offset of 4 and a half-extent
            // of 6, so the rectangle reaches 6 each way from a point 4 along e0 from the first
            // point.
            double cx0 = (max0 + min0) / 2;
            double sx0 = (max0 - min0) / 2;
            double cx1 = (max1 + min1) / 2;
            double sx1 = (max1 - min1) / 2;
            Vector2d dc = cx0 * e0 + cx1 * e1;
            pc = pc + dc;
            Vector2d dxy = new Vector2d(sx0, sx1);

            Matrix2d axes = new Matrix2d(e0, e1);

            // Corners in the order (-,-), (+,-), (+,+), (-,+) in the e0/e1 frame.
            Vector2d a0 = pc + axes * new Vector2d(-sx0, -sx1);
            Vector2d b0 = pc + axes * new Vector2d(sx0, -sx1);
            Vector2d c0 = pc + axes * new Vector2d(sx0, sx1);
            Vector2d d0 = pc + axes * new Vector2d(-sx0, sx1);

            pcaBoundRect = new Quad2D(new Point2(a0), new Point2(b0), new Point2(c0), new Point2(d0));
        }

        /// <summary>
        /// Fits a line to the 2D points and sets regressLine to the segment between the extreme
        /// projections onto it. A least-squares y-on-x fit seeds LineOptimizer, and its result is
        /// kept when the projected span is above Utils.thresh and under twice the first-to-last
        /// distance. Otherwise the first and last points form the line and the error is the sum of
        /// point distances to it. Returns double.MaxValue with fewer than two points, leaving
        /// regressLine unchanged.
        /// </summary>
        public double LineRegression()
        {
            if (strokePoints.Count < 2)
            {
                return double.MaxValue;
            }

            // specify input
            int n = strokePoints.Count;
            // One input variable: column 0 holds x and the last column holds the y target, the
            // layout alglib.lrbuild expects.
            int m = 1;
            double[,] X = new double[n, m + 1];

            int i = 0;
            foreach (StrokePoint sp in strokePoints)
            {
                X[i, 0] = sp.pos2.x;
                X[i, 1] = sp.pos2.y;
                i++;
            }

            // linear regression
            int info;
            alglib.linearmodel lm;
            alglib.lrreport rep;

            alglib.lrbuild(X, n, m, out info, out lm, out rep);

            double d0, d1;

            // An info of 1 is alglib's success code; any other value goes straight to the
            // start-end fallback below.
            if (info == 1)
            {
                double[] c;
                // lrunpack puts the x coefficient in c[0] and the constant in c[1], so the seed
                // passed on is the line k·x - y + b = 0.
                alglib.lrunpack(lm, out c, out m);

                //line: c[0]x + c[1]y + c[2] = 0
                // fixed c[1]=-1, c[0]x - y + c[2] = 0
                double k = c[0];
                double b = c[1];
                double lineThirdParam = 0.0;

                LineOptimizer opt = new LineOptimizer();
                opt.Init(this.Get2DPoints(), new double[] { k, -1, b });
                var pars = opt.Optimize();
                // From here k and b hold the x and y coefficients and lineThirdParam the constant;
                // the code below reads the line as k·x + b·y + lineThirdParam = 0.
                k = pars[0];
                b = pars[1];
                lineThirdParam = pars[2];

                var error = opt.GetFittingError(pars);

                // With both coefficients zero there is no line to project onto, so this case
                // throws rather than falling back.
                if (k == 0 && b == 0)
                {
                    throw new System.ArgumentException("line regression failed!");
                }

                // project
                // foot of the point
                Vector2d cp = new Vector2d(0, -lineThirdParam / b);
                
                // cp is where the line crosses x = 0; a line with b = 0 is vertical and never
                // crosses it, so its crossing with y = 0 is used instead. Example: 2x + 0y - 6 = 0
                // gives cp = (3, 0).
                if (b == 0)
                {
                    cp = new Vector2d(-lineThirdParam / k, 0);
                }

                // (-b, k) is perpendicular to the normal (k, b), so it runs along the line; t is
                // each point's signed position along it from cp, and p2 and p3 record the largest
                // and the smallest.
                Vector2d dir = new Vector2d(-b, k).Normalize();
                d0 = double.MaxValue; // min
                d1 = double.MinValue; // max

                Vector2d p2 = new Vector2d();
                Vector2d p3 = new Vector2d();
                foreach (StrokePoint sp in strokePoints)
                {
                    double t = (sp.pos2 - cp).Dot(dir);
                    if (t > d1)
                    {
                        d1 = t;
                        p2 = cp + dir * t;
                    }

                    if (t < d0)
                    {
                        d0 = t;
                        p3 = cp + dir * t;
                    }
                }

                // Chord from first to last point; the accepted span must stay under twice this, so
                // a chord of 50 allows a span up to 100.
                double len = (strokePoints[0].pos2 - strokePoints[strokePoints.Count - 1].pos2).Length();

                double projectLen = (p2 - p3).Length();
                len = len * 2.0;

                // A span at or below Utils.thresh, or at or above the doubled chord, falls through
                // to the start-end line.
                if (projectLen > Utils.thresh && projectLen < len)
                {
                    regressLine = new LineSegment2(new Point2(p2), new Point2(p3));
                    return error;
                }
            }

            // Reached when alglib reports failure or the optimised span is rejected.
            Console.WriteLine("line regression failed, will use start - end points");
            regressLine = new LineSegment2(new Point2(strokePoints[0].pos2), new Point2(strokePoints[strokePoints.Count - 1].pos2));

            {
                double errorSum = 0;

                foreach (StrokePoint sp in strokePoints)
                {
                    Vector2d foot = Utils.FindPointTolineFootPrint(sp.pos2, regressLine.u.pos, regressLine.v.pos);
                    errorSum += (foot - sp.pos2).Length();
                }
                return errorSum;
            }
        }

        /// <summary>
        /// Snaps a nearly straight stroke onto a line through its first point in the direction
        /// axes[splitStrokeVanishingDirs[0]]. Does nothing when there are several split lines, or
        /// when the regression error is NaN or above 2% of the 2D length, which is 4 for a stroke
        /// 200 long. splitStrokeVanishingDirs needs at least one entry to get past the checks.
        /// </summary>
        public void TryRectifyToLine(Vector2d[] axes)
        {
            if (this.splitStrokeRegressionLines.Count > 1)
            {
                return;
            }

            if (this.regressLine == null)
            {
                // A fit runs only when no line exists yet; otherwise the stored
                // lineRegressionError is used as it is.
                this.lineRegressionError = this.LineRegression();
            }

            var thres = 0.02 * Get2DLength();

            if (double.IsNaN(this.lineRegressionError) || Math.Abs(this.lineRegressionError) > thres)
            {
                return;
            }

            Vector2d dir = axes[splitStrokeVanishingDirs[0]];
            Vector2d start = strokePoints[0].pos2;
            // end only fixes the direction for the foot computations; its distance from start is
            // the current regression line's length.
            Vector2d end = start + dir * (this.regressLine.u.pos - this.regressLine.v.pos).Length();

            Vector2d u = Utils.FindPointTolineFootPrint(strokePoints[0].pos2, start, end);
            Vector2d v = Utils.FindPointTolineFootPrint(strokePoints[strokePoints.Count - 1].pos2, start, end);

            // regressLine is re-anchored to the feet of the first and last points before the NaN
            // check, so it changes even when the points are kept.
            this.regressLine.u = new Point2(u);
            this.regressLine.v = new Point2(v);

            List<StrokePoint> foots = new List<StrokePoint>();
            bool isNaN = false;
            // Each new stroke point is built from its foot alone; no other field of the old point
            // is carried across.
            foreach (StrokePoint pt2 in strokePoints)
            {
                Vector2d foot = Utils.FindPointTolineFootPrint(pt2.pos2, regressLine.u.pos, regressLine.v.pos);
                foots.Add(new StrokePoint(foot));

                if (double.IsNaN(foot.x) || double.IsNaN(foot.y))
                {
                    isNaN = true;
                }
            }

            // All or nothing: a single NaN foot keeps every old point. The log line reads
            // hostSketchObject, which then has to be set.
            if (!isNaN)
            {
                strokePoints = foots;
            }
            else
            {
                Console.WriteLine("NaN in @TryRectifyToLine" + this.hostSketchObject.index);
            }
        }

        /// <summary>
        /// Same gate and snapping as the overload, but projects onto the existing regressLine
        /// without forcing its direction.
        /// </summary>
        public void TryRectifyToLine()
        {
            if (this.splitStrokeRegressionLines.Count > 1)
            {
                return;
            }

            if (this.regressLine == null)
            {
                this.lineRegressionError = this.LineRegression();
            }

            var thres = 0.02 * Get2DLength();

            if (double.IsNaN(this.lineRegressionError) || Math.Abs(this.lineRegressionError) > thres)
            {
                return;
            }

            List<StrokePoint> foots = new List<StrokePoint>();
            bool isNaN = false;
            foreach (StrokePoint pt2 in strokePoints)
            {
                Vector2d foot = Utils.FindPointTolineFootPrint(pt2.pos2, regressLine.u.pos, regressLine.v.pos);
                foots.Add(new StrokePoint(foot));

                if (double.IsNaN(foot.x) || double.IsNaN(foot.y))
                {
                    isNaN = true;
                }
            }

            if (!isNaN)
            {
                strokePoints = foots;
            }
            else
            {
                Console.WriteLine("NaN in @TryRectifyToLine" + this.hostSketchObject.index);
            }
        }

        /// <summary>
        /// Fits y = kx + b robustly with Accord's RANSAC and sets regressLine to the span of the
        /// points projected onto that line. The minimum sample is a third of the points, or, when
        /// that is under 4, half the points if that is over 3, else all of them: 30 points sample
        /// 10, 9 points sample 4, 6 points sample 6. If RANSAC yields no model, LineRegression runs
        /// instead.
        /// </summary>
        public void LineRegressionRANSAC()
        {
            int numPoint = this.strokePoints.Count;
            double[] targetX = new double[numPoint];
            double[] targetY = new double[numPoint];

            int ptIndex = 0;
            foreach (var pt in strokePoints)
            {
                targetX[ptIndex] = pt.pos2.x;
                targetY[ptIndex] = pt.pos2.y;
                ptIndex++;
            }//

            var target = new Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression();
            target.Regress(targetX, targetY);
            double[] targetOut = target.Compute(targetX);

            // We will create a RANSAC algorithm to estimate a SimpleLinearRegression

            int iterations = 1000;
            int inliers = numPoint / 3;
            if (inliers < 4)
            {
                inliers = numPoint / 2 > 3 ? numPoint / 2 : numPoint;
            }

            double probability = 0.95;
            // Compared with the squared vertical residual in Distances, so a point counts as an
            // inlier when its y error is under 1 in absolute value.
            double inlierThreshold = 1.0;

            var ransac = new Accord.MachineLearning.RANSAC<Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression>(inliers)
            {
                Probability = probability,
                Threshold = inlierThreshold,
                MaxEvaluations = iterations,

                Fitting = (int[] sample) =>
                {
                    // Start building a model only from the points in the sample
                    double[] sampleX = Accord.Math.Matrix.Submatrix(targetX, sample);
                    double[] sampleY = Accord.Math.Matrix.Submatrix(targetY, sample);

                    // Build the model using only those points
                    var r = new Accord.Statistics.Models.Regression.Linear
                        .SimpleLinearRegression();
                    r.Regress(sampleX, sampleY);

                    // Return the estimated model for the given points sample
                    return r;
                },

                Degenerate = (int[] sample) =>
                {
                    // No sample is rejected as degenerate, so a sample whose x values are all
                    // equal still reaches Regress.
                    return false;
                },

                Distances = (Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression r, double threshold) =>
                {
                    // Tests every point against the candidate model, not just the sample, and
                    // returns the indices whose squared y residual is under the threshold.
                    List<int> inliersList = new List<int>();
                    for (int i = 0; i < targetX.Length; i++)
                    {
                        double yhat = r.Compute(targetX[i]);
                        double error = yhat - targetY[i];

                        if (error * error < threshold)
                        {
                            inliersList.Add(i);
                        }
                    }
                    return inliersList.ToArray();
                }
            };

            // Estimate a new model using RANSAC
            int[] idx;
            // Compute takes the number of points and reports the inlier indices in idx; a null
            // model is handled as failure below.
            Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression ransacModel = ransac.Compute(numPoint, out idx);

            if (ransacModel == null)
            {
                Console.WriteLine("RANSAC failed. Please try again after adjusting its parameters.");
                LineRegression();
                return;
            }

            double k = ransacModel.Slope; // y = kx + b
            double b = ransacModel.Intercept;

            // line y = kx + b;
            Vector2d cp = new Vector2d(0, b);
            // cp is the y-intercept point and (1, k) the line direction; the extreme projections
            // below give the endpoints, as in LineRegression.
            Vector2d dir = new Vector2d(1, k).Normalize();

            double d0 = double.MaxValue; // min
            double d1 = double.MinValue; // max

            Vector2d p2 = new Vector2d();
            Vector2d p3 = new Vector2d();

            foreach (StrokePoint sp in strokePoints)
            {
                double t = (sp.pos2 - cp).Dot(dir);
                if (t > d1)
                {
                    d1 = t;
                    p2 = cp + dir * t;
                }

                if (t < d0)
                {
                    d0 = t;
                    p3 = cp + dir * t;
                }
            }

            regressLine = new LineSegment2(new Point2(p2), new Point2(p3));
        }

        #endregion

        #region Display

        /// <summary>
        /// Draws the 2D mesh as filled triangles in one solid colour, reading three indices per
        /// face, so it suits the triangle layout. Blending is set up for alpha, though the colour's
        /// alpha is 255.
        /// </summary>
        public void Draw2D(System.Drawing.Color c)
        {
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
            Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);		// Enable Blendind
            Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_TRIANGLES);
            // face
            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector2d p = this.meshVertices2[id1];
                Vector2d q = this.meshVertices2[id2];
                Vector2d r = this.meshVertices2[id3];

                Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
            }

            Tao.OpenGl.Gl.glEnd();


            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
        }

        /// <summary>
        /// Draws the raw 2D polyline: endpoints as points at alpha 192, then each segment at full
        /// alpha, both sized by size2. Point size and line width are set back to 1 afterwards.
        /// </summary>
        public void Draw2DLine(System.Drawing.Color c, float size = 2.0f)
        {
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 192);

            int n = this.strokePoints.Count;
            // An empty stroke draws nothing; a one-point stroke draws its point twice and no
            // segments.
            if (n < 1)
            {
                return;
            }//

            Tao.OpenGl.Gl.glPointSize(size2);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POINTS);
            Vector2d head = this.strokePoints[0].pos2;
            Vector2d last = this.strokePoints[n - 1].pos2;
            Tao.OpenGl.Gl.glVertex2d(head.x, head.y);
            Tao.OpenGl.Gl.glVertex2d(last.x, last.y);
            Tao.OpenGl.Gl.glEnd();

            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glLineWidth(size2);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);

            for (int i = 0; i < n - 1; i++)
            {
                Vector2d cur = this.strokePoints[i].pos2;
                Vector2d next = this.strokePoints[i + 1].pos2;
                Tao.OpenGl.Gl.glVertex2d(cur.x, cur.y);
                Tao.OpenGl.Gl.glVertex2d(next.x, next.y);
            }
            Tao.OpenGl.Gl.glEnd();

            Tao.OpenGl.Gl.glLineWidth(1);
            Tao.OpenGl.Gl.glPointSize(1);
        }

        /// <summary>
        /// Draws meshVertices3 in the triangle layout in one solid colour. GL_SAMPLES picks the
        /// path: with no multisample buffer it smooths polygons and blends by alpha, otherwise it
        /// turns on multisampling, and each branch undoes its own state at the end.
        /// </summary>
        public void Draw3DTriMesh(System.Drawing.Color c)
        {
            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);


            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);
                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
            }
            else
            {
                // The multisample branch also initialises GLUT and sets a display mode with
                // multisampling before enabling it.
                Tao.FreeGlut.Glut.glutInit();
                Tao.FreeGlut.Glut.glutInitDisplayMode(Tao.FreeGlut.Glut.GLUT_RGB | Tao.FreeGlut.Glut.GLUT_DOUBLE | Tao.FreeGlut.Glut.GLUT_DEPTH | Tao.FreeGlut.Glut.GLUT_MULTISAMPLE);

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST);

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_TRIANGLES);
            // face
            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector3d p = this.meshVertices3[id1];
                Vector3d q = this.meshVertices3[id2];
                Vector3d r = this.meshVertices3[id3];

                Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
            }

            Tao.OpenGl.Gl.glEnd();

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }
        }

        /// <summary>
        /// Outlines each triangle of the 3D mesh in the stroke colour, emitting every edge as its
        /// own line pair, so edges shared by two triangles are drawn twice.
        /// </summary>
        public void Draw3DWireframe()
        {
            System.Drawing.Color c = this.color;
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
            Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
            Tao.OpenGl.Gl.glLineWidth(1.0f);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);
            // face
            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector3d p = this.meshVertices3[id1];
                Vector3d q = this.meshVertices3[id2];
                Vector3d r = this.meshVertices3[id3];

                Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
            }

            Tao.OpenGl.Gl.glEnd();


            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
        }

        /// <summary>
        /// Fills the 2D triangle mesh with each face's alpha taken from the stroke point it belongs
        /// to, or with an opaque highlight colour. Draws nothing for strokes marked has3d.
        /// glPushAttrib and glPopAttrib restore the colour-buffer state, blending included, around
        /// the draw.
        /// </summary>
        public void DrawTriMeshShaded2D(System.Drawing.Color c, bool highlight)
        {
            if (this.has3d)
                return;
            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);
            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LIGHTING);

                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);

                // no depth test
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);


                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // hints
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_PERSPECTIVE_CORRECTION_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                // Maps face number to stroke point after AddHeadTail2D: face 0 is the head cap,
                // and faces 2k + 1 and 2k + 2 cover segment k. Example: i = 9 is face 3, and (3 -
                // 1) / 2 = 1 picks point 1. C# integer division turns (0 - 1) / 2 into 0, and the
                // tail cap is clamped to the last point.
                int ssId = (i / 3 - 1) / 2;

                if (ssId < 0)
                {
                    ssId = 0;
                }

                if (ssId >= this.strokePoints.Count)
                {
                    ssId = this.strokePoints.Count - 1;
                }

                StrokePoint ss = this.strokePoints[ssId];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector2d p = this.meshVertices2[id1];
                Vector2d q = this.meshVertices2[id2];
                Vector2d r = this.meshVertices2[id3];

                if (!highlight)
                {
                    Tao.OpenGl.Gl.glColor4ub(this.color.R, this.color.G, this.color.B, ss.opacity);
                }
                else
                {
                    Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);
                }
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);
                Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                Tao.OpenGl.Gl.glEnd();
            }

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// Draws the 2D triangle mesh with the texture picked by strokeStyle, in white so the
        /// texture colour shows, with alpha from each face's stroke point. Style 5 and styles with
        /// no case use the crayon texture.
        /// </summary>
        public void DrawTriMeshTextured2D()
        {
            if (this.has3d)
                return;

            uint textureId = SketchView.crayonTextureId;
            switch (this.strokeStyle)
            {
                case 5:
                    textureId = SketchView.crayonTextureId;
                    break;

                case 6:
                    textureId = SketchView.inkTextureId;
                    break;

                case 7:
                    textureId = SketchView.waterColorTextureId;
                    break;

                case 8:
                    textureId = SketchView.pencilTextureId;
                    break;

                case 9:
                    textureId = SketchView.charcoalTextureId;
                    break;
            }
            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);

            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LIGHTING);

                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);

                // no depth test
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);


                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // hints
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_PERSPECTIVE_CORRECTION_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_TEXTURE_2D);
            Tao.OpenGl.Gl.glBindTexture(Tao.OpenGl.Gl.GL_TEXTURE_2D, textureId);

            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                int ssId = (i / 3 - 1) / 2;

                if (ssId < 0)
                {
                    ssId = 0;
                }

                if (ssId >= this.strokePoints.Count)
                {
                    ssId = this.strokePoints.Count - 1;
                }

                StrokePoint ss = this.strokePoints[ssId];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector2d p = this.meshVertices2[id1];
                Vector2d q = this.meshVertices2[id2];
                Vector2d r = this.meshVertices2[id3];

                Tao.OpenGl.Gl.glColor4ub(255, 255, 255, ss.opacity);

                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);

                // i is a multiple of 3, so i % 2 follows the parity of the face number; after the
                // head cap, odd faces are the first triangle of a segment and even faces the
                // second, and each kind gets its own texture coordinates.
                if (i % 2 == 1)
                {
                    Tao.OpenGl.Gl.glTexCoord2d(0, 0);
                    Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                    Tao.OpenGl.Gl.glTexCoord2d(0, 1);
                    Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                    Tao.OpenGl.Gl.glTexCoord2d(1, 1);
                    Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                }
                else
                {
                    Tao.OpenGl.Gl.glTexCoord2d(0, 0);
                    Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                    Tao.OpenGl.Gl.glTexCoord2d(1, 1);
                    Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                    Tao.OpenGl.Gl.glTexCoord2d(1, 0);
                    Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                }

                Tao.OpenGl.Gl.glEnd();


            }

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_TEXTURE_2D);
            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// 3D counterpart of DrawTriMeshShaded2D for has3d strokes. With useOcclusion, a face's
        /// alpha is its point's depth scaled to 0–255, falling back to the point's opacity when
        /// that value is negative or 255 and above; without it, the opacity is used directly.
        /// </summary>
        public void DrawTriMeshShaded3D(bool highlight, System.Drawing.Color c, bool useOcclusion)
        {
            if (!this.has3d)
                return;

            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);
            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);


            // This path keeps the depth test on but stops depth writes, so faces are tested
            // against depth already in the buffer yet write none of their own.
            if (samples == 0)
            {
                // depth test
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_DEPTH_TEST);
                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // anti-aliasing
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);

                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST);

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            var normal = this.hostSketchObject.hostPlane.normal;

            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                int ssId = (i / 3 - 1) / 2;

                if (ssId < 0)
                {
                    ssId = 0;
                }

                if (ssId >= this.strokePoints.Count)
                {
                    ssId = this.strokePoints.Count - 1;
                }

                StrokePoint ss = this.strokePoints[ssId];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector3d p = this.meshVertices3[id1];
                Vector3d q = this.meshVertices3[id2];
                Vector3d r = this.meshVertices3[id3];

                // Example: depth 0.4 gives alpha 102; depth 1.0 gives 255, which falls back to the
                // opacity.
                int trans = (int)(ss.depth * 255);

                if (useOcclusion)
                {
                    if (trans < 0)
                    {
                        trans = ss.opacity;
                    }
                    if (trans >= 255)
                        trans = ss.opacity;
                }
                else
                {
                    trans = ss.opacity;
                }

                if (!highlight)
                {
                    Tao.OpenGl.Gl.glColor4ub(this.color.R, this.color.G, this.color.B, (byte)trans);
                }
                else
                {
                    Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);
                }
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);
                Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                Tao.OpenGl.Gl.glEnd();

            }

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// Textured version of DrawTriMeshShaded3D with the same texture choice as the 2D method
        /// and the same depth-based alpha; GL_MODULATE lets the white vertex colour's alpha scale
        /// the texture.
        /// </summary>
        public void DrawTriMeshTextured3D(bool useOcclusion)
        {
            if (!this.has3d)
                return;

            uint textureId = SketchView.crayonTextureId;
            switch (this.strokeStyle)
            {
                case 5:
                    textureId = SketchView.crayonTextureId;
                    break;

                case 6:
                    textureId = SketchView.inkTextureId;
                    break;

                case 7:
                    textureId = SketchView.waterColorTextureId;
                    break;

                case 8:
                    textureId = SketchView.pencilTextureId;
                    break;

                case 9:
                    textureId = SketchView.charcoalTextureId;
                    break;
            }

            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);

            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LIGHTING);

                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);

                // no depth test
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);


                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // hints
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_PERSPECTIVE_CORRECTION_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_TEXTURE_2D);

            Tao.OpenGl.Gl.glTexEnvf(Tao.OpenGl.Gl.GL_TEXTURE_ENV, Tao.OpenGl.Gl.GL_TEXTURE_ENV_MODE, Tao.OpenGl.Gl.GL_MODULATE);
            Tao.OpenGl.Gl.glBindTexture(Tao.OpenGl.Gl.GL_TEXTURE_2D, textureId);

            var normal = this.hostSketchObject.hostPlane.normal;

            // A mismatch is only logged; drawing continues either way.
            if (strokePoints.Count != this.meshFaceIndex.Count / 4 + 1)
            {
                Console.WriteLine("Not matched #vertices.");
            }

            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                int ssId = (i / 3 - 1) / 2;

                if (ssId < 0)
                {
                    ssId = 0;
                }

                if (ssId >= strokePoints.Count)
                {
                    ssId = strokePoints.Count - 1;
                }

                StrokePoint ss = this.strokePoints[ssId];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector3d p = this.meshVertices3[id1];
                Vector3d q = this.meshVertices3[id2];
                Vector3d r = this.meshVertices3[id3];

                int trans = (int)(ss.depth * 255);

                if (useOcclusion)
                {
                    if (trans < 0)
                    {
                        trans = ss.opacity;
                    }
                    if (trans >= 255)
                        trans = ss.opacity;
                }
                else
                {
                    trans = ss.opacity;
                }

                Tao.OpenGl.Gl.glColor4ub(255, 255, 255, (byte)trans);
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);
                if (i % 2 == 1)
                {
                    Tao.OpenGl.Gl.glTexCoord2d(0, 0);
                    Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                    Tao.OpenGl.Gl.glTexCoord2d(0, 1);
                    Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                    Tao.OpenGl.Gl.glTexCoord2d(1, 1);
                    Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                }
                else
                {
                    Tao.OpenGl.Gl.glTexCoord2d(0, 0);
                    Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                    Tao.OpenGl.Gl.glTexCoord2d(1, 1);
                    Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                    Tao.OpenGl.Gl.glTexCoord2d(1, 0);
                    Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                }

                Tao.OpenGl.Gl.glEnd();
            }

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_TEXTURE_2D);
            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// Fills the 2D quad mesh one quad per segment, each with the opacity of its starting
        /// stroke point, in the stroke colour. Needs the quad layout and a stroke point for every
        /// quad, and draws whatever has3d holds.
        /// </summary>
        public void DrawQuadMeshShaded2D()
        {
            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);
            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LIGHTING);

                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);

                // no depth test
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);


                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // hints
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_PERSPECTIVE_CORRECTION_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            for (int i = 0; i < this.meshFaceIndex.Count; i += 4)
            {
                // Quad k starts at index 4k, so i / 4 is both the segment number and its first
                // point.
                StrokePoint ss = this.strokePoints[i / 4];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];
                int id4 = this.meshFaceIndex[i + 3];

                Vector2d p = this.meshVertices2[id1];
                Vector2d q = this.meshVertices2[id2];
                Vector2d r = this.meshVertices2[id3];
                Vector2d s = this.meshVertices2[id4];

                Tao.OpenGl.Gl.glColor4ub(this.color.R, this.color.G, this.color.B, ss.opacity);
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);
                Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                Tao.OpenGl.Gl.glVertex2d(s.x, s.y);
                Tao.OpenGl.Gl.glEnd();
            }

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// Textured quad version: each quad maps the whole texture, with corners (0,0), (0,1),
        /// (1,1), (1,0) in the 2i, 2i + 1, 2i + 3, 2i + 2 vertex order.
        /// </summary>
        public void DrawQuadMeshTextured2D()
        {
            uint textureId = SketchView.crayonTextureId;
            switch (this.strokeStyle)
            {
                case 5:
                    textureId = SketchView.crayonTextureId;
                    break;

                case 6:
                    textureId = SketchView.inkTextureId;
                    break;

                case 7:
                    textureId = SketchView.waterColorTextureId;
                    break;

                case 8:
                    textureId = SketchView.pencilTextureId;
                    break;

                case 9:
                    textureId = SketchView.charcoalTextureId;
                    break;
            }
            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);

            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LIGHTING);

                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);

                // no depth test
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);


                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // hints
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_PERSPECTIVE_CORRECTION_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_TEXTURE_2D);
            Tao.OpenGl.Gl.glBindTexture(Tao.OpenGl.Gl.GL_TEXTURE_2D, textureId);

            for (int i = 0; i < this.meshFaceIndex.Count; i += 4)
            {
                StrokePoint ss = this.strokePoints[i / 4];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];
                int id4 = this.meshFaceIndex[i + 3];

                Vector2d p = this.meshVertices2[id1];
                Vector2d q = this.meshVertices2[id2];
                Vector2d r = this.meshVertices2[id3];
                Vector2d s = this.meshVertices2[id4];

                Tao.OpenGl.Gl.glColor4ub(255, 255, 255, ss.opacity);
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);

                Tao.OpenGl.Gl.glTexCoord2d(0, 0);
                Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                Tao.OpenGl.Gl.glTexCoord2d(0, 1);
                Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                Tao.OpenGl.Gl.glTexCoord2d(1, 1);
                Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                Tao.OpenGl.Gl.glTexCoord2d(1, 0);
                Tao.OpenGl.Gl.glVertex2d(s.x, s.y);
                Tao.OpenGl.Gl.glEnd();


            }

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// Fills the 3D quads in the stroke colour with per-point alpha and the host plane normal,
        /// for has3d strokes. A face index past the end of meshVertices3 logs and stops drawing at
        /// that quad.
        /// </summary>
        public void DrawQuadMeshShaded3D()
        {
            if (!this.has3d)
                return;

            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);
            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);


            if (samples == 0)
            {
                // no backface culling
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);

                // no depth test
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);
                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // anti-aliasing
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);

                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                // Source factor min(alpha, 1 - destination alpha) here, unlike the plain source
                // alpha used by the other draw methods.
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA_SATURATE, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST);

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            var normal = this.hostSketchObject.hostPlane.normal;

            // n points are expected for n - 1 quads; a mismatch is only logged.
            if (strokePoints.Count != this.meshFaceIndex.Count / 4 + 1)
            {
                Console.WriteLine("Not matched #vertices.");
            }

            for (int i = 0; i < this.meshFaceIndex.Count; i += 4)
            {
                StrokePoint ss = this.strokePoints[i / 4];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];
                int id4 = this.meshFaceIndex[i + 3];

                if (id1 >= meshVertices3.Count || id2 >= meshVertices3.Count || id3 >= meshVertices3.Count || id4 >= meshVertices3.Count)
                {
                    Console.WriteLine("Not matched #vertices.");
                    break;
                }

                Vector3d p = this.meshVertices3[id1];
                Vector3d q = this.meshVertices3[id2];
                Vector3d r = this.meshVertices3[id3];
                Vector3d s = this.meshVertices3[id4];


                Tao.OpenGl.Gl.glColor4ub(this.color.R, this.color.G, this.color.B, ss.opacity);
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);
                // normal must be defined before each vertex
                Tao.OpenGl.Gl.glNormal3dv(normal.ToArray());
                Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                Tao.OpenGl.Gl.glVertex3d(s.x, s.y, s.z);
                Tao.OpenGl.Gl.glEnd();
            }

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// Textured 3D quads with the same texture choice, bounds check and normal as the shaded
        /// version; GL_MODULATE lets each point's opacity fade its quad.
        /// </summary>
        public void DrawQuadMeshTextured3D()
        {
            if (!this.has3d)
                return;

            uint textureId = SketchView.crayonTextureId;
            switch (this.strokeStyle)
            {
                case 5:
                    textureId = SketchView.crayonTextureId;
                    break;

                case 6:
                    textureId = SketchView.inkTextureId;
                    break;

                case 7:
                    textureId = SketchView.waterColorTextureId;
                    break;

                case 8:
                    textureId = SketchView.pencilTextureId;
                    break;

                case 9:
                    textureId = SketchView.charcoalTextureId;
                    break;
            }

            Tao.OpenGl.Gl.glPushAttrib(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);

            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LIGHTING);

                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL);

                // using precomputed normals
                Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);

                // no depth test
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);


                // do blend
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glBlendEquation(Tao.OpenGl.Gl.GL_ADD);
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                // hints
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_PERSPECTIVE_CORRECTION_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST

                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_TEXTURE_2D);

            Tao.OpenGl.Gl.glTexEnvf(Tao.OpenGl.Gl.GL_TEXTURE_ENV, Tao.OpenGl.Gl.GL_TEXTURE_ENV_MODE, Tao.OpenGl.Gl.GL_MODULATE);
            Tao.OpenGl.Gl.glBindTexture(Tao.OpenGl.Gl.GL_TEXTURE_2D, textureId);

            var normal = this.hostSketchObject.hostPlane.normal;

            if (strokePoints.Count != this.meshFaceIndex.Count / 4 + 1)
            {
                Console.WriteLine("Not matched #vertices.");
            }

            for (int i = 0; i < this.meshFaceIndex.Count; i += 4)
            {
                StrokePoint ss = this.strokePoints[i / 4];

                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];
                int id4 = this.meshFaceIndex[i + 3];

                if (id1 >= meshVertices3.Count || id2 >= meshVertices3.Count || id3 >= meshVertices3.Count || id4 >= meshVertices3.Count)
                {
                    Console.WriteLine("Not matched #vertices.");
                    break;
                }

                Vector3d p = this.meshVertices3[id1];
                Vector3d q = this.meshVertices3[id2];
                Vector3d r = this.meshVertices3[id3];
                Vector3d s = this.meshVertices3[id4];

                Tao.OpenGl.Gl.glColor4ub(255, 255, 255, ss.opacity);
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POLYGON);

                // normal must be defined before each vertex
                Tao.OpenGl.Gl.glNormal3dv(normal.ToArray());
                Tao.OpenGl.Gl.glTexCoord2d(0, 0);
                Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                Tao.OpenGl.Gl.glTexCoord2d(0, 1);
                Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                Tao.OpenGl.Gl.glTexCoord2d(1, 1);
                Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                Tao.OpenGl.Gl.glTexCoord2d(1, 0);
                Tao.OpenGl.Gl.glVertex3d(s.x, s.y, s.z);
                Tao.OpenGl.Gl.glEnd();
            }

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_TEXTURE_2D);
            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }

            Tao.OpenGl.Gl.glPopAttrib();
        }

        /// <summary>
        /// Draws meshVertices3 as solid quads in one colour inside a single GL_QUADS block, with
        /// the same multisample check as Draw3DTriMesh.
        /// </summary>
        public void Draw3DQuadMesh(System.Drawing.Color c)
        {
            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL); //GL_LINE
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);		// Enable Blendind
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_QUADS);
            // face
            for (int i = 0; i < this.meshFaceIndex.Count; i += 4)
            {
                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];
                int id4 = this.meshFaceIndex[i + 3];

                Vector3d p = this.meshVertices3[id1];
                Vector3d q = this.meshVertices3[id2];
                Vector3d r = this.meshVertices3[id3];
                Vector3d s = this.meshVertices3[id4];

                Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                Tao.OpenGl.Gl.glVertex3d(r.x, r.y, r.z);
                Tao.OpenGl.Gl.glVertex3d(s.x, s.y, s.z);
            }

            Tao.OpenGl.Gl.glEnd();

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }
        }

        /// <summary>
        /// Outlines each 3D quad: k and (k + 1) % 4 walk the four edges, closing back from the
        /// fourth corner to the first.
        /// </summary>
        public void Draw3DWireframeQuad()
        {
            System.Drawing.Color c = this.color;
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
            Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
            Tao.OpenGl.Gl.glLineWidth(1.0f);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);
            // face
            for (int i = 0; i < this.meshFaceIndex.Count; i += 4)
            {
                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];
                int id4 = this.meshFaceIndex[i + 3];

                int[] id = { id1, id2, id3, id4 };
                for (int k = 0; k < 4; k++)
                {
                    Vector3d p = this.meshVertices3[id[k]];
                    Vector3d q = this.meshVertices3[id[(k + 1) % 4]];

                    Tao.OpenGl.Gl.glVertex3d(p.x, p.y, p.z);
                    Tao.OpenGl.Gl.glVertex3d(q.x, q.y, q.z);
                }
            }

            Tao.OpenGl.Gl.glEnd();


            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
        }

        /// <summary>
        /// 3D counterpart of Draw2DLine using pos3: endpoints as points, segments as lines, both
        /// sized by size2.
        /// </summary>
        public void Draw3DLine(System.Drawing.Color c, float size = 2.0f)
        {
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 192);

            int n = this.strokePoints.Count;
            if (n < 1)
            {
                return;
            }//

            Tao.OpenGl.Gl.glPointSize(size2);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POINTS);
            Vector3d head = this.strokePoints[0].pos3;//
            Vector3d last = this.strokePoints[n - 1].pos3;
            Tao.OpenGl.Gl.glVertex3d(head.x, head.y, head.z);
            Tao.OpenGl.Gl.glVertex3d(last.x, last.y, last.z);
            Tao.OpenGl.Gl.glEnd();

            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glLineWidth(size2);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);

            for (int i = 0; i < n - 1; i++)
            {
                Vector3d cur = this.strokePoints[i].pos3;
                Vector3d next = this.strokePoints[i + 1].pos3;
                Tao.OpenGl.Gl.glVertex3d(cur.x, cur.y, cur.z);
                Tao.OpenGl.Gl.glVertex3d(next.x, next.y, next.z);
            }
            Tao.OpenGl.Gl.glEnd();

            Tao.OpenGl.Gl.glLineWidth(1);
            Tao.OpenGl.Gl.glPointSize(1);
        }

        /// <summary>
        /// Draws the vanishing-direction points as a polyline with its endpoints marked, sized by
        /// the size argument. The count comes from strokePoints, so vanishingDirPoints needs at
        /// least that many entries.
        /// </summary>
        public void DrawSuggestionLine(System.Drawing.Color c, float size = 2.0f)
        {
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 192);

            int n = this.strokePoints.Count;
            if (n < 1)
            {
                return;
            }//

            Tao.OpenGl.Gl.glPointSize(size);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_POINTS);
            Vector3d head = this.vanishingDirPoints[0].pos3;//
            Vector3d last = this.vanishingDirPoints[n - 1].pos3;
            Tao.OpenGl.Gl.glVertex3d(head.x, head.y, head.z);
            Tao.OpenGl.Gl.glVertex3d(last.x, last.y, last.z);
            Tao.OpenGl.Gl.glEnd();

            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glLineWidth(size);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);

            for (int i = 0; i < n - 1; i++)
            {
                Vector3d cur = this.vanishingDirPoints[i].pos3;
                Vector3d next = this.vanishingDirPoints[i + 1].pos3;
                Tao.OpenGl.Gl.glVertex3d(cur.x, cur.y, cur.z);
                Tao.OpenGl.Gl.glVertex3d(next.x, next.y, next.z);
            }
            Tao.OpenGl.Gl.glEnd();

            Tao.OpenGl.Gl.glLineWidth(1);
            Tao.OpenGl.Gl.glPointSize(1);
        }

        /// <summary>
        /// Outlines each 2D triangle in black at alpha 64, ignoring the stroke colour.
        /// </summary>
        public void Draw2DWireframe()
        {
            System.Drawing.Color c = System.Drawing.Color.Black;
            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 64);

            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);
            Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

            Tao.OpenGl.Gl.glLineWidth(1.0f);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINES);
            // face
            for (int i = 0; i < this.meshFaceIndex.Count; i += 3)
            {
                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];

                Vector2d p = this.meshVertices2[id1];
                Vector2d q = this.meshVertices2[id2];
                Vector2d r = this.meshVertices2[id3];

                Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
            }

            Tao.OpenGl.Gl.glEnd();


            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);

        }

        /// <summary>
        /// Draws the 2D quad mesh as solid quads in the given colour, with the same multisample
        /// branches as Draw3DQuadMesh.
        /// </summary>
        public void Draw2DQuadMesh(System.Drawing.Color c)
        {
            int sampleBuffers = 0;
            int samples = 0;
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SAMPLES, out samples);

            if (samples == 0)
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glPolygonMode(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_FILL); //GL_LINE
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);		// Enable Blendind
                Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);

                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_FALSE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_LINE_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //GL_FASTEST
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POINT_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH_HINT, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
            }
            else
            {
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
                Tao.OpenGl.Gl.glHint(Tao.OpenGl.Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Tao.OpenGl.Gl.GL_NICEST); //NICEST GL_FASTEST
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }

            Tao.OpenGl.Gl.glColor4ub(c.R, c.G, c.B, 255);

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_QUADS);
            // face
            for (int i = 0; i < this.meshFaceIndex.Count; i += 4)
            {
                int id1 = this.meshFaceIndex[i];
                int id2 = this.meshFaceIndex[i + 1];
                int id3 = this.meshFaceIndex[i + 2];
                int id4 = this.meshFaceIndex[i + 3];

                Vector2d p = this.meshVertices2[id1];
                Vector2d q = this.meshVertices2[id2];
                Vector2d r = this.meshVertices2[id3];
                Vector2d s = this.meshVertices2[id4];


                Tao.OpenGl.Gl.glVertex2d(p.x, p.y);
                Tao.OpenGl.Gl.glVertex2d(q.x, q.y);
                Tao.OpenGl.Gl.glVertex2d(r.x, r.y);
                Tao.OpenGl.Gl.glVertex2d(s.x, s.y);

            }

            Tao.OpenGl.Gl.glEnd();


            if (samples == 0)
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POLYGON_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_POINT_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LINE_SMOOTH);
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);
                Tao.OpenGl.Gl.glDepthMask(Tao.OpenGl.Gl.GL_TRUE);
            }
            else
            {
                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_MULTISAMPLE);
            }
        }

        #endregion

        #region Static helpers

        // MeshStroke
        public static double MinDistance3(MeshStroke stroke1, MeshStroke stroke2)
        {
            // Brute force over every pair of 3D points, n × m distance checks; returns
            // double.MaxValue if either stroke has no points.
            double minDist = double.MaxValue;
            foreach (StrokePoint ls in stroke1.strokePoints)
            {
                foreach (StrokePoint lt in stroke2.strokePoints)
                {
                    double dist = (ls.pos3 - lt.pos3).Length();
                    if (dist < minDist)
                    {
                        minDist = dist;
                    }
                }
            }
            return minDist;
        }

        /// <summary>
        /// Closest pair of 2D points between two strokes, with their indices. The strict &lt; keeps
        /// the first pair found on ties, and both indices stay -1 with dist at double.MaxValue when
        /// either stroke is empty.
        /// </summary>
        public static void MinDistance2(MeshStroke stroke1, MeshStroke stroke2, out double dist, out int index1, out int index2)
        {
            double minDist = double.MaxValue;
            int indexS = 0;
            index1 = index2 = -1;
            foreach (StrokePoint ls in stroke1.strokePoints)
            {
                int indexT = 0;
                foreach (StrokePoint lt in stroke2.strokePoints)
                {
                    double d = (ls.pos2 - lt.pos2).Length();
                    if (d < minDist)
                    {
                        index1 = indexS;
                        index2 = indexT;

                        minDist = d;
                    }
                    indexT++;
                }
                indexS++;
            }
            dist = minDist;
        }

        /// <summary>
        /// Distance from a point to the nearest stroke point, not to the segments between points;
        /// double.MaxValue for an empty stroke.
        /// </summary>
        public static double MinDistance2(Vector2d pt, MeshStroke stroke)
        {
            double minDist = double.MaxValue;
            foreach (StrokePoint lt in stroke.strokePoints)
            {
                double d = (pt - lt.pos2).Length();
                if (d < minDist)
                {
                    minDist = d;
                }
            }
            return minDist;
        }

        #endregion
    }
}

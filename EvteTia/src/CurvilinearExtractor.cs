/*
 * Turns the edges of a colour image into smooth 2D curves and draws them with OpenGL.
 * ExtractCurves runs the whole chain: Canny edges and tangents, thinning of the edge map to
 * one-pixel width, a PixelNode per edge pixel linked to its neighbours, depth-first walks that cut
 * the graph into unbranched pixel chains, a cubic-spline fit per long chain (FitCurves) and greedy
 * joining of curves whose ends touch and point the same way (MergeCurves). pixelChains_ and
 * imageCurves_ stay null until ExtractCurves runs, and the drawing and index methods read them
 * afterwards; currCurve_ is not assigned in this class, only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using Tao.OpenGl;
using MyGeometry;
using Emgu.CV.UI;

namespace EvteTia
{
    class CurvilinearExtractor
    {
        #region private members
        private Image<Bgr, byte> input_;                 //input image
        /// <summary>
        /// One pixel path per chain found in ExtractCurves, built by joining the two parent walks
        /// from the chain's endpoints; a pixel lands in at most one chain because visited_ flags
        /// are never cleared.
        /// </summary>
        private List<List<PixelNode>> pixelChains_;
        #endregion

        #region public
        /// <summary>
        /// Replaced as a whole by FitCurves and again by MergeCurves, so a curve object taken from
        /// an earlier list may no longer be in the current one.
        /// </summary>
        public List<CubicSpline2> imageCurves_;
        public CubicSpline2 currCurve_;
        #endregion

        #region public members
        #endregion

        #region public methods
        /// <summary>
        /// Only stores the image; nothing is computed until ExtractCurves is called.
        /// </summary>
        public CurvilinearExtractor(Image<Bgr, byte> input)
        {
            this.input_ = input;
        }

        public void ExtractCurves()
        {
            // Arrays from Canny are indexed [x, y], so width is dimension 0; Emgu images are
            // indexed [row, col], hence edgeImage[j, i] below.
            Canny canny = new Canny(input_);

            float[,] orien = canny.Tangent;
            int[,] edgemap = canny.EdgeMap;

            int nwidth = orien.GetLength(0);
            int nheight = orien.GetLength(1);

            // Thins edgemap in place, so the nodes and links built below see one-pixel-wide edges;
            // this must come before node creation.
            thinning(edgemap);
            Image<Bgr, byte> edgeImage = input_.CopyBlank();
            for (int i = 0; i <= nwidth - 1; i++)
            {
                for (int j = 0; j <= nheight - 1; j++)
                {
                    // After thinning, edge values are 0 or 1, so each pixel becomes black (0) or
                    // white (255).
                    double grey = edgemap[i, j] * 255;
                    edgeImage[j, i] = new Bgr(grey, grey, grey);
                }
            }

            #region initialize pixel nodes
            // Cells with no edge stay null, and the chain pass below relies on that null check to
            // skip background.
            PixelNode[,] pixnodes = new PixelNode[nwidth, nheight];
            for (int i = 0; i < nwidth; i++)
            {
                for (int j = 0; j < nheight; j++)
                {
                    if (edgemap[i, j] > 0)
                    {
                        pixnodes[i, j] = new PixelNode(i, j, orien[i, j]);
                    }
                }
            }
            #endregion

            #region build connections
            // The loops below depend on this order: the first four offsets are orthogonal and the
            // last four are diagonal, split at index 4.
            int[,] offset = new int[,]{{0,-1}, {0,1}, {-1,0}, {1,0}, // 4 connectivity
                                       {-1,1}, {1,1}, {1,-1}, {-1,-1}};  // 8 connectivity

            for (int i = 0; i < nwidth; i++)
            {
                for (int j = 0; j < nheight; j++)
                {
                    if (edgemap[i, j] > 0)
                    {
                        // Links are added in both directions; each pair is also met from the other
                        // pixel, and AddAdjNode drops the repeat.
                        for (int k = 0; k < 4; k++)
                        {
                            int neigh_i = i + offset[k,0];
                            int neigh_j = j + offset[k,1];
                            if (edgemap[neigh_i, neigh_j] > 0)
                            {
                                pixnodes[i, j].AddAdjNode(pixnodes[neigh_i, neigh_j]);
                                pixnodes[neigh_i, neigh_j].AddAdjNode(pixnodes[i, j]);
                            }
                        }
                        for (int k = 4; k < 8; k++)
                        {
                            int neigh_i = i + offset[k,0];
                            int neigh_j = j + offset[k,1];
                            // A diagonal link is made only when both orthogonal cells it cuts
                            // across are empty. For offset (-1,1) from (i,j), the checks are
                            // (i,j+1) and (i-1,j). This keeps an L-shaped corner from forming a
                            // triangle that would give its pixels three neighbours.
                            if ((edgemap[neigh_i, neigh_j] > 0) &&
                                (edgemap[neigh_i - Math.Sign(offset[k, 0]), neigh_j] == 0) &&
                                (edgemap[neigh_i, neigh_j - Math.Sign(offset[k, 1])] == 0))
                            {
                                pixnodes[i, j].AddAdjNode(pixnodes[neigh_i, neigh_j]);
                                pixnodes[neigh_i, neigh_j].AddAdjNode(pixnodes[i, j]);
                            }
                        }
                    }
                }
            }
            #endregion

            #region extract chains
            pixelChains_ = new List<List<PixelNode>>();
            for (int i = 0; i < nwidth; i++)
            {
                for (int j = 0; j < nheight; j++)
                {
                    PixelNode curnode = pixnodes[i, j];
                    // Chains are seeded only from unvisited pixels with exactly two neighbours,
                    // which sit mid-path. Pixels with one neighbour, isolated pixels and junctions
                    // with three or more never start a chain.
                    if ((curnode != null) && (!curnode.visited_)
                        && (curnode.adjnodes_.Count == 2))
                    {
                        Stack<PixelNode> stack = new Stack<PixelNode>();
                        List<PixelNode> endpoints = new List<PixelNode>();
                        stack.Push(curnode);
                        curnode.visited_ = true;
                        curnode.level_ = 0;
                        
                        while (stack.Count > 0)
                        {
                            // DFS to extract chains
                            PixelNode fnode = stack.Pop();
                            int newpush = 0;
                            foreach (var anode in fnode.adjnodes_)
                            {
                                // Nodes with three or more neighbours are never pushed, so
                                // junctions cut chains apart and belong to none.
                                if (!anode.visited_ && anode.adjnodes_.Count < 3)
                                {
                                    stack.Push(anode);
                                    anode.parent_ = fnode;
                                    anode.level_ = fnode.level_ + 1;
                                    anode.visited_ = true;
                                    newpush++;
                                }
                            }
                            // A popped node that adds no child is a leaf of the search tree and
                            // becomes an endpoint; the two neighbours of the seed normally give
                            // one leaf per direction.
                            if (newpush == 0)
                            {
                                endpoints.Add(fnode);
                            }
                        }

                        // More than two leaves means the walk reached a branch. The plain
                        // Exception abandons the rest of ExtractCurves, so FitCurves and
                        // MergeCurves do not run.
                        if (endpoints.Count > 2)
                        {
                            // Two much endpoints
                            throw new Exception();
                        }

                        {
                            int whichend = 0;
                            PixelNode endpoint;
                            List<PixelNode> temp_chain;
                            List<PixelNode> combined = new List<PixelNode>();
                            foreach (PixelNode endnode in endpoints)
                            {
                                temp_chain = new List<PixelNode>();
                                temp_chain.Add(endnode);
                                endpoint = endnode;
                                // The seed never gets a parent_ because it is marked visited
                                // before any push, so every parent walk stops at the seed.
                                while (endpoint.parent_ != null)
                                {
                                    temp_chain.Add(endpoint.parent_);
                                    endpoint = endpoint.parent_;
                                }
                              
                                // The first path is kept as leaf-to-seed and the second is
                                // reversed to seed-to-leaf, so the combined list runs from one end
                                // through the seed to the other end.
                                if (whichend == 0)
                                {
                                    combined.AddRange(temp_chain);
                                    whichend++;
                                }
                                else if (whichend == 1)
                                {
                                    temp_chain.Reverse();
                                    combined.AddRange(temp_chain);
                                } 
                            }

                            // A search with a single leaf gives just one leaf-to-seed path.
                            pixelChains_.Add(combined);
                        }
                    }
                }
            }
            #endregion

            // MergeCurves works on the imageCurves_ list that FitCurves builds, so this order is
            // required.
            FitCurves();
            MergeCurves();
        }

        public void OutputCurrentCurveIndex()
        {
            // IndexOf gives -1 when currCurve_ is not in the current list.
            int curve_index = imageCurves_.IndexOf(currCurve_);
            Console.WriteLine("curve index: " + curve_index);
        }
        #endregion

        #region private methods
        private void FitCurves()
        {
            // Called before chains exist, this leaves imageCurves_ untouched.
            if (pixelChains_ == null)
                return;

            imageCurves_ = new List<CubicSpline2>();
            foreach (var current_chain in pixelChains_)
            {
                List<Vector2d> control_points = new List<Vector2d>();
                foreach (var curnode in current_chain)
                {
                    // i_ (width index) becomes x and j_ (height index) becomes y, matching the
                    // OpenGL drawing below.
                    control_points.Add(new Vector2d(curnode.i_, curnode.j_));
                }

                // Chains of 10 pixels or fewer are dropped and produce no curve.
                if (control_points.Count > 10)
                {
                    CubicSpline2 current_curve = new CubicSpline2(control_points.ToArray());

                    // Example: a 60-pixel chain asks for 20 samples, the refit below asks for 10,
                    // and a 12-pixel chain asks for the floor of 5 both times.
                    int num_of_points = control_points.Count / 3;
                    current_curve.SamplePoints(num_of_points > 5 ? num_of_points : 5);

                    var current_sample_points = current_curve.sampledPoints_;
                    // Refits a spline through the first samples and resamples it at half that
                    // count, so the stored curve comes from resampled points rather than raw
                    // pixels.
                    current_curve = new CubicSpline2(current_sample_points.ToArray());
                    num_of_points = current_sample_points.Count / 2;
                    current_curve.SamplePoints(num_of_points > 5 ? num_of_points : 5);
                    imageCurves_.Add(current_curve);
                }
            }
        }

        private void MergeCurves()
        {
            if (imageCurves_ == null)
                return;

            // Ends join only if their x and y each differ by less than 5 pixels.
            int kneibor = 5;
            List<bool> valid_curves = new List<bool>();
            // valid_curves runs parallel to imageCurves_; false marks a curve that has been
            // absorbed into a merge.
            for (int i = 0; i < imageCurves_.Count; i++)
            {
                valid_curves.Add(true);
            }
            // The bound reads Count on every pass, so merged curves appended at the end are
            // visited too and can merge again.
            for (int i = 0; i < imageCurves_.Count; i++)
            {
                if (!valid_curves[i]) continue;

                CubicSpline2 curve1 = imageCurves_[i];

                // Greedy: the first later curve that matches wins, and no better partner is
                // searched for.
                for (int j = i + 1; j < imageCurves_.Count; j++)
                {
                    if (!valid_curves[j]) continue;

                    CubicSpline2 curve2 = imageCurves_[j];
                    if (j != i)
                    {
                        CubicSpline2 merged_curve = TryMerge(curve1, curve2, kneibor);
                        if (merged_curve != null)
                        {
                            // Both sources are retired and the merged curve is appended with its
                            // own true flag, keeping the two lists the same length.
                            valid_curves[i] = valid_curves[j] = false;
                            imageCurves_.Add(merged_curve);
                            valid_curves.Add(true);
                            // Curve i is gone, so the search for its partners stops.
                            break;
                        }
                    }
                }
            }
            // Surviving curves keep their order, with merged curves after the originals.
            List<CubicSpline2> new_curves = new List<CubicSpline2>();
            int index = 0;
            foreach (var valid in valid_curves)
            {
                if (valid)
                {
                    new_curves.Add(imageCurves_[index]);
                }
                index++;
            }
            imageCurves_ = new_curves;
        }

        private CubicSpline2 TryMerge(CubicSpline2 curve1, CubicSpline2 curve2, int kneighbor)
        {
            #region get the endpoints and tangents
            // Reads the first and last samples and tangents of each curve, so each list needs at
            // least one entry.
            Vector2d endp1 = curve1.sampledPoints_[0];
            Vector2d endp2 = curve1.sampledPoints_[curve1.sampledPoints_.Count - 1];
            Vector2d endp3 = curve2.sampledPoints_[0];
            Vector2d endp4 = curve2.sampledPoints_[curve2.sampledPoints_.Count - 1];

            Vector2d endp1_tangent = curve1.sampledPointsTangents_[0];
            Vector2d endp2_tangent = curve1.sampledPointsTangents_[curve1.sampledPointsTangents_.Count - 1];
            Vector2d endp3_tangent = curve2.sampledPointsTangents_[0];
            Vector2d endp4_tangent = curve2.sampledPointsTangents_[curve2.sampledPointsTangents_.Count - 1];

            // Atan of the slope gives degrees in (-90, 90); a tangent and its reverse give the
            // same angle.
            double endp1_theta = Math.Atan(endp1_tangent.y / endp1_tangent.x) * 180.0 / Math.PI;
            double endp2_theta = Math.Atan(endp2_tangent.y / endp2_tangent.x) * 180.0 / Math.PI;
            double endp3_theta = Math.Atan(endp3_tangent.y / endp3_tangent.x) * 180.0 / Math.PI;
            double endp4_theta = Math.Atan(endp4_tangent.y / endp4_tangent.x) * 180.0 / Math.PI;
            // A zero x component is set to 90 degrees directly instead of relying on the result of
            // dividing by zero.
            if (endp1_tangent.x == 0)
                endp1_theta = 90;
            if (endp2_tangent.x == 0)
                endp2_theta = 90;
            if (endp3_tangent.x == 0)
                endp3_theta = 90;
            if (endp4_tangent.x == 0)
                endp4_theta = 90;
            #endregion

            List<Vector2d> new_sampleposint = new List<Vector2d>();
            List<Vector2d> new_sampletangents = new List<Vector2d>();
            List<Vector2d> new_jointpoints = new List<Vector2d>();
            // The pairings head-head, head-tail, tail-head and tail-tail are tried in that order,
            // and only the first match is used.
            if (IsNeighboring(endp1.x, endp1.y, endp3.x, endp3.y, kneighbor) && IsCoincident(endp1_theta, endp3_theta))
            {
                // attach head of curve1 to head of curve2
                curve1.sampledPoints_.Reverse();
                new_sampleposint.AddRange(curve1.sampledPoints_);
                new_sampleposint.AddRange(curve2.sampledPoints_);

                curve1.sampledPointsTangents_.Reverse();
                new_sampletangents.AddRange(curve1.sampledPointsTangents_);
                new_sampletangents.AddRange(curve2.sampledPointsTangents_);

                new_jointpoints.Add(endp1);
                new_jointpoints.Add(endp3);
            }
            else if (IsNeighboring(endp1.x, endp1.y, endp4.x, endp4.y, kneighbor) && IsCoincident(endp1_theta, endp4_theta))
            {
                // attach head of curve1 to tail of curve2
                new_sampleposint.AddRange(curve2.sampledPoints_);
                new_sampleposint.AddRange(curve1.sampledPoints_);

                new_sampletangents.AddRange(curve2.sampledPointsTangents_);
                new_sampletangents.AddRange(curve1.sampledPointsTangents_);

                new_jointpoints.Add(endp1);
                new_jointpoints.Add(endp4);
            }
            else if (IsNeighboring(endp2.x, endp2.y, endp3.x, endp3.y, kneighbor) && IsCoincident(endp2_theta, endp3_theta))
            {
                // attach tail of curve1 to head of curve2
                new_sampleposint.AddRange(curve1.sampledPoints_);
                new_sampleposint.AddRange(curve2.sampledPoints_);

                new_sampletangents.AddRange(curve1.sampledPointsTangents_);
                new_sampletangents.AddRange(curve2.sampledPointsTangents_);

                new_jointpoints.Add(endp2);
                new_jointpoints.Add(endp3);
            }
            else if (IsNeighboring(endp2.x, endp2.y, endp4.x, endp4.y, kneighbor) && IsCoincident(endp2_theta, endp4_theta))
            {
                // attach tail of curve1 to tail of curve2
                curve2.sampledPoints_.Reverse();
                new_sampleposint.AddRange(curve1.sampledPoints_);
                new_sampleposint.AddRange(curve2.sampledPoints_);

                curve2.sampledPointsTangents_.Reverse();
                new_sampletangents.AddRange(curve1.sampledPointsTangents_);
                new_sampletangents.AddRange(curve2.sampledPointsTangents_);

                new_jointpoints.Add(endp2);
                new_jointpoints.Add(endp4);
            }
            if (new_sampleposint.Count == 0)
            {
                return null;
            }
            else
            {
                // The spline is built from the joined samples, and then its sample and tangent
                // lists are overwritten with those joined lists, so no new sampling happens.
                // jointPoints_ keeps the two ends that were joined.
                CubicSpline2 curve = new CubicSpline2(new_sampleposint.ToArray());
                curve.sampledPoints_ = new_sampleposint;
                curve.sampledPointsTangents_ = new_sampletangents;
                curve.jointPoints_ = new_jointpoints;
                return curve;
            }
        }


        /// <summary>
        /// Opens a window that paints each pixel chain in its own colour on a blank copy of the
        /// input.
        /// </summary>
        private void VisualizeCurvesCV(string name)
        {
            int count = 0;
            Image<Bgr, byte> canvas = input_.CopyBlank();
            foreach (var chain in pixelChains_)
            {
                // Colours cycle: with n entries in ColorMall, chain n reuses the first colour.
                Color color = Utils.ColorMall[count++ % Utils.ColorMall.Length];
                Bgr col_scalar = new Bgr(color);
                foreach (var cp in chain)
                {
                    // Emgu images are indexed [row, col], so the pixel at x=i_, y=j_ goes at [j_,
                    // i_].
                    canvas[cp.j_, cp.i_] = col_scalar;
                }
            }
            ImageViewer viewer = new ImageViewer(canvas, name);
            viewer.Show();
        }

        /// <summary>
        /// Pixel-chain form of the spline merge: the same head/tail order and the same 25
        /// threshold, applied to raw tagent_ values. It reverses the input lists in place and
        /// returns null when no pair qualifies.
        /// </summary>
        private List<PixelNode> TryMerge(List<PixelNode> chain1, List<PixelNode> chain2, int kneighbor)
        {
            PixelNode endp1 = chain1[0];
            PixelNode endp2 = chain1[chain1.Count - 1];
            PixelNode endp3 = chain2[0];
            PixelNode endp4 = chain2[chain2.Count - 1];

            List<PixelNode> new_chain = new List<PixelNode>();
            if (IsNeighboring(endp1.i_, endp1.j_, endp3.i_, endp3.j_, kneighbor) && IsCoincident(endp1.tagent_, endp3.tagent_))
            {
                // attach head of chain1 to head of chain2
                chain1.Reverse();
                new_chain.AddRange(chain1);
                new_chain.AddRange(chain2);
            }
            else if (IsNeighboring(endp1.i_, endp1.j_, endp4.i_, endp4.j_, kneighbor) && IsCoincident(endp1.tagent_, endp4.tagent_))
            {
                // attach head of chain1 to tail of chain2
                new_chain.AddRange(chain2);
                new_chain.AddRange(chain1);
            }
            else if (IsNeighboring(endp2.i_, endp2.j_, endp3.i_, endp3.j_, kneighbor) && IsCoincident(endp2.tagent_, endp3.tagent_))
            {
                // attach tail of chain1 to head of chain2
                new_chain.AddRange(chain1);
                new_chain.AddRange(chain2);
            }
            else if (IsNeighboring(endp2.i_, endp2.j_, endp4.i_, endp4.j_, kneighbor) && IsCoincident(endp2.tagent_, endp4.tagent_))
            {
                // attach tail of chain1 to tail of chain2
                new_chain.AddRange(chain1);
                chain2.Reverse();
                new_chain.AddRange(chain2);
            }
            if (new_chain.Count == 0)
            {
                return null;
            }
            else
            {
                return new_chain;
            }

        }

        private bool IsNeighboring(double x1, double y1, double x2, double y2, int k)
        {
            // Square window: (10,10) and (14,13) differ by 4 and 3, both under 5, so they count as
            // neighbours; (10,10) and (15,10) do not.
            return Math.Abs(x1 - x2) < k && Math.Abs(y1 - y2) < k;
        }

        private bool IsCoincident(double angle1, double angle2)
        {
            // Uses the units of its arguments, which are degrees when called from the spline
            // TryMerge.
            return Math.Abs(angle1 - angle2) < 25;
        }
        #endregion

        #region OpenGLDraw
        public void Draw()
        {
            // Only the fitted curves are drawn; DrawCurvilinearCurves is not called from here.
            DrawImageCurves();        
        }

        private void DrawCurvilinearCurves()
        {
            if (pixelChains_ == null)
                return;

            Gl.glEnable(Gl.GL_BLEND);        //enable transparent        
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glEnable(Gl.GL_LINE_SMOOTH);  //smooth line
            Gl.glLineWidth(2.0f);

            // Each segment adds two vertices to GL_LINES, so consecutive pixels are joined
            // pairwise.
            Gl.glBegin(Gl.GL_LINES);
            int count = 0;
            foreach (var current_chain in pixelChains_)
            {
                Color color = Utils.ColorMall[count++ % Utils.ColorMall.Length];
                Gl.glColor3ub(color.R, color.G, color.B);


                int chain_size = current_chain.Count;
                // A chain of n pixels gives n-1 segments; a single-pixel chain draws nothing.
                for (int i = 0; i < chain_size - 1; i++)
                {
                    PixelNode cur = current_chain[i];
                    PixelNode next = current_chain[i+1];
                    Gl.glVertex2d(cur.i_, cur.j_);
                    Gl.glVertex2d(next.i_, next.j_);
                }
            }
            Gl.glEnd();
            Gl.glLineWidth(1.0f);

            Gl.glDisable(Gl.GL_BLEND);
        }

        private void DrawImageCurves()
        {
            if (imageCurves_ == null)
                return;

            Gl.glEnable(Gl.GL_BLEND);        //enable transparent        
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glEnable(Gl.GL_LINE_SMOOTH);  //smooth line
            Gl.glLineWidth(2.0f);

            Gl.glBegin(Gl.GL_LINES);
            foreach (var curve in imageCurves_)
            {
                Color color = Color.Black;
                Gl.glColor3ub(color.R, color.G, color.B);
                int point_size = curve.sampledPoints_.Count;
                for (int i = 0; i < point_size - 1; i++)
                {
                    Vector2d cur = curve.sampledPoints_[i];
                    Vector2d next = curve.sampledPoints_[i + 1];
                    Gl.glVertex2d(cur.x, cur.y);
                    Gl.glVertex2d(next.x, next.y);
                }
            }
            Gl.glEnd();
            Gl.glLineWidth(1.0f);

            // Drawn after the black pass so the red current curve appears on top.
            if (currCurve_ != null)
            {
                Gl.glLineWidth(2.0f);
                Gl.glBegin(Gl.GL_LINES);
                Color color = Color.Red;
                Gl.glColor3ub(color.R, color.G, color.B);
                int point_size = currCurve_.sampledPoints_.Count;
                for (int i = 0; i < point_size - 1; i++)
                {
                    Vector2d cur = currCurve_.sampledPoints_[i];
                    Vector2d next = currCurve_.sampledPoints_[i + 1];
                    Gl.glVertex2d(cur.x, cur.y);
                    Gl.glVertex2d(next.x, next.y);
                }
                Gl.glEnd();
                Gl.glLineWidth(1.0f);
            }

            Gl.glDisable(Gl.GL_BLEND);
        }
        #endregion

        #region
        /**  
         * Perform one thinning iteration.  
         * Normally you wouldn't call this function directly from your code.  
         *  
         * Parameters:  
         *      im    Binary image with range = 0-1  
         *      iter  0=even, 1=odd  
         */
        void thinningIteration(int[,] im, int iter)
        {
            int w = im.GetLength(0);
            int h = im.GetLength(1);
            int[,] marker = new int[w, h];
            int v2, v3, v4, v5, v6, v7, v8, v9;
            int A = 0, B = 0;
            // Border pixels are never tested, so they are never removed.
            for (int i = 1; i < w - 1; i++)
            {
                for (int j = 1; j < h - 1; j++)
                {
                    // v2..v9 are the eight neighbours in order around the ring, starting at [i-1,
                    // j], with v9 wrapping back to v2.
                    v2 = im[i - 1, j];
                    v3 = im[i - 1, j + 1];
                    v4 = im[i, j + 1];
                    v5 = im[i + 1, j + 1];
                    v6 = im[i + 1, j];
                    v7 = im[i + 1, j - 1];
                    v8 = im[i, j - 1];
                    v9 = im[i - 1, j - 1];
                    // A counts 0-to-1 steps around the ring. A == 1 means the set neighbours form
                    // one unbroken run, so removing the pixel cannot split the shape.
                    A = ((v2 == 0 && v3 == 1) ? 1 : 0) + ((v3 == 0 && v4 == 1) ? 1 : 0) +
                        ((v4 == 0 && v5 == 1) ? 1 : 0) + ((v5 == 0 && v6 == 1) ? 1 : 0) +
                        ((v6 == 0 && v7 == 1) ? 1 : 0) + ((v7 == 0 && v8 == 1) ? 1 : 0) +
                        ((v8 == 0 && v9 == 1) ? 1 : 0) + ((v9 == 0 && v2 == 1) ? 1 : 0);
                    // Requiring B between 2 and 6 keeps line ends (B == 1) and interior pixels (B
                    // of 7 or 8).
                    B = v2 + v3 + v4 + v5 + v6 + v7 + v8 + v9;
                    // Each product is zero when at least one of its three neighbours is
                    // background. Pass 0 and pass 1 test opposite sides, so alternating them peels
                    // the shape from both sides evenly.
                    int cond3 = (iter == 0 ? (v2 * v4 * v6) : (v2 * v4 * v8));
                    int cond4 = (iter == 0 ? (v4 * v6 * v8) : (v2 * v6 * v8));
                    if (A == 1 && (B >= 2 && B <= 6) && cond3 == 0 && cond4 == 0)
                        marker[i, j] = 1;
                }
            }

            // Deletions are applied only after the scan, so every decision in a pass sees the same
            // image. Values are 0 or 1: 1 & ~1 = 1 & -2 = 0, and v & ~0 keeps v.
            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    im[i, j] &= ~marker[i, j];
                }
            }
        }

        /*** 
         * Function for thinning the given binary image 
         *  
         * Parameters: 
         *      im    Binary image with range = 0-1 
         */
        void thinning(int[,] im)
        {
            int w = im.GetLength(0);
            int h = im.GetLength(1);

            // prev starts all zero, so the first check compares against an empty image.
            int[,] prev = new int[w, h];
            int[,] diff = new int[w, h];

            do
            {
                thinningIteration(im, 0);
                thinningIteration(im, 1);
                // The loop repeats until a full pair of passes changes nothing. A non-empty image
                // always takes at least two rounds, and an empty one stops after one.
                absdiff(im, prev, diff);
                prev = (im.Clone() as int[,]);
            }
            while (countNonZero(diff) > 0);
        }

        void absdiff(int[,] im, int[,] prev, int[,] diff)
        {
            int w = im.GetLength(0);
            int h = im.GetLength(1);

            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    // Gives 1 wherever a pixel changed since the previous round and 0 elsewhere.
                    diff[i, j] = Math.Abs(im[i, j] - prev[i, j]);
                }
            }
        }

        int countNonZero(int[,] diff)
        {
            int nonzero = 0;
            int w = diff.GetLength(0);
            int h = diff.GetLength(1);
            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    if (diff[i, j] != 0)
                        nonzero++;
                }
            }

            return nonzero;
        }
        #endregion
    }
}

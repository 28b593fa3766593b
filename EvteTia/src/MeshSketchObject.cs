/*
 * Holds one sketch: its strokes and paint strokes, the plane they are lifted onto, and the
 * candidate planes and room-axis directions used to choose that plane. The constructors, AddStroke
 * and AddPaintStroke make this sketch the host of each stroke they take, which Draw3D relies on.
 * StoreTmpPosition3 snapshots the 3D data of the current strokes and CopyTmpPosition3 writes it
 * back, so they must be called in that order around a trial change. Move shifts only screen-space
 * data and Transform only 3D data. Clone builds a separate copy through CopyStroke.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MyGeometry;
using Tao.OpenGl;

namespace EvteTia
{
    // A group of strokes that lies on one host plane, with the contacts to other sketches and the
    // candidate planes the optimisation chooses from. Vanishing directions are indices of the
    // room axes x, y, z (0, 1, 2).
    public class MeshSketchObject
    {
        public List<MeshStroke> strokes = new List<MeshStroke>();
        /// <summary>
        /// Brush strokes drawn as textured quads by DrawPaintStokesTextured; they count toward
        /// neither has3d, length nor the vanishing directions.
        /// </summary>
        public List<MeshStroke> paintStrokes = new List<MeshStroke>();
        public List<SketchContact> contacts = new List<SketchContact>();
        public Plane hostPlane;
        public Plane initialPlane;
        /// <summary>
        /// Used only together with fixedPoint: Clone and Transform handle the two only when both
        /// are set.
        /// </summary>
        public Plane fixePointPlane;
        public StrokePoint fixedPoint;
        public List<Plane> candidatePlanes = new List<Plane>();
        /// <summary>
        /// Lists of candidate planes; a clone has one group, which is its own candidatePlanes list.
        /// </summary>
        public List<List<Plane>> candidatePlaneGroups = new List<List<Plane>>();
        public Vector3d[] candidatePlaneNormals = new Vector3d[0];
        // Probability of each room axis being the canvas normal.
        public double[] vanishingDirProb = new double[3];
        public Cuboid strokeOffsetPolygon;
        public ElementalGeometry hostGeometry;
        public SketchHinge hinge;
        public Color color = Color.Black;
        /// <summary>
        /// -1 until a value is assigned; Clone does not carry it over.
        /// </summary>
        public int index = -1;
        public bool determined;
        public bool grouped;
        public bool has3d;
        public bool isHingeSketch;
        public bool isNonAxisAligned;
        public bool layerActive = true;
        public bool excludeFromOptimization;

        // 3D state saved by StoreTmpPosition3, one entry per stroke.
        List<MeshStroke> tmpStrokes = new List<MeshStroke>();
        List<Vector3d[]> tmpPos3 = new List<Vector3d[]>();
        List<Vector3d[]> tmpMesh3 = new List<Vector3d[]>();
        List<Point3[]> tmpLines3 = new List<Point3[]>();

        /// <summary>
        /// A stroke listed twice is added once. has3d is true only for a non-empty list whose
        /// strokes all have 3D, so an empty list gives false.
        /// </summary>
        public MeshSketchObject(List<MeshStroke> strokeList)
        {
            foreach (MeshStroke s in strokeList)
            {
                AddStroke(s);
            }
            has3d = strokes.Count > 0 && strokes.TrueForAll(s => s.has3d);
        }

        public MeshSketchObject(MeshStroke stroke) : this(new List<MeshStroke> { stroke })
        {
        }

        /// <summary>
        /// Merges sketches: all their strokes and paint strokes join the new sketch, which becomes
        /// their host, while the source sketches keep their own lists. Flags, planes and contacts
        /// are not carried over.
        /// </summary>
        public MeshSketchObject(List<MeshSketchObject> sketches) : this(sketches.SelectMany(s => s.strokes).ToList())
        {
            foreach (MeshSketchObject s in sketches)
            {
                foreach (MeshStroke p in s.paintStrokes)
                {
                    AddPaintStroke(p);
                }
            }
        }

        // Screen-space box around every stroke point, computed on each read.
        public Quad2D axisAlignedBoundRect
        {
            get
            {
                // An empty sketch gets the box of one zero point instead of an empty point list.
                List<Vector2d> pts = strokes.SelectMany(s => s.Get2DPoints()).ToList();
                return Utils.FindBoundingBox(pts.Count > 0 ? pts : new List<Vector2d> { new Vector2d() });
            }
        }

        // The box around the host plane, computed on each read; null while the sketch is not lifted.
        public Cuboid hostingCuboid
        {
            get
            {
                return hostPlane == null ? null : Utils.FindBoundingBox(hostPlane.points.Select(p => p.pos).ToList());
            }
        }

        /// <summary>
        /// Copies strokes, paint strokes, flags and the two arrays. Contacts, hinge, host geometry,
        /// offset polygon, index and isHingeSketch are left at their defaults in the copy.
        /// </summary>
        public object Clone()
        {
            MeshSketchObject c = new MeshSketchObject(strokes.ConvertAll(CopyStroke));
            foreach (MeshStroke p in paintStrokes)
            {
                c.AddPaintStroke(CopyStroke(p));
            }
            c.color = color;
            c.grouped = grouped;
            c.determined = determined;
            c.has3d = has3d;
            c.isNonAxisAligned = isNonAxisAligned;
            c.layerActive = layerActive;
            c.excludeFromOptimization = excludeFromOptimization;
            c.vanishingDirProb = (double[])vanishingDirProb.Clone();
            c.candidatePlaneNormals = (Vector3d[])candidatePlaneNormals.Clone();
            if (hostPlane != null)
            {
                // The copy's only candidate is its own host plane, as for a loaded sketch.
                c.hostPlane = hostPlane.Copy();
                c.hostPlane.color = hostPlane.color;
                c.hostPlane.textureId = hostPlane.textureId;
                // The copied plane points back to the copy, not to the original.
                c.hostPlane.hostSketch = c;
                c.candidatePlanes.Add(c.hostPlane);
                c.candidatePlaneGroups.Add(c.candidatePlanes);
            }
            if (initialPlane != null)
            {
                c.initialPlane = initialPlane.Copy();
            }
            // Copied only when both the point and its plane are set, the same pair that Transform
            // requires.
            if (fixedPoint != null && fixePointPlane != null)
            {
                c.fixedPoint = new StrokePoint(fixedPoint.pos2) { pos3 = fixedPoint.pos3, pos3_origin = fixedPoint.pos3_origin };
                c.fixePointPlane = fixePointPlane.Copy();
            }
            return c;
        }

        // A stroke without split lines, or whose split lines have no 3D ends yet, is copied here
        // and left without split data, as if not yet analysed; the others are cloned.
        static MeshStroke CopyStroke(MeshStroke s)
        {
            List<LineSegment2> lines = s.splitStrokeRegressionLines;
            MeshStroke c;
            // Cloned when the direction and line counts differ, or when there are lines and all
            // have 3D ends. Otherwise rebuilt: 2 lines and 2 directions with one line lacking u3
            // go to the rebuild, and so do 0 lines with 0 directions, since Count > 0 fails.
            if (s.splitStrokeVanishingDirs.Count != lines.Count
                || (lines.Count > 0 && lines.TrueForAll(l => l.u3 != null && l.v3 != null)))
            {
                c = (MeshStroke)s.Clone();
            }
            else
            {
                // Each point is rebuilt from its fields; the mesh data goes into new lists.
                c = new MeshStroke(s.strokePoints.ConvertAll(p => new StrokePoint(p.pos2)
                {
                    pos2_origin = p.pos2_origin, pos3 = p.pos3, pos3_origin = p.pos3_origin, speed = p.speed,
                    opacity = p.opacity, size = p.size, color = p.color
                }), s.size2);
                c.size3 = s.size3;
                c.strokeStyle = s.strokeStyle;
                c.color = s.color;
                c.opacity = s.opacity;
                c.vanishingDir = s.vanishingDir;
                c.meshVertices2 = new List<Vector2d>(s.meshVertices2);
                c.meshVertices3 = new List<Vector3d>(s.meshVertices3);
                c.meshFaceIndex = new List<int>(s.meshFaceIndex);
            }
            // Both branches carry over has3d and a separate probability array.
            c.has3d = s.has3d;
            c.vanishingDirProb = (double[])s.vanishingDirProb.Clone();
            return c;
        }

        // The sketch becomes the stroke's host.
        public void AddStroke(MeshStroke s)
        {
            if (!strokes.Contains(s))
            {
                strokes.Add(s);
            }
            s.hostSketchObject = this;
        }

        /// <summary>
        /// Same rule as AddStroke, for the paint list.
        /// </summary>
        public void AddPaintStroke(MeshStroke s)
        {
            if (!paintStrokes.Contains(s))
            {
                paintStrokes.Add(s);
            }
            s.hostSketchObject = this;
        }

        /// <summary>
        /// A contact already in the list is not added again.
        /// </summary>
        public void AddContacts(SketchContact c)
        {
            if (!contacts.Contains(c))
            {
                contacts.Add(c);
            }
        }

        public void AddCandidatePlane(Plane p)
        {
            if (!candidatePlanes.Contains(p))
            {
                candidatePlanes.Add(p);
            }
        }

        // Saves the 3D positions (points, mesh, split line ends) so a trial projection can be undone.
        public void StoreTmpPosition3()
        {
            // The stroke list is copied so entry k of every saved array stays matched to
            // tmpStrokes[k] even if strokes changes later.
            tmpStrokes = new List<MeshStroke>(strokes);
            tmpPos3 = strokes.ConvertAll(s => s.Get3DPoints().ToArray());
            tmpMesh3 = strokes.ConvertAll(s => s.meshVertices3.ToArray());
            tmpLines3 = strokes.ConvertAll(s =>
            {
                // Ends are stored flat, u3 at 2i and v3 at 2i + 1: three lines give six entries.
                Point3[] ends = new Point3[s.splitStrokeRegressionLines.Count * 2];
                for (int i = 0; i < s.splitStrokeRegressionLines.Count; i++)
                {
                    ends[2 * i] = s.splitStrokeRegressionLines[i].u3;
                    ends[2 * i + 1] = s.splitStrokeRegressionLines[i].v3;
                }
                return ends;
            });
        }

        /// <summary>
        /// Restores the snapshot to the strokes saved by the last StoreTmpPosition3, including any
        /// since removed from strokes. Before any store the lists are empty and nothing changes.
        /// </summary>
        public void CopyTmpPosition3()
        {
            for (int k = 0; k < tmpStrokes.Count; k++)
            {
                MeshStroke s = tmpStrokes[k];
                // Stops at the shorter length, so points added after the store keep their current
                // 3D values.
                for (int i = 0; i < s.strokePoints.Count && i < tmpPos3[k].Length; i++)
                {
                    s.strokePoints[i].pos3 = tmpPos3[k][i];
                }
                // Replaced as a whole, so the mesh returns to its stored length.
                s.meshVertices3 = new List<Vector3d>(tmpMesh3[k]);
                // The same shorter-length rule applies to split lines added after the store.
                for (int i = 0; i < s.splitStrokeRegressionLines.Count && 2 * i < tmpLines3[k].Length; i++)
                {
                    s.splitStrokeRegressionLines[i].u3 = tmpLines3[k][2 * i];
                    s.splitStrokeRegressionLines[i].v3 = tmpLines3[k][2 * i + 1];
                }
            }
        }

        /// <summary>
        /// Sets the flag on the sketch and on every current stroke; paint strokes are left as they
        /// are.
        /// </summary>
        public void Tag3D(bool is3d)
        {
            has3d = is3d;
            foreach (MeshStroke s in strokes)
            {
                s.has3d = is3d;
            }
        }

        public void TagAsDetermined()
        {
            determined = true;
        }

        public void TagAsUndetermined()
        {
            determined = false;
        }

        public void SetColor(Color c)
        {
            color = c;
        }

        // Moves the screen-space data by off pixels.
        public void Move(Vector2d off)
        {
            // Only drawn strokes and the fixed point move; paint strokes and the host plane keep
            // their positions.
            foreach (MeshStroke s in strokes)
            {
                foreach (StrokePoint p in s.strokePoints)
                {
                    p.pos2 += off;
                }
                foreach (StrokePoint p in s.vanishingDirPoints)
                {
                    p.pos2 += off;
                }
                for (int i = 0; i < s.meshVertices2.Count; i++)
                {
                    s.meshVertices2[i] += off;
                }
                // The 2D ends of the split lines move with the points.
                foreach (LineSegment2 l in s.splitStrokeRegressionLines)
                {
                    l.u.pos += off;
                    l.v.pos += off;
                }
            }
            if (fixedPoint != null)
            {
                fixedPoint.pos2 += off;
            }
        }

        // Moves everything 3D that belongs to the sketch; contacts are shared and are left to the caller.
        public void Transform(Matrix4d T)
        {
            foreach (MeshStroke s in strokes)
            {
                TransformStroke(s, T);
            }
            foreach (MeshStroke s in paintStrokes)
            {
                TransformStroke(s, T);
            }
            // The host plane's parts are moved one by one: the plane, then its canvas, hull and
            // faces where present, then the paint quads' points.
            if (hostPlane != null)
            {
                hostPlane.Transform(T);
                hostPlane.drawingCanvas?.Transform(T);
                hostPlane.convexHull?.Transform(T);
                hostPlane.triangleFaces?.ForEach(f => f.Transform(T));
                hostPlane.paintStrokePoints.ForEach(p => p.Transform(T));
            }
            if (fixedPoint != null && fixePointPlane != null)
            {
                fixedPoint.Transform(T);
                fixePointPlane.Transform(T);
            }
            // The offset polygon moves only when one is set.
            strokeOffsetPolygon?.Transform(T);
        }

        static void TransformStroke(MeshStroke s, Matrix4d T)
        {
            s.strokePoints.ForEach(p => p.Transform(T));
            s.vanishingDirPoints.ForEach(p => p.Transform(T));
            s.Transform(T);
            foreach (LineSegment2 l in s.splitStrokeRegressionLines)
            {
                l.u3?.Transform(T);
                l.v3?.Transform(T);
            }
        }

        // True when a 3D stroke of this sketch passes through the other sketch's canvas.
        public bool IsIntersect(MeshSketchObject other)
        {
            if (other == null || other == this || other.hostPlane == null)
            {
                return false;
            }
            // The plane's drawing canvas is tested when it has one, else the plane itself.
            PlanarShape3 canvas = other.hostPlane.drawingCanvas ?? other.hostPlane;
            Vector3d n = canvas.normal, c = canvas.center, hit;
            foreach (MeshStroke s in strokes)
            {
                // A crossing is a change of side between successive points off the plane, so a
                // stroke that only touches the canvas does not count.
                Vector3d last = new Vector3d();
                // dl starts at 0, so the first point off the plane only records its side and
                // cannot count as a crossing.
                double dl = 0;
                foreach (StrokePoint p in s.strokePoints)
                {
                    // Signed distance along the normal: a point at 0.3 followed by one at -0.1
                    // gives dl * d < 0, so the segment between them is tested against the canvas
                    // outline.
                    double d = (p.pos3 - c).Dot(n);
                    // A point on the plane is skipped without becoming last, so the points on
                    // either side of it are compared directly.
                    if (d == 0)
                    {
                        continue;
                    }
                    if (dl * d < 0 && Utils.IsLinePlaneIntersect(last, p.pos3, n, canvas.points, out hit))
                    {
                        return true;
                    }
                    last = p.pos3;
                    dl = d;
                }
            }
            return false;
        }

        /// <summary>
        /// Sum over the drawn strokes only; 0 for an empty sketch.
        /// </summary>
        public double Get3DLength()
        {
            double len = 0;
            foreach (MeshStroke s in strokes)
            {
                len += s.Get3DLength();
            }
            return len;
        }

        /// <summary>
        /// Keeps only axis indices 0 to 2 and drops repeats, so the result lists each axis at most
        /// once, in order of first appearance.
        /// </summary>
        static void AddDir(List<int> dirs, int d)
        {
            if (d >= 0 && d < 3 && !dirs.Contains(d))
            {
                dirs.Add(d);
            }
        }

        // Directions decided by the stroke inference: one per split segment. A new list each call.
        public List<int> GetDeterminedVanishingDirs()
        {
            List<int> dirs = new List<int>();
            foreach (MeshStroke s in strokes)
            {
                s.splitStrokeVanishingDirs.ForEach(d => AddDir(dirs, d));
            }
            return dirs;
        }

        // Every direction a stroke may follow: segment directions, the whole-stroke direction and
        // the directions about as close to the stroke as the best one.
        public List<int> GetVanishingDirIndices()
        {
            List<int> dirs = GetVanishingDirIndices_o();
            foreach (MeshStroke s in strokes)
            {
                // Adds the stroke's confident directions after the segment and whole-stroke ones.
                s.confidentVanishingDirs.ForEach(d => AddDir(dirs, d));
            }
            return dirs;
        }

        // Segment directions; a stroke not yet split into segments gives its whole-stroke direction.
        public List<int> GetVanishingDirIndices_o()
        {
            List<int> dirs = new List<int>();
            foreach (MeshStroke s in strokes)
            {
                // The whole-stroke direction is used only while no segment directions exist.
                if (s.splitStrokeVanishingDirs.Count == 0)
                {
                    AddDir(dirs, s.vanishingDir);
                }
                s.splitStrokeVanishingDirs.ForEach(d => AddDir(dirs, d));
            }
            return dirs;
        }

        // The inference before strokes were split: one direction per whole stroke.
        public List<int> GetVanishingDirIndices_old()
        {
            List<int> dirs = new List<int>();
            foreach (MeshStroke s in strokes)
            {
                AddDir(dirs, s.vanishingDir);
            }
            return dirs;
        }

        /// <summary>
        /// Draws the screen-space line of every stroke in one colour and width.
        /// </summary>
        public void Draw2D(Color c, float size)
        {
            foreach (MeshStroke s in strokes)
            {
                s.Draw2DLine(c, size);
            }
        }

        // The 3D ribbons are oriented by the host plane of each stroke's sketch, so strokes
        // whose host has no plane are skipped.
        public void Draw3D(Color c, bool useOcclusion)
        {
            foreach (MeshStroke s in strokes)
            {
                if (s.hostSketchObject?.hostPlane == null)
                {
                    continue;
                }
                // Styles below 5 are drawn as shaded meshes in c; the others are drawn with their
                // texture, and c is not passed to them.
                if (s.strokeStyle < 5)
                {
                    s.DrawTriMeshShaded3D(false, c, useOcclusion);
                }
                else
                {
                    s.DrawTriMeshTextured3D(useOcclusion);
                }
            }
        }

        /// <summary>
        /// Shaded highlight pass over the same strokes as Draw3D, without occlusion.
        /// </summary>
        public void Draw3DHighlight(Color c)
        {
            foreach (MeshStroke s in strokes)
            {
                if (s.hostSketchObject?.hostPlane != null)
                {
                    s.DrawTriMeshShaded3D(true, c, false);
                }
            }
        }

        // Brush quads of the paint strokes' points, in the stroke colour at each point's opacity.
        public void DrawPaintStokesTextured()
        {
            // With no paint strokes no GL state is touched.
            if (paintStrokes.Count == 0)
            {
                return;
            }
            // Alpha blending lets each point's opacity set its transparency.
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, SketchView.brushTextureId);
            // Texture coordinates of the four quad corners in order: (0,0), (0,1), (1,1), (1,0).
            float[] uv = { 0, 0, 0, 1, 1, 1, 1, 0 };
            Gl.glBegin(Gl.GL_QUADS);
            foreach (MeshStroke s in paintStrokes)
            {
                foreach (StrokePoint p in s.strokePoints)
                {
                    // Points without a quad are skipped.
                    if (p.texQuad == null)
                    {
                        continue;
                    }
                    // Opacity is the byte alpha, 0 clear to 255 opaque.
                    Gl.glColor4ub(s.color.R, s.color.G, s.color.B, p.opacity);
                    Point3[] q = p.texQuad.points;
                    for (int k = 0; k < 4; k++)
                    {
                        Gl.glTexCoord2f(uv[2 * k], uv[2 * k + 1]);
                        Gl.glVertex3d(q[k].pos.x, q[k].pos.y, q[k].pos.z);
                    }
                }
            }
            // Texturing and blending are switched off afterwards; the brush texture stays bound.
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glDisable(Gl.GL_BLEND);
        }
    }
}

/*
 * Writes the record's sketch objects to plain text and OBJ files and reads painted strokes back
 * in. It also pastes or replaces sketch objects taken from another ImageRecord, and turns mouse
 * input into view and translation changes. The save methods walk meshSketchObjects, their host
 * planes, strokes and stroke geometry. The OBJ writers emit every vertex first and then the faces,
 * which use 1-based indices counted over the vertices already written. SavePaintingStrokes and
 * ReadPaintingStrokes share one line layout. The viewing handlers run in down, move, up order:
 * down starts the trackball, each move folds currTransformation into modelTransformation and then
 * resets currTransformation to identity, and up ends the drag and refreshes the views.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MyGeometry;

using Emgu.CV;
using Emgu.CV.Structure;
namespace EvteTia
{
	public partial class ImageRecord : IDisposable
	{
        /// <summary>
        /// Writes a text dump in three sections. The first is the sketch count, then for each
        /// sketch the host plane points and the drawing canvas points, each list preceded by its
        /// length. Next come the surfaces after a header line; no surface count is written, so a
        /// reader can only find where this section ends from the next header. Last come the
        /// per-stroke geometry pieces.
        /// </summary>
        public void SaveHostingPlanesToFile(string filename)
        {
            StreamWriter writer = new StreamWriter(filename);
            // The count goes first so a reader knows how many plane and canvas blocks follow
            // before the surface header.
            writer.WriteLine(meshSketchObjects.Count);
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                Plane hostPlane = sketch.hostPlane;
                writer.WriteLine(hostPlane.points.Length);
                foreach (Point3 point in hostPlane.points)
                {
                    writer.Write(point.pos[0].ToString() + " " + point.pos[1].ToString() + " " + point.pos[2].ToString());
                    writer.WriteLine();
                }
                PlanarShape3 drawingCanvas = hostPlane.drawingCanvas;
                writer.WriteLine(drawingCanvas.points.Length);
                foreach (Point3 point in drawingCanvas.points)
                {
                    writer.Write(point.pos[0].ToString() + " " + point.pos[1].ToString() + " " + point.pos[2].ToString());
                    writer.WriteLine();
                }
            }
            // These header lines mark where the sections split, since neither the surface list nor
            // the stroke section has a leading count.
            writer.WriteLine("Surface across strokes:");
            foreach (FoldingPlanar surface in surfaces)
            {
                int ptCount = surface.points.Length;
                writer.WriteLine(ptCount.ToString());
                foreach (Point3 pt in surface.points)
                {

                    writer.Write(pt.pos.x + " ");
                    writer.Write(pt.pos.y + " ");
                    writer.WriteLine(pt.pos.z + " ");
                }
            }
            writer.WriteLine("Stroke geometry.");
            
            int sketch_cnt = 0;
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                // Starts at -1 and is raised before the geometry check, so skipped strokes still
                // use up an index. The number written is each stroke's position in sketch.strokes;
                // for example, strokes 0 and 1 without geometry and stroke 2 with geometry give
                // "sketch 2 ...".
                int stroke_cnt = -1;
                foreach (MeshStroke stroke in sketch.strokes)
                {
                    stroke_cnt++;
                    if(stroke.geometry!=null&&stroke.geometry.Count>0)
                    {

                        int count = stroke.geometry.Count;
                        // Header for one stroke: sketch position, stroke position and number of
                        // geometry pieces. Each piece then follows as a point count and that many
                        // "x y z" lines.
                        writer.WriteLine(sketch_cnt.ToString() + " " + stroke_cnt.ToString() + " " + count.ToString());
                        for(int i=0; i< count; ++i)
                        {
                            int ptCount = stroke.geometry[i].points.Length;
                            writer.WriteLine(ptCount.ToString());
                            foreach (Point3 pt in stroke.geometry[i].points)
                            {
                                writer.Write(pt.pos.x + " ");
                                writer.Write(pt.pos.y + " ");
                                writer.WriteLine(pt.pos.z + " ");
                            }
                        }
                    }
                }
                ++sketch_cnt;
            }
            writer.Close();
            System.Console.WriteLine("saved file to " + filename);
        }
        /// <summary>
        /// Writes every non-null hosting cuboid as an OBJ quad mesh. All vertices come first, eight
        /// per cuboid, then six quad faces per cuboid. The face indices are only correct if each
        /// cuboid has exactly eight points, with points 0 to 3 forming one face and points 4 to 7
        /// the opposite face in matching order.
        /// </summary>
        public void SaveHostingCuboids(string filename)
        {
            StreamWriter writer = new StreamWriter(filename);
            int cuboid_count = 0;
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                Cuboid hostingCuboid = sketch.hostingCuboid;
                if (hostingCuboid != null)
                {
                    foreach (Point3 point in hostingCuboid.points)
                    {
                        writer.Write("v ");
                        writer.Write(point.pos[0].ToString() + " ");
                        writer.Write(point.pos[1].ToString() + " ");
                        writer.Write(point.pos[2].ToString() + " ");
                        writer.WriteLine();
                    }
                    ++cuboid_count;
                }
            }
            int cuboid_id = 0;
            // Index of the first vertex of the current cuboid, counted from zero. It advances by 8
            // per cuboid, and each index gets 1 added because OBJ numbering starts at 1.
            int pl_id = 0;
            // cuboid_id counts cuboids, and cuboid_count counts only the non-null cuboids written
            // above, so faces are emitted once per vertex block.
            while (cuboid_id<cuboid_count)
            {
                // The second face reuses the first face's pattern, shifted to the cuboid's second
                // group of four vertices.
                int face_offset = 4;
                writer.Write("f ");
                writer.Write((pl_id + 1).ToString() + " ");
                writer.Write((pl_id + 2).ToString() + " ");
                writer.Write((pl_id + 3).ToString() + " ");
                writer.WriteLine((pl_id + 4).ToString());
                writer.Write("f ");
                writer.Write((pl_id + face_offset+1).ToString() + " ");
                writer.Write((pl_id + face_offset + 2).ToString() + " ");
                writer.Write((pl_id + face_offset + 3).ToString() + " ");
                writer.WriteLine((pl_id + face_offset + 4).ToString());
                // Side faces join edge i of the first quad to the matching edge of the second, and
                // the modulo wraps i = 3 back to vertex 0. For the second cuboid (pl_id = 8) and i
                // = 3 this writes "f 12 9 13 16".
                for (int i = 0; i < 4; i++)
                {
                    writer.Write("f ");
                    writer.Write((pl_id + i+1).ToString() + " ");
                    writer.Write((pl_id + (i + 1) % 4 + 1).ToString() + " ");
                    writer.Write((pl_id + 4 + (i + 1) % 4 + 1).ToString() + " ");
                    writer.WriteLine((pl_id + 4 + i + 1).ToString() + " ");
                }
                ++cuboid_id;
                pl_id += 8;
            }
            writer.Close();
        }
        /// <summary>
        /// Prints an error line for every sketch whose candidatePlanes list is empty, naming the
        /// sketch by its position in meshSketchObjects.
        /// </summary>
        private void CheckSketchesCandidatePlanesStatus()
        {
            int count = 0;
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                if (sketch.candidatePlanes.Count == 0)
                {
                    System.Console.WriteLine("ERROR: #sketch " + count + " has no candidat planes ... ");
                }
                count++;
            }
        }
        /// <summary>
        /// Writes one OBJ holding a polygon for every planar element of the sketches' stroke offset
        /// polygons, of offsetSurfaces, and of every stroke geometry piece. The file at the given
        /// name is not written. Output goes to a sibling file with the extension replaced, so
        /// "scene.txt" becomes "scene_cuboid.obj". If the name has no dot, LastIndexOf returns -1
        /// and Substring throws.
        /// </summary>
        public void SaveStrokeOffsetPolygons(string filename)
        {

            string cuboidfilename = filename.Substring(0, filename.LastIndexOf('.')) + "_cuboid.obj";
            StreamWriter cuboidFileWriter = new StreamWriter(cuboidfilename);

            int poly_count = 0;
            // Holds the vertex count of each polygon in the order its vertices were written. The
            // face loop below needs it to turn these counts back into consecutive index ranges.
            List<int> polyPointCount = new List<int>();
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                Cuboid c = sketch.strokeOffsetPolygon;
                if (c != null)
                {
                    foreach (PlanarShape3 pl in c.planarElements)
                    {
                        foreach (Point3 point in pl.points)
                        {
                            cuboidFileWriter.Write("v ");
                            cuboidFileWriter.Write(point.pos[0].ToString() + " ");
                            cuboidFileWriter.Write(point.pos[1].ToString() + " ");
                            cuboidFileWriter.Write(point.pos[2].ToString() + " ");
                            cuboidFileWriter.WriteLine();
                        }
                        ++poly_count;
                        polyPointCount.Add(pl.points.Length);
                    }
                }
            }
            // save other surfaces ...
            foreach(Cuboid c in offsetSurfaces)
            {
                foreach (PlanarShape3 pl in c.planarElements)
                {
                    foreach (Point3 point in pl.points)
                    {
                        cuboidFileWriter.Write("v ");
                        cuboidFileWriter.Write(point.pos[0].ToString() + " ");
                        cuboidFileWriter.Write(point.pos[1].ToString() + " ");
                        cuboidFileWriter.Write(point.pos[2].ToString() + " ");
                        cuboidFileWriter.WriteLine();
                    }
                    ++poly_count;
                    polyPointCount.Add(pl.points.Length);
                }
            }

            // save the 3D stroke polylines
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                int stroke_cnt = -1;
                foreach (MeshStroke stroke in sketch.strokes)
                {
                    stroke_cnt++;
                    if (stroke.geometry != null && stroke.geometry.Count > 0)
                    {
                        foreach (FoldingPlanar folding in stroke.geometry)
                        {
                            foreach (PlanarShape3 pl in folding.planarElements)
                            {
                                // Stroke polygons are written back to front, which reverses their
                                // vertex order and so their face winding in the OBJ compared with
                                // the other polygons here.
                                for(int i= pl.points.Length-1;i>=0;--i)
                                {
                                    Point3 point = pl.points[i];
                                    cuboidFileWriter.Write("v ");
                                    Vector3d pos = point.pos;
                                    cuboidFileWriter.Write(pos.x + " ");
                                    cuboidFileWriter.Write(pos.y + " ");
                                    cuboidFileWriter.WriteLine(pos.z + " ");
                                    
                                }
                                ++poly_count;
                                polyPointCount.Add(pl.points.Length);
                            }
                        }
                    }
                }
            }


            // Each face takes the next polyPointCount[index] vertices. For example, counts 4, 4
            // and 3 give faces 1-4, 5-8 and 9-11, with pointoffset going 0, 4, 8, 11.
            int index = 0;
            int pointoffset = 0;
            for (; index < poly_count; ++index)
            {
                cuboidFileWriter.Write("f ");
                for (int i = 0; i < polyPointCount[index]; ++i)
                {
                    cuboidFileWriter.Write((i + pointoffset + 1).ToString() + " ");
                }
                cuboidFileWriter.WriteLine();
                pointoffset += polyPointCount[index];
            }
            cuboidFileWriter.Close();
        }
        /// <summary>
        /// Writes the triangle meshes of all strokes as one OBJ. Each stroke's local face indices
        /// are shifted by the number of vertices written before it. The y coordinate is negated on
        /// output while x and z are written as they are.
        /// </summary>
        public void SaveUserSketches(string filename)
        {
            StreamWriter writer = new StreamWriter(filename);
            // offsets starts with a single 0, so offsets[stroke_cnt] always exists when the next
            // running total is appended.
            List<int> offsets = new List<int>();
            List<MeshStroke> strokes = new List<MeshStroke>();
            offsets.Add(0);
            int stroke_cnt = 0;
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                foreach (MeshStroke stroke in sketch.strokes)
                {
                    foreach (Vector3d point in stroke.meshVertices3)
                    {
                        writer.Write("v ");
                        writer.Write(point[0].ToString() + " ");
                        writer.Write((-1.0 * point[1]).ToString() + " ");
                        writer.Write(point[2].ToString());
                        writer.WriteLine();
                    }
                    // offsets holds running totals: offsets[k] is the number of vertices written
                    // before stroke k. For example, strokes with 5 and 7 vertices give offsets =
                    // 0, 5, 12.
                    offsets.Add(offsets[stroke_cnt] + stroke.meshVertices3.Count);
                    strokes.Add(stroke);
                    stroke_cnt++;
                }
            }
            for (int i = 0; i < stroke_cnt; i++)
            {
                int offset = offsets[i];
                MeshStroke stroke = strokes[i];
                // meshFaceIndex is read as flat triples, one triangle each. For example, the
                // triple 0, 1, 2 of a stroke whose offset is 5 is written as "f 6 7 8".
                for (int j = 0; j < stroke.meshFaceIndex.Count; j += 3)
                {
                    int index = offset + stroke.meshFaceIndex[j];
                    writer.Write("f ");
                    index++;
                    writer.Write(index.ToString() + " ");
                    index = offset + stroke.meshFaceIndex[j + 1];
                    index++;
                    writer.Write(index.ToString() + " ");
                    index = offset + stroke.meshFaceIndex[j + 2];
                    index++;
                    writer.Write(index.ToString());
                    writer.WriteLine();
                }
            }
            writer.Close();
        }
        /// <summary>
        /// Returns true when painting cannot be saved: there are no hosting planes, or a non-null
        /// plane has a stroke point that is null, lacks its 2D or 3D position, or has a null or
        /// unset texture quad point. Returns false only when every point passes these checks.
        /// </summary>
        public bool notReadyToSavePainting()
        {
            if (allHostingPlanes.Count == 0) return true;
            foreach (Plane p in allHostingPlanes)
            {
                // The list holds null for a sketch without a plane after DecidePlaneOptimization.
                if (p == null)
                    continue;
                foreach(StrokePoint sp in p.paintStrokePoints)
                {
                    if(sp==null|| Utils.isNull(sp.pos2) || Utils.isNull(sp.pos3))
                    {
                        return true;
                    }
                    foreach(Point3 t in sp.texQuad.points)
                    {
                        if (t==null|| Utils.isNull(t.pos))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Writes the line layout that ReadPaintingStrokes parses. The first line is the plane
        /// count. Each plane then gets a "sketch index, point count" line, and each of its points
        /// gets an ARGB line, a "size x2 y2 x3 y3 z3" line and one "x y z" line per texture quad
        /// point. It returns without writing anything when the painting is not ready.
        /// </summary>
        public void SavePaintingStrokes(string filename)
        {
            if (notReadyToSavePainting())
            {
                return;
            }

            StreamWriter writer = new StreamWriter(filename);
            // Runs before the planes are written so that each hostSketch.index is current. The
            // reader uses that index as a position in meshSketchObjects.
            AssignSketchIndex();
            // Null planes are dropped here so the count written matches the blocks that follow.
            List<Plane> planes = allHostingPlanes.FindAll(p => p != null);
            writer.WriteLine(planes.Count);
            foreach (Plane plane in planes)
            {
                writer.WriteLine(plane.hostSketch.index + " " + plane.paintStrokePoints.Count);
                foreach (StrokePoint sp in plane.paintStrokePoints)
                {
                    writer.WriteLine(sp.color.A + " " + sp.color.R + " " + sp.color.G + " " + sp.color.B);
                    writer.WriteLine(sp.size+" " +sp.pos2.x+ " " + sp.pos2.y + " " + sp.pos3.x + " " + sp.pos3.y + " " + sp.pos3.z);
                    foreach (Point3 p in sp.texQuad.points)
                    {
                        writer.WriteLine(p.pos.x + " " + p.pos.y + " " + p.pos.z);
                    }
                }
            }
            writer.Close();
            System.Console.WriteLine("saved painting strokes to " + filename);
        }
        /// <summary>
        /// Parses files in the SavePaintingStrokes layout and replaces the paintStrokePoints of the
        /// host plane of each listed sketch. The sketch index is used directly as a position in
        /// meshSketchObjects, so the sketches must be in the same order as when the file was saved.
        /// A malformed line or an index out of range throws.
        /// </summary>
        public void ReadPaintingStrokes(string filename)
        {
            if (meshSketchObjects == null)
            {
                return;
            }
            StreamReader reader = new StreamReader(filename);
            char[] split = { ' ', '\t' };
            string oneLine = "";

            // The outer loop reads block after block until end of file, each led by its own plane
            // count, so several saved blocks one after another are all read.
            while(reader.Peek()>-1)
            {
                oneLine = reader.ReadLine();
                string[] strs = oneLine.Split(split);
                int shapeCount = int.Parse(strs[0]);
                for(int i=0;i<shapeCount;++i)
                {
                    oneLine = reader.ReadLine();
                    strs = oneLine.Split(split);
                    int sketchIndex = int.Parse(strs[0]);
                    int strokePointCount = int.Parse(strs[1]);
                    Plane plane = meshSketchObjects[sketchIndex].hostPlane;
                    List<StrokePoint> strokePointList = new List<StrokePoint>() { };
                    for (int j=0;j< strokePointCount; ++j)
                    {
                        oneLine = reader.ReadLine();
                        strs = oneLine.Split(split);
                        byte a = byte.Parse(strs[0]);
                        byte r = byte.Parse(strs[1]);
                        byte g = byte.Parse(strs[2]);
                        byte b = byte.Parse(strs[3]);
                        Color c = Color.FromArgb(a,r,g,b);
                        oneLine = reader.ReadLine();
                        strs = oneLine.Split(split);
                        float brushSize = float.Parse(strs[0]);
                        double x2 = double.Parse(strs[1]);
                        double y2 = double.Parse(strs[2]);
                        double x3 = double.Parse(strs[3]);
                        double y3 = double.Parse(strs[4]);
                        double z3 = double.Parse(strs[5]);

                        StrokePoint sp = new StrokePoint(new Vector2d(x2, y2));
                        sp.pos3 = new Vector3d(x3, y3, z3);
                        sp.size = brushSize;
                        sp.color = c;
                        strokePointList.Add(sp);
                        Point3[] ps = new Point3[4];
                        // Exactly four quad point lines are read per stroke point, so a file whose
                        // quads had another point count would lose alignment from this point
                        // onward.
                        for(int k=0;k<4;++k)
                        {
                            oneLine = reader.ReadLine();
                            strs = oneLine.Split(split);
                            double px = double.Parse(strs[0]);
                            double py = double.Parse(strs[1]);
                            double pz = double.Parse(strs[2]);
                            ps[k] = new Point3(new Vector3d(px,py, pz));
                        }
                        sp.texQuad = new Quad3D(ps);
                    }
                    // The new list replaces the plane's strokes rather than adding to them; a
                    // sketch listed twice keeps only its last block.
                    plane.paintStrokePoints = strokePointList;
                }
            }
            reader.Close();
        }
        /// <summary>
        /// Prints the three vanishing direction probabilities of each stroke of every selected
        /// sketch, followed by the sketch's own three values.
        /// </summary>
        public void PrintSketchVanishingProbability()
        {
            if (selectedSketchObjects == null)
                return;
            foreach(MeshSketchObject s in selectedSketchObjects)
            {
                foreach(MeshStroke m in s.strokes)
                {
                    System.Console.WriteLine("stroke (" + m.vanishingDirProb[0] + ","+ m.vanishingDirProb[1]+","+ m.vanishingDirProb[2]+")");
                }
                System.Console.WriteLine("stroke (" + s.vanishingDirProb[0] + "," + s.vanishingDirProb[1] + "," + s.vanishingDirProb[2] + ")");
            }
        }
        /// <summary>
        /// Writes the edited mesh as an OBJ. VertexPos is read as flat x, y, z triples, VertexCount
        /// of them, and FaceIndex as flat 0-based triangle triples that get 1 added for OBJ
        /// numbering.
        /// </summary>
        public void SaveEditedGroudTruthMesh(string filename)
        {
            if (mesh == null) return;
            StreamWriter writer = new StreamWriter(filename);
            int i = 0; int j = 0;
            // The post-increment makes the loop body run exactly VertexCount times, while j steps
            // through VertexPos three values at a time.
            while (i++ < mesh.VertexCount)
            {
                writer.WriteLine("v " + mesh.VertexPos[j] + " " + mesh.VertexPos[j + 1] + " " + mesh.VertexPos[j + 2]);
                j += 3;
            }
            for (i = 0; i < mesh.FaceIndex.Length; i += 3)
            {
                int index1 = mesh.FaceIndex[i] + 1;
                int index2 = mesh.FaceIndex[i + 1] + 1;
                int index3 = mesh.FaceIndex[i + 2] + 1;
                writer.WriteLine("f " + index1 + " " + index2 + " " + index3);
            }
            writer.Close();
        }
        /// <summary>
        /// Pastes clones of the clipboard's selected sketches into this record, adds them to
        /// meshSketchObjects and makes them the new selection. The clones are then marked
        /// determined, and the hosting planes, drawing canvases and 2D view are recomputed.
        /// </summary>
        public void Insert(ImageRecord clipboard, Vector2d mousepos)
        {
            List<MeshSketchObject> copiedObjects = new List<MeshSketchObject>();
            foreach (MeshSketchObject sketch in clipboard.selectedSketchObjects)
            {
                MeshSketchObject copiedsketch = sketch.Clone() as MeshSketchObject;
                copiedObjects.Add(copiedsketch);
            }

            // Pasting from another record rescales the copies to fit this room box and places them
            // under the mouse. Pasting within the same record keeps their position.
            if (clipboard != this)
            {
                PlanarShape3 ground = viewRoomBox.GetBottomFace(); // consider the new scaled box
                // The mouse position is cast onto the room's bottom face, which becomes the 3D
                // paste point.
                Vector3d mousepos3d = Camera.ProjectPointToPlane(mousepos, ground.center, ground.normal);
                // the traslation at x-z plane ...
                List<Vector3d> pts = new List<Vector3d>();
                foreach (MeshSketchObject sketch in copiedObjects)
                {
                    foreach (Point3 pt in sketch.hostPlane.points)
                    {
                        pts.Add(pt.pos);
                    }
                }
                Cuboid bbox = Utils.FindBoundingBox(pts);
                PlanarShape3 chostFace = bbox.GetBottomFace();
                double x1 = (ground.points[1].pos - ground.points[0].pos).Length();
                double y1 = (ground.points[2].pos - ground.points[1].pos).Length();
                double s1 = Math.Max(x1, y1);
                double x2 = (chostFace.points[1].pos - chostFace.points[0].pos).Length();
                double y2 = (chostFace.points[2].pos - chostFace.points[1].pos).Length();
                double s2 = Math.Max(x2, y2);
                // The scale is 0.3 times the ratio of the larger ground side to the larger side of
                // the copies' bounding box bottom. For example, a ground of 10 by 6 and a copy
                // base of 2 by 1 give 10 / 2 * 0.3 = 1.5.
                double scalescale = s1 / s2*0.3;
                Vector3d center = bbox.center.pos;
                Matrix4d translate_c = Matrix4d.TranslationMatrix(new Vector3d(0, 0, 0) - center);
                Matrix4d scale = Matrix4d.ScalingMatrix(scalescale, scalescale, scalescale);
                Matrix4d translate_back = Matrix4d.TranslationMatrix(center);
                // Matrix products apply right to left, so points are first moved to put the box
                // center at the origin, then scaled, then moved back. The box is scaled about its
                // own center.
                Matrix4d resT = translate_back * scale * translate_c;

                Vector3d holdcenter = bbox.GetBottomFace().center;
                // Scaling about the center moves the bottom face center b to c + (b - c) * s. This
                // offset equals b minus that scaled position, so the bottom face center ends where
                // it started and the copies keep resting on their base.
                Vector3d offset = (holdcenter - (holdcenter - center) * scalescale) - center;
                Matrix4d ovT = Matrix4d.TranslationMatrix(offset);
                resT = ovT * resT;

                // The last translation takes the center of planar element 4 of the original
                // bounding box to the paste point. It is computed from pre-transform values
                // because bbox itself is never transformed.
                offset = mousepos3d - bbox.planarElements[4].center;
                Matrix4d T = Matrix4d.TranslationMatrix(offset);
                resT = T * resT;
                foreach (MeshSketchObject sketch in copiedObjects)
                {
                    sketch.Transform(resT);
                }
            }
            else
            {
                // when copying the shape to the same location,
                //  just copy it
                Vector3d offset = new Vector3d(0, 0, 0);
                Matrix4d T = Matrix4d.TranslationMatrix(offset);
                List<SketchContact> tempContacts = new List<SketchContact>();
                TransformObjects(false,T, ref copiedObjects, ref tempContacts);
                // Sketch_Transform_to_origin is given invViewMatrix, the same step
                // TranslationMouseUp applies to moved selections.
                Sketch_Transform_to_origin(ref copiedObjects, invViewMatrix);
            }

            foreach (MeshSketchObject s in copiedObjects)
            {
                s.TagAsDetermined();
                meshSketchObjects.Add(s);
            }

            selectedSketchObjects = copiedObjects;

            GetAllHostingPlanes();
            GetAllSketchesDrawingCanvas();
            GLUpdate2D();
        }
        /// <summary>
        /// Places the clipboard's selected sketches at the bottom center of toReplace's bounding
        /// box and adds them, together with any host geometry, to this record. The sketch objects
        /// are not cloned, so the clipboard's own objects are transformed and then appear in both
        /// records. toReplace itself is not removed here.
        /// </summary>
        public void Replace(ImageRecord clipboard, ElementalGeometry toReplace)
        {
            if (toReplace == null) return;
            List<MeshSketchObject> copiedObjects = clipboard.selectedSketchObjects;
            PlanarShape3 ground = RoomBox.GetBottomFace();
            Vector3d center3d = toReplace.GetBoundingBox().GetBottomFace().center;

            List<Vector3d> pts = new List<Vector3d>();
            foreach (MeshSketchObject sketch in copiedObjects)
            {
                // Nothing assigns hostGeometry, so a sketch without one is measured by its host plane.
                foreach (Point3 pt in (sketch.hostGeometry != null ? sketch.hostGeometry.points : sketch.hostPlane.points))
                {
                    pts.Add(pt.pos);
                }
            }
            Cuboid bbox = Utils.FindBoundingBox(pts);
            PlanarShape3 chostFace = bbox.GetBottomFace();
            double x1 = (ground.points[1].pos - ground.points[0].pos).Length();
            double y1 = (ground.points[2].pos - ground.points[1].pos).Length();
            double s1 = Math.Max(x1, y1);
            double x2 = (chostFace.points[1].pos - chostFace.points[0].pos).Length();
            double y2 = (chostFace.points[2].pos - chostFace.points[1].pos).Length();
            double s2 = Math.Max(x2, y2);
            // Unlike Insert, there is no 0.3 factor, so the copies' larger base side is scaled to
            // match the larger side of the room box floor, not toReplace's size.
            double scalescale = s1 / s2;

            Vector3d center = bbox.center.pos;
            Matrix4d translate_c = Matrix4d.TranslationMatrix(new Vector3d(0, 0, 0) - center);
            Matrix4d scale = Matrix4d.ScalingMatrix(scalescale, scalescale, scalescale);
            Matrix4d translate_back = Matrix4d.TranslationMatrix(center);
            Matrix4d resT = translate_back * scale * translate_c;

            Vector3d holdcenter = bbox.GetBottomFace().center;
            Vector3d offset = (holdcenter - (holdcenter - center) * scalescale) - center;
            Matrix4d ovT = Matrix4d.TranslationMatrix(offset);
            resT = ovT * resT;

            // Same placement as in Insert, with toReplace's bottom center taking the place of the
            // mouse point. The offset is measured from the unscaled bounding box.
            offset = center3d - bbox.planarElements[4].center;
            Matrix4d T = Matrix4d.TranslationMatrix(offset);
            resT = T * resT;
            foreach (MeshSketchObject sketch in copiedObjects)
            {
                sketch.Transform(resT);
                if (sketch.hostGeometry != null)
                    sketch.hostGeometry.Transform(resT);

            }

            // replace ...
            foreach (MeshSketchObject s in copiedObjects)
            {
                meshSketchObjects.Add(s);
                if (s.hostGeometry != null)
                    geometryObjects.Add(s.hostGeometry);
            }
        }

        public void RemoveDuplicate()
        {
            if (selectedSketchObjects.Count < 2) return;
            for (int i = 1; i < selectedSketchObjects.Count; i--, i++)
            {
                DeleteSketchObject(selectedSketchObjects[i]);
            }
        }



        /// <summary>
        /// Empties the sketch, stroke, contact, relation, surface and selection lists, clears the
        /// candidate views, and unsets the current sketch. It then resets all four view matrices to
        /// identity and drops the mesh.
        /// </summary>
        public void Clear()
        {
            allFixedPoint.Clear();
            allHostingPlanes.Clear();
            meshSketchObjects.Clear();
            meshStrokes.Clear();
            activeSketchedObjects.Clear();
            sketchContacts.Clear();
            selectedSketchObjects.Clear();
            paintMeshStrokes.Clear();
            sketchHingleRelations.Clear();
            parallelRelations.Clear();
            surfaces.Clear();
            ClearCandViews();
            SetCurrentSketch(null);
            RefreshCandidatViews();
            ResetViewMatrix();
            mesh = null;
        }
        /// <summary>
        /// Does nothing when no candidate views exist.
        /// </summary>
        private void ClearCandViews()
        {
            if (candviews == null) return;
            foreach (CandidateView candview in candviews)
            {
                candview.Clear();
            }
        }

        private void ResetViewMatrix()
        {
            viewMatrix = Matrix4d.IdentityMatrix();
            resetMatrix = Matrix4d.IdentityMatrix();
            invViewMatrix = Matrix4d.IdentityMatrix();
            candViewMatrix = Matrix4d.IdentityMatrix();
        }

        public void AddBrushStroke(BrushStroke stroke)
        {
            if (brushStrokes == null)
                brushStrokes = new List<BrushStroke>();
            brushStrokes.Add(stroke);
        }

        public void EraseAllStrokes()
        {
            currBrushStroke = null;
            if (brushStrokes != null)
                brushStrokes.Clear();
        }

        /// <summary>
        /// A negative ratio is turned into its reciprocal, so -2 shrinks by half just as 0.5 would,
        /// while 2 doubles. The drawing radius, the selection radius and the sketch view stroke
        /// size are all scaled by the same factor.
        /// </summary>
        public void UpdateDrawingRadius(float ratio)
        {
            if (ratio < 0)
            {
                ratio = 1 / (Math.Abs(ratio));
            }
            drawingRadius *= ratio;
            SelectionRadius *= ratio;
            SketchView.StrokeSize *= ratio;
        }

        public void SetCurrentSketch(MeshSketchObject sketch)
        {
            currentSketchObject = sketch;
        }

        /// <summary>
        /// Recomputes each brush point's screen position from its 3D position using the current
        /// camera.
        /// </summary>
        private void UpdateBrushPoints2DPos()
        {
            foreach (BrushStroke stroke in brushStrokes)
            {
                foreach (BrushPoint p in stroke.BrushPoints)
                {
                    p.pos2 = Camera.Compute2D(p.pos3.pos);
                }
            }
        }

        /// <summary>
        /// Shifts the room box's 2D outline so that its corner lands on pos. Every point is set
        /// from its stored oldpos, not its current pos, so repeated calls during a drag do not add
        /// up until UpdateOld2DPos commits them.
        /// </summary>
        public void MoveTo(Vector2d pos)
        {
            if (RoomBox == null) return;
            Vector2d offset = pos - RoomBox.corner.pos;
            foreach (PlanarShape3 ps in RoomBox.planarElements)
            {
                foreach (Point2 p2 in ps.points2)
                {
                    p2.pos = p2.oldpos + offset;
                }
            }
        }

        /// <summary>
        /// Same as MoveTo but with an offset given directly. It too starts from oldpos each time.
        /// </summary>
        public void Move(Vector2d off)
        {
            if (RoomBox == null)
                return;
            foreach (PlanarShape3 ps in RoomBox.planarElements)
            {
                foreach (Point2 p2 in ps.points2)
                {
                    p2.pos = p2.oldpos + off;
                }
            }
        }

        /// <summary>
        /// Commits the current 2D positions as the new oldpos, so the next Move or MoveTo starts
        /// from here. The camera viewport is updated first.
        /// </summary>
        public void UpdateOld2DPos()
        {
            UpdateCameraViewport();
            foreach (PlanarShape3 ps in RoomBox.planarElements)
            {
                foreach (Point2 p2 in ps.points2)
                {
                    p2.UpdateOldPos();
                }
            }
        }


        /// <summary>
        /// Swaps geo1 for geo2 at the same position in geometryObjects. Nothing changes if geo1 is
        /// absent.
        /// </summary>
        public void Replace(ElementalGeometry geo1, ElementalGeometry geo2)
        {
            int index = geometryObjects.IndexOf(geo1);
            if (index == -1) return;
            geometryObjects[index] = geo2;
        }

        /// <summary>
        /// Switches the tool into translation axis mode, hiding the rotation axis. The axis is
        /// moved to the selection only when something is selected.
        /// </summary>
        public void TranslationToolMouseDown()
        {
            inSelectTranslationAxis = true;
            inSelectRotationAxis = false;
            showTransAxis = true;
            showRotAxis = false;
            if (selectedSketchObjects.Count > 0)
            {
                MoveObjectTranslationAxis();
            }
        }

        /// <summary>
        /// Sets the transform center from the selected sketches if there are any, otherwise from
        /// all sketches.
        /// </summary>
        public void TranslationMouseDown(Vector2d mousedpos, System.Windows.Forms.MouseEventArgs e)
        {
            inSelectTranslationAxis = false;

            if (selectedSketchObjects.Count > 0)
            {
                UpdateViewTransformCenter(selectedSketchObjects);
                return;
            }
            UpdateViewTransformCenter(meshSketchObjects);
        }

        /// <summary>
        /// With a selection, the incremental translation is applied to those sketches directly.
        /// Otherwise it moves the whole model view, and currTransformation is reset so the next
        /// move composes from identity.
        /// </summary>
        public void TranslationMouseMove(Vector2d prevmousepos, Vector2d mousepos, System.Windows.Forms.MouseEventArgs e)
        {
            Matrix4d t = ComputeModelTransformationFixedAxisTranslation(prevmousepos, mousepos);
            if (selectedSketchObjects.Count > 0)
            {
                foreach (MeshSketchObject sketch in selectedSketchObjects)
                    sketch.Transform(t);
                return;
            }
            modelTransformation = t * currTransformation;
            ObtainGLProjector_Identity();
            SortCanvases();
            UpdateEntireViews(false);
            currTransformation = Matrix4d.IdentityMatrix();
        }

        /// <summary>
        /// Ends a translation drag. Moved selected sketches are passed through
        /// Sketch_Transform_to_origin with invViewMatrix; with no selection, the shared view drag
        /// ending runs instead.
        /// </summary>
        public void TranslationMouseUp()
        {
            inSelectTranslationAxis = true;
            if (selectedSketchObjects.Count > 0)
            {
                Sketch_Transform_to_origin(ref selectedSketchObjects, invViewMatrix);
                return;
            }
            ViewingUp();
        }

        /// <summary>
        /// Starts a trackball drag whose mode depends on the button: left rotates, middle pans and
        /// right scales. Panning positions are divided by scaleRatio, as they are in
        /// ViewingMouseMove, so the click and the drags use the same units.
        /// </summary>
        public void ViewingMouseDown(Vector2d mousedpos, System.Windows.Forms.MouseEventArgs e)
        {
            switch (e.Button)
            {
                case System.Windows.Forms.MouseButtons.Left:
                    arcBall.Click(mousedpos, Trackball.MotionType.Rotation);
                    FindSlidecube();
                    UpdateSlideCube(mousedpos);
                    UpdateViewTransformCenter(meshSketchObjects);
                    RefreshCandidatViews();
                    break;
                case System.Windows.Forms.MouseButtons.Middle:
                    arcBall.Click(mousedpos / scaleRatio, Trackball.MotionType.Pan);
                    break;
                case System.Windows.Forms.MouseButtons.Right:
                    arcBall.Click(mousedpos, Trackball.MotionType.Scale);
                    break;
            }
            inSelectRotationAxis = false;
            inSelectTranslationAxis = false;
            useEZSketch = false;
        }

        /// <summary>
        /// When every sketch is still active and no fixed point exists yet, one is assigned
        /// automatically before DecidePlaneOptimization runs. The active sketches are saved and the
        /// active list is cleared after optimization, so the next call sees none of them.
        /// </summary>
        public void ViewToolMouseDown(bool old)
        {
            inSelectRotationAxis = true;
            inSelectTranslationAxis = false;
            if (meshSketchObjects.Count == activeSketchedObjects.Count && allFixedPoint.Count == 0)
            {
                allFixedPoint.Clear();
                AssignFixePointAuto(activeSketchedObjects);
            }
            DecidePlaneOptimization(old);
            if (activeSketchedObjects.Count > 0)
                SaveSketchObjects(sketch3DnameAuto);
            
            activeSketchedObjects.Clear();
            needOptimForView = false;
            RefreshCandidatViews();
        }

        /// <summary>
        /// With a selection, only the selected sketches stay on the active layer and the selection
        /// is cleared. With none, every sketch becomes active again.
        /// </summary>
        public void SetCurrentLayer()
        {
            if (selectedSketchObjects.Count > 0)
            {
                foreach (MeshSketchObject sketch in meshSketchObjects)
                {
                    sketch.layerActive = false;
                }
                foreach (MeshSketchObject sketch in selectedSketchObjects)
                {
                    sketch.layerActive = true;
                }
                selectedSketchObjects.Clear();
                return;
            }
            ReleaseLayer();
        }

        public void ReleaseLayer()
        {
            foreach (MeshSketchObject sketch in meshSketchObjects)
            {
                sketch.layerActive = true;
            }
        }

        /// <summary>
        /// Finds the stroke point with the largest 2D y across all given sketches and makes it the
        /// owning sketch's fixed point. Its 3D position is set by projecting that point onto a new
        /// plane built from groundPlane.
        /// </summary>
        private void AssignFixePointAuto(List<MeshSketchObject> sketches)
        {
            if (sketches.Count == 0) return;
            MeshSketchObject fixedSketch = null; double maxY = double.MinValue;
            Vector2d pos2 = new Vector2d();
            foreach (MeshSketchObject sketch in sketches)
            {
                foreach (MeshStroke ms in sketch.strokes)
                {
                    foreach (StrokePoint sp in ms.strokePoints)
                    {
                        if (sp.pos2.y > maxY)
                        {
                            maxY = sp.pos2.y;
                            fixedSketch = sketch;
                            pos2 = sp.pos2;
                        }
                    }
                }
            }
            fixedSketch.fixedPoint = new StrokePoint(pos2);
            allFixedPoint.Add(fixedSketch.fixedPoint);
            fixedSketch.fixePointPlane = new Plane(groundPlane);
            fixedSketch.fixedPoint.pos3 = ProjectPointToPlane(fixedSketch.fixedPoint.pos2, fixedSketch.fixePointPlane.center, fixedSketch.fixePointPlane.normal);
            System.Console.WriteLine("fixed point assigned!");
        }

        /// <summary>
        /// For each move, a trackball change is folded into modelTransformation according to the
        /// button. The projector, canvas order and views are then refreshed, with visibility
        /// recomputed when occlusion is shown. currTransformation is reset afterwards so each move
        /// starts from identity.
        /// </summary>
        public void ViewingMouseMove(Vector2d prevmousepos, Vector2d mousepos, System.Windows.Forms.MouseEventArgs e)
        {
            switch (e.Button)
            {
                case System.Windows.Forms.MouseButtons.Left:
                    arcBall.Drag(mousepos);
                    if (FixAxisRotation)
                    {
                        ComputemModelTransformationFixRotation(prevmousepos, mousepos);
                    }
                    else if (showRotAxis)
                    {
                        UpdateSlideCube(mousepos);
                        ComputeModelTransformationFixedAxisRotation(prevmousepos, mousepos);
                    }
                    else
                    {
                        // For free rotation, the trackball is ended and clicked again at the
                        // current point, so each move's matrix covers only the motion since the
                        // previous event.
                        ComputeModelTransformation();
                        arcBall.End();
                        arcBall.Click(mousepos, Trackball.MotionType.Rotation);
                    }
                    RefreshCandidatViews();
                    break;
                case System.Windows.Forms.MouseButtons.Middle:
                    arcBall.Drag(mousepos / scaleRatio);
                    // -1 means no axis has been chosen yet, so the first middle-button move picks
                    // the translation axis from the drag direction. ViewingMouseUp sets it back to
                    // -1.
                    if (currTranslationAxis == -1)
                    {
                        SelectTranslationAxis(mousepos, prevmousepos);
                    }
                    Matrix4d t = ComputeModelTransformationFixedAxisTranslation(prevmousepos, mousepos);
                    modelTransformation = t * currTransformation;
                    break;
                case System.Windows.Forms.MouseButtons.Right:
                    arcBall.Drag(mousepos);
                    ComputeModelTransformation();
                    break;
            }
            ObtainGLProjector_Identity();
            SortCanvases();
            UpdateEntireViews(false);
            if (ShowOcclusion)
            {
                CalculateVisibility();
            }
            currTransformation = Matrix4d.IdentityMatrix();
        }

        /// <summary>
        /// Restores the default axis state, with no translation axis chosen and rotation axis 2,
        /// before finishing the drag.
        /// </summary>
        public void ViewingMouseUp()
        {
            inSelectRotationAxis = true;
            viewChangeDegree = 0.0;
            currTranslationAxis = -1;
            currRotationAxis = 2;
            ViewingUp();
        }
        /// <summary>
        /// Shared ending for view drags: stops the trackball, clears the pending transform and
        /// refreshes every view.
        /// </summary>
        private void ViewingUp()
        {
            arcBall.End();
            currTransformation = Matrix4d.IdentityMatrix();
            UpdateEntireViews(false);
            if (ShowOcclusion)
            {
                CalculateVisibility();
            }
            RefreshCandidatViews();
        }
        /// <summary>
        /// Puts prevTransformation back as the pending transform. modelTransformation is not
        /// touched here.
        /// </summary>
        public void RevertViewPoint()
        {
            currTransformation = prevTransformation;
        }

        /// <summary>
        /// Clears model transform, pan and zoom to their defaults and rebuilds the projector. The
        /// camera's object space transform is updated only when the camera is calibrated. The views
        /// are redrawn and the view matrices reset.
        /// </summary>
        public void ResetView()
        {
            modelTransformation = currTransformation = Matrix4d.IdentityMatrix();
            GlTrans = new Vector2d(0.0, 0.0);
            glScale = 1.0;
            ObtainGLProjector();
            if (Camera.calibrated)
            {
                Camera.SetObjectSpaceTransform(currTransformation);
                UpdateCameraBallMat();
                GLUpdate2D();
            }
            UpdateEntireViews(true);
            ResetViewMatrix();
            showBackground = true;
            viewChangeDegree = 0.0;
            RefreshCandidatViews();
        }

        private void ComputeModelTransformation()
        {
            modelTransformation = arcBall.GetMatrix() * currTransformation;
        }
    }
}

/*
 * Saves and loads an ImageRecord's state in three file formats and draws the stroke being painted.
 * The first is a scene text file: camera, room box corners, reference geometry and relation edges.
 * The second is a binary file of mesh sketch objects with their strokes, contacts, fixed points,
 * parallel groups and hinges. The third is a text dump of the same sketches that adds per-stroke
 * speeds, regression lines and candidate plane normals. In each sketch format, cross-references
 * are stored as int positions in meshSketchObjects or sketchContacts, so sketches are written and
 * read before the sections that point at them. After loading, the loaders rebuild derived state
 * (vanishing data, candidate planes, projections) from the objects just read.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Alg = alglib;

#endregion

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {

        /// <summary>
        /// Draws only the stroke that is currently being painted, as textured brush points of
        /// radius drawingRadius using the sketch view's brush texture; when no stroke is in
        /// progress nothing is drawn.
        /// </summary>
        private void DrawPaintStrokes()
        {
            if (currPaintStroke != null) GLRenderer.DrawBrushPointsTextured(currPaintStroke.strokePoints, drawingRadius, SketchView.brushTextureId);
        }

        /// <summary>
        /// Writes a line-oriented text file that DeSerializeScene reads back: the camera block,
        /// then "room box" with one "x y z" line per corner, a "geometry N" header with a
        /// kind/category/count line plus point lines per object, and finally "relation_edges N".
        /// Numbers are written with default formatting and parsed with Double.Parse, both under the
        /// current culture.
        /// </summary>
        public void SerializeScene(String file)
        {
            var writer = new StreamWriter(file);

            // save camera
            Camera.Serialize(writer);

            // save room
            writer.WriteLine("room box");
            // DeSerializeScene reads exactly eight corner lines after this header, so the room box
            // is expected to have eight points.
            foreach (var p in RoomBox.points) writer.WriteLine(p.pos.x + " " + p.pos.y + " " + p.pos.z);


            // save geometry objects
            writer.WriteLine("geometry " + geometryObjects.Count);
            // Cuboid, FoldingPlanar and Prism (the cylinder and polygonal reference geometry)
            // are written; any other type would be counted in the header above but not written.
            foreach (var geo in geometryObjects)
            {
                if (geo is Cuboid)
                {
                    // The header line is kind, category name and point count; the reader splits on
                    // spaces and tabs and takes the count from the third field, so the category
                    // must be a single token.
                    writer.WriteLine("cuboid " +
                                     geo.categoryName_ + " " +
                                     geo.points.Length);
                    foreach (var p in geo.points) writer.WriteLine(p.pos.x + " " + p.pos.y + " " + p.pos.z);
                    // The continue keeps an object that would also match the later type test from
                    // being written a second time.
                    continue;
                }
                if (geo is FoldingPlanar || geo is Prism)
                {
                    // Prism is told apart inside the shared branch, so prisms get the "prism"
                    // keyword and every other object reaching here gets "folding".
                    writer.WriteLine((geo is Prism ? "prism " : "folding ") +
                                     geo.categoryName_ + " " +
                                     geo.points.Length);
                    foreach (var p in geo.points) writer.WriteLine(p.pos.x + " " + p.pos.y + " " + p.pos.z);
                }
            }
            // save geometry relation
            if (relationGraph != null && relationGraph.edges_ != null)
            {
                // This section is written only when a graph with an edge list exists; otherwise
                // the file ends after the geometry points.
                writer.WriteLine("relation_edges " + relationGraph.edges_.Count);

                foreach (var rel in relationGraph.edges_)
                {
                    // Each edge is stored as the two nodes' index_ values and the relation as
                    // text, which DeSerializeScene lowercases and maps back; on load the indices
                    // are used as positions in relationGraph.nodes_.
                    writer.WriteLine(rel.geoNode1_.index_ + " " +
                                     rel.geoNode2_.index_ + " " +
                                     rel.relation_);
                }
            }
            writer.Close();

            Console.WriteLine("serialize scene to " + file);
        }

        /// <summary>
        /// Dispatches on the first space- or tab-separated token of each line; each recognized
        /// header consumes its own following lines, so the loop otherwise sees only headers, and
        /// lines with any other first token are ignored. After the file is read, vanishing colours,
        /// sketch 3D positions, the 2D projection, textures, the reference plane, axes and the
        /// stroke length limit are rebuilt from Camera, RoomBox and viewRoomBox.
        /// </summary>
        public void DeSerializeScene(String file) // serialization
        {
            char[] delimiterChars = {' ', '\t'};

            // The relation edges section adds to this graph, so it must exist before reading
            // starts; an existing graph is kept rather than replaced.
            if (relationGraph == null) relationGraph = new RelationGraph();

            var sr = new StreamReader(file);
            // Peek returns -1 only at the end of the stream, so the loop stops after the last
            // line.
            while (sr.Peek() > -1) // if there is still a next line
            {
                String line = sr.ReadLine();
                var items = line.Split(delimiterChars);
                switch (items[0])
                {
                    // The camera block is this header plus three lines: nine projection rotation
                    // values, nine viewing rotation values and three translation values; a line
                    // with fewer fields throws on indexing.
                    case "camera":
                        if (Camera == null) Camera = new VPCamera();
                        line = sr.ReadLine();
                        items = line.Split(delimiterChars);
                        var RProj = new double[9]; // in the following three lines
                        for (int i = 0; i < 9; i++) // we first get Rotation, Projection and Translation
                            RProj[i] = Double.Parse(items[i]); //matrix for the camera.
                        line = sr.ReadLine();
                        items = line.Split(delimiterChars);
                        var RView = new double[9]; // stands for viewing transformation
                        for (int i = 0; i < 9; i++) RView[i] = Double.Parse(items[i]);
                        line = sr.ReadLine();
                        items = line.Split(delimiterChars);
                        var TVec = new double[3];
                        for (int i = 0; i < 3; i++) TVec[i] = Double.Parse(items[i]);

                        var RProjMat = new Matrix3d(RProj);
                        var RVMat = new Matrix3d(RView);
                        var TVector = new Vector3d(TVec, 0);
                        // The viewport is shifted by the height the parent view has beyond the
                        // canvas: with parentView.Height 800 and a 600-high canvas, vp is {0, 200,
                        // width, 600}.
                        int width = Canvas.Width, height = Canvas.Height;
                        var vp = new[] { 0, parentView.Height - height, width, height };
                        Camera.DeSerialize(RProjMat, RVMat, TVector, vp, parentView.Height);
                        break;
                    // Matches the "room box" header the writer emits, because only the first token
                    // is compared.
                    case "room":
                        var p = new Point3[8];
                        var pPrime = new Point3[8]; // this is for the NPR view
                        int counter = 0;
                        while (counter < 8)
                        {
                            line = sr.ReadLine();
                            items = line.Split(delimiterChars);
                            p[counter] = new Point3(new Vector3d(Double.Parse(items[0]),
                                Double.Parse(items[1]), Double.Parse(items[2])));
                            // pPrime gets a new Point3 built from each coordinate, so RoomBox and
                            // viewRoomBox hold separate point objects.
                            pPrime[counter] = new Point3(p[counter].pos.x,
                                p[counter].pos.y, p[counter].pos.z);
                            counter++;
                        }
                        RoomBox = new Cuboid(p);
                        RoomBox.categoryName_ = "room_box";
                        viewRoomBox = new Cuboid(pPrime);
                        break;
                    case "geometry":
                        // The count comes from the header; each object then takes one header line
                        // plus as many point lines as the header's third field says.
                        int geometryCount = int.Parse(items[1]);
                        int geometryCounter = 0;
                        while (geometryCounter < geometryCount)
                        {
                            line = sr.ReadLine();
                            items = line.Split(delimiterChars);
                            int pNum = int.Parse(items[2]);
                            var vertices = new Point3[pNum];
                            for (int i = 0; i < pNum; i++)
                            {
                                line = sr.ReadLine();
                                var tempItems = line.Split(delimiterChars);

                                vertices[i] = new Point3(new Vector3d(Double.Parse(tempItems[0]),
                                    Double.Parse(tempItems[1]), Double.Parse(tempItems[2])));
                            }
                            ElementalGeometry geo = null;
                            // The kind keyword picks the concrete type, and the vertices are
                            // passed in the order they were written.
                            switch (items[0])
                            {
                                case "cuboid":
                                    geo = new Cuboid(vertices);
                                    break;
                                case "folding":
                                    geo = new FoldingPlanar(vertices);
                                    break;
                                case "prism":
                                    geo = new Prism(vertices);
                                    break;
                            }
                            geo.categoryName_ = items[1];
                            // Objects are added in file order, which is the order the writer
                            // enumerated geometryObjects.
                            AddGeometry(geo);
                            geometryCounter++;
                        }
                        break;
                    case "relation_edges":
                        int edgeCount = int.Parse(items[1]);
                        int edgeCounter = 0;
                        while (edgeCounter < edgeCount)
                        {
                            line = sr.ReadLine();
                            items = line.Split(delimiterChars);
                            // i1 and i2 are positions in relationGraph.nodes_, so the nodes at
                            // those positions must already be present when this section is read;
                            // the writer places it after the geometry section.
                            int i1 = int.Parse(items[0]);
                            int i2 = int.Parse(items[1]);
                            // Support is the fallback: the name is lowercased, so "Contact" and
                            // "contact" both match, and an unrecognized name keeps Support.
                            var rel = EnumGeometricRelation.Support;
                            switch (items[2].ToLower())
                            {
                                case "support":
                                    rel = EnumGeometricRelation.Support;
                                    break;
                                case "contact":
                                    rel = EnumGeometricRelation.Contact;
                                    break;
                                case "attach":
                                    rel = EnumGeometricRelation.Attach;
                                    break;
                                case "none":
                                    rel = EnumGeometricRelation.None;
                                    break;
                            }
                            var rgEdge = new RelationGraphEdge(relationGraph.nodes_[i1],
                                relationGraph.nodes_[i2], rel);
                            relationGraph.AddEdge(rgEdge);
                            edgeCounter++;
                        }
                        break;
                }
            }
            sr.Close();

            // Relies on RoomBox from the room section; for example, a centre at (4, 2, 6) gives a
            // translation centre of (2, 1, 3).
            currTransCenter = RoomBox.center.pos/2;
            // we need to compute the vanishing points here
            foreach (var elem in RoomBox.planarElements) Utils.ComputeVanishingColor(elem);
            // Both boxes get vanishing colours because they were built as separate objects from
            // the same corners.
            foreach (var elem in viewRoomBox.planarElements) Utils.ComputeVanishingColor(elem);

            ComputeSketchPoints3DPos();
            Update2D(Camera);
            BindTexturesToRoomBox(); // bind textures to each planar element of the CAC projection
            SetReferencePlane(); // set up the reference plane for the user environment sketching

            CalculateSceneAxis();
            CalculateViewAxisCoords();
            strokeLengthLimit = viewRoomBox.GetLongestOrShortestEdge(true);

            Console.WriteLine("loaded scene from " + file);
        }

        // save sketch objects to binary format
        public void SaveSketchObjectsBinary(String filename)
        {
            // Builds the whole file in memory and writes it with a single call at the end;
            // FileMode.Create replaces any existing file. Sections follow in this order: sketch
            // objects with strokes, contacts, fixed points, parallel groups, hinges.
            // ReadSketchObjectsBinary reads them in the same order, and BitConverter uses the
            // machine's byte order.
            var writer = new BinaryWriter(File.Open(filename, FileMode.Create));

            var fileData = new List<byte>();

            // save mesh sketches
            fileData.AddRange(BitConverter.GetBytes(meshSketchObjects.Count));
            foreach (var meshSketchObject in meshSketchObjects)
            {
                int strokesCount = meshSketchObject.strokes.Count;
                fileData.AddRange(BitConverter.GetBytes(strokesCount));
                // Each colour channel is widened to a two-byte short; the reader keeps only the
                // first byte of each pair, which holds the 0 to 255 value under little-endian byte
                // order.
                fileData.AddRange(BitConverter.GetBytes((short) meshSketchObject.color.A));
                fileData.AddRange(BitConverter.GetBytes((short) meshSketchObject.color.R));
                fileData.AddRange(BitConverter.GetBytes((short) meshSketchObject.color.G));
                fileData.AddRange(BitConverter.GetBytes((short) meshSketchObject.color.B));

                foreach (var meshStroke in meshSketchObject.strokes)
                {
                    // The reader takes this value with ReadSingle, so it must occupy four bytes
                    // here for the following fields to line up.
                    fileData.AddRange(BitConverter.GetBytes(meshStroke.size2));
                    fileData.AddRange(BitConverter.GetBytes((short) meshStroke.color.A));
                    fileData.AddRange(BitConverter.GetBytes((short) meshStroke.color.R));
                    fileData.AddRange(BitConverter.GetBytes((short) meshStroke.color.G));
                    fileData.AddRange(BitConverter.GetBytes((short) meshStroke.color.B));

                    // stroke points
                    fileData.AddRange(BitConverter.GetBytes(meshStroke.strokePoints.Count));
                    // The point count precedes the points, and each point is two values that the
                    // reader takes back as doubles.
                    foreach (var pt in meshStroke.strokePoints)
                    {
                        fileData.AddRange(BitConverter.GetBytes(pt.pos2.x));
                        fileData.AddRange(BitConverter.GetBytes(pt.pos2.y));
                    }

                    // Mesh vertices and face indices follow the same count-then-values pattern;
                    // the reader consumes them to stay aligned with the next record.
                    fileData.AddRange(BitConverter.GetBytes(meshStroke.meshVertices2.Count));
                    foreach (var pos in meshStroke.meshVertices2)
                    {
                        fileData.AddRange(BitConverter.GetBytes(pos.x));
                        fileData.AddRange(BitConverter.GetBytes(pos.y));
                    }

                    // The check runs before this stroke's face count is added; a stroke with, say,
                    // 7 indices stops the save with ArgumentException before writer.Write is
                    // reached.
                    if (meshStroke.meshFaceIndex.Count%3 != 0)
                        //just to make sure every three index constitute one polygon
                        throw (new ArgumentException("faceindex error %3 != 0"));

                    fileData.AddRange(BitConverter.GetBytes(meshStroke.meshFaceIndex.Count));
                    foreach (var faceIndex in meshStroke.meshFaceIndex) fileData.AddRange(BitConverter.GetBytes(faceIndex));
                }
            }


            // save connection info
            fileData.AddRange(BitConverter.GetBytes(sketchContacts.Count));
            foreach (var ct in sketchContacts)
            {
                // Sketches are stored as their positions in meshSketchObjects; IndexOf gives -1
                // for a sketch not in the list.
                fileData.AddRange(BitConverter.GetBytes(meshSketchObjects.IndexOf(ct.sketch1)));
                fileData.AddRange(BitConverter.GetBytes(meshSketchObjects.IndexOf(ct.sketch2)));

                fileData.AddRange(BitConverter.GetBytes(ct.pos2.x));
                fileData.AddRange(BitConverter.GetBytes(ct.pos2.y));
            }
            #region

            // Counting first lets the count precede the records; each record is an int index, then
            // eight values: the 2D point, the plane centre and the plane normal.
            int numFixedPoint = 0;
            foreach (var mySketchObj in meshSketchObjects)
                if (mySketchObj.fixedPoint != null) numFixedPoint++;
            fileData.AddRange(BitConverter.GetBytes(numFixedPoint));
            foreach (var mySketchObj in meshSketchObjects)
            {
                if (mySketchObj.fixedPoint != null)
                {
                    int index = meshSketchObjects.IndexOf(mySketchObj);
                    fileData.AddRange(BitConverter.GetBytes(index));
                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixedPoint.pos2.x));
                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixedPoint.pos2.y));
                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixePointPlane.center.x));
                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixePointPlane.center.y));
                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixePointPlane.center.z));

                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixePointPlane.normal.x));
                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixePointPlane.normal.y));
                    fileData.AddRange(BitConverter.GetBytes(mySketchObj.fixePointPlane.normal.z));
                }
            }
            #endregion

            // Each group is written as its size followed by member positions; the reader rebuilds
            // each group with AssignParallel.
            int numParallel = parallelRelations.Count;
            fileData.AddRange(BitConverter.GetBytes(numParallel));
            foreach (var pr in parallelRelations)
            {
                fileData.AddRange(BitConverter.GetBytes(pr.parallelSketches.Count));
                foreach (var sketch in pr.parallelSketches)
                {
                    fileData.AddRange(BitConverter.GetBytes(meshSketchObjects.IndexOf(sketch)));
                }
            }

            // A reference line drawn away from any sketch has no sketches and is not written.
            int hingleCount = sketchHingleRelations.FindAll(h => h.sketch1 != null && h.sketch2 != null).Count;
            // Hinges missing a sketch are left out of both this count and the loop below, so the
            // count matches the records written.
            fileData.AddRange(BitConverter.GetBytes(hingleCount));
            foreach (var hingle in sketchHingleRelations)
            {
                if (hingle.sketch1 == null || hingle.sketch2 == null) continue;
                int meshIndex1 = meshSketchObjects.IndexOf(hingle.sketch1);
                int meshIndex2 = meshSketchObjects.IndexOf(hingle.sketch2);
                int isHingleSketch1 = (hingle.sketch1.isHingeSketch ? 1 : 0);
                int isHingleSketch2 = (hingle.sketch2.isHingeSketch ? 1 : 0);
                // Contact positions refer to the contact list written earlier in this file, and
                // the reader resolves them against that list.
                int contactIndex1 = sketchContacts.IndexOf(hingle.contact1);
                int contactIndex2 = sketchContacts.IndexOf(hingle.contact2);
                // Type code: Rotatable is 1, Attachable is 2, any other type is 0; the reader
                // turns 0 into FixedHingle and any code other than 0 or 1 into Attachable.
                int hinglegType = (hingle.hingleType == SketchHingleType.Rotatable)
                    ? 1
                    : (hingle.hingleType == SketchHingleType.Attachable)
                        ? 2
                        : 0;
                fileData.AddRange(BitConverter.GetBytes(meshIndex1));
                fileData.AddRange(BitConverter.GetBytes(meshIndex2));
                fileData.AddRange(BitConverter.GetBytes(isHingleSketch1));
                fileData.AddRange(BitConverter.GetBytes(isHingleSketch2));
                fileData.AddRange(BitConverter.GetBytes(contactIndex1));
                fileData.AddRange(BitConverter.GetBytes(contactIndex2));
                fileData.AddRange(BitConverter.GetBytes(hinglegType));
            }
            writer.Write(fileData.ToArray());
            writer.Close();
            Console.WriteLine("saved file to " + filename);
        }

        /// <summary>
        /// Calls Clear, then reads the sections in the order SaveSketchObjectsBinary writes them;
        /// later sections look up sketches and contacts by the positions loaded earlier. A
        /// truncated file ends in EndOfStreamException, and an out-of-range index throws on lookup.
        /// </summary>
        public void ReadSketchObjectsBinary(String filename)
        {
            var reader = new BinaryReader(File.Open(filename, FileMode.Open));
            Clear();

            // read sketches
            int meshCount = reader.ReadInt32();
            for (int k = 0; k < meshCount; k++)
            {
                int strokesCount = reader.ReadInt32();
                // ReadBytes(2) consumes the whole two-byte channel, and its first byte is taken as
                // the channel value.
                byte colorA = reader.ReadBytes(2)[0];
                byte colorR = reader.ReadBytes(2)[0];
                byte colorG = reader.ReadBytes(2)[0];
                byte colorB = reader.ReadBytes(2)[0];
                var color = Color.FromArgb(colorA, colorR, colorG, colorB);

                var meshStrokesList = new List<MeshStroke>();
                for (int i = 0; i < strokesCount; i++)
                {
                    // Four bytes, matching the width the writer used for size2.
                    float size2 = reader.ReadSingle();
                    var meshStrokeColor = Color.Black;
                    byte meshStrokeColorA = reader.ReadBytes(2)[0];
                    byte meshStrokeColorR = reader.ReadBytes(2)[0];
                    byte meshStrokeColorG = reader.ReadBytes(2)[0];
                    byte meshStrokeColorB = reader.ReadBytes(2)[0];
                    meshStrokeColor = Color.FromArgb(meshStrokeColorA, meshStrokeColorR, meshStrokeColorG,
                        meshStrokeColorB);

                    int strokePointsCount = reader.ReadInt32();
                    var strokePosList = new List<Vector2d>();
                    for (int j = 0; j < strokePointsCount; j++)
                    {
                        double x = reader.ReadDouble();
                        double y = reader.ReadDouble();
                        strokePosList.Add(new Vector2d(x, y));
                    }

                    // Vertices and face indices are read to advance the stream to the next stroke
                    // record.
                    int meshVertexCount = reader.ReadInt32();
                    var meshVList2 = new List<Vector2d>();
                    for (int j = 0; j < meshVertexCount; j++)
                    {
                        double x = reader.ReadDouble();
                        double y = reader.ReadDouble();
                        meshVList2.Add(new Vector2d(x, y));
                    }

                    int meshFaceCount = reader.ReadInt32();
                    var meshFaceIndexList = new List<int>();
                    for (int j = 0; j < meshFaceCount; j++)
                    {
                        meshFaceIndexList.Add(reader.ReadInt32());
                    }

                    // The stroke is rebuilt from its points and size2, with the colour set
                    // afterwards; its vanishing information comes from
                    // AssociateStrokeVanishingInfo, not from the file.
                    var meshStroke = new MeshStroke(strokePosList, size2);
                    meshStroke.color = meshStrokeColor;
                    AssociateStrokeVanishingInfo(meshStroke);

                    meshStrokesList.Add(meshStroke);
                }
                var meshSketchObject = new MeshSketchObject(meshStrokesList);
                meshSketchObjects.Add(meshSketchObject);
                // Candidate planes are sampled as soon as each sketch is added, before contacts or
                // hinges are known; each hinge read later calls UpdateCandidatePlanes.
                SampleSketchCandidatePlanes(meshSketchObject);
            }

            var hasContacts = false;
            int contactsCount = reader.ReadInt32();
            // A file with zero contacts makes the method call AnalyzeSketchContacts at the end,
            // after all other sections are loaded.
            hasContacts = contactsCount > 0;
            sketchContacts.Clear();
            for (int k = 0; k < contactsCount; k++)
            {
                int index1 = reader.ReadInt32();
                int index2 = reader.ReadInt32();
                double posX = reader.ReadDouble();
                double posY = reader.ReadDouble();
                // Both indices are positions in meshSketchObjects, in the order the first section
                // added the sketches.
                var contact = new SketchContact(meshSketchObjects[index1],
                    meshSketchObjects[index2],
                    new Vector2d(posX, posY));
                sketchContacts.Add(contact);
            }
            if (hasContacts) Console.WriteLine("loaded sketch contacts");

            // read the fixed points
            int fixedPointNum = reader.ReadInt32();
            for (int i = 0; i < fixedPointNum; i++)
            {
                int index = reader.ReadInt32();
                double px = reader.ReadDouble();
                double py = reader.ReadDouble();

                double cpx = reader.ReadDouble();
                double cpy = reader.ReadDouble();
                double cpz = reader.ReadDouble();

                double px_ = reader.ReadDouble();
                double py_ = reader.ReadDouble();
                double pz_ = reader.ReadDouble();

                // The index selects the sketch that owns this fixed point; the two triples become
                // the plane's centre and normal, in the order written.
                MeshSketchObject mySketchObj = (meshSketchObjects[index]);
                mySketchObj.fixedPoint = new StrokePoint(new Vector2d(px, py));
                mySketchObj.fixePointPlane = new Plane(new Vector3d(new Vector3d(cpx, cpy, cpz)),
                    new Vector3d(px_, py_, pz_));
                // The point object is shared between the sketch and allFixedPoint.
                allFixedPoint.Add(mySketchObj.fixedPoint);
            }
            Console.WriteLine("loaded sketch fix points");

            // read the parallel relations
            int parallelGroupsCount = reader.ReadInt32();
            for (var i = 0; i < parallelGroupsCount; i++)
            {
                int count = reader.ReadInt32();
                var objs = new List<MeshSketchObject>();
                for (var j = 0; j < count; j++)
                {
                    int index = reader.ReadInt32();
                    objs.Add(meshSketchObjects[index]);
                }
                // Each group is passed on as one list of sketch objects, in the order written.
                AssignParallel(objs);
            }

            // read hinge relations
            int hingleCount = reader.ReadInt32();
            for (int i = 0; i < hingleCount; i++)
            {
                int meshIndex1 = reader.ReadInt32();
                int meshIndex2 = reader.ReadInt32();
                int isHingleSketch1 = reader.ReadInt32();
                int isHingleSketch2 = reader.ReadInt32();
                int contactIndex1 = reader.ReadInt32();
                int contactIndex2 = reader.ReadInt32();
                int hinglegType = reader.ReadInt32();
                // A code of 1 gives Rotatable, 0 gives FixedHingle, and 2 or any other value gives
                // Attachable.
                var hingleType = (hinglegType == 1) ? SketchHingleType.Rotatable : (
                    (hinglegType == 0) ? SketchHingleType.FixedHingle : SketchHingleType.Attachable);
                // The hinge is built from the two contacts alone; the stored sketch positions only
                // serve to set each sketch's isHingeSketch flag from its 1/0 value.
                var hinge = new SketchHinge(sketchContacts[contactIndex1],
                    sketchContacts[contactIndex2], hingleType);
                meshSketchObjects[meshIndex1].isHingeSketch = isHingleSketch1 == 1;
                meshSketchObjects[meshIndex2].isHingeSketch = isHingleSketch2 == 1;
                sketchHingleRelations.Add(hinge);
                // Runs after the hinge is added, and again for every later hinge.
                UpdateCandidatePlanes(hinge);
            }

            if (!hasContacts) AnalyzeSketchContacts();

            reader.Close();
        }

        // save the 2D information of the sketch objects, so that
        // next time we can read in the classificaton result to speed up.
        public void SaveSketchObjects2D(String filename)
        {
            // Writes nothing while notReadyToSave2D reports true; a message is printed instead.
            if (notReadyToSave2D())
            {
                Console.WriteLine("Not all strokes have been optimized.");
                return;
            }
            var writer = new StreamWriter(filename);

            // For each sketch object there is a line with stroke count and ARGB. Each stroke then
            // adds a property line, its points, a Speed marker with one speed per point, mesh
            // vertices, one line of face indices and its regression lines. The candidate plane
            // normals come last.
            writer.WriteLine(meshSketchObjects.Count);
            foreach (var sketchObj in meshSketchObjects)
            {
                int strokeCount = sketchObj.strokes.Count;
                //meshSketchObject's color
                writer.WriteLine(strokeCount + " " + sketchObj.color.A + " "
                                 + sketchObj.color.R + " " +
                                 sketchObj.color.G + " " + sketchObj.color.B);
                foreach (var cluster in sketchObj.strokes)
                {
                    // meshStroke's color, render style and initial width
                    writer.WriteLine(cluster.size2 + " " + cluster.color.A
                                     + " " + cluster.color.R + " " +
                                     cluster.color.G + " " + cluster.color.B + " "
                                     + cluster.strokeStyle + " " + cluster.size2);
                    writer.WriteLine(cluster.strokePoints.Count);
                    // stroke points
                    foreach (var sp in cluster.strokePoints)
                        writer.WriteLine(sp.pos2.x + " " + sp.pos2.y);
                    // The literal Speed line separates positions from speeds; both lists walk the
                    // same strokePoints in order, so the k-th line of each belongs to the same
                    // point.
                    writer.WriteLine("Speed");
                    foreach (var sp in cluster.strokePoints)
                        writer.WriteLine(sp.speed + " ");

                    writer.WriteLine(cluster.meshVertices2.Count);
                    for (var j = 0; j < cluster.meshVertices2.Count; j++)
                    {
                        var vertex = cluster.meshVertices2[j];
                        writer.WriteLine(vertex.x + " " + vertex.y);
                    }

                    writer.WriteLine(cluster.meshFaceIndex.Count);
                    // All face indices go on one space-separated line, ended by the WriteLine
                    // after the loop.
                    foreach (var triangleIndex in cluster.meshFaceIndex) writer.Write(triangleIndex + " ");
                    writer.WriteLine();
                    writer.WriteLine(cluster.splitStrokeRegressionLines.Count);
                    // splitStrokeVanishingDirs and splitStrokeVanishingDirProb are indexed with
                    // the same col as the regression lines, so each needs at least as many
                    // entries, and each probability row needs at least three.
                    for (var col = 0; col < cluster.splitStrokeRegressionLines.Count; col++)
                    {
                        var line = cluster.splitStrokeRegressionLines[col];
                        writer.WriteLine(cluster.splitStrokeVanishingDirs[col] + " " +
                                         line.u.pos.x + " " + line.u.pos.y + " " + line.v.pos.x + " " +
                                         line.v.pos.y);

                        // The complete splitIndex list is repeated for every regression line and
                        // shares a line with the three probabilities; for splitIndex {0, 12, 30}
                        // that line starts "0 12 30 " and then has the three values.
                        for (var i = 0; i < cluster.splitIndex.Count; i++)
                            writer.Write(cluster.splitIndex[i] + " ");

                        for (var i = 0; i < 3; i++)
                            writer.Write(cluster.splitStrokeVanishingDirProb[col][i] + " ");
                        writer.WriteLine();
                    }
                }

                //save candidate supporting plane's normal into the file
                if (sketchObj.candidatePlaneNormals == null) writer.WriteLine(0);
                else
                {
                    // A null normals array is written as count 0, the same as an empty array.
                    writer.WriteLine(sketchObj.candidatePlaneNormals.Length);
                    foreach (var ln in sketchObj.candidatePlaneNormals)
                        writer.WriteLine(ln.x + " " + ln.y + " " + ln.z);
                }
            }

            // save contact info
            writer.WriteLine("c " + sketchContacts.Count);
            // Section headers from here on carry a letter tag and the count; f, p and h also add a
            // %-prefixed label after the count.
            foreach (var cont in sketchContacts)

                writer.WriteLine(meshSketchObjects.IndexOf(cont.sketch1) + " " +
                                 meshSketchObjects.IndexOf(cont.sketch2) + " " + cont.pos2.x + " " + cont.pos2.y);

            // save sketch fixed points
            int numFixedPoint = 0;
            foreach (var mySketchObj in meshSketchObjects)
                if (mySketchObj.fixedPoint != null) numFixedPoint++;
            writer.WriteLine("f " + numFixedPoint + " %fixed points");
            foreach (var mySketchObj in meshSketchObjects)
            {
                if (mySketchObj.fixedPoint != null)
                {
                    int index = meshSketchObjects.IndexOf(mySketchObj);
                    writer.WriteLine(index + " " + mySketchObj.fixedPoint.pos2.x + " " +
                                     mySketchObj.fixedPoint.pos2.y + " " + mySketchObj.fixePointPlane.center.x +
                                     " " + mySketchObj.fixePointPlane.center.y + " " +
                                     mySketchObj.fixePointPlane.center.z + " " + mySketchObj.fixePointPlane.normal.x +
                                     " " +
                                     mySketchObj.fixePointPlane.normal.y + " " + mySketchObj.fixePointPlane.normal.z);
                }
            }

            // save parallel relations
            int numParallel = parallelRelations.Count;
            // Each group is its size on one line followed by one member position per line.
            writer.WriteLine("p " + numParallel + " %parallel sketch groups");
            foreach (var pr in parallelRelations)
            {
                writer.WriteLine(pr.parallelSketches.Count);
                foreach (var sketch in pr.parallelSketches) writer.WriteLine(meshSketchObjects.IndexOf(sketch));
            }

            // save hingle relations
            int hingleCount = sketchHingleRelations.FindAll(h => h.sketch1 != null && h.sketch2 != null).Count;
            writer.WriteLine("h " + hingleCount + " %hinges");
            foreach (var hingle in sketchHingleRelations)
            {
                int meshIndex1 = meshSketchObjects.IndexOf(hingle.sketch1);
                int meshIndex2 = meshSketchObjects.IndexOf(hingle.sketch2);

                // The null check comes after IndexOf, which returns -1 and does not throw for
                // null. Skipped hinges are left out of the "h" header too.
                if (hingle.sketch1 == null || hingle.sketch2 == null) continue;
                int isHingleSketch1 = (hingle.sketch1.isHingeSketch ? 1 : 0);
                int isHingleSketch2 = (hingle.sketch2.isHingeSketch ? 1 : 0);
                int contactIndex1 = sketchContacts.IndexOf(hingle.contact1);
                int contactIndex2 = sketchContacts.IndexOf(hingle.contact2);
                // Same type codes as the binary format: Rotatable 1, Attachable 2, anything else
                // 0.
                int hinglegType = (hingle.hingleType == SketchHingleType.Rotatable)
                    ? 1
                    : (hingle.hingleType == SketchHingleType.Attachable)
                        ? 2
                        : 0;
                writer.WriteLine(meshIndex1 + " " + meshIndex2 + " " + isHingleSketch1 + " " + isHingleSketch2 + " " +
                                 contactIndex1 +
                                 " " + contactIndex2 + " " + hinglegType);
            }
            writer.Close();
            Console.WriteLine("saved file to " + filename);

            // this is for data collection
            OutputStrokeCount();
        }
    }
}

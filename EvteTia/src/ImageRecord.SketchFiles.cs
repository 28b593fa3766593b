/*
 * Reads and writes a record's sketch objects as whitespace-separated text. ReadSketchObjects2D
 * clears the record and rebuilds objects stroke by stroke from count-prefixed blocks, sampling
 * each object's candidate planes as it is added. It then applies tagged relation sections
 * (contacts, fixed points, parallel groups, hinges) that refer back to objects and contacts by
 * their list position. SaveSketchObjects writes a similar layout that adds 3D positions, but only
 * after notReadyToSave3D accepts every object and stroke, and then exports companion canvas and
 * paint files. UpdateSketchAutoname and UpdateSketch3Dname pick the first numbered file name not
 * already on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MyGeometry;
using Emgu.CV;
using System.Windows.Forms;
using Tao.OpenGl;
using System.Drawing;

namespace EvteTia
{ 
    public partial class ImageRecord : System.IDisposable
    {
        /// <summary>
        /// Parses the file line by line, splitting on single spaces or tabs and keeping the exact
        /// line order: object count, then per object its strokes and candidate normals, then tagged
        /// relation sections up to the end of the file. Every count line drives how many following
        /// lines are consumed, so one missing or extra line shifts all later parsing. A malformed
        /// number throws from Parse, and the reader is not closed on that path.
        /// </summary>
        public void ReadSketchObjects2D(string filename)
        {            
            //read from existing .skt file.
            StreamReader myReader = new StreamReader(filename);
            Matrix4d idMatrix = Matrix4d.IdentityMatrix();
            char[] charSeps = new char[] { ' ', '\t' };
            string buffer = "";
            // Clearing first makes the first object read land at index 0 of meshSketchObjects,
            // which is the numbering the relation sections below use.
            Clear();
            // The relation loop inside reads to the end of the file, so this body runs once for a
            // non-empty file; for an empty file nothing is parsed but the trailing index, count
            // and flag steps still run.
            while (myReader.Peek() > -1)
            {
                buffer = myReader.ReadLine();
                string[] buffers = buffer.Split(charSeps);
                // Only the first token is used; any further tokens on the line are ignored.
                int sketchObjCount = int.Parse(buffers[0]);                
                //read sketch objects.
                for (int i = 0; i < sketchObjCount; i++)
                {
                    buffer = myReader.ReadLine();
                    buffers = buffer.Split(charSeps);
                    // Each object block opens with a line whose first token is its stroke count;
                    // other tokens on that line are ignored here.
                    int strokeCount = int.Parse(buffers[0]);
                    List<MeshStroke> strokes = new List<MeshStroke>();
                    //read strokes.
                    for (int j = 0; j < strokeCount; j++)
                    {
                        buffer = myReader.ReadLine();
                        buffers = buffer.Split(charSeps);
                        // The first field must parse as a float, but its value is not kept; the
                        // stroke size is taken from field 6 when present.
                        float dummy = float.Parse(buffers[0]);
                        Color c = Color.Black;
                        // Split keeps empty entries, so a trailing space adds one to Length.
                        // Example: "3 255 0 0 0" has 5 fields, so colour is read as A=255,
                        // R=G=B=0; a line with only "3" keeps black.
                        if (buffers.Length > 4)
                        {
                            byte a = byte.Parse(buffers[1]);
                            byte r = byte.Parse(buffers[2]);
                            byte g = byte.Parse(buffers[3]);
                            byte b = byte.Parse(buffers[4]);
                            c = Color.FromArgb(a, r, g, b);
                        }
                        // Style 2 and the view's default stroke size apply unless at least 7
                        // fields exist, in which case fields 5 and 6 replace both.
                        int strokeStyle = 2;
                        float size2 = SketchView.StrokeSize;
                        if (buffers.Length > 6){
							strokeStyle = int.Parse(buffers[5]);
							size2 = float.Parse(buffers[6]);
						}

                        buffer = myReader.ReadLine();
                        buffers = buffer.Split(charSeps);
                        // One line per sample follows; only its first two fields, x and y, are
                        // used.
                        int sampleCount = int.Parse(buffers[0]);
                        List<StrokePoint> strokePoints = new List<StrokePoint>();
                        for (int k = 0; k < sampleCount; k++)
                        {
                            buffer = myReader.ReadLine();
                            buffers = buffer.Split(charSeps);
                            double x = double.Parse(buffers[0]);
                            double y = double.Parse(buffers[1]);
                            StrokePoint p = new StrokePoint(new Vector2d(x, y));
                            strokePoints.Add(p);                            
                        }

                        //load speed
                        buffer = myReader.ReadLine();
                        List<double> speedRatios = new List<double>();
                        // The line after the samples is either the literal marker "Speed" or
                        // already the mesh vertex count; the match is exact, so a marker with
                        // trailing space is parsed as a count and throws.
                        if (buffer.Equals("Speed"))
                        {
                            for (int k = 0; k < sampleCount; k++)
                            {
                                buffer = myReader.ReadLine();
                                buffers = buffer.Split(charSeps);
                                double speed = double.Parse(buffers[0]);
                                speedRatios.Add(speed);
                                // Each speed is kept both in the stroke's ratio list and on the
                                // matching sample, so the speed block must have exactly
                                // sampleCount lines.
                                strokePoints[k].speed = speed;
                            }
                            // Fetching the next line here means that, with or without a speed
                            // block, buffer holds the vertex count line when parsing resumes
                            // below.
                            buffer = myReader.ReadLine();
                        }

                        buffers = buffer.Split(charSeps);
                        int meshVerCount = int.Parse(buffers[0]);
                        List<Vector2d> mesh2vertices = new List<Vector2d>();
                        List<Vector3d> mesh3vertices = new List<Vector3d>();
                        // Only x and y are read per vertex line; the 3D list stays empty.
                        for (int k = 0; k < meshVerCount; k++)
                        {
                            buffer = myReader.ReadLine();
                            buffers = buffer.Split(charSeps);
                            double x = double.Parse(buffers[0]);
                            double y = double.Parse(buffers[1]);
                            mesh2vertices.Add(new Vector2d(x, y));
                            //3D positions are not determined here. 
                        }                        
                        buffer = myReader.ReadLine();
                        buffers = buffer.Split(charSeps);
                        // The face count is on its own line, and all indices follow on a single
                        // line. Example: count 6 with "0 1 2 2 1 3 " reads six ints, and the empty
                        // token after the trailing space is never touched.
                        int meshFaceCount2 = int.Parse(buffers[0]);
                        buffer = myReader.ReadLine();
                        buffers = buffer.Split(charSeps);
                        List<int> faceIndex = new List<int>();
                        for (int k = 0; k < meshFaceCount2; k++)
                        {
                            int faceIndexi = int.Parse(buffers[k]);
                            faceIndex.Add(faceIndexi);
                        }

                        //load split strokes, if any.
                        buffer = myReader.ReadLine();
                        buffers = buffer.Split(charSeps);
                        // Each split then takes two lines: direction plus segment endpoints, then
                        // split indices followed by three probabilities.
                        int splitStrokeCount = int.Parse(buffers[0]);
                        List<int> splitStrokeVanishingDirs = new List<int>();
                        List<int> splitIndex = new List<int>();
                        List<LineSegment2> splitStrokeRegressionLines = new List<LineSegment2>();
                        List<double[]> splitStrokeVanishingDirProb = new List<double[]>();


                        //load probabilities
                        bool noProbaExisted = true;
                        for (int k = 0; k < splitStrokeCount; k++)
                        {
                            buffer = myReader.ReadLine();
                            buffers = buffer.Split(charSeps);
                            int vanishingDirk = int.Parse(buffers[0]);
                            splitStrokeVanishingDirs.Add(vanishingDirk);
                            Point2 offset_u = new Point2();
                            Point2 offset_v = new Point2();
                            LineSegment2 linei = new LineSegment2(offset_u, offset_v);
                            linei.u.pos = new Vector2d(double.Parse(buffers[1]), double.Parse(buffers[2]));
                            linei.v.pos = new Vector2d(double.Parse(buffers[3]), double.Parse(buffers[4]));
                            // The direction doubles as an index into ColorMall, so it has to be
                            // within that table's range.
                            linei.color = Utils.ColorMall[vanishingDirk];
                            splitStrokeRegressionLines.Add(linei);

                            buffer = myReader.ReadLine();
                            buffers = buffer.Split(charSeps);
                            // Split indices are taken only from the first split's second line.
                            // Every split's line still carries them, because the probabilities are
                            // read at offset splitStrokeCount + 1. Example: with 2 splits, fields
                            // 0..2 are indices and fields 3..5 are probabilities.
                            if (splitIndex.Count == 0)
                            {
                                for (int r = 0; r < splitStrokeCount + 1; r++)
                                {
                                    int sample_index = int.Parse(buffers[r]);
                                    splitIndex.Add(sample_index);
                                }
                            }
                            double[] checkProb = new double[3];
                            for (int r = 0; r < 3; r++)
                            {
                                checkProb[r] = double.Parse(buffers[r + splitStrokeCount + 1]);
                                // The flag stays true only when every probability of every split
                                // is zero or negative; one positive value causes the recalculation
                                // below.
                                if (checkProb[r] > 0)
                                {
                                    noProbaExisted = false;
                                }
                            }
                            splitStrokeVanishingDirProb.Add(checkProb);
                        }

                        //build the stroke.
                        if (strokePoints.Count > 2)
                        {
                            // Strokes with two or fewer samples are dropped only after all their
                            // lines were consumed, keeping the reader aligned. A kept stroke needs
                            // at least one split line, since the first split's direction becomes
                            // its vanishing direction.
                            MeshStroke stroke_i = new MeshStroke(strokePoints, size2);
                            stroke_i.meshVertices2 = mesh2vertices;
                            stroke_i.meshFaceIndex = faceIndex;
                            stroke_i.speedRatios = speedRatios;
                            stroke_i.color = c;
                            stroke_i.vanishingDir = splitStrokeVanishingDirs[0];
                            stroke_i.splitIndex = splitIndex;
                            stroke_i.splitStrokeVanishingDirs = splitStrokeVanishingDirs;
                            stroke_i.splitStrokeRegressionLines = splitStrokeRegressionLines;
                            stroke_i.splitStrokeVanishingDirProb = splitStrokeVanishingDirProb;
                            stroke_i.strokeStyle = strokeStyle;
                            stroke_i.ChangeStrokeStyle(StrokeElems.MESH);
                            
                            // Probabilities are recomputed for the stroke only when the file held
                            // at least one positive value.
                            if (!noProbaExisted){
								CalculateStrokeVaninshinglineProbability(stroke_i);
							}
							
                            // The regression line is rebuilt from the stroke, then coloured by
                            // vanishingDir as it stands after the optional probability step.
                            stroke_i.RectLineRegression();
                            stroke_i.regressLine.color = Utils.ColorMall[stroke_i.vanishingDir];
                            strokes.Add(stroke_i);
                        }
                    }
                    // After the stroke blocks comes the candidate plane count, then one x y z
                    // normal per line.
                    buffer = myReader.ReadLine();
                    buffers = buffer.Split(charSeps);
                    int candidatePlanesCount = int.Parse(buffers[0]);
                    // Every loaded object is marked grouped and added to both meshSketchObjects
                    // and activeSketchedObjects, and its position in meshSketchObjects is the
                    // index the relation sections refer to.
                    MeshSketchObject obj_i = new MeshSketchObject(strokes);
                    obj_i.grouped = true;
					obj_i.candidatePlaneNormals = new Vector3d[candidatePlanesCount];
                    for (int j = 0; j < candidatePlanesCount; j++)
                    {
                        buffer = myReader.ReadLine();
                        buffers = buffer.Split(charSeps);
                        double Px = double.Parse(buffers[0]);
                        double Py = double.Parse(buffers[1]);
                        double Pz = double.Parse(buffers[2]);
                        obj_i.candidatePlaneNormals[j] = new Vector3d(Px, Py, Pz);
                    }
                    meshSketchObjects.Add(obj_i);
                    activeSketchedObjects.Add(obj_i);
                    // Sampling runs after the normals are filled in, once per object as it is
                    // loaded.
                    SampleSketchCandidatePlanes(obj_i);
                }
                
                //load sketch relations.
                bool doLoadContacts = false;
                int relationsCount = 0;
                // Each section starts with a tag in field 0 and a count in field 1; any trailing
                // text on that line is ignored, and untagged lines are skipped one at a time.
                // Sections may come in any order, except that hinge lines index into
                // sketchContacts.
                while (myReader.Peek() > -1)
                {
                    buffer = myReader.ReadLine();
                    buffers = buffer.Split(charSeps);
                    switch (buffers[0])
                    {
                        case "c":
                            int contactRelationsCount = int.Parse(buffers[1]);
                            doLoadContacts = contactRelationsCount > 0;
                            // A "c" section replaces the whole contact list; a count of 0 leaves
                            // doLoadContacts false, so contacts are derived after loading instead.
                            sketchContacts.Clear();
                            for (int j = 0; j < contactRelationsCount; j++)
                            {
                                buffer = myReader.ReadLine();
                                buffers = buffer.Split(charSeps);
                                int sIndex1 = int.Parse(buffers[0]);
                                int sIndex2 = int.Parse(buffers[1]);
                                double cpX = double.Parse(buffers[2]);
                                double cpY = double.Parse(buffers[3]);
                                // Both object indices are positions in meshSketchObjects, so they
                                // must be below the number of objects read above.
                                SketchContact contacti = new SketchContact(meshSketchObjects[sIndex1], meshSketchObjects[sIndex2], new Vector2d(cpX, cpY));
                                sketchContacts.Add(contacti);
                            }
                            if (doLoadContacts)
                            {
                                Console.WriteLine("loaded sketch contacts: " + contactRelationsCount);
                            }
                            break;
                        case "f":
                            int fixedPointCount = int.Parse(buffers[1]);
                            for (int j = 0; j < fixedPointCount; j++)
                            {
                                buffer = myReader.ReadLine();
                                buffers = buffer.Split(charSeps);
                                int fixedSketchIndex = int.Parse(buffers[0]);
                                double fixedX = double.Parse(buffers[1]);
                                double fixedY = double.Parse(buffers[2]);

                                double planeCenterX = double.Parse(buffers[3]);
                                double planeCenterY = double.Parse(buffers[4]);
                                double planeCenterZ = double.Parse(buffers[5]);

                                double planeNormalX = double.Parse(buffers[6]);
                                double planeNormalY = double.Parse(buffers[7]);
                                double planeNormalZ = double.Parse(buffers[8]);

                                MeshSketchObject sketchi = meshSketchObjects[fixedSketchIndex];
                                // The fixed point gets its 2D position and its 3D plane from
                                // fields 3..5 (centre) and 6..8 (normal), and is also appended to
                                // allFixedPoint.
                                sketchi.fixedPoint = new StrokePoint(new Vector2d(fixedX, fixedY));
                                sketchi.fixePointPlane = new Plane(new Vector3d(new Vector3d(planeCenterX, planeCenterY, planeCenterZ)), new Vector3d(planeNormalX, planeNormalY, planeNormalZ));
                                allFixedPoint.Add(sketchi.fixedPoint);
                            }
                            Console.WriteLine("loaded sketch fix points");
                            // The reported total counts fixed points, parallel groups and hinges;
                            // contacts are not included.
                            relationsCount += fixedPointCount;
                            break;
                        case "p":
                            int parallelGroupCount = int.Parse(buffers[1]);
                            for (int j = 0; j < parallelGroupCount; j++)
                            {
                                buffer = myReader.ReadLine();
                                buffers = buffer.Split(charSeps);
                                int groupObjCount = int.Parse(buffers[0]);
                                List<MeshSketchObject> g = new List<MeshSketchObject>();
                                for (int k = 0; k < groupObjCount; k++)
                                {
                                    buffer = myReader.ReadLine();
                                    buffers = buffer.Split(charSeps);
                                    int index = int.Parse(buffers[0]);
                                    g.Add(meshSketchObjects[index]);
                                }
                                // Each group is handed to AssignParallel as soon as its index
                                // lines are read.
                                AssignParallel(g);
                            }
                            relationsCount += parallelGroupCount;
                            break;
                        case "h":
                            int hingleRelCount = int.Parse(buffers[1]);
                            for (int j = 0; j < hingleRelCount; j++)
                            {
                                buffer = myReader.ReadLine();
                                buffers = buffer.Split(charSeps);
                                int hingeSObj1 = int.Parse(buffers[0]);
                                int hingeSObj2 = int.Parse(buffers[1]);
                                int isHinge1 = int.Parse(buffers[2]);
                                int isHinge2 = int.Parse(buffers[3]);
                                int hingeConctact1 = int.Parse(buffers[4]);
                                int hingeConctact2 = int.Parse(buffers[5]);
                                int hType = int.Parse(buffers[6]);
                                // 0 maps to Slideable, 1 to Rotatable and any other value to
                                // Constant; the saver writes the matching codes.
                                SketchHingleType type = (hType == 0) ? SketchHingleType.Slideable : ((hType == 1) ? SketchHingleType.Rotatable : SketchHingleType.Constant);
                                // Both contact indices point into sketchContacts as it is at this
                                // point, so a "c" section with enough entries must appear earlier
                                // in the file.
                                SketchHinge hingleRi = new SketchHinge(sketchContacts[hingeConctact1], sketchContacts[hingeConctact2], type);
                                meshSketchObjects[hingeSObj1].isHingeSketch = (isHinge1 == 1);
                                meshSketchObjects[hingeSObj2].isHingeSketch = (isHinge2 == 1);
                                sketchHingleRelations.Add(hingleRi);
                                // Candidate planes are updated per hinge, right after it is
                                // recorded.
                                this.UpdateCandidatePlanes(hingleRi);
                            }
                            relationsCount += hingleRelCount;
                            break;
                        default:
                            break;
                    }
                }
                Console.WriteLine("# of annotations (fix, hinge, parallel) = " + relationsCount);
                // Without a loaded non-empty contact section, contacts are computed from the
                // objects and relations now in place.
                if (!doLoadContacts)
                {
                    AnalyzeSketchContacts();
                }
            }
            
            // These steps run whether or not anything was parsed; the flag is set to true after
            // loading.
            AssignSketchIndex();
            OutputStrokeCount();
            myReader.Close();
            needOptimForView = true;
        }//end of ReadSketchObjects
        

        /// <summary>
        /// Keeps the prefix up to and including the last underscore, then tries indices 0, 1, ...
        /// until the 2D name is not an existing file, and gives the 3D name the same index.
        /// Example: "scene_7.skt2D" with scene_0 and scene_1 on disk ends as "scene_2.skt2D" and
        /// the 3D base plus "2.skt". With no underscore, LastIndexOf gives -1 and the prefix is
        /// empty, so names become "0.skt2D" and so on, resolved against the current directory.
        /// </summary>
        public void UpdateSketchAutoname()
        {
            int underScore = sketch2DnameAuto.LastIndexOf('_');
            int underScore2 = sketch3DnameAuto.LastIndexOf('_');
            string nameBase = sketch2DnameAuto.Substring(0, underScore + 1);
            string nameBase2 = sketch3DnameAuto.Substring(0, underScore2 + 1);
            int index = 0;
            sketch2DnameAuto = nameBase + index.ToString() + ".skt2D";
            while (File.Exists(sketch2DnameAuto))
            {
                index++;
                sketch2DnameAuto = nameBase + index.ToString() + ".skt2D";
            }
            sketch3DnameAuto = nameBase2 + index.ToString() + ".skt";
        }

        /// <summary>
        /// Unlike the auto name, the search starts at the current nameIndex instead of 0, and
        /// nameIndex is bumped once more afterwards so the next call starts past the chosen name.
        /// Example: nameIndex 3 with a_3.skt present and a_4.skt absent gives "a_4.skt" and leaves
        /// nameIndex at 5.
        /// </summary>
        public void UpdateSketch3Dname()
        {
            int underScore = sketch3Dname.LastIndexOf('_');
            string nameBase = sketch3Dname.Substring(0, underScore + 1);
            sketch3Dname = nameBase + nameIndex.ToString() + ".skt";
            while (File.Exists(sketch3Dname))
            {
                nameIndex++;
                sketch3Dname = nameBase + nameIndex.ToString() + ".skt";
            }
            nameIndex++;
        }
        /// <summary>
        /// Returns true when there are no objects, when any stroke has no 2D mesh vertices, or when
        /// any of those vertices passes Utils.isNull; an object with no strokes does not block
        /// saving.
        /// </summary>
        public bool notReadyToSave2D()
        {
            if (this.meshSketchObjects.Count == 0)
            {
                return true;
            }
			for (int i = 0; i < this.meshSketchObjects.Count; i++)
			{
				MeshSketchObject mso_i = this.meshSketchObjects[i];
				for (int j = 0; j < mso_i.strokes.Count; j++)
				{
					MeshStroke s = mso_i.strokes[j];
					if (s.meshVertices2.Count == 0)
					{
						return true;
					}
					for (int bb = 0; bb < s.meshVertices2.Count; bb++)
					{
						Vector2d w = s.meshVertices2[bb];
						if (Utils.isNull(s.meshVertices2[bb])){
							return true;
						}
					}
				}
			}
			
			return false;
        }

        /// <summary>
        /// Adds two conditions to the 2D check: every object needs a host plane, and every stroke
        /// needs 3D mesh vertices. The 3D list is indexed with the 2D count, so the two lists are
        /// expected to have the same length.
        /// </summary>
        public bool notReadyToSave3D()
        {
            if (this.meshSketchObjects.Count == 0)
            {
                return true;
            }
			for (int i = 0; i < this.meshSketchObjects.Count; i++)
			{
				MeshSketchObject mso_i = this.meshSketchObjects[i];
				if (mso_i.hostPlane == null)
				{
					return true;
				}
				else{
					for (int j = 0; j < mso_i.strokes.Count; j++)
					{
						MeshStroke s = mso_i.strokes[j];
						if (s.meshVertices2.Count == 0 || s.meshVertices3.Count == 0)
						{
							return true;
						}
						for (int bb = 0; bb < s.meshVertices2.Count; bb++)
						{
							Vector2d w = s.meshVertices2[bb];
							if (Utils.isNull(s.meshVertices2[bb]) || Utils.isNull(s.meshVertices3[bb])){
								return true;
							}
						}
					}
				}
			}
			return false;
            
        }

        /// <summary>
        /// Nothing is written when the 3D readiness check fails. Otherwise the layout is object
        /// count, per-object blocks, then "c", "f", "p" and "h" sections, followed by the canvas
        /// and paint exports.
        /// </summary>
        public void SaveSketchObjects(string filename)
        {
            if (notReadyToSave3D())
            {
                Console.WriteLine("Not all strokes have been optimized.");
                return;
            }

            StreamWriter stringWriter = new StreamWriter(filename);
            stringWriter.WriteLine(meshSketchObjects.Count);
            
            for (int j = 0; j < meshSketchObjects.Count; j++)
			{
                MeshSketchObject psi = meshSketchObjects[j];
                int numOfStrokes = psi.strokes.Count;
                // On this path the writer is closed and the method returns, leaving what was
                // written so far in the file and skipping the companion exports.
                if (meshSketchObjects[j].hostPlane == null)
                {
                    stringWriter.Close();
                    Console.WriteLine("Lack 3D information.");
                    return;
                }
                // Object header: stroke count followed by the object's ARGB colour.
                stringWriter.WriteLine(numOfStrokes + " " + psi.color.A + " " + psi.color.R + " " + psi.color.G + " " + psi.color.B);

                for (int k = 0; k < psi.strokes.Count; k++)
				{
                    // The stroke header repeats the size at the end, so size, colour, style and
                    // size sit at fields 0, 1..4, 5 and 6.
                    MeshStroke strokek = psi.strokes[k];
                    //write stroke size
                    stringWriter.WriteLine(strokek.size2 + " " + strokek.color.A + " " + strokek.color.R + " " + strokek.color.G + " " + strokek.color.B + " " +
						 strokek.strokeStyle + " " + strokek.size2);
                    //write stroke points
                    stringWriter.WriteLine(strokek.strokePoints.Count);
                    for (int kk = 0; kk < strokek.strokePoints.Count; kk++)
					{
                        StrokePoint pp = strokek.strokePoints[kk];
                        // Each sample is written as a 2D line followed by a 3D line.
                        stringWriter.WriteLine(pp.pos2.x + " " + pp.pos2.y);
                        stringWriter.WriteLine(pp.pos3.x + " " + pp.pos3.y + " " + pp.pos3.z);
                    }
                    //write speed
                    stringWriter.WriteLine("Speed");
                    // The "Speed" marker precedes one speed per sample, each with a trailing
                    // space.
                    for (int kk = 0; kk < strokek.strokePoints.Count; kk++)
					{
						stringWriter.WriteLine(strokek.strokePoints[kk].speed + " ");
                    }
                    //write mesh model
                    stringWriter.WriteLine(strokek.meshVertices2.Count);
                    // Each mesh vertex is written as a 2D line followed by the 3D line at the same
                    // index.
                    for (int kk = 0; kk < strokek.meshVertices2.Count; kk++)
					{
                        Vector2d v2 = strokek.meshVertices2[kk];
                        Vector3d v3 = strokek.meshVertices3[kk];
                        stringWriter.WriteLine(v2.x + " " + v2.y);
                        stringWriter.WriteLine(v3.x + " " + v3.y + " " + v3.z);
                    }
                    // The face count has its own line; the indices share the next line, each
                    // followed by a space.
                    stringWriter.WriteLine(strokek.meshFaceIndex.Count);
                    foreach (int fi in strokek.meshFaceIndex)
					{
                        stringWriter.Write(fi + " ");
                    }
                    stringWriter.WriteLine();
                    //write split strokes, if exist
                    stringWriter.WriteLine(strokek.splitStrokeRegressionLines.Count);
                    // Per split: one line with direction, u in 2D, u in 3D, v in 2D and v in 3D,
                    // then a line holding every split index followed by that split's three
                    // probabilities.
                    for (int kk = 0; kk < strokek.splitStrokeRegressionLines.Count; kk++)
					{
                        LineSegment2 splitLine = strokek.splitStrokeRegressionLines[kk];
                        stringWriter.WriteLine(strokek.splitStrokeVanishingDirs[kk] + " " +
                            splitLine.u.pos.x + " " + splitLine.u.pos.y + " " + 
                            splitLine.u3.pos.x + " " + splitLine.u3.pos.y + " " + splitLine.u3.pos.z + " "+
                            splitLine.v.pos.x + " " + splitLine.v.pos.y + " "+
                            splitLine.v3.pos.x + " " + splitLine.v3.pos.y + " " + splitLine.v3.pos.z);
                        //also inputs splitindices and probabilities
                        for (int r = 0; r < strokek.splitIndex.Count; r++)
                        {
                            stringWriter.Write(strokek.splitIndex[r] + " ");
                        }
                        //also inputs probabilities
                        for (int r = 0; r < 3; r++)
                        {
                            // Needs a probability array with at least three entries for every
                            // split line written.
                            stringWriter.Write(strokek.splitStrokeVanishingDirProb[kk][r] + " ");
                        }
                        stringWriter.WriteLine();
                    }
                }//write candidate planes
                // Written after the object's strokes, matching where the reader expects the normal
                // count.
                stringWriter.WriteLine(psi.candidatePlaneNormals.Length);
                foreach (Vector3d v in psi.candidatePlaneNormals)
				{
                    stringWriter.WriteLine(v.x + " " + v.y + " " + v.z);
                }                
            }// end of sketch recording.

            //write sketch contacts.
           stringWriter.WriteLine("c " + sketchContacts.Count);
            // Contact sketches are written as their positions in meshSketchObjects; a sketch not
            // in the list is written as -1.
            foreach (SketchContact sci in sketchContacts)
			{
                stringWriter.WriteLine(meshSketchObjects.IndexOf(sci.sketch1) + " " + meshSketchObjects.IndexOf(sci.sketch2) + " " + sci.pos2.x + " " + sci.pos2.y);
            }

            //write fixed points.
            int fixedPointCount = 0;
            
            // Counted first because the count line must precede the entries; the text after the
            // count is ignored by the reader, which reads only fields 0 and 1.
            foreach (MeshSketchObject psi in meshSketchObjects)
			{
                if (psi.fixedPoint != null)
                {
                    fixedPointCount++;
                }
            }
            stringWriter.WriteLine("f " + fixedPointCount + " %fixed points");
            foreach (MeshSketchObject psi in meshSketchObjects)
			{
                if (psi.fixedPoint != null)
                {
                    // The position in meshSketchObjects is the index the reader resolves back to
                    // the object.
                    int index = meshSketchObjects.IndexOf(psi);
                    stringWriter.WriteLine(index + " " + psi.fixedPoint.pos2.x + " " + psi.fixedPoint.pos2.y + " "  
                        + psi.fixePointPlane.center.x + " " + psi.fixePointPlane.center.y + " " + psi.fixePointPlane.center.z
                        + " " + psi.fixePointPlane.normal.x + " " + psi.fixePointPlane.normal.y + " " + psi.fixePointPlane.normal.z);
                }
            }
            //write parallel sketches.
            int parallelSketchesCount = parallelRelations.Count;
            // Each group is written as its member count, then one object index per line.
            stringWriter.WriteLine("p " + parallelSketchesCount + " %parallel sketch groups");
            foreach (SketchParallelRelation li in parallelRelations)
			{
                stringWriter.WriteLine(li.parallelSketches.Count);
                foreach (MeshSketchObject psi in li.parallelSketches)
				{
                    stringWriter.WriteLine(meshSketchObjects.IndexOf(psi));
                }                
            }

            //write hingle relations
            int hingleRelCount = sketchHingleRelations.FindAll(h => h.sketch1 != null && h.sketch2 != null).Count;
            stringWriter.WriteLine("h " + hingleRelCount + " %hinges");
            foreach (SketchHinge si in sketchHingleRelations)
			{
                int sIndex1 = meshSketchObjects.IndexOf(si.sketch1);
                int sIndex2 = meshSketchObjects.IndexOf(si.sketch2);
                // Indices are taken before this null check, but a hinge with a null sketch is
                // skipped before anything is written, and the "h" count above leaves it out.
                if (si.sketch1 == null || si.sketch2 == null){
					continue;
				}
                int isHinge1 = (si.sketch1.isHingeSketch)?1:0;
                int isHinge2 = (si.sketch2.isHingeSketch) ? 1 : 0;
                // Contact positions refer to the order of the "c" section written above, which the
                // reader uses to resolve hinge contacts.
                int contSkIndex1 = sketchContacts.IndexOf(si.contact1);
                int contSkIndex2 = sketchContacts.IndexOf(si.contact2);
                // Rotatable is 1, Constant 2 and any other type 0, the codes the reader maps back.
                int hType = (si.hingleType == SketchHingleType.Rotatable) ? 1 : ((si.hingleType == SketchHingleType.Constant) ? 2 : 0);
                stringWriter.WriteLine(sIndex1 + " " + sIndex2 + " " + isHinge1 + " " + isHinge2 + " " + contSkIndex1 + " " + contSkIndex2 + " " + hType);
            }            
			
            stringWriter.Close();
            Console.WriteLine("saved file to " + filename);
            OutputStrokeCount();
			
            //export hosting planes and painting strokes.
            int indexEnd = filename.LastIndexOf('.');
            // Companion names replace everything after the last dot. Example: "model.skt" gives
            // "model.canvas" and "model.paint"; with no dot, indexEnd is -1 and the names are just
            // "canvas" and "paint".
            string outputCanvasModel = filename.Substring(0, indexEnd + 1) + "canvas";
            SaveHostingPlanesToFile(outputCanvasModel);
            string paintFile = filename.Substring(0, indexEnd + 1) + "paint";
            SavePaintingStrokes(paintFile);
        }

    }
	   
}

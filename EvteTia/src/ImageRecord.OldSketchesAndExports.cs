/*
 * Loads and saves sketch scenes for the ImageRecord. An older text reader builds strokes, sketch
 * objects and their annotations, then runs plane optimization and moves sketches and contacts into
 * local coordinates. An exporter writes host sheets, folding surfaces and stroke patches to a text
 * .poly file and a Wavefront OBJ, and another method writes camera data. Two readers bring planes,
 * canvases and surfaces back from text. The .poly layout written by SaveStrokPolygon (host loops,
 * a 'Surface' header, surfaces, a 'Stroke' header, stroke patches) is the layout ReadPolygonFile
 * parses, and the second half of ReadHostingPlanesFromFile parses its last two sections. The
 * polygon and plane readers find sketches and strokes by position in meshSketchObjects, so those
 * sketches must already exist in the same order as in the files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using MyGeometry;
using EvteTia;

namespace EvteTia
{
    public partial class ImageRecord : IDisposable
    {
        /// <summary>
        /// read sketch strokes and their bounding silhouette strokes
        /// </summary>
        /// <param name="filename"></param>
        public void ReadSketchObjects_old(string filename)
        {
            StreamReader sr = new StreamReader(filename);
            // Fields are split on single spaces or tabs and empty entries are kept, so two
            // adjacent separators or leading whitespace shift the fields, and int.Parse or
            // double.Parse on an empty field throws FormatException.
            char[] delimiterChars = { ' ', '\t' };
            string line = "";
            
            Clear();

            // The annotation loop further down reads until end of file, so for a well-formed file
            // this outer loop body runs once.
            while (sr.Peek() > -1)
            {
                line = sr.ReadLine();
                string[] splittedBuff = line.Split(delimiterChars); 
                // The first line holds the number of sketch objects; e.g. '3' means three object
                // blocks follow, each opening with its own stroke count line.
                int sketchObjectCount = int.Parse(splittedBuff[0]);
                for (int i = 0; i < sketchObjectCount; i++)
                {
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    int strokeCount = int.Parse(splittedBuff[0]);
                    List<MeshStroke> strokeList = new List<MeshStroke>();
                    for (int j = 0; j < strokeCount; j++)
                    {
                        // for each stroke
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        // Width line: the first field is the base width. When at least five fields
                        // are present, fields 1 to 4 are alpha, red, green and blue bytes for
                        // Color.FromArgb, e.g. '2.5 255 0 0 255' gives opaque blue. Shorter lines
                        // keep black, and a value above 255 makes byte.Parse throw
                        // OverflowException.
                        float widthBase = float.Parse(splittedBuff[0]);
                        Color strokeColor = Color.Black;
                        // we save the color in the newer version of input
                        if (splittedBuff.Length > 4)
                        {
                            strokeColor = Color.FromArgb(byte.Parse(splittedBuff[1]), byte.Parse(splittedBuff[2]), byte.Parse(splittedBuff[3]), byte.Parse(splittedBuff[4]));
                        }
                        
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        // Point list: a count line, then one 'u v' line per point; fields after
                        // the second are ignored.
                        int pointCount = int.Parse(splittedBuff[0]);
                        List<Vector2d> strokePoints = new List<Vector2d>();
                        for (int c = 0; c < pointCount; c++)
                        {
                            // for each point
                            line = sr.ReadLine();
                            splittedBuff = line.Split(delimiterChars);
                            double u = double.Parse(splittedBuff[0]);
                            double v = double.Parse(splittedBuff[1]);
                            strokePoints.Add(new Vector2d(u, v));
                        }

                        // now load the bounding line
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        // The bounding line uses the same count-then-'u v' layout; its lines must
                        // be consumed here so the reader stays aligned with the next stroke block.
                        int boundintPointsCount = int.Parse(splittedBuff[0]);
                        List<Vector2d> boundingLinePoints = new List<Vector2d>();
                        for (int c = 0; c < boundintPointsCount; c++)
                        {
                            line = sr.ReadLine();
                            splittedBuff = line.Split(delimiterChars);
                            double u = double.Parse(splittedBuff[0]);
                            double v = double.Parse(splittedBuff[1]);
                            boundingLinePoints.Add(new Vector2d(u, v));
                        }

                        // now load associated points 
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        int associatedPointsCount = int.Parse(splittedBuff[0]);
                        // The index line is read even when the count is zero, so the file must
                        // still hold a line here. With a count of 3 the first three fields are
                        // parsed, e.g. '4 9 12' gives [4, 9, 12].
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        List<int> associatedPoints = new List<int>();
                        for (int c = 0; c < associatedPointsCount; c++)
                        {
                            associatedPoints.Add(int.Parse(splittedBuff[c]));
                        }

                        // The MeshStroke gets only the 2D points and width; the color, style 2 and
                        // AssociateStrokeVanishingInfo are applied before it joins the object's
                        // stroke list.
                        MeshStroke mStroke = new MeshStroke(strokePoints, widthBase);
                        mStroke.color = strokeColor;
                        mStroke.ChangeStrokeStyle(2);
                        AssociateStrokeVanishingInfo(mStroke);
                        strokeList.Add(mStroke);
                    }
                    // One MeshSketchObject per block; its position in meshSketchObjects is the
                    // index that contact, fix, parallel and hinge lines use.
                    MeshSketchObject mso = new MeshSketchObject(strokeList);
                    meshSketchObjects.Add(mso);

                    // sample sketch candidate plane, but do not do optimization yet
                    SampleSketchCandidatePlanes_old(mso);
                }
                // this should be false by default
                bool bLoadContacts = false;
                // now load annotation
                int sketchAnnoCount = 0;
                // Candidate planes were sampled per object above, before any annotation is read,
                // so the hinge case's UpdateCandidatePlanes call works on sketches that already
                // went through sampling. Each annotation block starts with a tag line of 'c', 'f',
                // 'p' or 'h' and a count; a line with any other first field is read and skipped.
                while (sr.Peek() > -1)
                {
                    line = sr.ReadLine();
                    string[] annoSplittedBuff = line.Split(delimiterChars);
                    switch (annoSplittedBuff[0])
                    {
                        // 'c n': the contact list is emptied, then n lines 'indexA indexB u v'
                        // each add a SketchContact between two sketches at that 2D position. A
                        // count above zero sets bLoadContacts, which suppresses
                        // AnalyzeSketchContacts after the loop; 'c 0' leaves the list empty and
                        // lets contacts be analyzed instead.
                        case "c":
                            // first read the load flag
                            int loadAutoSavedContTag = int.Parse(annoSplittedBuff[1]);
                            bLoadContacts = (loadAutoSavedContTag > 0);
                            {
                                sketchContacts.Clear();
                                for (int i = 0; i < loadAutoSavedContTag; i++)
                                {
                                    line = sr.ReadLine();
                                    annoSplittedBuff = line.Split(delimiterChars);
                                    int indexA = int.Parse(annoSplittedBuff[0]);
                                    int indexB = int.Parse(annoSplittedBuff[1]);
                                    double uPosition = double.Parse(annoSplittedBuff[2]);
                                    double vPosition = double.Parse(annoSplittedBuff[3]);
                                    sketchContacts.Add(new SketchContact(meshSketchObjects[indexA], meshSketchObjects[indexB], new Vector2d(uPosition, vPosition)));
                                }
                                if (bLoadContacts)
                                    System.Console.WriteLine("loaded sketch contacts: " + loadAutoSavedContTag);
                            }
                            break;
                        // 'f n': n lines of nine fields: sketch index, fixed point u v, a plane
                        // point x y z and a plane normal x y z. Each line sets the sketch's fixed
                        // point and plane and appends the point to allFixedPoint, so a second line
                        // for the same sketch replaces its point while both points stay in
                        // allFixedPoint.
                        case "f":
                            // read fix point
                            int fixCounter = int.Parse(annoSplittedBuff[1]);
                            // Debug: load fix point plane
                            for (int i = 0; i < fixCounter; i++)
                            {
                                line = sr.ReadLine();
                                annoSplittedBuff = line.Split(delimiterChars);
                                int fixPointID = int.Parse(annoSplittedBuff[0]);
                                double fixPointU = double.Parse(annoSplittedBuff[1]);
                                double fixPointV = double.Parse(annoSplittedBuff[2]);
                                double fixPointPlanePointX = double.Parse(annoSplittedBuff[3]);
                                double fixPointPlanePointY = double.Parse(annoSplittedBuff[4]);
                                double fixPointPlanePointZ = double.Parse(annoSplittedBuff[5]);
                                double fixPointPlaneNormalX = double.Parse(annoSplittedBuff[6]);
                                double fixPointPlaneNormalY = double.Parse(annoSplittedBuff[7]);
                                double fixPointPlaneNormalZ = double.Parse(annoSplittedBuff[8]);
                                // An index outside meshSketchObjects makes the list indexer throw
                                // ArgumentOutOfRangeException; the same holds for every index read
                                // in these annotation blocks.
                                MeshSketchObject targetSketch = meshSketchObjects[fixPointID];
                                targetSketch.fixedPoint = new StrokePoint(new Vector2d(fixPointU, fixPointV));
                                targetSketch.fixePointPlane = new Plane(new Vector3d(new Vector3d(fixPointPlanePointX, fixPointPlanePointY, fixPointPlanePointZ)), new Vector3d(fixPointPlaneNormalX, fixPointPlaneNormalY, fixPointPlaneNormalZ));
                                allFixedPoint.Add(targetSketch.fixedPoint);
                            }
                            Console.WriteLine("loaded sketch fix points");
                            sketchAnnoCount += fixCounter;
                            break;
                        // 'p n': n parallel sets, each a count line followed by one sketch index
                        // per line; e.g. '2' then '0' and '3' passes sketches 0 and 3 to
                        // AssignParallel. sketchAnnoCount grows by n sets, not by the number of
                        // sketches in them.
                        case "p":
                            // read parallel relationship
                            int parallelCounter = int.Parse(annoSplittedBuff[1]);
                            for (int i = 0; i < parallelCounter; i++)
                            {
                                line = sr.ReadLine();
                                annoSplittedBuff = line.Split(delimiterChars);
                                int parallelSetCounter = int.Parse(annoSplittedBuff[0]);
                                List<MeshSketchObject> parallelSet = new List<MeshSketchObject>();
                                for (int pc = 0; pc < parallelSetCounter; pc++)
                                {
                                    line = sr.ReadLine();
                                    annoSplittedBuff = line.Split(delimiterChars);
                                    int sketchId = int.Parse(annoSplittedBuff[0]);
                                    parallelSet.Add(meshSketchObjects[sketchId]);
                                }
                                AssignParallel(parallelSet);
                            }
                            sketchAnnoCount += parallelCounter;
                            break;
                        // 'h n': n lines of seven fields: two sketch indices, two hinge flags, two
                        // indices into sketchContacts and a type code.
                        case "h":
                            // read hinglge relationship
                            int hingeCounter = int.Parse(annoSplittedBuff[1]);
                            for (int i = 0; i < hingeCounter; i++)
                            {
                                line = sr.ReadLine();
                                annoSplittedBuff = line.Split(delimiterChars);
                                int sketchAIndex = int.Parse(annoSplittedBuff[0]);
                                int sketchBIndex = int.Parse(annoSplittedBuff[1]);
                                int isASketchHingle = int.Parse(annoSplittedBuff[2]);
                                int isBSketchHingle = int.Parse(annoSplittedBuff[3]);
                                int contactIndexA = int.Parse(annoSplittedBuff[4]);
                                int contactIndexB = int.Parse(annoSplittedBuff[5]);
                                int hingleType = int.Parse(annoSplittedBuff[6]);
                                // The type code is remapped before the cast: 1 stays 1, 0 becomes
                                // 3, and any other value becomes 0; e.g. a code of 2 yields enum
                                // value 0.
                                SketchHingleType sht = (SketchHingleType)((hingleType == 1) ? 1 : ((hingleType == 0) ? 3 : 0));
                                // AnalyzeSketchContacts runs only after this loop, so hinge lines
                                // can only refer to contacts loaded by an earlier 'c' block in the
                                // file.
                                SketchHinge sh = new SketchHinge(sketchContacts[contactIndexA], sketchContacts[contactIndexB], sht);
                                // Flags are compared with 1, so any other value, 2 included, sets
                                // isHingeSketch to false.
                                meshSketchObjects[sketchAIndex].isHingeSketch = (isASketchHingle == 1);
                                meshSketchObjects[sketchBIndex].isHingeSketch = (isBSketchHingle == 1);
                                sketchHingleRelations.Add(sh);
                                // UpdateCandidatePlanes runs once per hinge, in file order, right
                                // after the hinge is stored.
                                this.UpdateCandidatePlanes(sh);
                            }
                            sketchAnnoCount += hingeCounter;
                            break;
                    }
                }
                // The total counts fix points, parallel sets and hinges; contacts are not
                // included.
                Console.WriteLine("# of annotations (fix, hinge, parallel) = " + sketchAnnoCount);
                if (!bLoadContacts) AnalyzeSketchContacts();
            }
            // Post-processing order: indices are assigned and stroke counts reported, the reader
            // is closed, then plane optimization runs with all annotations in place, and only
            // after that are sketches and contacts moved into local coordinates with
            // invViewMatrix.
            AssignSketchIndex();
            OutputStrokeCount();
            sr.Close();
            // optmize the plane orientation
            PlaneOptimization_old();
            // V2.0: translate the sketches into local coord.
            Sketch_Transform_to_origin(ref meshSketchObjects, invViewMatrix);
            Contact_Transform_to_origin(ref sketchContacts, invViewMatrix);
        }
        /// <summary>
        /// save local transformation to file
        /// </summary>
        /// <param name="sw"></param>
        public void SaveTransformationMatrix(StreamWriter sw)
        {
            // Writes the 4x4 modelTransformation as 16 lines of one value each, row by row, the
            // order LoadTransformationMatrix reads back.
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    sw.WriteLine(modelTransformation[i, j]);
                }
            }
        }
        /// <summary>
        /// load transformation matrix
        /// </summary>
        /// <param name="sr"></param>
        public void LoadTransformationMatrix(StreamReader sr) {
            // Reads exactly 16 lines; value c goes to row c/4 and column c%4, e.g. the seventh
            // value (c = 6) lands at row 1, column 2. A file with fewer lines gives a null line,
            // and double.Parse then throws.
            modelTransformation = new Matrix4d();
            for (int c = 0; c < 16; c++) {
                string buff = sr.ReadLine();
                int i = c / 4;
                int j = c % 4;
                modelTransformation[i, j] = double.Parse(buff);
            }
        }
        /// <summary>
        /// save offset surfaces
        /// </summary>
        /// <param name="filename"></param>
        public void SaveStrokPolygon(string filename) {
            // The .poly path replaces everything after the last dot with 'poly', e.g. 'scene.obj'
            // becomes 'scene.poly'; with no dot, LastIndexOf gives -1 and the name is just 'poly'.
            int polylineIdx = filename.LastIndexOf('.');
            string polylineFilename = filename.Substring(0, polylineIdx + 1) + "poly";
            StreamWriter poly_sw = new StreamWriter(polylineFilename);
            // numFaces counts the host loops written and doubles as the sketch index in each loop
            // header.
            int numFaces = 0;
            List<int> numFaceVertices = new List<int>();

            // foreach host planes
            foreach (MeshSketchObject mso in meshSketchObjects) {
                // bypass the plane with offset already computed
                if (mso.hostPlane.drawingCanvas == null) {
                    // A sketch without a canvas gets one from its host plane polygon, plus an
                    // offset Cuboid whose second half of vertices is the polygon moved by
                    // SketchView.offset along the plane normal; with 4 points, vertices 0-3 are
                    // the polygon and 4-7 the moved copy. This fills every canvas the OBJ section
                    // below reads, so this section must run first.
                    int polygonVexNum = mso.hostPlane.points.Length;
                    Point3[] vertices = new Point3[polygonVexNum * 2];
                    Point3[] facePoints = new Point3[polygonVexNum];
                    Vector3d sketchNormal = mso.hostPlane.normal;
                    // compute offseted loops
                    for (int i = 0; i < polygonVexNum; i++) {
                        Vector3d pos = mso.hostPlane.points[i].pos;
                        facePoints[i] = new Point3(pos);
                        vertices[i] = new Point3(pos);
                        Vector3d OffsetPolygonPoint = pos + SketchView.offset * sketchNormal;
                        vertices[i + polygonVexNum] = new Point3(OffsetPolygonPoint);
                    }
                    PlanarShape3 p = new PlanarShape3(facePoints);
                    mso.hostPlane.drawingCanvas = p;
                    mso.strokeOffsetPolygon = new Cuboid(vertices);
                }
                // Host loop record: header 'index vertexCount', then one 'x y z ' line per vertex;
                // ReadPolygonFile uses the index to find the sketch.
                PlanarShape3 s = mso.hostPlane.drawingCanvas;
                // save host loops too
                int vtxCount = s.points.Length;
                poly_sw.WriteLine(numFaces.ToString() + " " + vtxCount.ToString());
                foreach (Point3 v in s.points) {
                    poly_sw.Write(v.pos.x + " ");
                    poly_sw.Write(v.pos.y + " ");
                    poly_sw.WriteLine(v.pos.z + " ");
                }
                numFaces++;
            }

            // ReadPolygonFile and ReadHostingPlanesFromFile match the 'Surface' and 'Stroke'
            // prefixes of these header lines to end each section.
            poly_sw.WriteLine("Surface across strokes:");
            // Each surface record is its full point count and points, not its planar elements.
            foreach (FoldingPlanar fp in surfaces) {
                int vtxCount = fp.points.Length;
                poly_sw.WriteLine(vtxCount.ToString());
                foreach (Point3 v in fp.points) {
                    poly_sw.Write(v.pos.x + " ");
                    poly_sw.Write(v.pos.y + " ");
                    poly_sw.WriteLine(v.pos.z + " ");
                }
            }

            poly_sw.WriteLine("Stroke geometry:");
            int counter = 0;
            foreach (MeshSketchObject mso in meshSketchObjects) {
                // strokeID starts at -1 and is incremented before the empty check, so it stays
                // equal to the stroke's position in mso.strokes even when strokes without geometry
                // are skipped; counter is the sketch's position. Each record is 'sketch stroke n'
                // followed by n polygon records.
                int strokeID = -1;
                foreach (MeshStroke ms in mso.strokes) {
                    strokeID++;
                    if (ms.geometry == null || ms.geometry.Count == 0) continue;
                    int n = ms.geometry.Count;
                    poly_sw.WriteLine(counter.ToString() + " " + strokeID.ToString() + " " + n.ToString());
                    for (int i = 0; i < n; i++) {
                        int vtxCount = ms.geometry[i].points.Length;
                        poly_sw.WriteLine(vtxCount.ToString());
                        foreach (Point3 v in ms.geometry[i].points) {
                            poly_sw.Write(v.pos.x + " ");
                            poly_sw.Write(v.pos.y + " ");
                            poly_sw.WriteLine(v.pos.z + " ");
                        }
                    }
                }
                counter++;
            }
            poly_sw.Close();

            //save .obj file
            numFaces = 0;
            numFaceVertices = new List<int>();
            // The OBJ goes to the given filename. Vertices are written in the same order faces are
            // counted: host sheets, then every planar element of every surface, then every planar
            // element of each stroke's geometry, with numFaceVertices recording each face's size.
            StreamWriter sw = new StreamWriter(filename);
            // save planar host sheet
            foreach (MeshSketchObject mso in meshSketchObjects) {
                PlanarShape3 s = mso.hostPlane.drawingCanvas;
                foreach (Point3 v in s.points) {
                    // Only the host sheets are written with y negated; the planar elements and
                    // stroke patches below are written unchanged.
                    sw.Write("v "); sw.Write(v.pos[0] + " "); sw.Write(-v.pos[1] + " "); sw.WriteLine(v.pos[2] + " ");
                }
                numFaces++;
                numFaceVertices.Add(s.points.Length);
            }
            //save planar elements
            foreach (FoldingPlanar fp in surfaces) {
                foreach (PlanarShape3 pshape in fp.planarElements) {
                    foreach (Point3 v in pshape.points) {
                        sw.Write("v "); sw.Write(v.pos.x + " "); sw.Write(v.pos.y + " "); sw.WriteLine(v.pos.z + " ");
                    }
                    numFaces++;
                    numFaceVertices.Add(pshape.points.Length);
                }
            }

            // save polygonal patch of each sketch
            foreach (MeshSketchObject mso in meshSketchObjects) {
                int strokeID = -1;
                foreach (MeshStroke ms in mso.strokes) {
                    strokeID++;
                    if (ms.geometry == null || ms.geometry.Count == 0) continue;
                    foreach (FoldingPlanar fp in ms.geometry) {
                        foreach (PlanarShape3 pshape in fp.planarElements) {
                            foreach (Point3 v in pshape.points) {
                                sw.Write("v "); sw.Write(v.pos.x + " "); sw.Write(v.pos.y + " "); sw.WriteLine(v.pos.z + " ");
                            }
                            numFaces++;
                            numFaceVertices.Add(pshape.points.Length);
                        }
                    }
                }
            }

            // write faces
            int pointer = 0;
            // Faces use 1-based OBJ indices over consecutive vertex runs: with face sizes 4 then
            // 3, the faces are 'f 1 2 3 4' and 'f 5 6 7', and pointer ends at 7.
            for (int i = 0; i < numFaces; i++) {
                sw.Write("f ");
                for (int j = 0; j < numFaceVertices[i]; j++) {
                    sw.Write((pointer + j + 1).ToString() + " ");
                }
                sw.WriteLine();
                pointer += numFaceVertices[i];
            }
            sw.Close();
        }
        /// <summary>
        /// save camera information to file
        /// </summary>
        public void SaveCameraParamter(string filename) {
            // The filename must contain a dot; the part before the last dot gets '.camera', e.g.
            // 'scene.obj' gives 'scene.camera'.
            string cameraFilename = filename.Substring(0, filename.LastIndexOf('.')) + ".camera";
            StreamWriter sw = new StreamWriter(cameraFilename);
            // maxc and minc start at opposite extremes and close in on every host plane point, so
            // center is the midpoint of their axis-aligned box; e.g. x values from -2 to 6 give
            // center.x = 2.
            Vector3d maxc = Vector3d.MinValue;
            Vector3d minc = Vector3d.MaxValue;

            foreach (MeshSketchObject mso in meshSketchObjects) {
                foreach (Point3 p in mso.hostPlane.points) {
                    maxc = Vector3d.Max(maxc, p.pos);
                    minc = Vector3d.Min(minc, p.pos);
                }
            }
            Vector3d center = (maxc + minc) / 2;
            sw.WriteLine("mesh center:"); sw.WriteLine("x = " + center.x); sw.WriteLine("y = " + center.y); sw.WriteLine("z = " + center.z);
            
            Vector3d eye = Camera.GetEyePosition();
            Vector3d tg = Camera.GetDirection();
            double[] mat = new double[16];
            double[] invmat = new double[16];
            // mat and invmat are out parameters, so the arrays allocated above are replaced by the
            // ones the call assigns.
            Camera.GetGLMatrices(out invmat, out mat, Camera.viewport[2], Camera.viewport[3], VPCamera.zNear, VPCamera.zFar);
            // Side, up and viewing direction come from entries 0/4/8, 1/5/9 and 2/6/10 of mat; the
            // target written below lies one unit from the eye against dir, i.e. eye - dir.
            Vector3d side = new Vector3d(mat[0], mat[4], mat[8]);
            Vector3d dir = new Vector3d(mat[2], mat[6], mat[10]);
            Vector3d up = new Vector3d(mat[1], mat[5], mat[9]);
            double tgt = 1;
            Vector3d target = eye - tgt * dir;
            sw.WriteLine("eye position:"); sw.WriteLine("x = " + eye.x); sw.WriteLine("y = " + eye.y); sw.WriteLine("z = " + eye.z);
            sw.WriteLine("target:"); sw.WriteLine("x = " + target.x); sw.WriteLine("y = " + target.y); sw.WriteLine("z = " + target.z + " ");
            sw.WriteLine("up vector:"); sw.WriteLine("x = " + up.x); sw.WriteLine("y = " + up.y); sw.WriteLine("z = " + up.z + " ");

            // Three rotation angles are derived from mat. When mat[8] is within 0.001 of -1 or 1,
            // the first angle is 0, the second is pi/2 or -pi/2 respectively, and the third is
            // atan2(mat[1], mat[2]).
            double alpha_x = System.Math.Acos(mat[0]);
            double alpha_y = System.Math.Acos(mat[5]);
            double alpha_z = System.Math.Acos(mat[10]);
            double eps = 0.001;
            // Assuming the angles are in radians.
            if (System.Math.Abs(mat[8] + 1) < eps) {
                alpha_x = 0;
                alpha_y = System.Math.PI / 2;
                alpha_z = (alpha_x + System.Math.Atan2(mat[1], mat[2]));
            } else if (System.Math.Abs(mat[8] - 1) < eps) {
                alpha_x = 0;
                alpha_y = -System.Math.PI / 2;
                alpha_z = (-alpha_x + System.Math.Atan2(mat[1], mat[2]));

            } else { // General solution
                // General case: theta = -asin(mat[8]) and its alternative pi - theta each give a
                // psi and phi from atan2 of entries divided by that cosine. The triple with the
                // smaller sum of absolute values is written, and a tie keeps the theta triple
                // because the test uses <=.
                double theta = -System.Math.Asin(mat[8]), theta2 = System.Math.PI - theta;
                double psi = System.Math.Atan2(mat[9] / System.Math.Cos(theta), mat[10] / System.Math.Cos(theta));
                double psi2 = System.Math.Atan2(mat[9] / System.Math.Cos(theta2), mat[10] / System.Math.Cos(theta2));
                double phi = System.Math.Atan2(mat[4] / System.Math.Cos(theta), mat[0] / System.Math.Cos(theta));
                double phi2 = System.Math.Atan2(mat[4] / System.Math.Cos(theta2), mat[0] / System.Math.Cos(theta2));

                if (System.Math.Abs(theta) + System.Math.Abs(psi) + System.Math.Abs(phi) <=
                    System.Math.Abs(theta2) + System.Math.Abs(psi2) + System.Math.Abs(phi2)) {
                    alpha_x = theta;
                    alpha_y = psi;
                    alpha_z = phi;
                } else {
                    alpha_x = theta2;
                    alpha_y = psi2;
                    alpha_z = phi2;
                }
            }
            sw.WriteLine("rotation angles: "); sw.WriteLine(alpha_x.ToString()); sw.WriteLine(alpha_y.ToString()); sw.WriteLine(alpha_z.ToString());

            sw.WriteLine("rotation matrix of camera:");

            // The upper-left 3x3 of mat is written on one line as '(m0, m1, m2),(m4, m5, m6),(m8,
            // m9, m10)', taking entry i*4+j.
            for (int i = 0; i < 3; i++) {
                sw.Write("(");
                for (int j = 0; j < 3; j++) {
                    if (j < 2) {
                        sw.Write(mat[i * 4 + j].ToString() + ", ");
                    }
                    else {
                        sw.Write(mat[i * 4 + j].ToString());
                    }
                }
                if (i < 2) {
                    sw.Write("),");
                }
                else {
                    sw.Write(")");
                }
            }
            sw.WriteLine();
            sw.Close();
        }
        /// <summary>
        /// read polygon files and convexity of each plane 
        /// </summary>
        /// <param name="filename"></param>
        public void ReadPolygonFile(string filename) {
            // Reads the three-section layout written by SaveStrokPolygon; every host loop and
            // stroke record refers to meshSketchObjects and their strokes by position.
            StreamReader sr = new StreamReader(filename);
            char[] delimiterChars = { ' ', '\t' };
            // string splitter
            string line = "";

            // surfaces and offsetSurfaces are replaced with new lists, not appended to.
            surfaces = new List<FoldingPlanar>();
            offsetSurfaces = new List<Cuboid>();

            while (sr.Peek() > -1) {
                line = sr.ReadLine();
                // A line starting with 'Surface' ends the host-loop section; a line shorter than
                // that word is treated as data.
                if (line.Length >= "Surface".Length && line.Substring(0, "Surface".Length) == "Surface") break;
                string[] splittedBuff = line.Split(delimiterChars);
                // Header 'id n': id picks the sketch and n vertex lines follow, of which only the
                // first three fields are read.
                int id = Int32.Parse(splittedBuff[0]);
                int polyVertN = Int32.Parse(splittedBuff[1]);
                MeshSketchObject mso = meshSketchObjects[id];
                Point3[] orig_poly = new Point3[polyVertN];
                Point3[] vertices = new Point3[polyVertN * 2];
                for (int i = 0; i < polyVertN; i++) {
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    Vector3d pos = new Vector3d();
                    for (int d = 0; d < 3; d++) pos[d] = Double.Parse(splittedBuff[d]);
                    orig_poly[i] = new Point3(pos);
                }
                // foreach host planes
                mso.hostPlane.drawingCanvas = new PlanarShape3(orig_poly);
                // compute offseted loops
                for (int i = 0; i < polyVertN; i++) {
                    Vector3d pos = orig_poly[i].pos;
                    vertices[i] = new Point3(pos);
                    Vector3d OffsetPolygonPoint = pos - SketchView.offset * mso.hostPlane.drawingCanvas.normal;
                    vertices[i + polyVertN] = new Point3(OffsetPolygonPoint);
                }
                // The sketch's canvas has already been replaced by the loaded polygon, and
                // GetOffsetPolygon runs after that assignment.
                mso.strokeOffsetPolygon = GetOffsetPolygon(mso);
            }

            // load surface information

            surfaces = new List<FoldingPlanar>();
            // load surface information
            while (sr.Peek() > -1) {
                line = sr.ReadLine();
                // Surface records run until a line starting with 'Stroke'; each is a count 'n'
                // plus n points and becomes one FoldingPlanar.
                if (line.Length >= "Stroke".Length && line.Substring(0, "Stroke".Length) == "Stroke") break;
                string[] splittedBuff = line.Split(delimiterChars);
                int polyVertN = Int32.Parse(splittedBuff[0]);
                Point3[] surfPts = new Point3[polyVertN];
                for (int i = 0; i < polyVertN; i++) {
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    Vector3d pos = new Vector3d();
                    for (int d = 0; d < 3; d++) pos[d] = Double.Parse(splittedBuff[d]);
                    surfPts[i] = new Point3(pos);
                }
                FoldingPlanar fp = new FoldingPlanar(surfPts);
                surfaces.Add(fp);
                // Each planar element of the surface gets an offset Cuboid: its first n vertices
                // are the element's points and the next n are those points moved by
                // SketchView.offset against the element normal.
                foreach (PlanarShape3 pshape in fp.planarElements) {
                    int numPt = pshape.points.Length;
                    Point3[] vertices = new Point3[numPt * 2];
                    Vector3d n = pshape.normal;
                    for (int i = 0; i < numPt; i++) {
                        Vector3d pos = pshape.points[i].pos;
                        vertices[i] = new Point3(pos);
                        Vector3d OffsetPolygonPoint = pos - SketchView.offset * pshape.normal;
                        vertices[i + numPt] = new Point3(OffsetPolygonPoint);
                    }
                    Cuboid offsetsurf = new Cuboid(vertices);
                    offsetSurfaces.Add(offsetsurf);
                }
            }

            // load stroke surface information
            while (sr.Peek() > -1) {
                // The stroke section runs to end of file; each record replaces the listed stroke's
                // geometry with num_Pelement newly read polygons, and strokes not listed keep the
                // geometry they had.
                line = sr.ReadLine();
                string[] splittedBuff = line.Split(delimiterChars);
                // read sketch id, stroke id, number of planar elements
                int sketchId = Int32.Parse(splittedBuff[0]);
                int strokeId = Int32.Parse(splittedBuff[1]);
                int num_Pelement = Int32.Parse(splittedBuff[2]);
                MeshSketchObject mso = meshSketchObjects[sketchId];
                MeshStroke ms = mso.strokes[strokeId];
                ms.geometry = new List<FoldingPlanar>(num_Pelement);
                for (int k = 0; k < num_Pelement; k++) {
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    int polyVertN = Int32.Parse(splittedBuff[0]);
                    Point3[] surfPts = new Point3[polyVertN];
                    for (int i = 0; i < polyVertN; i++) {
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        Vector3d pos = new Vector3d();
                        for (int d = 0; d < 3; d++) pos[d] = Double.Parse(splittedBuff[d]);
                        surfPts[i] = new Point3(pos);
                    }
                    FoldingPlanar fp = new FoldingPlanar(surfPts);
                    ms.geometry.Add(fp);
                }
            }

            // BindTextureToTriangleFace runs with CanvasTextureId only after all three sections
            // are loaded and the reader is closed.
            sr.Close();
            // V2.0: now bind texture
            BindTextureToTriangleFace(CanvasTextureId);
        }
        /// <summary>
        /// Load host sketch and their hosting planes.
        /// NOTE: the file must conitain the exactly same order of sketches as the .sk file
        /// </summary>
        /// <param name="filename"></param>
        public void ReadHostingPlanesFromFile(string filename) {
            // With no sketches there is nothing to attach planes to, so it returns before opening
            // the file.
            if (meshSketchObjects.Count == 0) {
                Console.WriteLine("no sketches, cannot load canvas file");
                return;
            }
            StreamReader sr = new StreamReader(filename);
            char[] delimiterChars = { ' ', '\t' };
            // string splitter
            string line = "";
            // load the planes, one by one
            while (sr.Peek() > -1) {
                // split every line by space and tab
                line = sr.ReadLine();
                // The plane section ends at a line starting with 'Surface'. Each block here is a
                // sketch count followed by that many plane-and-canvas records, and c restarts at 0
                // in every block, so a second block writes to the first sketches again.
                if (line.Length >= "Surface".Length && line.Substring(0, "Surface".Length) == "Surface") break;
                string[] splittedBuff = line.Split(delimiterChars);
                int sketchCount = Int32.Parse(splittedBuff[0]);
                for (int c = 0; c < sketchCount; c++) {
                    // for each plane the the sketch that hosts the planes
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    // how many points on the plane that hosts the sketch?
                    int planePointCount = Int32.Parse(splittedBuff[0]);
                    // Per sketch: a count and that many 'x y z' lines define the plane, then a
                    // second count and its lines define the canvas polygon.
                    Point3[] planePoints = new Point3[planePointCount];
                    // load each point on the plane
                    for (int pc = 0; pc < planePointCount; pc++) {
                        // for each point
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        // each point has 3 components, 
                        double x = Double.Parse(splittedBuff[0]);
                        double y = Double.Parse(splittedBuff[1]);
                        double z = Double.Parse(splittedBuff[2]);
                        // now build the point
                        Vector3d pPosition = new Vector3d(x, y, z);
                        planePoints[pc] = new Point3(pPosition);
                    }
                    // build a plane from point-normal information
                    // NOTE: in two different point order: clock-wise of counter-clock-wise
                    Plane p = new Plane(planePoints);

                    // not load the polygon that constitutes the canvas
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    // how many points on the plane that hosts the sketch?
                    int canvasPointCount = Int32.Parse(splittedBuff[0]);
                    Point3[] canvasPoints = new Point3[canvasPointCount];
                    // load each point on the plane
                    for (int pc = 0; pc < canvasPointCount; pc++) {
                        // for each point
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        // each point has 3 components, 
                        double x = Double.Parse(splittedBuff[0]);
                        double y = Double.Parse(splittedBuff[1]);
                        double z = Double.Parse(splittedBuff[2]);
                        // now build the point
                        Vector3d pPosition = new Vector3d(x, y, z);
                        canvasPoints[pc] = new Point3(pPosition);
                    }
                    // build a plane from points
                    PlanarShape3 shape = new PlanarShape3(canvasPoints);

                    // The plane and sketch are linked both ways, and the offset polygon is built
                    // only after the canvas is set.
                    MeshSketchObject s = meshSketchObjects[c];
                    s.hostPlane = p;
                    p.hostSketch = s;
                    s.hostPlane.drawingCanvas = shape;
                    s.strokeOffsetPolygon = GetOffsetPolygon(s);

                    // The loaded plane becomes the sole candidate and the only candidate group,
                    // and the sketch is tagged as determined.
                    s.candidatePlanes = new List<Plane>();
                    s.candidatePlanes.Add(p);
                    s.candidatePlaneGroups = new List<List<Plane>>();
                    s.candidatePlaneGroups.Add(s.candidatePlanes);
                    s.TagAsDetermined();
                    foreach (MeshStroke ms in s.strokes) {
                        // Both endpoints of each regression line are projected onto the host plane
                        // through its center and normal, giving the 3D endpoints u3 and v3; lamb
                        // is not kept.
                        foreach (LineSegment2 ls in ms.splitStrokeRegressionLines) {
                            // set stroke line lengths
                            Vector3d interP; double lamb;
                            Camera.ProjectPointToPlane(ls.u.pos, s.hostPlane.center, s.hostPlane.normal, out interP, out lamb);
                            ls.u3 = new Point3(interP);
                            Camera.ProjectPointToPlane(ls.v.pos, s.hostPlane.center, s.hostPlane.normal, out interP, out lamb);
                            ls.v3 = new Point3(interP);
                        }
                    }
                    // The whole sketch is projected with the same plane center and normal used for
                    // the regression lines.
                    ProjectMeshSketchObject2Plane(s, p.center, p.normal);
                }
            }
            // V2.0: translate the sketches into local coord.
            Sketch_Transform_to_origin(ref meshSketchObjects, invViewMatrix);
            // Only sketches and contacts go through the inverse view transform; the surface and
            // stroke geometry read below is not passed through it.
            Contact_Transform_to_origin(ref sketchContacts, invViewMatrix);
            // turn of the change of the view for sketch optimization
            needOptimForView = false;
            // After planes are loaded from file, needOptimForView is turned off and
            // activeSketchedObjects is emptied.
            activeSketchedObjects.Clear();
            
            // load folded sketch
            surfaces = new List<FoldingPlanar>();
            offsetSurfaces = new List<Cuboid>();
            while (sr.Peek() > -1) {
                line = sr.ReadLine();
                // Folded surfaces follow the same layout as in ReadPolygonFile, but here each
                // offset Cuboid also goes through CorrectFaceNormal before it is stored.
                if (line.Length >= "Stroke".Length && line.Substring(0, "Stroke".Length) == "Stroke") break;
                string[] splittedBuff = line.Split(delimiterChars);
                int polyVertN = Int32.Parse(splittedBuff[0]);
                
                Point3[] surfPts = new Point3[polyVertN];
                for (int i = 0; i < polyVertN; i++) {
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    Vector3d pos = new Vector3d();
                    for (int d = 0; d < 3; d++) pos[d] = Double.Parse(splittedBuff[d]);
                    surfPts[i] = new Point3(pos);
                }
                FoldingPlanar fp = new FoldingPlanar(surfPts);
                surfaces.Add(fp);
                foreach (PlanarShape3 pshape in fp.planarElements) {
                    int numPt = pshape.points.Length;
                    Point3[] vertices = new Point3[numPt * 2];
                    Vector3d n = pshape.normal;
                    for (int i = 0; i < numPt; i++) {
                        Vector3d pos = pshape.points[i].pos;
                        vertices[i] = new Point3(pos);
                        Vector3d OffsetPolygonPoint = pos - SketchView.offset * pshape.normal;
                        vertices[i + numPt] = new Point3(OffsetPolygonPoint);
                    }
                    Cuboid offsetsurf = new Cuboid(vertices);
                    CorrectFaceNormal(ref offsetsurf);
                    offsetSurfaces.Add(offsetsurf);
                }
            }

            // load stroke surface information
            while (sr.Peek() > -1) {
                // Stroke records run to end of file and replace each listed stroke's geometry, as
                // in ReadPolygonFile.
                line = sr.ReadLine();
                string[] splittedBuff = line.Split(delimiterChars);
                // read sketch id, stroke id, number of planar elements
                int sketchId = Int32.Parse(splittedBuff[0]);
                int strokeId = Int32.Parse(splittedBuff[1]);
                int num_Pelement = Int32.Parse(splittedBuff[2]);
                MeshSketchObject mso = meshSketchObjects[sketchId];
                MeshStroke ms = mso.strokes[strokeId];
                ms.geometry = new List<FoldingPlanar>(num_Pelement);
                for (int k = 0; k < num_Pelement; k++) {
                    line = sr.ReadLine();
                    splittedBuff = line.Split(delimiterChars);
                    int polyVertN = Int32.Parse(splittedBuff[0]);
                    Point3[] surfPts = new Point3[polyVertN];
                    for (int i = 0; i < polyVertN; i++) {
                        line = sr.ReadLine();
                        splittedBuff = line.Split(delimiterChars);
                        Vector3d pos = new Vector3d();
                        for (int d = 0; d < 3; d++) pos[d] = Double.Parse(splittedBuff[d]);
                        surfPts[i] = new Point3(pos);
                    }
                    FoldingPlanar fp = new FoldingPlanar(surfPts);
                    ms.geometry.Add(fp);
                }
            }

            sr.Close();
            // The finishing steps run after the reader closes: convex hulls of all sketches,
            // texture binding, hosting-plane and canvas bookkeeping, and finally every contact is
            // tagged as determined.
            this.GetAllSketchesConvexHull();
            // V2.0: now bind texture
            BindTextureToTriangleFace(CanvasTextureId);
            GetAllHostingPlanes();
            MarkAllDrawingCanvas();
            foreach (SketchContact sc in sketchContacts) {
                sc.TagDetermined();
            }
        }
    }
}

/*
 * Loads sketch scenes from a line-based text format and fills this ImageRecord with
 * MeshSketchObject groups, their strokes, and the annotations that relate them. Each reader clears
 * the record first. It then reads a count-prefixed block of objects, each holding strokes with
 * 2D/3D points, an optional speed block, a mesh and vanishing-direction data. Tagged annotation
 * blocks follow until end of file: contacts (c), fixed points (f), parallel groups (p) and hinges
 * (h). Objects are referred to by their position in meshSketchObjects, so contacts must be read
 * before hinges, which index into sketchContacts. Companion files with the same base name are read
 * afterwards if they exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

using MyGeometry;
using Emgu.CV;


namespace EvteTia
{
    public partial class ImageRecord:IDisposable
    {
        #region read .sketch_xml file
        /// <summary>
        /// Parses a multi-stroke sketch file in which each stroke carries per-segment vanishing
        /// data. Then it reads the optional ".canvas" and ".paint" companions. Every count line is
        /// followed by exactly that many records, so one missing or extra line shifts every later
        /// field. Any malformed number or short line throws from Parse or an index and stops the
        /// load midway.
        /// </summary>
        public void ReadSketchObjects(string filename)
        {
            // The reader is closed only on the normal path at the end of the method.
            StreamReader reader = new StreamReader(filename);
            // An identity matrix is passed to every Transform_to_origin call below, so each point
            // is transformed by identity.
            Matrix4d R_inverse = Matrix4d.IdentityMatrix();
            // Lines are split on single spaces or tabs, so each record must start with its first
            // field. A leading separator yields an empty first entry, and int.Parse rejects it.
            char[] charSpliteS = new char[] { ' ', '\t' };
            string aline = "";

            // Clear runs before any parsing, so reading a file replaces the current scene rather
            // than merging into it.
            this.Clear();

            // The annotation loop further down reads until end of file, so this outer loop
            // completes one pass and then ends.
            while (reader.Peek() > -1)
            {
                aline = reader.ReadLine();
                string[] subDatas = aline.Split(charSpliteS);
                // The first line gives the number of sketch objects; each object block starts with
                // its own stroke count.
                int nObjs = int.Parse(subDatas[0]);

                for (int objCnt = 0; objCnt < nObjs; ++objCnt)
                {

                    aline = reader.ReadLine();
                    subDatas = aline.Split(charSpliteS);
                    // Stroke count for this object. Strokes later dropped for having too few
                    // points still consume their lines.
                    int nStk = int.Parse(subDatas[0]);
                    List<MeshStroke> meshStrokes = new List<MeshStroke>();

                    for (int stkCnt = 0; stkCnt < nStk; ++stkCnt)
                    {
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        float strokeAge = float.Parse(subDatas[0]);

                        Color strokeColor = Color.Black;
                        // Color fields are used only when the header has at least five fields, for
                        // example "0 0 0 0 255"; a header of just the age keeps black.
                        if (subDatas.Length > 4)
                        {
                            byte colorA = byte.Parse(subDatas[1]);
                            byte colorR = byte.Parse(subDatas[2]);
                            byte colorG = byte.Parse(subDatas[3]);
                            byte colorB = byte.Parse(subDatas[4]);

                            // The savers write A R G B, the order Color.FromArgb takes. For
                            // example, "0 255 0 0 128" gives alpha 255, red 0, green 0, blue 128.
                            strokeColor = Color.FromArgb(colorA, colorR,
                                    colorG, colorB);
                        }

                        // Style and size default to 2 and SketchView.StrokeSize unless the header
                        // has at least seven fields, where fields 5 and 6 hold them.
                        int strokeStyle = 2;
                        float strokeSize = SketchView.StrokeSize;
                        if (subDatas.Length > 6)
                        {
                            strokeStyle = int.Parse(subDatas[5]);
                            strokeSize = float.Parse(subDatas[6]);
                        }

                        // Point count line, followed by two lines per point.
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        int nPts = int.Parse(subDatas[0]);

                        List<StrokePoint> points = new List<StrokePoint>();
                        for (int pntCnt = 0; pntCnt < nPts; ++pntCnt)
                        {
                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            double x = double.Parse(subDatas[0]);
                            double y = double.Parse(subDatas[1]);
                            // Each point takes two lines: a 2D "x y" line, then a 3D "x y z" line
                            // stored in pos3.
                            StrokePoint aPoint = new StrokePoint(new Vector2d(x, y));

                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            x = double.Parse(subDatas[0]);
                            y = double.Parse(subDatas[1]);
                            double z = double.Parse(subDatas[2]);

                            aPoint.pos3 = new Vector3d(x, y, z);
                            aPoint.Transform_to_origin(R_inverse);
                            points.Add(aPoint);
                        }

                        //reading speed, currently for display only
                        aline = reader.ReadLine();
                        // The line after the points is checked for the exact text "Speed". If it
                        // matches, nPts speed values follow, one per line. Otherwise this same
                        // line is already the mesh vertex count, which is why it is split below
                        // without another read.
                        List<double> speedRatio = new List<double>();
                        if (aline.Equals("Speed"))
                        {
                            for (int poinCnt = 0; poinCnt < nPts; ++poinCnt)
                            {
                                aline = reader.ReadLine();
                                subDatas = aline.Split(charSpliteS);
                                double speed = double.Parse(subDatas[0]);
                                speedRatio.Add(speed);
                                // Each speed is also written onto its point, so the points list
                                // and the speed list stay parallel by index.
                                points[poinCnt].speed = speed;
                            }
                            // Reads the line after the speed values, which is the mesh vertex
                            // count, leaving aline in the same state as the no-speed branch.
                            aline = reader.ReadLine();
                        }

                        //reading mesh face information
                        subDatas = aline.Split(charSpliteS);
                        // Mesh vertices repeat the point layout: a 2D line, then a 3D line per
                        // vertex.
                        int numMeshVertices = int.Parse(subDatas[0]);
                        List<Vector2d> meshVertices2 = new List<Vector2d>();
                        List<Vector3d> meshVertices3 = new List<Vector3d>();

                        for (int verticeCnt = 0; verticeCnt < numMeshVertices; ++verticeCnt)
                        {
                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            double x = double.Parse(subDatas[0]);
                            double y = double.Parse(subDatas[1]);
                            meshVertices2.Add(new Vector2d(x, y));

                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            x = double.Parse(subDatas[0]);
                            y = double.Parse(subDatas[1]);
                            double z = double.Parse(subDatas[2]);
                            meshVertices3.Add(new Vector3d(x, y, z));
                        }

                        //reading contour triangle fanning mesh
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        // This count is the number of integers taken from the single index line
                        // that follows. For example, a count of 6 reads six indices from one line.
                        int numMeshTriangles = int.Parse(subDatas[0]);
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        List<int> meshFaceIndex = new List<int>();
                        for (int triCnt = 0; triCnt < numMeshTriangles; ++triCnt)
                        {
                            // Indices are taken by position, so the index line must hold at least
                            // numMeshTriangles fields.
                            int singleTriangleIdx = int.Parse(subDatas[triCnt]);
                            meshFaceIndex.Add(singleTriangleIdx);
                        }

                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        // Number of split segments in the stroke; each segment takes two lines.
                        int nLines = int.Parse(subDatas[0]);
                        List<int> splitIndex = new List<int>();
                        List<int> splitStrokeVanDir = new List<int>();
                        List<LineSegment2> splitStrokeRegreLine = new List<LineSegment2>();
                        List<double[]> splitStrokeVanishingProb = new List<double[]>();

                        // Set when any segment carries a probability above zero. It decides
                        // whether probabilities are recomputed after the stroke is built.
                        bool blgotProb = false;

                        for (int lCnt = 0; lCnt < nLines; ++lCnt)
                        {
                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            // Field 0 is the segment's vanishing direction. It is also used as an
                            // index into Utils.ColorMall, so it must lie within that table.
                            int van = int.Parse(subDatas[0]);
                            splitStrokeVanDir.Add(van);

                            Point2 u = new Point2();
                            Point2 v = new Point2();
                            LineSegment2 rgLine = new LineSegment2(u, v);
                            // The regression line layout is u 2D in fields 1-2, u 3D in 3-5, v 2D
                            // in 6-7, and v 3D in 8-10.
                            rgLine.u.pos = new Vector2d(double.Parse(subDatas[1]),
                                double.Parse(subDatas[2]));
                            rgLine.u3 = new Point3((double.Parse(subDatas[3])),
                                double.Parse(subDatas[4]),
                                double.Parse(subDatas[5]));
                            rgLine.v.pos = new Vector2d(double.Parse(subDatas[6]),
                                double.Parse(subDatas[7]));
                            rgLine.v3 = new Point3((double.Parse(subDatas[8])),
                                double.Parse(subDatas[9]),
                                double.Parse(subDatas[10]));
                            rgLine.color = Utils.ColorMall[van];
                            splitStrokeRegreLine.Add(rgLine);

                            // The second line of each segment starts with nLines+1 split indices
                            // and then three probabilities.
                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            // Split indices are taken only from the first segment's line. Later
                            // lines must still carry them, because the probability offset is fixed
                            // at nLines+1.
                            if (splitIndex.Count == 0)
                            {
                                for (int helpCnt = 0; helpCnt < nLines + 1; ++helpCnt)
                                {
                                    int splidIdx = int.Parse(subDatas[helpCnt]);
                                    splitIndex.Add(splidIdx);
                                }
                            }
                            double[] pVan = new double[3];
                            for (int vCnt = 0; vCnt < 3; ++vCnt)
                            {
                                // With nLines = 2, fields 0-2 are split indices and fields 3-5 are
                                // the three probabilities.
                                pVan[vCnt] = double.Parse(subDatas[vCnt + nLines + 1]);
                                if (pVan[vCnt] > 0)
                                    blgotProb = true;
                            }
                            splitStrokeVanishingProb.Add(pVan);
                        }

                        // Strokes with two or fewer points are discarded after all their lines
                        // have been read, so parsing stays aligned.
                        if (points.Count > 2)
                        {
                            MeshStroke stroke = new MeshStroke(points, strokeSize);
                            stroke.meshVertices2 = meshVertices2;
                            stroke.meshVertices3 = meshVertices3;
                            stroke.meshFaceIndex = meshFaceIndex;
                            stroke.speedRatios = speedRatio;
                            stroke.color = strokeColor;
                            // The stroke's overall direction is taken from its first segment, so a
                            // kept stroke needs nLines of at least 1.
                            stroke.vanishingDir = splitStrokeVanDir[0];
                            stroke.splitIndex = splitIndex;

                            stroke.splitStrokeVanishingDirs = splitStrokeVanDir;
                            stroke.splitStrokeRegressionLines = splitStrokeRegreLine;
                            stroke.splitStrokeVanishingDirProb = splitStrokeVanishingProb;

                            // The style read from the header is stored, and then ChangeStrokeStyle
                            // is called with 3.
                            stroke.strokeStyle = strokeStyle;
                            stroke.ChangeStrokeStyle(3);

                            // If every loaded probability was zero or negative, the file values
                            // are kept as read; otherwise CalculateStrokeVaninshinglineProbability
                            // is run on the stroke.
                            if (blgotProb)
                            {
                                this.CalculateStrokeVaninshinglineProbability(stroke);
                            }

                            // The color is set after RectLineRegression, so it applies to the
                            // regressLine left by that call, and it matches the stroke's vanishing
                            // direction.
                            stroke.RectLineRegression();
                            stroke.regressLine.color = Utils.ColorMall[stroke.vanishingDir];

                            meshStrokes.Add(stroke);
                        }
                    }

                    aline = reader.ReadLine();
                    subDatas = aline.Split(charSpliteS);
                    // After the strokes, the object block ends with a count of candidate plane
                    // normals, one "x y z" line each.
                    int numPlanes = int.Parse(subDatas[0]);

                    // The object is created even when all its strokes were discarded, so object
                    // indices in the annotations stay equal to their position in the file.
                    MeshSketchObject aSkecthObj = new MeshSketchObject(meshStrokes);
                    aSkecthObj.has3d = true;
                    aSkecthObj.candidatePlaneNormals = new Vector3d[numPlanes];

                    for (int pCnt = 0; pCnt < numPlanes; ++pCnt)
                    {
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        double x = double.Parse(subDatas[0]);
                        double y = double.Parse(subDatas[1]);
                        double z = double.Parse(subDatas[2]);

                        aSkecthObj.candidatePlaneNormals[pCnt] = new Vector3d(x, y, z);
                    }
                    // The same object goes into both lists. Its position in meshSketchObjects is
                    // the index the annotation lines refer to.
                    meshSketchObjects.Add(aSkecthObj);
                    this.activeSketchedObjects.Add(aSkecthObj);
                }

                // bload records whether the last contact block loaded any contacts. nCt totals
                // fixed points, parallel groups and hinges for the log line.
                bool bload = false;
                int nCt = 0;
                while (reader.Peek() > -1)
                {
                    aline = reader.ReadLine();
                    subDatas = aline.Split(charSpliteS);

                    // Each annotation header is "tag count". A line with an unknown tag is skipped
                    // on its own, so its following lines would be read as headers.
                    switch (subDatas[0])
                    {
                        case "c":
                            {
                                int nCont = int.Parse(subDatas[1]);

                                bload = (nCont > 0);
                                // Contacts are cleared per block, so a later "c" block replaces
                                // earlier contacts, and a "c 0" block leaves none and sets bload
                                // false.
                                sketchContacts.Clear();

                                for (int cCnt = 0; cCnt < nCont; ++cCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    int idx0 = int.Parse(subDatas[0]);
                                    int idx1 = int.Parse(subDatas[1]);
                                    double x = double.Parse(subDatas[2]);
                                    double y = double.Parse(subDatas[3]);
                                    // A contact line is "idx0 idx1 x y": two object indices and a
                                    // 2D position.
                                    SketchContact aCountact = new SketchContact(meshSketchObjects[idx0],
                                        meshSketchObjects[idx1], new Vector2d(x, y));

                                    sketchContacts.Add(aCountact);
                                }

                                // The message is printed only when the block had entries.
                                if (bload)
                                    Console.WriteLine("loaded sketch contacts: " + nCont);
                                break;
                            }
                        case "f":
                            {
                                // A fixed-point line has the object index, a 2D point, then a
                                // plane point and a plane normal (three values each), for nine
                                // fields.
                                int nFix = int.Parse(subDatas[1]);
                                for (int fCnt = 0; fCnt < nFix; ++fCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    int idx = int.Parse(subDatas[0]);
                                    double x = double.Parse(subDatas[1]);
                                    double y = double.Parse(subDatas[2]);
                                    double p0x = double.Parse(subDatas[3]);
                                    double p0y = double.Parse(subDatas[4]);
                                    double p0z = double.Parse(subDatas[5]);
                                    double pnx = double.Parse(subDatas[6]);
                                    double pny = double.Parse(subDatas[7]);
                                    double pnz = double.Parse(subDatas[8]);

                                    MeshSketchObject skObj = meshSketchObjects[idx];
                                    skObj.fixedPoint = new StrokePoint(new Vector2d(x, y));
                                    skObj.fixePointPlane = new Plane(new Vector3d(new Vector3d(p0x, p0y, p0z)),
                                        new Vector3d(pnx, pny, pnz));

                                    // The same StrokePoint instance is stored on the object and in
                                    // allFixedPoint.
                                    allFixedPoint.Add(skObj.fixedPoint);
                                }
                                Console.WriteLine("loaded sketch fix points");
                                nCt += nFix;
                                break;
                            }
                        case "p":
                            {
                                int nPara = int.Parse(subDatas[1]);
                                for (int pCnt = 0; pCnt < nPara; ++pCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    // Each parallel group is a count line followed by one object
                                    // index per line. For example, "2", "0", "3" groups objects 0
                                    // and 3.
                                    int nPs = int.Parse(subDatas[0]);
                                    List<MeshSketchObject> relPSketchs = new List<MeshSketchObject>();
                                    for (int psCnt = 0; psCnt < nPs; ++psCnt)
                                    {
                                        aline = reader.ReadLine();
                                        subDatas = aline.Split(charSpliteS);
                                        int idx = int.Parse(subDatas[0]);
                                        relPSketchs.Add(meshSketchObjects[idx]);
                                    }

                                    // AssignParallel is called once per group as soon as the group
                                    // is read.
                                    this.AssignParallel(relPSketchs);
                                }
                                nCt += nPara;
                                break;
                            }
                        case "h":
                            {
                                // A hinge line has seven fields: two object indices, two 0/1 hinge
                                // flags, two contact indices and a type.
                                int nHinge = int.Parse(subDatas[1]);
                                for (int hCnt = 0; hCnt < nHinge; ++hCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    int idx0 = int.Parse(subDatas[0]);
                                    int idx1 = int.Parse(subDatas[1]);
                                    int isIdx0Hing = int.Parse(subDatas[2]);
                                    int isIdx1Hing = int.Parse(subDatas[3]);
                                    int conIdx0 = int.Parse(subDatas[4]);
                                    int conIdx1 = int.Parse(subDatas[5]);

                                    // Any type value other than 1 or 2 also maps to HI_Declined.
                                    int hType = int.Parse(subDatas[6]);
                                    // Type 1 maps to Rotatable and 2 to Constant, as SaveSketchObjects
                                    // writes them; 0 to HI_Declined.
                                    SketchHingleType type = hType == 1 ? SketchHingleType.Rotatable :
                                        (hType == 2 ? SketchHingleType.Constant : SketchHingleType.HI_Declined);

                                    // Contact indices refer to sketchContacts as loaded by the
                                    // most recent "c" block, so that block must come first in the
                                    // file.
                                    SketchHinge hinge = new SketchHinge(sketchContacts[conIdx0],
                                        sketchContacts[conIdx1], type);

                                    // Only a value of exactly 1 sets the flag. An object named in
                                    // several hinges keeps the flag from the last one read.
                                    meshSketchObjects[idx0].isHingeSketch = (isIdx0Hing == 1) ? true : false;
                                    meshSketchObjects[idx1].isHingeSketch = isIdx1Hing == 1 ? true : false;

                                    // The hinge is attached only to flagged objects. A later line
                                    // with flag 0 clears isHingeSketch but leaves any earlier
                                    // hinge reference in place.
                                    if (meshSketchObjects[idx0].isHingeSketch)
                                        meshSketchObjects[idx0].hinge = hinge;
                                    if (meshSketchObjects[idx1].isHingeSketch)
                                        meshSketchObjects[idx1].hinge = hinge;

                                    // Every hinge is recorded in the relation list, whether or not
                                    // either object was flagged.
                                    sketchHingleRelations.Add(hinge);
                                }
                                nCt += nHinge;
                                break;
                            }
                        default:
                            break;
                    }
                }
                // The total counts fixed points, parallel groups and hinges; contacts are not
                // included.
                Console.WriteLine("# of annotations (fix, hinge, parallel) = " + nCt);
                // When the file supplied no contacts, AnalyzeSketchContacts is called instead.
                if (!bload)
                {
                    this.AnalyzeSketchContacts();
                }
            }
            // These run after all objects and annotations are in place, and the reader is closed
            // only afterwards.
            this.AssignSketchIndex();
            this.OutputStrokeCount();
            reader.Close();

            // Flags the view for optimization after a fresh load.
            needOptimForView = true;
            int lastDotIdx = filename.LastIndexOf('.');
            // The companion name keeps everything up to and including the last dot. For example,
            // "scene.sketch_xml" gives "scene.canvas". A name with no dot gives plain "canvas".
            string host_file = filename.Substring(0, lastDotIdx + 1) + "canvas";
            if (File.Exists(host_file))
            {
                this.ReadHostingPlanesFromFile(host_file);
            }
            // The paint companion follows the same naming, for example "scene.paint", and is read
            // after the canvas planes.
            string paint_file = filename.Substring(0, lastDotIdx + 1) + "paint";
            if (File.Exists(paint_file))
            {
                this.ReadPaintingStrokes(paint_file);
            }

            // Totals the strokes kept across all groups for the summary printed below.
            int nStrokes = 0;
            foreach (MeshSketchObject sketchObj in meshSketchObjects)
            {
                nStrokes += sketchObj.strokes.Count;
            }
            Console.WriteLine("#groups: " + meshSketchObjects.Count);
            Console.WriteLine("#strokes: " + nStrokes);
            Console.WriteLine("#connectors: " + sketchContacts.Count);
        }

        #endregion

        #region read .sketch_single file
        /// <summary>
        /// Parses the single-stroke variant of the format. In it, the per-segment block after each
        /// mesh is replaced by one line whose first field is the stroke's vanishing direction.
        /// Stroke headers carry no style or size fields, and hinges use a different type mapping.
        /// Only the ".canvas" companion is read.
        /// </summary>
        public void ReadSketchObjects_singleStroke(string filename)
        {
            // As in ReadSketchObjects, the reader is closed only when parsing reaches the end
            // normally.
            StreamReader reader = new StreamReader(filename);
            Matrix4d R_inverse = Matrix4d.IdentityMatrix();
            char[] charSpliteS = new char[] { ' ', '\t' };
            string aline = "";

            // The record is cleared before parsing, so the load replaces the current scene.
            this.Clear();

            // The annotation loop consumes the rest of the file, so this loop ends after one pass.
            while (reader.Peek() > -1)
            {
                aline = reader.ReadLine();
                string[] subDatas = aline.Split(charSpliteS);
                int nObjs = int.Parse(subDatas[0]);

                for (int objCnt = 0; objCnt < nObjs; ++objCnt)
                {

                    aline = reader.ReadLine();
                    subDatas = aline.Split(charSpliteS);
                    int nStk = int.Parse(subDatas[0]);
                    List<MeshStroke> meshStrokes = new List<MeshStroke>();

                    for (int stkCnt = 0; stkCnt < nStk; ++stkCnt)
                    {
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        float strokeAge = float.Parse(subDatas[0]);

                        Color strokeColor = Color.Black;
                        // Color is read only when the header has at least five fields; any fields
                        // past the color are ignored here.
                        if (subDatas.Length > 4)
                        {
                            byte colorA = byte.Parse(subDatas[1]);
                            byte colorR = byte.Parse(subDatas[2]);
                            byte colorG = byte.Parse(subDatas[3]);
                            byte colorB = byte.Parse(subDatas[4]);

                            // The file order is A R G B, as the savers write it, so field 1 is
                            // alpha.
                            strokeColor = Color.FromArgb(colorA, colorR,
                                    colorG, colorB);
                        }

                        // Point count, followed by a 2D line and a 3D line for each point.
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        int nPts = int.Parse(subDatas[0]);

                        List<StrokePoint> points = new List<StrokePoint>();
                        for (int pntCnt = 0; pntCnt < nPts; ++pntCnt)
                        {
                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            double x = double.Parse(subDatas[0]);
                            double y = double.Parse(subDatas[1]);
                            StrokePoint aPoint = new StrokePoint(new Vector2d(x, y));

                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            x = double.Parse(subDatas[0]);
                            y = double.Parse(subDatas[1]);
                            double z = double.Parse(subDatas[2]);

                            aPoint.pos3 = new Vector3d(x, y, z);
                            // Each point is transformed with the identity matrix, the same as in
                            // the multi-stroke reader.
                            aPoint.Transform_to_origin(R_inverse);
                            points.Add(aPoint);
                        }

                        //reading speed, currently for display only
                        aline = reader.ReadLine();
                        // An exact "Speed" line starts nPts speed values. Any other line is taken
                        // as the mesh vertex count.
                        List<double> speedRatio = new List<double>();
                        if (aline.Equals("Speed"))
                        {
                            for (int poinCnt = 0; poinCnt < nPts; ++poinCnt)
                            {
                                aline = reader.ReadLine();
                                subDatas = aline.Split(charSpliteS);
                                double speed = double.Parse(subDatas[0]);
                                speedRatio.Add(speed);
                                points[poinCnt].speed = speed;
                            }
                            // Advances past the speed block to the vertex count line.
                            aline = reader.ReadLine();
                        }

                        //reading mesh face information
                        subDatas = aline.Split(charSpliteS);
                        // Two lines per mesh vertex, 2D then 3D.
                        int numMeshVertices = int.Parse(subDatas[0]);
                        List<Vector2d> meshVertices2 = new List<Vector2d>();
                        List<Vector3d> meshVertices3 = new List<Vector3d>();

                        for (int verticeCnt = 0; verticeCnt < numMeshVertices; ++verticeCnt)
                        {
                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            double x = double.Parse(subDatas[0]);
                            double y = double.Parse(subDatas[1]);
                            meshVertices2.Add(new Vector2d(x, y));

                            aline = reader.ReadLine();
                            subDatas = aline.Split(charSpliteS);
                            x = double.Parse(subDatas[0]);
                            y = double.Parse(subDatas[1]);
                            double z = double.Parse(subDatas[2]);
                            meshVertices3.Add(new Vector3d(x, y, z));
                        }

                        //reading contour triangle fanning mesh
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        // Number of integers read from the single index line that follows.
                        int numMeshTriangles = int.Parse(subDatas[0]);
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        List<int> meshFaceIndex = new List<int>();
                        for (int triCnt = 0; triCnt < numMeshTriangles; ++triCnt)
                        {
                            int singleTriangleIdx = int.Parse(subDatas[triCnt]);
                            meshFaceIndex.Add(singleTriangleIdx);
                        }

                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        // The stroke's vanishing direction comes from field 0 and also indexes
                        // Utils.ColorMall below.
                        int strokeVanDr = int.Parse(subDatas[0]);
                        // Strokes of two or fewer points are dropped after their lines are
                        // consumed.
                        if (points.Count > 2)
                        {
                            // Built without a size argument, since this format has no size field.
                            MeshStroke stroke = new MeshStroke(points);
                            stroke.meshVertices2 = meshVertices2;
                            stroke.meshVertices3 = meshVertices3;
                            stroke.meshFaceIndex = meshFaceIndex;
                            stroke.speedRatios = speedRatio;
                            stroke.color = strokeColor;
                            stroke.vanishingDir = strokeVanDr;

                            // Vanishing data is not in the file, so AssociateStrokeVanishingInfo
                            // sets it from the stroke before the regression runs.
                            this.AssociateStrokeVanishingInfo(stroke);

                            // Regression runs after the vanishing info is attached; its line is
                            // then colored by the file's direction.
                            stroke.RectLineRegression();
                            stroke.regressLine.color = Utils.ColorMall[strokeVanDr];

                            meshStrokes.Add(stroke);
                        }
                    }

                    aline = reader.ReadLine();
                    subDatas = aline.Split(charSpliteS);
                    // Candidate plane normals for the object, one "x y z" line each.
                    int numPlanes = int.Parse(subDatas[0]);

                    // An object is appended even with no surviving strokes, so annotation indices
                    // stay aligned with file order.
                    MeshSketchObject aSkecthObj = new MeshSketchObject(meshStrokes);
                    aSkecthObj.has3d = true;
                    aSkecthObj.candidatePlaneNormals = new Vector3d[numPlanes];

                    for (int pCnt = 0; pCnt < numPlanes; ++pCnt)
                    {
                        aline = reader.ReadLine();
                        subDatas = aline.Split(charSpliteS);
                        double x = double.Parse(subDatas[0]);
                        double y = double.Parse(subDatas[1]);
                        double z = double.Parse(subDatas[2]);
                        aSkecthObj.candidatePlaneNormals[pCnt] = new Vector3d(x, y, z);
                    }
                    // The position in meshSketchObjects is the index used by the annotation lines.
                    meshSketchObjects.Add(aSkecthObj);
                    this.activeSketchedObjects.Add(aSkecthObj);
                }

                bool bload = false;
                int nCt = 0;
                // Reads tagged annotation blocks until end of file.
                while (reader.Peek() > -1)
                {
                    aline = reader.ReadLine();
                    subDatas = aline.Split(charSpliteS);

                    // Headers are "tag count". An unknown tag skips only its own line.
                    switch (subDatas[0])
                    {
                        case "c":
                            {
                                int nCont = int.Parse(subDatas[1]);

                                // A later "c" block replaces earlier contacts; a count of zero
                                // leaves bload false.
                                bload = (nCont > 0);
                                sketchContacts.Clear();

                                for (int cCnt = 0; cCnt < nCont; ++cCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    int idx0 = int.Parse(subDatas[0]);
                                    int idx1 = int.Parse(subDatas[1]);
                                    double x = double.Parse(subDatas[2]);
                                    double y = double.Parse(subDatas[3]);
                                    // Fields are the two object indices and a 2D position.
                                    SketchContact aCountact = new SketchContact(meshSketchObjects[idx0],
                                        meshSketchObjects[idx1], new Vector2d(x, y));

                                    sketchContacts.Add(aCountact);
                                }

                                if (bload)
                                    Console.WriteLine("loaded sketch contacts: " + nCont);
                                break;
                            }
                        case "f":
                            {
                                // Nine fields per line: object index, 2D point, plane point, plane
                                // normal.
                                int nFix = int.Parse(subDatas[1]);
                                for (int fCnt = 0; fCnt < nFix; ++fCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    int idx = int.Parse(subDatas[0]);
                                    double x = double.Parse(subDatas[1]);
                                    double y = double.Parse(subDatas[2]);
                                    double p0x = double.Parse(subDatas[3]);
                                    double p0y = double.Parse(subDatas[4]);
                                    double p0z = double.Parse(subDatas[5]);
                                    double pnx = double.Parse(subDatas[6]);
                                    double pny = double.Parse(subDatas[7]);
                                    double pnz = double.Parse(subDatas[8]);

                                    // The fixed point is stored on the object and, as the same
                                    // instance, in allFixedPoint.
                                    MeshSketchObject skObj = meshSketchObjects[idx];
                                    skObj.fixedPoint = new StrokePoint(new Vector2d(x, y));
                                    skObj.fixePointPlane = new Plane(new Vector3d(new Vector3d(p0x, p0y, p0z)),
                                        new Vector3d(pnx, pny, pnz));

                                    allFixedPoint.Add(skObj.fixedPoint);
                                }
                                Console.WriteLine("loaded sketch fix points");
                                nCt += nFix;
                                break;
                            }
                        case "p":
                            {
                                // Each group lists its size, then one object index per line, and
                                // is passed to AssignParallel once read.
                                int nPara = int.Parse(subDatas[1]);
                                for (int pCnt = 0; pCnt < nPara; ++pCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    int nPs = int.Parse(subDatas[0]);
                                    List<MeshSketchObject> relPSketchs = new List<MeshSketchObject>();
                                    for (int psCnt = 0; psCnt < nPs; ++psCnt)
                                    {
                                        aline = reader.ReadLine();
                                        subDatas = aline.Split(charSpliteS);
                                        int idx = int.Parse(subDatas[0]);
                                        relPSketchs.Add(meshSketchObjects[idx]);
                                    }

                                    this.AssignParallel(relPSketchs);
                                }
                                nCt += nPara;
                                break;
                            }
                        case "h":
                            {
                                // Same seven-field layout as the multi-stroke format, but the type
                                // is mapped differently.
                                int nHinge = int.Parse(subDatas[1]);
                                for (int hCnt = 0; hCnt < nHinge; ++hCnt)
                                {
                                    aline = reader.ReadLine();
                                    subDatas = aline.Split(charSpliteS);
                                    int idx0 = int.Parse(subDatas[0]);
                                    int idx1 = int.Parse(subDatas[1]);
                                    int isIdx0Hing = int.Parse(subDatas[2]);
                                    int isIdx1Hing = int.Parse(subDatas[3]);
                                    int conIdx0 = int.Parse(subDatas[4]);
                                    int conIdx1 = int.Parse(subDatas[5]);

                                    int hType = int.Parse(subDatas[6]);
                                    // Type 1 gives HO_InnerOuter and 0 gives HI_Declined. Any
                                    // other value gives the enum's zero value.
                                    SketchHingleType type = hType == 1 ? SketchHingleType.HO_InnerOuter :
                                        (hType == 0 ? SketchHingleType.HI_Declined : default(SketchHingleType));

                                    SketchHinge hinge = new SketchHinge(sketchContacts[conIdx0],
                                        sketchContacts[conIdx1], type);

                                    // Flags are set, but no hinge reference is stored on the
                                    // objects in this format.
                                    meshSketchObjects[idx0].isHingeSketch = (isIdx0Hing == 1) ? true : false;
                                    meshSketchObjects[idx1].isHingeSketch = isIdx1Hing == 1 ? true : false;

                                    sketchHingleRelations.Add(hinge);
                                    // UpdateCandidatePlanes is called once per hinge, right after
                                    // the hinge is recorded.
                                    this.UpdateCandidatePlanes(hinge);
                                }
                                nCt += nHinge;
                                break;
                            }
                        default:
                            break;
                    }
                }
                Console.WriteLine("# of annotations (fix, hinge, parallel) = " + nCt);
                // Without loaded contacts, AnalyzeSketchContacts is called.
                if (!bload)
                {
                    this.AnalyzeSketchContacts();
                }
            }
            // Runs after every block has been read, before the reader is closed.
            this.AssignSketchIndex();
            this.OutputStrokeCount();
            reader.Close();

            // Marks the view for optimization after the load.
            needOptimForView = true;
            int lastDotIdx = filename.LastIndexOf('.');
            // Same companion naming as the multi-stroke reader. No ".paint" file is read here.
            string host_file = filename.Substring(0, lastDotIdx + 1) + "canvas";
            if (File.Exists(host_file))
            {
                this.ReadHostingPlanesFromFile(host_file);
            }
        }
        #endregion

    }
}

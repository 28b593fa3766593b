/*
 * Ties sketch strokes to a calibrated room: it calibrates the camera and room cuboid, fits and
 * scores a ground-truth mesh against the sketch host planes, and groups sketch objects by the room
 * directions their strokes follow. Grouping works over shared lists (meshSketchObjects,
 * activeSketchedObjects and each sketch's contacts). Partners joined by a contact are merged when
 * their combined vanishing directions number fewer than three, and the absorbed sketch is usually
 * deleted. Per-stroke direction scores taken from viewRoomBox feed per-sketch orientation scores,
 * and candidate planes are sampled by sliding room faces. CalibrateCamera has to run first, since
 * RoomBox, viewRoomBox and the camera calibration come from it, and plane sampling returns early
 * on an uncalibrated camera.
 */
using MyGeometry;
using Emgu.CV;
using Emgu.CV.UI;
using Emgu.CV.Structure;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using System.Linq;
using System;

namespace EvteTia
{
  public unsafe partial class ImageRecord : IDisposable
  {
    #region CONSTS

    const double cylinderRadius = 0.05;
    #endregion

    #region FIELDS

    #region FEATURE_SHOW_FLAGS

    public bool ShowCanvas = true; // p-canvas
    public bool ShowConnectors = true; // t-contact
    public bool ShowTextures = true; //m-texture
    public bool ShowCalibratingStruct = false; // use "c" to do calibration again
    public bool ShowRegressionLines = false; // k-line
    public bool ShowCandidatePlanes = false; // o-candidate
    public bool ShowGeometry = false; // i-geo
    public bool ShowInitialPlanes = false;// y-initial plane
    public bool DrawTransparent = false; // n- transparent
    public bool FixAxisRotation = true; //u-freeze
    public bool ShowHostingPlane = true; //a- hosting plane
    public bool ShowConvexHull = false; //r-boundingbox
    public bool ShowRoomBox = true; // x-room box
    public bool showCuboid = false; // b-room
    public bool ShowPencilOutLines = false; //l-outline
    public bool ShowOutLines = false; //1-polygon
    public bool ShowOcclusion = false; // z- occlusion
    public bool ShowAllContacts = true; // h- all contact
    public bool ShowGroups = false; // g-group

    #endregion

    #region SELECTION_STATE_FIELDS

    bool fixSelection;
    bool isAdjustingRoom = false;

    #endregion

    #region CANVAS_STATE_FIELDS
    Vector2d OldGlTrans = new Vector2d(0.0, 0.0);
    Vector2d GlTrans = new Vector2d(0.0, 0.0);
    Point2 selectedPoint2;
    LineSegment2 selectedSegment2;
    #endregion

#region BRUSH_STATE_FIELDS
#endregion

#region INPUT_TOOLS_FIELDS

    EZSketching ezSketcher;
    #endregion

#region CANVAS_FIELDS

    /// <summary>
    /// Canvas that is used for both display and to resolve contacts 
    /// between brush strokes and scene geometry
    /// </summary>
    public Image<Bgr, Byte> Canvas;

    public Image<Gray, Byte> Sketch;

    public uint CanvasTextureId;
    public uint SketchTextureId;

    public List<BrushPoint> SketchPoints = new List<BrushPoint>();

    // relation graph
    public RelationGraph relationGraph;
    
    double currStrokeLength = 0.0;
    BrushStroke currBrushStroke;
    MeshStroke currMeshStroke;
    PaintStroke currPaintStroke;

    MeshStroke currPaintMeshStroke;
    MeshStroke currSelectedStroke;

    MeshSketchObject currentSketchObject ;
    int currSelectedStrokePointIndex;
    SketchContact selectedContact;
    SketchContact tempContact;
    RotationalCircleMetaphor rotateMetaphor;
    SketchHinge nonAxisAlgiendHinge;
    Plane nonAxisAlignedRefPlane;
    bool selectedContactEdited;
    
    public List<BrushStroke> brushStrokes = new List<BrushStroke>();

    Point3 currPolygonVertex;

#endregion

#region SCENE_FIELDS

    /// <summary>
    /// RoomBox is the cuboid from CalibrateCamera and stays null when calibration fails;
    /// viewRoomBox is built from a clone of its corner array, and the vanishing-angle scores and
    /// candidate-plane sampling here read viewRoomBox.
    /// </summary>
    public Cuboid RoomBox;
    public Cuboid viewRoomBox;
    public VPCamera Camera;

    SketchView parentView;

    public CandidateView[] candviews;
    Trackball arcBall;
    Matrix4d prevTransformation;
    Matrix4d currTransformation;
    double scaleRatio;
    bool planarshapeReady;
    #endregion

#region ROOM_FIELDS

    public PlanarShape3 prevReferencePlanar3d_;
    /// <summary>
    /// Set to null on every calibration, so any ground plane has to be assigned again after
    /// CalibrateCamera.
    /// </summary>
    public Plane groundPlane;

#endregion

#region GLOBAL_DRAW_FIELDS

    // basic shape radition params
    PlanarShape3 refGeometryBase;
    ElementalGeometry refGeometry;

    Polygon2 polygon2;
    int currPolygonPointsCount_;

    /// <summary>
    /// Ground-truth mesh set through SetGroundTruthMesh; its flat VertexPos array is rescaled and
    /// rotated in place here and compared with sketch host planes by EvaluateWithGroundTruth.
    /// </summary>
    MyGeometry.Mesh mesh;
    bool useEZSketch;

    #endregion
    #endregion

    #region DESIGN_HELPERS

    double viewChangeDegree;

    Cuboid slideCube;
    public bool showRotAxis;
    public bool showTransAxis;
    public bool inSelectRotationAxis;
    public bool inSelectTranslationAxis;
    Vector3d[] cubePositions;
    double rotationAngle;
    double[,] rotationAxisCoords; // x, y, z axis rotation angle with y axis up
    Vector3d[,] translationAxisCoords;

    Vector3d[,] sceneAxis;  // x, y, z axis rotation angle with y axis up
    public bool showSceneAxis;

    public bool showStrokeVanishingdir = false;

    bool showReferenceAxis = true;
    public bool enableLineRectification = true;

    bool hasUpdate = false;
    bool useOld = false; // use the old inference method

    double e_mrf_axis;
    double e_mrf_rot;
    double e_mrf_junc;

    public SketchStyleMode currSketchStyle;

    double startTime;
    double endTime;
    double strokeEdgeLength;

    OpenGLProjector glProjector;

    public double rotate_angle;
    public double totoal_angle;

    /// <summary>
    /// Stores the mesh and fits it to the current sketch at once, so the sketch strokes must
    /// already carry 3D positions.
    /// </summary>
    public void SetGroundTruthMesh(MyGeometry.Mesh mesh)
    {
      this.mesh = mesh;
      ScaleMeshToRoomBox();
    }
    public void ScaleMeshToRoomBox() // this must call after roomboxcalibration
    {
      // Each bounding box starts inverted, with max at the smallest value and min at the largest,
      // so the first point sets both ends.
      Vector3d maxSketch = MyGeometry.Vector3d.MinValue;
      Vector3d minSketch = MyGeometry.Vector3d.MaxValue;

      Vector3d maxMesh = MyGeometry.Vector3d.MinValue;
      Vector3d minMesh = MyGeometry.Vector3d.MaxValue;

      foreach (var sketch in this.meshSketchObjects)
      {
        foreach (var stroke in sketch.strokes)
        {
          foreach (var point in stroke.strokePoints)
          {
            maxSketch = MyGeometry.Vector3d.Max(maxSketch, point.pos3);
            minSketch = MyGeometry.Vector3d.Min(minSketch, point.pos3);
          }
        }
      }

      // VertexPos is flat with stride 3: vertex i occupies offsets j, j + 1 and j + 2, where j =
      // 3i.
      for (int i = 0, j = 0; i < this.mesh.VertexCount; i++, j += 3)
      {
        MyGeometry.Vector3d point = new MyGeometry.Vector3d(this.mesh.VertexPos[j], this.mesh.VertexPos[j + 1], this.mesh.VertexPos[j + 2]);
       
        maxMesh = MyGeometry.Vector3d.Max(maxMesh, point);

        minMesh = MyGeometry.Vector3d.Min(minMesh, point);
      }

      MyGeometry.Vector3d centerSketch = (maxSketch + minSketch) / 2;
      MyGeometry.Vector3d centerMesh = (maxMesh + minMesh) / 2;

      MyGeometry.Vector3d boxMesh = maxMesh - minMesh;
      MyGeometry.Vector3d boxSketch = maxSketch - minSketch;

      // The scale compares the largest extent of each box, whichever axis it lies on, so the mesh
      // keeps its proportions; a mesh box of (8, 1, 2) against a sketch box of (1, 4, 3) gives 4 /
      // 8 = 0.5.
      double initMesh = (boxMesh.x > boxMesh.y) ? boxMesh.x : boxMesh.y;
      initMesh = (initMesh > boxMesh.z) ? initMesh : boxMesh.z;

      double initSketch = (boxSketch.x > boxSketch.y) ? boxSketch.x : boxSketch.y;
      initSketch = (initSketch > boxSketch.z) ? initSketch : boxSketch.z;

      double r = initSketch / initMesh;
      // The offset is added after scaling, so it is taken from the scaled mesh centre. For
      // example, a mesh extent of 2 against a sketch extent of 4 gives r = 2, and every vertex
      // becomes 2·v + t, which puts the mesh centre on the sketch centre.
      MyGeometry.Vector3d t = centerSketch - centerMesh * r;

      for (int i = 0, j = 0; i < this.mesh.VertexCount; i++, j += 3)
      {
        this.mesh.VertexPos[j] *= r;
        this.mesh.VertexPos[j + 1] *= r;
        this.mesh.VertexPos[j + 2] *= r;

        this.mesh.VertexPos[j] += t.x;
        this.mesh.VertexPos[j + 1] += t.y;
        this.mesh.VertexPos[j + 2] += t.z;
      }

    }
    /// <summary>
    /// Rotates every vertex a quarter turn about the z axis, taking (x, y) to (−y, x), so (1, 0, z)
    /// becomes (0, 1, z); z is left as it is, and four calls return the mesh to its start.
    /// </summary>
    public void RotXY()
    {
      if (this.mesh == null)
        return;
      
      for (int i = 0, j = 0; i < this.mesh.VertexCount; i++, j += 3)
      {
        double x = this.mesh.VertexPos[j];
        double y = this.mesh.VertexPos[j + 1];
        
        this.mesh.VertexPos[j] = -y;
        this.mesh.VertexPos[j + 1] = x;
      }
      // Normals are rebuilt from the new positions; EvaluateWithGroundTruth reads FaceNormal, so
      // without this it would compare against the unrotated faces.
      this.mesh.ComputeFaceNormal();
      this.mesh.ComputeVertexNormal();
    }
    
    /// <summary>
    /// Scores each sketch that has a host plane by the mean distance of its 3D stroke points to the
    /// best-fitting mesh face plane among faces of similar orientation, then prints and shows the
    /// average over all sketch objects.
    /// </summary>
    public void EvaluateWithGroundTruth()
    {
      {
        // The counts are printed before the empty check, so they appear even when there is nothing
        // to compare.
        int strokeCount = 0;
        foreach (var sketchObject in this.meshSketchObjects)
        {
          strokeCount += sketchObject.strokes.Count;
        }
        System.Console.WriteLine("#strokes: " + strokeCount);
        System.Console.WriteLine("#connectors: " + this.sketchContacts.Count);
        System.Console.WriteLine("#annotations: " + this.sketchHingleRelations.Count);
      }
      if ( this.meshSketchObjects.Count == 0 || mesh == null)
      {
        System.Console.WriteLine("No content to compare.");
        return;
      }
      double error = 0;
      // Angle limit in radians between the host-plane normal and a face normal. An absolute dot of
      // 0.9 gives acos 0.45 and passes, while 0.85 gives 0.55 and fails; the absolute value lets
      // opposite-facing normals match.
      double angleTolerance = 0.5;
      foreach (var sketchObject in this.meshSketchObjects)
      {
         if (sketchObject.hostPlane != null)
        {
         
          List<MyGeometry.Vector3d> strokePoints = new List<MyGeometry.Vector3d>();

          foreach (var s in sketchObject.strokes)
          {
           foreach (var p in s.strokePoints)
            {
              strokePoints.Add(p.pos3);
            }     
          }

          MyGeometry.Vector3d sketchNormal = sketchObject.hostPlane.normal;
          
          // Holds pairs: the even index is the face normal and the odd index is a point on that
          // face, read back as planes[2i] and planes[2i + 1].
          List<MyGeometry.Vector3d> planes = new List<MyGeometry.Vector3d>();
          for (int i = 0, j = 0; i < this.mesh.FaceCount; i++, j+= 3)
          {
            MyGeometry.Vector3d meshPlaneNormal = new MyGeometry.Vector3d(this.mesh.FaceNormal[j], this.mesh.FaceNormal[j + 1], this.mesh.FaceNormal[j + 2]);
            double dif = Math.Acos(Math.Abs(sketchNormal.Dot(meshPlaneNormal)));

            if (dif < angleTolerance)
            {
              // Uses the face's first vertex: FaceIndex[j] is a vertex number, so its coordinates
              // start at offset 3 * FaceIndex[j] in VertexPos.
              MyGeometry.Vector3d meshPlanePoint = new MyGeometry.Vector3d(this.mesh.VertexPos, 3 * this.mesh.FaceIndex[j]);
              planes.Add(meshPlaneNormal);
              planes.Add(meshPlanePoint);
            }
          }
          double minPlaneErr = double.MaxValue;
          for (int i = 0; i < planes.Count / 2; i++)
          {
            MyGeometry.Vector3d prNormal = planes[i * 2];
            MyGeometry.Vector3d prPoint = planes[i * 2 + 1];

            double totalError = 0;
            foreach (var point in strokePoints)
            {
              // Distance of the stroke point from the face plane, measured along the face normal.
              totalError += Math.Abs((point - prPoint).Dot(prNormal));
            }
             totalError /= strokePoints.Count;
            if (minPlaneErr > totalError)
              minPlaneErr = totalError;
          }

           // A sketch whose plane matches no face adds nothing, like a sketch without a plane.
           if (planes.Count > 0)
             error += minPlaneErr;
        }
      }
      // The divisor counts every sketch object, including those without a host plane or a matching
      // face, so those lower the average.
      error /= this.meshSketchObjects.Count;

      string msg = "Evaluation error per point: " + error + ".";
      System.Console.WriteLine(msg);
      // The result goes to the console and also to a modal message box, which blocks until it is
      // dismissed.
      System.Windows.Forms.MessageBox.Show(msg);

    }
    #endregion

    #region HELPERS
    /// <summary>
    /// Calibrates camera to fit given drawing
    /// </summary>
    public void CalibrateCamera()
    {
      // Later steps all depend on RoomBox, so a failed fit returns before any other state is
      // changed.
      int width = Canvas.Width;
      int height = Canvas.Height;
      // OpenGL viewports count y from the bottom, so a y origin of parentView.Height − height puts
      // the canvas rectangle at the top of the view.
      int[] viewport = new int[4] { 0, parentView.Height - height, width, height };//(4)	A pointer to an array of four integers that define the location and dimension of the viewport [1]. 
      Camera.CubeCalibrate(viewport, parentView.Height, out RoomBox);

      if (RoomBox == null)
      {
        System.Console.WriteLine("camera calibration failed!");
        return;
      }

      // viewRoomBox gets its own Cuboid built from a clone of the corner array, so the two boxes
      // hold separate point arrays.
      Point3[] roomPoints = RoomBox.points.Clone() as Point3[];
      viewRoomBox = new Cuboid(roomPoints);

      foreach (PlanarShape3 planarshape in RoomBox.planarElements)
      {
          Utils.ComputeVanishingColor(planarshape);

      }

      foreach (PlanarShape3 planarshape in viewRoomBox.planarElements)
      {
          Utils.ComputeVanishingColor(planarshape);
      }

      // The GL matrices are set before Update2D, which takes the camera, and before the texture,
      // geometry, reference-plane and axis steps below.
      Camera.GetGLMatrices(width, height, VPCamera.zNear, VPCamera.zFar);

      this.groundPlane = null;
      this.currTransCenter = RoomBox.center.pos / 2;

      // Stroke points are given 3D positions against the new room first; the calls after it
      // rebuild 2D projections, textures, geometry lists, the reference plane and the axes in that
      // order.
      ComputeSketchPoints3DPos();

      Update2D(Camera);
      BindTexturesToRoomBox();
      InitGeometryList();
      SetReferencePlane();
      CalculateSceneAxis();
      CalculateViewAxisCoords();
    }

    /// <summary>
    /// Prints the number of sketch objects and their total stroke count to the console.
    /// </summary>
    private void OutputStrokeCount()
    {
      int sum = 0;
      foreach (var ms in this.meshSketchObjects)
      {
        sum += ms.strokes.Count;
      }
      System.Console.WriteLine("# sketch object = " + this.meshSketchObjects.Count);
      System.Console.WriteLine("# strokes = " + sum);
    }

    #region different tactic to merge two sketches
    /// <summary>
    /// Merge the new stroke to the sketch object, when they share the same vanishing directions.
    /// Called when the strokes are still newly drawn
    /// </summary>
    /// <param name="new_sketch"></param>
    /// <returns></returns>
    private MeshSketchObject TryMergeNewStroke(MeshSketchObject new_sketch)
    {
      // A sketch with no contacts has no partner to merge into, so it is marked grouped only when
      // it already holds more than one stroke.
      if (new_sketch.contacts.Count < 1)
      {
        if (new_sketch.strokes.Count > 1)
          new_sketch.grouped = true;

        return new_sketch;
      }
      
      List<int> stroke_vanish_dirs = new_sketch.GetDeterminedVanishingDirs();

      
      bool merged = false;
      MeshSketchObject adj_sketch = null;
      foreach (var contact in new_sketch.contacts)
      {
        adj_sketch = contact.GetPartner(new_sketch);
        List<int> conti_vanish_dirs = adj_sketch.GetDeterminedVanishingDirs();

        // This forms the union of both direction sets, and fewer than three distinct directions
        // means both sketches fit one plane. For example, {0} with a partner's {0, 2} stays at two
        // and merges, while {1} with {0, 2} reaches three and the loop moves to the next contact.
        foreach (int i in stroke_vanish_dirs)
        {
          if (!conti_vanish_dirs.Contains(i))
            conti_vanish_dirs.Add(i);
        }

        if (conti_vanish_dirs.Count < 3)
        {
          foreach (MeshStroke s in new_sketch.strokes)
          {
            adj_sketch.AddStroke(s);
          }
          // Only the contact used for the merge is deleted, and the loop stops at the first
          // partner that qualifies.
          DeleteSketchContact(contact);
          merged = true;
          break;
        }
      }

      if (merged)
      {
        // The emptied new sketch is removed, and the partner that took its strokes is returned in
        // its place.
        DeleteSketchObject(new_sketch);
        new_sketch.grouped = true;
        adj_sketch.grouped = true;
        return adj_sketch;
      }
      else
      {
        if (new_sketch.strokes.Count > 1)
          new_sketch.grouped = true;

        return new_sketch;
      }
    }
    /// <summary>
    /// Merge the new stroke to the sketch object, when they share the same vanishing directions.
    /// Called when the strokes have been grouped into the same sketch object
    /// </summary>
    /// <param name="new_sketch"></param>
    /// <returns></returns>
    private void TryGroupNewStroke(MeshSketchObject new_sketch)
    {
      // Works only on a sketch holding exactly one stroke, and uses that stroke's per-segment
      // vanishing directions rather than the sketch's determined ones.
      if (new_sketch.strokes.Count != 1)
        return;

      MeshStroke s = new_sketch.strokes[0];
      var vanishdirs = s.splitStrokeVanishingDirs;
      if (new_sketch.contacts.Count < 1)
        return;
      
      bool merged = false;

      for (int i = 0; i < new_sketch.contacts.Count; i++)
      {
        SketchContact contact = new_sketch.contacts[i];
        MeshSketchObject adj_sketch = contact.GetPartner(new_sketch);

        // Only partners still in activeSketchedObjects are considered.
        if (activeSketchedObjects.Contains(adj_sketch))
        {
          List<int> conti_vanish_dirs =  adj_sketch.GetDeterminedVanishingDirs();
          foreach (int vanishdir in vanishdirs)
          {
            if (!conti_vanish_dirs.Contains(vanishdir))
              conti_vanish_dirs.Add(vanishdir);
          }

          if (conti_vanish_dirs.Count < 3)
          {
            // After the first merge, later qualifying partners do not receive the stroke; they are
            // recorded as its otherHostSketchObject, so the last such partner is the one kept.
            if (merged)
            {
              foreach (MeshStroke new_stroke in new_sketch.strokes)
              {
                new_stroke.otherHostSketchObject = adj_sketch;
              } 
            }
            else
            {
              foreach (MeshStroke new_stroke in new_sketch.strokes)
              {
                adj_sketch.AddStroke(new_stroke);
                
                if (adj_sketch.hostPlane != null)
                {
                  // When the partner already has a host plane, the stroke is projected onto that
                  // plane and then transformed with invViewMatrix.
                  this.ProjectMeshStroke2Plane(new_stroke, adj_sketch.hostPlane.center, adj_sketch.hostPlane.normal);
                  new_stroke.Transform_to_origin(invViewMatrix);
                }
              }

              DeleteSketchContact(contact); // remove used up sketh contact
              merged = true;
              // If the deletion shortens new_sketch.contacts, stepping back keeps the next contact
              // from being skipped.
              i--;
            }
          }
        }
      }
    }

    /// <summary>
    /// Like TryMergeNewStroke, but for a whole sketch object. It merges into the first active
    /// partner whose vanishing directions, joined with this sketch's, number fewer than three, and
    /// records later qualifying partners on the strokes. When a merge happened, it deletes the new
    /// sketch.
    /// </summary>
    private MeshSketchObject TryMergeNewSketchObject(MeshSketchObject new_sketch)
    {
      List<int> stroke_vanish_dirs = new_sketch.GetDeterminedVanishingDirs();

      // Without contacts, grouped is set by direction count here (more than one), not by stroke
      // count as in TryMergeNewStroke.
      if (new_sketch.contacts.Count < 1)
      {
        if (stroke_vanish_dirs.Count > 1)
          new_sketch.grouped = true;

        return new_sketch;
      }
      bool merged = false;
      MeshSketchObject adj_sketch = null;

      for (int i = 0;  i < new_sketch.contacts.Count; i++)
      {
        SketchContact contact = new_sketch.contacts[i];
        adj_sketch = contact.GetPartner(new_sketch);

        if (activeSketchedObjects.Contains(adj_sketch))
        {
          List<int> conti_vanish_dirs = adj_sketch.GetDeterminedVanishingDirs();
          foreach (int stroke_vanish_dir in stroke_vanish_dirs)
          {
            if (!conti_vanish_dirs.Contains(stroke_vanish_dir))
              conti_vanish_dirs.Add(stroke_vanish_dir);
          }

          if (conti_vanish_dirs.Count < 3)
          {
            if (merged)
            {
              foreach (MeshStroke new_stroke in new_sketch.strokes)
              {
                new_stroke.otherHostSketchObject = adj_sketch;
              } 
            }
            else
            {
              foreach (MeshStroke s in new_sketch.strokes)
              {
                adj_sketch.AddStroke(s);

                if (adj_sketch.hostPlane != null)
                {
                  this.ProjectMeshStroke2Plane(s, adj_sketch.hostPlane.center, adj_sketch.hostPlane.normal);
                  s.Transform_to_origin(invViewMatrix);
                }
              }

              DeleteSketchContact(contact); // remove used up sketh contact


              // delete the contact adjusted to the old sketch object
              for (int c = 0; c < adj_sketch.contacts.Count; c++)
              {
                MeshSketchObject anotheradj_sketch = adj_sketch.contacts[c].GetPartner(adj_sketch);
                if (anotheradj_sketch == new_sketch)
                {
                  DeleteSketchContact(adj_sketch.contacts[c]);
                  c--;
                }
              }

              merged = true;
              i--;
            }
          }
        }
      }//  for (int i = 0;  i < new_sketch.contacts.Count; i++)

      if (merged)
      {
        new_sketch.grouped = true;
        adj_sketch.grouped = true;
        DeleteSketchObject(new_sketch);
        return adj_sketch;
      }
      else
      {
        if (stroke_vanish_dirs.Count > 1)
          new_sketch.grouped = true;
        return new_sketch;
      }
    }
    /// <summary>
    /// With rely_sketch null, looks for the nearest host plane whose 2D outline covers more than
    /// 80% of the new sketch's stroke points. With a given or found rely_sketch, it moves every
    /// stroke onto that plane and deletes the new sketch; it returns null when no plane qualifies.
    /// A rely_sketch passed in must have a host plane, since its hostPlane is used without a check.
    /// </summary>
    private MeshSketchObject IfSketchInExistedPlane(MeshSketchObject new_sketch, MeshSketchObject rely_sketch)
    {
      if (rely_sketch == null) // to select a better plane
      {
        int selected_plane_sketchobject_index = -1;

        int maxPointCountInPlane = 0;
        int strokePointCount = 0;
        double currPlaneDepth = double.MaxValue;
        // Depths are refreshed first, so the nearest-plane comparison below uses current values.
        CalculateDepth();

        foreach (var s in new_sketch.strokes)
        {
          strokePointCount += s.strokePoints.Count;
        }

        // The threshold is truncated: 50 points give 40, so at least 41 points must fall inside.
        int mincriclevel = (int)(0.8 * strokePointCount);

        for (int i = 0; i < this.meshSketchObjects.Count; i++)
        {
          MeshSketchObject psketchobj = this.meshSketchObjects[i];

          if (psketchobj.hostPlane != null && psketchobj != new_sketch)
          {
            // The host plane's 2D outline is recomputed before the point-in-polygon tests.
            this.Compute2D(psketchobj.hostPlane);

            int pointcountinplane = 0;
            foreach (var s in new_sketch.strokes)
            {
              foreach (var p in s.strokePoints)
              {
                // The drawing-canvas outline is used when present; otherwise the host plane's own
                // 2D polygon is tested.
                if (psketchobj.hostPlane.drawingCanvas != null)
                {
                  if (Utils.PointInPoly(p.pos2, psketchobj.hostPlane.drawingCanvas.points2.ToArray()))
                  {
                    pointcountinplane++;
                  }
                }
                else
                {
                  if (Utils.PointInPoly(p.pos2, psketchobj.hostPlane.points2.ToArray()))
                  {
                    pointcountinplane++;
                  }
                }
              }
            }

            // A plane replaces the current choice if it is nearer and covers more than the
            // threshold of points. Both conditions are strict.
            if (psketchobj.hostPlane.depth < currPlaneDepth && pointcountinplane > mincriclevel)
            {
              // maxPointCountInPlane holds the coverage of the chosen nearest plane, not the
              // largest coverage seen.
              currPlaneDepth = psketchobj.hostPlane.depth;
              maxPointCountInPlane = pointcountinplane;
              selected_plane_sketchobject_index = i;
            }
           
          }
        }
        if (selected_plane_sketchobject_index >= 0 && maxPointCountInPlane > mincriclevel)
          rely_sketch  = this.meshSketchObjects[selected_plane_sketchobject_index];
      }

      if (rely_sketch != null)
      {
        foreach (var s in new_sketch.strokes)
        {
          // In order, each stroke gets style 2, joins the rely sketch and is projected onto its
          // plane. It is then transformed by invViewMatrix, and its vanishing-direction points are
          // recomputed.
          s.ChangeStrokeStyle(2);
          rely_sketch.AddStroke(s);

          ProjectMeshStroke2Plane(s, rely_sketch.hostPlane.center, rely_sketch.hostPlane.normal);
          s.Transform_to_origin(invViewMatrix);
          GetStrokeVanihingdirPoints(s);// well, not useless
        }
        new_sketch.grouped = true;
        rely_sketch.grouped = true;
        DeleteSketchObject(new_sketch);

        return rely_sketch;
      }

      return null;
    }

    /// <summary>
    /// Refits a host plane after its strokes change. It shrinks the plane to the sketch and clears
    /// the triangle faces before recomputing the hull and drawing canvas. It then rebinds the
    /// canvas texture, transforms the plane with invViewMatrix and passes it to
    /// RectifyPlaneNormalsToEyepos.
    /// </summary>
    private void ReScaleHostingPlane(MeshSketchObject sketch)
    {
      if (sketch.hostPlane == null)
        return;

      sketch.hostPlane.ShrinkToSketch(sketch, 1f);
      sketch.hostPlane.triangleFaces = null;
      sketch.hostPlane.ComputeSketchConvexHull();
      sketch.hostPlane.GetDrawingCanvas();

      this.BindTextureToTriangleFace(sketch, CanvasTextureId);

      Transform_to_origin_HostPlane(ref sketch.hostPlane, invViewMatrix);

      List<Plane> planes = new List<Plane>();
      planes.Add(sketch.hostPlane);
      RectifyPlaneNormalsToEyepos(planes);
    }

    /// <summary>
    /// Adds to the new sketch each partner stroke that intersects two or more of its strokes in 2D.
    /// The stroke is appended to the list directly rather than through AddStroke and is not taken
    /// out of the partner; a stroke reached through two contacts is added once per contact.
    /// </summary>
    private void TryFindSharingStroke(MeshSketchObject new_sketch)
    {
      List<MeshStroke> sharedStrokes = new List<MeshStroke>();

      foreach (var contact in new_sketch.contacts)
      {
        MeshSketchObject other_adj_sketch = contact.GetPartner(new_sketch);
        foreach (var stroke in other_adj_sketch.strokes)
        {
          int sharednumber = 0;
          foreach (var myStroke in new_sketch.strokes)
          {
            Point2 interPoint = this.FindSketchObjectIntersectingPoint(stroke, myStroke);
            if (interPoint != null)
              sharednumber++;
          }

          if (sharednumber > 1) // intersected with at least two strokes of the sketch
          {
            sharedStrokes.Add(stroke);
          }
        }
      }
      // Shared strokes are collected first and appended after the loops, because adding to
      // new_sketch.strokes while the inner foreach walks it would throw.
      new_sketch.strokes.AddRange(sharedStrokes);
    }
    #endregion
    /// <summary>
    /// Deal with the sketch with more than one candidate plane
    /// </summary>
    public void HandleZeroContactSketches()
    {
      // Walks active sketches without contacts and tries two ways to create contacts. It then
      // marks a multi-direction sketch grouped, or merges a single-direction one into its first
      // active partner when their combined directions stay under three. After deleting a merged
      // sketch it steps back, so a shrinking list does not skip the next sketch.
      for (int ss = 0; ss < activeSketchedObjects.Count; ss++)
      {
        MeshSketchObject mss = activeSketchedObjects[ss];
        if (mss.contacts.Count <= 0)
        {
          AnalyzeMultipleSketchContacts(mss); // well, judge whether can add contact for those candidate planes that have no contacts.
          // AnalyzeSketchContacts runs only when AnalyzeMultipleSketchContacts added none; a
          // sketch still without contacts is left as it is.
          if (mss.contacts.Count == 0)
          {
            AnalyzeSketchContacts(mss); // well, judge whether can add contact for those candidate planes that have no contacts.
          }

          if (mss.contacts.Count == 0)
          {
            continue;
          }

          // This pass uses GetVanishingDirIndices_o, while HandleUngroupedSketches uses
          // GetVanishingDirIndices.
          List<int> mss_vanish_dirs = mss.GetVanishingDirIndices_o();

          if (mss_vanish_dirs.Count > 1)
          {
            mss.grouped = true;
          }
          else
          {
            MeshSketchObject adjacent_sketch = null;
            SketchContact delcontact = null;

            foreach (SketchContact sc in mss.contacts)
            {
              MeshSketchObject adj_sketch = sc.GetPartner(mss);
              if (this.activeSketchedObjects.Contains(adj_sketch))
              {
                adjacent_sketch = adj_sketch;
                delcontact = sc;
                break;
              }
            }

            if (adjacent_sketch != null)
            {
              List<int> adj_vanish_dirs = adjacent_sketch.GetVanishingDirIndices_o();

              foreach (int i in mss_vanish_dirs)
              {
                if (!adj_vanish_dirs.Contains(i))
                  adj_vanish_dirs.Add(i);

              }
              if (adj_vanish_dirs.Count < 3)
              {
                foreach (MeshStroke s in mss.strokes)
                {
                  adjacent_sketch.AddStroke(s);
                }
                // Only the contact used for the merge is deleted; a partner without a host plane
                // then samples candidate planes, since it now holds more strokes.
                DeleteSketchContact(delcontact);//note!!!

                if (adjacent_sketch.hostPlane == null)
                {
                  this.SampleSketchCandidatePlanes(adjacent_sketch);
                }

                mss.grouped = true;
                DeleteSketchObject(mss); // delete the sketch
                ss--;
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Deal with the sketch with more than one vanishing directions
    /// </summary>
    private void HandleUngroupedSketches()
    {
      // Handles each ungrouped active sketch. More than one vanishing direction marks it grouped;
      // otherwise it merges into the first active partner when their combined directions stay
      // under three. A sketch with no active partner is deleted if it has no contacts, or marked
      // grouped if it has some.
      for (int ss = 0; ss < activeSketchedObjects.Count; ss++)
      {
        MeshSketchObject mss = activeSketchedObjects[ss];
        if (!mss.grouped)
        {
          List<int> mss_vanish_dirs = mss.GetVanishingDirIndices();

          if (mss_vanish_dirs.Count > 1)
          {
            mss.grouped = true;
          }
          else
          {
            MeshSketchObject adjacent_sketch = null;

            foreach (SketchContact sc in mss.contacts)
            {
              MeshSketchObject adj_sketch = sc.GetPartner(mss);
              if (this.activeSketchedObjects.Contains(adj_sketch))
              {
                /*this is the best effort gonna merge the sketch, since we have sorted the list of contacts */
                adjacent_sketch = adj_sketch;
                break;
              }
            }

            if (adjacent_sketch != null)
            {
              List<int> adj_vanish_dirs =adjacent_sketch.GetVanishingDirIndices();

              foreach (int i in mss_vanish_dirs)
              {
                if (!adj_vanish_dirs.Contains(i))
                  adj_vanish_dirs.Add(i);

              }
              if (adj_vanish_dirs.Count < 3)
              {
                foreach (MeshStroke s in mss.strokes)
                {
                  adjacent_sketch.AddStroke(s);
                }
                // Unlike HandleZeroContactSketches, the used contact is not deleted here; the
                // partner's contacts are analysed again after it gains the strokes.
                this.AnalyzeMultipleSketchContacts(adjacent_sketch);
                if (adjacent_sketch.hostPlane == null)
                {
                  this.SampleSketchCandidatePlanes(adjacent_sketch);
                }

                mss.grouped = true;
                DeleteSketchObject(mss); // delete the sketch
                ss--;
              }
              else
              {
                // A partner whose union reaches three leaves the sketch ungrouped and skips the
                // delete-or-group step below.
                continue;
              }
            }

            if (!mss.grouped)
            {
              // Reached only when no active partner exists: an isolated sketch with no contacts is
              // dropped, and one whose contacts lead only to inactive sketches is kept as grouped.
              if (mss.contacts.Count == 0)
              {
                DeleteSketchObject(mss);
                ss--;
              }
              else
              {
                mss.grouped = true;
              }
            }
          }
        }
      }

      
      
    }
    
 
    /// <summary>
    /// Sorts vanishing points based on the angle they make with the stroke.
    /// </summary>
    private List<int> SortDir(double[] coef)
    {
      // Sorts coef ascending in place by exchange and returns the original indices in that order;
      // coef {0.3, 0.1, 0.2} ends as {0.1, 0.2, 0.3} with indices {1, 2, 0}. The caller's array is
      // reordered.
      List<int> idx = new List<int>();
      for (int i = 0; i < coef.Length; i++)
      {
        idx.Add(i);
      }

      for (int i = 0; i < coef.Length - 1; i++)
      {
        for (int j = i + 1; j < coef.Length; j++)
        {
          if (coef[j] < coef[i] )
          {
            double temp = coef[i];
            coef[i] = coef[j];
            coef[j] = temp;

            int temp_idx = idx[i];
            idx[i] = idx[j];
            idx[j] = temp_idx;
          }
        }
      }
      return idx;
    }

    #region advocating and inference
    /// <summary>
    /// Gives each split segment of a stroke a score per room direction, from its regression line's
    /// angle to that direction, and copies the first segment's scores to vanishingDirProb. With no
    /// regression lines it returns early and leaves the old scores in place.
    /// </summary>
    private void CalculateStrokeVaninshinglineProbability(MeshStroke stroke)
    {
      if (stroke.splitStrokeRegressionLines.Count < 1)
      {
        System.Console.WriteLine("No stroke info.");
        return;
      }

      stroke.splitStrokeVanishingDirProb = new List<double[]>();

      for (int i = 0; i < stroke.splitStrokeRegressionLines.Count; i++)
      {
        double[] angle = this.viewRoomBox.FindVanishingAngleConfidence(stroke.splitStrokeRegressionLines[i]);
        double[] prob = new double[3];
        for (int v = 0; v < 3; v++)
        {
          // Angles below π/4 score 1 − angle and larger angles score 0, and 0.01 is added to both;
          // 0.2 rad gives 0.81 and 1.0 rad gives 0.01. The 0.01 floor keeps every score above
          // zero, so no single score zeroes a product later.
          prob[v] = ((angle[v] < Math.PI / 4) ? (1 - angle[v]) : 0) + 0.01;
        }
        stroke.splitStrokeVanishingDirProb.Add(prob);
      }

      stroke.vanishingDirProb = stroke.splitStrokeVanishingDirProb[0];
    }

    /// <summary>
    /// Sums, over every way of giving each stroke one of the two directions in dirs, the product of
    /// the strokes' vanishingDirProb values; n strokes give 2^n terms. For two strokes the sum is
    /// (p1[a] + p1[b]) · (p2[a] + p2[b]).
    /// </summary>
    private void CalculateSketchStrokeProbComb(List<MeshStroke> strokes, int[] dirs, int idx, double prob, ref double sum)
    {
      if (idx == strokes.Count)
      {
        sum += prob;
        return;
      }

      for (int d = 0; d < 2; d++)
      {
        // prob is reset to 1 at the first stroke inside the loop, so each top-level branch starts
        // from 1 whatever value the caller passed.
        if (idx == 0)
        {
          prob = 1;
        }
        double sprob = strokes[idx].vanishingDirProb[dirs[d]];
        this.CalculateSketchStrokeProbComb(strokes, dirs, idx + 1, prob * sprob, ref sum);
      }

    }

    /// <summary>
    /// For each room axis i, scores the plane spanned by the other two directions, then normalises
    /// the three scores to sum to 1. Axis 0 uses directions 1 and 2, axis 1 uses 0 and 2, and axis
    /// 2 uses 0 and 1.
    /// </summary>
    private void CalculateSketchObjectCanvasNormalProb(MeshSketchObject sketch)
    {
      int[] canvas_dirs = new int[2];

      double Z = 0;

      for (int i = 0; i < 3; i++)
      {
        if (i == 0)
        {
          canvas_dirs[0] = 1;
          canvas_dirs[1] = 2;
        }
        else if (i == 1)
        {
          canvas_dirs[0] = 0;
          canvas_dirs[1] = 2;
        }
        else
        {
          canvas_dirs[0] = 0;
          canvas_dirs[1] = 1;
        }

        double prob = 0.0;

        // A single one-segment stroke fits any plane containing either direction, so its score is
        // the plain sum of the two direction scores.
        if (sketch.strokes.Count == 1 && sketch.strokes[0].splitStrokeVanishingDirs.Count == 1)
        {
          MeshStroke s = sketch.strokes[0];
          prob = s.vanishingDirProb[canvas_dirs[0]] + s.vanishingDirProb[canvas_dirs[1]];
        }
        else
        {
          this.CalculateSketchStrokeProbComb(sketch.strokes, canvas_dirs, 0, 1, ref prob);

          double sprob = 1;
          double esprob = 1;

          foreach (var s in sketch.strokes)
          {
            for (int j = 0; j < s.splitStrokeVanishingDirProb.Count; j++)
            {
              sprob *= s.splitStrokeVanishingDirProb[j][canvas_dirs[0]];
              esprob *= s.splitStrokeVanishingDirProb[j][canvas_dirs[1]];
            }
          }

          // Subtracting the cases where every segment takes the same direction leaves only
          // assignments that use both, since a plane needs two directions. With two one-segment
          // strokes this leaves p1[a]·p2[b] + p1[b]·p2[a]. The sum uses first-segment scores while
          // the products run over all segments; the two agree when each stroke has one segment.
          prob -= sprob + esprob;
        }

        sketch.vanishingDirProb[i] = prob;


        Z += prob;
      }


      for (int i = 0; i < 3; i++)
      {
        // Z is the total of the three raw scores, so after division the three values sum to 1.
        sketch.vanishingDirProb[i] /= Z;
      }
    }

    /// <summary>
    /// Additive variant: each axis scores the sum of both in-plane direction scores over every
    /// segment of every stroke, and the three totals are then normalised. One segment scored (0.81,
    /// 0.01, 0.31) gives 0.32, 1.12 and 0.82, each divided by 2.26.
    /// </summary>
    private void EstimateSketchObjectCanvasNormalProb(MeshSketchObject sketch)
    {
      int[] canvas_dirs = new int[2];

      double Z = 0;

      for (int i = 0; i < 3; i++)
      {
        if (i == 0)
        {
          canvas_dirs[0] = 1;
          canvas_dirs[1] = 2;
        }
        else if (i == 1)
        {
          canvas_dirs[0] = 0;
          canvas_dirs[1] = 2;
        }
        else
        {
          canvas_dirs[0] = 0;
          canvas_dirs[1] = 1;
        }

        double prob = 0.0;

        foreach (var s in sketch.strokes)
        {
          foreach (var p in s.splitStrokeVanishingDirProb)
          {
            prob += p[canvas_dirs[0]] + p[canvas_dirs[1]];
          }
        }

        sketch.vanishingDirProb[i] = prob;
        Z += prob;
      }

      for (int i = 0; i < 3; i++)
      {
        sketch.vanishingDirProb[i] /= Z;
      }
    }

    // to estimate the depth of candidate planes of a sketch, use the old inference function
    private void SampleSketchCandidatePlanes_old(MeshSketchObject sketch_object)
    {
      // Needs a calibrated camera. It turns the sketch's vanishing directions into candidate
      // normals and picks, for each normal, the room face pair it lines up with. It slides that
      // face across the room in 15 steps, keeps each position where the sketch fits as a candidate
      // plane bound to the sketch, then adds contact-based planes.
      if (this.Camera == null || !this.Camera.calibrated)
      {
        System.Console.WriteLine("error at SampleSketchCandidatePlanes(): camera is not ready");
        return;
      }

      int num_samples = 15;

      List<int> canvas_dirs = sketch_object.GetVanishingDirIndices_old();

      var plane_normals = this.GetPlaneNormalsWrtVanishingDirs(canvas_dirs);

      // find the planes that should be involved in calculation
      List<PlanarShape3> planes = new List<PlanarShape3>();
      List<Vector3d> moveVectors = new List<Vector3d>();
      List<double> boundarylenghth = new List<double>();

      // first let's confine the search to the within room 
      PlanarShape3[][] hostingFaces ={
                                       viewRoomBox.GetXPairFaces(),
                                       viewRoomBox.GetYPairFaces(),
                                       viewRoomBox.GetZPairFaces()
                                     };

      // find the closest plane within the room:
      foreach (var normal in plane_normals)
      {
        foreach (var hostpair in hostingFaces)
        {
          // An absolute dot above 0.8 picks the face pair lined up with the candidate normal in
          // either orientation. Only the first matching pair is used, and the three lists grow
          // together, so index i refers to the same face in each.
          if (Math.Abs(hostpair[0].normal.Dot(normal)) > 0.8)
          {
            planes.Add(hostpair[0]);
            moveVectors.Add(normal);
            // The distance between the pair's two face centres is the range the face is slid over.
            boundarylenghth.Add((hostpair[1].center - hostpair[0].center).Length());
            break;
          }
        }
      }
      sketch_object.candidatePlaneNormals = plane_normals;

      if (plane_normals.Length > 1)
      {
        System.Console.Write("multiple candidate orientations: #sketch " + this.meshSketchObjects.IndexOf(sketch_object) + ": (");
        foreach (var o in canvas_dirs)
        {
          System.Console.Write(o + " ");
        }
        System.Console.WriteLine(")");
      }

      // move the planes in three directions to find all candidate planes
      sketch_object.candidatePlanes.Clear();
      sketch_object.candidatePlaneGroups.Clear();

      {
        int i = 0;
        foreach (var plane in planes)// the plane normal
        {
          var candid_plane = new List<Plane>();
          Vector3d moveVector = moveVectors[i];
          Vector3d center = plane.center;

          // The candidate normal is the move vector or its opposite, whichever lies on the same
          // side as the room face's normal.
          Vector3d faceNormal = (moveVector.Dot(plane.normal) > 0) ? moveVector : (Vector3d.zero - moveVector);//computing the plane normal

          double wholeLength = boundarylenghth[i];

          // With 15 samples over a distance of 3, each step is 0.2, and step s lies (s + 1) · 0.2
          // from the start, reaching 3.0 at the last step.
          double sampleLength = wholeLength / num_samples;
          
          for (int s = 0; s < num_samples; s++)
          {
            Vector3d transVector = sampleLength * moveVector; // the direction to move, not the length
            Vector3d sampleCenter = center + (s + 1) * transVector;  //the face's place after the move below

            Matrix4d translate = Matrix4d.TranslationMatrix(transVector);

            // The room face itself moves by one step each time, so positions accumulate.
            // sampleCenter tracks the same cumulative offset, and the 2D projection is refreshed
            // for the fit test.
            plane.Transform(translate);
            Camera.Compute2D(plane);

            if (IsAGoodCandidatePlane(sketch_object, plane))
            {
              Plane candidatePlane = new Plane(plane, sampleCenter, faceNormal);
              candidatePlane.hostSketch = sketch_object;

              candidatePlane.Scale(0.6f);
              if (candidatePlane.normal.z < 0.1)
                candidatePlane.MakeGroundTouching();

              Utils.ComputeVanishingColor(candidatePlane);
              
              if (TryBindPlaneToSketch(candidatePlane, sketch_object))
              {
                candid_plane.Add(candidatePlane);
              }
            }
          }
          
          // move the plane back
          Matrix4d moveback = Matrix4d.TranslationMatrix(center - plane.center);
          // The shared viewRoomBox face was moved in place, so it is translated back to its
          // starting centre and reprojected; without this the room box would stay displaced for
          // later calls.
          plane.Transform(moveback);
          Camera.Compute2D(plane);
          i++;
        }

        // Contact-based candidates are added after the slide sampling, and the count check below
        // covers both kinds.
        this.SampleSketchContactPlanes(sketch_object);

        // sidebar: test whether at least one valid plane is found
        if (sketch_object.candidatePlanes.Count < 1)
        {
          System.Console.WriteLine("error: no candidate planes found! @sketch #" + this.meshSketchObjects.IndexOf(sketch_object));
        }
      }
    }
   
    #endregion

 

    #endregion
  }
}

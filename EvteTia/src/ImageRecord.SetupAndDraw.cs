/*
 * Holds the sketching and geometry state for one loaded image and renders it with OpenGL. The
 * constructor stores the view, canvas, sketch images and texture ids, then sets up sketch points,
 * the camera and trackball transforms. The binding methods project planar faces into image space
 * through the camera and compute image texture coordinates, so that faces sample the canvas or
 * loaded-canvas texture. Host-plane triangles are first refined by midpoint subdivision. Draw runs
 * four passes in a fixed order: clear, background canvas, 2D overlays in canvas-pixel coordinates,
 * and then the 3D scene, which is skipped until the camera is calibrated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;

using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;

using Tao.OpenGl;
using Plane = EvteTia.Plane;
using Utils = EvteTia.Utils;
using V3 = MyGeometry.Vector3d;
using V2 = MyGeometry.Vector2d;
using SM3 = MyGeometry.Matrix3d;
using Matrix4d = MyGeometry.Matrix4d;
using Mesh = MyGeometry.Mesh;
using Trackball = MyGeometry.Trackball;
namespace EvteTia
{
    /// <summary>
    /// Operations are all in OpenGL coordinates
    /// </summary>
    public partial class ImageRecord : IDisposable
    {
        //appearabce
        public bool ShowSketches = true;
        public bool EnableAutoGrouping = true;
        public bool EnableStrokeRectification = true;
        public bool UsePostOptim = true;
        /// <summary>
        /// Consulted only inside the ShowSketches branch, so it has no effect while ShowSketches is
        /// false.
        /// </summary>
        public bool ShowPainting = true;
        

        /// <summary>
        /// Uniform x/y zoom applied after the GlTrans pan in both DrawCanvas2d and DrawScene2d, so
        /// the background and the 2D overlays zoom together.
        /// </summary>
        double glScale = 1.0f;
        /// <summary>
        /// Divided by the view-to-canvas fit ratio in the constructor, so it is expressed in canvas
        /// pixels rather than screen pixels.
        /// </summary>
        float drawingRadius = 8f;
        public float SelectionRadius = 16f;

        List<SketchContact> sketchContacts = new List<SketchContact>();
        public List<ImageRecord> GuestImageRecords = new List<ImageRecord>();
        public List<ElementalGeometry> geometryObjects = new List<ElementalGeometry>();
      
    
        public List<ElementalGeometry> selectedGeometryObjects = new List<ElementalGeometry>();

        float penBrushSize = 1.0f;
        Color brushColor = Color.Black, paintColor = Color.Violet;
        List<MeshStroke> strokeStack = new List<MeshStroke>();
        List<SketchHinge> sketchHingleRelations = new List<SketchHinge>();
     
        List<SketchParallelRelation> parallelRelations = new List<SketchParallelRelation>();

        /// <summary>
        /// Iterated by both hosting-plane binding methods; an entry that is a Plane with a
        /// drawingCanvas is replaced by that canvas when binding.
        /// </summary>
        List<Plane> allHostingPlanes = new List<Plane>();
        List<PlanarShape3> allConvexHulls = new List<PlanarShape3>();
        //meshgeometry start here
        List<StrokePoint> allFixedPoint = new List<StrokePoint>();
        public List<MeshSketchObject> selectedSketchObjects = new List<MeshSketchObject>();
        public List<MeshSketchObject> meshSketchObjects = new List<MeshSketchObject>();
        public List<MeshSketchObject> problematicSketchObjects = new List<MeshSketchObject>();
        public List<MeshStroke> selectedStrokes = new List<MeshStroke>();
        public List<MeshStroke> meshStrokes = new List<MeshStroke>();
        List<V3> currSelectedPolygonVertices= new List<V3>();
        public List<List<List<int>>> candidateGroups = new List<List<List<int>>>();
        List<double> currStrokeSpeeds = new List<double>();
        Matrix4d modelTransformation = Matrix4d.IdentityMatrix();
        V3 currTransCenter = new V3();
        double strokeLengthLimit = 1.0d;
        List<Point3> geometryPoints_ = new List<Point3>();
        public List<Polygon2> allPolygon2s_ = new List<Polygon2>();
        public string sketch2DnameAuto = "", sketch3DnameAuto = "";
        public string sketch3Dname = "";
        Matrix4d viewMatrix = Matrix4d.IdentityMatrix(), resetMatrix = Matrix4d.IdentityMatrix();
        /// <summary>
        /// candViewMatrix is transposed before glMultMatrixd in DrawScene3d, because OpenGL reads
        /// the 16-element array in column-major order.
        /// </summary>
        Matrix4d invViewMatrix = Matrix4d.IdentityMatrix(), candViewMatrix = Matrix4d.IdentityMatrix();

        /// <summary>
        /// When false, DrawCanvas2d returns early and only the background image is hidden; the 2D
        /// overlays and the 3D scene still draw.
        /// </summary>
        public bool showBackground = true;
        int currRotationAxis = 2, currTranslationAxis = -1;
        V3 lastCubePosition = new V3();
        V3 sketchCenter = new V3();
        V3 transformToolCenter = new V3();

        public bool enumerate = true, drawNewPlane = true;

        public List<V3> testLines = new List<V3>();



        List<MeshSketchObject> activeSketchedObjects = new List<MeshSketchObject>();

        /// <summary>
        /// In DrawScene3d, true draws strokes as textured triangle meshes and false draws them as
        /// plain black lines at SketchView.StrokeSize.
        /// </summary>
        bool needOptimForView=true,useSketchTexture=true;
        V2[] refAxes = new V2[6];
        private V2[] xyVPs = new V2[2];


        /// <summary>
        /// For ploting stroke fixes
        /// for porducing result in the CHI paper.
        /// </summary>
        List<MeshStroke> currEraseStrokes = new List<MeshStroke>();
        List<MeshStroke> paintMeshStrokes = new List<MeshStroke>();
        public int nameIndex = 1;

        List<PlanarShape3> highlightsFaces = new List<PlanarShape3>();


        Matrix4d meshT = Matrix4d.IdentityMatrix();

        //for test
        public double max_rotate_angle = 0.5 * Math.PI;
        public double rotate_range = 100.0;
        public double rotate_ratio_per_tick = 0.01;
        public double max_rotate_angle_per_tick = (Math.PI / 180.0);
        public double min_rotate_angle_per_tick = (Math.PI / 180.0) * 0.01;
        public double left_rotate_angle = (Math.PI / 180.0) * 30.0;
        public double right_rotate_angle = (Math.PI / 180.0) * 30.0;
        public int rot_dir = 1;
        public V2 mouseDownPos = new V2();
        bool ambiguityHint=true;
        Stack<String> operationStack = new Stack<String>();
        V2 lastEffectiveMousePos = new V2();
        double min_stroke_length = 12;
      
        /// <summary>
        /// Folding surfaces whose planar elements are also textured by
        /// BindTextureToTriangleFace(uint); a null list is tolerated there.
        /// </summary>
        List<FoldingPlanar> surfaces=new List<FoldingPlanar>();
        List<Cuboid> offsetSurfaces = new List<Cuboid>();
        public ImageRecord(SketchView view, Image<Bgr, byte> canvas,
            Image<Gray, byte> sketch, uint canvasTxtId, uint sketchTxtId)
        {
           
            this.parentView = view;
            this. Canvas = canvas;
            this.Sketch = sketch;
            this.CanvasTextureId = canvasTxtId;
            this.SketchTextureId = sketchTxtId;

            // Canvas and Sketch must already be assigned, because these setup calls follow them
            // and InitTransform reads the Canvas size.
            ComputeSketchPoints();  
            CreateCamera();
            InitTransform();
            this.ezSketcher = new EZSketching(Canvas);
            // The local ratio fits the canvas inside the view. For example, an 800x600 view and a
            // 1600x1200 canvas give min(0.5, 0.5) = 0.5, so drawingRadius becomes 8 / 0.5 = 16
            // canvas pixels.
            float scaleRatio = Math.Min((float)parentView.Width / Canvas.Width,
                  (float)parentView.Height / Canvas.Height);
            this.drawingRadius = this.drawingRadius / scaleRatio;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Prepares texture faces of reference geometry to sample the canvas image. A null geometry
        /// or null face is skipped, and a face that already has 2D points keeps them instead of
        /// being reprojected.
        /// </summary>
        private void BindTexturesToRefGeometry(ElementalGeometry geo)
        {
            if (geo == null) return;
            Image<Bgr, byte> finalCanvas = Canvas;
            foreach (PlanarShape3 face in geo.textureFaces)
            {
                if (face != null)
                {
                    if (face.points2 == null)
                        Camera.Compute2D(face);
                    face.ComputeImageTextureCoord(
                        finalCanvas.Width, finalCanvas.Height);
                    face.textureId = this.CanvasTextureId;
                }
            }
        }
        /// <summary>
        /// Binds the loaded-canvas texture to every hosting plane (or its drawing canvas). It then
        /// binds the same texture to host-plane triangles, stroke geometry and folding surfaces
        /// through BindTextureToTriangleFace.
        /// </summary>
        public void BindTexturesToSketchDrawingCanvases_loadCanvas()
        {
            foreach (PlanarShape3 face in allHostingPlanes)
            {
                PlanarShape3 thisFace = face;
                if(face is Plane)
                {
                    Plane p=face as Plane;
                    if (p.drawingCanvas != null)
                        thisFace = p.drawingCanvas;
                }
               
                BindTextureToFace(thisFace,
                    SketchView.loadCanvasTexutreId);
            }
            BindTextureToTriangleFace(
                SketchView.loadCanvasTexutreId);
        }
        /// <summary>
        /// Same hosting-plane loop as the loaded-canvas variant, but it uses this record's
        /// CanvasTextureId and leaves triangle faces and stroke geometry untouched.
        /// </summary>
        private void BindTexturesToSketchDrawingCanvases()
        {
            foreach (PlanarShape3 face in allHostingPlanes)
            {
                PlanarShape3 thisFace = face;
                if (face is Plane)
                {
                    Plane p = face as Plane;
                    if (p.drawingCanvas != null)
                        thisFace = p.drawingCanvas;
                }

                BindTextureToFace(thisFace,
                    CanvasTextureId);
            }
            
        }
        /// <summary>
        /// Projects the face to 2D only if it has no 2D points yet, computes texture coordinates
        /// against the canvas size and marks the face closed; a null face is ignored.
        /// </summary>
        private void BindTextureToFace(PlanarShape3 face, uint textureId)
        {
            if (face == null) return;

                if (face.points2 == null)
                    Camera.Compute2D(face);
                face.ComputeImageTextureCoord(
                    Canvas.Width, Canvas.Height);
                face.textureId = textureId;
                face.isClosed = true;
           
        }
        /// <summary>
        /// For each sketch object, it textures the host-plane triangles first and then every planar
        /// element of each stroke's folding geometry; strokes with null geometry are skipped. The
        /// shared surfaces list is processed last.
        /// </summary>
        private void BindTextureToTriangleFace(uint textureId)
        {
            foreach (MeshSketchObject msobj in meshSketchObjects)
            {
                BindTextureToTriangleFace(msobj,textureId);

                foreach (MeshStroke mesks in msobj.strokes)
                {
                    if (mesks.geometry != null)
                    {
                        foreach (FoldingPlanar planerGeo in mesks.geometry)
                        {
                            foreach (PlanarShape3 planarSurface in planerGeo.planarElements)
                            {
                                BindTextureToFace(planarSurface, textureId);
                            }
                        }
                    }
                }
            }

            if (surfaces != null)
            {
                foreach (FoldingPlanar fplanar in surfaces)
                {
                    foreach (PlanarShape3 planarSurface in fplanar.planarElements)
                    {
                        BindTextureToFace(planarSurface, textureId);
                    }
                }
            }
        }
       
        /// <summary>
        /// Refines the host plane's triangles by midpoint subdivision before binding. Each pass
        /// splits every triangle into four, so the level is chosen from the current count: above
        /// 300 gives no pass, 81 to 300 gives one pass, and 80 or fewer gives two. For example, 50
        /// triangles become 200 and then 800, while 100 become 400.
        /// </summary>
        private void BindTextureToTriangleFace(MeshSketchObject msobj, uint textureId)
        {
            int tess = 2;
            // Nothing is done for objects without a host plane or whose host plane lacks a drawing
            // canvas.
            if (msobj.hostPlane == null||
                msobj.hostPlane.drawingCanvas == null)
                return;
            
                Plane hostPlane = msobj.hostPlane;
                if(hostPlane.triangleFaces == null)
                    TrianglePolygon(msobj, false);
                if (hostPlane.triangleFaces.Count > 300)
                    tess = 0;
                else if (hostPlane.triangleFaces.Count > 80)
                    tess = 1;
                double coarsePlaneArea = hostPlane.GetArea();
                for (int i = 0; i < tess; i++)
                {
                    // The count is captured first, so each pass removes exactly the triangles
                    // present at its start from the front and appends their children at the back.
                    // Children added during the pass are not split again in that pass.
                    int pcnt = hostPlane.triangleFaces.Count;
                    for (int j = 0; j < pcnt; j++)
                    {
                        // Because the list is rewritten in place, a later call starts from the
                        // already refined triangles; the count thresholds stop refinement once the
                        // count exceeds 300.
                        PlanarShape3 tri = hostPlane.triangleFaces[0];
                        hostPlane.triangleFaces.RemoveAt(0);
                        V3 p0 = tri.points[0].pos;
                        V3 p1 = tri.points[1].pos;
                        V3 p2 = tri.points[2].pos;
                        // Edge midpoints: ap0 lies on p0-p1, ap1 on p1-p2 and ap2 on p2-p0. The
                        // four children below keep the parent's vertex winding, which is the three
                        // corner triangles plus the centre one.
                        V3 ap0 = (p0 + p1) / 2;
                        V3 ap1 = (p1 + p2) / 2;
                        V3 ap2 = (p2 + p0) / 2;
                        PlanarShape3 tp = new PlanarShape3(
                            new Point3(p0), new Point3(ap0), new Point3(ap2));
                        hostPlane.triangleFaces.Add(tp);

                        tp = new PlanarShape3(
                            new Point3(ap0), new Point3(p1), new Point3(ap1));
                        hostPlane.triangleFaces.Add(tp);


                        tp = new PlanarShape3(
                            new Point3(ap0), new Point3(ap1), new Point3(ap2));
                        hostPlane.triangleFaces.Add(tp);


                        tp = new PlanarShape3(
                            new Point3(ap2), new Point3(ap1), new Point3(p2));
                        hostPlane.triangleFaces.Add(tp);
                    }
                }
                // The new triangles have no 2D points, so every triangle is projected here
                // unconditionally before texture coordinates are computed from the canvas size.
                foreach (PlanarShape3 tri in hostPlane.triangleFaces)
                {
                    RectifyPlaneNormalsToEyepos(tri);
                   
                    Camera.Compute2D(tri);
                    tri.ComputeImageTextureCoord(
                        Canvas.Width, Canvas.Height);
                    tri.textureId = textureId;
                    tri.isClosed = true;
                }
        }
        /// <summary>
        /// Unlike ComputeVisibleFaces, this does no occlusion test: every planar element gets 2D
        /// points if missing and becomes a texture face.
        /// </summary>
        private void ComputeFoldingPlanarVisibleFaces(FoldingPlanar fplanar)
        {
            foreach (PlanarShape3 face in fplanar.planarElements)
            {
                if (face.points2 == null)
                    Camera.Compute2D(face);
            }
            fplanar.textureFaces = fplanar.planarElements;

        }
        /// <summary>
        /// Keeps the faces whose centre is not hidden by another face of the same geometry. It
        /// leaves textureFaces unchanged when the camera is uncalibrated. Only the centre is
        /// tested, so a partly covered face counts as visible.
        /// </summary>
        private void ComputeVisibleFaces(ElementalGeometry geometry)
        {

            VPCamera cam = Camera;
            if (!cam.calibrated)
                return;

            List<PlanarShape3> visibleFaces = new List<PlanarShape3>();
            foreach (PlanarShape3 face in geometry.planarElements)
            {
                bool visible = true;
                V3 center = face.center;
                // The centre's projection is compared against each other face's 2D polygon; only
                // faces whose outline covers that image point can occlude it.
                V3 projCenter = cam.Project(
                    center.x, center.y, center.z);
                V2 pc2D = projCenter.ToVector2d();

                foreach (PlanarShape3 face2 in geometry.planarElements)
                {
                    if (face2 != face)
                    {
                        if (face2.points2 == null)
                            Camera.Compute2D(face2);
                        if (Utils.PointInPoly(pc2D, face2.points2))
                        {
                            V3 A = cam.EyePos;
                            V3 O = center;
                            V3 C = face2.center;
                            V3 n = face2.normal;
                            // Intersects the line O + t(A - O) from the face centre toward the eye
                            // with face2's plane. For example, with O = (0,0,0), A = (0,0,10), C =
                            // (0,0,4) and n = (0,0,1), t = 4/10 = 0.4, so the hit lies between
                            // face and eye. With C = (0,0,-2), t = -0.2, which is behind the face.
                            // If the ray is parallel to the plane, the division yields an infinity
                            // or NaN, both comparisons fail and the face stays visible.
                            double t = (C-O).Dot(n)/(A-O).Dot(n);
                            if (t < 1 && t > 0)//means point is occluded
                            {
                                visible = false;
                                break;
                            }
                        }
                    }
                }
                if (visible)
                {
                    visibleFaces.Add(face);
                }
            }
            geometry.textureFaces = visibleFaces.ToArray();
        }

        /// <summary>
        /// The trackball is bounded to the canvas size, and the transforms start at identity.
        /// scaleRatio takes the shorter canvas side, for example 1200 for a 1600x1200 canvas.
        /// </summary>
        private void InitTransform()
        {
            arcBall = new Trackball(100, 100);
            arcBall.SetBounds(Canvas.Width, Canvas.Height);
            currTransformation = Matrix4d.IdentityMatrix();
            prevTransformation = Matrix4d.IdentityMatrix();
            scaleRatio = Canvas.Width > Canvas.Height ? Canvas.Height : Canvas.Width;
        }

        public void RenameFiles()
        {
        }


      

        #region draw functions

        /// <summary>
        /// The order matters: the background is drawn with depth testing off, 2D overlays go on top
        /// of it, and the 3D pass is drawn last over both.
        /// </summary>
        public void Draw()
        {
            GlClearScreen();
            DrawCanvas2d(SketchView.Opacity);
            DrawScene2d();
            DrawScene3d();
        }

     

        /// <summary>
        /// Turns off depth, blending, lighting and related states so every frame starts from a
        /// known state, then clears to opaque-looking white with zero alpha and depth 1.
        /// </summary>
        void GlClearScreen()
        {
            Gl.glDisable(Gl.GL_DITHER);
            Gl.glDisable(Gl.GL_BLEND);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glDisable(Gl.GL_NORMALIZE);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_COLOR_MATERIAL);
            Gl.glClearColor(1.0f, 1.0f, 1.0f, 0.0f);
            Gl.glClearDepth(1.0f);
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
        }

        /// <summary>
        /// Draws the background image with alpha blending at the given opacity, or returns if there
        /// is no canvas or the background is hidden.
        /// </summary>
        void DrawCanvas2d(float opacity)
        {
            if (Canvas == null||!showBackground)
                return;
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            int width = Canvas.Width, height = Canvas.Height;
            Gl.glPushMatrix();
            // OpenGL's window origin is bottom-left, so this offset pins a canvas-sized viewport
            // to the top of the view. For example, a 900-pixel-high view and a 600-pixel canvas
            // give y = 300.
            Gl.glViewport(0, parentView.Height - height, width, height);
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            // Bottom and top are swapped so y grows downward, matching image row order; one unit
            // equals one canvas pixel.
            Glu.gluOrtho2D(0, width, height, 0);

            //camera viewport set up
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();
            Gl.glTranslated(GlTrans.x, GlTrans.y, 0);
            Gl.glScaled(glScale, glScale, 1);
            GLRenderer.DrawCanvas(width, height, CanvasTextureId, opacity);
            Gl.glPopMatrix();

            Gl.glPopMatrix();

            Gl.glDisable(Gl.GL_BLEND);
        }

        /// <summary>
        /// Uses the same viewport, flipped orthographic projection, pan and zoom as DrawCanvas2d,
        /// so calibration marks, sketch objects, paint strokes, highlights and light markers line
        /// up with image pixels.
        /// </summary>
        void DrawScene2d()
        {
            if (Canvas == null)
                return;
            int width = Canvas.Width, height = Canvas.Height;
            Gl.glPushMatrix();
            Gl.glViewport(0, parentView.Height - height, width, height);
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Glu.gluOrtho2D(0, width, height, 0);

            //camera viewport set up
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glPushMatrix();
            Gl.glTranslated(GlTrans.x, GlTrans.y, 0);
            Gl.glScaled(glScale, glScale, 1);
            if (ShowCalibratingStruct)
                DrawCalibratingStructs();


            DrawMeshSketchObjects2D(meshSketchObjects);
            DrawPaintStrokes();
            DrawHighlights2D();
            DrawLight();
            Gl.glPopMatrix();

            Gl.glPopMatrix();
        }

        /// <summary>
        /// Renders the 3D scene with the calibrated camera's projection and model-view matrices. It
        /// returns early if the camera is not calibrated, so none of the 3D content appears before
        /// calibration.
        /// </summary>
        void DrawScene3d()
        {
           
            if (!Camera.calibrated)
                return;
            GLRenderer.InitGlMaterialLights();
            int width = Canvas.Width, height = Canvas.Height;
            Gl.glViewport(0, parentView.Height - height, width, height);

            Matrix4d meshT = modelTransformation;
            // Conjugating by translations makes modelTransformation act about currTransCenter
            // rather than the origin.
            meshT = Matrix4d.TranslationMatrix(currTransCenter) * meshT
                    * Matrix4d.TranslationMatrix(new V3() - currTransCenter);
            Gl.glPushMatrix();
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();
            Gl.glLoadMatrixd(Camera.glprojMatrix);


            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            Gl.glLoadMatrixd(Camera.glmodelViewMatrix);
            if (mesh!=null)
            {
                Gl.glPushMatrix();
                Gl.glMultMatrixd(candViewMatrix.Transpose().ToArray());
                DrawTriMesh(this.mesh,Color.Tan);
                Gl.glPopMatrix();
            }
            // The first texture face is tinted green, the second red and the third blue, all at
            // alpha 60; any further faces keep the last colour, blue.
            if (ShowRoomBox && viewRoomBox != null)
            {
                int i = 0;
                Color sc = Color.Red;
                //get the right textureface
                foreach (PlanarShape3 psp in viewRoomBox.textureFaces)
                {
                    if (i == 1)
                        sc = Color.Red;
                    else if (i == 0)
                        sc = Color.Green;
                    else if (i == 2)
                        sc = Color.Blue;
                    psp.DrawBlended(sc, 60);
                    i++;
                }
            }
            Gl.glPushMatrix();
            Gl.glEnable(Gl.GL_POLYGON_SMOOTH);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            // Opaque mode turns on depth testing with GL_LESS and depth writes and turns blending
            // off, so the surface pass below resolves occlusion.
            if (!DrawTransparent)
            {
                Gl.glEnable(Gl.GL_DEPTH_TEST);
                Gl.glDisable(Gl.GL_BLEND);
                Gl.glDepthFunc(Gl.GL_LESS);
                Gl.glDepthMask(Gl.GL_TRUE);
            }
           
            
            // The display modes are exclusive and checked in priority order: textures, then cuboid
            // offsets, then geometry, then hosting planes, then convex hulls. Only the first
            // enabled mode draws.
            if (ShowTextures)
                DrawCanvasesTextured(Color.White);
            else if (showCuboid)
            {
                if (DrawTransparent)
                    DrawAllStrokeOffsetPolygonBlended(SketchView.ShadingColor);
                else
                    DrawAllStrokeOffsetPolygon(Color.FromArgb(240, 240, 240));
            }
            else if (ShowGeometry)
            {
                if(DrawTransparent)
                    DrawCanvasesBlended(SketchView.ShadingColor);
                else
                    DrawCanvasesShaded(Color.FromArgb(240,240,240));
            }
            else if (ShowHostingPlane)
            {
                if (DrawTransparent)
                    DrawHostingPlaneBlended(SketchView.ShadingColor);
                else
                    DrawHostingPlaneShaded(Color.FromArgb(240, 240, 240));
            }
            else if (ShowConvexHull)
            {
                DrawConvexHullShaded(Color.FromArgb(240, 240, 240));
            }


            // After opaque surfaces, depth writes stop and the test becomes GL_LEQUAL. Outlines
            // and strokes lying on a surface still pass the test, and they do not hide one
            // another.
            if (!DrawTransparent)
            {
                Gl.glDepthFunc(Gl.GL_LEQUAL);
                Gl.glDepthMask(Gl.GL_FALSE);
            }
              
            Gl.glEnable(Gl.GL_BLEND);
            if (ShowOutLines)
            {
                DrawAllPlanarCanvasOutlines(SketchView.PencilColor, 30);
            }

            // Sketch content is blended without writing depth; paint strokes are drawn before the
            // sketch strokes.
            if (ShowSketches)
            {
                Gl.glDepthMask(Gl.GL_FALSE);
                Gl.glEnable(Gl.GL_BLEND);
                if (ShowPainting)
                {
                    DrawAllPaintStrokesPointsTextured();
                }
                if (useSketchTexture)
                {
                    DrawAllSketchStrokeTriMesh3D();
                }
                else
                    DrawSketches3D(Color.Black, SketchView.StrokeSize, 100);
            }
                

            //these parts are for interactions only:

            if (showRotAxis && rotationAxisCoords != null)
                for (int i = 0; i < 3; i++)
                    GLRenderer.DrawRotationCircle3D(transformToolCenter,
                        i, rotationAxisCoords, false,viewMatrix.Inverse());

            // Each gizmo draws axes 0 to 2 and appears only when its flag is set and its
            // coordinate data is non-null.
            if (showTransAxis && translationAxisCoords != null)
                for (int i = 0; i < 3; i++)
                    GLRenderer.DrawTranslationAxis(transformToolCenter,
                        i, translationAxisCoords, false, false);

            if (showSceneAxis && sceneAxis != null)
                for (int i = 0; i < 3; i++)
                    GLRenderer.DrawTranslationAxis(new V3(), i, sceneAxis,false, false);

            DrawHighlights3D();
            Gl.glDisable(Gl.GL_LINE_SMOOTH);
            Gl.glDisable(Gl.GL_POLYGON_SMOOTH);
            Gl.glDisable(Gl.GL_BLEND);
            // Depth writes are restored because glClear honours the depth mask, so the next
            // frame's depth clear would otherwise have no effect.
            Gl.glDepthMask(Gl.GL_TRUE);

            Gl.glPopMatrix();

            Gl.glPopMatrix();
        }

        /// <summary>
        /// Draws a flat-coloured triangle mesh and then a black wireframe over it. FaceIndex holds
        /// vertex triplets and VertexPos holds x, y, z per vertex, so vertex k sits at
        /// VertexPos[3k..3k+2]. For example, face (4, 7, 2) reads vertex 4 from entries 12 to 14.
        /// </summary>
        public void DrawTriMesh(Mesh mesh, Color c)
        {
            int enable = 0;
            int samples = 0;
            Gl.glPushAttrib(Gl.GL_COLOR_BUFFER_BIT);

            // The sample count selects the anti-aliasing path. Without a multisample buffer,
            // polygon smoothing with blending is used and depth writes are turned off; otherwise
            // multisampling is enabled.
            Gl.glGetIntegerv(Gl.GL_SAMPLE_BUFFERS, out enable);
            Gl.glGetIntegerv(Gl.GL_SAMPLES, out samples);

            // Zero samples means no multisample buffer, so polygon smoothing with blending is used
            // instead.
            if (samples == 0)
            {
                Gl.glEnable(Gl.GL_DEPTH_TEST);
                Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
                Gl.glEnable(Gl.GL_POLYGON_SMOOTH);

                Gl.glHint(Gl.GL_POLYGON_SMOOTH_HINT, Gl.GL_NICEST);
                Gl.glHint(Gl.GL_LINE_SMOOTH_HINT, Gl.GL_NICEST);

                Gl.glEnable(Gl.GL_BLEND);
                Gl.glBlendEquation(Gl.GL_FUNC_ADD);
                Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
                Gl.glShadeModel(Gl.GL_SMOOTH);
                Gl.glDepthMask(Gl.GL_FALSE);
            }
            else
            {
                Gl.glEnable(Gl.GL_MULTISAMPLE);
                Gl.glHint(Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Gl.GL_NICEST);
                Gl.glEnable(Gl.GL_SAMPLE_ALPHA_TO_ONE);
            }
            for (int i = 0; i < mesh.FaceIndex.Length; i += 3)
            {
                int s = mesh.FaceIndex[i];
                int t = mesh.FaceIndex[i + 1];
                int u = mesh.FaceIndex[i + 2];
                V3 v1 = new V3(mesh.VertexPos[s * 3], mesh.VertexPos[s * 3 + 1], mesh.VertexPos[s * 3 + 2]);
                V3 v2 = new V3(mesh.VertexPos[t * 3], mesh.VertexPos[t * 3 + 1], mesh.VertexPos[t * 3 + 2]);
                V3 v3 = new V3(mesh.VertexPos[u * 3], mesh.VertexPos[u * 3 + 1], mesh.VertexPos[u * 3 + 2]);
                Gl.glColor4ub(c.R, c.G, c.B, 255);
                Gl.glBegin(Gl.GL_POLYGON);
                Gl.glVertex3d(v1.x, v1.y, v1.z);
                Gl.glVertex3d(v2.x, v2.y, v2.z);
                Gl.glVertex3d(v3.x, v3.y, v3.z);
                Gl.glEnd();
            }

            Gl.glColor3b(0, 0, 0);
            // Each triangle contributes its three edges as separate line pairs, so an edge shared
            // by two triangles is drawn twice.
            Gl.glBegin(Gl.GL_LINES);
            for (int i = 0; i < mesh.FaceIndex.Length; i += 3)
            {
                int s = mesh.FaceIndex[i];
                int t = mesh.FaceIndex[i + 1];
                int u = mesh.FaceIndex[i + 2];
                V3 v1 = new V3(mesh.VertexPos[s * 3], mesh.VertexPos[s * 3 + 1], mesh.VertexPos[s * 3 + 2]);
                V3 v2 = new V3(mesh.VertexPos[t * 3], mesh.VertexPos[t * 3 + 1], mesh.VertexPos[t * 3 + 2]);
                V3 v3 = new V3(mesh.VertexPos[u * 3], mesh.VertexPos[u * 3 + 1], mesh.VertexPos[u * 3 + 2]);
                Gl.glVertex3d(v1.x, v1.y, v1.z);
                Gl.glVertex3d(v2.x, v2.y, v2.z);

                Gl.glVertex3d(v2.x, v2.y, v2.z);
                Gl.glVertex3d(v3.x, v3.y, v3.z);

                Gl.glVertex3d(v3.x, v3.y, v3.z);
                Gl.glVertex3d(v1.x, v1.y, v1.z);
            }
            Gl.glEnd();

            // The states changed above are undone for the path taken, and the popped attribute
            // group restores the colour-buffer settings saved at entry.
            if (samples == 0)
            {
                Gl.glDisable(Gl.GL_BLEND);
                Gl.glDisable(Gl.GL_POLYGON_SMOOTH);
                Gl.glDepthMask(Gl.GL_TRUE);
                Gl.glDisable(Gl.GL_DEPTH_TEST);
            }
            else
            {
                Gl.glDisable(Gl.GL_MULTISAMPLE);
            }
            Gl.glPopAttrib();
        }
        /// <summary>
        /// Projects each light position through the camera into canvas coordinates and marks it
        /// with a small yellow circle. It is called from the 2D pass, so the marker follows the pan
        /// and zoom.
        /// </summary>
        void DrawLight()
        {
            for (int i = 0; i < GLRenderer.lightPositions.Count; i++)
            {
                V3 actualPos = new V3(
                   GLRenderer.lightPositions[i][0],
                   GLRenderer.lightPositions[i][1],
                   GLRenderer.lightPositions[i][2]);
                V3 canvasPos = Camera.Project(
                    actualPos.x, actualPos.y, actualPos.z);
                GLRenderer.DrawCircle2(canvasPos.ToVector2d(),
                    Color.Yellow, 0.2f);
            }
        }

        /// <summary>
        /// Draws the camera's calibration overlay: line segments, xy calibrators with their
        /// endpoints, the origin point in gold, the three axis points in the first three ColorMall
        /// colours, and crosses at Camera.vx (red) and Camera.vy (green). Any current selection is
        /// drawn in gold.
        /// </summary>
        void DrawCalibratingStructs()
        {
            if (Camera == null)
                return;
            foreach (LineSegment2 ls in Camera.lineSegments)
            {
                GLRenderer.DrawLineSegment(ls.u.pos, ls.v.pos, ls.color, 2.0f);
            }
            foreach (LineSegment2 xyls in Camera.xycalibrators)
            {
                GLRenderer.DrawLineSegment(xyls.u.pos, xyls.v.pos, xyls.color, 2.0f);
            }
            foreach (LineSegment2 xyls in Camera.xycalibrators)
            {
                GLRenderer.DrawPoint2D(xyls.u.pos, 10, xyls.color);
                GLRenderer.DrawPoint2D(xyls.v.pos, 10, xyls.color);
            }
            GLRenderer.DrawPoint2D(Camera.o.pos, 10, Color.Gold);
            GLRenderer.DrawPoint2D(Camera.x.pos, 7, Utils.ColorMall[0]);
            GLRenderer.DrawPoint2D(Camera.y.pos, 7, Utils.ColorMall[1]);
            GLRenderer.DrawPoint2D(Camera.z.pos, 7, Utils.ColorMall[2]);

            if (selectedPoint2 != null)
                GLRenderer.DrawPoint2D(selectedPoint2.pos, 10, Color.Gold);
            if (selectedSegment2 != null)
                GLRenderer.DrawLineSegment(
                    selectedSegment2.u.pos, selectedSegment2.v.pos, Color.Gold, 2.0f);



            GLRenderer.DrawCross2D(Camera.vx, 4, Color.Red);
            GLRenderer.DrawCross2D(Camera.vy, 4, Color.Green);
        }
        /// <summary>
        /// Draws each geometry's texture faces in 2D with the face's own texture id, skipping
        /// objects whose category is "wall_1", "wall_2" or "ground".
        /// </summary>
        void DrawTexturedGeometryList2D()
        {
            foreach (ElementalGeometry geo in geometryObjects)
            {
                if (geo.categoryName_ == "wall_1" ||
                    geo.categoryName_ == "wall_2" ||
                    geo.categoryName_ == "ground")
                    continue;
                foreach (PlanarShape3 pShape in geo.textureFaces)
                {
                    GLRenderer.DrawTexturedPlanar2d(pShape, Color.White, pShape.textureId);
                }
            }
        }

        /// <summary>
        /// The 3D counterpart draws the texture faces of every geometry object, with no category
        /// filtering.
        /// </summary>
        void DrawRefGeometryList3D()
        {
            foreach (ElementalGeometry geo in geometryObjects)
            {
               
                foreach (PlanarShape3 pShape in geo.textureFaces)
                {
                    GLRenderer.DrawTexturedPlanar3d(pShape, Color.White, pShape.textureId);
                }
            }
        }
      #endregion
    }
}

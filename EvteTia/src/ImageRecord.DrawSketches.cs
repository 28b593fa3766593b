/*
 * Renders the sketch data held by ImageRecord through Tao OpenGL calls: stroke meshes in 2D and
 * 3D, host planes and canvases in plain, blended, shaded, textured and outlined styles, offset
 * polygon cuboids, and then highlight overlays for selections, connectors and transform tools.
 * Most methods walk meshSketchObjects, reach each object's hostPlane and strokes, and either issue
 * GL primitives directly or hand off to those objects' own Draw methods. Many methods switch GL
 * state on before their loop, such as polygon offset, lighting, blending or multisampling, and
 * switch it off afterwards, so the pairing inside each method matters to every later draw.
 * SortCanvases writes a depth into each hosting plane and sorts allHostingPlanes, and any method
 * that walks that list afterwards sees the sorted order.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System;
using Tao.OpenGl;

using MyGeometry;

using System.Collections.Generic;
using System.Windows;

namespace EvteTia
{
	/// <summary>
	/// All the drawing functions used for display
	/// </summary>
    public partial class ImageRecord
    {
        #region Draw per-stroke geometry

        /// <summary>
        /// Draws each given sketch object in 2D, with a colour chosen by the current mode. In the
        /// two selection modes, grouped objects take consecutive palette colours: the first grouped
        /// object gets ColorMall[0], the second ColorMall[1], and so on, while ungrouped objects
        /// keep the stroke colour. Connector editing or the regression-line display resets every
        /// object to the stroke colour, whatever the selection mode picked.
        /// </summary>
        void DrawMeshSketchObjects2D(List<MeshSketchObject> sketchObjects)
        {
            // Returning here also skips the textured path below, so hidden sketches draw nothing
            // at all.
            if (!ShowSketches)
            {
                return;
            }
            // With sketch textures on, the given list is not used: every stroke in
            // meshSketchObjects is drawn as a triangle mesh, and DrawAllSketchStrokeTriMesh2D
            // picks its own colours.
            if (useSketchTexture)
            {
                DrawAllSketchStrokeTriMesh2D();
                return;
            }
            // bboxInd advances only for grouped objects, so ungrouped objects in between do not
            // use up palette entries.
            int bboxInd = 0;
            Color cc;
            foreach (MeshSketchObject sketchObj in sketchObjects)
            {
                cc = SketchView.StrokeColor;
                if (parentView.CurrentMode == SketchView.EnumOperationMode.SelectSketchObject ||
                    parentView.CurrentMode == SketchView.EnumOperationMode.SelectStroke)
                {
                    if (sketchObj.grouped)
                    {
                        // The modulo wraps the index, so with more groups than palette entries the
                        // colours repeat from the start.
                        cc = Utils.ColorMall[bboxInd++ % Utils.ColorMall.Length];
                    }
                }
                if (parentView.CurrentMode == SketchView.EnumOperationMode.EditConnectors
                    || ShowRegressionLines
                    )
                {
                    cc = SketchView.StrokeColor;
                }
                sketchObj.Draw2D(cc, SketchView.StrokeSize);
            }

        }

        /// <summary>
        /// Fills every host plane and every planar element of the reference geometry. Polygon
        /// offset pushes the filled faces back in depth, so lines and strokes at the same depth
        /// still draw on top of them. The colour argument only sets the specular material.
        /// </summary>
        void DrawAllPlanes(Color c)
        {
            Gl.glPolygonOffset(5.0f, 30.0f);
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            // Byte channels are scaled to 0..1 floats: R=255 gives 1.0 and R=128 gives about
            // 0.502. Alpha is fixed at 1.
            float[] planeSpcularColor = { c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 1.0f };
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_SPECULAR, planeSpcularColor);

            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane != null)
                    meshSketchObj.hostPlane.Draw();
            }
            if (refGeometry != null)
            {
                foreach (PlanarShape3 planar in refGeometry.planarElements)
                {
                    planar.Draw();
                }
            }
            // Only the offset is switched off. The fill polygon mode set above stays in force for
            // later calls.
            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
        }

        /// <summary>
        /// Draws every 3D stroke on a host plane as black triangles, two per quad of its face index
        /// list, and takes each quad's alpha from the matching stroke point's opacity. The colour
        /// buffer attributes are pushed first and popped at the end, so the blend settings made
        /// here do not outlast the call. One of two antialiasing set-ups is chosen from the
        /// context's sample count, and the matching one is undone after drawing.
        /// </summary>
        void DrawAllSketchMeshShaded()
        {

            Gl.glPushAttrib(Gl.GL_COLOR_BUFFER_BIT);

            #region draw sketch style

            // GL_SAMPLES is 0 when the context has no multisample buffer. Comparing it against
            // GL_FALSE, which is 0, selects the smoothing fallback.
            int sampleBuffers = 0, samples = 0;
            Gl.glGetIntegerv(Gl.GL_SAMPLE_BUFFERS, out sampleBuffers);
            Gl.glGetIntegerv(Gl.GL_SAMPLES, out samples);

            // Without multisampling, antialiasing relies on polygon and line smoothing with
            // saturate-alpha blending. Culling, the depth test and depth writes are turned off so
            // that overlapping smoothed triangles blend together instead of hiding each other.
            if (samples == Gl.GL_FALSE)
            {
                Gl.glDisable(Gl.GL_CULL_FACE);
                Gl.glDisable(Gl.GL_DEPTH_TEST);
                Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

                Gl.glEnable(Gl.GL_POLYGON_SMOOTH);
                Gl.glEnable(Gl.GL_LINE_SMOOTH);

                Gl.glHint(Gl.GL_POLYGON_SMOOTH_HINT, Gl.GL_NICEST);
                Gl.glHint(Gl.GL_LINE_SMOOTH_HINT, Gl.GL_NICEST);

                Gl.glEnable(Gl.GL_BLEND);
                Gl.glBlendFunc(Gl.GL_SRC_ALPHA_SATURATE, Gl.GL_ONE_MINUS_SRC_ALPHA);

                Gl.glShadeModel(Gl.GL_SMOOTH);

                // Depth writes are switched back on in the matching branch after drawing. If that
                // step is dropped, later geometry stops writing depth.
                Gl.glDepthMask(Gl.GL_FALSE);
            }
            else
            {
                // With multisample buffers, MSAA replaces the smoothing path, and
                // GL_SAMPLE_ALPHA_TO_ONE sets fragment alpha to one after coverage.
                Gl.glEnable(Gl.GL_MULTISAMPLE);
                Gl.glHint(Gl.GL_MULTISAMPLE_FILTER_HINT_NV, Gl.GL_NICEST);
                Gl.glEnable(Gl.GL_SAMPLE_ALPHA_TO_ONE);

            }

            #endregion
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane != null)
                {
                    // Every vertex of every stroke on this plane uses the reversed host plane
                    // normal.
                    Vector3d planeNormal = -1d * meshSketchObj.hostPlane.normal;
                    foreach (MeshStroke meshStroke in meshSketchObj.strokes)
                    {
                        if (meshStroke.has3d)
                        {
                            // Each stroke point owns four face indices, and there is one more
                            // point than there are quads; for example, 5 points need 16 indices,
                            // since 16/4+1 = 5. On a mismatch, the break leaves the stroke loop,
                            // so the remaining strokes of this sketch object are skipped as well.
                            if (meshStroke.strokePoints.Count != meshStroke.meshFaceIndex.Count / 4 + 1)
                            {
                                Console.WriteLine("Not matched #vertices.");
                                break;
                            }
                            int i = 0;

                            // i steps by four, so i/4 selects the stroke point whose opacity sets
                            // the alpha of quad i/4.
                            for (i = 0; i < meshStroke.meshFaceIndex.Count; i += 4)
                            {
                                StrokePoint currPoint = meshStroke.strokePoints[i / 4];
                                int q1 = meshStroke.meshFaceIndex[i + 0];
                                int q2 = meshStroke.meshFaceIndex[i + 1];
                                int q3 = meshStroke.meshFaceIndex[i + 2];
                                int q4 = meshStroke.meshFaceIndex[i + 3];

                                // An index past the vertex list stops only the current stroke's
                                // loop.
                                if (q1 >= meshStroke.meshVertices3.Count ||
                                    q2 >= meshStroke.meshVertices3.Count ||
                                    q3 >= meshStroke.meshVertices3.Count ||
                                    q4 >= meshStroke.meshVertices3.Count)
                                {
                                    Console.WriteLine("Not matched #vertices.");
                                    break;
                                }
                                Vector3d v1 = meshStroke.meshVertices3[q1];
                                Vector3d v2 = meshStroke.meshVertices3[q2];
                                Vector3d v3 = meshStroke.meshVertices3[q3];
                                Vector3d v4 = meshStroke.meshVertices3[q4];

                                // The colour is always black; only the alpha changes, following
                                // the point's opacity byte.
                                Gl.glColor4ub(0, 0, 0, currPoint.opacity);
                                // Quad q1..q4 is split along the q1–q3 diagonal into the triangles
                                // (q1,q2,q3) and (q1,q3,q4).
                                Gl.glBegin(Gl.GL_TRIANGLES);
                                Gl.glNormal3dv(planeNormal.ToArray());
                                Gl.glVertex3d(v1.x, v1.y, v1.z);
                                Gl.glNormal3dv(planeNormal.ToArray());
                                Gl.glVertex3d(v2.x, v2.y, v2.z);
                                Gl.glNormal3dv(planeNormal.ToArray());
                                Gl.glVertex3d(v3.x, v3.y, v3.z);

                                Gl.glVertex3d(v1.x, v1.y, v1.z);
                                Gl.glNormal3dv(planeNormal.ToArray());
                                Gl.glNormal3dv(planeNormal.ToArray());
                                Gl.glVertex3d(v3.x, v3.y, v3.z);
                                Gl.glNormal3dv(planeNormal.ToArray());
                                Gl.glVertex3d(v4.x, v4.y, v4.z);
                                Gl.glEnd();
                            }
                        }

                    }
                }
            }
            // Undoes the state of whichever branch ran above: blending, smoothing and depth writes
            // in the fallback case, or multisampling otherwise.
            if (samples == Gl.GL_FALSE)
            {
                Gl.glDisable(Gl.GL_BLEND);
                Gl.glDisable(Gl.GL_POLYGON_SMOOTH);
                Gl.glDisable(Gl.GL_LINE_SMOOTH);
                Gl.glDepthMask(Gl.GL_TRUE);
            }
            else
            {
                Gl.glDisable(Gl.GL_MULTISAMPLE);
            }
            // Restores the colour buffer attributes pushed at the start, which include the blend
            // enable and the blend function.
            Gl.glPopAttrib();
        }

        /// <summary>
        /// Draws every stroke of every sketch object as a 2D quad mesh. A strokeStyle below 5
        /// selects the shaded mesh; 5 and above selects the textured one.
        /// </summary>
        void DrawAllSketchStrokeQuadMesh2D()
        {
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                foreach (MeshStroke meshStroke in meshSketchObj.strokes)
                {
                    if (meshStroke.strokeStyle < 5)
                        meshStroke.DrawQuadMeshShaded2D();
                    else
                        meshStroke.DrawQuadMeshTextured2D();
                }
            }
        }

        /// <summary>
        /// Draws the strokes of each sketch object that has a host plane as 3D triangle meshes. The
        /// colour is black by default. When groups are shown, each object takes a palette colour;
        /// objects on an inactive layer go light grey. In both of those cases control points are
        /// ignored. When vanishing directions are shown, a stroke that has vanishing points is
        /// drawn as a purple suggestion line instead of its mesh.
        /// </summary>
        void DrawAllSketchStrokeTriMesh3D()
        {
            // The palette index starts at 5 and wraps round at the end of ColorMall.
            int bboxInd = 5;
            Color cc;
            bool ignoreCtrlPoints;
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                // A sketch not lifted yet has no plane to shade its strokes with.
                if (meshSketchObj.hostPlane == null)
                    continue;
                cc = System.Drawing.Color.Black;
                ignoreCtrlPoints = false;
                if (ShowGroups)
                {
                    // Only objects with a plane advance the index: the first lifted object gets
                    // ColorMall[5 % Length], the next ColorMall[6 % Length].
                    cc = Utils.ColorMall[bboxInd++ % Utils.ColorMall.Length];
                    ignoreCtrlPoints = true;
                }
                else if (!meshSketchObj.layerActive)
                {
                    // This is an else branch, so group colouring takes priority over the
                    // inactive-layer grey.
                    cc = System.Drawing.Color.LightGray;
                    ignoreCtrlPoints = true;
                }

                foreach (MeshStroke meshStroke in meshSketchObj.strokes)
                {
                    // The suggestion line replaces the mesh entirely for that stroke; it is not
                    // drawn on top of it.
                    if (showStrokeVanishingdir && meshStroke.vanishingDirPoints.Count > 0)
                    {
                        meshStroke.DrawSuggestionLine(Color.Purple, SketchView.StrokeSize);
                    }
                    else if (meshStroke.strokeStyle < 5)
                    {
                        meshStroke.DrawTriMeshShaded3D(ignoreCtrlPoints, cc, ShowOcclusion);
                    }
                    else
                        meshStroke.DrawTriMeshTextured3D(ShowOcclusion);
                }
            }

        }

        /// <summary>
        /// Draws every stroke as a 2D triangle mesh, including strokes of objects that have no host
        /// plane yet. Each object uses its own colour, unless groups are shown; then it uses
        /// palette colours from index 5 on, one per object. Textured strokes (style 5 and above)
        /// ignore the colour.
        /// </summary>
        void DrawAllSketchStrokeTriMesh2D()
        {

            int bboxInd = 5;
            Color cc = Color.Black;
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                cc = meshSketchObj.color;
                if (ShowGroups)
                {
                    // For example, with groups shown, the third object in the list gets
                    // ColorMall[7 % Length].
                    cc = Utils.ColorMall[bboxInd++ % Utils.ColorMall.Length];
                }
                foreach (MeshStroke meshStroke in meshSketchObj.strokes)
                {
                    if (meshStroke.strokeStyle < 5) //sketch stroke
                        meshStroke.DrawTriMeshShaded2D(cc, ShowGroups);
                    else
                        meshStroke.DrawTriMeshTextured2D();
                }
            }

        }

        void DrawAllSketchStrokeQuadMesh3D()
        {
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                foreach (MeshStroke meshStroke in meshSketchObj.strokes)
                {
                    if (meshStroke.strokeStyle < 5)
                        meshStroke.DrawQuadMeshShaded3D();
                    else
                        meshStroke.DrawQuadMeshTextured3D();
                }
            }
        }

        /// <summary>
        /// Draws the paint stroke points of every Plane among the hosting planes as textured quads
        /// with the shared brush texture, all in one GL_QUADS batch. Each point's colour and
        /// opacity are applied to its quad, and alpha blending mixes it with what is already drawn.
        /// Entries that are not a Plane, including null entries, fail the type test and are
        /// skipped.
        /// </summary>
        void DrawAllPaintStrokesPointsTextured()
        {

            uint texId = SketchView.brushTextureId;
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, Gl.GL_NICEST);

            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texId);
            // glBegin wraps the whole loop, so only colour, texture coordinate and vertex calls
            // may occur until glEnd; any state change inside the loop would be an error.
            Gl.glBegin(Gl.GL_QUADS);
            foreach (PlanarShape3 planar in allHostingPlanes)
            {

                if (planar is Plane)
                {
                    Plane plane = planar as Plane;

                    foreach (StrokePoint strokePoint in plane.paintStrokePoints)
                    {
                        Gl.glColor4ub(strokePoint.color.R, strokePoint.color.G, strokePoint.color.B,
                            strokePoint.opacity);
                        Quad3D uv = strokePoint.texQuad;
                        Point3[] ps = uv.points;
                        // Texture corners (0,0), (0,1), (1,1) and (1,0) go to the quad's four
                        // points in order, so the order of the quad's points decides the brush's
                        // orientation.
                        Gl.glTexCoord2f(0.0f, 0.0f);
                        Gl.glVertex3d(ps[0].pos.x, ps[0].pos.y, ps[0].pos.z);
                        Gl.glTexCoord2f(0.0f, 1.0f);
                        Gl.glVertex3d(ps[1].pos.x, ps[1].pos.y, ps[1].pos.z);
                        Gl.glTexCoord2f(1.0f, 1.0f);
                        Gl.glVertex3d(ps[2].pos.x, ps[2].pos.y, ps[2].pos.z);
                        Gl.glTexCoord2f(1.0f, 0.0f);
                        Gl.glVertex3d(ps[3].pos.x, ps[3].pos.y, ps[3].pos.z);
                    }
                }
            }
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);

        }

        /// <summary>
        /// Leaves paint stroke drawing to each sketch object's own method, in list order.
        /// </summary>
        void DrawAllPaintStrokesPointsTextured2()
        {
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                meshSketchObj.DrawPaintStokesTextured();
            }
        }

        /// <summary>
        /// Sets each hosting plane's depth to the projected z of its centre, then sorts the list by
        /// PlanarShape3's own ordering. The projector is obtained on first use only, so the depths
        /// come from whatever view that projector holds.
        /// </summary>
        void SortCanvases()
        {
            if (allHostingPlanes == null)
                return;
            if (glProjector == null)
                ObtainGLProjector();
            Vector3d prjCenter;
            //compute depth for each canvas
            foreach (PlanarShape3 plane in allHostingPlanes)
            {
                // The list holds null for a sketch without a plane after DecidePlaneOptimization.
                if (plane == null)
                    continue;
                // Projected z is the window depth of the centre, so planes whose centres are
                // nearer the camera get smaller depth values.
                prjCenter = glProjector.Project(plane.center);

                plane.depth = prjCenter.z;
            }
            // The default comparer puts null entries before all others, so a sketch without a
            // plane does not stop the sort.
            allHostingPlanes.Sort();
        }

        /// <summary>
        /// Fills every hosting plane in the given colour at alpha 100, behind an enabled polygon
        /// offset.
        /// </summary>
        void DrawAllPlanarCanvases_test(Color c)
        {
            Gl.glEnable(Gl.GL_BLEND);

            Gl.glPolygonOffset(5.0f, 30.0f);
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            Gl.glColor4ub(c.R, c.G, c.B, 100);
            foreach (PlanarShape3 planar in allHostingPlanes)
            {
                planar.Draw();
            }
            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
        }

        /// <summary>
        /// Outlines every hosting plane that is not clipped, in the given colour at full alpha.
        /// Pencil-style outlines replace plain ones when ShowPencilOutLines is set. Index order is
        /// the list order, which follows the depth order after SortCanvases has run.
        /// </summary>
        void DrawAllPlanarCanvasOutlines(Color c, byte opacity = 30)
        {
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(1.0f);
            for (int i = 0; i < allHostingPlanes.Count; ++i)
            {
                PlanarShape3 planar = allHostingPlanes[i];
                // Clipped canvases, and the null entry of a sketch without a plane, have no
                // outline drawn.
                if (planar == null || planar.clipped)
                {
                    continue;
                }
                if (ShowPencilOutLines)
                {
                    // The 0.1 passed here goes to DrawOutLinePlus together with the colour and
                    // full alpha.
                    planar.DrawOutLinePlus(c, 0.1, 255);
                }
                else
                {
                    planar.DrawOutLine(c, 255);
                }
            }
            Gl.glLineWidth(1.0f);
        }

        /// <summary>
        /// Outlines each host plane in the style of the current sketch mode. BasicSketch gives
        /// plain outlines and PencilSketch gives pencil-style lines; any other mode draws no host
        /// outlines. Reference geometry faces get plain outlines whatever the mode.
        /// </summary>
        void DrawAllPlaneOutlines(Color c, byte opacity = 30)
        {
            Gl.glColor3ub(c.R, c.G, c.B);


            Gl.glLineWidth(1.0f);
            Plane plane = null;
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                plane = meshSketchObj.hostPlane;
                if (plane != null)
                {
                    if (currSketchStyle == SketchStyleMode.BasicSketch)
                    {
                        plane.DrawOutLine(c, 255);
                    }
                    else if (currSketchStyle == SketchStyleMode.PencilSketch)
                    {
                        plane.DrawPencilSketchLine(c, 255);
                    }
                }
            }
            if (refGeometry != null)
            {
                foreach (PlanarShape3 planar in refGeometry.planarElements)
                {
                    planar.DrawOutLine(c, 255);
                }
            }
        }

        /// <summary>
        /// Draws each sketch object's offset polygon cuboid, first as geometry and then as blended
        /// faces, in a freshly drawn random colour for each object. The colour argument is
        /// overwritten before it is used.
        /// </summary>
        void DrawAllStrokeOffsetPolygonBlended(Color c)
        {
            Cuboid offsetPolygon = null;
            Random rand;
            int r, g, b;
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                offsetPolygon = meshSketchObj.strokeOffsetPolygon;
                if (offsetPolygon != null)
                {
                    rand = new Random();
                    // Each channel is a remainder by 255, so it falls in 0..254.
                    r = rand.Next() % 255;
                    g = rand.Next() % 255;
                    b = rand.Next() % 255;
                    c = Color.FromArgb(r, g, b);
                    GLRenderer.DrawGeometry(offsetPolygon, c);
                    foreach (PlanarShape3 planar in offsetPolygon.planarElements)
                    {
                        planar.DrawBlended(c, 255);
                    }
                }
            }
        }

        /// <summary>
        /// Shades the faces of every offset polygon cuboid with lighting and polygon offset on,
        /// then switches lighting, normalisation and the offset off again. The colour sets only the
        /// specular material.
        /// </summary>
        void DrawAllStrokeOffsetPolygon(Color c)
        {
            Gl.glEnable(Gl.GL_LIGHTING);
            // GL_NORMALIZE rescales normals to unit length after the modelview transform, so
            // lighting stays right under scaling.
            Gl.glEnable(Gl.GL_NORMALIZE);

            Gl.glPolygonOffset(5.0f, 30.0f);
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            float[] planeSpcularColor = { c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 1.0f };
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_SPECULAR, planeSpcularColor);

            Cuboid offsetPolygon = null;
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                offsetPolygon = meshSketchObj.strokeOffsetPolygon;
                if (offsetPolygon != null)
                {
                    foreach (PlanarShape3 planar in offsetPolygon.planarElements)
                    {
                        planar.DrawShaded();
                    }
                }
            }
            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_NORMALIZE);
        }

        /// <summary>
        /// For each sketch object with a host plane, hands that plane's drawing canvas to
        /// GLRenderer with the given colour and the canvas's own texture id. Planes without a
        /// canvas are skipped.
        /// </summary>
        void DrawStrokeGeometryTextured(Color c)
        {
            PlanarShape3 shape3 = null;
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                // A sketch not lifted yet has no plane and nothing to draw.
                if (meshSketchObj.hostPlane == null)
                    continue;
                shape3 = meshSketchObj.hostPlane.drawingCanvas;
                if (shape3 != null)
                {
                    GLRenderer.DrawTexturedPlanar3d(shape3, c, shape3.textureId);
                }
            }
        }

        /// <summary>
        /// Fills every host plane that has a drawing canvas with the given colour at alpha 50.
        /// </summary>
        void DrawHostingPlaneBlended(Color c)
        {
            Gl.glColor4ub(c.R, c.G, c.B, 50);

            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane != null && meshSketchObj.hostPlane.drawingCanvas != null)
                    meshSketchObj.hostPlane.Draw();
            }
            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
        }

        /// <summary>
        /// First draws the triangle faces of each host plane that has both a drawing canvas and
        /// triangles, using the plane's own colour at alpha 50. It then draws every planar element
        /// of the surfaces, and every planar element of each stroke's folding geometry. The colour
        /// argument is replaced by each plane's colour in turn.
        /// </summary>
        void DrawCanvasesBlended(Color c)
        {
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane == null)
                    continue;
                if (meshSketchObj.hostPlane.drawingCanvas != null)
                {
                    if (meshSketchObj.hostPlane.triangleFaces == null)
                        continue;
                    c = meshSketchObj.hostPlane.color;
                    Gl.glColor4ub(c.R, c.G, c.B, 50);
                    foreach (var triangle in meshSketchObj.hostPlane.triangleFaces)
                        triangle.Draw();
                }
            }

            // The surface and folding passes run for all objects, after the plane pass has
            // finished.
            foreach (var surface in surfaces)
            {
                foreach (var pe in surface.planarElements)
                    pe.Draw();
            }
            foreach (var ms in meshSketchObjects)
            {
                foreach (var mst in ms.strokes)
                {
                    if (mst.geometry != null)
                    {
                        foreach (var folding in mst.geometry)
                        {
                            foreach (var pe in folding.planarElements)
                                pe.Draw();
                        }
                    }
                }
            }

            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
        }

        /// <summary>
        /// Draws the textured triangles of each host plane, then the textured planar elements of
        /// the surfaces and of each stroke's folding geometry. Each element carries its own texture
        /// id and receives the same colour.
        /// </summary>
        void DrawCanvasesTextured(Color c)
        {
            foreach (var ms in meshSketchObjects)
            {
                Plane plane = ms.hostPlane;
                if (plane == null)
                    continue;
                if (plane.triangleFaces == null)
                    continue;
                // A plane with even one paint stroke point gets no textured triangles here.
                if (plane.paintStrokePoints.Count > 0)
                    continue;
                foreach (var triangle in plane.triangleFaces)
                {
                    GLRenderer.DrawTexturedTriangle3d(triangle, c, triangle.textureId);
                }

            }
            // Surfaces are optional here: a null list skips this pass, and stroke geometry is
            // still drawn.
            if (surfaces != null)
            {
                foreach (var surface in surfaces)
                {
                    foreach (var pe in surface.planarElements)
                        GLRenderer.DrawTexturedPlanar3d(pe, c, pe.textureId);
                }
            }
            foreach (var ms in meshSketchObjects)
            {
                foreach (var mst in ms.strokes)
                {
                    if (mst.geometry != null)
                    {
                        foreach (var folding in mst.geometry)
                        {
                            foreach (var pe in folding.planarElements)
                                GLRenderer.DrawTexturedPlanar3d(pe, c, pe.textureId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shades each host plane under lighting and polygon offset, with the colour as specular
        /// material, and then switches the three states off again.
        /// </summary>
        void DrawHostingPlaneShaded(Color c)
        {
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_NORMALIZE);

            Gl.glPolygonOffset(5.0f, 30.0f);
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            float[] planeSpcularColor = { c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 1.0f };
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_SPECULAR, planeSpcularColor);


            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane != null)
                    meshSketchObj.hostPlane.DrawShaded();
            }
            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_NORMALIZE);
        }

        //draw convex hull of sketch based on mesh
        void DrawConvexHullShaded(Color c)
        {
            // Only host planes that have a convex hull contribute. The hull is shaded under the
            // same lighting, offset and specular set-up used for host planes.
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_NORMALIZE);

            Gl.glPolygonOffset(5.0f, 30.0f);
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            float[] planeSpcularColor = { c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 1.0f };
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_SPECULAR, planeSpcularColor);


            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane != null && meshSketchObj.hostPlane.convexHull != null)
                    meshSketchObj.hostPlane.convexHull.DrawShaded();
            }
            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_NORMALIZE);
        }

        /// <summary>
        /// Shades host plane triangles, surface planar elements and stroke folding geometry in that
        /// order, all inside one lighting and polygon-offset set-up that is switched off at the
        /// end.
        /// </summary>
        void DrawCanvasesShaded(Color c)
        {
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_NORMALIZE);

            Gl.glPolygonOffset(5.0f, 30.0f);
            Gl.glEnable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);

            float[] planeSpcularColor = { c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 1.0f };
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_SPECULAR, planeSpcularColor);

            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane == null)
                    continue;
                // A plane whose triangles have not been built is skipped, but its object's strokes
                // are still reached by the folding pass below.
                if (meshSketchObj.hostPlane.triangleFaces == null)
                    continue;
                foreach (var triangle in meshSketchObj.hostPlane.triangleFaces)
                    triangle.DrawShaded();
            }

            foreach (var surface in surfaces)
            {
                foreach (var pe in surface.planarElements)
                    pe.DrawShaded();
            }
            foreach (var ms in meshSketchObjects)
            {
                foreach (var mst in ms.strokes)
                {
                    if (mst.geometry != null)
                    {
                        foreach (var folding in mst.geometry)
                        {
                            foreach (var pe in folding.planarElements)
                                pe.DrawShaded();
                        }
                    }
                }
            }

            Gl.glDisable(Gl.GL_POLYGON_OFFSET_FILL);
            Gl.glDisable(Gl.GL_LIGHTING);
            Gl.glDisable(Gl.GL_NORMALIZE);
        }

        /// <summary>
        /// Outlines in blue the drawing canvas of each host plane that has one. The line width is
        /// set to 3 beforehand.
        /// </summary>
        void DrawStrokeGeometryOutLines()
        {
            Gl.glColor3ub(0, 0, 255);
            Gl.glLineWidth(3.0f);

            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.hostPlane != null && meshSketchObj.hostPlane.drawingCanvas != null)
                {
                    meshSketchObj.hostPlane.drawingCanvas.DrawOutLine(Color.Blue, 255);
                }
            }
            Gl.glEnd();
        }

        /// <summary>
        /// Draws offset polygon cuboids the same way as DrawAllStrokeOffsetPolygonBlended: geometry
        /// and blended faces in one random colour per object, with channels in 0..254.
        /// </summary>
        void DrawStrokeOffsetPolygon(Color c)
        {
            Cuboid offsetPolygon = null;
            Random rand;
            int r, g, b;
            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                offsetPolygon = meshSketchObj.strokeOffsetPolygon;
                if (offsetPolygon != null)
                {
                    rand = new Random();
                    r = rand.Next() % 255;
                    g = rand.Next() % 255;
                    b = rand.Next() % 255;
                    c = Color.FromArgb(r, g, b);
                    GLRenderer.DrawGeometry(offsetPolygon, c);
                    foreach (PlanarShape3 planar in offsetPolygon.planarElements)
                    {
                        planar.DrawBlended(c, 255);
                    }
                }
            }
        }

        /// <summary>
        /// For each sketch object that has 3D data, calls its Draw3D in the stroke colour, with
        /// occlusion following ShowOcclusion. It then draws each of the object's strokes as a 3D
        /// line at that stroke's own size3. When vanishing directions are shown and the stroke has
        /// vanishing points, a purple suggestion line is drawn instead.
        /// </summary>
        void DrawSketches3D(Color c, float size = 2.5f, byte opacity = 100)
        {
            Gl.glColor3ub(c.R, c.G, c.B);

            foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
            {
                if (meshSketchObj.has3d)
                {
                    meshSketchObj.Draw3D(SketchView.StrokeColor, ShowOcclusion);
                    foreach (MeshStroke meshStroke in meshSketchObj.strokes)
                    {
                        if (showStrokeVanishingdir && meshStroke.vanishingDirPoints.Count > 0)
                        {
                            meshStroke.DrawSuggestionLine(Color.Purple, meshStroke.size3);
                        }
                        else
                        {
                            meshStroke.Draw3DLine(SketchView.StrokeColor, meshStroke.size3);
                        }
                    }
                }
            }
        }

        #endregion


        #region Draw highlighted geometry

        /// <summary>
        /// Draws the 2D overlays in a fixed order: the stroke in progress, selections, the current
        /// sketch object and its contacts, the cursor circle, rubber-band rectangles, selected
        /// points, connectors and hinges, regression lines, and the reference axes. Each block runs
        /// only when its state or mode is set, and later blocks draw over earlier ones.
        /// </summary>
        void DrawHighlights2D()
        {
            //show curr sketch object
            if (currMeshStroke != null)
            {
                // The style test reads SketchView.StrokeStyle, the current setting, rather than
                // the stroke's own strokeStyle field used by the bulk drawers.
                if (SketchView.StrokeStyle < 5) //sketch stroke
                    currMeshStroke.DrawTriMeshShaded2D(Color.Black, ShowGroups);
                else
                    currMeshStroke.DrawTriMeshTextured2D();
            }
            foreach
                (
                MeshSketchObject meshSketchObj in selectedSketchObjects)
            {
                // Only strokes not yet lifted to 3D are highlighted here; strokes with 3D data are
                // highlighted by DrawHighlights3D.
                foreach (var mst in meshSketchObj.strokes)
                {
                    if (!mst.has3d)
                        mst.Draw2DLine(SketchView.HighlightColor, SketchView.StrokeSize);
                }
            }
            // Individually selected 2D strokes get a fixed blue line of width 2, unlike the
            // highlight colour used for whole objects.
            foreach (var mst in selectedStrokes)
            {
                if (!mst.has3d)
                    mst.Draw2DLine(Color.Blue, 2);
            }

            //highlight current sketchobject
            if (currentSketchObject != null)
            {
                // Every stroke of the current object is redrawn orange-red, lifted or not, and
                // each of its contacts gets a white cross.
                foreach (MeshStroke mst in currentSketchObject.strokes)
                {
                    mst.Draw2DLine(System.Drawing.Color.OrangeRed, 2.0f);
                }
                foreach (SketchContact contact in currentSketchObject.contacts)
                {
                    GLRenderer.DrawCross2DPlus(contact.pos2, 7, System.Drawing.Color.White, 2);
                }
            }

            // The cursor circle's radius depends on the mode: drawingRadius for sketching, erasing
            // and painting, and SelectionRadius for the two selection modes.
            if (parentView.CurrentMode == SketchView.EnumOperationMode.Sketching ||
                parentView.CurrentMode == SketchView.EnumOperationMode.Erasing ||
                parentView.CurrentMode == SketchView.EnumOperationMode.Painting)
            {
                GLRenderer.DrawCircle2(parentView.currMousePosition, Color.Black, drawingRadius);
            }
            if (parentView.CurrentMode == SketchView.EnumOperationMode.SelectStroke ||
                parentView.CurrentMode == SketchView.EnumOperationMode.SelectSketchObject)
            {
                GLRenderer.DrawCircle2(parentView.currMousePosition, Color.Black, SelectionRadius);
            }

            //draw rectangular area for canvas specficiation
            if (parentView.CurrentMode == SketchView.EnumOperationMode.ViewCandidatePlanes)
            {
                // The rectangle spans from the press position to the current mouse position, and
                // only while the button is held.
                if (parentView.isMouseDown)
                {
                    GLRenderer.DrawRect(parentView.mouseDownPosition, parentView.currMousePosition, Color.Lime);
                }
            }

            //selected spot
            if (selectedPoint2 != null)
            {
                GLRenderer.DrawPoint2D(selectedPoint2.pos, 5, System.Drawing.Color.Red);
            }

            //selected stroke point
            if (currSelectedStroke != null && currSelectedStrokePointIndex != -1)
            {
                // An index of -1 means no point is selected. Any other index must lie within the
                // stroke's point list.
                GLRenderer.DrawPoint2D(currSelectedStroke.strokePoints[currSelectedStrokePointIndex].pos2, 5, Color.Red);
            }

            if (ShowConnectors)
            {
                // Connector crosses use a line width of a third of their size; for example, a size
                // of 12 gives width 4.
                float size = SketchView.connectorSize;
                if (selectedContact != null)
                {
                    if (selectedContact.sketch1 != null)
                    {
                        selectedContact.sketch1.Draw2D(System.Drawing.Color.Red, SketchView.StrokeSize);
                    }
                    if (selectedContact.sketch2 != null)
                    {
                        selectedContact.sketch2.Draw2D(System.Drawing.Color.Blue, SketchView.StrokeSize);
                    }
                }

                foreach (SketchContact contact in sketchContacts)
                {
                    // Contacts marked invisible still show when ShowAllContacts is set.
                    if (contact.visible || ShowAllContacts)
                        GLRenderer.DrawCross2DPlus(contact.pos2, size, SketchView.ConnectorColor, size / 3);
                }
                if (selectedContact != null)
                {
                    GLRenderer.DrawCross2DPlus(selectedContact.pos2, size, Color.White, size / 3);
                    // While tempContact is set, a grey segment joins the selected contact to it,
                    // and a small white cross marks the selected end.
                    if (tempContact != null)
                    {
                        GLRenderer.DrawCross2DPlus(selectedContact.pos2, 7, System.Drawing.Color.White, 2);
                        GLRenderer.DrawLineSegment(selectedContact.pos2, tempContact.pos2, System.Drawing.Color.DimGray, 2.0f);
                    }
                }
                foreach (SketchHinge hinge in sketchHingleRelations)
                {
                    // A hinge shows only when both of its contacts are visible, unless all
                    // contacts are shown.
                    if (ShowAllContacts || (hinge.contact1.visible && hinge.contact2.visible))
                    {
                        GLRenderer.DrawCross2DPlus(hinge.contact1.pos2, 9, System.Drawing.Color.Gold, 2);
                        GLRenderer.DrawCross2DPlus(hinge.contact2.pos2, 9, System.Drawing.Color.Gold, 2);
                        GLRenderer.DrawLineSegment(hinge.contact1.pos2, hinge.contact2.pos2, Color.Salmon, 3);
                    }
                }
                if (ShowAllContacts)
                {
                    foreach (StrokePoint sp in allFixedPoint)
                    {
                        // Each fixed point gets two lime bars centred 4 units either side of it,
                        // each 4 wide and 12 tall. For a point at (100,50), the bars span x 94..98
                        // and x 102..106, both over y 44..56.
                        Vector2d p1 = sp.pos2 - new Vector2d(4, 0);
                        Vector2d p2 = sp.pos2 + new Vector2d(4, 0);
                        GLRenderer.DrawRectFill(p1 - new Vector2d(2, 6), p1 + new Vector2d(2, 6), Color.Lime);
                        GLRenderer.DrawRectFill(p2 - new Vector2d(2, 6), p2 + new Vector2d(2, 6), Color.Lime);
                    }
                }
            }
            if (ShowRegressionLines)
            {
                // Blending is switched on before the regression lines and is left on after this
                // block.
                Gl.glEnable(Gl.GL_BLEND);
                foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
                {
                    foreach (var mst in meshSketchObj.strokes)
                    {
                        foreach (LineSegment2 line in mst.splitStrokeRegressionLines)
                        {
                            line.Draw(SketchView.StrokeSize);
                        }
                    }
                }
            }
            //draw rectangular area for canvas specficiation
            if (parentView.CurrentMode == SketchView.EnumOperationMode.SpecifyDrawingCanvas)
            {
                if (parentView.isMouseDown)
                {
                    GLRenderer.DrawRect(parentView.mouseDownPosition, parentView.currMousePosition, Color.Lime);
                }
            }

            if (showReferenceAxis)
            {
                // refAxes holds three segments as endpoint pairs, at indices 0–1, 2–3 and 4–5, so
                // it needs at least six entries.
                GLRenderer.DrawLineSegment(refAxes[0], refAxes[1], Color.DarkSalmon, 2);
                GLRenderer.DrawLineSegment(refAxes[2], refAxes[3], Color.LightGreen, 2);
                GLRenderer.DrawLineSegment(refAxes[4], refAxes[5], Color.SkyBlue, 2);
            }

        }

        /// <summary>
        /// Draws the 3D overlays: the ground plane, the rotation and translation tools, selected
        /// strokes, candidate planes, contact sketches, polygon vertices, the rotate metaphor, the
        /// initial planes, and the reference geometry. Each block depends only on its own flag or
        /// field.
        /// </summary>
        void DrawHighlights3D()
        {
            if (ShowGeometry)
            {
                // The cyan ground plane appears only while no hosting plane exists yet.
                if (groundPlane != null && allHostingPlanes.Count == 0)
                    groundPlane.DrawBlended(System.Drawing.Color.Cyan, 30);
            }

            if (showRotAxis && rotationAxisCoords != null)
            {
                // The inverse view matrix is passed with the axis coordinates, so the circle is
                // drawn relative to the current camera.
                GLRenderer.DrawRotationCircle3D(transformToolCenter, currRotationAxis, rotationAxisCoords,
                    true, viewMatrix.Inverse());
                if (slideCube != null)
                {
                    // The slide cube uses the palette entry at the current rotation axis index, so
                    // the axis index also serves as a colour index.
                    Color c = Utils.ColorMall[currRotationAxis];
                    foreach (var planar in slideCube.planarElements)
                        planar.DrawBlended(c, 255);
                }
            }

            if (showTransAxis && translationAxisCoords != null)
            {
                GLRenderer.DrawTranslationAxis(transformToolCenter, currTranslationAxis, translationAxisCoords, false, true);
            }
            // Selected objects' 3D strokes are drawn in the first palette colour; strokes of
            // objects that have a host plane are then drawn again in red.
            foreach (MeshSketchObject meshSketchObj in selectedSketchObjects)
            {
                foreach (var mst in meshSketchObj.strokes)
                {
                    if (mst.has3d)
                        mst.Draw3DLine(Utils.ColorMall[0], 2);
                    if (meshSketchObj.hostPlane != null)
                        mst.Draw3DLine(Color.Red, 2);
                }
            }
            foreach (var mst in selectedStrokes)
            {
                if (mst.has3d)
                    mst.Draw3DLine(Color.Blue, 2);
            }

            if (ShowCandidatePlanes)
            {
                int i = 0;
                // Candidate plane alpha is shine[0]/20 of full alpha. For example, a shine of 10
                // gives 127.5, which the byte cast truncates to 127.
                byte intensity = (byte)(GLRenderer.shine[0] / 20.0f * 255);
                foreach (var meshSketchObj in selectedSketchObjects)
                {
                    foreach (Plane plane in meshSketchObj.candidatePlanes)
                    {
                        // Each candidate plane keeps its own colour; only the alpha comes from the
                        // shine value.
                        plane.DrawBlended(plane.color, intensity);
                    }
                    i++;
                }
            }
            if (selectedContact != null)
            {
                if (selectedContact.sketch1 != null)
                {
                    // The two sketches joined by the selected contact are told apart by colour:
                    // red for the first and blue for the second.
                    selectedContact.sketch1.Draw3DHighlight(Color.Red);
                }
                if (selectedContact.sketch2 != null)
                {
                    selectedContact.sketch2.Draw3DHighlight(Color.Blue);
                }
            }
            //currSelectedPolygonVertex
            if (currPolygonVertex != null)
            {
                // The current polygon vertex is a large red point; the other selected vertices
                // below are green.
                GLRenderer.DrawPoint3(currPolygonVertex.pos, 10, System.Drawing.Color.Red);
            }
            foreach (Vector3d v in currSelectedPolygonVertices)
            {
                GLRenderer.DrawPoint3(v, 10, System.Drawing.Color.Green);
            }


            // The rotate metaphor is drawn with the depth test off so that it shows through
            // geometry; the test is turned back on straight after.
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            if (rotateMetaphor != null)
            {
                rotateMetaphor.Draw(Color.Lime);
                rotateMetaphor.DrawMetaphorPoints();
            }
            Gl.glEnable(Gl.GL_DEPTH_TEST);

            if (ShowInitialPlanes)
            {
                foreach (MeshSketchObject meshSketchObj in meshSketchObjects)
                {
                    if (meshSketchObj.initialPlane != null)
                    {
                        // Initial planes are very faint, orchid at alpha 10, so they sit behind
                        // the working planes visually.
                        meshSketchObj.initialPlane.DrawBlended(Color.Orchid, 10);
                    }
                }
            }
            if (refGeometryBase != null)
            {
                // The reference base is drawn as a yellow planar shape at alpha 30.
                GLRenderer.DrawPlanar3dBlended(refGeometryBase, System.Drawing.Color.Yellow, 30);
            }
            if (refGeometry != null)
            {
                // Reference faces are drawn grey at alpha 30, with blending on and the depth test
                // off so that all faces show through one another.
                Gl.glEnable(Gl.GL_BLEND);
                Gl.glDisable(Gl.GL_DEPTH_TEST);
                foreach (PlanarShape3 planar in refGeometry.planarElements)
                {
                    planar.DrawBlended(System.Drawing.Color.Gray, 30);
                }
            }
        }

        #endregion

    }
}

/*
 * Draws the sketch application's scene with immediate-mode OpenGL through Tao.OpenGl: lighting,
 * material and fog setup, plane shapes (filled, outlined, blended or textured, in 3D or flattened
 * to 2D), the coloured handles for rotation and translation, strokes, points, crosses, a canvas
 * texture, and textured brush quads. Almost every method is static and sets the GL state it needs
 * (blending, texturing, line or point size) on the current context. Some methods restore part of
 * that state afterwards, while others leave smoothing, blending, polygon mode, depth test or the
 * texture environment as they set them, so a later call inherits it. Brush strokes pass through
 * one path: 3D samples are projected with an OpenGLProjector, and every sample ends in
 * DrawBrushPoint, which draws one textured square centred on the sample. The static light lists
 * must be filled before InitGlMaterialLights runs, because that is the only point where they are
 * read.
 */
using System;
using System.Collections.Generic;
using Tao.OpenGl;
using MyGeometry;
using System.Drawing;
using System.Windows.Forms;


namespace EvteTia
{ 
    /// <summary>
    /// Groups the drawing helpers. The only instance state is parentView, and only the projector
    /// overload of DrawSketchPoints reads it; every other method works the same on any instance.
    /// </summary>
    public class GLRenderer
    {
        /// <summary>
        /// View whose Height is used to mirror projected y coordinates in
        /// DrawSketchPoints(List&lt;BrushPoint&gt;, uint, OpenGLProjector).
        /// </summary>
        SketchView parentView;


        /// <summary>
        /// Stores the view reference. The projector overload of DrawSketchPoints dereferences it,
        /// so an instance built with null fails only there.
        /// </summary>
        public GLRenderer(SketchView view)
        {
            parentView = view;
        }



        /// <summary>
        /// RGBA material colours handed to glMaterialfv by SetDefaultMaterial. Because the arrays
        /// are public and static, a change takes effect at the next InitGlMaterialLights call, not
        /// immediately.
        /// </summary>
        public static float[] matAmbient = { 0.1f, 0.1f, 0.1f, 1f };
        public static float[] matDiffuse = { 0.4f, 0.4f, 0.4f, 1.0f };
        public static float[] matSpecular = { 0.5f, 0.5f, 0.5f, 1.0f };
        /// <summary>
        /// GL_SHININESS takes a single value, so this array holds one element; OpenGL accepts 0 to
        /// 128, and a larger value gives a tighter highlight.
        /// </summary>
        public static float[] shine = { 7.0f };


        /// <summary>
        /// Three parallel lists: entry i of each describes one extra light. lightIDs must hold at
        /// least as many entries as lightPositions, and so must lightcolors, otherwise
        /// SetAdditionalLight throws ArgumentOutOfRangeException.
        /// </summary>
        public static List<float[]> lightPositions = new List<float[]>();
        public static List<float[]> lightcolors = new List<float[]>();
        public static List<int> lightIDs = new List<int>();

        /**
         * Setup the initial settings for the light and the material.
         */


        public static void InitGlMaterialLights()
        {
            // Order matters: the material is set first, then the three fixed lights, then the
            // extra lights. An extra light whose ID is GL_LIGHT0, GL_LIGHT1 or GL_LIGHT2 is
            // applied last and so overrides that default light.
            SetDefaultMaterial();
            SetDefaultLight();
            SetAdditionalLight();
            // Only fog parameters are set here. GL_FOG is not enabled by this method, so no fog
            // appears until it is enabled.
            float[] fogColor = { 0.3f, 0.3f, 0.4f, 1f };
            // In linear mode GL_FOG_DENSITY is ignored; it only matters for the exponential modes.
            Gl.glFogi(Gl.GL_FOG_MODE, Gl.GL_LINEAR);
            Gl.glFogfv(Gl.GL_FOG_COLOR, fogColor);
            Gl.glFogf (Gl.GL_FOG_DENSITY, 0.35f);
            Gl.glHint (Gl.GL_FOG_HINT, Gl.GL_DONT_CARE);
            // Linear fog factor is (end - z) / (end - start): at distance 15 that gives (25 - 15)
            // / 20 = 0.5, an even mix with fogColor. Nearer than 5 there is no fog, and beyond 25
            // only fog colour shows.
            Gl.glFogf (Gl.GL_FOG_START,5.0f);
            Gl.glFogf (Gl.GL_FOG_END, 25.0f);
        }

        /// <summary>
        /// Draws every planar element of the geometry in two passes: nearly invisible filled faces
        /// first, then opaque edges in the same colour. The geometry carries the shape mainly
        /// through the edges.
        /// </summary>
        public static void DrawGeometry(ElementalGeometry geometry, Color c)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            // Alpha 5 of 255 makes each face about 2% opaque.
            Gl.glColor4ub(c.R, c.G, c.B, 5);
            foreach (PlanarShape3 p in geometry.planarElements)
            {
                Gl.glBegin(Gl.GL_POLYGON);
                foreach (Point3 ap in p.points)
                {
                    Gl.glVertex3d(ap.pos.x, ap.pos.y, ap.pos.z);
                }
                Gl.glEnd();
            }
            // glColor3ub sets alpha to 255, so the edges are drawn fully opaque even though
            // blending is still on.
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(1.0f);
            Gl.glBegin(Gl.GL_LINES);
            foreach (PlanarShape3 p in geometry.planarElements)
            {
                // The modulo closes each outline: with 4 points the edges are 0-1, 1-2, 2-3 and
                // 3-0.
                for (int i = 0; i < p.points.Length; i++)
                {
                    Point3 a = p.points[i];
                    Point3 b = p.points[(i + 1) % p.points.Length];
                    Gl.glVertex3d(a.pos.x, a.pos.y, a.pos.z);
                    Gl.glVertex3d(b.pos.x, b.pos.y, b.pos.z);
                }
            }
            Gl.glEnd();
            Gl.glDisable(Gl.GL_BLEND);
        }


        /// <summary>
        /// Draws a translucent fill with a dark outline on top of everything. Depth testing is
        /// turned off here and is still off when the method returns, so the caller must re-enable
        /// it if later drawing needs it.
        /// </summary>
        public static void DrawPlanar3dBlended(PlanarShape3 shape, Color c, byte opacity=30)
        {
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            // Open shapes get only the outline, never a fill.
            if (shape.isClosed)
            {
                Gl.glColor4ub(c.R, c.G, c.B, opacity);
                Gl.glBegin(Gl.GL_POLYGON);
                foreach (Point3 p in shape.points)
                {
                    Gl.glVertex3d(p.pos.x, p.pos.y, p.pos.z);
                }
                Gl.glEnd();
            }
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            // The outline colour is a fixed dark gray at alpha 120, whatever c is; c only tints
            // the fill.
            Gl.glColor4ub(32, 32, 32, 120);
            Gl.glLineWidth(1.0f);
            Gl.glBegin(Gl.GL_LINES);
            // A closed shape with 5 points gives 5 edges, the last running 4→0. An open one gives
            // 4 edges with no wrap. An empty open shape gives -1, so the loop is skipped.
            int edgeCount = shape.isClosed ? shape.points.Length : shape.points.Length - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                Point3 a = shape.points[i];
                Point3 b = shape.points[(i + 1) % shape.points.Length];
                Gl.glVertex3d(a.pos.x, a.pos.y, a.pos.z);
                Gl.glVertex3d(b.pos.x, b.pos.y, b.pos.z);
            }
            Gl.glEnd();
            Gl.glDisable(Gl.GL_BLEND);

        }

        /// <summary>
        /// Opaque variant of DrawPlanar3dBlended. It changes neither blending nor depth testing, so
        /// the fill is depth-tested as usual.
        /// </summary>
        public static void DrawPlanar3d(PlanarShape3 shape, Color c)
        {
            // Only front faces are set to fill mode; the back-face mode stays whatever it was
            // before.
            Gl.glPolygonMode(Gl.GL_FRONT, Gl.GL_FILL);
            if (shape.isClosed)
            {
                Gl.glColor3ub(c.R, c.G, c.B);
                Gl.glBegin(Gl.GL_POLYGON);
                foreach (Point3 p in shape.points)
                {
                    Gl.glVertex3d(p.pos.x, p.pos.y, p.pos.z);
                }
                Gl.glEnd();
            }
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            // The outline colour is fixed mid-gray; c colours only the fill.
            Gl.glColor3ub(128, 128, 128);
            Gl.glLineWidth(1.0f);
            Gl.glBegin(Gl.GL_LINES);
            int edgeCount = shape.isClosed ? shape.points.Length : shape.points.Length - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                Point3 a = shape.points[i];
                Point3 b = shape.points[(i + 1) % shape.points.Length];
                Gl.glVertex3d(a.pos.x, a.pos.y, a.pos.z);
                Gl.glVertex3d(b.pos.x, b.pos.y, b.pos.z);
            }
            Gl.glEnd();

        }



        /// <summary>
        /// Draws only the edges, in c, with the same rule for closed and open shapes as the filled
        /// variants. Line smoothing stays enabled afterwards.
        /// </summary>
        public static void DrawPlanar3dOutLine(PlanarShape3 shape, Color c)
        {
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(1.0f);
            Gl.glBegin(Gl.GL_LINES);
            int edgeCount = shape.isClosed ? shape.points.Length : shape.points.Length - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                Point3 a = shape.points[i];
                Point3 b = shape.points[(i + 1) % shape.points.Length];
                Gl.glVertex3d(a.pos.x, a.pos.y, a.pos.z);
                Gl.glVertex3d(b.pos.x, b.pos.y, b.pos.z);
            }
            Gl.glEnd();

        }



        /// <summary>
        /// Draws one textured polygon. The vertex count comes from texCoord.Length, so points must
        /// have at least that many entries; for an open shape the polygon is still closed.
        /// </summary>
        public static void DrawTexturedPlanar3d(PlanarShape3 shape, Color c, uint texId)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, Gl.GL_NICEST);
            // The magnification filter GL_NEAREST keeps texels sharp when the texture is enlarged.
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texId);
            // Alpha is fixed at 255, so transparency comes from the texture's own alpha. The
            // texture environment is not set here, so a GL_DECAL mode left by
            // DrawTexturedPlanar3dTri still applies.
            Gl.glColor4ub(c.R, c.G, c.B, 255);
            Gl.glBegin(Gl.GL_POLYGON);
            for (int i = 0; i < shape.texCoord.Length; i++)
            {
                Gl.glTexCoord2d(shape.texCoord[i].x, shape.texCoord[i].y);
                Gl.glVertex3d(shape.points[i].pos.x, shape.points[i].pos.y, shape.points[i].pos.z);
            }
            Gl.glEnd();

            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glDisable(Gl.GL_BLEND);
        }

        /// <summary>
        /// Same as DrawTexturedPlanar3d, except that each run of three consecutive vertices forms
        /// its own triangle; OpenGL ignores one or two leftover vertices at the end.
        /// </summary>
        public static void DrawTexturedTriangle3d(PlanarShape3 shape, Color c, uint texId)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, Gl.GL_NICEST);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texId);
            Gl.glColor4ub(c.R, c.G, c.B, 255);
            Gl.glBegin(Gl.GL_TRIANGLES);
            for (int i = 0; i < shape.texCoord.Length; i++)
            {
                Gl.glTexCoord2d(shape.texCoord[i].x, shape.texCoord[i].y);
                Gl.glVertex3d(shape.points[i].pos.x, shape.points[i].pos.y, shape.points[i].pos.z);
            }
            Gl.glEnd();

            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glDisable(Gl.GL_BLEND);
        }


        /// <summary>
        /// Draws a textured quad from the first four points, only for closed shapes. Shapes with
        /// fewer than four points or texture coordinates throw IndexOutOfRangeException.
        /// </summary>
        public static void DrawTexturedPlanar3dTri(PlanarShape3 shape, Color c, uint texId)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            if (shape.isClosed)
            {
                Gl.glEnable(Gl.GL_TEXTURE_2D);
                // GL_DECAL lays the texture over the fragment colour c according to texture alpha.
                // This mode is never reset, so later textured draws in the same context use it
                // too.
                Gl.glTexEnvi(Gl.GL_TEXTURE_ENV, Gl.GL_TEXTURE_ENV_MODE, Gl.GL_DECAL);
                Gl.glBindTexture(Gl.GL_TEXTURE_2D, texId);

                // Repeat wrapping tiles the texture when texture coordinates go outside 0..1.
                Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_S, Gl.GL_REPEAT);
                Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_T, Gl.GL_REPEAT);

                Gl.glColor4ub(c.R, c.G, c.B, 255);
                // Six vertices in a strip make four triangles: (0,1,2), then (1,2,0) repeating it,
                // then (2,0,2), which has no area, then (0,2,3). Together they cover the quad
                // split along the diagonal 0-2.
                Gl.glBegin(Gl.GL_TRIANGLE_STRIP);

                Gl.glTexCoord2d(shape.texCoord[0].x, shape.texCoord[0].y);
                Gl.glVertex3d(shape.points[0].pos.x, shape.points[0].pos.y, shape.points[0].pos.z);
                Gl.glTexCoord2d(shape.texCoord[1].x, shape.texCoord[1].y);
                Gl.glVertex3d(shape.points[1].pos.x, shape.points[1].pos.y, shape.points[1].pos.z);
                Gl.glTexCoord2d(shape.texCoord[2].x, shape.texCoord[2].y);
                Gl.glVertex3d(shape.points[2].pos.x, shape.points[2].pos.y, shape.points[2].pos.z);

                Gl.glTexCoord2d(shape.texCoord[0].x, shape.texCoord[0].y);
                Gl.glVertex3d(shape.points[0].pos.x, shape.points[0].pos.y, shape.points[0].pos.z);
                Gl.glTexCoord2d(shape.texCoord[2].x, shape.texCoord[2].y);
                Gl.glVertex3d(shape.points[2].pos.x, shape.points[2].pos.y, shape.points[2].pos.z);
                Gl.glTexCoord2d(shape.texCoord[3].x, shape.texCoord[3].y);
                Gl.glVertex3d(shape.points[3].pos.x, shape.points[3].pos.y, shape.points[3].pos.z);
                Gl.glEnd();
                Gl.glDisable(Gl.GL_TEXTURE_2D);
            }
            Gl.glDisable(Gl.GL_BLEND);
        }


        /// <summary>
        /// Draws a textured quad from the 2D positions in points2, not points, using exactly four
        /// entries of each array. Blending is not enabled here, so c.A only has an effect if the
        /// caller has blending on.
        /// </summary>
        public static void DrawTexturedPlanar2d(PlanarShape3 shape, Color c, uint texid)
        {
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texid);
            Gl.glColor4ub(c.R, c.G, c.B, c.A);
            Gl.glBegin(Gl.GL_QUADS);
            Gl.glTexCoord2d(shape.texCoord[0].x, shape.texCoord[0].y);
            Gl.glVertex2d(shape.points2[0].pos.x, shape.points2[0].pos.y);
            Gl.glTexCoord2d(shape.texCoord[1].x, shape.texCoord[1].y);
            Gl.glVertex2d(shape.points2[1].pos.x, shape.points2[1].pos.y);
            Gl.glTexCoord2d(shape.texCoord[2].x, shape.texCoord[2].y);
            Gl.glVertex2d(shape.points2[2].pos.x, shape.points2[2].pos.y);
            Gl.glTexCoord2d(shape.texCoord[3].x, shape.texCoord[3].y);
            Gl.glVertex2d(shape.points2[3].pos.x, shape.points2[3].pos.y);
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);
        }

        /// <summary>
        /// Flattens the shape by dropping z, drawing a faint fill (alpha 5) and a gray outline. It
        /// uses no instance state even though it is an instance method.
        /// </summary>
        public void DrawPlanar2D(PlanarShape3 shape, Color c)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            if (shape.isClosed)
            {
                Gl.glColor4ub(c.R, c.G, c.B, 5);
                Gl.glBegin(Gl.GL_POLYGON);
                foreach (Point3 p in shape.points)
                {
                    Gl.glVertex2d(p.pos.x, p.pos.y);
                }
                Gl.glEnd();
            }
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            // The outline colour is fixed at gray 92 with full alpha.
            Gl.glColor3ub(92, 92, 92);
            Gl.glLineWidth(1.0f);
            Gl.glBegin(Gl.GL_LINES);
            int edgeCount = shape.isClosed ? shape.points.Length : shape.points.Length - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                Point3 a = shape.points[i];
                Point3 b = shape.points[(i + 1) % shape.points.Length];
                Gl.glVertex2d(a.pos.x, a.pos.y);
                Gl.glVertex2d(b.pos.x, b.pos.y);
            }
            Gl.glEnd();
            Gl.glDisable(Gl.GL_BLEND);
        }




        /// <summary>
        /// Draws the outline of an axis-aligned rectangle. The current matrix becomes identity for
        /// the draw and is restored afterwards, so the corners ignore whatever transform was on
        /// that matrix.
        /// </summary>
        public static void DrawRect(Vector2d start, Vector2d end, Color c)
        {
            Gl.glPushMatrix();
            Gl.glLoadIdentity();
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_LINE);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glRectd(start.x, start.y, end.x, end.y);
            // Polygon mode is always set back to fill for both faces, not to the mode it had
            // before.
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glPopMatrix();
        }

        /// <summary>
        /// Same as DrawRect but filled; both glPolygonMode calls set fill.
        /// </summary>
        public static void DrawRectFill(Vector2d start, Vector2d end, Color c)
        {
            Gl.glPushMatrix();
            Gl.glLoadIdentity();
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glRectd(start.x, start.y, end.x, end.y);
            Gl.glPolygonMode(Gl.GL_FRONT_AND_BACK, Gl.GL_FILL);
            Gl.glPopMatrix();
        }


        /// <summary>
        /// Draws a textured square of side 2 × size centred on p; the round shape comes from the
        /// texture's alpha, not from geometry. Alpha is taken from c.A.
        /// </summary>
        public void DrawCircle2D(Vector2d p, Color c, int size, uint texId)
        {

            Gl.glColor4ub(c.R, c.G, c.B, c.A);
            Gl.glEnable(Gl.GL_BLEND);                                     // Enable Blending
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);   // Type Of Blending To Perform
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texId);
            Gl.glBegin(Gl.GL_QUADS);
            Gl.glTexCoord2f(0f, 0f); Gl.glVertex2d(p.x - size, p.y - size);   // First Texture And Polygon Coord
            Gl.glTexCoord2f(0f, 1f); Gl.glVertex2d(p.x - size, p.y + size);    // Second Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 1f); Gl.glVertex2d(p.x + size, p.y + size);  // Third Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 0f); Gl.glVertex2d(p.x + size, p.y - size); // Fourth Texture And Polygon Coord
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glDisable(Gl.GL_BLEND);

        }


        /// <summary>
        /// Draws a circle of radius radius twice, once as 50 line segments and once as a filled
        /// disk, both at alpha 50. The blend function is not set here, and blending is still
        /// enabled on return.
        /// </summary>
        public static void DrawCircle2(Vector2d p, Color c, float radius)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glColor4ub(c.R, c.G, c.B, 50);
            int num_segments = 50;
            // theta = 2π / 50 ≈ 0.1257 rad, or 7.2° per segment.
            double theta = Math.PI * 2 / num_segments;
            Gl.glLineWidth(1.0f);
            Gl.glBegin(Gl.GL_LINES);


            for (int ii = 0; ii < num_segments; ii++)
            {
                double angle = ii * theta;
                double x = p.x + radius * Math.Cos(angle);
                double y = p.y + radius * Math.Sin(angle);
                // For the last segment, ii = 49, anglenext = 50θ = 2π, which brings the ring back
                // to its starting point.
                double anglenext = (ii + 1) * theta;
                double xnext = p.x + radius * Math.Cos(anglenext);
                double ynext = p.y + radius * Math.Sin(anglenext);
                Gl.glVertex2d(x, y);
                Gl.glVertex2d(xnext, ynext);
            }
            Gl.glEnd();


            Gl.glLineWidth(1.0f);
            // The disk reuses the same 50 vertices; a regular polygon is convex, which GL_POLYGON
            // needs.
            Gl.glBegin(Gl.GL_POLYGON);


            for (int ii = 0; ii < num_segments; ii++)
            {
                double angle = ii * theta;
                double x = p.x + radius * Math.Cos(angle);
                double y = p.y + radius * Math.Sin(angle);
                Gl.glVertex2d(x, y);
            }
            Gl.glEnd();

        }

        /// <summary>
        /// Draws one ring of the rotation handle. coords is an n×2 table of 2D ring points, each
        /// placed in the plane perpendicular to axis and offset by center. An axis outside 0..2
        /// draws black with zero offsets, so every vertex falls on center.
        /// </summary>
        public static void DrawRotationCircle3D(Vector3d center, int axis, double[,] coords, bool highlight, Matrix4d IdenMat)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Color c = Color.Black;
            switch (axis)
            {
                case 0: c = Color.Red; break;
                case 1: c = Color.Green; break;
                case 2: c = Color.Blue; break;
            }
            // A highlighted ring gets alpha 250 and width 3; otherwise alpha 160 and width 2.
            if (highlight)
            {
                Gl.glColor4ub(c.R, c.G, c.B, 250);
                Gl.glLineWidth(3.0f);
            }
            else
            {
                Gl.glColor4ub(c.R, c.G, c.B, 160);

                Gl.glLineWidth(2.0f);
            }
            // Row i is joined to row (i+1) mod n, so the last point connects back to the first.
            int numpts = coords.GetLength(0);
            Gl.glBegin(Gl.GL_LINES);
            for (int i = 0; i < numpts; i++)
            {
                double x1 = coords[i, 0];
                double y1 = coords[i, 1];
                double x2 = coords[(i + 1) % numpts, 0];
                double y2 = coords[(i + 1) % numpts, 1];
                Vector3d p1 = center;
                Vector3d p2 = center;
                Vector3d t1 = new Vector3d();
                Vector3d t2 = new Vector3d();
                // Axis 0 (x) places points in the YZ plane, 1 in XZ and 2 in XY. The table's first
                // column always fills the first free coordinate.
                switch (axis)
                {

                    case 0:
                        {
                            t1 += new Vector3d(0, x1, y1);
                            t2 += new Vector3d(0, x2, y2);
                            break;
                        }
                    case 1:
                        {
                            t1 += new Vector3d(x1, 0, y1);
                            t2 += new Vector3d(x2, 0, y2);
                            break;
                        }
                    case 2:
                        {
                            t1 += new Vector3d(x1, y1, 0);
                            t2 += new Vector3d(x2, y2, 0);
                            break;
                        }
                }
                p1 += t1;
                p2 += t2;
                Gl.glVertex3d(p1.x, p1.y, p1.z);
                Gl.glVertex3d(p2.x, p2.y, p2.z);
            }
            Gl.glEnd();
            // Line width is reset to 1, but blending is left enabled.
            Gl.glLineWidth(1.0f);
        }

        /**
         * Draw one axis of the translation handle. This function considers three
         * special cases: 1) if the axis is invalid, nothing will be drawn. 2) +/-
         * axis will be highlighted. 3) if the user chooses to have an arrow rather
         * than a line, then an arrow will be drawn.
         * 
         * @param center
         *            the center of the translation handle
         * @param axis
         *            an integer number indicating the axis. 0 means x, 1 means y, 2
         *            means z.
         * @param coords
         *            line or arrow coords
         * @param arrow
         *            draw a line if false, draw an arrow if true.
         * @param highlight
         *            highlight the axis if true.
         */
        public static void DrawTranslationAxis(Vector3d center, int axis,
                Vector3d[,] coords, bool arrow, bool highlight)
        {
            // A negative axis returns before any GL state changes. A non-negative axis must be
            // less than coords.GetLength(1), because it indexes the table's second dimension.
            if (axis < 0)
            {
                return;
            }
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glHint(Gl.GL_LINE_SMOOTH_HINT, Gl.GL_NICEST);

            Gl.glLineWidth(2.0f);

            Color c = Color.Black;
            switch (axis)
            {
                case 0: c = Color.Red; break;
                case 1: c = Color.Green; break;
                case 2: c = Color.Blue; break;
            }
            if (highlight)
            {
                Gl.glColor4ub(c.R, c.G, c.B, 250);
                Gl.glLineWidth(3.0f);
            }
            else
            {
                Gl.glColor4ub(c.R, c.G, c.B, 160);

                Gl.glLineWidth(2.0f);
            }
            Gl.glBegin(Gl.GL_LINES);


            // Rows are read in pairs, with rows 2k and 2k+1 forming one segment. Without an arrow
            // only rows 0 and 1 are drawn; with one, for example, 6 rows give 3 segments. The row
            // count must be even.
            int ncoords = coords.GetLength(0);
            if (!arrow)
            {
                ncoords = 2;
            }
            for (int idx = 0; idx < ncoords; idx += 2)
            {
                Vector3d p1 = coords[idx, axis] + center;
                Vector3d p2 = coords[idx + 1, axis] + center;
                Gl.glVertex3d(p1.x, p1.y, p1.z);
                Gl.glVertex3d(p2.x, p2.y, p2.z);
            }

            Gl.glEnd();
            // Smoothing, blending and line width are all put back, unlike in DrawRotationCircle3D.
            Gl.glDisable(Gl.GL_LINE_SMOOTH);
            Gl.glDisable(Gl.GL_BLEND);
            Gl.glLineWidth(1.0f);
        }

        /// <summary>
        /// Draws each brush sample as a single point at alpha 120. Blending is not enabled here, so
        /// that alpha only shows if the caller has blending on.
        /// </summary>
        public static void DrawStroke2(BrushStroke bs, Color c, float size)
        {
            Gl.glColor4ub(c.R, c.G, c.B, 120);
            Gl.glPointSize(size);
            Gl.glBegin(Gl.GL_POINTS);
            foreach (BrushPoint p in bs.BrushPoints)
            {
                Gl.glVertex2d(p.pos2.x, p.pos2.y);
            }
            Gl.glEnd();
            Gl.glPointSize(1.0f);
        }


        /// <summary>
        /// Joins consecutive stroke points with separate line segments: n points give n - 1
        /// segments, and 0 or 1 point draws nothing. Line and point smoothing stay enabled
        /// afterwards.
        /// </summary>
        public static void DrawStroke2(PaintStroke stroke, Color c, float size)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);

            Gl.glColor4ub(c.R, c.G, c.B, 255);
            Gl.glLineWidth(size);
            Gl.glBegin(Gl.GL_LINES);
            for (int i = 0; i < stroke.strokePoints.Count-1; i++)
            {
                Gl.glVertex2d(stroke.strokePoints[i].pos2.x, stroke.strokePoints[i].pos2.y);
                Gl.glVertex2d(stroke.strokePoints[i + 1].pos2.x, stroke.strokePoints[i + 1].pos2.y);
            }
            Gl.glEnd();

            Gl.glLineWidth(1.0f);


            Gl.glDisable(Gl.GL_BLEND);

        }

        /// <summary>
        /// Draws the polyline at alpha 100, then a dot at every vertex so that joints look rounded.
        /// The dots share the lines' colour and alpha because the colour is not reset in between.
        /// </summary>
        public static void DrawStroke2(List<Vector2d> stroke, Color c, float size)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);

            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);

            Gl.glColor4ub(c.R, c.G, c.B, 100);
            Gl.glLineWidth(size);
            Gl.glBegin(Gl.GL_LINES);
            for (int i = 0; i < stroke.Count - 1; i++)
            {
                Gl.glVertex2d(stroke[i].x, stroke[i].y);
                Gl.glVertex2d(stroke[i + 1].x, stroke[i + 1].y);
            }
            Gl.glEnd();

            Gl.glLineWidth(1.0f);
            Gl.glPointSize(size + 2.0f);
            Gl.glBegin(Gl.GL_POINTS);
            foreach (Vector2d p in stroke)
            {
                Gl.glVertex2d(p.x, p.y);
            }

            Gl.glEnd();
            Gl.glPointSize(1.0f);
            Gl.glDisable(Gl.GL_BLEND);
          
        }



        /// <summary>
        /// 2D segment in c with no blending, so smoothed edges are not alpha-blended.
        /// </summary>
        public static void DrawLineSegment(Vector2d u, Vector2d v, Color c, float size)
        {
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glLineWidth(size);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex2d(u.x, u.y);
            Gl.glVertex2d(v.x, v.y);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
        }

        /// <summary>
        /// glColor3ub gives alpha 255, so blending here only softens the smoothed edges of the
        /// line.
        /// </summary>
        public static void DrawLineSegment3(Vector3d u, Vector3d v, Color c, float size)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glLineWidth(size);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex3d(u.x, u.y, u.z);
            Gl.glVertex3d(v.x, v.y, v.z);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
            Gl.glDisable(Gl.GL_BLEND);
        }




        /// <summary>
        /// Stretches the canvas texture over a w×h rectangle whose corner is at the origin, with
        /// texture coordinate (0,0) at (0,0). opacity is a 0..1 alpha, e.g. 0.5 for half
        /// transparent.
        /// </summary>
        public static void DrawCanvas(int w, int h, uint canvasTextureId, float opacity)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, canvasTextureId);
            Gl.glColor4f(1.0f, 1.0f, 1.0f, opacity);
            Gl.glBegin(Gl.GL_POLYGON);
            Gl.glTexCoord2f(0f, 0f); Gl.glVertex2f(0f, 0f);   // First Texture And Polygon Coord

            Gl.glTexCoord2f(0f, 1f); Gl.glVertex2f(0f, h);    // Second Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 1f); Gl.glVertex2f(w, h);  // Third Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 0f); Gl.glVertex2f(w, 0f); // Fourth Texture And Polygon Coord
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glDisable(Gl.GL_BLEND);
        }




        /// <summary>
        /// Draws 3D sample points, each in its own colour; samples without pos3 are skipped.
        /// Changing the colour between glBegin and glEnd is allowed.
        /// </summary>
        public void DrawSketchPoints(List<BrushPoint> sketchpoints, float size)
        {
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glPointSize(size);
            Gl.glBegin(Gl.GL_POINTS);
            foreach (BrushPoint p in sketchpoints)
            {

                if (p.pos3 != null)
                {   
                    Gl.glColor3ub(p.color.R, p.color.G, p.color.B);
                    Gl.glVertex3d(p.pos3.pos.x, p.pos3.pos.y, p.pos3.pos.z);

                 
                }

            }
            Gl.glEnd();
            Gl.glPointSize(1.0f);
        }


        /// <summary>
        /// Projects each 3D sample and draws it as a brush quad. Samples without pos3 are skipped.
        /// </summary>
        public void DrawSketchPoints(List<BrushPoint> sketchpoints, uint texid, OpenGLProjector projector)
        {
            Vector3d pp;
            
            foreach (BrushPoint p in sketchpoints)
            {

                if (p.pos3 != null)
                {
                    pp = projector.Project(p.pos3.pos);
                    // Mirrors y within the view: with Height 600, a projected y of 100 becomes
                    // 500.
                    pp.y = parentView.Height - pp.y;
                    DrawBrushPoint((float)pp.x, (float)pp.y, p.size, p.color, texid);
                }

            }
          
        }

        /// <summary>
        /// Uses each point's 2D position directly, with its own size and colour and no projection.
        /// </summary>
        public static void DrawSketchPoints(List<StrokePoint> sketchpoints, uint texid)
        {
            Vector2d pp;

            foreach (StrokePoint p in sketchpoints)
            {
                pp = p.pos2;
                    DrawBrushPoint((float)pp.x, (float)pp.y, p.size, p.color, texid);
               
            }
          
        }



        /// <summary>
        /// Projects every sample with no null check on pos3 and no y mirroring. It calls the Color4
        /// overload of DrawBrushPoint, so alpha comes from color, not from SketchView.Opacity.
        /// </summary>
        public void DrawBrushStroke(BrushStroke stroke, Color4 color, OpenGLProjector projector)
        {
            Vector3d pp;
            foreach (BrushPoint p in stroke.BrushPoints)
            {
                pp = projector.Project(p.pos3.pos);
                DrawBrushPoint((float)pp.x, (float)pp.y, p.size, color, stroke.TexId);
            }
        }


        /**
         * Draw a brush strokes in 3D.
         */

        public void DrawBrushStroke(BrushStroke stroke, Color color, OpenGLProjector projector)
        {
            // Same path as the Color4 overload, but it reaches the System.Drawing.Color version of
            // DrawBrushPoint, which takes alpha from SketchView.Opacity and ignores color.A.
            Vector3d pp;
            foreach (BrushPoint p in stroke.BrushPoints)
            {
                pp = projector.Project(p.pos3.pos);
                DrawBrushPoint((float)pp.x, (float)pp.y, p.size, color, stroke.TexId);
            }
        }
       

        /// <summary>
        /// Applies one size to every point while keeping each point's own colour.
        /// </summary>
        public static void DrawBrushPointsTextured(List<BrushPoint> points, float size, uint texid)
        {          
            foreach (BrushPoint b in points)
            {
                DrawBrushPoint(b.pos2.x,b.pos2.y,size,b.color,texid);
            }
        }


        /**
         * Draw a brush stroke in 2D with the given color. Nothing is drawn if the
         * stroke is null.
         * 
         * @param stroke
         *            the stroke whose BrushPoints are drawn.
         */
        public void DrawBrushStroke(BrushStroke stroke, System.Drawing.Color color)
        {
            if (stroke != null)
            {
                foreach (BrushPoint p in stroke.BrushPoints)
                {
                    // Each sample keeps its own size, but all of them share the given colour and
                    // the stroke's texture.
                    DrawBrushPoint(p.pos2.x, p.pos2.y, p.size, color, stroke.TexId);

                }
            }
        }

        /// <summary>
        /// Like the overload above, but the colour comes from stroke.Color; a null stroke draws
        /// nothing.
        /// </summary>
        public void DrawBrushStroke(BrushStroke stroke)
        {
            if (stroke != null)
            {
                foreach (BrushPoint p in stroke.BrushPoints)
                {
                    DrawBrushPoint(p.pos2.x, p.pos2.y, p.size, stroke.Color, stroke.TexId);

                }
            }
        }


        /// <summary>
        /// Draws an X whose two diagonals span a square of half-side size around p.
        /// </summary>
        public static void DrawCross2D(Vector2d p, float size, Color c)
        {
                      
            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glColor3ub(c.R,c.G, c.B);
            Gl.glLineWidth(2.0f);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex2d(p.x - size, p.y - size);
            Gl.glVertex2d(p.x + size, p.y + size);
            Gl.glVertex2d(p.x + size, p.y - size);
            Gl.glVertex2d(p.x - size, p.y + size);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
        }


        /// <summary>
        /// Draws a plus sign with arms of length size, then a gray square outline of half-side
        /// size. DrawRect loads identity while it draws, so the square and the plus line up only if
        /// the current matrix already is identity.
        /// </summary>
        public static void DrawCross2DPlus(Vector2d p, float size, Color c, float linewidth=2.0f)
        {

            Gl.glEnable(Gl.GL_LINE_SMOOTH);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glLineWidth(linewidth);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex2d(p.x - size, p.y);
            Gl.glVertex2d(p.x + size, p.y);
            Gl.glVertex2d(p.x, p.y - size);
            Gl.glVertex2d(p.x, p.y + size);
            Gl.glEnd();
            Gl.glLineWidth(1.0f);
            DrawRect(p - new Vector2d(size,size),p + new Vector2d(size,size),Color.Gray);
        }


        /// <summary>
        /// One smoothed 2D point of diameter size; blending is not enabled.
        /// </summary>
        public static void DrawPoint2D(Vector2d p, float size,Color c)
        {
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glColor3ub(c.R,c.G,c.B);
            Gl.glPointSize(size);
            Gl.glBegin(Gl.GL_POINTS);
            Gl.glVertex2d(p.x, p.y);
            Gl.glEnd();
            Gl.glPointSize(1.0f);
        }

        /// <summary>
        /// 3D counterpart of DrawPoint2D.
        /// </summary>
        public static void DrawPoint3(Vector3d p, float size, Color c)
        {
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glPointSize(size);
            Gl.glBegin(Gl.GL_POINTS);
            Gl.glVertex3d(p.x, p.y, p.z);
            Gl.glEnd();
            Gl.glPointSize(1.0f);
        }





        /// <summary>
        /// Draws every point in one colour, without smoothing or blending.
        /// </summary>
        public static void DrawPoints(List<Point3> points, float size, Color c)
        {
            Gl.glColor3ub(c.R, c.G, c.B);
            Gl.glPointSize(size);
            Gl.glBegin(Gl.GL_POINTS);
            foreach (Point3 p in points)
                Gl.glVertex3d(p.pos.x, p.pos.y, p.pos.z);
            Gl.glEnd();
            Gl.glPointSize(1.0f);
        }

        /// <summary>
        /// 2D points at alpha 150 with smoothing. Smoothing stays on afterwards, while blending is
        /// turned off.
        /// </summary>
        public static void DrawPoints2(List<Vector2d> points, float size, Color c)
        {
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glEnable(Gl.GL_POINT_SMOOTH);
            Gl.glColor4ub(c.R, c.G, c.B, 150);
            Gl.glPointSize(size);
            Gl.glBegin(Gl.GL_POINTS);
            foreach (Vector2d p in points)
                Gl.glVertex2d(p.x, p.y);
            Gl.glEnd();
            Gl.glPointSize(1.0f);
            Gl.glDisable(Gl.GL_BLEND);
        }







        /**
         * Setup the initial NeHe light. 
         */
        private static void SetDefaultLight()
        {
            // All three positions have w = 0, which OpenGL treats as directional lights shining
            // from those directions. Positions are transformed by the modelview matrix current at
            // this call.
            float[] position = { 0.1f, 0.1f, -0.02f, 0.0f };
            float[] position2 = { -0.1f, 0.1f, -0.02f, 0.0f };
            float[] position3 = { 0.0f, 0.0f, 0.1f, 0.0f };
            float[] specular = {0.7f,0.7f,0.8f, 1.0f};
            float[] diffuse = { 0.8f, 0.7f, 0.7f, 1.0f };
            float[] white = { 1.0f, 1.0f, 1.0f, 1.0f };
            Gl.glEnable(Gl.GL_LIGHT0);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_POSITION, position);
            // LIGHT0 uses the bluish specular array for both its diffuse and specular colour;
            // LIGHT1 uses the warmer diffuse array for both.
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, specular);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_SPECULAR, specular);
            Gl.glEnable(Gl.GL_LIGHT1);// Enables Light1.
            Gl.glLightfv(Gl.GL_LIGHT1, Gl.GL_POSITION, position2);
            Gl.glLightfv(Gl.GL_LIGHT1, Gl.GL_DIFFUSE, diffuse);
            Gl.glLightfv(Gl.GL_LIGHT1, Gl.GL_SPECULAR, diffuse);

            // LIGHT2 shines white along +z.
            Gl.glEnable(Gl.GL_LIGHT2);
            Gl.glLightfv(Gl.GL_LIGHT2, Gl.GL_POSITION, position3);
            Gl.glLightfv(Gl.GL_LIGHT2, Gl.GL_DIFFUSE, white);
            Gl.glLightfv(Gl.GL_LIGHT2, Gl.GL_SPECULAR, white);

        }



        /**
         * Setup the additional lights.
         */
        private static void SetAdditionalLight()
        {
            // With no extra lights nothing is done; otherwise lightIDs and lightcolors are read at
            // the same index as lightPositions.
            if (lightPositions.Count == 0)
            {
                return;
            }
            else
            {
                for (int i = 0; i < lightPositions.Count; i++)
                {

                    // Each lightIDs value goes straight to glEnable and glLightfv, so it must be a
                    // GL_LIGHTn constant.
                    Gl.glEnable(lightIDs[i]);
                    Gl.glLightfv(lightIDs[i], Gl.GL_POSITION, lightPositions[i]);
                    Gl.glLightfv(lightIDs[i], Gl.GL_DIFFUSE, lightcolors[i]);
                    Gl.glLightfv(lightIDs[i], Gl.GL_SPECULAR, lightcolors[i]);

                }

            }
        }
        /**
         * Setup the initial NeHe material
         */
        private static void SetDefaultMaterial()
        {
            // The same material is set for front and back faces.
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT, matAmbient);
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_DIFFUSE, matDiffuse);
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_SPECULAR, matSpecular);
            Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_SHININESS, shine);
        }



        /**
         * Draw a brush stroke in 3D. All the 3D samples in the stroke are
         * projected to 2D screen space with the projector. For each sample, the
         * projected point is the center of the current sample. Then simply use
         * DrawBrushPoint() to draw it on the screen.
         * 
         * @param stroke
         *            a stroke, including a series of 3D points that should be
         *            projected and drawn
         */
        private void DrawBrushStroke3D(BrushStroke stroke, OpenGLProjector projector)
        {
            // Projects each sample and draws it in stroke.Color, with no y mirroring. Every sample
            // must have pos3 set.
            Vector3d pp;
            foreach (BrushPoint p in stroke.BrushPoints)
            {
                pp = projector.Project(p.pos3.pos);
                DrawBrushPoint((float)pp.x, (float)pp.y, p.size, stroke.Color, stroke.TexId);
            }
        }


        /// <summary>
        /// Draws each sample at pos2 as given, so those positions must already be in the current 2D
        /// drawing coordinates.
        /// </summary>
        private void DrawBrushStroke2D(BrushStroke stroke, OpenGLProjector projector)
        {
            foreach (BrushPoint p in stroke.BrushPoints)
            {
                DrawBrushPoint( p.pos2.x, p.pos2.y, p.size, stroke.Color, stroke.TexId);
            }
        }


        /// <summary>
        /// Uses the point's own position, size and colour.
        /// </summary>
        public static void DrawBrushPoint(BrushPoint point, uint texid)
        {
            DrawBrushPoint(point.pos2.x, point.pos2.y, point.size, point.color, texid);
        }

        /// <summary>
        /// Draws a textured square of side 2 × size centred on (x, y): size 8 gives 16×16. Alpha
        /// comes from SketchView.Opacity, not from c.A.
        /// </summary>
        public static void DrawBrushPoint(double x, double y, float size, System.Drawing.Color c, uint texid)
        {
            // Opacity 0.5 gives (byte)127.5 = 127 after truncation.
            Gl.glColor4ub(c.R, c.G, c.B, (byte)(SketchView.Opacity * 255f));
            Gl.glEnable(Gl.GL_BLEND);                                     // Enable Blending
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texid);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);   // Type Of Blending To Perform
           
            
            Gl.glBegin(Gl.GL_QUADS);
            Gl.glTexCoord2f(0f, 0f); Gl.glVertex2d(x - size, y - size);   // First Texture And Polygon Coord
            Gl.glTexCoord2f(0f, 1f); Gl.glVertex2d(x - size, y + size);    // Second Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 1f); Gl.glVertex2d(x + size, y + size);  // Third Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 0f); Gl.glVertex2d(x + size, y - size); // Fourth Texture And Polygon Coord
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glDisable(Gl.GL_BLEND);
        }




        /// <summary>
        /// Same quad as the public overload, but alpha comes from c.a directly, so
        /// SketchView.Opacity has no effect.
        /// </summary>
        private static void DrawBrushPoint(double x, double y, float size, Color4 c, uint texid)
        {
            Gl.glColor4ub(c.r, c.g, c.b, c.a);

            Gl.glEnable(Gl.GL_BLEND);                                     // Enable Blending
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texid);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);   // Type Of Blending To Perform
            Gl.glBegin(Gl.GL_QUADS);
            Gl.glTexCoord2f(0f, 0f); Gl.glVertex2d(x - size, y - size);   // First Texture And Polygon Coord
            Gl.glTexCoord2f(0f, 1f); Gl.glVertex2d(x - size, y + size);    // Second Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 1f); Gl.glVertex2d(x + size, y + size);  // Third Texture And Polygon Coord
            Gl.glTexCoord2f(1f, 0f); Gl.glVertex2d(x + size, y - size); // Fourth Texture And Polygon Coord
            Gl.glEnd();
            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glDisable(Gl.GL_BLEND);
        }

    }
}

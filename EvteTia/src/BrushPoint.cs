/*
 * One sample of a brush stroke: a 2D position, an optional 3D position, a color and a size, plus
 * the strokes that touch this point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteTia
{
    public class BrushPoint
    {
        public MyGeometry.Vector2d pos2;
        public Point3 pos3;
        public System.Drawing.Color color;
        public float size;

        public List<BrushStroke> adjstrokes;

        public BrushPoint() { 
            this.adjstrokes = new List<BrushStroke>();
        }

        public BrushPoint(float x, float y, float size)
        {
            this.pos2 = new MyGeometry.Vector2d(x, y);
            this.size = size;
            this.adjstrokes = new List<BrushStroke>();
        }

        public void AddAdjStroke(BrushStroke bs)
        {
            // Contains compares by reference because BrushStroke does not override Equals, so each
            // stroke object is listed once.
            if (!adjstrokes.Contains(bs)) { adjstrokes.Add(bs); }
        }

    }

    
}

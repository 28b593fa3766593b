/*
 * Records one paint stroke as a colour, a uint id and an ordered list of brush points that
 * AddBrushPoint extends.
 */
using System.Collections.Generic;

using MyGeometry;

namespace EvteTia
{
    public class PaintStroke
    {
        public uint painttxtId_;
        public System.Drawing.Color color = System.Drawing.Color.Tan;
        public List<BrushPoint> strokePoints = new List<BrushPoint>();
        public List<Vector2d> strokeVec2d = new List<Vector2d>();

        public PaintStroke(uint txtid, System.Drawing.Color c)
        {
            painttxtId_ = txtid;
            color = c;
        }

        /// <summary>
        /// Stores the caller's list itself rather than a copy, so added points also show up there;
        /// colour stays Tan and the id zero.
        /// </summary>
        public PaintStroke(List<BrushPoint> strokePoints)
        {
            this.strokePoints = strokePoints;
        }

        public void AddBrushPoint(BrushPoint point)
        {
            strokePoints.Add(point);
        }

    }
}

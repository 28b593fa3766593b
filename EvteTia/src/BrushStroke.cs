/*
 * A stroke is an ordered list of brush points tagged with a type, a texture id and a color, and
 * Length measures its 2D path.
 */
using System;
using System.Collections.Generic;

namespace EvteTia
{
    public class BrushStroke
    {
        private byte type;
        public MyGeometry.Vector3d principalDir;
        public Plane plane;
        private uint texid;
        private System.Drawing.Color color;
        private List<BrushPoint> points;

        public BrushStroke(byte type, uint texid, System.Drawing.Color color)
        {
            this.type = type;
            this.texid = texid;
            this.color = color;
            points = new List<BrushPoint>();
        }

        public byte Type
        {
            get { return type; }
        }

        public uint TexId
        {
            get { return texid; }
            set { texid = value; }
        }

        public System.Drawing.Color Color
        {
            set { color = value; }
            get { return color; }
        }

        public bool islinear
        {
            get;
            set;
        }

        public List<BrushPoint> BrushPoints
        {
            get { return points; }
        }

        /// <summary>
        /// Only appends; it does not add this stroke to the point's adjstrokes, which is done
        /// through BrushPoint.AddAdjStroke.
        /// </summary>
        public void AddBrushPoint(BrushPoint point)
        {
            points.Add(point);
        }

        public double Length()
        {
            // With zero or one point roof is at most 0, so the loop is skipped and the length is
            // 0; points (0,0), (3,4), (3,10) give 5 + 6 = 11.
            int roof = points.Count - 1;
            double length = 0;
            for (int i = 0; i < roof; i++)
            {
                length += (points[i + 1].pos2 - points[i].pos2).Length();
            }
            return length;
        }
    }
}

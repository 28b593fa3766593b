/*
 * A 2D point that keeps oldpos as the base of a drag. Translate offsets from oldpos, so repeated
 * calls replace the offset until UpdateOldPos commits it: with oldpos (1,1), two Translate((2,0))
 * calls end at (3,1). Clone keeps pos and index, and resets oldpos and txpos to pos.
 */
namespace EvteTia
{
    public class Point2 : System.ICloneable
    {
        public MyGeometry.Vector2d pos;
        public MyGeometry.Vector2d oldpos;
        public MyGeometry.Vector2d txpos;//texturing coordinate
        public int index = -1;
        public Point2(MyGeometry.Vector2d pt)
        {
            this.txpos = this.oldpos = this.pos = pt;
        }

        public Point2()
        {
            this.txpos = this.oldpos = this.pos = new MyGeometry.Vector2d();
        }

        public void Translate(MyGeometry.Vector2d off)
        {
            this.pos = this.oldpos + off;
        }

        public void UpdateOldPos()
        {
            this.oldpos = this.pos;
        }

        public object Clone()
        {
            Point2 p2 = new Point2(this.pos);
            p2.index = this.index;
            return p2;
        }
    }
}

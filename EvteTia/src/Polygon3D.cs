/*
 * A PlanarShape3 that takes its vertex array as given, without computing center or normal, plus a
 * factory for a closed 20-sided circle.
 */
namespace EvteTia
{


    public class Polygon3D : PlanarShape3
    {
        public Polygon3D() : base()
        {
            
        }

        public Polygon3D(Point3[] pts) : base()
        {
            this.points = pts;
        }

        public static Polygon3D UnitCircle()
        {
            // A radius of 0.5 gives a diameter of 1, and the 20 samples sit 18° apart in the z = 0
            // plane; center and normal stay unset.
            double radii = 0.5;
            int sample_rate = 20;
            double rad = 2 * System.Math.PI / sample_rate;
            double height = 0.0;
            System.Collections.Generic.List<Point3> pts = new System.Collections.Generic.List<Point3>();
            for (int i = 0; i < sample_rate; i++)
            {
                double a = i * rad;
                double x = radii * System.Math.Cos(a);
                double y = radii * System.Math.Sin(a);
                MyGeometry.Vector3d p = new MyGeometry.Vector3d(x, y, height);
                pts.Add(new Point3(p));
            }
            Polygon3D poly = new Polygon3D(pts.ToArray());
            poly.isClosed = true;
            return poly;
        }
    }

}

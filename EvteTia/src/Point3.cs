/*
 * A 3D point with a working pos and a saved origin_pos. Transform moves pos in place,
 * Transform_to_origin stores a transformed pos into origin_pos, and Transform_from_origin rebuilds
 * pos from origin_pos, so transforms taken from the saved pose do not stack. CalTransform returns
 * the moved position without storing it.
 */
namespace EvteTia
{

    public class Point3 : Editable
    {
        public MyGeometry.Vector3d pos;
        public MyGeometry.Vector3d origin_pos;

        public Point3(double x, double y, double z)
        {
            pos = new MyGeometry.Vector3d(x, y, z);
            origin_pos = new MyGeometry.Vector3d(x, y, z);
        }

        public Point3(MyGeometry.Vector3d p)
        {
            pos = p;
            origin_pos = new MyGeometry.Vector3d(p);
        }

        public void Transform(MyGeometry.Matrix4d T)
        {
            pos = (T * new MyGeometry.Vector4d(pos)).XYZ();
        }

        public void Transform_from_origin(MyGeometry.Matrix4d T)
        {
            pos = (T * new MyGeometry.Vector4d(origin_pos)).XYZ();
        }

        public void Transform_to_origin(MyGeometry.Matrix4d T)
        {
            origin_pos = (T * new MyGeometry.Vector4d(pos)).XYZ();
        }

        public MyGeometry.Vector3d CalTransform(MyGeometry.Matrix4d T)
        {
            return (T * new MyGeometry.Vector4d(pos)).XYZ();
        }

        /// <summary>
        /// The clone's origin_pos starts equal to pos, not to this point's origin_pos.
        /// </summary>
        public object Clone()
        {
            return new Point3(this.pos);
        }
    }

}

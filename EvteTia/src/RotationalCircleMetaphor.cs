/*
 * Builds a sampled circle polygon and turns two picked 3D points into a rotation about the
 * circle's normal through its center. Each point snaps to its nearest sample, and the angle is the
 * index difference times one sample step, so rotations come in steps of 360° divided by the sample
 * count. The chosen indices are stored so that DrawMetaphorPoints can mark them once
 * GetRotationMatrix has run.
 */
namespace EvteTia
{

    public class RotationalCircleMetaphor : PlanarShape3
    {
        double radius;
        int sampleRate = 100;
        int startIndex = -1;
        int endIndex = -1;
        /// <summary>
        /// Scales the unit circle to radii, turns its normal onto axis and moves it to center, with
        /// the matrices acting right to left. The cloned array shares its Point3 objects with the
        /// temporary circle.
        /// </summary>
        public RotationalCircleMetaphor(MyGeometry.Vector3d center, MyGeometry.Vector3d axis, double radii, int sample_rate = 100) : base()
        {
            PlanarShape3 cir = PlanarShape3.UnitCircle3D(sample_rate);
            MyGeometry.Matrix4d Sc = MyGeometry.Matrix4d.ScalingMatrix(radii, radii, radii);
            MyGeometry.Matrix4d T_rotate = MyGeometry.Matrix4d.RotationMatrixU2V(cir.normal, axis);
            MyGeometry.Matrix4d Tra = MyGeometry.Matrix4d.TranslationMatrix(center);
            cir.Transform(Tra * T_rotate * Sc);
            this.points = cir.points.Clone() as Point3[];
            this.ComputeCenter();
            this.ComputeNormal();
            this.radius = radii;
            this.sampleRate = sample_rate;
        }

        /// <summary>
        /// The radius is half the longer of the first two edges, so a 2 by 4 rectangle gives radius
        /// 2; the circle takes the shape's center and normal.
        /// </summary>
        public RotationalCircleMetaphor(PlanarShape3 shape, int sample_rate = 100) : base()
        {
            MyGeometry.Vector3d x_dir = shape.points[1].pos - shape.points[0].pos;
            double w = x_dir.Length();
            double h = (shape.points[2].pos - shape.points[1].pos).Length();
            double radii = System.Math.Max(w, h) / 2;
            PlanarShape3 cir = PlanarShape3.UnitCircle3D(sample_rate);
            MyGeometry.Matrix4d Sc = MyGeometry.Matrix4d.ScalingMatrix(radii, radii, radii);
            MyGeometry.Matrix4d T_rotate = MyGeometry.Matrix4d.RotationMatrixU2V(cir.normal, shape.normal);
            MyGeometry.Matrix4d Tra = MyGeometry.Matrix4d.TranslationMatrix(shape.center);
            cir.Transform(Tra * T_rotate * Sc);
            this.points = cir.points.Clone() as Point3[];
            this.ComputeCenter();
            this.ComputeNormal();
            this.radius = radii;
            this.sampleRate = sample_rate;
        }

        public MyGeometry.Matrix4d GetRotationMatrix(MyGeometry.Vector3d u, MyGeometry.Vector3d v)
        {
            this.startIndex = this.SelectPointIndex(u);
            this.endIndex = this.SelectPointIndex(v);
            // With 100 samples, start index 10 and end index 35 give (10 - 35) × 3.6° = -90°,
            // expressed in radians.
            double ang = (this.startIndex - this.endIndex) * System.Math.PI * 2 / this.sampleRate;
            MyGeometry.Matrix4d rt = MyGeometry.Matrix4d.RotationMatrix(this.normal, ang);

            //To original pose:
            MyGeometry.Matrix4d T_to_origin = MyGeometry.Matrix4d.TranslationMatrix(new MyGeometry.Vector3d() - center);
            MyGeometry.Matrix4d T_from_origin = MyGeometry.Matrix4d.TranslationMatrix(center);
            return T_from_origin * rt * T_to_origin;
        }

        /// <summary>
        /// A linear scan for the nearest sample; on a tie the first sample keeps the slot, and -1
        /// is returned when there are no points.
        /// </summary>
        int SelectPointIndex(MyGeometry.Vector3d u)
        {
            double min_dist = double.MaxValue;
            int cnt = 0;
            int min_idx = -1;
            foreach (Point3 p in points)
            {
                double dist = (p.pos - u).Length();
                if (dist < min_dist) { min_idx = cnt; min_dist = dist; }
                cnt++;
            }
            return min_idx;
        }

        /// <summary>
        /// The start sample is drawn in lime and the end sample in red, each only once its index
        /// has been set.
        /// </summary>
        public void DrawMetaphorPoints()
        {
            if (this.startIndex != -1)
            {
                GLRenderer.DrawPoint3(this.points[startIndex].pos, 7, System.Drawing.Color.Lime);
            }
            if (this.endIndex != -1)
            {
                GLRenderer.DrawPoint3(this.points[endIndex].pos, 7, System.Drawing.Color.Red);
            }
        }
    }

}

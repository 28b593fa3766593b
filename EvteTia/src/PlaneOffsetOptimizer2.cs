/*
 * Extends the plane-offset solve to hinged sketches. Each unknown x[i] is an offset along plane
 * i's normal, except for a plane whose undetermined sketch has a rotatable hinge; there x[i] is
 * the angle the plane turns about its hinge line. Init counts residuals and collects those
 * rotatable hinge planes. Optimize runs an alglib Levenberg–Marquardt solve with finite-difference
 * derivatives, calling function for contact, ground and projected-stroke-length residuals, and
 * then moves every plane in place through Plane.Update. FindHingePlaneCenterNormal rebuilds a
 * hinge plane from its neighbour's current pose; function, OutputEnergy and the final update all
 * share it.
 */
using System;
using System.Collections.Generic;
using MyGeometry;

namespace EvteTia
{
    public class PlaneOffsetOptimizer2
    {
        double[] initialx;
        VPCamera camera;
        List<SketchContact> sketchContacts;
        List<Plane> planes;
        List<double[]> variableRange;
        double energy;
        /// <summary>
        /// Residual count. function fills func in the order contacts, anchored planes, then
        /// rotationalHingePlanes, and that total must equal this value.
        /// </summary>
        int multivariate = 1;
        bool useGroundConstraint = true;
        /// <summary>
        /// When set, each rotatable hinge plane adds a residual built from the lengths of its
        /// strokes projected onto the rotated plane.
        /// </summary>
        bool useRotationalProejctionLengthConstraint = true;
        /// <summary>
        /// Planes whose sketch is undetermined and has a rotatable hinge, kept in planes order.
        /// Each one adds one residual, and its x entry is read as an angle.
        /// </summary>
        List<Plane> rotationalHingePlanes = new List<Plane>();

        public void Init(VPCamera _camera, List<Plane> _planes, List<double[]> variable_range, List<SketchContact> _sketchContacts)
        {
            // Every unknown starts at 0. For a rotatable hinge plane, angle 0 means its normal
            // equals its neighbour's normal, not its own stored normal.
            int num_vars = _planes.Count;
            initialx = new double[num_vars];
            for (int i = 0; i < num_vars; i++)
            {
                initialx[i] = 0;
            }
            camera = _camera;
            planes = _planes;
            variableRange = variable_range;
            sketchContacts = _sketchContacts;

            multivariate = sketchContacts.Count;//平面の肘と隣の平面の肘の押し込み具合が一致する（T字のつなぎ目が正面から見てきれいに見える）
            if ( useGroundConstraint )
            {
                foreach (Plane p in planes)
                {
                    if (p.hostSketch.fixedPoint != null)
                    {
                        multivariate++;//固定点→平面までの距離
                    }
                }
            }
            if ( useRotationalProejctionLengthConstraint )
            {
                foreach (Plane p in planes)
                {
                    // The same three-part test appears in function, OutputEnergy and Optimize, and
                    // it decides whether x[i] is an angle or an offset.
                    if (p.hostSketch.determined == false && p.hostSketch.isHingeSketch 
                        && p.hostSketch.hinge.hingleType == SketchHingleType.Rotatable)
                    {
                        rotationalHingePlanes.Add(p);
                        multivariate++;//ヒンジで丸めたときの、ヒンジ線を射影した辺の長さ
                    }
                }
            }
        }
        public double[] Optimize()
        {
            // With no residual there is nothing to fit. null is returned and no plane moves, so
            // callers must check for it.
            if (multivariate < 1)
            {
                Console.WriteLine("Not enough constraints.");
                return null;
            }
            double[] x = initialx;
            // Same stopping rule as PlaneOffsetOptimizer: only the gradient bound or 100
            // iterations end the solve.
            double epsg = 0.0000000001;
            double epsf = 0.0;
            double epsx = 0.0;
            int maxits = 100;
            OutputEnergy(x, "before offset optimization:");

            alglib.minlmstate state;
            alglib.minlmreport rep;

            double[] bndl = new double[x.Length];
            double[] bndu = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                bndl[i] = variableRange[i][0];
                bndu[i] = variableRange[i][1];
            }

            // With no Jacobian callback, the solver differences function with step 0.0001. Every
            // residual, including the angle-driven ones, therefore only needs a value.
            alglib.minlmcreatev(multivariate, x,0.0001, out state);
            alglib.minlmsetbc(state, bndl, bndu);
            alglib.minlmsetcond(state, epsg, epsf, epsx, maxits);
            alglib.minlmoptimize(state, function, null, null);
            alglib.minlmresults(state, out x, out rep);
            OutputEnergy(x, "after offset optimization:");

            // Planes are updated only after solving, because function reads the original center
            // and normal of every plane. Updating earlier would compound offsets on each
            // evaluation. All new poses are found before any plane moves, because a hinge plane's
            // pose is built from its neighbour's original center.
            Vector3d[] new_centers = new Vector3d[planes.Count], new_normals = new Vector3d[planes.Count];
            for (int i = 0; i < planes.Count; i++)
            {
                Plane p = planes[i];
                Vector3d new_center = p.center;
                Vector3d new_normal = p.normal;

                if (p.hostSketch.determined == false && p.hostSketch.isHingeSketch
                        && p.hostSketch.hinge.hingleType == SketchHingleType.Rotatable)
                {
                    // Builds the rotated plane from the neighbour's solved pose, with x[i] as the
                    // angle.
                    FindHingePlaneCenterNormal(p, x, out new_center, out new_normal);
                }
                else
                {
                    // Other planes slide along their unchanged normal by the solved offset. For
                    // example, center (0,0,0.5), normal (0,0,1) and x[i] = 0.2 give center
                    // (0,0,0.7).
                    new_center = p.center + x[i] * p.normal;
                    new_normal = p.normal;
                }
                new_centers[i] = new_center;
                new_normals[i] = new_normal;
            }
            for (int i = 0; i < planes.Count; i++)
                planes[i].Update(new_centers[i], new_normals[i]);

            return x;
        }

        /// <summary>
        /// Fills func in three groups. Contact residuals compare the ray parameters where a
        /// contact's viewing ray meets its two host planes; a rotated hinge plane uses the pose
        /// from FindHingePlaneCenterNormal. That difference is scaled by the length of r0 - r1, so
        /// it becomes a distance along the ray rather than a fraction of it. Ground residuals
        /// weight the fixed point's distance from its fixed-point plane by 100. Rotational
        /// residuals add each hinge sketch's projected stroke spans.
        /// </summary>
        void function(double[] x, double[] func, object obj)
        {
            int it = 0;
            foreach (SketchContact sc in sketchContacts) // + 平面間の接点での位置合わせの拘束
            {
                MyGeometry.Vector3d[] p = GetParams(sc.pos2);
                MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction

                MeshSketchObject[] sketch_pair = { sc.sketch1, sc.sketch2 };
                double[] val = new double[2];
                double line_scale = (r0 - r1).Length();
                for (int i = 0; i < 2; i++)
                {
                    Plane plane = sketch_pair[i].hostPlane;
                    // For an offset plane, index picks its x entry. For a rotated plane, the angle
                    // is looked up inside FindHingePlaneCenterNormal instead.
                    int index = planes.IndexOf(plane);

                    if (sketch_pair[i].determined == false && sketch_pair[i].isHingeSketch
                        && sketch_pair[i].hinge.hingleType == SketchHingleType.Rotatable)
                    {
                        Vector3d new_center; Vector3d new_normal;
                        FindHingePlaneCenterNormal(plane, x, out new_center, out new_normal);
                        val[i] = (new_center - r1).Dot(new_normal) / (r0 - r1).Dot(new_normal);
                    }
                    else
                    {
                        Vector3d pnormal = plane.normal;
                        Vector3d offset_center = plane.center + x[index] * pnormal;
                        val[i] = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                    }
                }
                // line_scale turns the parameter gap into a length: when r0 - r1 has length 2, a
                // gap of 0.1 gives a residual of 0.2.
                func[it] = (val[1] - val[0]) * line_scale;
                it++;
            }

            if (useGroundConstraint)
            {
                // index follows planes order, so x[index] is this plane's own unknown.
                int index = 0; double constraint_weight = 100.0;
                foreach (Plane plane in planes)
                {
                    if (plane.hostSketch.fixedPoint != null)
                    {
                        MyGeometry.Vector3d[] p = GetParams(plane.hostSketch.fixedPoint.pos2);
                        MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction
                        // As in the contact term and the final update, only an undetermined
                        // hinge sketch is treated as rotating.
                        if (plane.hostSketch.determined == false && plane.hostSketch.isHingeSketch
                        && plane.hostSketch.hinge.hingleType == SketchHingleType.Rotatable)
                        {
                            Vector3d new_center; Vector3d new_normal;
                            FindHingePlaneCenterNormal(plane, x, out new_center, out new_normal);
                            double val = (new_center - r1).Dot(new_normal) / (r0 - r1).Dot(new_normal);
                            // Here the ray point uses the rotated plane's center and normal, so
                            // the residual depends on the hinge angle and, through the reference
                            // plane, on the neighbour's unknown.
                            var point_on_opt_plane = r1 + (r0 - r1) * val;
                            {
                                Plane fixed_plane = plane.hostSketch.fixePointPlane;
                                func[it] = (point_on_opt_plane - fixed_plane.center).Dot(fixed_plane.normal) * constraint_weight;
                            }
                        }
                        else
                        {
                            var pnormal = plane.normal;
                            var offset_center = plane.center + x[index] * pnormal;
                            double val = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                            var point_on_opt_plane = r1 + (r0 - r1) * val;
                            {
                                Plane fixed_plane = plane.hostSketch.fixePointPlane;
                                func[it] = (point_on_opt_plane - fixed_plane.center).Dot(fixed_plane.normal) * constraint_weight;
                            }
                        }
                        // it advances only for planes with a fixed point, matching the count made
                        // in Init, while index advances for every plane.
                        it++;
                    }
                    index++;
                }
            }
            // For each rotatable hinge plane, every stroke's first and last screen points are
            // projected onto the rotated plane, and their distances are summed. The residual is
            // that sum with no target value, so the solver prefers angles that shorten these
            // projected spans. For example, ends landing at (0,0,0) and (3,4,0) add 5.
            if ( useRotationalProejctionLengthConstraint ) {
                foreach ( Plane plane in rotationalHingePlanes ){
                    Vector3d hinge_line_pos; Vector3d hinge_line_normal;
                    FindHingePlaneCenterNormal(plane, x, out hinge_line_pos, out hinge_line_normal);
                    MeshSketchObject sketch = plane.hostSketch;
                    // This energy is a local total for one plane, separate from the field of the
                    // same name.
                    double energy = 0.0f;
                    foreach ( MeshStroke stroke in sketch.strokes ){
                        var p0 = camera.ProjectPointToPlane(stroke.strokePoints[0].pos2, hinge_line_pos, hinge_line_normal);
                        // Each stroke needs at least one point. With a single point, both ends
                        // coincide and the stroke adds 0.
                        var p1 = camera.ProjectPointToPlane(stroke.strokePoints[stroke.strokePoints.Count-1].pos2, hinge_line_pos, hinge_line_normal);
                        energy += (p0 - p1).Length();
                    }
                    func[it] = (energy);
                    it++;
                }
            }
        }
        /// <summary>
        /// Computes offset-only residuals and derivatives with the formulas of
        /// PlaneOffsetOptimizer.jacobi. Every plane, hinged or not, is moved along its normal by
        /// x[index].
        /// </summary>
        void jacobi(double[] x, double[] func, double[,] jacoi, object obj)
        {
            int it = 0;
            foreach (SketchContact sc in sketchContacts)
            {
                MyGeometry.Vector3d[] p = GetParams(sc.pos2);
                MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction
                double line_scale = (r0 - r1).Length();
                double val_ij = 0;
                for (int i = 0; i < 2; i++)
                {
                    Plane plane = (i == 0 ? sc.sketch1.hostPlane : sc.sketch2.hostPlane);
                    int index = planes.IndexOf(plane);
                    Vector3d pnormal = plane.normal;
                    Vector3d offset_center = plane.center + x[index] * pnormal;
                    double val = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                    double sign = (i == 0 ? -1 : 1);
                    val_ij += sign  * val;
                    jacoi[it, index] = sign / (r0 - r1).Dot(pnormal);
                }
                func[it] = val_ij;
                it++;
            }
            if (useGroundConstraint)
            {
                int index = 0; double constraint_weight = 100.0;
                foreach (Plane plane in planes)
                {
                    if (plane.hostSketch.fixedPoint != null)
                    {
                        MyGeometry.Vector3d[] p = GetParams(plane.hostSketch.fixedPoint.pos2);
                        MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction
                        var pnormal = plane.normal;
                        var offset_center = plane.center + x[index] * pnormal;
                        double val = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                        var point_on_opt_plane = r1 + (r0 - r1) * val;
                        Plane fixed_plane = plane.hostSketch.fixePointPlane;
                        func[it] = (point_on_opt_plane - fixed_plane.center).Dot(fixed_plane.normal) * constraint_weight;
                        jacoi[it, index] = (r0 - r1).Dot(fixed_plane.normal) / (r0 - r1).Dot(pnormal) * constraint_weight;
                        it++;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Turns a screen point into the points r0 and r1 on its viewing ray at depth -1 and +1. If
        /// either unprojection returns 0, both points are set to the origin.
        /// </summary>
        Vector3d[] GetParams(Vector2d screenpt)
        {
            Vector3d[] param = new Vector3d[2];
            double[] position0 = new double[3], position1 = new double[3];
            if (camera.UnProject(screenpt.x, screenpt.y, -1, position0) == 0 || camera.UnProject(screenpt.x, screenpt.y, 1, position1) == 0)
            {
                position0[0] = position0[1] = position0[2] = 0;
                position1[0] = position1[1] = position1[2] = 0;
            }
            Vector3d r0 = new Vector3d(position0, 0), r1 = new Vector3d(position1, 0);
            param[0] = r0;
            param[1] = r1;

            return param;
        }

        /// <summary>
        /// Gives a hinge plane's pose for the current x. The reference is the plane of the sketch
        /// across the hinge. If that neighbour also has a rotatable hinge, its own rotated pose is
        /// found first by recursion; otherwise the reference is the neighbour plane moved by its
        /// offset in x. The recursion ends only when the chain reaches a neighbour without a
        /// rotatable hinge. A sketch without a hinge keeps its stored center and normal.
        /// </summary>
        void FindHingePlaneCenterNormal(Plane plane, double[] paras,
            out Vector3d new_center, out Vector3d new_normal)
        {
            MeshSketchObject sketch = plane.hostSketch;
            if (!sketch.isHingeSketch)
            {
                new_center = plane.center;
                new_normal = plane.normal;
                return;
            }
            SketchHinge hinge = sketch.hinge;
            // The neighbour is whichever of the hinge's two sketches is not this one.
            Plane neighbor_plane = hinge.sketch1 == sketch ? hinge.sketch2.hostPlane : hinge.sketch1.hostPlane;
            if (neighbor_plane.hostSketch.isHingeSketch &&
                neighbor_plane.hostSketch.hinge.hingleType == SketchHingleType.Rotatable)
            {
                //hingeの引っ掛かりがあるスケッチの場合、まずそのスケッチの平面の中心と法線を修正する
                Vector3d ref_center = neighbor_plane.center;
                Vector3d ref_normal = neighbor_plane.normal;
                FindHingePlaneCenterNormal(neighbor_plane, paras, out ref_center, out ref_normal);
                //んで今まで求めたのヒンジの中心と法線を参考にして、改めてこのスケッチの修正後の中心と法線を求める
                FindHingePlaneCenterNormal(plane, paras, ref_center, ref_normal, out new_center, out new_normal);
            }
            else
            {
                int index = planes.IndexOf(neighbor_plane);
                // A neighbour without a rotatable hinge contributes its offset plane: the center
                // moves by paras[index] along its normal, and the normal is unchanged.
                Vector3d ref_center = neighbor_plane.center + paras[index] * neighbor_plane.normal;
                Vector3d ref_normal = neighbor_plane.normal;
                FindHingePlaneCenterNormal(plane, paras, ref_center, ref_normal, out new_center, out new_normal);
            }
        }

        /// <summary>
        /// Places the hinge line on the reference plane by projecting the two hinge contact points
        /// onto it through the camera. The new center is their midpoint, and the new normal is the
        /// reference normal rotated about the line by paras[index]. Example: projected contacts
        /// (0,0,0) and (2,0,0) give center (1,0,0) and axis (1,0,0). An angle of 0 leaves the
        /// normal equal to the reference normal, so the plane continues the neighbour's plane.
        /// </summary>
        void FindHingePlaneCenterNormal(Plane hingle_plane, double[] paras, 
            Vector3d ref_center, Vector3d ref_normal, 
            out Vector3d new_center, out Vector3d new_normal)
        {
            MeshSketchObject sketch = hingle_plane.hostSketch;
            // A sketch without a hinge has no contacts to place, so it keeps its stored pose
            // whatever the reference.
            if (!sketch.isHingeSketch)
            {
                new_center = hingle_plane.center;
                new_normal = hingle_plane.normal;
                return;
            }
            SketchHinge hinge = sketch.hinge;
            int index = planes.IndexOf(hingle_plane);
            Vector3d proj_normal = ref_normal;
            Vector3d proj_center = ref_center;
            Vector2d hc0 = hinge.contact1.pos2;
            Vector2d hc1 = hinge.contact2.pos2;
            Vector3d ref_hc0 = camera.ProjectPointToPlane(hc0, proj_center, proj_normal);
            Vector3d ref_hc1 = camera.ProjectPointToPlane(hc1, proj_center, proj_normal);
            new_center = (ref_hc0 + ref_hc1) * 0.5;
            Vector3d new_axis = (ref_hc1 - ref_hc0).Normalize();
            double new_angle = paras[index];
            // paras[index] is read as an angle here, so this plane's variableRange pair bounds an
            // angle rather than an offset.
            Matrix4d mat = Matrix4d.RotationMatrix(new_axis, new_angle);
            // The normal is rotated as a 4D vector with w = 1, cut back to three components and
            // renormalised.
            new_normal = (mat * new Vector4d(proj_normal, 1.0)).XYZ().Normalize();
        }

        /// <summary>
        /// Prints x and sums the absolute values of the three residual groups: the contact term
        /// scaled by line_scale, the ground term weighted by 100, and the rotational spans. It
        /// reflects the terms function fills, but as a sum of magnitudes rather than of squares.
        /// The result is kept in energy.
        /// </summary>
        void OutputEnergy(double[] x, string prefix_text)
        {
            Console.Write("x = [");
            for (int i = 0; i < x.Length; i++)
            {
                Console.Write( x[i].ToString("f3") + ",");
            }
            Console.WriteLine("]");
            double sum_contact_err = 0;
            foreach (SketchContact sc in sketchContacts)
            {
                MyGeometry.Vector3d[] p = GetParams(sc.pos2);
                MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction
                MeshSketchObject[] sketch_pair = { sc.sketch1, sc.sketch2 };
                double line_scale = (r0 - r1).Length();
                double[] val = new double[2];
                for (int i = 0; i < 2; i++)
                {
                    Plane plane = sketch_pair[i].hostPlane;
                    int index = planes.IndexOf(plane);

                    if (sketch_pair[i].determined == false && sketch_pair[i].isHingeSketch
                        && sketch_pair[i].hinge.hingleType == SketchHingleType.Rotatable)
                    {
                        Vector3d new_center; Vector3d new_normal;
                        FindHingePlaneCenterNormal(plane, x, out new_center, out new_normal);
                        val[i] = (new_center - r1).Dot(new_normal) / (r0 - r1).Dot(new_normal);
                    }
                    else
                    {
                        Vector3d pnormal = plane.normal;
                        Vector3d offset_center = plane.center + x[index] * pnormal;
                        val[i] = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                    }
                }
                double contact_err = val[1] - val[0];
                sum_contact_err += Math.Abs(contact_err) * line_scale;
            }
            if (useGroundConstraint)
            {
                int index = 0; double constraint_weight = 100.0;
                foreach (Plane plane in planes)
                {
                    if (plane.hostSketch.fixedPoint != null)
                    {
                        MyGeometry.Vector3d[] p = GetParams(plane.hostSketch.fixedPoint.pos2);
                        MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction
                        if (plane.hostSketch.determined == false && plane.hostSketch.isHingeSketch
                        && plane.hostSketch.hinge.hingleType == SketchHingleType.Rotatable)
                        {
                            Vector3d new_center; Vector3d new_normal;
                            FindHingePlaneCenterNormal(plane, x, out new_center, out new_normal);
                            double val = (new_center - r1).Dot(new_normal) / (r0 - r1).Dot(new_normal);
                            var point_on_opt_plane = r1 + (r0 - r1) * val;
                            {
                                Plane fixed_plane = plane.hostSketch.fixePointPlane;
                                double cond_val = (point_on_opt_plane - fixed_plane.center).Dot(fixed_plane.normal) * constraint_weight;
                                sum_contact_err += Math.Abs(cond_val);
                            }
                        }
                        else
                        {
                            var pnormal = plane.normal;
                            var offset_center = plane.center + x[index] * pnormal;
                            double val = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                            var point_on_opt_plane = r1 + (r0 - r1) * val;
                            {
                                Plane fixed_plane = plane.hostSketch.fixePointPlane;
                                double cond_val = (point_on_opt_plane - fixed_plane.center).Dot(fixed_plane.normal) * constraint_weight;
                                sum_contact_err += Math.Abs(cond_val);
                            }
                        }
                    }
                    // index moves for every plane so that it stays aligned with x.
                    index++;
                }
            }
            if (useRotationalProejctionLengthConstraint)
            {
                foreach (Plane plane in rotationalHingePlanes)
                {
                    Vector3d hinge_line_pos; Vector3d hinge_line_normal;
                    FindHingePlaneCenterNormal(plane, x, out hinge_line_pos, out hinge_line_normal);
                    MeshSketchObject sketch = plane.hostSketch;
                    double energy = 0.0f;
                    foreach (MeshStroke stroke in sketch.strokes)
                    {
                        var p0 = camera.ProjectPointToPlane(stroke.strokePoints[0].pos2, hinge_line_pos, hinge_line_normal);
                        var p1 = camera.ProjectPointToPlane(stroke.strokePoints[stroke.strokePoints.Count - 1].pos2, hinge_line_pos, hinge_line_normal);
                        energy += (p0 - p1).Length();
                    }
                    // Rotational spans are sums of lengths and already non-negative, so they are
                    // added without Math.Abs.
                    sum_contact_err += energy;
                }
            }
            Console.WriteLine(prefix_text + " energy = " + sum_contact_err);
            energy = sum_contact_err;
        }
        /// <summary>
        /// Returns the total from the latest OutputEnergy call, or 0 before any call.
        /// </summary>
        public double GetEnergy()
        {
            return energy;
        }
    }
}

/*
 * Solves for one offset per plane, moving each plane along its own normal, so that two planes
 * meeting at a sketch contact sit at the same depth and planes with a fixed point stay anchored.
 * Init records the camera, planes, bounds and contacts and counts the residuals. Optimize then
 * runs an alglib Levenberg–Marquardt solve with box bounds, and the solver calls function and
 * jacobi for residual values and derivatives. Every residual is built from GetParams, which turns
 * a screen point into two points on its viewing ray, and from the ray parameter at which that ray
 * meets an offset plane. OutputEnergy logs x and a summed error before and after the solve and
 * keeps the last total for GetEnergy.
 */
using System;
using System.Collections.Generic;
using MyGeometry;

namespace EvteTia
{
    public class PlaneOffsetOptimizer
    {
        /// <summary>
        /// Starting offsets, one per plane in planes order. They are all zero, so the solve starts
        /// from the planes as given.
        /// </summary>
        double[] initialx;
        VPCamera camera;
        List<SketchContact> sketchContacts;
        List<Plane> planes;
        /// <summary>
        /// One [lower, upper] pair per plane, indexed like planes.
        /// </summary>
        List<double[]> variableRange;
        double energy;
        /// <summary>
        /// Residual count the solver expects. function and jacobi must fill exactly this many
        /// entries of func, in the same order.
        /// </summary>
        int multivariate = 1;
        /// <summary>
        /// When set, each plane whose host sketch has a fixed point adds one residual that ties
        /// that point to its fixed-point plane.
        /// </summary>
        bool useGroundConstraint = true;

        public void Init(VPCamera _camera, List<Plane> _planes, List<double[]> variable_range, List<SketchContact> _sketchContacts)
        {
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

            // One residual per contact, then one per plane with a fixed point. For example, 3
            // contacts and 2 anchored planes give multivariate = 5.
            multivariate = sketchContacts.Count;
            if ( useGroundConstraint )
            {
                foreach (Plane p in planes) {
                    if (p.hostSketch.fixedPoint != null)
                    {
                        multivariate++;
                    }
                }
            }
        }
        public double[] Optimize()
        {
            double[] x = initialx;
            // epsf and epsx are zero, so the solver stops on a small gradient or on maxits only.
            // The analytic Jacobian makes a differencing step unnecessary.
            double epsg = 0.0000000001;
            double epsf = 0.0;
            double epsx = 0.0;
            int maxits = 100;
            OutputEnergy(x, "before:");

            alglib.minlmstate state;
            alglib.minlmreport rep;

            // Each offset x[i] is boxed to variableRange[i], so variableRange needs at least one
            // pair per plane.
            double[] bndl = new double[x.Length];
            double[] bndu = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                bndl[i] = variableRange[i][0];
                bndu[i] = variableRange[i][1];
            }

            // In this mode the callbacks supply both the residual vector and its Jacobian.
            // multivariate sets the residual count, and the length of x sets the number of
            // unknowns.
            alglib.minlmcreatevj(multivariate, x, out state);
            alglib.minlmsetbc(state, bndl, bndu);
            alglib.minlmsetcond(state, epsg, epsf, epsx, maxits);
            alglib.minlmoptimize(state, function, jacobi, null, null);
            // x receives the solution. The planes themselves are not moved here; the caller
            // applies the returned offsets.
            alglib.minlmresults(state, out x, out rep);
            OutputEnergy(x, "after:");
            return x;
        }

        /// <summary>
        /// For each contact, the viewing ray through its screen point is r1 + t(r0 - r1). val[i] is
        /// the t where the ray meets host plane i after that plane's center moves x[index] along
        /// its normal: t = (c - r1)·n / (r0 - r1)·n. The residual val[1] - val[0] is zero when both
        /// planes cross the ray at the same point. Example: r0 = (0,0,1), r1 = (0,0,-1), c =
        /// (0,0,0.5), n = (0,0,1) and x = 0 give t = 1.5 / 2 = 0.75, which is the point (0,0,0.5).
        /// </summary>
        void function(double[] x, double[] func, object obj)
        {
            int it = 0;
            foreach (SketchContact sc in sketchContacts)
            {
                MyGeometry.Vector3d[] p = GetParams(sc.pos2);
                MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction
                double[] val = new double[2];
                double line_scale = (r0 - r1).Length();
                for (int i = 0; i < 2; i++)
                {
                    Plane plane = (i == 0 ? sc.sketch1.hostPlane : sc.sketch2.hostPlane);
                    // Each host plane must be in planes; otherwise IndexOf returns -1 and x[-1]
                    // throws. A ray parallel to the plane makes the denominator zero.
                    int index = planes.IndexOf(plane);
                    Vector3d pnormal = plane.normal;
                    Vector3d offset_center = plane.center + x[index] * pnormal;
                    val[i] = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                }
                func[it] = (val[1] - val[0]);
                it++;
            }
            if (useGroundConstraint)
            {
                // index walks planes in list order, so it matches the plane's position in x.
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
                        // point_on_opt_plane is where the fixed point's viewing ray meets the
                        // offset plane. The residual is its signed distance from the fixed-point
                        // plane along that plane's normal, weighted 100 times relative to a
                        // contact residual of the same raw size.
                        var point_on_opt_plane = r1 + (r0 - r1) * val;
                        Plane fixed_plane = plane.hostSketch.fixePointPlane;
                        func[it] = (point_on_opt_plane - fixed_plane.center).Dot(fixed_plane.normal) * constraint_weight;                        
                        it++;
                    }
                    index++;
                }
            }
        }
        /// <summary>
        /// Recomputes the same residuals as function and fills their derivatives with respect to
        /// the offsets. Moving a plane by x along n shifts t by x·(n·n)/((r0 - r1)·n), so for a
        /// unit normal each entry is ±1/((r0 - r1)·n). In the example above that is 1/2: x = 0.2
        /// moves t from 0.75 to 0.85. A contact's row is written only in its two host planes'
        /// columns.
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
                    // The sign follows val[1] - val[0], so the first sketch's plane enters
                    // negatively.
                    double sign = (i == 0 ? -1 : 1);
                    val_ij += sign  * val;
                    jacoi[it, index] = sign  / (r0 - r1).Dot(pnormal);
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
                        // The ray point moves by (r0 - r1) times dt/dx. Its distance along the
                        // fixed-plane normal therefore changes by (r0 - r1)·nf / (r0 - r1)·n per
                        // unit offset, times the same weight of 100.
                        jacoi[it, index] = (r0 - r1).Dot(fixed_plane.normal) / (r0 - r1).Dot(pnormal) * constraint_weight;
                        it++;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Unprojects the screen point at depth -1 and +1 to get two points, r0 and r1, on its
        /// viewing ray; every residual uses r0 - r1 as the ray direction. If either unprojection
        /// returns 0, both points become the origin, so the direction is zero and the ray parameter
        /// divides by zero.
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
        /// Prints x to three decimals, then a total error. For each contact it adds the absolute
        /// depth difference scaled by the length of r0 - r1, and for each anchored plane it adds
        /// the absolute weighted ground residual. It sums absolute values rather than the squares
        /// the solver minimises, and stores the total in energy.
        /// </summary>
        void OutputEnergy(double[] x, string prefix_text)
        {
            Console.Write("x = [");
            for (int i = 0; i < x.Length; i++)
            {
                Console.Write(x[i].ToString("f3") + ",");
            }
            Console.WriteLine("]");
            double sum_contact_err = 0;
            foreach (SketchContact sc in sketchContacts)
            {
                MyGeometry.Vector3d[] p = GetParams(sc.pos2);
                MyGeometry.Vector3d r0 = p[0], r1 = p[1];//ray direction
                double line_scale = (r0 - r1).Length();
                double[] val = new double[2];
                for (int i = 0; i < 2; i++)
                {
                    Plane plane = (i == 0 ? sc.sketch1.hostPlane : sc.sketch2.hostPlane);
                    int index = planes.IndexOf(plane);
                    Vector3d pnormal = plane.normal;
                    Vector3d offset_center = plane.center + x[index] * pnormal;
                    val[i] = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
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
                        var pnormal = plane.normal;
                        var offset_center = plane.center + x[index] * pnormal;
                        double val = (offset_center - r1).Dot(pnormal) / (r0 - r1).Dot(pnormal);
                        var point_on_opt_plane = r1 + (r0 - r1) * val;
                        Plane fixed_plane = plane.hostSketch.fixePointPlane;
                        double cond_val = (point_on_opt_plane - fixed_plane.center).Dot(fixed_plane.normal) * constraint_weight;
                        sum_contact_err += Math.Abs(cond_val);
                    }
                    index++;
                }
            }
            Console.WriteLine(prefix_text + " energy = " + sum_contact_err);
            energy = sum_contact_err;
        }
        /// <summary>
        /// Returns the total from the latest OutputEnergy call, which after Optimize is the
        /// after-solve value. Before any call it is 0.
        /// </summary>
        public double GetEnergy()
        {
            return energy;
        }
    }
}

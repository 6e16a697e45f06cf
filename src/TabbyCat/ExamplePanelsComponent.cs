/*
 * Produces one of three built-in sample Breps chosen by an integer input. 0 gives a 40×30×20 box
 * at the World XY origin. 2 gives an uncapped cylinder of radius 20 and height 30. 1 gives two
 * planar faces joined along a shared arc. Any other choice, or any failed construction step,
 * throws an exception that is turned into a runtime error, leaving the output unset.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TabbyCat
{
    /// <summary>Added-only source geometry for TabbyCat's Grasshopper examples.</summary>
    public class ExamplePanelsComponent : GH_Component
    {
        public ExamplePanelsComponent()
            : base("Example Panels", "Sample",
                "Built-in joined source panels for the TabbyCat example definitions. Dimensions use document units.",
                "TabbyCat", "Examples") { }

        public override Guid ComponentGuid => new Guid("8CAF83F4-D219-42B5-892C-AFE283CCFA2B");
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap? Icon => TabbyCatIcon.Bitmap;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddIntegerParameter("Sample", "Sample",
                "0 = closed box for tab assembly; 1 = two planar pieces sharing a curved sewing seam; 2 = an open cylinder with a closing seam.",
                GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Joined model", "Model",
                "Joined source Brep; replace this source with your own joined model when exploring the workflow.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            int choice = 0;
            // An unconnected input leaves the choice at 0, the box.
            da.GetData(0, ref choice);
            try
            {
                if (choice == 0)
                {
                    da.SetData(0, new Box(Plane.WorldXY, new Interval(0, 40), new Interval(0, 30), new Interval(0, 20)).ToBrep());
                    return;
                }

                if (choice == 2)
                {
                    // Both false arguments leave the cylinder ends uncapped.
                    da.SetData(0, new Cylinder(new Circle(Plane.WorldXY, 20), 30).ToBrep(false, false));
                    return;
                }

                // Negative numbers and numbers above 2 end up here and are reported by the outer
                // catch.
                if (choice != 1)
                    throw new ArgumentException("Choose sample 0 (box), 1 (curved sewing seam), or 2 (cylinder).");

                // Falls back to 0.001 when no document is active.
                double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                Point3d a = new Point3d(-40, 0, 0), b = new Point3d(40, 0, 0);
                // The arc runs from (-40,0) through (0,20) to (40,0); both panels use this same
                // curve so the join can find a shared edge.
                NurbsCurve seamCurve = new Arc(a, new Point3d(0, 20, 0), b).ToNurbsCurve();
                Brep[] panels;
                try
                {
                    panels = new Brep[2];
                    for (int side = 0; side < 2; side++)
                    {
                        // Side 0 reaches up to y = 60, side 1 down to y = -60.
                        double y = side == 0 ? 60 : -60;
                        // The polyline starts at b and ends at a, meeting the arc at both ends so
                        // the join yields one closed loop.
                        using var lower = new PolylineCurve(new[] { b, new Point3d(40, y, 0), new Point3d(-40, y, 0), a });
                        Curve[] joined = Curve.JoinCurves(new Curve[] { seamCurve, lower }, tol);
                        if (joined == null || joined.Length != 1 || !joined[0].IsClosed)
                            throw new ArgumentException("Could not form the sample pattern boundary.");

                        Brep[] planar = Brep.CreatePlanarBreps(joined[0], tol);
                        // The joined curves are disposed once the planar face exists.
                        foreach (Curve curve in joined) curve.Dispose();
                        if (planar == null || planar.Length != 1)
                            throw new ArgumentException("Could not form the sample pattern face.");
                        panels[side] = planar[0];
                    }

                    Brep[] joinedPanels = Brep.JoinBreps(panels, tol);
                    foreach (Brep panel in panels) panel.Dispose();
                    // Exactly one valid Brep with two faces shows that the two panels joined along
                    // the seam.
                    if (joinedPanels == null || joinedPanels.Length != 1 || !joinedPanels[0].IsValid || joinedPanels[0].Faces.Count != 2)
                        throw new ArgumentException("Could not join the curved sample seam.");
                    da.SetData(0, joinedPanels[0]);
                }
                finally { seamCurve?.Dispose(); }
            }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
        }
    }
}

/*
 * Copies every curve from the four curve inputs into one output tree under its original path. Each
 * copy is tagged with operation and layer user strings. Matching layer-name and operation trees
 * are emitted, so item n of a branch in each tree describes the same curve. Inputs are read in the
 * order Cut, Slit, Fold, Engrave, so curves are grouped in that order within a branch. Any invalid
 * curve, or an open cut curve, ends the solve with an error before any output is set.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace TabbyCat
{
    /// <summary>Groups closed cut, slit, process and engraving curves for a downstream baking/export step.</summary>
    public class PrepareFabricationComponent : GH_Component
    {
        public PrepareFabricationComponent()
            : base("Prepare Fabrication","Prepare","Collect separate cut, slit, fold and engraving curves with aligned operation and layer names for downstream baking/export.","TabbyCat","Fabrication") { }

        public override Guid ComponentGuid => new Guid("32C5E053-96C3-4E42-938D-FF7990F4B116");
        protected override Bitmap Icon => TabbyCatIcon.Bitmap;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Cut outlines","Cut","Closed cut boundaries.",GH_ParamAccess.tree);
            p.AddCurveParameter("Slit cuts","Slit","Internal slit cuts.",GH_ParamAccess.tree); p[1].Optional=true;
            p.AddCurveParameter("Fold processing","Fold","Connect either solid Fold OR Dash output, not both.",GH_ParamAccess.tree); p[2].Optional=true;
            p.AddCurveParameter("Engraving","Mark","Optional assembly text or registration curves.",GH_ParamAccess.tree); p[3].Optional=true;
            p.AddTextParameter("Layer prefix","Prefix","Prefix for operation layer names.",GH_ParamAccess.item,"TabbyCat");
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Prepared curves","Curves","Grouped by original part path, ordered Cut, Slit, Fold, Engrave. Includes operation/layer user strings.",GH_ParamAccess.tree);
            p.AddTextParameter("Layer names","Layers","One layer name for each output curve. Use with a layer-aware baking tool.",GH_ParamAccess.tree);
            p.AddTextParameter("Operations","Ops","Aligned process names.",GH_ParamAccess.tree);
            p.AddTextParameter("Units","Units","Current Rhino document units. Geometry is not rescaled.",GH_ParamAccess.item);
        }
        protected override void SolveInstance(IGH_DataAccess da)
        {
            string prefix="TabbyCat"; da.GetData(4,ref prefix);
            // Rejects blank prefixes and any prefix containing a colon, a forward slash or a
            // backslash.
            if(string.IsNullOrWhiteSpace(prefix) || prefix.IndexOfAny(new[]{':','/','\\'})>=0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Use a nonempty layer prefix without colon or slash characters.");
                return;
            }
            GH_Structure<GH_Curve> curves=new GH_Structure<GH_Curve>(); GH_Structure<GH_String> layers=new(), ops=new();
            string[] names={"Cut","Slit","Fold","Engrave"};
            // k indexes both the input parameter and its name in names.
            for(int k=0;k<4;k++)
            {
                // An input that cannot be read is skipped, and this applies to Cut as well as the
                // optional inputs.
                if(!da.GetDataTree(k,out GH_Structure<GH_Curve> inputs)) continue;
                foreach(GH_Path path in inputs.Paths)
                {
                    // All three trees get the path even for an empty branch, which keeps their
                    // indices aligned.
                    curves.EnsurePath(path); layers.EnsurePath(path); ops.EnsurePath(path);
                    foreach(GH_Curve item in inputs.get_Branch(path))
                        if(item?.Value is null || !item.Value.IsValid || (k==0 && !item.Value.IsClosed))
                        {
                            // Returning here abandons curves already collected, because none of
                            // the trees has been set yet.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,$"Invalid {names[k]} curve at {path}; outputs withheld.");
                            return;
                        }
                        else
                        {
                            // Working on a duplicate means the user strings never touch the input
                            // curve.
                            Curve copy=item.Value.DuplicateCurve();
                            // The prefix is trimmed only here, after validation. For example, "
                            // Shop " becomes "Shop_Cut".
                            string layer=prefix.Trim()+"_"+names[k];
                            copy.SetUserString("TabbyCat.Operation",names[k]); copy.SetUserString("TabbyCat.Layer",layer);
                            curves.Append(new GH_Curve(copy),path); layers.Append(new GH_String(layer),path); ops.Append(new GH_String(names[k]),path);
                        }
                }
            }
            da.SetDataTree(0,curves); da.SetDataTree(1,layers); da.SetDataTree(2,ops);
            // Only the unit system's name is reported. When there is no active document, a message
            // string is sent instead.
            da.SetData(3,Rhino.RhinoDoc.ActiveDoc?.ModelUnitSystem.ToString() ?? "No active Rhino document");
        }
    }
}

/*
 * For each data-tree path that appears in any of the three curve inputs, this gathers that path's
 * cut outlines, process lines and tab regions and runs geometric checks on them at the document's
 * absolute tolerance. It writes one pass flag, the issue messages and copies of the offending
 * curves under the same path. A local Issue function counts every finding for the path, including
 * invalid input curves and exceptions. Pass is therefore true only when nothing at all was
 * reported for that path. Every curve in a part is tested against the plane of its first outline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using TabbyCat.Helpers;

namespace TabbyCat
{
    /// <summary>Checks separated fabrication curve data before native Grasshopper baking or machine preparation.</summary>
    public class FabricationCheckComponent : AnnotationPreviewComponent
    {
        public FabricationCheckComponent()
            : base("Fabrication Check","Check","Inspect planar fabrication curves and tab regions. A pass means these geometry checks found no issues.","TabbyCat","Fabrication",true) { }

        public override Guid ComponentGuid => new Guid("6E81D01C-6477-4471-8F66-59C557A7D128");
        protected override Bitmap Icon => TabbyCatIcon.Bitmap;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Cut outlines","Cut","Closed material boundaries, one part per branch.",GH_ParamAccess.tree);
            p.AddCurveParameter("Process lines","Lines","Fold OR dash lines and slit cuts to check for duplicates and containment.",GH_ParamAccess.tree);
            p[1].Optional=true;
            p.AddCurveParameter("Tab regions","Regions","Optional closed tab regions before union, for collision checks.",GH_ParamAccess.tree);
            p[2].Optional=true;
            p.AddNumberParameter("Minimum feature","Min","Flag curve segments shorter than this distance. Zero disables this check.",GH_ParamAccess.item,0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Pass","Pass","True when the supplied geometry passes the implemented checks; not a machine/material certification.",GH_ParamAccess.tree);
            p.AddTextParameter("Issues","Issues","Issues grouped by part.",GH_ParamAccess.tree);
            p.AddCurveParameter("Problem curves","Problems","Curves requiring inspection.",GH_ParamAccess.tree);
        }
        protected override void SolveInstance(IGH_DataAccess da)
        {
            // Only the cut tree is required. If it cannot be read, the solve stops without setting
            // any output.
            if(!da.GetDataTree(0,out GH_Structure<GH_Curve> cut)) return;
            da.GetDataTree(1,out GH_Structure<GH_Curve> lines);
            da.GetDataTree(2,out GH_Structure<GH_Curve> regions);
            double minimum=0;
            da.GetData(3,ref minimum);
            // The IsFinite test also rejects NaN. Zero stays allowed and switches off the
            // segment-length check further down.
            if(!double.IsFinite(minimum) || minimum<0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Minimum feature must be finite and nonnegative.");
                return;
            }
            // Without an active Rhino document, a fallback tolerance of 0.001 is used.
            double tolerance=Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? .001;
            GH_Structure<GH_Boolean> pass=new GH_Structure<GH_Boolean>();
            GH_Structure<GH_String> issues=new GH_Structure<GH_String>();
            GH_Structure<GH_Curve> problems=new GH_Structure<GH_Curve>();
            // Distinct makes each path run once. A path found only in lines or regions still gets
            // a result, and that result reports a missing cut outline.
            foreach(GH_Path path in cut.Paths.Concat(lines?.Paths ?? new List<GH_Path>()).Concat(regions?.Paths ?? new List<GH_Path>()).Distinct().ToList())
            {
                // Paths with no issues still get empty branches, so the Issues and Problems trees
                // stay aligned with Pass.
                issues.EnsurePath(path); problems.EnsurePath(path);
                // The found counter is reset for each path. Issue captures the current path, so
                // every message lands in that path's branches.
                int found=0; void Issue(string message,Curve? curve=null)
                {
                    found++; issues.Append(new GH_String(message),path);
                    // The copy in Problems is separate from the input curve. The preview dot sits
                    // at the curve's half-length point.
                    if(curve is not null) { problems.Append(new GH_Curve(curve.DuplicateCurve()),path); PreviewAnnotations.Add(new TextDot(message,curve.PointAtNormalizedLength(.5))); }
                }
                List<Curve> Curves(GH_Structure<GH_Curve>? tree)
                {
                    List<Curve> result=new List<Curve>();
                    // A path missing from an optional tree gives an empty list, not an issue.
                    if(tree is null || !tree.PathExists(path)) return result;
                    foreach(GH_Curve item in tree.get_Branch(path).Cast<GH_Curve>())
                        if(item?.Value is null || !item.Value.IsValid) Issue("Null or invalid curve.");
                        else result.Add(item.Value);
                    return result;
                }
                // Invalid curves are reported while these lists are collected, before the try
                // block, so they already count against Pass.
                List<Curve> outlines=Curves(cut), others=Curves(lines), extra=Curves(regions);
                try
                {
                    if(outlines.Count==0) Issue("Missing cut outline.");
                    // The throw goes to the catch below, which records "Check incomplete" and
                    // skips the rest of the checks. For example, 1500 outlines plus 600 lines is
                    // 2100 curves, which throws.
                    if(outlines.Count+others.Count+extra.Count>2000) throw new ArgumentException("More than 2000 curves in this part; divide the check into smaller parts.");
                    Plane plane=Plane.WorldXY;
                    // With no outlines the reference plane stays WorldXY.
                    if(outlines.Count>0 && !outlines[0].TryGetPlane(out plane,tolerance))Issue("Cut outline is not planar.",outlines[0]);
                    foreach(Curve curve in outlines.Concat(others).Concat(extra).ToList())
                    {
                        using Curve? projected=Curve.ProjectToPlane(curve,plane);
                        // A curve is flagged when its projection fails or PlanarChecks.SameCurve
                        // finds it differs from the original at tolerance.
                        if(projected is null || !PlanarChecks.SameCurve(curve,projected,tolerance))Issue("Curve is outside the part plane.",curve);
                        var self=Intersection.CurveSelf(curve,tolerance); if(self is not null && self.Count>0)Issue("Self-intersecting curve.",curve);
                        if(minimum>0)
                        {
                            // The test flags a curve at most once, however many of its segments
                            // are short. The duplicated segments are disposed afterwards.
                            Curve[] segments=curve.DuplicateSegments();
                            if(segments.Any(s=>s.GetLength()<minimum))Issue("Segment below minimum feature length.",curve);
                            foreach(Curve segment in segments) segment.Dispose();
                        }
                    }
                    foreach(Curve outline in outlines) if(!outline.IsClosed)Issue("Open cut outline.",outline);
                    // Each unordered pair is tested once, and the later outline is the one
                    // reported. Any intersection event counts, including a touching point. Three
                    // mutually crossing outlines report outline 1 once and outline 2 twice.
                    for(int i=0;i<outlines.Count;i++)for(int j=i+1;j<outlines.Count;j++)if(Intersection.CurveCurve(outlines[i],outlines[j],tolerance,tolerance).Count>0)Issue("Cut boundaries intersect, touch or duplicate.",outlines[j]);
                    // Containment is tested only when there is at least one outline and every
                    // outline is closed.
                    if(outlines.Count>0 && outlines.All(c=>c.IsClosed)) foreach(Curve line in others)if(!PlanarChecks.CurveInMaterial(line,outlines,plane,tolerance))Issue("Process line leaves the cut material.",line);
                    List<Curve> processes=outlines.Concat(others).ToList();
                    // j starts at max(i+1, outline count), so outline-to-outline pairs, already
                    // checked above, are skipped. Only overlap events count, not crossings. With 2
                    // outlines and 3 lines, i=0 pairs with j=2..4 and i=3 pairs with j=4.
                    for(int i=0;i<processes.Count;i++)for(int j=Math.Max(i+1,outlines.Count);j<processes.Count;j++)if(Intersection.CurveCurve(processes[i],processes[j],tolerance,tolerance).Any(x=>x.IsOverlap))Issue("Overlapping toolpaths may process the same line twice.",processes[j]);
                    // The region for j is rebuilt inside the inner loop for every i. The Overlap
                    // result must exceed tolerance squared, which is 1e-6 at a tolerance of 0.001.
                    for(int i=0;i<extra.Count;i++)using(Brep ri=PlanarChecks.Region(extra[i],tolerance))for(int j=i+1;j<extra.Count;j++)using(Brep rj=PlanarChecks.Region(extra[j],tolerance))if(PlanarChecks.Overlap(ri,rj,plane,tolerance)>tolerance*tolerance)Issue("Tab regions overlap.",extra[j]);
                }
                catch(Exception ex) { Issue("Check incomplete: "+ex.Message); }
                // This is appended after the try/catch, so a part whose checks threw still gets
                // Pass=false.
                pass.Append(new GH_Boolean(found==0),path);
            }
            da.SetDataTree(0,pass); da.SetDataTree(1,issues); da.SetDataTree(2,problems);
            // The warning count totals issues across all paths.
            if(issues.DataCount>0)AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,$"Found {issues.DataCount} issues. Inspect Issues and Problems.");
        }
    }
}

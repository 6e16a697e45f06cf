/*
 * Turns seam edges tagged by Unroll Plus into tab outlines and fabrication curves, keeping one
 * branch per sheet path. SolveInstance rejects edge trees that have paths missing from Sheets,
 * untagged curves or repeated seams. When Automatic sides is on, it rebuilds the edge tree from
 * the sides that TabSideSelector picks out of the Sides lists. For each sheet, the Brep and its
 * edges go to TabGeometry.Generate, and that result feeds FabricationGeometry.Build. An error on
 * one path is written into that path's report and does not stop the other paths.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using TabbyCat.Helpers;

namespace TabbyCat
{
    /// <summary>
    /// Extends AnnotationPreviewComponent; its PreviewAnnotations list gets one seam label text dot
    /// for each owning edge drawn during solving.
    /// </summary>
    public class SeamAwareTabsComponent : AnnotationPreviewComponent
    {
        public SeamAwareTabsComponent()
            : base("Seam Aware Tabs", "SeamTabs",
                "Generate tabs only on the owning seam sides supplied by Unroll Plus. Connect Sheets and Tab edges, preserving their tree paths.",
                "TabbyCat", "Tabs", false) { }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so it must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("585DAD48-F347-421E-80CB-D5E4054FDD4D");
        protected override System.Drawing.Bitmap Icon => TabbyCatIcon.Bitmap;

        /// <summary>
        /// SolveInstance reads these inputs by index, from 0 to 14, so adding or reordering
        /// parameters means updating every GetData and GetDataTree index there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Sheets", "Sheets", "Sheets tree from Unroll Plus: exactly one sheet per branch.", GH_ParamAccess.tree);
            p.AddCurveParameter("Tab edges", "TabEdges", "Tab edges tree from the same Unroll Plus component. An empty/missing branch means no tabs, never all edges. Do not flatten or independently move these curves.", GH_ParamAccess.tree);
            // Tab edges is optional because a missing tree becomes an empty tree, and each sheet
            // then simply gets no tabs.
            p[1].Optional = true;
            p.AddNumberParameter("Tab Length", "TabL", "Projection distance in document units.", GH_ParamAccess.item, 5);
            p.AddNumberParameter("Tab Width", "TabW", "Desired width per rigid straight tab, or percent of its edge length. Curved assembly seams use Bevel|Tooth spacing instead.", GH_ParamAccess.item, 10);
            p.AddNumberParameter("Bevel|Tooth", "B|T", "Bevel for rigid straight seams; tooth spacing for curved assembly seams, including edges that flatten to straight lines.", GH_ParamAccess.item, 2);
            p.AddIntegerParameter("Tab Count", "Tab#", "Target count for rigid straight seams. Curved assembly seams use teeth regardless of which side owns the tabs.", GH_ParamAccess.item, 1);
            p.AddBooleanParameter("Width Is Percent", "W%?", "Interpret Tab Width as a percent of edge length per tab.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Fit Count To Width", "Fit # to W", "Reduce count when requested widths cannot fit.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Dash length", "Dash", "Length of each fold dash in document units.", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Dash gap", "Gap", "Gap between fold dashes; at least half a gap is left at each end.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Corner clearance", "Corner", "Setback from each end of an edge, in document units.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Repair straight tabs", "Repair", "Try narrower/shorter straight tabs to avoid collisions. Unresolved originals remain visible with warnings.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Minimum repaired size", "Min", "Minimum width and depth allowed when shrinking tabs, in document units.", GH_ParamAccess.item, 1);
            p.AddCurveParameter("Context edges", "Context", "Panel edges from the same Unroll component. Required for automatic side comparisons.", GH_ParamAccess.tree);
            // Context is read only when Automatic sides is true, so it can stay unconnected
            // otherwise.
            p[13].Optional = true;
            p.AddBooleanParameter("Automatic sides", "AutoSide", "Compare both seam sides using the current tab dimensions. Explicit Flip tabs overrides stay pinned.", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// These output indices, 0 to 7, must match the SetDataTree calls at the end of
        /// SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Tabs", "Tabs", "Tab outlines with the same group paths as Sheets. These remain outlines, not final laser-cut/score geometry.", GH_ParamAccess.tree);
            p.AddTextParameter("Report", "Log", "Per-group warnings and generation counts, including intentionally empty groups.", GH_ParamAccess.tree);
            p.AddCurveParameter("Cut outline", "Cut", "Closed boundaries of the sheet/tab Boolean union, including holes. Use with Slit cuts for cutting.", GH_ParamAccess.tree);
            p.AddCurveParameter("Fold lines", "Fold", "Solid tab attachment lines and kept internal panel seams.", GH_ParamAccess.tree);
            p.AddCurveParameter("Dashed folds", "Dash", "Actual dash curve segments, as an alternative to solid Fold lines.", GH_ParamAccess.tree);
            p.AddCurveParameter("Slit cuts", "Slits", "Deliberate coincident naked seams retained once as internal cuts.", GH_ParamAccess.tree);
            p.AddCurveParameter("Tab regions", "Regions", "Closed material regions before union, for Fabrication Check. Curved teeth have one region per tooth.", GH_ParamAccess.tree);
            p.AddCurveParameter("Chosen edges", "Chosen", "Actual tab-owning edges after optional clearance selection. Use for coverage checking.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // Without Sheets the solve ends here and no output tree is set.
            if (!da.GetDataTree(0, out GH_Structure<GH_Brep> sheets)) return;
            da.GetDataTree(1, out GH_Structure<GH_Curve> edges);
            // A missing edge tree is replaced by an empty one, so each sheet reports "0 owning
            // edges" instead of falling back to all edges.
            if (edges == null) edges = new GH_Structure<GH_Curve>();
            // These locals match the registered defaults, and a failed GetData leaves them
            // unchanged.
            double tabLength = 5, width = 10, bevel = 2, dashLength = 2, dashGap = 1, cornerClearance = 0, minSize = 1;
            int count = 1;
            bool widthPercent = false, fitCount = true, autoSide = false, repairTabs = false;
            da.GetData(2, ref tabLength); da.GetData(3, ref width); da.GetData(4, ref bevel);
            da.GetData(5, ref count); da.GetData(6, ref widthPercent); da.GetData(7, ref fitCount);
            da.GetData(8, ref dashLength); da.GetData(9, ref dashGap);
            da.GetData(10, ref cornerClearance); da.GetData(11, ref repairTabs);
            da.GetData(12, ref minSize); da.GetData(14, ref autoSide);
            var outTabs = new GH_Structure<GH_Curve>(); var outCut = new GH_Structure<GH_Curve>();
            var outFold = new GH_Structure<GH_Curve>(); var outReport = new GH_Structure<GH_String>();
            var outDash = new GH_Structure<GH_Curve>(); var outSlit = new GH_Structure<GH_Curve>();
            var outRegions = new GH_Structure<GH_Curve>();
             var outChosen = new GH_Structure<GH_Curve>();
             // Edge paths must be a subset of Sheets paths, but sheets with no edge branch are
             // allowed. A mismatch stops the whole solve before any output is set.
             foreach (var path in edges.Paths) if (!sheets.PathExists(path)) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tab edges has a path missing from Sheets. Connect both outputs from the same Unroll Plus component without flattening.");
                return; }
            var seenSeams = new HashSet<string>();
            // Every non-null item must carry a non-empty Seam, TabOwner "true" and State "Split".
            // A non-curve item gives a null seam and fails the first check, and the short-circuit
            // stops c.Value from being dereferenced.
            foreach (var item in edges.AllData(true)) {
                var c = item as GH_Curve;
                string seam = c?.Value?.GetUserString("TabbyCat.Seam");
                if (string.IsNullOrEmpty(seam) || c.Value.GetUserString("TabbyCat.TabOwner") != "true" || c.Value.GetUserString("TabbyCat.State") != "Split") { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Use the Tab edges output from Unroll Plus, not Panel edges or untagged curves."); return; }
                // Seam names must be unique across the whole tree, not just within a branch. For
                // example, if seam "A3" appears in both {0} and {1}, the second Add returns false
                // and the solve stops.
                if (!seenSeams.Add(seam)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Seam {seam} has more than one owning edge. Remove duplicated inputs or give separate Unroll components different Label prefixes."); return; }
            }
            // Falls back to 0.001 when no Rhino document is active.
            double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? .001;
            if (autoSide) {
                try {
                    // An empty Context tree counts as missing. The throw is caught below, which
                    // reports an error and returns with no outputs.
                    if (!da.GetDataTree(13, out GH_Structure<GH_Curve> contextTree) || contextTree.DataCount == 0) throw new ArgumentException("Automatic sides requires Context edges from Unroll Plus.");
                    var warnings = new List<string>();
                    // The owning edges and the context edges are both turned into Side lists. The
                    // selector adds any notes to warnings instead of throwing.
                    var chosen = TabSideSelector.Choose(Sides(edges, sheets), Sides(contextTree, sheets), tabLength, width, bevel, count, widthPercent, fitCount, tolerance, cornerClearance, repairTabs, minSize, warnings);
                    // The edge tree is rebuilt from the chosen sides. A side is matched to a path
                    // when its Group equals path.ToString(), which is the format Sides uses, and
                    // every sheet path gets a branch even if nothing is chosen for it.
                    edges = new GH_Structure<GH_Curve>();
                    foreach (var path in sheets.Paths) { edges.EnsurePath(path); foreach (var s in chosen.FindAll(c => c.Group == path.ToString())) edges.Append(new GH_Curve(s.Edge), path); }
                    // Side-selection notes become remarks and go to report path {-1}, kept apart
                    // from the per-sheet branches.
                    foreach (var w in warnings) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, w); outReport.Append(new GH_String(w), new GH_Path(-1)); }
                } catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message); return; }
            }
            // EnsurePath runs before the try block, so a path that throws still keeps an empty
            // branch in all eight outputs, and the output trees stay aligned with Sheets.
            foreach (var path in sheets.Paths) {
                outTabs.EnsurePath(path); outReport.EnsurePath(path); outRegions.EnsurePath(path); outChosen.EnsurePath(path);
                outCut.EnsurePath(path); outFold.EnsurePath(path); outDash.EnsurePath(path); outSlit.EnsurePath(path);
                try {
                    var branch = sheets.get_Branch(path);
                    // Exactly one non-null Brep is required per branch; anything else fails only
                    // this path.
                    if (branch.Count != 1 || !(branch[0] is GH_Brep source) || source.Value == null) throw new ArgumentException("Each Sheets branch must contain exactly one valid Brep. Preserve the Unroll output paths.");
                    var selectedEdges = new List<Curve>();
                    // A path with no edge branch leaves selectedEdges empty, which means no tabs.
                    // A null curve fails the whole path rather than being skipped.
                    if (edges.PathExists(path)) foreach (GH_Curve item in edges.get_Branch(path)) { if (item?.Value == null) throw new ArgumentException("Tab edges contains a null curve."); selectedEdges.Add(item.Value); }
                    foreach (var edge in selectedEdges) outChosen.Append(new GH_Curve(edge), path);
                    // One Generate result feeds both the tab outputs and FabricationGeometry.Build
                    // below.
                    var result = TabGeometry.Generate(source.Value, tabLength, width, bevel, count, widthPercent, fitCount, tolerance, selectedEdges, cornerClearance, repairTabs, minSize);
                    // Tab regions are left out when fabrication failed, but the tab outlines are
                    // still output.
                    if (!result.FabricationFailed) foreach (var footprint in result.Footprints) outRegions.Append(new GH_Curve(footprint), path);
                    foreach (var curve in result.Curves) outTabs.Append(new GH_Curve(curve), path);
                    // Each edge is labeled with its seam name and "(TAB)", placed at the point
                    // AtLength returns for 0.5 on that edge.
                    foreach (var edge in selectedEdges) PreviewAnnotations.Add(new TextDot($"{edge.GetUserString("TabbyCat.Seam")} (TAB)", UnrollGeometry.AtLength(edge, .5)));
                    // This count line is added for every path, including paths that are empty on
                    // purpose.
                    outReport.Append(new GH_String($"{selectedEdges.Count} owning edges; {result.Curves.Count} tab outlines."), path);
                    foreach (var warning in result.Warnings) { outReport.Append(new GH_String(warning), path); AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{path}: {warning}"); }
                    // Built from the same sheet and Generate result, so the cut outlines and fold
                    // lines match the tab outlines above.
                    var fabrication = FabricationGeometry.Build(source.Value, result, dashLength, dashGap, tolerance);
                    foreach (var curve in fabrication.CutOutlines) outCut.Append(new GH_Curve(curve), path);
                    foreach (var curve in fabrication.FoldLines) outFold.Append(new GH_Curve(curve), path);
                    foreach (var curve in fabrication.DashedFolds) outDash.Append(new GH_Curve(curve), path);
                    foreach (var curve in fabrication.SlitCuts) outSlit.Append(new GH_Curve(curve), path);
                    foreach (var warning in fabrication.Warnings) { outReport.Append(new GH_String(warning), path); AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{path}: {warning}"); }
                }
                catch (Exception ex) { outReport.Append(new GH_String(ex.Message), path); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{path}: {ex.Message}"); }
            }
            // The trees are set only after every path is handled; each index matches its slot in
            // RegisterOutputParams.
            da.SetDataTree(6, outRegions); da.SetDataTree(7, outChosen); da.SetDataTree(0, outTabs); da.SetDataTree(1, outReport); da.SetDataTree(2, outCut); da.SetDataTree(3, outFold); da.SetDataTree(4, outDash); da.SetDataTree(5, outSlit);
        }

        /// <summary>
        /// Flattens a curve tree into Side records, each holding its path string as the group, the
        /// single sheet of that path, and the curve. For example, a path {0;2} with three curves
        /// gives three sides with Group "{0;2}". A path missing from Sheets, a branch that does not
        /// hold exactly one Brep, or a null curve or sheet throws, and SolveInstance reports that
        /// as an error.
        /// </summary>
        private static List<TabSideSelector.Side> Sides(GH_Structure<GH_Curve> tree, GH_Structure<GH_Brep> sheets) {
            var result = new List<TabSideSelector.Side>();
            foreach (var path in tree.Paths) {
                if (!sheets.PathExists(path) || sheets.get_Branch(path).Count != 1 || !(sheets.get_Branch(path)[0] is GH_Brep source)) throw new ArgumentException("Context and Sheets paths must match with one sheet per branch.");
                foreach (var item in tree.get_Branch(path)) {
                    var curve = item as GH_Curve;
                    if (curve?.Value == null || source.Value == null) throw new ArgumentException("Context contains a null edge or sheet.");
                    result.Add(new TabSideSelector.Side(path.ToString(), source.Value, curve.Value));
                }
            }
            return result;
        }
    }
}

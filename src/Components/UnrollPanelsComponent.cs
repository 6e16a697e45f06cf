/*
 * Unrolls one joined Brep into flattened panel groups and publishes each group as a Grasshopper
 * tree branch, together with its sheet, per-side edge curves, tab-owning edges and paired
 * registration ticks. SolveInstance reads the inputs and builds an iteration-scoped label prefix,
 * then hands the Brep and the Keep/Split lists to UnrollGeometry.Generate. It then post-processes
 * the result: it finds seams needing teeth, validates registration per split seam pair and asks
 * UnrollTopology for one tab owner per split seam. Two passes over the groups then fill trees that
 * share the path {target;iteration;group}, tagging curves with TabbyCat user strings. Any
 * exception is caught and reported through the Log output.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TabbyCat.Helpers;

namespace TabbyCat;

/// <summary>
/// Grasshopper component whose annotation outputs are listed for the AnnotationPreviewComponent
/// base; all work happens in SolveInstance.
/// </summary>
public class UnrollPanelsComponent : AnnotationPreviewComponent
{
    public UnrollPanelsComponent()
        : base("Unroll Plus", "Unroll+", "Unroll a joined developable Brep into connected panel groups, preserving seam IDs. Keep/Split use source edge indices. Automatic connections avoid panel overlaps.", "TabbyCat", "Tabs", true)
    {
    }

    public override Guid ComponentGuid => new("C6805924-1A48-4E3A-9644-E720BA952684");
    /// <summary>
    /// Output indices 5, 7, 13 and 14 are Flat labels, Source labels, Match ticks and Match points;
    /// they are handed to the base class as the annotation outputs.
    /// </summary>
    protected override int[] AnnotationOutputs => new[] { 5, 7, 13, 14 };

    /// <summary>
    /// After the base deserialization, a component stored with the names "Unroll Panels"/"Unroll"
    /// gets the current names, so saved definitions show the same labels as new ones.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        var ok = base.Read(reader);
        if (Name == "Unroll Panels") Name = "Unroll Plus";
        if (NickName == "Unroll") NickName = "Unroll+";
        // The guard ensures output indices 13 to 15 exist before they are renamed; with 15 or
        // fewer outputs nothing is renamed.
        if (Params.Output.Count > 15)
        {
            ComponentNames.Rename(Params.Output[13], "Registration ticks", "Match ticks", "Ticks", "Match");
            ComponentNames.Rename(Params.Output[14], "Registration anchors", "Match points", "Anchors", "MatchPt");
            ComponentNames.Rename(Params.Output[15], "Registration IDs", "Match IDs", "MarkIDs", "MatchID");
        }
        return ok;
    }

    protected override Bitmap Icon => TabbyCatIcon.Bitmap;
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddBrepParameter("Model", "B", "Joined Brep with developable faces. Closing seams open automatically on developable periodic faces; both sides retain their source seam ID.", GH_ParamAccess.item);
        p.AddIntegerParameter("Keep seams", "Keep", "Zero-based source edge IDs that must stay connected. Keep loops and geometrically impossible keeps report an error.", GH_ParamAccess.list);
        // p[1] is Keep; the list inputs Keep, Split, Flip and NoTab are optional so an empty list
        // does not stop the solve.
        p[1].Optional = true;
        p.AddIntegerParameter("Split seams", "Split", "Zero-based source edge IDs that must be cut. Use Source labels to identify seams.", GH_ParamAccess.list);
        p[2].Optional = true;
        p.AddBooleanParameter("Automatic connections", "Auto", "Try additional connections, longest seams first, avoiding panel overlap. False connects only Keep seams; empty Keep then fully explodes the panels.", GH_ParamAccess.item, true);
        p.AddNumberParameter("Group spacing", "Gap", "Gap between group bounding boxes, in document units. Groups are arranged in a row to the right of the source model, not nested for a machine bed.", GH_ParamAccess.item, 10.0);
        p.AddTextParameter("Label prefix", "ID", "Model label prefix. Use different prefixes for different component instances. Input iteration is appended automatically.", GH_ParamAccess.item, "TC");
        p.AddIntegerParameter("Flip tabs", "Flip", "Shared seam IDs whose tab belongs on the higher-index face instead of the lower-index face. Applies only to split seams.", GH_ParamAccess.list);
        p[6].Optional = true;
        p.AddIntegerParameter("No tabs", "NoTab", "Shared seam IDs intentionally left without tabs, for taped seams or other assembly methods.", GH_ParamAccess.list);
        p[7].Optional = true;
        p.AddNumberParameter("Registration size", "Mark", "Inward tick length. Split seam pairs receive single/double/triple stations at corresponding source locations. Zero disables marks.", GH_ParamAccess.item, 1.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBrepParameter("Sheets", "Sheets", "One connected planar Brep per group branch. Feed with Tab edges into Seam Aware Tabs.", GH_ParamAccess.tree);
        p.AddCurveParameter("Panel edges", "Edges", "Flattened edges by group, one copy per panel side. Retained seams have two coincident copies; these are metadata, not cutting paths.", GH_ParamAccess.tree);
        p.AddIntegerParameter("Edge IDs", "E", "Source edge index for each Panel edge, aligned item-for-item.", GH_ParamAccess.tree);
        p.AddIntegerParameter("Face IDs", "F", "Source face index for each Panel edge, aligned item-for-item.", GH_ParamAccess.tree);
        p.AddTextParameter("Edge state", "State", "Boundary, Split, or Kept; aligned with Panel edges.", GH_ParamAccess.tree);
        p.AddGeometryParameter("Flat labels", "Labels", "Text dots on flattened seam sides with matching model/edge ID and source face ID.", GH_ParamAccess.tree);
        p.AddCurveParameter("Source edges", "3D", "Original model edges, in zero-based index order, for choosing Keep/Split inputs.", GH_ParamAccess.list);
        p.AddGeometryParameter("Source labels", "3D IDs", "Text dots identifying source edges. E numbers are the Keep/Split inputs.", GH_ParamAccess.list);
        p.AddIntegerParameter("Kept seams", "Kept", "Source edge IDs retained as hinges.", GH_ParamAccess.list);
        p.AddIntegerParameter("Split seams", "Cut", "Source shared edge IDs opened by the planner.", GH_ParamAccess.list);
        p.AddTextParameter("Report", "Log", "Group counts and reasons for automatic/user splits. Labels are scoped to the input topology; topology edits can renumber edges.", GH_ParamAccess.list);
        p.AddCurveParameter("Tab edges", "TabEdges", "One owning side per split seam; wire with Sheets into Seam Aware Tabs. Empty branches intentionally have no tabs. Preserve tree paths.", GH_ParamAccess.tree);
        p.AddIntegerParameter("Tab edge IDs", "TabIDs", "Source edge IDs aligned with Tab edges. Flip tabs changes the owning side; No tabs suppresses it.", GH_ParamAccess.tree);
        p.AddCurveParameter("Match ticks", "Match", "Paired single/double/triple tick groups on split seams, for marking. Toggle preview with edge annotations.", GH_ParamAccess.tree);
        p.AddPointParameter("Match points", "MatchPt", "Reference points at tick roots, aligned with Ticks and Mark IDs. Wire to Seam Allowance Match points for pinning marks; these are not fixed/solver anchors.", GH_ParamAccess.tree);
        p.AddTextParameter("Match IDs", "MatchID", "Shared seam/station/member IDs aligned with ticks and anchors; each occurs on both seam sides.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Without a model the solve returns with no outputs and no message.
        Brep? model = null; if (!da.GetData(0, ref model) || model == null) return;
        var keep = new List<int>(); var split = new List<int>();
        var flip = new List<int>(); var noTab = new List<int>();
        da.GetDataList(6, flip);
        da.GetDataList(7, noTab);
        // These defaults match the registered defaults and remain in place when GetData finds no
        // value.
        bool auto = true; double gap = 10.0; string prefix = "TC";
        da.GetDataList(1, keep); da.GetDataList(2, split);
        da.GetData(3, ref auto);
        da.GetData(4, ref gap);
        da.GetData(5, ref prefix);
        // A blank prefix falls back to "TC"; the iteration is then appended, so "TC" in iteration
        // 2 becomes "TC-2" and labels from different iterations never collide.
        prefix = string.IsNullOrWhiteSpace(prefix) ? "TC" : prefix.Trim();
        prefix += $"-{da.Iteration}";
        try
        {
            // Source edges and their labels are set before unrolling, so they are still available
            // for choosing Keep/Split IDs when Generate throws.
            da.SetDataList(6, model.Edges.Select(e => e.DuplicateCurve()));
            da.SetDataList(7, model.Edges.Select(e => new GH_TextDot(new TextDot($"{prefix}:E{e.EdgeIndex}", UnrollGeometry.AtLength(e, 0.5)))));
            // Without an active Rhino document, the tolerance falls back to 1e-3.
            double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;
            // Zero disables registration; the value is passed into Generate and also gates the
            // pairing check below.
            double registrationSize = 1.0; da.GetData(8, ref registrationSize);
            var result = UnrollGeometry.Generate(model, keep, split, auto, gap, tolerance, registrationSize);
            // An edge needs teeth when its source edge is curved or any of its flattened sides is
            // curved; a straight edge whose sides all stay straight is left out.
            var teethEdges = result.Groups.SelectMany(g => g.Sides)
                .GroupBy(s => s.EdgeId)
                .Where(pair => !model.Edges[pair.Key].IsLinear(tolerance) || pair.Any(side => !side.Curve.IsLinear(tolerance)))
                .Select(pair => pair.Key).ToHashSet();
            var marked = new HashSet<int>();
            if (registrationSize != 0)
            {
                // Only sides of split seams are checked, grouped by edge ID. A seam is marked only
                // when exactly two sides exist, neither reports an error and RegistrationMatches
                // accepts the pair; otherwise both sides lose their marks.
                foreach (var pair in result.Groups.SelectMany(g => g.Sides).Where(s => result.Split.Contains(s.EdgeId)).GroupBy(s => s.EdgeId))
                {
                    if (pair.Count() == 2 && pair.All(s => s.RegistrationError == null) && PatternGeometry.RegistrationMatches(pair.First(), pair.Last(), tolerance))
                        marked.Add(pair.Key);
                    else
                    {
                        // Null side errors are replaced by a generic reason, and duplicate reasons
                        // are collapsed before joining; for example, a split seam with only one
                        // side yields "incomplete or mismatched correspondence".
                        var reason = $"E{pair.Key}: registration omitted on BOTH sides: {string.Join("; ", pair.Select(s => s.RegistrationError ?? "incomplete or mismatched correspondence").Distinct())}. Try reducing Registration size or splitting a closed seam into open spans.";
                        result.Report.Add(reason); AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, reason);
                    }
                }
            }
            // Conditions are tested in order: zero size, then no paired seams at all, then no
            // split seams, then the count. With 3 marked seams the count reads 3*6*2 = 36 ticks
            // and 36 anchors.
            string markStatus = registrationSize == 0 ? "Registration disabled: Mark is zero. Set a positive Registration size to generate ticks and anchors."
                : result.Split.Count == 0 && result.Kept.Count == 0 ? "No paired shared seams found. Supply one joined multi-face Brep; separate input surfaces and outer boundaries have no partner to register."
                : result.Split.Count == 0 ? "No split shared seams: connections were kept. Registration marks are only needed/generated on split seams. To separate sewn pieces, set Auto false and leave Keep empty."
                : $"Registration: {marked.Count}/{result.Split.Count} split seams marked; {marked.Count * 6 * 2} ticks and {marked.Count * 6 * 2} anchor points total (six per side). Right-click Show edge annotations controls their preview only.";
            result.Report.Add(markStatus);
            // The status is surfaced as a Blank-level message only when no seam was marked;
            // otherwise it appears in the Log.
            if (marked.Count == 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, markStatus);
            // Every side is passed as (EdgeId, FaceId, SideId) along with the split set and
            // overrides; the result is keyed by edge ID and holds the owning face and side, as the
            // lookups below use it.
            var tabOwners = UnrollTopology.TabSideOwners(result.Groups.SelectMany(g => g.Sides).Select(s => (s.EdgeId, s.FaceId, s.SideId)), result.Split,
                flip.ToHashSet(), noTab.ToHashSet());
            // Flip or NoTab IDs that name kept seams are reported once each, since kept seams have
            // no tab to move or suppress.
            foreach (int id in flip.Concat(noTab).Distinct().Where(id => result.Kept.Contains(id)))
                result.Report.Add($"E{id}: tab override inactive because seam is kept.");
            result.Report.Add($"{tabOwners.Count} split seams assigned one tab-owning side; kept seams and open boundaries receive no tabs.");
            var sheets = new GH_Structure<GH_Brep>();
            var tabs = new GH_Structure<GH_Curve>();
            var tabIds = new GH_Structure<GH_Integer>();
            var registrationTicks = new GH_Structure<GH_Curve>();
            var registrationAnchors = new GH_Structure<GH_Point>();
            var registrationIds = new GH_Structure<GH_String>();
            for (int i = 0; i < result.Groups.Count; i++)
            {
                // The group path extends the input's target path; for example, target {0},
                // iteration 1 and group 2 gives {0;1;2}. EnsurePath creates empty branches so the
                // tab and registration trees stay aligned with Sheets even for groups without tabs
                // or marks.
                var path = da.ParameterTargetPath(0).AppendElement(da.Iteration).AppendElement(i);
                tabs.EnsurePath(path);
                tabIds.EnsurePath(path);
                registrationTicks.EnsurePath(path);
                registrationAnchors.EnsurePath(path);
                registrationIds.EnsurePath(path);
                var group = result.Groups[i];
                // The sheet records the model prefix and its sorted source face indices, for
                // example "0,3,4".
                group.Sheet.SetUserString("TabbyCat.Model", prefix);
                group.Sheet.SetUserString("TabbyCat.SourceFaces",
                    string.Join(",", group.Faces.OrderBy(f => f)));
                sheets.Append(new GH_Brep(group.Sheet), path);
                // This face, edge, side ordering is repeated in the second pass, so tab and edge
                // outputs list sides in the same sequence.
                foreach (var side in group.Sides.OrderBy(s => s.FaceId).ThenBy(s => s.EdgeId).ThenBy(s => s.SideId))
                {
                    // Kept takes precedence over Split; an edge in neither set is an open
                    // boundary.
                    string state = result.Kept.Contains(side.EdgeId) ? "Kept" : result.Split.Contains(side.EdgeId) ? "Split" : "Boundary";
                    string id = $"{prefix}:E{side.EdgeId}";
                    side.Curve.SetUserString("TabbyCat.Seam", id);
                    side.Curve.SetUserString("TabbyCat.SourceFace", side.FaceId.ToString());
                    side.Curve.SetUserString("TabbyCat.SourceSide", side.SideId.ToString());
                    side.Curve.SetUserString("TabbyCat.State", state);
                    side.Curve.SetUserString("TabbyCat.RequiresTeeth", teethEdges.Contains(side.EdgeId) ? "true" : "false");
                    // A side owns the tab only when its edge has an owner entry and both the face
                    // and side IDs match that entry.
                    bool owner = tabOwners.TryGetValue(side.EdgeId, out var o) && o.FaceId == side.FaceId && o.SideId == side.SideId;
                    side.Curve.SetUserString("TabbyCat.TabOwner", owner ? "true" : "false");
                    // Pinned reflects only Flip membership, whether or not the seam ended up
                    // split.
                    side.Curve.SetUserString("TabbyCat.TabPinned", flip.Contains(side.EdgeId) ? "true" : "false");
                    if (owner)
                    {
                        tabs.Append(new GH_Curve(side.Curve), path);
                        tabIds.Append(new GH_Integer(side.EdgeId), path);
                    }
                    // Marks are emitted only for seams that passed the pairing check, so both
                    // sides of a seam either carry their marks or neither does.
                    if (marked.Contains(side.EdgeId))
                    {
                        foreach (var mark in side.RegistrationMarks)
                        {
                            // The registration ID joins seam, station and member, for example
                            // "TC-0:E12:M2.1"; the same ID arises on both sides, which lets Match
                            // IDs pair up.
                            string regId = $"{id}:M{mark.Station}.{mark.Member}";
                            mark.Tick.SetUserString("TabbyCat.Seam", id);
                            mark.Tick.SetUserString("TabbyCat.Registration", regId);
                            mark.Tick.SetUserString("TabbyCat.SourceFace", side.FaceId.ToString());
                            mark.Tick.SetUserString("TabbyCat.SourceSide", side.SideId.ToString());
                            mark.Tick.SetUserString("TabbyCat.Operation", "Engrave");
                            registrationTicks.Append(new GH_Curve(mark.Tick), path);
                            registrationAnchors.Append(new GH_Point(mark.Anchor), path);
                            registrationIds.Append(new GH_String(regId), path);
                        }
                    }
                }
            }
            // The second pass fills the item-aligned edge, ID, face, state and label trees on the
            // same group paths.
            var edges = new GH_Structure<GH_Curve>(); var ids = new GH_Structure<GH_Integer>();
            var faces = new GH_Structure<GH_Integer>(); var states = new GH_Structure<GH_String>();
            var labels = new GH_Structure<GH_TextDot>();
            for (int i = 0; i < result.Groups.Count; i++)
            {
                var path = da.ParameterTargetPath(0).AppendElement(da.Iteration).AppendElement(i);
                foreach (var side in result.Groups[i].Sides.OrderBy(s => s.FaceId).ThenBy(s => s.EdgeId).ThenBy(s => s.SideId))
                {
                    string state = result.Kept.Contains(side.EdgeId) ? "Kept" : result.Split.Contains(side.EdgeId) ? "Split" : "Boundary";
                    string id = $"{prefix}:E{side.EdgeId}";
                    edges.Append(new GH_Curve(side.Curve), path);
                    ids.Append(new GH_Integer(side.EdgeId), path);
                    faces.Append(new GH_Integer(side.FaceId), path);
                    states.Append(new GH_String(state), path);
                    // The label reads, for example, "TC-0:E12 / F3 / S0 (Split, TAB)"; ", TAB"
                    // appears only on the owning side.
                    labels.Append(new GH_TextDot(new TextDot($"{id} / F{side.FaceId} / S{side.SideId} ({state}{(tabOwners.TryGetValue(side.EdgeId, out var owner) && owner.FaceId == side.FaceId && owner.SideId == side.SideId ? ", TAB" : "")})", side.LabelPoint)), path);
                }
            }
            // Tree outputs 0 to 5 are set together so their branches and items stay aligned.
            da.SetDataTree(0, sheets); da.SetDataTree(1, edges); da.SetDataTree(2, ids); da.SetDataTree(3, faces); da.SetDataTree(4, states); da.SetDataTree(5, labels);
            // Kept and Split IDs are sorted ascending before output.
            da.SetDataList(8, result.Kept.OrderBy(i => i));
            da.SetDataList(9, result.Split.OrderBy(i => i));
            da.SetDataList(10, result.Report);
            da.SetDataTree(11, tabs);
            da.SetDataTree(12, tabIds);
            da.SetDataTree(13, registrationTicks);
            da.SetDataTree(14, registrationAnchors);
            da.SetDataTree(15, registrationIds);
            // The summary shows the group count and the number of seams whose registration passed.
            Message = $"{result.Groups.Count} groups | {marked.Count} marked seams";
        }
        catch (Exception ex) { Message = "Check seams"; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); da.SetDataList(10, new[] { ex.Message }); }
    }
}

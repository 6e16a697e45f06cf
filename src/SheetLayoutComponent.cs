/*
 * Lays flat part outlines out on rectangular stock sheets as a Grasshopper component.
 * SolveInstance reads one part per tree branch, plus optional marks on matching paths, and merges
 * each branch's World XY bounding box into a size for ShelfPacking.Pack. Each placement becomes a
 * transform that moves the box corner to the origin, may turn it 90 degrees, and shifts it onto
 * its sheet. That one transform moves both the part curves and its marks. With calibration on, a
 * band at the bottom of each sheet is held back from packing and gets a copy of the check square.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System.Linq;
using TabbyCat.Helpers;

namespace TabbyCat;

/// <summary>
/// Sheets are laid side by side along World X, each width plus gap apart, so sheet N starts at N *
/// (width + gap).
/// </summary>
public class SheetLayoutComponent : GH_Component
{
    public SheetLayoutComponent()
        : base("Sheet Layout", "Layout", "Pack World XY part bounds onto stock sheets using rows. Keep all curves for each part together in one branch.", "TabbyCat", "Fabrication") { }
    public override Guid ComponentGuid => new("2AD28F21-1022-436D-ADE8-78FBD0338028");
    protected override System.Drawing.Bitmap Icon => TabbyCatIcon.Bitmap;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddCurveParameter("Part curves", "Parts", "All cut, fold and label curves; one complete part per branch. Item order and tags are preserved.", GH_ParamAccess.tree);
        p.AddNumberParameter("Stock width", "W", "Stock width in document units.", GH_ParamAccess.item, 600.0);
        p.AddNumberParameter("Stock height", "H", "Stock height in document units.", GH_ParamAccess.item, 400.0);
        p.AddNumberParameter("Margin", "Margin", "Stock edge margin.", GH_ParamAccess.item, 10.0);
        p.AddNumberParameter("Part gap", "Gap", "Minimum gap between part bounding boxes.", GH_ParamAccess.item, 5.0);
        p.AddBooleanParameter("Allow rotation", "Rotate", "Allow 90-degree turns. Leave false for directional stock/grain.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Calibration marks", "Check", "Reserve space for a dimensioned X/Y check square on every stock sheet; output separately for printing/engraving.", GH_ParamAccess.item, false);
        p.AddNumberParameter("Calibration length", "CheckL", "Nominal square side length in document units. Measure both directions after printing.", GH_ParamAccess.item, 50.0);
        p.AddNumberParameter("Calibration text height", "CheckH", "Height of the dimension label in document units.", GH_ParamAccess.item, 2.0);
        p.AddCurveParameter("Part marks", "Marks", "Optional assembly labels/ticks in ORIGINAL part positions, using matching part paths. Included in packing bounds and moved with the part; output separately. Do not also include these curves in Parts.", GH_ParamAccess.tree);
        // Index 9 is the Part marks tree, so the component still solves when no marks are
        // connected.
        p[9].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddCurveParameter("Placed curves", "Parts", "Placed curves with original paths and item order.", GH_ParamAccess.tree);
        p.AddTransformParameter("Transforms", "X", "One transform per part; apply to any additional related geometry.", GH_ParamAccess.tree);
        p.AddIntegerParameter("Sheet IDs", "ID", "Zero-based stock sheet per part.", GH_ParamAccess.tree);
        p.AddCurveParameter("Stock frames", "Stock", "Stock boundaries for reference, not cutting.", GH_ParamAccess.list);
        p.AddCurveParameter("Calibration curves", "Check", "Separate dimensioned check square per zero-based stock-sheet branch. Print/engrave, not full-depth cut. Excluded from part curves.", GH_ParamAccess.tree);
        p.AddCurveParameter("Placed marks", "Marks", "Part marks moved with each piece, preserving paths, order, and operation tags. Print/engrave these with Placed curves.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (!da.GetDataTree(0, out GH_Structure<GH_Curve> tree)) return;
        // The return value is ignored, so markTree can stay null and every later use of it checks
        // for null first.
        da.GetDataTree(9, out GH_Structure<GH_Curve>? markTree);
        double width = 600, height = 400, margin = 10, gap = 5;
        bool rotate = false;
        // GetData leaves a variable unchanged when it fails, so these starting values act as
        // fallbacks and match the registered defaults.
        da.GetData(1, ref width); da.GetData(2, ref height); da.GetData(3, ref margin); da.GetData(4, ref gap); da.GetData(5, ref rotate);
        bool check = false; double checkLength = 50, checkHeight = 2;
        da.GetData(6, ref check); da.GetData(7, ref checkLength); da.GetData(8, ref checkHeight);
        try
        {
            // Curves count as on World XY when their Z extents are within this tolerance, which is
            // 0.001 when there is no active document.
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // A non-empty mark branch whose path is missing or empty in the part tree could never
            // be placed, so it stops the solve.
            if (markTree != null)
                foreach (var path in markTree.Paths)
                    if (markTree.get_Branch(path).Count > 0 && (!tree.PathExists(path) || tree.get_Branch(path).Count == 0))
                        throw new ArgumentException($"Marks at {path} have no matching part. Preserve Unroll tree paths; do not flatten labels separately.");
            // Keys are branch indices, the same Id given to each Part, so a placement can be
            // mapped back to its box and path.
            var boxes = new Dictionary<int, BoundingBox>();
            var parts = new List<ShelfPacking.Part>();
            for (int i = 0; i < tree.PathCount; i++)
            {
                var union = BoundingBox.Empty;
                foreach (var g in tree.Branches[i])
                {
                    if (g?.Value == null || !g.Value.IsValid) throw new ArgumentException("Invalid part curve.");
                    var box = g.Value.GetBoundingBox(true);
                    if (Math.Abs(box.Min.Z) > tol || Math.Abs(box.Max.Z) > tol) throw new ArgumentException("Layout requires curves on World XY.");
                    union.Union(box);
                }
                // Marks widen the part's box, so the packer leaves room for labels that stick out
                // past the part's outline.
                if (markTree != null && markTree.PathExists(tree.Paths[i]))
                    foreach (GH_Curve g in markTree.get_Branch(tree.Paths[i]))
                    {
                        if (g?.Value == null || !g.Value.IsValid) throw new ArgumentException("Invalid mark curve.");
                        var box = g.Value.GetBoundingBox(true);
                        if (Math.Abs(box.Min.Z) > tol || Math.Abs(box.Max.Z) > tol) throw new ArgumentException("Marks must lie on World XY, like their parts.");
                        union.Union(box);
                    }
                // A branch with no curves leaves the union empty and invalid, so it is skipped and
                // gets no output on any output tree.
                if (union.IsValid) { boxes.Add(i, union); parts.Add(new ShelfPacking.Part(i, union.Max.X - union.Min.X, union.Max.Y - union.Min.Y)); }
            }
            var checkCurves = new List<Curve>();
            var checkBox = BoundingBox.Empty;
            double checkBand = 0;
            if (check)
            {
                var units = Rhino.RhinoDoc.ActiveDoc?.ModelUnitSystem;
                // The units name is printed in the check label, so unnamed or custom units are
                // rejected.
                if (!units.HasValue || units.Value == Rhino.UnitSystem.None || units.Value == Rhino.UnitSystem.CustomUnits) throw new ArgumentException("Set named Rhino document units before generating a physical calibration scale.");
                checkCurves = CalibrationGeometry.Create(checkLength, checkHeight, units.Value.ToString(), tol);
                foreach (var c in checkCurves) checkBox.Union(c.GetBoundingBox(true));
                // Only the width is checked here, because the check square's height is taken out
                // of the packing height below.
                if (checkBox.Max.X - checkBox.Min.X > width - 2 * margin) throw new ArgumentException("Calibration square/label does not fit the stock width. Reduce calibration length or text height.");
                // The band is the check geometry's height plus a spacing of at least the gap, and
                // at least four tolerances when the gap is smaller or zero.
                checkBand = checkBox.Max.Y - checkBox.Min.Y + Math.Max(gap, tol * 4);
            }
            // Parts are packed into a shorter sheet and later shifted up by checkBand, so they
            // stay above the calibration band.
            var placements = ShelfPacking.Pack(parts, width, height - checkBand, margin, gap, rotate);
            var outTree = new GH_Structure<GH_Curve>(); var xTree = new GH_Structure<GH_Transform>(); var idTree = new GH_Structure<GH_Integer>();
            var markOut = new GH_Structure<GH_Curve>();
            foreach (var p in placements)
            {
                var box = boxes[p.Id]; GH_Path path = tree.Paths[p.Id];
                var xform = Transform.Translation(-box.Min.X, -box.Min.Y, 0);
                // The rotation maps (x, y) to (-y, x), so X spans minus the box height to zero,
                // and shifting by that height brings it back to zero. Example: a box 30 by 10
                // becomes X 0 to 10 and Y 0 to 30.
                if (p.Rotated) xform = Transform.Translation(box.Max.Y - box.Min.Y, 0, 0) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin) * xform;
                // With width 600 and gap 5, a part on sheet 2 gets an X offset of 1210 plus p.X.
                xform = Transform.Translation(p.Sheet * (width + gap) + p.X, p.Y + checkBand, 0) * xform;
                foreach (var g in tree.Branches[p.Id])
                {
                    // Curves are copied before moving, so the input geometry is left unchanged.
                    var c = g.Value.DuplicateCurve();
                    if (!c.Transform(xform)) throw new ArgumentException("Failed to transform part.");
                    outTree.Append(new GH_Curve(c), path);
                }
                // Every placed part gets a mark branch, even an empty one, so mark paths line up
                // with the part outputs.
                markOut.EnsurePath(path);
                if (markTree != null && markTree.PathExists(path))
                    foreach (GH_Curve g in markTree.get_Branch(path))
                    {
                        var c = g.Value.DuplicateCurve();
                        if (!c.Transform(xform)) throw new ArgumentException("Failed to transform a part mark.");
                        markOut.Append(new GH_Curve(c), path);
                    }
                xTree.Append(new GH_Transform(xform), path);
                idTree.Append(new GH_Integer(p.Sheet), path);
            }
            var frames = new List<Curve>();
            // Sheet indices start at zero, so the count is the largest index plus one, or zero
            // when nothing was placed.
            int sheetCount = placements.Count == 0 ? 0 : placements.Max(p => p.Sheet) + 1;
            for (int i = 0; i < sheetCount; i++) frames.Add(new Rectangle3d(Plane.WorldXY, new Interval(i * (width + gap), i * (width + gap) + width), new Interval(0, height)).ToNurbsCurve());
            var checkOut = new GH_Structure<GH_Curve>();
            if (check)
                for (int i = 0; i < frames.Count; i++)
                {
                    // The check geometry's own minimum corner is moved to the margin corner of
                    // each sheet, inside the band held back above.
                    var xform = Transform.Translation(i * (width + gap) + margin - checkBox.Min.X, margin - checkBox.Min.Y, 0);
                    foreach (var c in checkCurves)
                    {
                        var copy = c.DuplicateCurve(); copy.Transform(xform);
                        // The tag records which sheet a copy belongs to, matching its branch path.
                        copy.SetUserString("TabbyCat.StockSheet", i.ToString());
                        checkOut.Append(new GH_Curve(copy), new GH_Path(i));
                    }
                }
            // Only the copies are output, so the source calibration curves are disposed once the
            // copying is done.
            foreach (var c in checkCurves) c.Dispose();
            da.SetDataTree(4, checkOut);
            da.SetDataTree(5, markOut);
            // If anything in the try block throws, none of these outputs are set and the message
            // is shown as a runtime error.
            da.SetDataTree(0, outTree); da.SetDataTree(1, xTree); da.SetDataTree(2, idTree); da.SetDataList(3, frames);
        }
        catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
    }
}

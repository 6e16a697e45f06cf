/*
 * Converts flat TextDot labels into physical-size engraving outline curves lying on World XY.
 * SolveInstance validates the text height and font, then checks that any seam curve tree matches
 * the label tree path for path and item for item. For each dot it builds a TextEntity, explodes it
 * to outline curves and moves them onto a plane placed at the dot or at the seam midpoint. The
 * AlignToCurve and CenterOnCurve menu toggles steer that placement, trigger a re-solve when
 * changed, and are stored in the file. Any invalid label, seam or outline stops the solve with an
 * error before the output tree is set.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;
using System.Windows.Forms;
using Font = Rhino.DocObjects.Font;

namespace TabbyCat
{
    /// <summary>Converts flat label dots from Unroll Plus into physical-size font outlines.</summary>
    public class AssemblyLabelsComponent : GH_Component
    {
        public override Guid ComponentGuid => new Guid("5CBC4B34-D153-4144-A5DD-0A22D7CF2558");
        /// <summary>Orients text along the seam tangent instead of world +X.</summary>
        public bool AlignToCurve { get; set; }

        /// <summary>Places text at the seam's arc-length midpoint and centers the outline bounds there.</summary>
        public bool CenterOnCurve { get; set; } = true;

        public AssemblyLabelsComponent()
            : base("Assembly Labels", "Labels",
                "Convert flat TextDot labels to physical-size engraving outlines on World XY. " +
                "Inspect placement before fabrication.",
                "TabbyCat", "Fabrication") { }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "Align text to seam curves",
                (_, _) =>
                {
                    RecordUndoEvent("Align text to seam curves");
                    AlignToCurve = !AlignToCurve;
                    ExpireSolution(true);
                }, true, AlignToCurve);
            Menu_AppendItem(menu, "Center text on seam",
                (_, _) =>
                {
                    RecordUndoEvent("Center text on seam");
                    CenterOnCurve = !CenterOnCurve;
                    ExpireSolution(true);
                }, true, CenterOnCurve);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("AlignToCurve", AlignToCurve);
            writer.SetBoolean("CenterOnCurve", CenterOnCurve);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool result = base.Read(reader);
            // Missing keys restore the property initial values: AlignToCurve false and
            // CenterOnCurve true.
            AlignToCurve = reader.ItemExists("AlignToCurve") && reader.GetBoolean("AlignToCurve");
            CenterOnCurve = !reader.ItemExists("CenterOnCurve") || reader.GetBoolean("CenterOnCurve");
            return result;
        }
        protected override Bitmap Icon => TabbyCatIcon.Bitmap;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Flat labels", "Labels",
                "TextDot labels from Unroll Plus. Do not connect the 3D source labels.",
                GH_ParamAccess.tree);
            p.AddNumberParameter("Text height", "Height", "Engraving text height in document units.", GH_ParamAccess.item, 2.0);
            p.AddTextParameter("Font", "Font",
                "Installed font family/face name. Empty uses Rhino's default. Unknown names report an error rather than silently substituting.",
                GH_ParamAccess.item, "");
            p.AddCurveParameter("Seam curves", "Edges",
                "Unroll Panel edges, aligned item-for-item and path-for-path with Flat labels. Used for midpoint centering and tangent alignment. Without edges, text centers on the input dot. Required when Align text to seam curves is enabled.", GH_ParamAccess.tree);
            // Index 3 is Seam curves; without it the component can still center text on each dot.
            p[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Engraving outlines", "Mark",
                "Font outline curves for engraving, preserving part paths. These are not single-stroke text.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            if (!da.GetDataTree(0, out GH_Structure<IGH_GeometricGoo> labels)) return;
            double textHeight = 2.0; da.GetData(1, ref textHeight);
            // Rejects NaN, infinities, zero and negative heights before any geometry is built.
            if (!double.IsFinite(textHeight) || textHeight <= 0.0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Text height must be positive and finite."); return; }
            string fontName = ""; da.GetData(2, ref fontName);
            Font? font = null;
            if (!string.IsNullOrWhiteSpace(fontName))
            {
                // The trimmed input is matched case-insensitively against installed face names,
                // and the installed spelling is what gets used; for example " arial " resolves to
                // "Arial" if that face is installed.
                string? face = Font.AvailableFontFaceNames().FirstOrDefault(n =>
                    string.Equals(n, fontName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (face == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Font '{fontName}' is not installed. Use an installed font name or leave Font empty.");
                    return;
                }
                font = new Font(face);
                if (!font.IsInstalled)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Rhino cannot resolve '{fontName}' to an installed font.");
                    return;
                }
            }
            da.GetDataTree(3, out GH_Structure<GH_Curve>? edges);
            // Oriented placement is needed when aligning, or when centering with at least one edge
            // supplied. With CenterOnCurve on but no edges, oriented is false and the text is
            // centered on the dot itself.
            bool oriented = AlignToCurve || (CenterOnCurve && edges is { DataCount: > 0 });
            // Each label path must exist among the edge paths with the same item count, so
            // seamIndex below can index the edge branch directly.
            if (oriented && (edges == null || edges.PathCount != labels.PathCount
                             || labels.Paths.Any(p => !edges.PathExists(p)
                                                      || edges.get_Branch(p).Count != labels.get_Branch(p).Count)))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Connect matching Panel edges and Flat labels with identical paths and item counts."); return; }
            var output = new GH_Structure<GH_Curve>();
            // Flatness is absolute source geometry, never the display-units size.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            foreach (GH_Path path in labels.Paths)
            {
                // Creates the branch even if it ends up empty, so the output keeps every label
                // path.
                output.EnsurePath(path);
                // Pairs each label with the edge at the same position in the same branch.
                int seamIndex = 0;
                foreach (object? o in labels.get_Branch(path))
                {
                    // One non-TextDot item, null dot or dot whose Z lies outside tolerance aborts
                    // the whole solve, not just that label.
                    if (o is not GH_TextDot d || d.Value == null || Math.Abs(d.Value.Point.Z) > tol)
                    { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Expected flat World XY TextDot labels; outputs withheld."); return; }
                    Plane plane = new Plane(d.Value.Point, Vector3d.ZAxis);
                    if (oriented)
                    {
                        Curve? source = (edges!.get_Branch(path)[seamIndex] as GH_Curve)?.Value;
                        // The seam must be valid, have a closest point to the dot, and have a
                        // bounding box whose lowest and highest Z both lie within tolerance of
                        // zero.
                        if (source == null || !source.IsValid || !source.ClosestPoint(d.Value.Point, out double u)
                            || Math.Abs(source.GetBoundingBox(true).Min.Z) > tol
                            || Math.Abs(source.GetBoundingBox(true).Max.Z) > tol)
                        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Seam curves must be valid World XY curves; outputs withheld."); return; }
                        // Without centering, the plane sits on the dot and the tangent is taken at
                        // the seam point nearest the dot.
                        Point3d origin = d.Value.Point; double parameter = u;
                        if (CenterOnCurve)
                        {
                            // Parameter 0.5 of normalized length is the arc-length midpoint, not
                            // the parametric midpoint.
                            if (!source.NormalizedLengthParameter(0.5, out parameter))
                            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cannot locate the seam arc-length midpoint."); return; }
                            Point3d midpoint = source.PointAt(parameter);
                            // Z cross tangent gives the in-plane perpendicular to the seam at its
                            // midpoint.
                            Vector3d midNormal = Vector3d.CrossProduct(Vector3d.ZAxis, source.TangentAt(parameter));
                            if (!midNormal.Unitize())
                            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cannot evaluate the seam midpoint tangent."); return; }
                            Vector3d offset = d.Value.Point - source.PointAt(u);
                            // Keeps the dot's sideways distance from the seam but slides it to the
                            // midpoint. Example: seam midpoint (0,0) with tangent +X gives a
                            // normal of +Y; a dot at (10,3) whose closest point is (10,0) has
                            // offset (0,3) and a projection of 3, so the origin becomes (0,3).
                            origin = midpoint + midNormal * (offset * midNormal);
                        }
                        // When only centering, x is world X, so the plane is translated but not
                        // rotated.
                        Vector3d x = AlignToCurve ? source.TangentAt(parameter) : Vector3d.XAxis;
                        x.Z = 0;
                        // Unitize fails on a zero vector, for example a tangent pointing straight
                        // along Z.
                        if (!x.Unitize())
                        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cannot evaluate the seam tangent."); return; }
                        // Flips x into the +X half-plane, or onto +Y when x is vertical within
                        // 1e-9. For example, a tangent of (-1,0,0) becomes (1,0,0) and (0,-1,0)
                        // becomes (0,1,0).
                        if (x.X < -1e-9 || (Math.Abs(x.X) <= 1e-9 && x.Y < 0))
                            x = -x; // readable up, but no edge becomes upside down
                        // The y axis is Z cross x, so the plane stays in World XY with the text's
                        // up direction at right angles to its reading direction.
                        plane = new Plane(origin, x, Vector3d.CrossProduct(Vector3d.ZAxis, x));
                    }
                    // Advanced for every label, oriented or not, so pairing stays aligned.
                    seamIndex++;
                    // Tabs are source-layout cues, not physical engraved characters.
                    var text = new TextEntity { Plane = Plane.WorldXY, PlainText = d.Value.Text.Replace(", TAB", ""), TextHeight = textHeight };
                    try
                    {
                        if (font != null) text.Font = font;
                        Curve[] curves = text.Explode();
                        if (curves == null || curves.Length == 0)
                        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not create text outlines; outputs withheld."); return; }
                        // Maps the World XY origin and axes onto the placement plane.
                        Transform placement = Transform.PlaneToPlane(Plane.WorldXY, plane);
                        if (CenterOnCurve)
                        {
                            BoundingBox textBounds = BoundingBox.Empty;
                            foreach (Curve c in curves) textBounds.Union(c.GetBoundingBox(true));
                            if (!textBounds.IsValid)
                            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid text bounds."); return; }
                            // The translation sits on the right of the product, so it is applied
                            // first: the text's bounds center moves to the origin, and the result
                            // is then carried to the plane origin.
                            placement *= Transform.Translation(-textBounds.Center.X, -textBounds.Center.Y, 0);
                        }
                        foreach (Curve c in curves)
                        {
                            if (!c.Transform(placement))
                            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not place text outlines."); return; }
                            // Each outline is tagged with an operation name as a user string.
                            c.SetUserString("TabbyCat.Operation", "Engrave");
                            // Outlines go to the same path as their label.
                            output.Append(new GH_Curve(c), path);
                        }
                    }
                    finally { text?.Dispose(); }
                }
            }
            // Reached only when every label on every path was placed.
            da.SetDataTree(0, output);
        }
    }
}

/*
 * For each preferred side, taken in ordinal order of its seam string, builds a list of options:
 * that side, plus, unless it is pinned, every context side on the same seam marked Split that has
 * a different face/side identity. Tabs are generated for each option, and the one whose footprints
 * overlap least with footprints already accepted in the same group wins. The winner's edge is
 * copied, flagged as tab owner and returned, and its footprints are added to its group. Because of
 * this, seams handled earlier shape the scores of later ones. Report lines note conflicts,
 * fallbacks and moved ownership.
 */
using Rhino.Geometry;

namespace TabbyCat.Helpers;

public static class TabSideSelector
{
    /// <summary>
    /// Two sides count as the same when they share source face and side strings, even if they are
    /// different objects.
    /// </summary>
    private static string Identity(Curve edge) => edge.GetUserString("TabbyCat.SourceFace") + ":" + edge.GetUserString("TabbyCat.SourceSide");
    public static List<Side> Choose(IReadOnlyList<Side> preferred, IReadOnlyList<Side> context, double length, double width, double bevel, int count, bool percent, bool fit, double tolerance, double corner, bool repair, double minimum, List<string> report)
    {
        var selected = new List<Side>(); var byGroup = new Dictionary<string, List<Curve>>();
        foreach (var original in preferred.OrderBy(s => s.Edge.GetUserString("TabbyCat.Seam"), StringComparer.Ordinal))
        {
            var id = original.Edge.GetUserString("TabbyCat.Seam");
            var options = new List<Side> { original };
            if (original.Edge.GetUserString("TabbyCat.TabPinned") != "true") options.AddRange(context.Where(s => s.Edge.GetUserString("TabbyCat.Seam") == id && s.Edge.GetUserString("TabbyCat.State") == "Split" && Identity(s.Edge) != Identity(original.Edge)));
            Choice? best = null;
            foreach (var candidate in options)
            {
                try
                {
                    var result = TabGeometry.Generate(candidate.Sheet, length, width, bevel, count, percent, fit, tolerance, new[] { candidate.Edge }, corner, repair, minimum);
                    if (result.FabricationFailed || result.Footprints.Count == 0) continue;
                    candidate.Sheet.Faces[0].TryGetPlane(out var plane, tolerance);
                    var previous = byGroup.TryGetValue(candidate.Group, out var value) ? value : new List<Curve>();
                    // The score is the sum of ConflictArea over every footprint, measured against
                    // this group's earlier footprints.
                    double area = result.Footprints.Sum(c => PlanarChecks.ConflictArea(c, candidate.Sheet, previous, plane, tolerance));
                    // A later option must beat the best by more than tolerance squared, so near
                    // ties keep the earlier option, which is the original first; with tolerance
                    // 0.01 and best 0.5, a candidate needs less than 0.4999.
                    if (best is null || area < best.Conflict - tolerance * tolerance) best = new Choice(candidate, result, area);
                }
                catch (ArgumentException) { }
            }
            // If no option produced usable tabs, the original side is still returned so it can be
            // inspected.
            var target = best?.Side ?? original;
            // Only the copy is flagged, so the input curve keeps its user strings.
            var edge = target.Edge.DuplicateCurve();
            edge.SetUserString("TabbyCat.TabOwner", "true");
            selected.Add(target with { Edge = edge });
            if (best is not null)
            {
                // Footprints are recorded only when some option succeeded.
                if (!byGroup.TryGetValue(target.Group, out var l)) byGroup.Add(target.Group, l = new());
                l.AddRange(best.Tabs.Footprints);
                if (best.Conflict > tolerance * tolerance) report.Add(id + ": neither selected option is clear; inspect tab conflicts.");
            }
            else report.Add(id + ": no usable side found; preferred side retained for diagnostics.");
            if (Identity(target.Edge) != Identity(original.Edge)) report.Add($"{id}: moved tab ownership from side {Identity(original.Edge)} to side {Identity(target.Edge)} based on tab/sheet clearance.");
        }
        return selected;
    }
    public record Side(string Group, Brep Sheet, Curve Edge);
    public record Choice(Side Side, TabGeometry.Result Tabs, double Conflict);
}

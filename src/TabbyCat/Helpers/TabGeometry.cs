/*
 * Builds tab outlines along the naked edges of a flat, unrolled Brep. Generate first checks its
 * inputs and that every face lies in one plane. It then takes either every outer naked edge or
 * user-chosen curves matched by ValidateSelection. Linear edges get straight trapezoid tabs, while
 * curved or flagged edges get a zigzag strip of teeth. TryOutward and Inside decide which side of
 * an edge lies off the sheet, and Add screens each outline before it enters the Result. After all
 * edges are done, a pairwise test warns about overlapping outlines.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TabbyCat.Helpers;

/// Tab outline generation.
public static class TabGeometry
{
  /// <summary>
  /// Collects the output for all edges: outlines in Curves, closed tab regions in Footprints, and
  /// the edge pieces the tabs join along in Attachments. Warnings is a set, so a message repeated
  /// for each tab or each pair is stored once.
  /// </summary>
  public sealed class Result
  {
    public List<Curve> Curves { get; } = [];
    public List<Curve> Footprints { get; } = [];
    public List<Curve> Attachments { get; } = [];
    public HashSet<string> Warnings { get; } = [];
    public bool FabricationFailed { get; internal set; }
  }
  public static Result Generate(Brep sheet, double length, double width, double bevel, int count, bool percent, bool fit,
    double tolerance, IEnumerable<Curve>? selectedEdges = null, double cornerClearance = 0, bool repairStraightTabs = false,
    double minimumSize = 1)
  {
    if (!double.IsFinite(tolerance) || tolerance <= 0)
      throw new ArgumentException("Tolerance must be positive and finite.");
    if (!double.IsFinite(length) || length <= tolerance || !double.IsFinite(width) || width <= 0 || !double.IsFinite(bevel) || bevel <= tolerance)
      throw new ArgumentException("Tab length and bevel/tooth spacing must exceed model tolerance; width must be positive. All values must be finite.");
    if (!sheet.IsValid || sheet.Faces.Count == 0 || !sheet.Faces[0].TryGetPlane(out var plane, tolerance))
      throw new ArgumentException("Provide a valid planar, unrolled sheet.");
    foreach (var face in sheet.Faces)
    {
      // A face passes if its normal is parallel to the first face's normal, in either direction,
      // and its origin lies within tolerance of that plane.
      if (face.TryGetPlane(out var p, tolerance) && Vector3d.CrossProduct(plane.Normal, p.Normal).Length <= 1e-8 && Math.Abs(plane.DistanceTo(p.Origin)) <= tolerance) continue;
      throw new ArgumentException("All sheet faces must lie in the same plane. Unroll the sheet first.");
    }
    if (!double.IsFinite(cornerClearance) || cornerClearance < 0 || !double.IsFinite(minimumSize) || minimumSize <= tolerance)
      throw new ArgumentException("Corner clearance must be nonnegative and minimum tab size must exceed tolerance.");
    // Counts below one become one before the upper limit is checked.
    count = Math.Max(1, count);
    if (count > 10_000) throw new ArgumentException("Tab count must be at most 10,000 per edge.");
    var result = new Result();
    // Without a selection, only the outer naked boundary is used and holes are left out. A
    // selection is instead checked against all naked edges.
    foreach (var edge in selectedEdges is null ? sheet.DuplicateNakedEdgeCurves(true, false) : ValidateSelection(sheet, selectedEdges, tolerance))
    {
      // The counts taken before this edge let the user-string copy at the end of the loop reach
      // only curves made from this edge.
      int startCount = result.Curves.Count, attachmentCount = result.Attachments.Count, footprintCount = result.Footprints.Count;
      double edgeLength = edge.GetLength();
      if (edgeLength <= tolerance) { result.Warnings.Add("Edges shorter than model tolerance were skipped."); continue; }
      if (edgeLength - 2 * cornerClearance <= tolerance) { result.Warnings.Add((edge.GetUserString("TabbyCat.Seam") ?? "Edge") + ": corner clearance leaves no room for a tab."); continue; }
      bool teeth = edge.GetUserString("TabbyCat.RequiresTeeth") == "true";
      if (edge.IsLinear(tolerance) && !teeth)
      {
        // In percent mode the width scales with edge length: a 200-long edge at 10 gives 20. The
        // width is then raised to at least twice the bevel.
        double fullLength = percent ? edgeLength * width / 100 : width;
        if (!double.IsFinite(fullLength)) throw new ArgumentException("Requested tab width is too large.");
        fullLength = Math.Max(fullLength, 2 * bevel);
        // With fit, the count shrinks to as many full-width tabs as the usable length holds.
        // Example: edge 100 with clearance 5 leaves 90, and width 20 gives floor(4.5) = 4 tabs of
        // width 20. Without fit and with count 6, all six are kept and shrunk to 90/6 = 15.
        int actualCount = fit ? (int)Math.Min(count, Math.Max(1, Math.Floor((edgeLength - 2 * cornerClearance) / fullLength))) : count;
        double actual = Math.Min(fullLength, (edgeLength - 2 * cornerClearance) / actualCount);
        if (actual <= tolerance) { result.Warnings.Add("Tabs narrower than model tolerance were skipped. Reduce count."); continue; }
        for (int k = 0; k < actualCount; k++)
        {
          // Tab centres sit at the middle of equal slices of the usable length. With 4 tabs over
          // 90 after a clearance of 5, the first centre is at 5 + 11.25 = 16.25. A failed
          // parameter lookup drops the tab without a warning.
          if (!edge.LengthParameter(cornerClearance + (edgeLength - 2 * cornerClearance) * (k + .5) / actualCount, out double t)) continue;
          var middle = edge.PointAt(t); var tangent = edge.TangentAt(t);
          Vector3d outward;
          // Builds a closed four-sided outline. Its base runs from a to b on the edge, and its far
          // side is moved out by depth and pulled in at each end by the inset from
          // TabSizing.BevelInset. The point order matters, because raw[0] and raw[3] later form
          // the attachment line.
          Polyline Make(double edgeWidth, double depth)
          {
            double snugInset = TabSizing.BevelInset(edgeWidth, bevel);
            var a = middle - tangent * (edgeWidth / 2); var b = middle + tangent * (edgeWidth / 2);
            return new Polyline([a, a + outward * depth + tangent * snugInset, b + outward * depth - tangent * snugInset, b, a]);
          }
          // The tangent is made unit length so it scales by exactly half the width. Make reads
          // outward, which is set only by this call.
          if (!tangent.Unitize() || !TryOutward(sheet, plane, middle, tangent, tolerance, out outward))
          { result.Warnings.Add("Some tabs were skipped because the outside of the sheet could not be determined."); continue; }
          var raw = Make(actual, length);
          // Sizes from TabSizing.RepairSizes are tried in the order given. The first one whose
          // conflict area with the sheet and earlier footprints stays within tolerance squared is
          // used. A change is reported only when it is smaller than the request. If no size
          // passes, the unrepaired outline is kept with a warning.
          if (repairStraightTabs)
          {
            bool accepted = false;
            foreach (var (widthTried, depthTried) in TabSizing.RepairSizes(actual, length, minimumSize))
            {
              var candidate = Make(widthTried, depthTried);
              using var candidateCurve = new PolylineCurve(candidate);
              if (PlanarChecks.ConflictArea(candidateCurve, sheet, result.Footprints, plane, tolerance) > tolerance * tolerance) continue;
              raw = candidate; accepted = true;
              if (widthTried < actual || depthTried < length) result.Warnings.Add($"{(edge.GetUserString("TabbyCat.Seam") ?? "Edge")}: tab {k + 1} adjusted to width {widthTried:G4}, depth {depthTried:G4} to avoid a collision.");
              break;
            }
            if (!accepted) result.Warnings.Add($"{(edge.GetUserString("TabbyCat.Seam") ?? "Edge")}: tab {k + 1} has no clear candidate within the repair limits; original outline retained for review.");
          }
          // The footprint is a copy of the stored outline, and the attachment is the straight base
          // between the outline's two edge points.
          if (Add(raw, result, tolerance)) { result.Footprints.Add(result.Curves[^1].DuplicateCurve()); result.Attachments.Add(new LineCurve(raw[0], raw[3])); }
        }
      }
      else
      {
        // Teeth are laid out over the usable length only, so the returned start offset is shifted
        // past the corner clearance.
        var (slots, start) = TabSizing.ToothLayout(edgeLength - 2 * cornerClearance, bevel);
        start += cornerClearance;
        if (repairStraightTabs) result.Warnings.Add((edge.GetUserString("TabbyCat.Seam") ?? "Edge") + ": Teeth use corner clearance but are not automatically reshaped.");
        if (slots < 2) { result.Warnings.Add("An edge is too short for one complete tooth. Reduce tooth spacing."); continue; }
        var outline = new Polyline(); bool ok = true;
        // Points step along the edge by bevel, and odd-numbered points are pushed outward by
        // length. This gives a zigzag whose even-numbered points lie on the edge.
        for (int k = 0; k <= slots; k++)
        {
          if (!edge.LengthParameter(start + k * bevel, out double t)) { ok = false; break; }
          var point = edge.PointAt(t);
          if (k % 2 == 1)
          {
            if (!TryOutward(sheet, plane, point, edge.TangentAt(t), tolerance, out var outward)) { ok = false; break; }
            point += outward * length;
          }
          outline.Add(point);
        }
        if (ok && Add(outline, result, tolerance))
          for (int k = 0; k < slots; k += 2)
          {
            if (!edge.LengthParameter(start + k * bevel, out double a) || !edge.LengthParameter(start + (k + 2) * bevel, out double b))
            { result.FabricationFailed = true; break; }
            var attachment = edge.Trim(a, b);
            if (attachment is null) { result.FabricationFailed = true; break; }
            // Reversing the edge stretch makes it run back from the tooth's far base point, so the
            // join forms a single loop.
            using var reversed = attachment.DuplicateCurve(); reversed.Reverse();
            using var foot = new PolylineCurve([outline[k], outline[k + 1], outline[k + 2]]);
            var joined = Curve.JoinCurves([foot, reversed], tolerance, true);
            if (joined is null || joined.Length != 1 || !joined[0].IsClosed || !joined[0].IsValid || Intersection.CurveSelf(joined[0], tolerance).Count > 0)
            { result.FabricationFailed = true; attachment.Dispose(); break; }
            result.Footprints.Add(joined[0]); result.Attachments.Add(attachment);
          }
        else if (!ok) result.Warnings.Add("A curved tab was skipped because its edge could not be evaluated reliably.");
      }
      // Seam, source, teeth and owner tags are copied from the edge curve onto every outline,
      // attachment and footprint made for it.
      foreach (var curve in result.Curves.Skip(startCount).Concat(result.Attachments.Skip(attachmentCount)).Concat(result.Footprints.Skip(footprintCount)))
        foreach (var key in new[] { "TabbyCat.Seam", "TabbyCat.SourceFace", "TabbyCat.SourceSide", "TabbyCat.RequiresTeeth", "TabbyCat.TabOwner" })
          if (edge.GetUserString(key) is { } value) curve.SetUserString(key, value);
    }
    // Every pair of outlines is tested, across all edges. An inflated bounding box rules out
    // distant pairs first. A pair then counts as overlapping if the outlines cross or touch within
    // tolerance, or if one closed outline holds the other's start point.
    for (int i = 0; i < result.Curves.Count; i++)
      for (int j = i + 1; j < result.Curves.Count; j++)
      {
        var a = result.Curves[i]; var b = result.Curves[j];
        var box = a.GetBoundingBox(true); box.Inflate(tolerance);
        if (BoundingBox.Intersection(box, b.GetBoundingBox(true)).IsValid &&
            (Intersection.CurveCurve(a, b, tolerance, tolerance).Count > 0 ||
             a.IsClosed && a.Contains(b.PointAtStart, plane, tolerance) == PointContainment.Inside ||
             b.IsClosed && b.Contains(a.PointAtStart, plane, tolerance) == PointContainment.Inside))
          result.Warnings.Add("Generated tabs overlap or touch. Inspect the outlines and adjust dimensions before fabrication.");
      }
    return result;
  }
  /// <summary>
  /// Each selected curve must match exactly one naked sheet edge: the lengths must agree within
  /// tolerance and the greatest distance between them must be within tolerance. No edge may be
  /// matched twice. The selected curves themselves are returned, so their user strings reach the
  /// tabs.
  /// </summary>
  private static Curve[] ValidateSelection(Brep sheet, IEnumerable<Curve> selected, double tolerance)
  {
    var naked = sheet.Edges.Where(e => e.Valence == EdgeAdjacency.Naked).ToArray();
    var used = new HashSet<int>();
    var results = new List<Curve>();
    foreach (var curve in selected)
    {
      if (curve is null || !curve.IsValid) throw new ArgumentException("Tab edges contains an invalid curve.");
      var matches = naked.Where(e => Math.Abs(e.GetLength() - curve.GetLength()) <= tolerance && Curve.GetDistancesBetweenCurves(e, curve, tolerance * .1, out double d, out _, out _, out _, out _, out _) && d <= tolerance).ToArray();
      if (matches.Length != 1) throw new ArgumentException("A Tab edge does not match exactly one naked edge of its sheet. Preserve the Unroll tree paths and move sheets and edges together. Coincident slit edges need further splitting before adding tabs.");
      if (!used.Add(matches[0].EdgeIndex)) throw new ArgumentException("A Tab edge was supplied more than once. Remove duplicate inputs.");
      results.Add(curve);
    }
    return results.ToArray();
  }
  /// <summary>
  /// Rejects invalid or self-crossing outlines with a warning. Only accepted outlines are appended,
  /// so callers read the new curve as Curves[^1].
  /// </summary>
  private static bool Add(Polyline points, Result result, double tolerance)
  {
    var curve = new PolylineCurve(points);
    if (!curve.IsValid || Intersection.CurveSelf(curve, tolerance).Count > 0)
    { result.Warnings.Add("An invalid or self-intersecting tab was skipped. Reduce tab length or adjust tooth spacing."); return false; }
    result.Curves.Add(curve); return true;
  }
  /// <summary>
  /// The in-plane normal to the edge is the tangent crossed with the sheet normal. Points at 4, 2,
  /// 8 and 16 tolerances on each side are probed in that order. The first distance at which exactly
  /// one side is on the sheet decides, and outward is flipped to face the side that is off it. If
  /// every distance finds both sides or neither side on the sheet, the method fails.
  /// </summary>
  private static bool TryOutward(Brep sheet, Plane plane, Point3d point, Vector3d tangent, double tolerance, out Vector3d outward)
  {
    outward = Vector3d.CrossProduct(tangent, plane.Normal);
    if (!outward.Unitize()) return false;
    foreach (double multiple in new double[] { 4, 2, 8, 16 })
    {
      bool positive = Inside(sheet, point + outward * tolerance * multiple, tolerance);
      bool negative = Inside(sheet, point - outward * tolerance * multiple, tolerance);
      if (positive != negative) { if (positive) outward = -outward; return true; }
    }
    return false;
  }
  /// <summary>
  /// A point counts as on the sheet if it lies within tolerance of some face and its closest point
  /// is in that face's trimmed interior. Points on a face boundary do not count.
  /// </summary>
  private static bool Inside(Brep sheet, Point3d point, double tolerance)
  {
    foreach (var face in sheet.Faces)
      if (face.ClosestPoint(point, out double u, out double v) && face.PointAt(u, v).DistanceTo(point) <= tolerance && face.IsPointOnFace(u, v) == PointFaceRelation.Interior)
        return true;
    return false;
  }
}

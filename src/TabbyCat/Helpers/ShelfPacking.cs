/*
 * Lays rectangular parts onto identical stock sheets in rows, or shelves. Parts are sorted tallest
 * first, with Id breaking ties, so the same input always gives the same layout. Each part is
 * placed to the right of the previous one in the current row. If it does not fit, a new row starts
 * above the tallest part in that row. If it still does not fit, a new sheet starts. When rotate is
 * set, a quarter turn is tried at each of these three steps.
 */
namespace TabbyCat.Helpers;
public static class ShelfPacking
{
  public record Part(int Id, double Width, double Height);
  public record Placement(int Id, int Sheet, double X, double Y, bool Rotated);
  /// <summary>Pack padded rectangles onto width x height sheets, deterministically.</summary>
  public static List<Placement> Pack(IEnumerable<Part> parts, double width, double height, double margin, double gap, bool rotate)
  {
    if (new[] { width, height, margin, gap }.Any(v => !double.IsFinite(v)) || margin < 0 || gap < 0 || width <= 2*margin || height <= 2*margin) throw new ArgumentException("Stock dimensions must be positive; margins and gaps must fit and be nonnegative.");
    var result = new List<Placement>();
    double x = margin, y = margin, rowHeight = 0;
    int sheet = 0;
    foreach (var part in parts.OrderByDescending(p => p.Height).ThenBy(p => p.Id))
    {
      if (!double.IsFinite(part.Width) || !double.IsFinite(part.Height) || part.Width <= 0 || part.Height <= 0) throw new ArgumentException("Part bounds must have positive finite dimensions.");
      double w = part.Width, h = part.Height; bool rotated = false;
      // The local function reads the current x and y, so it sees every cursor move made below.
      // Example: with width 100 and margin 5, a 40-wide part at x 47 needs 87 <= 95 and fits. At x
      // 89 it would need 129, so it fails.
      bool Fits(double a, double b) => x + a <= width - margin && y + b <= height - margin;
      if (!Fits(w, h) && rotate && Fits(h, w)) { (w, h) = (h, w); rotated = true; }
      if (!Fits(w, h))
      {
        x = margin; y += rowHeight + gap; rowHeight = 0;
        if (!Fits(w, h) && rotate && Fits(h, w)) { (w, h) = (h, w); rotated = !rotated; }
        if (!Fits(w, h))
        {
          sheet++; x = margin; y = margin;
          if (!Fits(w, h) && rotate && Fits(h, w)) { (w, h) = (h, w); rotated = !rotated; }
          if (!Fits(w, h)) throw new ArgumentException($"Part {part.Id} does not fit the stock sheet.");
        }
      }
      result.Add(new(part.Id, sheet, x, y, rotated));
      // The row height records the height after any rotation, so the next row clears the part as
      // actually placed.
      x += w + gap; rowHeight = Math.Max(rowHeight, h);
    }
    return result;
  }
}

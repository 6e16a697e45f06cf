/*
 * Provides tab sizing arithmetic: fallback sizes to try, a capped bevel inset, and an even tooth
 * count centred on an edge.
 */
namespace TabbyCat.Helpers;

public static class TabSizing
{
    public static IEnumerable<(double Width, double Depth)> RepairSizes(double width, double depth, double minimum)
    {
        yield return (width, depth);
        // Depth factors form the outer loop and the unscaled pair is skipped. For width 10, depth
        // 5 and minimum 3, every depth factor of 0.4 gives 2 and is dropped.
        foreach (var d in new[] { 1, .8, .6, .4 })
            foreach (var w in new[] { 1, .8, .6, .4 })
                if ((d != 1 || w != 1) && width * w >= minimum && depth * d >= minimum)
                    yield return (width * w, depth * d);
    }
    /// <summary>
    /// The inset is half the bevel, capped at a quarter of the width.
    /// </summary>
    public static double BevelInset(double width, double bevel) => Math.Min(bevel * .5, width * .25);
    public static (int Count, double Start) ToothLayout(double edgeLength, double spacing)
    {
        // The count is forced even. For edge 10 and spacing 1.5, the raw value floors to 3, giving
        // 6 teeth and a start of (10 − 9) / 2 = 0.5, which centres the run.
        var raw = Math.Floor(edgeLength / spacing / 2);
        if (raw > 5000) throw new ArgumentException("Tooth spacing would generate more than 5,000 teeth on one edge. Increase spacing.");
        int teeth = (int)raw * 2;
        return (teeth, (edgeLength - teeth * spacing) * .5);
    }
}

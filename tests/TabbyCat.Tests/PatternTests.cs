/*
 * Tests Seam Allowance, edge-annotation toggles and reading of older saved definitions, all on
 * Example Panels sample 1 unrolled into two groups. Components are either solved directly through
 * Host or wired to upstream outputs with Wire and then solved. Branch reads one data-tree branch
 * per unrolled piece, and Distance measures the gap between a stitch line and its cut line. The
 * toggle test and the rename test both write a component to a GH_LooseChunk and read it back into
 * a fresh instance.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Windows.Forms;
using Xunit;

namespace TabbyCat.Tests;

/// <summary>Seam Allowance on the unrolled arc sample, the edge-annotation toggle and older saved definitions.</summary>
public class PatternTests
{
    /// <summary>Example Panels sample 1 unrolled with Auto = false: two groups {0;0;0} (concave arc) and {0;0;1} (convex arc).</summary>
    private static GH_Component Unroll() =>
        Host.Solve("Unroll Plus", (0, Host.Solve("Example Panels", (0, 1)).Values<Brep>(0).Single()), (3, false));

    /// <summary>
    /// Creates the named component and connects each (source, output index, input index) wire. The
    /// source components must already be solved before this component's Solve reads them.
    /// </summary>
    private static GH_Component Wire(string name, params (GH_Component From, int Output, int Input)[] wires)
    {
        var component = Host.Create(name);
        foreach (var (from, output, input) in wires) GH_Component.Connect(from, output, component, input);
        return component;
    }

    /// <summary>
    /// Returns the items of one branch of an output's data tree, unwrapped with ScriptVariable and
    /// filtered to type T. Branches are in path order, so branch 0 is {0;0;0} here.
    /// </summary>
    private static List<T> Branch<T>(GH_Component c, int output, int branch) =>
        c.Output(output).Branches[branch].Select(g => g.ScriptVariable()).OfType<T>().ToList();

    /// <summary>
    /// Returns the smallest and largest distance between two curves at 0.0001 tolerance, and fails
    /// the test if Rhino cannot compute them.
    /// </summary>
    private static (double Min, double Max) Distance(Curve a, Curve b)
    {
        Assert.True(Curve.GetDistancesBetweenCurves(a, b, 0.0001, out var max, out _, out _, out var min, out _, out _));
        return (min, max);
    }

    [Fact]
    public void SeamAllowanceOffsetsCutsConvexReliefAndTicksMatchPoints()
    {
        var unroll = Unroll();
        // Unroll output 0 feeds the pattern and output 14, Match points, feeds input 8, Match
        // points.
        var allowance = Wire("Seam Allowance", (unroll, 0, 0), (unroll, 14, 8));
        allowance.Solve();
        Assert.Empty(allowance.Errors());
        // One branch per unrolled group.
        Assert.Equal(2, allowance.Output(0).PathCount);
        for (int b = 0; b < 2; b++)
        {
            var cut = Branch<Curve>(allowance, 0, b).Single();
            var stitch = Branch<Curve>(allowance, 1, b).Single();
            Assert.True(cut.IsClosed);
            Assert.Equal("Cut", cut.GetUserString("TabbyCat.Operation"));
            // The largest gap between stitch line and cut line is the allowance width, 10, on both
            // pieces.
            Assert.Equal(10, Distance(stitch, cut).Max, 2);
            // the convex piece loses 2 (Relief depth) at its notches, the concave one keeps 10 all round
            Assert.Equal(b == 0 ? 10 : 8, Distance(stitch, cut).Min, 2);
            Assert.Empty(Branch<Curve>(allowance, 2, b));
            var ticks = Branch<Curve>(allowance, 5, b);
            // Six match ticks per piece, each engraved and 2 long.
            Assert.Equal(6, ticks.Count);
            Assert.All(ticks, t => Assert.Equal(("Engrave", 2.0), (t.GetUserString("TabbyCat.Operation"), Math.Round(t.GetLength(), 6))));
            // each tick starts on the stitch line and runs out into the allowance
            Assert.All(ticks, t => Assert.True(stitch.ClosestPoint(t.PointAtStart, out var u) && stitch.PointAt(u).DistanceTo(t.PointAtStart) < 0.001));
            Assert.All(ticks, t => Assert.Equal(PointContainment.Outside, stitch.Contains(t.PointAtEnd, Plane.WorldXY, 0.001)));
        }
        // The concave piece, branch 0, gets no relief notches. The convex one gets six closed
        // notches.
        Assert.Empty(Branch<Curve>(allowance, 4, 0));
        var relief = Branch<Curve>(allowance, 4, 1);
        Assert.Equal(6, relief.Count);
        Assert.All(relief, r => Assert.True(r.IsClosed));
        // The relief summary is the last message in output 3 of the convex piece's branch.
        Assert.StartsWith("Relief summary: 6 triangular relief notches", Branch<string>(allowance, 3, 1).Last());

        // Here the match points go to input 2 instead, and input 6, Relief width, is set to 0.
        var slits = Wire("Seam Allowance", (unroll, 0, 0), (unroll, 14, 2));
        slits.SetInput(6, 0.0);
        slits.Solve();
        Assert.Empty(slits.Errors());
        var slitCuts = slits.Values<Curve>(2);
        // Across both branches there are 12 slit cuts, each 2 long, and output 4 has no relief
        // notches.
        Assert.Equal(12, slitCuts.Count);
        Assert.All(slitCuts, s => Assert.Equal(("Slit", 2.0), (s.GetUserString("TabbyCat.Operation"), Math.Round(s.GetLength(), 6))));
        // Without notches, the convex piece keeps the full 10 all round.
        Assert.Equal(10, Distance(Branch<Curve>(slits, 1, 1).Single(), Branch<Curve>(slits, 0, 1).Single()).Min, 2);
        Assert.Empty(slits.Values<Curve>(4));

        // A single point set directly on input 8 carries a path that does not match the pattern's
        // two paths, so the component refuses it and outputs no cut lines.
        var refused = Wire("Seam Allowance", (unroll, 0, 0));
        refused.SetInput(8, new Point3d(0, 0, 0));
        refused.Solve();
        Assert.Equal("Alignment point paths must match Pattern paths.", refused.Errors().Single());
        Assert.Empty(refused.Values<Curve>(0));
    }

    [Fact]
    public void ShowEdgeAnnotationsTogglesDotsAndAnnotationOutputsAndIsSaved()
    {
        var unroll = Unroll();
        var tabs = Wire("Seam Aware Tabs", (unroll, 0, 0), (unroll, 11, 1));
        var allowance = Wire("Seam Allowance", (unroll, 0, 0), (unroll, 14, 8));
        var check = Wire("Fabrication Check", (allowance, 5, 0));
        tabs.Solve();
        allowance.Solve();
        check.Solve();
        // Finds the menu item by its text. Single fails if the menu lacks it or has it twice.
        static ToolStripMenuItem Item(GH_Component c) =>
            c.OpenMenu().Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Show edge annotations");
        // Reads the preview Hidden flag of each listed output.
        static bool[] Hidden(GH_Component c, int[] outputs) => outputs.Select(i => ((IGH_PreviewObject)c.Params.Output[i]).Hidden).ToArray();
        // (component, shown by default, dots drawn while shown, annotation outputs)
        foreach (var (c, shown, dots, outputs) in new[] { (unroll, true, 15, new[] { 5, 7, 13, 14 }), (tabs, false, 1, new int[0]), (allowance, true, 0, new[] { 5 }), (check, true, 12, new int[0]) })
        {
            void Shows(GH_Component x, bool show)
            {
                Assert.Equal(show, Item(x).Checked);
                Assert.All(Hidden(x, outputs), h => Assert.Equal(!show, h));
                // Dots are counted only on the solved original. The copy read from the chunk has
                // never been solved.
                if (x == c) Assert.Equal(show ? dots : 0, c.DrawPreview().Dots.Count);
            }
            Shows(c, shown);
            // Clicking flips the setting, so each component must now show the opposite state.
            Item(c).PerformClick();
            Shows(c, !shown);
            var chunk = new GH_LooseChunk();
            c.Write(chunk);
            var copy = Host.Create(c.Name);
            copy.Read(chunk);
            // The copy, read from the chunk, still shows the flipped state, so the setting is
            // saved with the component.
            Shows(copy, !shown);
        }
    }

    [Fact]
    public void OlderDefinitionsReadBackWithTodaysNames()
    {
        // Writes a fresh component, overwrites the chosen stored strings with older names, and
        // reads them into a second fresh component. The asserts then show that Read keeps today's
        // names rather than the stored ones.
        static GH_Component ReadOld(string name, params (string Key, string Old)[] renames)
        {
            var chunk = new GH_LooseChunk();
            Host.Create(name).Write(chunk);
            foreach (var (key, old) in renames) chunk.SetString(key, old);
            var component = Host.Create(name);
            component.Read(chunk);
            return component;
        }
        // Formats each parameter at the given positions as "Name/NickName".
        static string[] Names(IEnumerable<IGH_Param> ps, params int[] at) =>
            at.Select(i => ps.ElementAt(i)).Select(p => $"{p.Name}/{p.NickName}").ToArray();
        // Output keys count from 0, so Output13 to Output15 are the match outputs.
        var unroll = ReadOld("Unroll Plus", ("Name", "Unroll Panels"), ("NickName", "Unroll"),
            ("Output13.Name", "Registration ticks"), ("Output13.NickName", "Ticks"),
            ("Output14.Name", "Registration anchors"), ("Output14.NickName", "Anchors"),
            ("Output15.Name", "Registration IDs"), ("Output15.NickName", "MarkIDs"));
        Assert.Equal(("Unroll Plus", "Unroll+"), (unroll.Name, unroll.NickName));
        Assert.Equal(new[] { "Match ticks/Match", "Match points/MatchPt", "Match IDs/MatchID" }, Names(unroll.Params.Output, 13, 14, 15));
        var allowance = ReadOld("Seam Allowance", ("Input3.Name", "Nip depth"), ("Input6.Name", "Nip width"), ("Input6.NickName", "NipW"),
            ("Input8.Name", "Alignment points"), ("Input8.NickName", "Align"), ("Input9.Name", "Alignment tick length"),
            ("Output5.Name", "Alignment ticks"), ("Output5.NickName", "Ticks"));
        // Input 8 now holds the match points that the allowance test wires from Unroll output 14.
        Assert.Equal(new[] { "Relief depth/Depth", "Relief width/Width", "Match points/MatchPt", "Match tick length/Tick" }, Names(allowance.Params.Input, 3, 6, 8, 9));
        Assert.Equal(new[] { "Match ticks/Match" }, Names(allowance.Params.Output, 5));
    }
}

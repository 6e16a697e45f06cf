/*
 * Runs the example-panel, unroll, tab and fabrication-check components through Host, then asserts
 * on their outputs by position. Sample and Unroll solve a component from (input index, value)
 * pairs. Tabs and Check wire a solved component's outputs into a new one by index and solve it.
 * The tests then chain these: a sample Brep into Unroll Plus, its sheets and tab edges into Seam
 * Aware Tabs, and that component's cut, folds and tab regions into Fabrication Check.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace TabbyCat.Tests;

/// <summary>Example Panels, Unroll Plus and Seam Aware Tabs, wired as a definition would wire them.</summary>
public class UnrollTests
{
    /// <summary>
    /// Single throws unless Example Panels yields exactly one Brep for the chosen sample.
    /// </summary>
    private static Brep Sample(int sample) => Host.Solve("Example Panels", (0, sample)).Values<Brep>(0).Single();

    /// <summary>
    /// The sample Brep always goes first on input 0, and the extra pairs follow, so Unroll(0, (3,
    /// false)) solves with (0, box) and (3, false); the cast types the first element so Concat
    /// accepts the params array.
    /// </summary>
    private static GH_Component Unroll(int sample, params (int, object?)[] inputs) =>
        Host.Solve("Unroll Plus", new[] { ((int, object?))(0, Sample(sample)) }.Concat(inputs).ToArray());

    /// <summary>
    /// Compute returns null when it fails, and the null-forgiving operator turns that into an
    /// exception inside the test.
    /// </summary>
    private static double Area(Brep brep) => AreaMassProperties.Compute(brep)!.Area;

    /// <summary>Seam Aware Tabs on Unroll Plus' Sheets and Tab edges, defaults otherwise.</summary>
    private static GH_Component Tabs(GH_Component unroll)
    {
        var tabs = Host.Create("Seam Aware Tabs");
        GH_Component.Connect(unroll, 0, tabs, 0);
        // Output 11 is the tab-edge output; the last test shows that wiring output 1 instead is
        // rejected.
        GH_Component.Connect(unroll, 11, tabs, 1);
        tabs.Solve();
        return tabs;
    }

    /// <summary>Fabrication Check on Seam Aware Tabs' Cut outline, Fold lines and Tab regions.</summary>
    private static GH_Component Check(GH_Component tabs)
    {
        var check = Host.Create("Fabrication Check");
        GH_Component.Connect(tabs, 2, check, 0);
        GH_Component.Connect(tabs, 3, check, 1);
        GH_Component.Connect(tabs, 6, check, 2);
        check.Solve();
        return check;
    }

    [Fact]
    public void ExamplePanelsGivesBoxArcPairAndOpenCylinder()
    {
        var box = Sample(0);
        // Six faces and twelve edges, all interior, make a closed box with no naked edges.
        Assert.Equal((6, 12), (box.Faces.Count, box.Edges.Count()));
        Assert.All(box.Edges, e => Assert.Equal(EdgeAdjacency.Interior, e.Valence));
        var arc = Sample(1);
        Assert.Equal(2, arc.Faces.Count);
        // The arc pair shares exactly one interior edge that is not straight within 0.001.
        Assert.Single(arc.Edges, e => e.Valence == EdgeAdjacency.Interior && !e.IsLinear(0.001));
        var cylinder = Sample(2);
        Assert.Equal(1, cylinder.Faces.Count);
        // A single face with one edge used by two trims is the cylinder's closing seam, used by
        // both sides of the same face.
        Assert.Single(cylinder.Edges, e => e.TrimIndices().Length == 2);
        // Sample index 3 is out of range and must produce exactly one error.
        var wrong = Host.Solve("Example Panels", (0, 3));
        Assert.StartsWith("Choose sample 0", wrong.Errors().Single());
    }

    [Fact]
    public void UnrollPlusFlattensTheBoxIntoOneTabbedSheet()
    {
        var unroll = Unroll(0);
        var sheet = unroll.Values<Brep>(0).Single();
        var box = sheet.GetBoundingBox(true);
        Assert.True(box.Max.Z - box.Min.Z < 1e-6 && Math.Abs(box.Min.Z) < 1e-6);
        Assert.Equal(5200, Area(sheet), 3);
        // Joining 6 panels into one sheet takes 5 hinges, which leaves 12 - 5 = 7 edges to split.
        Assert.Equal(5, unroll.Values<int>(8).Count);
        Assert.Equal(7, unroll.Values<int>(9).Count);
        Assert.Equal(7, unroll.Values<Curve>(11).Count);
        Assert.Equal(7 * 2 * 6, unroll.Values<Curve>(13).Count);
        Assert.Equal(12, unroll.Values<Curve>(6).Count);
        Assert.Equal(12, unroll.Values<TextDot>(7).Count);
        Assert.Equal(24, unroll.Values<TextDot>(5).Count);
        Assert.StartsWith("6 panels, 1 connected groups, 5 kept seams, 7 split seams.", unroll.Values<string>(10)[0]);
        Assert.Empty(unroll.Errors());
    }

    [Fact]
    public void SplitFlipAndNoTabChangeWhichSeamsOpenAndWhoOwnsTheTab()
    {
        // With input 3 false, none of the 12 edges is kept, so each of the 6 faces becomes its own
        // sheet.
        var exploded = Unroll(0, (3, false));
        Assert.Equal(6, exploded.Values<Brep>(0).Count);
        Assert.Equal(12, exploded.Values<int>(9).Count);
        var plain = Unroll(0, (2, 0));
        Assert.Contains(0, plain.Values<int>(9));
        Assert.Contains("E0: split by user.", plain.Values<string>(10));
        // The tab curve tagged with seam TC-0:E0 records which face owns it, and the flipped run
        // must report a different one.
        var owner = plain.Values<Curve>(11).Single(c => c.GetUserString("TabbyCat.Seam") == "TC-0:E0").GetUserString("TabbyCat.SourceFace");
        var flipped = Unroll(0, (2, 0), (6, 0));
        Assert.NotEqual(owner, flipped.Values<Curve>(11).Single(c => c.GetUserString("TabbyCat.Seam") == "TC-0:E0").GetUserString("TabbyCat.SourceFace"));
        // Input 7 leaves E0 split but takes it out of output 12, which then holds 6 edge ids.
        var noTab = Unroll(0, (2, 0), (7, 0));
        Assert.DoesNotContain(0, noTab.Values<int>(12));
        Assert.Equal(6, noTab.Values<int>(12).Count);
        // Keeping all 12 edges is more than the 5 a tree over 6 panels can hold, so the component
        // reports a loop.
        var loop = Unroll(0, (1, new List<int> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }));
        Assert.Contains("closes a loop", loop.Errors().Single());
    }

    [Fact]
    public void CylinderUnrollsToOneRectangleWithItsClosingSeamSplitOnFaceZero()
    {
        var unroll = Unroll(2);
        var sheet = unroll.Values<Brep>(0).Single();
        var box = sheet.GetBoundingBox(true);
        // The flattened width is the circumference 2π·20 ≈ 125.66 (checked to 1 digit), the height
        // is 30, and the area is 2π·20·30 ≈ 3769.9.
        Assert.Equal(2 * Math.PI * 20, box.Max.X - box.Min.X, 1);
        Assert.Equal(30, box.Max.Y - box.Min.Y, 3);
        Assert.Equal(2 * Math.PI * 20 * 30, Area(sheet), 0);
        int seam = unroll.Values<int>(9).Single();
        // The closing seam's id appears twice on output 2, and every entry on output 3 is face 0,
        // so both sides stay on F0.
        Assert.Equal(2, unroll.Values<int>(2).Count(id => id == seam));
        Assert.All(unroll.Values<int>(3), f => Assert.Equal(0, f));
        Assert.Single(unroll.Values<Curve>(11));
        Assert.Contains($"E{seam}: closing seam opened automatically; both sides remain on F0.", unroll.Values<string>(10));
    }

    [Fact]
    public void ArcSeamSplitWithoutAutoIsRegisteredOnBothSides()
    {
        var unroll = Unroll(1, (3, false));
        Assert.Equal(2, unroll.Values<Brep>(0).Count);
        int seam = unroll.Values<int>(9).Single();
        var ids = unroll.Values<string>(15);
        Assert.Equal(12, ids.Count);
        // Twelve ids in pairs means six marks, each written once on either side of the one split
        // seam.
        Assert.All(ids.GroupBy(id => id), g => Assert.Equal(2, g.Count()));
        Assert.All(ids, id => Assert.StartsWith($"TC-0:E{seam}:M", id));
    }

    [Fact]
    public void SeamAwareTabsBuildsTabsCutAndFoldsThatPassFabricationCheck()
    {
        var unroll = Unroll(0);
        var tabs = Tabs(unroll);
        Assert.Equal(7, tabs.Values<Curve>(0).Count);
        Assert.Equal("7 owning edges; 7 tab outlines.", tabs.Values<string>(1).Single());
        var cut = tabs.Values<Curve>(2).Single();
        Assert.True(cut.IsClosed);
        // The tabs extend the outline, so the enclosed area must exceed the 5200 of the bare
        // sheet.
        Assert.True(Area(Brep.CreatePlanarBreps(cut, 0.001)!.Single()) > 5200);
        // 12 fold lines here are the 5 kept hinges plus one per each of the 7 tabs.
        Assert.Equal(12, tabs.Values<Curve>(3).Count);
        Assert.True(tabs.Values<Curve>(4).Count > 12);
        Assert.Equal(7, tabs.Values<Curve>(6).Count);
        Assert.Equal(7, tabs.Values<Curve>(7).Count);
        Assert.Equal(new[] { true }, Check(tabs).Values<bool>(0));
    }

    [Fact]
    public void SlantedFacePrismGivesOneCutOutlineThatPassesFabricationCheck()
    {
        var unroll = Host.Solve("Unroll Plus", (0, Prism()));
        var sheet = unroll.Values<Brep>(0).Single();
        var tabs = Tabs(unroll);
        var cut = tabs.Values<Curve>(2).Single();
        Assert.True(cut.IsClosed);
        double regions = tabs.Values<Curve>(6).Sum(r => Area(Brep.CreatePlanarBreps(r, 0.001)!.Single()));
        // The cut area can equal the sheet area plus the tab areas only if no tab region overlaps
        // the sheet or another tab.
        Assert.Equal(Area(sheet) + regions, Area(Brep.CreatePlanarBreps(cut, 0.001)!.Single()), 2);
        // The prism has 5 faces and 9 edges, so 4 hinges are kept, and the fold count is 4 plus
        // one per tab.
        Assert.Equal(4 + tabs.Values<Curve>(7).Count, tabs.Values<Curve>(3).Count);
        Assert.Equal(new[] { true }, Check(tabs).Values<bool>(0));
    }

    /// <summary>A closed right triangular prism: legs 60 and 40, height 25, five planar faces joined.</summary>
    internal static Brep Prism()
    {
        // The bottom loop runs t0, t2, t1, opposite to the top loop, so the two caps face away
        // from each other.
        Point3d[] t = { new(0, 0, 0), new(60, 0, 0), new(0, 40, 0) };
        Point3d Up(Point3d p) => p + new Vector3d(0, 0, 25);
        var loops = new List<Point3d[]> { new[] { t[0], t[2], t[1], t[0] }, new[] { Up(t[0]), Up(t[1]), Up(t[2]), Up(t[0]) } };
        // The modulo wraps i = 2 back to t[0], closing the third side rectangle.
        for (int i = 0; i < 3; i++) loops.Add(new[] { t[i], t[(i + 1) % 3], Up(t[(i + 1) % 3]), Up(t[i]), t[i] });
        var faces = loops.Select(l => Brep.CreatePlanarBreps(new PolylineCurve(l), 0.001)![0]);
        // Single requires the five planar faces to join into exactly one Brep.
        return Brep.JoinBreps(faces, 0.001)!.Single();
    }

    [Fact]
    public void AutomaticSidesMoveATabOffAClashingSideAndNeedContextAndUnrollTabEdges()
    {
        Point3d P(double x, double y, double z = 0) => new(x, y, z);
        // A 60 by 60 plate with a 20 wide notch from x = 20 to x = 40, open toward y = 60.
        var u = Brep.CreatePlanarBreps(new PolylineCurve(new[] { P(0, 0), P(60, 0), P(60, 60), P(40, 60), P(40, 20), P(20, 20), P(20, 60), P(0, 60), P(0, 0) }), 0.001)![0];
        // A 30 tall wall stands on the notch edge at x = 20, which it shares with the plate.
        var wall = Brep.CreatePlanarBreps(new PolylineCurve(new[] { P(20, 20), P(20, 60), P(20, 60, 30), P(20, 20, 30), P(20, 20) }), 0.001)![0];
        // Input 3 false keeps the wall split from the plate, so the shared edge becomes the single
        // tab edge.
        var unroll = Host.Solve("Unroll Plus", (0, Brep.JoinBreps(new[] { u, wall }, 0.001)!.Single()), (3, false));
        GH_Component Tabs(int edgesOutput, bool auto, bool context)
        {
            var tabs = Host.Create("Seam Aware Tabs");
            GH_Component.Connect(unroll, 0, tabs, 0);
            GH_Component.Connect(unroll, edgesOutput, tabs, 1);
            // Output 1 goes to input 13 only when context is requested, which automatic sides
            // require.
            if (context) GH_Component.Connect(unroll, 1, tabs, 13);
            // At 25 anything laid into the 20 wide notch from the x = 20 edge reaches past the far
            // arm at x = 40.
            tabs.SetInput(2, 25.0);
            tabs.SetInput(14, auto);
            tabs.Solve();
            return tabs;
        }
        // The tab without automatic sides is the baseline owner, compared against the automatic
        // choice.
        var preferred = Tabs(11, false, false).Values<Curve>(7).Single();
        var compared = Tabs(11, true, true);
        Assert.Empty(compared.Errors());
        Assert.Contains("moved tab ownership from side 0:", compared.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
        var chosen = compared.Values<Curve>(7).Single();
        Assert.NotEqual(preferred.GetUserString("TabbyCat.SourceFace"), chosen.GetUserString("TabbyCat.SourceFace"));
        Assert.Equal("Automatic sides requires Context edges from Unroll Plus.", Tabs(11, true, false).Errors().Single());
        // Passing output 1 instead of the tab-edge output 11 must be rejected.
        Assert.Equal("Use the Tab edges output from Unroll Plus, not Panel edges or untagged curves.", Tabs(1, false, false).Errors().Single());
    }
}

/*
 * Tests for the Inflatables tab that build each component through Host, solve it with inputs set
 * by index, and check its outputs against hand-worked geometry. Gusset tests lay a strip between
 * two straight edges and check its outline, side lines, centreline, notch, labels and surface.
 * Inflate Goals tests run the returned goals in a Kangaroo PhysicalSystem and measure the
 * resulting volume. Inflate tests check one component instance across several Solve calls: solving
 * again continues, the reset input restores the first result, and new geometry starts over.
 */
using KangarooSolver;
using KangarooSolver.Goals;
using Rhino.Geometry;
using Xunit;

namespace TabbyCat.Tests;

/// <summary>The Inflatables tab: TC Gusset, TC Inflate Goals (fed to a Kangaroo PhysicalSystem) and TC Inflate.</summary>
public class InflatableTests
{
    /// <summary>
    /// The edges are 300 and 320 long, and the strip the gusset tests expect is 310 long, which is
    /// their mean, (300 + 320) / 2.
    /// </summary>
    private static readonly Curve EdgeA = new LineCurve(new Point3d(0, 0, 0), new Point3d(300, 0, 0));
    private static readonly Curve EdgeB = new LineCurve(new Point3d(0, 100, 0), new Point3d(320, 100, 0));

    /// <summary>
    /// Turns a closed planar curve into exactly one planar Brep at 0.001 tolerance and returns its
    /// area. Single throws if the curve yields no Brep or several.
    /// </summary>
    private static double Area(Curve closed) => AreaMassProperties.Compute(Brep.CreatePlanarBreps(closed, 0.001)!.Single())!.Area;

    [Fact]
    public void GussetGivesStripAllowancesCentrelineNotchAndLabels()
    {
        // Input 13 carries the label prefix "G1" that every text dot in output 5 begins with.
        var gusset = Host.Solve("TC Gusset", (0, EdgeA), (1, EdgeB), (13, "G1"));
        var outline = gusset.Values<Curve>(0).Single();
        var box = outline.GetBoundingBox(true);
        Assert.True(outline.IsClosed);
        // The bounding box runs x 0 to 310 and y -20 to 20, a strip 40 wide centred on the x axis.
        Assert.Equal((0.0, -20.0, 310.0, 20.0), (box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
        // The 310 × 40 = 12400 area shows the closed outline is a plain rectangle with square
        // ends.
        Assert.Equal(310 * 40, Area(outline), 6);
        var (a, b) = (gusset.Values<Curve>(1).Single(), gusset.Values<Curve>(2).Single());
        // Each line in outputs 1 and 2 starts at y ∓30, 10 beyond the ±20 strip edge on its side.
        Assert.Equal((-30.0, 30.0), (a.PointAtStart.Y, b.PointAtStart.Y));
        Assert.Equal((310.0, 310.0), (a.GetLength(), b.GetLength()));
        Assert.Equal(310, gusset.Values<Curve>(3).Single().GetLength(), 9);
        var notch = gusset.Values<Curve>(4).Single();
        // Output 4 is a single notch 4 long, rising from the centre y = 0 at x = 100.
        Assert.Equal((new Point3d(100, 0, 0), new Point3d(100, 4, 0)), (notch.PointAtStart, notch.PointAtEnd));
        Assert.Equal(new[] { "G1-N1", "G1-A0", "G1-A1", "G1-B0", "G1-B1" }, gusset.Values<TextDot>(5).Select(d => d.Text));
        // Output 6 is a surface of 300 × 40 = 12000, compared to zero decimal places.
        Assert.Equal(300 * 40, AreaMassProperties.Compute(gusset.Values<Brep>(6).Single())!.Area, 0);
        // With input 13 left unset, output 5 has no dots at all.
        Assert.Empty(Host.Solve("TC Gusset", (0, EdgeA), (1, EdgeB)).Values<TextDot>(5));
    }

    [Fact]
    public void GussetMitreEndsCutTheTopEdgeBackAt45DegreesAndZeroWidthIsRefused()
    {
        // Input 10 set to 1 gives the mitred outline.
        var mitre = Host.Solve("TC Gusset", (0, EdgeA), (1, EdgeB), (10, 1)).Values<Curve>(0).Single();
        Assert.True(mitre.IsClosed);
        // A trapezoid 40 high: the bottom stays 310 and the top is 310 − 2 × 40 = 230, so the area
        // is (310 + 230) / 2 × 40 = 10800.
        Assert.Equal((310 + 230) / 2.0 * 40, Area(mitre), 6);
        var corners = mitre.DuplicateSegments().Select(s => s.PointAtStart).ToList();
        // Each end of the top edge sits 40 in from the matching bottom corner over a rise of 40,
        // so the cut runs at 45 degrees.
        Assert.Contains(new Point3d(40, 20, 0), corners);
        Assert.Contains(new Point3d(270, 20, 0), corners);
        Assert.Contains(new Point3d(310, -20, 0), corners);
        // Input 2 is the strip width. A width of 0 gives this one error.
        Assert.Equal("Width must be > 0.", Host.Solve("TC Gusset", (0, EdgeA), (2, 0.0)).Errors().Single());
    }

    /// <summary>A 10 mm cube of quads facing outward (vertex i at x = bit 0, y = bit 1, z = bit 2); open leaves the top off.</summary>
    private static Mesh Cube(bool open = false)
    {
        var m = new Mesh();
        // Bit 0 of i sets x, bit 1 sets y and bit 2 sets z, each to 0 or 10. For example, i = 5
        // (binary 101) gives (10, 0, 10).
        for (int i = 0; i < 8; i++) m.Vertices.Add(10 * (i & 1), 10 * ((i >> 1) & 1), 10 * ((i >> 2) & 1));
        m.Faces.AddFace(0, 2, 3, 1); m.Faces.AddFace(0, 1, 5, 4); m.Faces.AddFace(2, 6, 7, 3);
        m.Faces.AddFace(0, 4, 6, 2); m.Faces.AddFace(1, 3, 7, 5);
        // The top face uses the four vertices with z = 10. Leaving it off opens the mesh, which
        // the Inflate Goals error case relies on.
        if (!open) m.Faces.AddFace(4, 5, 7, 6);
        return m;
    }

    /// <summary>
    /// Copies the template and moves vertex i to positions[i], so positions must follow the
    /// template's vertex order, then returns the enclosed volume.
    /// </summary>
    private static double Volume(Mesh template, Point3d[] positions)
    {
        var m = template.DuplicateMesh();
        for (int i = 0; i < positions.Length; i++) m.Vertices.SetVertex(i, positions[i]);
        return VolumeMassProperties.Compute(m)!.Volume;
    }

    [Fact]
    public void InflateGoalsGiveVolumeSpringsAndAnchorsThatInflateTheMeshInAPhysicalSystem()
    {
        var cube = Cube();
        var goals = Host.Solve("TC Inflate Goals", (0, cube)).Values<IGoal>(0);
        Assert.Single(goals.OfType<Volume>());
        Assert.Equal(18, goals.OfType<Spring>().Count());
        Assert.Empty(goals.OfType<Anchor>());

        // Input 4 takes anchor points. The expected indices 0 and 7 are the cube vertices nearest
        // (0.5, 0.5, −1) and (11, 9, 10).
        var anchored = Host.Solve("TC Inflate Goals", (0, Cube()), (4, new[] { new Point3d(0.5, 0.5, -1), new Point3d(11, 9, 10) }));
        Assert.Equal(new[] { 0, 7 }, anchored.Values<IGoal>(0).OfType<Anchor>().Select(g => g.PIndex!.Single()).OrderBy(i => i));
        // Output 3 reports a rest volume of 10³ = 1000 and a target volume twice that.
        Assert.EndsWith("RestVol:1000.00 TargetVol:2000.00", anchored.Values<string>(3).Single());

        var system = new PhysicalSystem();
        // Output 1 gives the start positions, one particle per mesh vertex, so particle indices
        // line up with the goals' indices.
        var start = Host.Solve("TC Inflate Goals", (0, cube)).Values<Point3d>(1);
        foreach (var p in start) system.AddParticle(p, 1);
        // Runs 100 steps of the default goals from the first solve, at tolerance 0.001.
        for (int i = 0; i < 100; i++) system.Step(goals, true, 0.001);
        double volume = Volume(cube, system.GetPositionArray());
        // Between 1200 and 2000: the cube has grown past its rest volume of 1000 but has not
        // passed the 2000 target.
        Assert.InRange(volume, 1200, 2000);

        var open = Host.Solve("TC Inflate Goals", (0, Cube(open: true)));
        Assert.Equal("Mesh must be closed with non-zero volume for pressure goal.", open.Errors().Single());
    }

    [Fact]
    public void InflateBlowsUpTheBoxKeepsAnchorsAndContinuesUntilReset()
    {
        // Example Panels sample 0 gives a box whose corners are the two anchor points, so its
        // volume is 40 × 30 × 20 = 24000.
        var box = Host.Solve("Example Panels", (0, 0)).Values<Brep>(0).Single();
        var corners = new[] { new Point3d(0, 0, 0), new Point3d(40, 30, 20) };
        var inflate = Host.Solve("TC Inflate", (0, box), (1, 1.0), (4, 100), (6, corners));
        var mesh = inflate.Values<Mesh>(0).Single();
        // For a closed triangle mesh, F = 2V − 4: 2 × 98 − 4 = 192.
        Assert.Equal((98, 192), (mesh.Vertices.Count, mesh.Faces.Count));
        double volume = VolumeMassProperties.Compute(mesh)!.Volume;
        Assert.InRange(volume, 2 * 24000, 10 * 24000);
        // Output 2 returns the anchor points unmoved.
        Assert.Equal(corners, inflate.Values<Point3d>(2).OrderBy(p => p.X));
        Assert.Empty(inflate.Errors());

        inflate.Solve();
        double continued = VolumeMassProperties.Compute(inflate.Values<Mesh>(0).Single())!.Volume;
        var twice = Host.Solve("TC Inflate", (0, box), (1, 1.0), (4, 200), (6, corners)).Values<Mesh>(0).Single();
        // A second Solve on the same instance matches a fresh run with input 4 at 200 instead of
        // 100, so the second solve carries on from the first instead of restarting.
        Assert.Equal(VolumeMassProperties.Compute(twice)!.Volume, continued, 6);
        Assert.NotEqual(volume, continued, 3);

        // Input 5 set to true resets, and the next solve gives the first run's volume again.
        inflate.SetInput(5, true);
        inflate.Solve();
        Assert.Equal(volume, VolumeMassProperties.Compute(inflate.Values<Mesh>(0).Single())!.Volume, 6);

        inflate.SetInput(5, false);
        // New geometry on input 0, with reset off, still starts over, matching a fresh prism run.
        inflate.SetInput(0, UnrollTests.Prism());
        inflate.Solve();
        var prism = Host.Solve("TC Inflate", (0, UnrollTests.Prism()), (1, 1.0), (4, 100), (6, corners)).Values<Mesh>(0).Single();
        Assert.Equal(VolumeMassProperties.Compute(prism)!.Volume, VolumeMassProperties.Compute(inflate.Values<Mesh>(0).Single())!.Volume, 6);
    }

    [Fact]
    public void InflateSpringsHoldAPartlyWeldedBoxAndRefineSplitsLongEdges()
    {
        var box = Host.Solve("Example Panels", (0, 0)).Values<Brep>(0).Single();
        // The box diagonal is √(40² + 30² + 20²) ≈ 53.9. With input 7 at 30, the result must stay
        // at least that large and below 150.
        var unwelded = Host.Solve("TC Inflate", (0, box), (1, 1.0), (4, 100), (7, 30.0)).Values<Mesh>(0).Single();
        Assert.InRange(unwelded.GetBoundingBox(true).Diagonal.Length, 54, 150);

        var refined = Host.Solve("TC Inflate", (0, box), (4, 1), (8, 6.0)).Values<Mesh>(0).Single();
        // Input 8 at 6 refines the mesh. As before, 2 × 302 − 4 = 600, which fits a closed
        // triangle mesh.
        Assert.Equal((302, 600), (refined.Vertices.Count, refined.Faces.Count));
        Assert.True(refined.IsClosed);
    }

    [Fact]
    public void InflateMeshesATrimmedPrismClosedAndBlowsItUp()
    {
        var inflate = Host.Solve("TC Inflate", (0, UnrollTests.Prism()), (1, 0.5), (4, 40));
        var mesh = inflate.Values<Mesh>(0).Single();
        Assert.True(mesh.IsClosed);
        // The trimmed prism leaves output 1 with no curves.
        Assert.Empty(inflate.Values<Curve>(1));
        Assert.True(VolumeMassProperties.Compute(mesh)!.Volume > 30000);
    }
}

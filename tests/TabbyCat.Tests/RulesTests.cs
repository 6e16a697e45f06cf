/*
 * Tests the geometry-free helpers directly: dash spacing, shelf packing onto sheets, tab repair
 * sizes and tooth layout, and the choice of unroll seams and tab owners. Each test calls a static
 * helper with small hand-made numbers and checks the exact result or an ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabbyCat.Helpers;
using Xunit;

namespace TabbyCat.Tests;

/// <summary>The plain rules the jobs rest on: dash spacing, sheet packing, tab sizing, seam planning.</summary>
public class RulesTests
{
    [Fact]
    public void DashLayoutCentresWholeDashesAndRefusesTinyDashes()
    {
        var dashes = DashLayout.Create(100, 10, 5, 0.001);
        Assert.Equal(6, dashes.Count);
        // Equal gaps before the first dash and after the last show the dashes are centred on the
        // 100 length.
        Assert.Equal(100 - dashes[^1].End, dashes[0].Start, 9);
        Assert.All(dashes, d => Assert.Equal(10, d.End - d.Start, 9));
        // A length of 4 gives no dashes, while 12 gives one dash cut to 7.
        Assert.Empty(DashLayout.Create(4, 10, 5, 0.001));
        var single = Assert.Single(DashLayout.Create(12, 10, 5, 0.001));
        Assert.Equal(7, single.End - single.Start, 9);
        // A dash of 0.0005, below the 0.001 tolerance, is refused.
        Assert.Throws<ArgumentException>(() => DashLayout.Create(100, 0.0005, 5, 0.001));
    }

    [Fact]
    public void ShelfPackingWrapsRowsThenSheetsAndRotatesOnlyWhenAllowed()
    {
        var parts = new[] { new ShelfPacking.Part(0, 60, 40), new ShelfPacking.Part(1, 60, 30), new ShelfPacking.Part(2, 60, 30) };
        // Two 60-wide parts cannot share a 100 row, so part 1 wraps to y = 5 + 40 + 5 = 50. Part 2
        // would need up to 50 + 30 + 5 + 30 = 115, past 90, so it starts sheet 1.
        var placed = ShelfPacking.Pack(parts, 100, 90, 5, 5, false).ToDictionary(p => p.Id);
        Assert.Equal((0, 5.0, 5.0), (placed[0].Sheet, placed[0].X, placed[0].Y));
        Assert.Equal((0, 5.0, 50.0), (placed[1].Sheet, placed[1].X, placed[1].Y));
        Assert.Equal((1, 5.0, 5.0), (placed[2].Sheet, placed[2].X, placed[2].Y));
        var tall = new[] { new ShelfPacking.Part(0, 20, 90) };
        // A part 90 tall leaves no room for the 5 margins on a 90 sheet unless rotation is
        // allowed.
        Assert.Throws<ArgumentException>(() => ShelfPacking.Pack(tall, 100, 90, 5, 5, false));
        Assert.True(ShelfPacking.Pack(tall, 100, 90, 5, 5, true).Single().Rotated);
        // A 10-wide sheet fits no 60 × 40 part even when rotated.
        Assert.Throws<ArgumentException>(() => ShelfPacking.Pack(parts, 10, 80, 5, 5, true));
    }

    [Fact]
    public void TabSizingShrinksInStepsAboveMinimumAndLaysOutEvenTeeth()
    {
        // The first repair size is the 10 × 5 request, and the next narrows the width by 2.
        var sizes = TabSizing.RepairSizes(10, 5, 2.5).ToList();
        Assert.Equal((10.0, 5.0), sizes[0]);
        Assert.Equal((8.0, 5.0), sizes[1]);
        Assert.All(sizes, s => Assert.True(s.Width >= 2.5 && s.Depth >= 2.5));
        Assert.DoesNotContain(sizes, s => s.Depth < 3);
        Assert.Equal(2.5, TabSizing.BevelInset(10, 8));
        // Six teeth of 4 take 24 of the 25, so they start at (25 − 24) / 2 = 0.5.
        var (count, start) = TabSizing.ToothLayout(25, 4);
        Assert.Equal(6, count);
        Assert.Equal(0.5, start, 9);
        // A layout of 1e6 at 0.01 asks for 100 million teeth and is refused.
        Assert.Throws<ArgumentException>(() => TabSizing.ToothLayout(1e6, 0.01));
    }

    private static readonly List<UnrollTopology.Seam> Square =
        new() { new(0, 0, 1, 10), new(1, 1, 2, 30), new(2, 2, 3, 20), new(3, 3, 0, 30), new(4, 2, 2, 50) };

    [Fact]
    public void CandidatesPutKeepFirstThenLongestAndNeverSplitOrClosing()
    {
        var ids = UnrollTopology.Candidates(4, Square, new() { 2 }, new() { 3 }, true).Select(s => s.Id);
        // Kept seam 2 comes first, then the rest by length: 1 (30) before 0 (10). Seam 3 is
        // excluded by the second set and seam 4, which joins a face to itself, is never offered.
        Assert.Equal(new[] { 2, 1, 0 }, ids);
        Assert.Equal(new[] { 2 }, UnrollTopology.Candidates(4, Square, new() { 2 }, new(), false).Select(s => s.Id));
    }

    [Fact]
    public void KeepLoopsAndKeptClosingSeamsAreRefusedByName()
    {
        // Keeping all four square seams closes a loop, and the error names E3.
        var loop = Assert.Throws<ArgumentException>(() => UnrollTopology.Candidates(4, Square, new() { 0, 1, 2, 3 }, new(), true));
        Assert.Contains("E3", loop.Message);
        // Keeping seam 4, which joins face 2 to itself, is refused by name.
        var closing = Assert.Throws<ArgumentException>(() => UnrollTopology.Candidates(4, Square, new() { 4 }, new(), true));
        Assert.Contains("E4", closing.Message);
    }

    [Fact]
    public void TabSideOwnersTakeLowerFaceOrFlippedSideAndSkipNoTab()
    {
        var sides = new[] { (5, 3, 0), (5, 1, 1), (6, 2, 4), (6, 2, 2), (7, 0, 0), (7, 4, 1), (8, 0, 3), (8, 1, 5) };
        var owners = UnrollTopology.TabSideOwners(sides, new() { 5, 6, 7 }, new() { 7 }, new() { 6 });
        Assert.Equal(2, owners.Count);
        // Seam 5 takes (1, 1), the entry on face 1, rather than (3, 0).
        Assert.Equal((1, 1), owners[5]);
        // Seam 7 is in the fourth argument, so it takes its other entry, (4, 1), instead of (0, 0)
        // on the lower face.
        Assert.Equal((4, 1), owners[7]);
        var closing = UnrollTopology.TabSideOwners(sides, new() { 6 }, new(), new());
        // With seam 6 alone and no other sets, both entries lie on face 2, and the test expects
        // (2, 2) rather than (2, 4).
        Assert.Equal((2, 2), closing[6]);
    }
}

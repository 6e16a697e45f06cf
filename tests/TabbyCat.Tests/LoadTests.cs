/*
 * Checks that Host finds the plug-in info type and builds the full component set with distinct
 * ids.
 */
using Grasshopper.Kernel;
using Xunit;

namespace TabbyCat.Tests;

public class LoadTests
{
    [Fact]
    public void HostFindsThePluginInfoAndCreatesTheTwelveComponentsWithTheirParameters()
    {
        // Exactly one type in the assembly derives from GH_AssemblyInfo. Single fails on zero or
        // several.
        var info = Host.Plugin.GetTypes().Single(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t));
        Assert.Equal("TabbyCat", ((GH_AssemblyInfo)Activator.CreateInstance(info)).Name);
        var components = Host.CreateAll();
        // Ordinal ordering keeps the expected name list stable across cultures.
        Assert.Equal(new[] { "Assembly Labels", "Example Panels", "Fabrication Check", "Generate Tabs", "Prepare Fabrication", "Seam Allowance",
            "Seam Aware Tabs", "Sheet Layout", "TC Gusset", "TC Inflate", "TC Inflate Goals", "Unroll Plus" }, components.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal));
        Assert.All(components, c => Assert.True(c.Params.Input.Count > 0 && c.Params.Output.Count > 0, c.Name));
        // Distinct component GUIDs show no two components share an id.
        Assert.Equal(12, components.Select(c => c.ComponentGuid).Distinct().Count());
        // Unroll Plus has 16 outputs, numbered 0 to 15.
        Assert.Equal(16, components.Single(c => c.Name == "Unroll Plus").Params.Output.Count);
    }
}

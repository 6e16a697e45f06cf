using System.Reflection;
using Grasshopper.Kernel;
using Rhino;

namespace TabbyCat.Tests;

/// <summary>What Grasshopper does for the tests: load the plug-in, create components, feed and solve them.</summary>
internal static class Host
{
    public static readonly Assembly Plugin = Assembly.LoadFrom(typeof(TabbyCatInfo).Assembly.Location);

    /// <summary>
    /// Components read tolerance and units from the active document, so every length and area the
    /// tests expect assumes 0.001 and millimetres.
    /// </summary>
    static Host() => RhinoDoc.ActiveDoc = new RhinoDoc { ModelAbsoluteTolerance = 0.001, ModelUnitSystem = UnitSystem.Millimeters };

    /// <summary>
    /// Only public, concrete types with a parameterless constructor can be built as Grasshopper
    /// builds them; any other GH_Component type is skipped.
    /// </summary>
    public static List<GH_Component> CreateAll() => Plugin.GetTypes()
        .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic && t.GetConstructor(Type.EmptyTypes) != null)
        .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();

    /// <summary>
    /// Builds every component anew on each call and throws unless exactly one has this name, so a
    /// duplicate name fails at once.
    /// </summary>
    public static GH_Component Create(string name) => CreateAll().Single(c => c.Name == name);

    /// <summary>Creates a component, puts (input index, value) pairs on it and solves it once.</summary>
    public static GH_Component Solve(string name, params (int Index, object? Value)[] inputs)
    {
        var component = Create(name);
        foreach (var (index, value) in inputs) component.SetInput(index, value);
        component.Solve();
        return component;
    }

    public static List<T> Values<T>(this GH_Component component, int output) => component.OutputValues(output).OfType<T>().ToList();

    public static IList<string> Errors(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);
}

// Stand-in for Grasshopper.Kernel.Parameters (McNeel): one plain parameter class, not the real SDK. See README.
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters;

/// <summary>A component input or output: names, access, a default value (PersistentData) and the data of the last solve.</summary>
public class GH_Param(string typeName, string name, string nickName, string description, GH_ParamAccess access) : IGH_Param
{
    public string TypeName { get; } = typeName;
    public string Name { get; set; } = name;
    public string NickName { get; set; } = nickName;
    public string Description { get; set; } = description;
    public GH_ParamAccess Access { get; } = access;
    public bool Optional { get; set; }
    public GH_Structure<IGH_Goo> PersistentData { get; } = new();
    public GH_Structure<IGH_Goo> VolatileData { get; } = new();
    public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();

    public void AddSource(IGH_Param source) { if (!Sources.Contains(source)) Sources.Add(source); }
}

/// <summary>A parameter carrying geometry; its data is drawn in the viewport unless Hidden.</summary>
public sealed class GH_GeometricParam(string typeName, string name, string nickName, string description, GH_ParamAccess access)
    : GH_Param(typeName, name, nickName, description, access), IGH_PreviewObject
{
    public bool Hidden { get; set; }
}

// Stand-in for Grasshopper (McNeel), root namespace: src/ only imports it. See README.
namespace Grasshopper;

/// <summary>Placeholder for the real application-wide singletons; nothing here is used.</summary>
public static class Instances { }

/*
 * Changes a Grasshopper parameter's name and nickname independently, each only while it still
 * equals the given old value.
 */
using Grasshopper.Kernel;


namespace TabbyCat.Helpers;

internal static class ComponentNames
{
    public static void Rename(IGH_Param parameter, string oldName, string newName, string oldNick, string newNick)
    {
        if (parameter.Name == oldName) parameter.Name = newName;
        if (parameter.NickName == oldNick) parameter.NickName = newNick;
    }
}

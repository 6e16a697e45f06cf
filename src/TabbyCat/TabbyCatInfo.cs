using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace TabbyCat
{
    /// <summary>The plug-in's entry: Grasshopper reads this class when it loads the assembly.</summary>
    public class TabbyCatInfo : GH_AssemblyInfo
    {
        public override string Name => "TabbyCat";
        public override string Description => "Unroll joined developable models into flat sheets with seam-aware tabs, sewing allowances, fabrication checks, sheet layout, engraving labels, gussets and Kangaroo inflation.";
        public override Guid Id => new Guid("5B0E4C71-8D2A-4F36-9C1E-2A7D6B3F9E40");
        public override Bitmap? Icon => TabbyCatIcon.Bitmap;
    }

    /// <summary>The components' icon: a blank 24x24 placeholder.</summary>
    public static class TabbyCatIcon
    {
        public static Bitmap Bitmap { get; } = new Bitmap(24, 24);
    }
}

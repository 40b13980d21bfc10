// Stand-in for AutoCAD's palette set (Autodesk.AutoCAD.Windows.PaletteSet): a named set of
// palettes, each a WPF visual under a tab name, shown or hidden through Visible. The console
// host has no window to show them in, so the stand-in keeps only Visible.
using System;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
        public PaletteSet(string name, Guid toolID) { }

        public bool Visible { get; set; }

        public void AddVisual(string name, Visual control) { }
    }
}

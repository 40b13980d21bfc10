// Stand-in for AutoCAD's palette set (Autodesk.AutoCAD.Windows.PaletteSet): a named set of
// palettes, each a WPF visual under a tab name, shown or hidden through Visible. The stand-in
// keeps the palettes and the state; it draws no window.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
        readonly string _name;
        readonly Guid _toolId;
        readonly List<KeyValuePair<string, Visual>> _palettes = new List<KeyValuePair<string, Visual>>();

        public PaletteSet(string name, Guid toolID)
        {
            _name = name;
            _toolId = toolID;
        }

        public bool Visible { get; set; }

        public void AddVisual(string name, Visual control)
        {
            _palettes.Add(new KeyValuePair<string, Visual>(name, control));
        }
    }
}

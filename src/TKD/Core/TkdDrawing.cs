/*
 * Holds a flat drawing in metres as a list of lines, polylines and texts, together with a layer
 * table and a list of warnings. The builder methods Line, Poly and Text each create one item,
 * append it to Items and return it so the caller can adjust it further. Bounds and Move walk every
 * item and branch on its concrete type. Append merges another drawing into this one. An item names
 * its layer only by string, and nothing here checks that the name exists in Layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>Phần tử bản vẽ phẳng. Đơn vị m.</summary>
    public abstract class DItem { public string Layer = "0"; public int Color = 256; public string Role = ""; }
    public sealed class DLine : DItem { public V2 A, B; }
    public sealed class DPoly : DItem { public readonly List<V2> Points = new List<V2>(); public bool Closed; }
    public sealed class DText : DItem
    {
        public string Text = ""; public V2 At; public double Height = 2.0; public double RotationDeg;
        public DHAlign H = DHAlign.Center; public DVAlign V = DVAlign.Middle;
        public override string ToString() => Text + " @" + At;
    }
    public sealed class DLayer
    {
        public string Name; public int Color = 7;
        public DLayer() { }
        public DLayer(string name, int color) { Name = name; Color = color; }
    }

    /// <summary>Một bản vẽ phẳng: các phần tử + bảng layer + cảnh báo.</summary>
    public sealed class TkdDrawing
    {
        public readonly List<DItem> Items = new List<DItem>();
        public readonly List<DLayer> Layers = new List<DLayer>();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Adds a layer only if no existing layer has the same name ignoring case, so the first
        /// colour registered for a name is kept and a later call with another colour is ignored.
        /// </summary>
        public void Layer(string name, int color)
        {
            if (!Layers.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                Layers.Add(new DLayer(name, color));
        }
        public DLine Line(string layer, V2 a, V2 b, string role = "", int color = 256)
        { var x = new DLine { Layer = layer, A = a, B = b, Role = role, Color = color }; Items.Add(x); return x; }
        public DPoly Poly(string layer, IEnumerable<V2> pts, string role = "", bool closed = false, int color = 256)
        { var x = new DPoly { Layer = layer, Role = role, Closed = closed, Color = color }; x.Points.AddRange(pts); Items.Add(x); return x; }
        public DText Text(string layer, string text, V2 at, double h, double rot = 0,
            DHAlign ha = DHAlign.Center, DVAlign va = DVAlign.Middle, string role = "", int color = 256)
        { var x = new DText { Layer = layer, Text = text ?? "", At = at, Height = h, RotationDeg = rot, H = ha, V = va, Role = role, Color = color }; Items.Add(x); return x; }

        public IEnumerable<T> Of<T>() where T : DItem => Items.OfType<T>();
        /// <summary>
        /// Role must match exactly and case-sensitively; an item created with the default role ""
        /// is returned only for Texts("").
        /// </summary>
        public IEnumerable<DText> Texts(string role) => Items.OfType<DText>().Where(t => t.Role == role);

        public void Bounds(out double x0, out double y0, out double x1, out double y1)
        {
            // The extremes start inverted so that the first point visited sets all four values.
            double a0 = double.MaxValue, b0 = double.MaxValue, a1 = double.MinValue, b1 = double.MinValue;
            void Grow(V2 p) { a0 = Math.Min(a0, p.X); b0 = Math.Min(b0, p.Y); a1 = Math.Max(a1, p.X); b1 = Math.Max(b1, p.Y); }
            foreach (var it in Items)
            {
                // A text adds only its insertion point, so the text's own width and height are not
                // included in the bounds.
                if (it is DLine l) { Grow(l.A); Grow(l.B); }
                else if (it is DPoly p) foreach (var q in p.Points) Grow(q);
                else if (it is DText t) Grow(t.At);
            }
            // When no item adds a point, a0 is still MaxValue and exceeds a1, so all four bounds
            // are set to 0 instead of staying at the sentinel extremes.
            if (a0 > a1) a0 = b0 = a1 = b1 = 0;
            x0 = a0; y0 = b0; x1 = a1; y1 = b1;
        }

        /// <summary>Tịnh tiến cả bản vẽ.</summary>
        public void Move(V2 d)
        {
            foreach (var it in Items)
            {
                if (it is DLine l) { l.A = l.A + d; l.B = l.B + d; }
                else if (it is DPoly p) for (int i = 0; i < p.Points.Count; i++) p.Points[i] = p.Points[i] + d;
                else if (it is DText t) t.At = t.At + d;
            }
        }

        /// <summary>Nối thêm bản vẽ khác.</summary>
        public void Append(TkdDrawing o)
        {
            // The items are added by reference, so a later Move on either drawing also shifts the
            // shared items in the other.
            Items.AddRange(o.Items);
            // Each incoming layer goes through Layer, so duplicate names collapse and, on a clash,
            // this drawing's colour is kept.
            foreach (var l in o.Layers) Layer(l.Name, l.Color);
            Warnings.AddRange(o.Warnings);
        }

        /// <summary>Ước lượng độ dài chữ (m) = số ký tự × h × 0,62.</summary>
        public static double TextWidth(string s, double h) => string.IsNullOrEmpty(s) ? 0 : s.Length * 0.62 * h;
    }
}

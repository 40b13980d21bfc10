/*
 * Holds the plain data shared by the TIN code: a 3D point with a planar distance, a record pairing
 * a kept and a dropped duplicate point with their indices, the inputs for building a surface, and
 * one contour polyline at a single level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using SPoint = System.Drawing.Point;
using SSize = System.Drawing.Size;

namespace MIVELIA.Tin
{
    // =====================================================================
    // Kiểu dữ liệu dùng chung cho mặt TIN: điểm, tuỳ chọn dựng mặt,
    // điểm trùng và đường đồng mức.
    // =====================================================================
    public struct TPoint
    {
        public double X, Y, Z;
        public TPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// A point given only X and Y gets Z = 0.
        /// </summary>
        public TPoint(double x, double y) : this(x, y, 0) { }
        /// <summary>
        /// Measures distance in the XY plane only, so Z is ignored; for example, (0,0,5) to (3,4,9)
        /// gives 5.
        /// </summary>
        public double Dist2d(TPoint p) { return Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y)); }
        /// <summary>
        /// Rounds each coordinate to at most three decimals and drops trailing zeros, so 1.5 prints
        /// as "1.5".
        /// </summary>
        public override string ToString() { return X.ToString("0.###") + "," + Y.ToString("0.###") + "," + Z.ToString("0.###"); }
    }

    public sealed class DupConflict { public int KeptIndex, DroppedIndex; public TPoint Kept, Dropped; }

    public sealed class TinBuildOptions
    {
        public double MaxEdge;
        /// <summary>
        /// Defaults to 0.001, while MaxEdge has no initializer and so starts at 0.
        /// </summary>
        public double DedupTol = 0.001;
        public List<List<TPoint>> Boundaries = new List<List<TPoint>>();           // biên ngoài
        public List<List<TPoint>> Holes = new List<List<TPoint>>();                // lỗ bên trong
        public List<List<TPoint>> Breaklines = new List<List<TPoint>>();           // đường gãy
    }

    public sealed class ContourLine
    {
        public double Level;
        public bool Closed;
        public List<TPoint> Points = new List<TPoint>();
    }
}

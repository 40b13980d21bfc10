// Stand-in for the AutoCAD API, part Autodesk.AutoCAD.DatabaseServices: the entities (line, polylines and
// their vertices, point, block reference, 3D face, text), with curve lengths and points computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        string layer = "0";

        /// <summary>The layer name; an entity in a drawing can only name a layer of that drawing.</summary>
        public string Layer
        {
            get => layer;
            set
            {
                if (db != null && !db.HasLayer(value)) throw Err.Status("eKeyNotFound");
                layer = value;
            }
        }

        /// <summary>AutoCAD colour index; 256 is ByLayer.</summary>
        public int ColorIndex { get; set; } = 256;

        /// <summary>The DXF type name (used by the host's LIST and selection filter).</summary>
        internal abstract string DxfName { get; }

        internal override void CheckReferences(Database target)
        {
            if (!target.HasLayer(layer)) throw Err.Status("eKeyNotFound");
            base.CheckReferences(target);
        }
    }

    /// <summary>One piece of a curve: straight from A to B, or a circular arc when Bulge is not 0
    /// (bulge = tan(sweep/4), positive counter-clockwise).</summary>
    struct CurveSeg
    {
        internal Point3d A, B;
        internal double Bulge;

        internal CurveSeg(Point3d a, Point3d b, double bulge) { A = a; B = b; Bulge = bulge; }

        double Chord => Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));
        bool IsArc => Bulge != 0 && Chord > 0;

        internal double Length
        {
            get
            {
                if (!IsArc)
                    return Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y) + (B.Z - A.Z) * (B.Z - A.Z));
                double sweep = 4 * Math.Atan(Bulge);
                return Math.Abs(sweep) * Chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
            }
        }

        /// <summary>The point at fraction t (0..1) of the length.</summary>
        internal Point3d At(double t)
        {
            if (!IsArc)
                return new Point3d(A.X + (B.X - A.X) * t, A.Y + (B.Y - A.Y) * t, A.Z + (B.Z - A.Z) * t);
            double c = Chord, dx = (B.X - A.X) / c, dy = (B.Y - A.Y) / c;
            double k = c / 2 * (1 - Bulge * Bulge) / (2 * Bulge);     // centre offset to the left of the chord
            double cx = (A.X + B.X) / 2 - dy * k, cy = (A.Y + B.Y) / 2 + dx * k;
            double r = Math.Sqrt((A.X - cx) * (A.X - cx) + (A.Y - cy) * (A.Y - cy));
            double a = Math.Atan2(A.Y - cy, A.X - cx) + 4 * Math.Atan(Bulge) * t;
            return new Point3d(cx + r * Math.Cos(a), cy + r * Math.Sin(a), A.Z);
        }
    }

    /// <summary>A curve made of segments; parameter i is at the start of segment i (Line overrides this
    /// with the distance).</summary>
    public abstract class Curve : Entity
    {
        internal bool closed;

        public bool Closed => closed;

        internal abstract List<CurveSeg> Segments();

        public virtual double StartParam => 0;

        public virtual double EndParam => Segments().Count;

        public virtual double GetDistanceAtParameter(double value)
        {
            List<CurveSeg> segs = Segments();
            if (value < -1e-9 || value > segs.Count + 1e-9) throw Err.Status("eInvalidInput");
            double d = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                double len = segs[i].Length;
                if (value <= i + 1) return d + len * Math.Max(0, value - i);
                d += len;
            }
            return d;
        }

        public Point3d GetPointAtDist(double value)
        {
            List<CurveSeg> segs = Segments();
            double total = segs.Sum(s => s.Length);
            if (segs.Count == 0 || value < -1e-9 || value > total + 1e-9) throw Err.Status("eInvalidInput");
            double d = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                double len = segs[i].Length;
                if (value <= d + len || i == segs.Count - 1)
                    return segs[i].At(len > 0 ? Math.Max(0, Math.Min(1, (value - d) / len)) : 0);
                d += len;
            }
            throw Err.Status("eInvalidInput");
        }

        /// <summary>Segments through the vertices, with the closing one when the curve is closed.</summary>
        internal static List<CurveSeg> Chain(IList<Point3d> pts, IList<double> bulges, bool isClosed)
        {
            var segs = new List<CurveSeg>();
            for (int i = 0; i + 1 < pts.Count; i++) segs.Add(new CurveSeg(pts[i], pts[i + 1], bulges[i]));
            if (isClosed && pts.Count > 1) segs.Add(new CurveSeg(pts[pts.Count - 1], pts[0], bulges[pts.Count - 1]));
            return segs;
        }
    }

    public sealed class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        internal override string DxfName => "LINE";
        internal override List<CurveSeg> Segments() => new List<CurveSeg> { new CurveSeg(StartPoint, EndPoint, 0) };

        /// <summary>A line's parameter is the distance from its start.</summary>
        public override double EndParam => Segments()[0].Length;

        public override double GetDistanceAtParameter(double value)
        {
            if (value < -1e-9 || value > EndParam + 1e-9) throw Err.Status("eInvalidInput");
            return value;
        }
    }

    /// <summary>The lightweight polyline (LWPOLYLINE): 2D vertices with bulges at one elevation.</summary>
    public sealed class Polyline : Curve
    {
        struct Vertex { internal Point2d Pt; internal double Bulge; }
        List<Vertex> vertices = new List<Vertex>();

        public Polyline(int vertices) { }

        public new bool Closed { get => closed; set => closed = value; }
        public double Elevation { get; set; }
        public int NumberOfVertices => vertices.Count;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > vertices.Count) throw Err.Status("eInvalidIndex");
            vertices.Insert(index, new Vertex { Pt = pt, Bulge = bulge });
        }

        public Point2d GetPoint2dAt(int index) => At(index).Pt;
        public double GetBulgeAt(int index) => At(index).Bulge;

        Vertex At(int index)
        {
            if (index < 0 || index >= vertices.Count) throw Err.Status("eInvalidIndex");
            return vertices[index];
        }

        internal override string DxfName => "LWPOLYLINE";
        internal override List<CurveSeg> Segments() =>
            Chain(vertices.Select(v => new Point3d(v.Pt.X, v.Pt.Y, Elevation)).ToList(), vertices.Select(v => v.Bulge).ToList(), closed);
        internal override void CopyCollections() { base.CopyCollections(); vertices = new List<Vertex>(vertices); }
    }

    /// <summary>A polyline (POLYLINE) whose vertices are sub-objects, the old 2D one or the 3D one;
    /// enumerates the ids of its vertices.</summary>
    public abstract class VertexPolyline<TVertex> : Curve, IEnumerable where TVertex : Entity
    {
        List<TVertex> vertices = new List<TVertex>();

        public new bool Closed { get => closed; set => closed = value; }

        public ObjectId AppendVertex(TVertex vertexToAppend)
        {
            RequireWrite();
            if (db != null) db.AddObject(vertexToAppend, this);
            vertices.Add(vertexToAppend);
            return vertexToAppend.ObjectId;
        }

        public IEnumerator GetEnumerator() => Vertices().Select(v => v.ObjectId).ToList().GetEnumerator();

        /// <summary>The vertices that are not erased.</summary>
        internal List<TVertex> Vertices() => vertices.Where(v => !v.erased).ToList();

        internal override string DxfName => "POLYLINE";
        internal override void OnAddedToDatabase()
        {
            foreach (TVertex v in vertices) if (v.db == null) db.AddObject(v, this);
        }
        internal override void CopyCollections() { base.CopyCollections(); vertices = new List<TVertex>(vertices); }
    }

    /// <summary>The old 2D polyline: vertices with bulges at one elevation.</summary>
    public sealed class Polyline2d : VertexPolyline<Vertex2d>
    {
        public Polyline2d() { }

        public double Elevation { get; set; }

        internal override List<CurveSeg> Segments()
        {
            List<Vertex2d> vs = Vertices();
            return Chain(vs.Select(v => new Point3d(v.Position.X, v.Position.Y, Elevation)).ToList(), vs.Select(v => v.Bulge).ToList(), closed);
        }
    }

    public sealed class Vertex2d : Entity
    {
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
        {
            Position = position; Bulge = bulge;
        }
        public Point3d Position { get; }
        public double Bulge { get; }
        internal override string DxfName => "VERTEX";
    }

    /// <summary>The 3D polyline: straight segments through its vertices.</summary>
    public sealed class Polyline3d : VertexPolyline<PolylineVertex3d>
    {
        public Polyline3d() { }

        internal override List<CurveSeg> Segments()
        {
            List<Point3d> pts = Vertices().Select(v => v.Position).ToList();
            return Chain(pts, pts.Select(p => 0.0).ToList(), closed);
        }
    }

    public sealed class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d point) { Position = point; }
        public Point3d Position { get; }
        internal override string DxfName => "VERTEX";
    }

    public sealed class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; }
        internal override string DxfName => "POINT";
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; }
        public ObjectId BlockTableRecord { get; }
        internal override string DxfName => "INSERT";
    }

    /// <summary>The 3D face: always four corners (a three-cornered face repeats one).</summary>
    public sealed class Face : Entity
    {
        readonly Point3d[] corners = new Point3d[4];

        public Face(Point3d pt0, Point3d pt1, Point3d pt2, Point3d pt3) { corners[0] = pt0; corners[1] = pt1; corners[2] = pt2; corners[3] = pt3; }

        public Point3d GetVertexAt(short index)
        {
            if (index < 0 || index > 3) throw Err.Status("eInvalidIndex");
            return corners[index];
        }

        internal override string DxfName => "3DFACE";
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2 }

    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    /// <summary>Single-line text. Left-baseline text sits at Position; any other alignment is anchored at
    /// AlignmentPoint, and AdjustAlignment moves Position there.</summary>
    public sealed class DBText : Entity
    {
        public DBText() { }
        public string TextString { get; set; } = "";
        public double Height { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }

        public void AdjustAlignment(Database alignmentDb)
        {
            if (HorizontalMode != TextHorizontalMode.TextLeft || VerticalMode != TextVerticalMode.TextBase)
                Position = AlignmentPoint;
        }

        internal override string DxfName => "TEXT";
    }
}

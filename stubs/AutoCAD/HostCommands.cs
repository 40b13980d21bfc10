// Stand-in for AutoCAD itself, part two: the host's own drawing commands (LAYER, LINE, PLINE, POLYLINE,
// 3DPOLY, POINT, 3DFACE, INSERT, LIST). Their input syntax is written at the top of Host.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace AcadHost
{
    public static partial class Host
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        static readonly Dictionary<string, Action> builtins = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
        {
            { "LAYER", LayerCommand }, { "LINE", LineCommand }, { "PLINE", () => PolylineCommand(false) },
            { "POLYLINE", () => PolylineCommand(true) }, { "3DPOLY", Poly3dCommand }, { "POINT", PointCommand },
            { "3DFACE", FaceCommand }, { "INSERT", InsertCommand }, { "LIST", ListCommand },
        };

        static Editor Ed => Documents.MdiActiveDocument.Editor;
        static Database Db => Documents.MdiActiveDocument.Database;

        /// <summary>Puts the entity on the current layer and appends it to model space; then() adds the
        /// sub-objects (vertices) inside the same transaction.</summary>
        static void Append(Entity e, Action<Transaction> then = null)
        {
            Database db = Db;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                e.Layer = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name;
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                then?.Invoke(tr);
                tr.Commit();
            }
        }

        /// <summary>
        /// This only asks for one layer name, creating the layer if it is missing and making it
        /// current, while AutoCAD's LAYER command opens the Layer Properties Manager.
        /// </summary>
        static void LayerCommand()
        {
            Database db = Db;
            string current;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                current = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name;
                tr.Commit();
            }
            PromptResult r = Ed.GetString(new PromptStringOptions("\nLayer to make current <" + current + ">: ") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK || r.StringResult.Trim().Length == 0) return;
            string name = r.StringResult.Trim();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                db.Clayer = Record(tr, db.LayerTableId, new LayerTableRecord { Name = name }, out bool added);
                if (added) Write("\nLayer \"" + name + "\" created.");
                tr.Commit();
            }
        }

        /// <summary>The id of the table's record named as rec; rec is added first when the table has none.</summary>
        static ObjectId Record(Transaction tr, ObjectId tableId, SymbolTableRecord rec, out bool added)
        {
            var table = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead);
            added = !table.Has(rec.Name);
            if (added)
            {
                table.UpgradeOpen();
                table.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            return table[rec.Name];
        }

        /// <summary>
        /// This asks only for points until Enter or Esc, while AutoCAD's LINE also offers Close and
        /// Undo at the next-point prompt.
        /// </summary>
        static void LineCommand()
        {
            PromptPointResult r = Ed.GetPoint("\nSpecify first point: ");
            if (r.Status != PromptStatus.OK) return;
            Point3d from = r.Value;
            while (true)
            {
                PromptPointResult n = Ed.GetPoint(new PromptPointOptions("\nSpecify next point or <Enter to finish>: ") { AllowNone = true });
                if (n.Status != PromptStatus.OK) return;
                Append(new Line(from, n.Value));
                from = n.Value;
            }
        }

        /// <summary>Vertex lines until an empty line; false on Esc. Each vertex is x,y[,third].</summary>
        static bool ReadVertices(string message, List<double[]> vertices)
        {
            while (true)
            {
                PromptResult r = Ed.GetString(new PromptStringOptions(message) { AllowSpaces = true });
                if (r.Status != PromptStatus.OK) return false;
                string s = r.StringResult.Trim();
                if (s.Length == 0) return true;
                double[] v = ParseNumbers(s);
                if (v != null) vertices.Add(v);
                else Write("\nInvalid vertex.");
            }
        }

        /// <summary>"a,b" or "a,b,c" (decimal point) as three numbers, a missing third being 0; null for
        /// anything else.</summary>
        internal static double[] ParseNumbers(string s)
        {
            string[] a = s.Split(',');
            if (a.Length < 2 || a.Length > 3) return null;
            double[] v = new double[3];
            for (int i = 0; i < a.Length; i++)
                if (!double.TryParse(a[i].Trim(), NumberStyles.Float, IC, out v[i])) return null;
            return v;
        }

        /// <summary>Close? [C/N] &lt;N&gt;: true/false, or null on Esc.</summary>
        static bool? AskClose()
        {
            var o = new PromptKeywordOptions("\nClose? [C/N] <N>: ");
            o.Keywords.Add("C"); o.Keywords.Add("N"); o.Keywords.Default = "N";
            PromptResult r = Ed.GetKeywords(o);
            if (r.Status != PromptStatus.OK) return null;
            return r.StringResult == "C";
        }

        /// <summary>PLINE (lightweight) or POLYLINE (2D): vertices x,y[,bulge], Close, Elevation.</summary>
        static void PolylineCommand(bool old)
        {
            // Vertices, the close choice and the elevation are typed as separate answers, while
            // AutoCAD's PLINE takes picked points with Arc, Width and Close options at its point
            // prompts.
            var vs = new List<double[]>();
            if (!ReadVertices("\nVertex x,y[,bulge] (Enter to finish): ", vs)) return;
            if (vs.Count < 2) { Write("\nA polyline needs at least two vertices."); return; }
            bool? closed = AskClose();
            if (closed == null) return;
            var o = new PromptDoubleOptions("\nElevation <0>: ") { AllowNone = true };
            PromptDoubleResult e = Ed.GetDouble(o);
            if (e.Status != PromptStatus.OK && e.Status != PromptStatus.None) return;
            double z = e.Status == PromptStatus.OK ? e.Value : 0;
            if (!old)
            {
                var pl = new Polyline(vs.Count);
                for (int i = 0; i < vs.Count; i++) pl.AddVertexAt(i, new Point2d(vs[i][0], vs[i][1]), vs[i][2], 0, 0);
                pl.Closed = closed.Value;
                pl.Elevation = z;
                Append(pl);
                return;
            }
            var p2 = new Polyline2d { Closed = closed.Value, Elevation = z };
            Append(p2, tr =>
            {
                foreach (double[] v in vs)
                {
                    var vx = new Vertex2d(new Point3d(v[0], v[1], z), v[2], 0, 0, 0);
                    p2.AppendVertex(vx);
                    tr.AddNewlyCreatedDBObject(vx, true);
                }
            });
        }

        static void Poly3dCommand()
        {
            var vs = new List<double[]>();
            if (!ReadVertices("\nVertex x,y,z (Enter to finish): ", vs)) return;
            if (vs.Count < 2) { Write("\nA polyline needs at least two vertices."); return; }
            bool? closed = AskClose();
            if (closed == null) return;
            var p3 = new Polyline3d { Closed = closed.Value };
            Append(p3, tr =>
            {
                foreach (double[] v in vs)
                {
                    var vx = new PolylineVertex3d(new Point3d(v[0], v[1], v[2]));
                    p3.AppendVertex(vx);
                    tr.AddNewlyCreatedDBObject(vx, true);
                }
            });
        }

        static void PointCommand()
        {
            PromptPointResult r = Ed.GetPoint("\nSpecify a point: ");
            if (r.Status == PromptStatus.OK) Append(new DBPoint(r.Value));
        }

        static void FaceCommand()
        {
            // This makes a single face, while AutoCAD's 3DFACE keeps asking for further third and
            // fourth points to chain faces until Enter.
            var p = new Point3d[4];
            string[] names = { "first", "second", "third" };
            for (int i = 0; i < 3; i++)
            {
                PromptPointResult r = Ed.GetPoint("\nSpecify " + names[i] + " point: ");
                if (r.Status != PromptStatus.OK) return;
                p[i] = r.Value;
            }
            PromptPointResult f = Ed.GetPoint(new PromptPointOptions("\nSpecify fourth point <Enter for a triangle>: ") { AllowNone = true });
            if (f.Status == PromptStatus.OK) p[3] = f.Value;
            else if (f.Status == PromptStatus.None) p[3] = p[2];
            else return;
            Append(new Face(p[0], p[1], p[2], p[3]));
        }

        static void InsertCommand()
        {
            // This asks only for a name and an insertion point, and a name not in the block table
            // becomes a new empty block; AutoCAD's -INSERT also asks for scale and rotation and
            // looks for a drawing file of that name.
            PromptResult n = Ed.GetString(new PromptStringOptions("\nBlock name: ") { AllowSpaces = true });
            if (n.Status != PromptStatus.OK || n.StringResult.Trim().Length == 0) return;
            string name = n.StringResult.Trim();
            PromptPointResult r = Ed.GetPoint("\nSpecify insertion point: ");
            if (r.Status != PromptStatus.OK) return;
            Database db = Db;
            ObjectId block;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                block = Record(tr, db.BlockTableId, new BlockTableRecord { Name = name }, out _);
                tr.Commit();
            }
            Append(new BlockReference(r.Value, block));
        }

        static string F(double v) => v.ToString("0.####", IC);
        static string P(Point3d p) => "(" + F(p.X) + "," + F(p.Y) + "," + F(p.Z) + ")";
        static string P(Point2d p) => "(" + F(p.X) + "," + F(p.Y) + ")";

        /// <summary>One line per model-space entity, then the count by layer.</summary>
        static void ListCommand()
        {
            // Every model-space entity is listed with no selection prompt, while AutoCAD's LIST
            // first asks the user to select objects.
            Database db = Db;
            var byLayer = new List<KeyValuePair<string, int>>();
            List<KeyValuePair<ObjectId, Entity>> all = ModelSpaceEntities(db);
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (KeyValuePair<ObjectId, Entity> kv in all)
                {
                    Entity e = kv.Value;
                    var sb = new StringBuilder("\n");
                    sb.Append(e.Handle).Append(' ').Append(e.DxfName)
                      .Append(" layer=").Append(e.Layer)
                      .Append(" color=").Append(e.ColorIndex == 256 ? "BYLAYER" : e.ColorIndex == 0 ? "BYBLOCK" : e.ColorIndex.ToString(IC));
                    Geometry(tr, e, sb);
                    ResultBuffer xd = e.XData;
                    if (xd != null)
                        foreach (TypedValue tv in xd.AsArray())
                            sb.Append(tv.TypeCode == 1001 ? " xdata=" : ",").Append(Convert.ToString(tv.Value, IC));
                    Write(sb.ToString());
                    int i = byLayer.FindIndex(l => l.Key.Equals(e.Layer, StringComparison.OrdinalIgnoreCase));
                    if (i < 0) byLayer.Add(new KeyValuePair<string, int>(e.Layer, 1));
                    else byLayer[i] = new KeyValuePair<string, int>(byLayer[i].Key, byLayer[i].Value + 1);
                }
                tr.Commit();
            }
            Write("\n" + byLayer.Sum(l => l.Value).ToString(IC) + " entities"
                + (byLayer.Count == 0 ? "" : "; by layer: " + string.Join(", ", byLayer.Select(l => l.Key + " " + l.Value.ToString(IC)))));
        }

        static void Geometry(Transaction tr, Entity e, StringBuilder sb)
        {
            switch (e)
            {
                case Line ln:
                    sb.Append(' ').Append(P(ln.StartPoint)).Append(' ').Append(P(ln.EndPoint));
                    break;
                case Polyline pl:
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        sb.Append(' ').Append(P(pl.GetPoint2dAt(i)));
                        if (pl.GetBulgeAt(i) != 0) sb.Append("b=").Append(F(pl.GetBulgeAt(i)));
                    }
                    sb.Append(pl.Closed ? " closed" : "").Append(" elevation=").Append(F(pl.Elevation));
                    break;
                case Polyline2d p2:
                    sb.Append(" 2D");
                    foreach (ObjectId vid in p2)
                    {
                        var v = (Vertex2d)tr.GetObject(vid, OpenMode.ForRead);
                        sb.Append(' ').Append(P(new Point2d(v.Position.X, v.Position.Y)));
                        if (v.Bulge != 0) sb.Append("b=").Append(F(v.Bulge));
                    }
                    sb.Append(p2.Closed ? " closed" : "").Append(" elevation=").Append(F(p2.Elevation));
                    break;
                case Polyline3d p3:
                    sb.Append(" 3D");
                    foreach (ObjectId vid in p3) sb.Append(' ').Append(P(((PolylineVertex3d)tr.GetObject(vid, OpenMode.ForRead)).Position));
                    sb.Append(p3.Closed ? " closed" : "");
                    break;
                case DBPoint pt:
                    sb.Append(' ').Append(P(pt.Position));
                    break;
                case BlockReference br:
                    sb.Append(" block=").Append(((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name)
                      .Append(' ').Append(P(br.Position));
                    break;
                case Face f:
                    for (short i = 0; i < 4; i++) sb.Append(' ').Append(P(f.GetVertexAt(i)));
                    break;
                case DBText t:
                    sb.Append(" \"").Append(t.TextString).Append("\" height=").Append(F(t.Height)).Append(' ').Append(P(t.Position));
                    break;
            }
        }
    }
}

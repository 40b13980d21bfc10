using Autodesk.AutoCAD.DatabaseServices;
using MIVELIA.TKD.Core;
using System;
using System.Collections.Generic;
using System.Text;

namespace MIVELIA.TKD.Cad
{
    /// <summary>
    /// Lưu các tuyến trong bản vẽ: từ điển "MIVELIA_TKD" trong named-object dictionary, mỗi tuyến
    /// một Xrecord (khoá = Id) chứa JSON cắt thành từng đoạn, cộng một Xrecord "CURRENT" ghi Id
    /// của tuyến hiện hành. Tuyến không gắn vào polyline nguồn nên còn nguyên khi nguồn bị xoá.
    /// </summary>
    public static class RoadStore
    {
        const string DictName = "MIVELIA_TKD";
        const string CurrentKey = "CURRENT";
        // Each JSON chunk is one string group (code 1), kept short enough for an Xrecord string.
        const int Chunk = 250;

        static DBDictionary Dict(Transaction tr, Database db, bool create)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(DictName))
                return (DBDictionary)tr.GetObject(nod.GetAt(DictName), create ? OpenMode.ForWrite : OpenMode.ForRead);
            if (!create) return null;
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(DictName, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        static string Text(Transaction tr, ObjectId id)
        {
            var xr = tr.GetObject(id, OpenMode.ForRead) as Xrecord;
            if (xr == null || xr.Data == null) return null;
            var sb = new StringBuilder();
            foreach (TypedValue tv in xr.Data) sb.Append(tv.Value as string);
            return sb.ToString();
        }

        static void Write(Transaction tr, DBDictionary d, string key, string text)
        {
            var vals = new List<TypedValue>();
            for (int i = 0; i < text.Length; i += Chunk)
                vals.Add(new TypedValue(1, text.Substring(i, Math.Min(Chunk, text.Length - i))));
            if (d.Contains(key))
            {
                var old = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForWrite);
                old.Data = new ResultBuffer(vals.ToArray());
                return;
            }
            var xr = new Xrecord { Data = new ResultBuffer(vals.ToArray()) };
            d.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static List<RoadProject> LoadAll(Transaction tr, Database db)
        {
            var list = new List<RoadProject>();
            var d = Dict(tr, db, false);
            if (d == null) return list;
            foreach (DBDictionaryEntry e in d)
            {
                if (e.Key == CurrentKey) continue;
                var p = RoadProject.FromJson(Text(tr, e.Value));
                if (p != null) list.Add(p);
            }
            return list;
        }

        public static RoadProject FindBySource(Transaction tr, Database db, Handle h)
        {
            string hs = h.ToString();
            foreach (var p in LoadAll(tr, db))
                if (string.Equals(p.SourceHandle, hs, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        // Tuyến hiện hành; dấu hiện hành trỏ vào tuyến không còn thì lấy tuyến đầu tiên đã lưu.
        public static RoadProject Current(Transaction tr, Database db)
        {
            var d = Dict(tr, db, false);
            if (d == null) return null;
            string id = d.Contains(CurrentKey) ? Text(tr, d.GetAt(CurrentKey)) : null;
            if (!string.IsNullOrEmpty(id) && d.Contains(id))
            {
                var p = RoadProject.FromJson(Text(tr, d.GetAt(id)));
                if (p != null) return p;
            }
            var all = LoadAll(tr, db);
            return all.Count > 0 ? all[0] : null;
        }

        public static void Save(Transaction tr, Database db, RoadProject p, bool makeCurrent)
        {
            var d = Dict(tr, db, true);
            Write(tr, d, p.Id, p.ToJson());
            if (makeCurrent) Write(tr, d, CurrentKey, p.Id);
        }
    }
}

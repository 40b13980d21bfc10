// Stand-in for the AutoCAD API, part Autodesk.AutoCAD.DatabaseServices: the drawing database, object ids
// and handles, transactions (with rollback), symbol tables, dictionaries, xrecords and xdata buffers.
// The entity classes are in Entities.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>AutoCAD reports failures as an exception whose message is the ErrorStatus name.</summary>
    static class Err
    {
        internal static System.Exception Status(string name) => new InvalidOperationException(name);
    }

    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public enum DxfCode { Start = 0 }

    public struct Handle
    {
        readonly long value;
        public Handle(long value) { this.value = value; }
        public long Value => value;
        public override string ToString() => value.ToString("X", CultureInfo.InvariantCulture);
    }

    public struct ObjectId
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject obj) { Obj = obj; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Obj == null;
        public bool IsErased => Obj != null && Obj.erased;
        public override bool Equals(object obj) => obj is ObjectId o && o.Obj == Obj;
        public override int GetHashCode() => Obj == null ? 0 : RuntimeHelpers.GetHashCode(Obj);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Obj == b.Obj;
        public static bool operator !=(ObjectId a, ObjectId b) => a.Obj != b.Obj;
    }

    public struct TypedValue
    {
        readonly short typeCode;
        readonly object value;
        public TypedValue(int typeCode, object value) { this.typeCode = (short)typeCode; this.value = value; }
        public short TypeCode => typeCode;
        public object Value => value;
    }

    public sealed class ResultBuffer : IEnumerable
    {
        readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator GetEnumerator() => values.GetEnumerator();
    }

    /// <summary>The database of one drawing. Every object added to it gets a unique handle.</summary>
    public sealed class Database
    {
        readonly Dictionary<long, DBObject> byHandle = new Dictionary<long, DBObject>();
        long nextHandle = 1;
        internal readonly BlockTable Blocks;
        internal readonly LayerTable Layers;
        internal readonly TextStyleTable Styles;
        internal readonly RegAppTable RegApps;
        internal readonly DBDictionary NamedObjects;
        internal readonly BlockTableRecord ModelSpace;

        /// <summary>A default drawing: model space, layer "0", text style "Standard", the registered
        /// application "ACAD" and an empty named-object dictionary.</summary>
        public Database()
        {
            TransactionManager = new TransactionManager(this);
            Blocks = (BlockTable)AddObject(new BlockTable(), null);
            Layers = (LayerTable)AddObject(new LayerTable(), null);
            Styles = (TextStyleTable)AddObject(new TextStyleTable(), null);
            RegApps = (RegAppTable)AddObject(new RegAppTable(), null);
            NamedObjects = (DBDictionary)AddObject(new DBDictionary(), null);
            ModelSpace = new BlockTableRecord { Name = "*Model_Space" };
            Blocks.Add(ModelSpace);
            var layer0 = new LayerTableRecord { Name = "0" };
            Layers.Add(layer0);
            var standard = new TextStyleTableRecord { Name = "Standard", FileName = "txt" };
            Styles.Add(standard);
            RegApps.Add(new RegAppTableRecord { Name = "ACAD" });
            Clayer = layer0.ObjectId;
            Textstyle = standard.ObjectId;
            foreach (DBObject o in byHandle.Values) o.writeEnabled = false;
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => Blocks.ObjectId;
        public ObjectId LayerTableId => Layers.ObjectId;
        public ObjectId TextStyleTableId => Styles.ObjectId;
        public ObjectId RegAppTableId => RegApps.ObjectId;
        public ObjectId NamedObjectsDictionaryId => NamedObjects.ObjectId;
        /// <summary>The current layer (a LayerTableRecord).</summary>
        public ObjectId Clayer { get; set; }
        /// <summary>The current text style (a TextStyleTableRecord).</summary>
        public ObjectId Textstyle { get; }

        /// <summary>Finds an object by its handle; erased objects are found too.</summary>
        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = byHandle.TryGetValue(objHandle.Value, out DBObject o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Makes obj database-resident under owner. It joins the transaction that has the owner
        /// open, so that an abort of that transaction removes it again.</summary>
        internal DBObject AddObject(DBObject obj, DBObject owner)
        {
            if (obj.db != null) throw Err.Status("eAlreadyInDb");
            obj.db = this;
            obj.handle = nextHandle++;
            byHandle.Add(obj.handle, obj);
            Transaction tr = owner?.openedBy;
            if (tr != null) tr.AddNew(obj);
            obj.OnAddedToDatabase();
            return obj;
        }

        /// <summary>Undoes AddObject (transaction abort).</summary>
        internal void Forget(DBObject obj)
        {
            byHandle.Remove(obj.handle);
            obj.erased = true;
        }

        internal bool HasLayer(string name) => Layers.Has(name);
        internal bool HasRegApp(string name) => RegApps.Has(name);
    }

    public sealed class TransactionManager
    {
        readonly Database db;
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() => new Transaction(db);
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(db);
    }

    /// <summary>Opens objects; Commit keeps the changes, Dispose without Commit rolls them back: new
    /// objects are removed and every object opened for write gets back the state it had when it was
    /// first opened for write in this transaction (erasures included).</summary>
    public class Transaction : IDisposable
    {
        readonly Database db;
        readonly List<DBObject> opened = new List<DBObject>();
        readonly List<DBObject> created = new List<DBObject>();
        readonly List<KeyValuePair<DBObject, DBObject>> snapshots = new List<KeyValuePair<DBObject, DBObject>>();
        bool done;

        internal Transaction(Database db) { this.db = db; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw Err.Status("eNullObjectId");
            DBObject o = id.Obj;
            if (o.erased) throw Err.Status("eWasErased");
            if (o.db != db) throw Err.Status("eWrongDatabase");
            Touch(o);
            if (mode == OpenMode.ForWrite) { Snapshot(o); o.writeEnabled = true; }
            else o.writeEnabled = false;
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.db == null) throw Err.Status("eNoDatabase");
            if (add) AddNew(obj);
        }

        public void Commit() { End(true); }

        public void Dispose() { End(false); }

        internal void AddNew(DBObject o)
        {
            Touch(o);
            if (!created.Contains(o)) created.Add(o);
        }

        void Touch(DBObject o)
        {
            if (o.openedBy != this) { o.openedBy = this; opened.Add(o); }
        }

        internal void Snapshot(DBObject o)
        {
            if (created.Contains(o) || snapshots.Any(s => s.Key == o)) return;
            snapshots.Add(new KeyValuePair<DBObject, DBObject>(o, o.Copy()));
        }

        void End(bool commit)
        {
            if (done) return;
            done = true;
            if (!commit)
            {
                for (int i = snapshots.Count - 1; i >= 0; i--) snapshots[i].Key.RestoreFrom(snapshots[i].Value);
                foreach (DBObject o in created) db.Forget(o);
            }
            foreach (DBObject o in opened)
                if (o.openedBy == this) { o.openedBy = null; o.writeEnabled = false; }
        }
    }

    /// <summary>In the stand-in an open-close transaction behaves as a transaction.</summary>
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database db) : base(db) { }
    }

    public abstract class DBObject
    {
        internal Database db;
        internal long handle;
        internal bool erased;
        internal bool writeEnabled = true;      // a new object is open for write until its transaction ends
        internal Transaction openedBy;
        internal List<TypedValue[]> xdata = new List<TypedValue[]>();   // one array per application, starting with its 1001

        public ObjectId ObjectId => db == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(handle);
        public bool IsWriteEnabled => writeEnabled;

        public void UpgradeOpen()
        {
            if (writeEnabled) throw Err.Status("eWasOpenForWrite");
            openedBy?.Snapshot(this);
            writeEnabled = true;
        }

        public void Erase()
        {
            RequireWrite();
            if (erased) throw Err.Status("eWasErased");
            erased = true;
        }

        /// <summary>All xdata, or null when the object has none. Setting it replaces the xdata of each
        /// application named (1001) in the buffer; an application given without values loses its xdata.</summary>
        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.SelectMany(a => a).ToArray());
            set
            {
                TypedValue[] all = value?.AsArray() ?? new TypedValue[0];
                if (all.Length > 0 && all[0].TypeCode != 1001) throw Err.Status("eBadDxfSequence");
                for (int i = 0; i < all.Length;)
                {
                    int j = i + 1;
                    while (j < all.Length && all[j].TypeCode != 1001) j++;
                    string app = Convert.ToString(all[i].Value, CultureInfo.InvariantCulture);
                    if (db != null && !db.HasRegApp(app)) throw Err.Status("eRegappIdNotFound");
                    int at = xdata.FindIndex(a => AppOf(a).Equals(app, StringComparison.OrdinalIgnoreCase));
                    if (at >= 0) xdata.RemoveAt(at);
                    if (j - i > 1) xdata.Add(all.Skip(i).Take(j - i).ToArray());
                    i = j;
                }
            }
        }

        /// <summary>The xdata of one application, with its 1001 first; null when there is none.</summary>
        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            TypedValue[] a = xdata.FirstOrDefault(x => AppOf(x).Equals(applicationName, StringComparison.OrdinalIgnoreCase));
            return a == null ? null : new ResultBuffer(a);
        }

        static string AppOf(TypedValue[] a) => Convert.ToString(a[0].Value, CultureInfo.InvariantCulture);

        internal void RequireWrite()
        {
            if (!writeEnabled) throw Err.Status("eNotOpenForWrite");
        }

        /// <summary>Checks that what this object names exists in db (before it becomes resident there).</summary>
        internal virtual void CheckReferences(Database target)
        {
            foreach (TypedValue[] a in xdata)
                if (!target.HasRegApp(AppOf(a))) throw Err.Status("eRegappIdNotFound");
        }

        /// <summary>Called once the object is database-resident (sub-objects join then).</summary>
        internal virtual void OnAddedToDatabase() { }

        /// <summary>A copy for rollback; collections are copied, not shared.</summary>
        internal DBObject Copy()
        {
            var c = (DBObject)MemberwiseClone();
            c.CopyCollections();
            return c;
        }

        internal virtual void CopyCollections() { xdata = new List<TypedValue[]>(xdata); }

        internal void RestoreFrom(DBObject snapshot)
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(snapshot));
        }
    }

    // ---- symbol tables ----

    /// <summary>Records by name; names compare without regard to case; erased records don't count.</summary>
    public abstract class SymbolTable : DBObject
    {
        internal List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        public bool Has(string key) => Find(key) != null;

        public ObjectId this[string key] => (Find(key) ?? throw Err.Status("eKeyNotFound")).ObjectId;

        public ObjectId Add(SymbolTableRecord value)
        {
            RequireWrite();
            if (string.IsNullOrEmpty(value.Name)) throw Err.Status("eInvalidInput");
            if (Has(value.Name)) throw Err.Status("eDuplicateRecordName");
            db?.AddObject(value, this);
            records.Add(value);
            return value.ObjectId;
        }

        internal SymbolTableRecord Find(string key) =>
            records.FirstOrDefault(r => !r.erased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

        internal override void OnAddedToDatabase()
        {
            foreach (SymbolTableRecord r in records) if (r.db == null) db.AddObject(r, this);
        }

        internal override void CopyCollections() { base.CopyCollections(); records = new List<SymbolTableRecord>(records); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
    }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    /// <summary>A block definition; model space is one. Enumerates the ids of its entities in the order
    /// they were appended, erased ones left out.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord
    {
        internal List<Entity> entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            RequireWrite();
            if (entity.db != null) throw Err.Status("eAlreadyInDb");
            if (db != null)
            {
                entity.CheckReferences(db);
                db.AddObject(entity, this);
            }
            entities.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(e => !e.erased).Select(e => e.ObjectId).ToList().GetEnumerator();

        internal override void OnAddedToDatabase()
        {
            foreach (Entity e in entities) if (e.db == null) { e.CheckReferences(db); db.AddObject(e, this); }
        }

        internal override void CopyCollections() { base.CopyCollections(); entities = new List<Entity>(entities); }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpace.ObjectId;
    }

    // ---- dictionaries and xrecords ----

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Named entries (keys compare without regard to case), each owning an object.</summary>
    public sealed class DBDictionary : DBObject, IEnumerable
    {
        internal List<KeyValuePair<string, DBObject>> entries = new List<KeyValuePair<string, DBObject>>();

        public bool Contains(string entryName) => IndexOf(entryName) >= 0;

        public ObjectId GetAt(string entryName)
        {
            int i = IndexOf(entryName);
            if (i < 0) throw Err.Status("eKeyNotFound");
            return entries[i].Value.ObjectId;
        }

        /// <summary>Adds newValue under the key (it becomes database-resident, owned by this dictionary);
        /// an object already stored under the key is erased.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            RequireWrite();
            int i = IndexOf(searchKey);
            if (i >= 0)
            {
                DBObject old = entries[i].Value;
                if (old != newValue)
                {
                    openedBy?.Snapshot(old);
                    old.erased = true;
                }
                entries.RemoveAt(i);
            }
            if (newValue.db == null && db != null) db.AddObject(newValue, this);
            entries.Add(new KeyValuePair<string, DBObject>(searchKey, newValue));
            return newValue.ObjectId;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            entries.Where(e => !e.Value.erased).Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        int IndexOf(string key) =>
            entries.FindIndex(e => !e.Value.erased && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        internal override void OnAddedToDatabase()
        {
            foreach (var e in entries) if (e.Value.db == null) db.AddObject(e.Value, this);
        }

        internal override void CopyCollections() { base.CopyCollections(); entries = new List<KeyValuePair<string, DBObject>>(entries); }
    }

    public sealed class Xrecord : DBObject
    {
        TypedValue[] data;

        /// <summary>A new buffer on each read; null when no data was set.</summary>
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data);
            set => data = value?.AsArray();
        }
    }
}

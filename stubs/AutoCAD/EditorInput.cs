// Stand-in for AutoCAD, part Autodesk.AutoCAD.EditorInput: the Editor and the prompts the plug-in calls.
// Every prompt writes its message to the command line and takes the next input line from the host
// (AcadHost.Host: queued SendStringToExecute text, then the script or standard input). An empty line is
// Enter; a line "*Cancel*" or the end of input is Esc (PromptStatus.Cancel).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Error = -5001, Cancel = -5002, None = 5000, OK = 5100 }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { AllowNegative = true; AllowZero = true; }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; }
        public bool AllowZero { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public class KeywordCollection
    {
        internal readonly List<string> Names = new List<string>();
        public void Add(string globalName) { Names.Add(globalName); }
        public string Default { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { AppendKeywordsToMessage = true; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
        public bool AppendKeywordsToMessage { get; set; }
    }

    public class PromptSaveFileOptions : PromptOptions
    {
        public PromptSaveFileOptions(string message) : base(message) { }
        public string Filter { get; set; }
        public string DialogCaption { get; set; }
    }

    public class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string message) : base(message) { }
        public string Filter { get; set; }
        public string DialogCaption { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal string RejectMessage;
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            if (RejectMessage == null) throw new InvalidOperationException("eNotApplicable: SetRejectMessage first");
            Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));
        }
    }

    public class PromptSelectionOptions
    {
        public bool SingleOnly { get; set; }
        public string MessageForAdding { get; set; }
    }

    public class SelectionFilter
    {
        readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value ?? new TypedValue[0]; }

        /// <summary>DxfCode.Start: the entity's DXF name must be in one of the comma-separated lists.</summary>
        internal bool Passes(Entity e)
        {
            string dxf = e.DxfName;
            // Only entries with group code 0 (DxfCode.Start) are tested, and every other
            // TypedValue in the filter is ignored; AutoCAD also matches codes such as layer or
            // color, as well as the conditional operator entries.
            foreach (TypedValue v in values)
                if (v.TypeCode == (int)DxfCode.Start
                    && !Convert.ToString(v.Value, CultureInfo.InvariantCulture).Split(',')
                        .Any(n => string.Equals(n.Trim(), dxf, StringComparison.OrdinalIgnoreCase)))
                    return false;
            return true;
        }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public SelectedObject this[int index] => new SelectedObject(ids[index]);
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string s) { Status = status; StringResult = s; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status, null) { Value = value; }
        public double Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, null) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string s) : base(status, s) { }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) : base(status, null) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        readonly Document document;
        internal Editor(Document document) { this.document = document; }

        /// <summary>
        /// This always gives the identity, as if the world coordinate system were current, while
        /// AutoCAD returns the matrix of the current UCS.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        /// <summary>Prints the text as it is (no string.Format).</summary>
        public void WriteMessage(string message) { Host.Write(message); }

        /// <summary>Writes the message and reads the answer; null means Esc.</summary>
        static string Ask(string message)
        {
            Host.Write(message);
            string s = Host.ReadInput();
            if (s == null) { Host.Write("*Cancel*"); return null; }
            return s == "*Cancel*" ? null : s;
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string s = Ask(options.Message);
                if (s == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, 0);
                    continue;
                }
                double v;
                if (!double.TryParse(s, NumberStyles.Float, IC, out v)) { Host.Write("\nRequires numeric value."); continue; }
                if (!options.AllowNegative && v < 0) { Host.Write(options.AllowZero ? "\nValue must be positive." : "\nValue must be positive and nonzero."); continue; }
                if (!options.AllowZero && v == 0) { Host.Write(options.AllowNegative ? "\nValue must be nonzero." : "\nValue must be positive and nonzero."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, v);
            }
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            string s = Ask(options.Message);
            if (s == null) return new PromptResult(PromptStatus.Cancel, null);
            if (!options.AllowSpaces)
            {
                int i = s.IndexOf(' ');
                if (i >= 0) s = s.Substring(0, i);
            }
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            List<string> names = options.Keywords.Names;
            string def = options.Keywords.Default;
            while (true)
            {
                // The message is written exactly as given because AppendKeywordsToMessage is never
                // read, while AutoCAD, with that option set, adds the keyword list in brackets to
                // the prompt.
                string s = Ask(options.Message);
                if (s == null) return new PromptResult(PromptStatus.Cancel, null);
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (!string.IsNullOrEmpty(def)) return new PromptResult(PromptStatus.OK, def);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                string hit = names.FirstOrDefault(k => string.Equals(k, s, StringComparison.OrdinalIgnoreCase));
                if (hit == null)
                {
                    List<string> pre = names.Where(k => k.StartsWith(s, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (pre.Count == 1) hit = pre[0];
                }
                if (hit != null) return new PromptResult(PromptStatus.OK, hit);
                Host.Write("\nInvalid option keyword.");
            }
        }

        public PromptPointResult GetPoint(string message) { return GetPoint(new PromptPointOptions(message)); }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string s = Ask(options.Message);
                if (s == null) return new PromptPointResult(PromptStatus.Cancel, new Point3d(0, 0, 0));
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None, new Point3d(0, 0, 0));
                    continue;
                }
                // x,y or x,y,z: the UCS is the world.
                double[] v = Host.ParseNumbers(s);
                if (v != null) return new PromptPointResult(PromptStatus.OK, new Point3d(v[0], v[1], v[2]));
                Host.Write("\nInvalid point.");
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) { return GetSelection(options, null); }

        /// <summary>One input line: ALL, L (the last entity made) or hex handles separated by spaces.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string s = Ask(options.MessageForAdding ?? "\nSelect objects: ");
            if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            List<KeyValuePair<ObjectId, Entity>> all = Host.ModelSpaceEntities(document.Database);
            var found = new List<KeyValuePair<ObjectId, Entity>>();
            foreach (string w in s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (w.Equals("ALL", StringComparison.OrdinalIgnoreCase)) found.AddRange(all);
                else if (w.Equals("L", StringComparison.OrdinalIgnoreCase)) { if (all.Count > 0) found.Add(all[all.Count - 1]); }
                else
                {
                    int i = FindByHandle(all, w);
                    if (i < 0) Host.Write("\n*Invalid selection*: " + w);
                    else found.Add(all[i]);
                }
            }
            int n = found.Select(kv => kv.Key).Distinct().Count();
            ObjectId[] ids = found.Where(kv => filter == null || filter.Passes(kv.Value)).Select(kv => kv.Key).Distinct().ToArray();
            if (options.SingleOnly && ids.Length > 1) ids = new[] { ids[0] };
            Host.Write(string.Format(IC, "\n{0} found", n) + (n > ids.Length ? string.Format(IC, ", {0} filtered out", n - ids.Length) : ""));
            if (ids.Length == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        static int FindByHandle(List<KeyValuePair<ObjectId, Entity>> all, string hex)
        {
            long h;
            if (!long.TryParse(hex, NumberStyles.HexNumber, IC, out h)) return -1;
            return all.FindIndex(kv => kv.Value.Handle.Value == h);
        }

        /// <summary>Reads L or a handle; an entity whose class is not allowed gets the reject message.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string s = Ask(options.Message);
                if (s == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                s = s.Trim();
                if (s.Length == 0) return new PromptEntityResult(PromptStatus.Error, ObjectId.Null);
                List<KeyValuePair<ObjectId, Entity>> all = Host.ModelSpaceEntities(document.Database);
                int i = s.Equals("L", StringComparison.OrdinalIgnoreCase) ? all.Count - 1 : FindByHandle(all, s);
                if (i < 0) { Host.Write("\n*Invalid selection*"); continue; }
                Type t = all[i].Value.GetType();
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.Value ? t == a.Key : a.Key.IsAssignableFrom(t)))
                {
                    Host.Write(options.RejectMessage);
                    continue;
                }
                return new PromptEntityResult(PromptStatus.OK, all[i].Key);
            }
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            while (true)
            {
                string s = AskPath(options.Message);
                if (s == null) return new PromptFileNameResult(PromptStatus.Cancel, null);
                if (s.Length == 0) return new PromptFileNameResult(PromptStatus.None, "");
                if (File.Exists(s)) return new PromptFileNameResult(PromptStatus.OK, Path.GetFullPath(s));
                Host.Write("\nCan't find file \"" + s + "\".");
            }
        }

        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
        {
            string s = AskPath(options.Message);
            if (s == null) return new PromptFileNameResult(PromptStatus.Cancel, null);
            if (s.Length == 0) return new PromptFileNameResult(PromptStatus.None, "");
            return new PromptFileNameResult(PromptStatus.OK, Path.GetFullPath(s));
        }

        static string AskPath(string message)
        {
            // Both file prompts read their path here. Filter and DialogCaption are never read and
            // the path is typed as a line, while AutoCAD uses them for the file dialog it can
            // show.
            string s = Ask(message + ": ");
            return s?.Trim().Trim('"');
        }
    }
}

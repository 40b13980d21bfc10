/*
 * Records which plugins each CAD process has loaded, and the summary of a background update check.
 * Both are JSON files in a sessions folder keyed by process id. UpdaterSession writes and reads
 * the app list, normalising codes and removing duplicates on read. UpdateCheckSummary carries an
 * update count, flags and popup text in its own per-process file. Writers go through WriteAtomic,
 * and readers return an empty list or null for a missing or malformed file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MIVELIA.Updater
{
    /// <summary>Một MIVELIA plugin đã được nạp trong phiên CAD hiện tại.</summary>
    public sealed class SessionApp
    {
        public string AppCode;
        public string DisplayName;
        public string Version;
        public string BundleDir;
    }

    public static class UpdaterSession
    {
        public static string SessionsDir => Path.Combine(PendingInstall.UpdatesRoot, "sessions");

        /// <summary>
        /// E.g. pid 1234 gives sessions\1234.json, and SummaryPath gives sessions\1234.result.json
        /// for the same process.
        /// </summary>
        public static string SessionPath(int pid)
            => Path.Combine(SessionsDir, pid.ToString(CultureInfo.InvariantCulture) + ".json");

        public static string SummaryPath(int pid)
            => Path.Combine(SessionsDir, pid.ToString(CultureInfo.InvariantCulture) + ".result.json");

        public static string ToJson(IEnumerable<SessionApp> apps, int cadPid)
        {
            // Shape: {"cadPid": n, "apps": [ ... ]}, with each app object on one line.
            var sb = new StringBuilder("{\n  \"cadPid\": ")
                .Append(cadPid.ToString(CultureInfo.InvariantCulture)).Append(",\n  \"apps\": [");
            bool first = true;
            foreach (var a in apps ?? Enumerable.Empty<SessionApp>())
            {
                // The first element gets no leading comma.
                sb.Append(first ? "\n    {" : ",\n    {"); first = false;
                Prop(sb, "appCode", a.AppCode, false); Prop(sb, "displayName", a.DisplayName, false);
                Prop(sb, "version", a.Version, false); Prop(sb, "bundleDir", a.BundleDir, true);
                sb.Append('}');
            }
            return sb.Append("\n  ]\n}\n").ToString();
        }

        public static List<SessionApp> FromJson(string json)
        {
            var result = new List<SessionApp>();
            object root;
            // Null input is treated as empty text, and parse failures give an empty list instead
            // of an exception.
            try { root = MiniJson.Parse((json ?? "").TrimStart('\uFEFF')); }
            catch (FormatException) { return result; }
            catch (ArgumentException) { return result; }
            // A root that is not an object, or an apps value that is not an array, also gives an
            // empty list; array items that are not objects are skipped below.
            if (!(root is Dictionary<string, object> d) || !d.TryGetValue("apps", out var arr) || !(arr is List<object> items)) return result;
            foreach (var item in items.OfType<Dictionary<string, object>>())
            {
                var app = new SessionApp { AppCode = S(item, "appCode"), DisplayName = S(item, "displayName"), Version = S(item, "version"), BundleDir = S(item, "bundleDir") };
                if (string.IsNullOrWhiteSpace(app.AppCode)) continue;
                // Codes are trimmed and upper-cased, so " abc" and "ABC" name the same app.
                app.AppCode = app.AppCode.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(app.DisplayName)) app.DisplayName = app.AppCode;
                result.Add(app);
            }
            // For duplicate codes the later entry in file order wins, and the list is sorted by
            // code ordinally.
            return result.GroupBy(a => a.AppCode).Select(g => g.Last()).OrderBy(a => a.AppCode, StringComparer.Ordinal).ToList();
        }

        public static void Write(string path, IEnumerable<SessionApp> apps, int cadPid) => WriteAtomic(path, ToJson(apps, cadPid));

        public static List<SessionApp> Read(string path)
        {
            // A missing file or any read error gives an empty list.
            try { return File.Exists(path) ? FromJson(File.ReadAllText(path, Encoding.UTF8)) : new List<SessionApp>(); }
            catch { return new List<SessionApp>(); }
        }

        internal static void WriteAtomic(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A GUID in the temp name keeps concurrent writers from sharing one temp file.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            // File.Move does not overwrite on .NET Framework, so any existing file is removed
            // first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        internal static void Prop(StringBuilder sb, string name, string value, bool last)
        {
            // Writes a space and then "name": value; only the last property gets no comma.
            sb.Append(" \"").Append(name).Append("\": ");
            PendingInstall.AppendJsonString(sb, value);
            if (!last) sb.Append(',');
        }

        internal static string S(Dictionary<string, object> d, string key)
        {
            object v;
            // Non-string values become invariant-culture text, the same rule as in the manifest
            // reader.
            return d.TryGetValue(key, out v) && v != null
                ? v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture)
                : null;
        }
    }

    /// <summary>Kết quả kiểm tra cập nhật chạy nền, dùng để báo cho người dùng.</summary>
    public sealed class UpdateCheckSummary
    {
        public int UpdateCount;
        public bool Mandatory, Failed, Queued;
        public string Title, Text, CommandLine;
        /// <summary>
        /// A notification needs both a title and a text.
        /// </summary>
        public bool ShouldNotify => !string.IsNullOrEmpty(Title) && !string.IsNullOrEmpty(Text);

        public string ToJson()
        {
            // Booleans are written as JSON literals, so FromJson's bool checks read them back.
            var sb = new StringBuilder("{")
                .Append(" \"updateCount\": ").Append(UpdateCount.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(" \"mandatory\": ").Append(Mandatory ? "true" : "false").Append(',')
                .Append(" \"failed\": ").Append(Failed ? "true" : "false").Append(',')
                .Append(" \"queued\": ").Append(Queued ? "true" : "false").Append(',');
            UpdaterSession.Prop(sb, "title", Title, false);
            UpdaterSession.Prop(sb, "text", Text, false);
            UpdaterSession.Prop(sb, "commandLine", CommandLine, true);
            return sb.Append(" }\n").ToString();
        }

        public static UpdateCheckSummary FromJson(string json)
        {
            try
            {
                var d = MiniJson.Parse((json ?? "").TrimStart('\uFEFF')) as Dictionary<string, object>;
                if (d == null) return null;
                // A flag is true only when stored as JSON true; missing or non-bool values read as
                // false.
                Func<string, bool> flag = k => d.TryGetValue(k, out var v) && v is bool b && b;
                // updateCount is truncated from the parsed double and defaults to 0; any error
                // while reading gives null.
                return new UpdateCheckSummary
                {
                    UpdateCount = d.TryGetValue("updateCount", out var n) && n is double dd ? (int)dd : 0,
                    Mandatory = flag("mandatory"), Failed = flag("failed"), Queued = flag("queued"),
                    Title = UpdaterSession.S(d, "title"), Text = UpdaterSession.S(d, "text"), CommandLine = UpdaterSession.S(d, "commandLine"),
                };
            }
            catch { return null; }
        }

        public void Save(string path) => UpdaterSession.WriteAtomic(path, ToJson());
        public static UpdateCheckSummary Load(string path)
        {
            // Null when the file is missing or cannot be read or parsed.
            try { return File.Exists(path) ? FromJson(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch { return null; }
        }
    }
}

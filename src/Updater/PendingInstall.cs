/*
 * Keeps the updater's records on disk as small hand-written JSON files under UpdatesRoot.
 * PendingInstall is one record per app code in the pending folder. It holds the package URL,
 * checksum and a state string that starts as queued and can be set to staged or error, and Save,
 * Load, LoadAll and Delete all address it by app code. UpdateResult is one shared last-result.json
 * listing what a run updated, relicensed, failed or left waiting, and Describe turns it into popup
 * text. Both types write through AppendJsonString and read back through MiniJson, so escaping and
 * value types must stay in step between the two.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MIVELIA.Updater
{
    /// <summary>
    /// Một bản cập nhật MIVELIA đã được TẢI + KIỂM CHECKSUM, đang chờ áp dụng.
    /// State: queued (chưa tải) → staged (đã giải nén xong ở StagedDir, chờ swap).
    /// </summary>
    public sealed class PendingInstall
    {
        /// <summary>
        /// State values are stored as plain strings; FromJson falls back to StateQueued when the
        /// field is missing or not a string.
        /// </summary>
        public const string StateQueued = "queued";
        public const string StateStaged = "staged";
        public const string StateError = "error";

        /// <summary>Gốc %LOCALAPPDATA%\MIVELIA\Updates (hoặc biến môi trường MIVELIA_UPDATES_ROOT).</summary>
        public static string UpdatesRoot
            => Environment.GetEnvironmentVariable("MIVELIA_UPDATES_ROOT")
               ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIVELIA", "Updates");
        /// <summary>
        /// Each record is stored here as &lt;AppCode&gt;.json, so there is at most one pending
        /// install per app code, and saving a newer one replaces the old record.
        /// </summary>
        public static string PendingDir => System.IO.Path.Combine(UpdatesRoot, "pending");

        /// <summary>Đường dẫn cố định MIVELIAUpdater.exe.</summary>
        public static string ToolPath
            => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIVELIA", "Updater", "MIVELIAUpdater.exe");

        public string AppCode;
        public string Version;
        public string Url;
        public string Sha256;
        /// <summary>
        /// Size in bytes: written as a bare JSON number and read back as a double truncated to
        /// long.
        /// </summary>
        public long Size;
        public string Target;
        public string State = StateQueued;
        public string StagedDir;    // thư mục đã giải nén
        public string Error;
        public string CreatedUtc;

        /// <summary>
        /// Built from AppCode, so AppCode must be set before Save; Load and Delete rebuild the same
        /// path from the code they are given.
        /// </summary>
        public string FilePath => System.IO.Path.Combine(PendingDir, AppCode + ".json");
        /// <summary>
        /// Per-version working folder, e.g. AppCode "ABC" with Version "1.2" gives
        /// UpdatesRoot\ABC\1.2.
        /// </summary>
        public string WorkDir => System.IO.Path.Combine(UpdatesRoot, AppCode, Version);

        /// <summary>Ghi qua .tmp rồi đổi tên để không ai đọc phải nửa file.</summary>
        public void Save()
        {
            Directory.CreateDirectory(PendingDir);
            var tmp = FilePath + ".tmp";
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
            // File.Move does not overwrite an existing file on .NET Framework, so the old record
            // is removed first; between these two calls no record exists at FilePath.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        public static PendingInstall Load(string appCode)
        {
            var path = System.IO.Path.Combine(PendingDir, appCode + ".json");
            // Returns null when no record exists, but a malformed file is not caught here, so
            // parse errors reach the caller, unlike in LoadAll.
            if (!File.Exists(path)) return null;
            return FromJson(File.ReadAllText(path, Encoding.UTF8));
        }

        public static List<PendingInstall> LoadAll()
        {
            var list = new List<PendingInstall>();
            if (!Directory.Exists(PendingDir)) return list;
            // Leftover .tmp files have a different extension and do not match *.json.
            foreach (var file in Directory.GetFiles(PendingDir, "*.json"))
            {
                try
                {
                    var p = FromJson(File.ReadAllText(file, Encoding.UTF8));
                    // Records without an AppCode are dropped, because FilePath and WorkDir cannot
                    // be built from them.
                    if (p != null && !string.IsNullOrEmpty(p.AppCode)) list.Add(p);
                }
                catch
                {
                    // File pending hỏng → bỏ qua
                }
            }
            return list;
        }

        public static void Delete(string appCode)
        {
            var path = System.IO.Path.Combine(PendingDir, appCode + ".json");
            if (File.Exists(path)) File.Delete(path);
        }

        // ---------- JSON ----------
        public string ToJson()
        {
            var sb = new StringBuilder("{\n");
            Field(sb, "appCode", AppCode);
            Field(sb, "version", Version);
            Field(sb, "url", Url);
            Field(sb, "sha256", Sha256);
            // Size is the only non-string field; it is written unquoted with invariant culture so
            // it reads back as a JSON number.
            sb.Append("  \"size\": ").Append(Size.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            Field(sb, "target", Target);
            Field(sb, "state", State);
            Field(sb, "stagedDir", StagedDir);
            Field(sb, "error", Error);
            // last suppresses the comma after the final field.
            Field(sb, "createdUtc", CreatedUtc, last: true);
            return sb.Append("}\n").ToString();
        }

        public static PendingInstall FromJson(string json)
        {
            // A leading U+FEFF is stripped so text that starts with a byte-order mark parses from
            // its first JSON character; a root that is not an object gives null.
            var d = MiniJson.Parse(json.TrimStart('\uFEFF')) as Dictionary<string, object>;
            if (d == null) return null;
            // Missing keys and non-string values, such as a number or null, both map to null.
            Func<string, string> s = key =>
            {
                object v;
                return d.TryGetValue(key, out v) ? v as string : null;
            };
            // Size is taken only when it parsed as a double, with any fraction truncated; any
            // other type gives 0.
            return new PendingInstall
            {
                AppCode = s("appCode"),
                Version = s("version"),
                Url = s("url"),
                Sha256 = s("sha256"),
                Size = d.TryGetValue("size", out var size) && size is double dv ? (long)dv : 0,
                Target = s("target"),
                State = s("state") ?? StateQueued,
                StagedDir = s("stagedDir"),
                Error = s("error"),
                CreatedUtc = s("createdUtc"),
            };
        }

        static void Field(StringBuilder sb, string name, string value, bool last = false)
        {
            sb.Append("  \"").Append(name).Append("\": ");
            AppendJsonString(sb, value);
            sb.Append(last ? "\n" : ",\n");
        }

        internal static void AppendJsonString(StringBuilder sb, string value)
        {
            // Null becomes the JSON literal null rather than an empty string, and MiniJson reads
            // it back as null.
            if (value == null) { sb.Append("null"); return; }
            sb.Append('"');
            foreach (var ch in value)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            sb.Append('"');
        }

        public static string Sha256Of(string path)
        {
            // Hashes the file as a stream and returns 64 lowercase hex characters with the dashes
            // removed, e.g. a byte 0xAB contributes "ab".
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Kết quả lần cập nhật gần nhất, đọc lúc khởi động để báo người dùng.
    /// </summary>
    public sealed class UpdateResult
    {
        /// <summary>
        /// One file shared by all apps, next to the pending folder.
        /// </summary>
        public static string FilePath => System.IO.Path.Combine(PendingInstall.UpdatesRoot, "last-result.json");

        public List<string> Done = new List<string>();
        public List<string> Licensed = new List<string>();   // bản quyền đã được làm mới (KHÔNG phải bản cập nhật)
        public List<string> Failed = new List<string>();
        public List<string> Waiting = new List<string>();    // chờ đóng AutoCAD
        public string FinishedUtc;

        /// <summary>
        /// Licensed is not counted, so a result holding only licence refreshes reports IsEmpty as
        /// true.
        /// </summary>
        public bool IsEmpty => Done.Count == 0 && Failed.Count == 0 && Waiting.Count == 0;

        /// <summary>Nội dung gọn cho popup cuối phiên.</summary>
        public void Describe(out string title, out string message)
        {
            bool vi = UpdaterLang.Vie;
            // t returns its first (Vietnamese) argument when vi is set and its second (English)
            // one otherwise.
            Func<string, string, string> t = (a, b) => vi ? a : b;
            // Title priority: any failure wins, then any completed update, otherwise the waiting
            // text.
            title = Failed.Count > 0 ? t("⚠\uFE0F MIVELIA Plugin Updater: có bản chưa cài được", "⚠\uFE0F MIVELIA Plugin Updater: some updates were not installed")
                  : Done.Count > 0 ? t("✅ MIVELIA Plugin Updater: đã cập nhật", "✅ MIVELIA Plugin Updater: updated")
                  : t("⏳ MIVELIA Plugin Updater: còn bản chờ cài", "⏳ MIVELIA Plugin Updater: updates pending");
            var sb = new StringBuilder();
            // Each non-empty list becomes one line. Line adds a newline only when text was already
            // written, so the message never starts with one and is empty when all lists are empty.
            if (Done.Count > 0) sb.Append(t("Đã cập nhật: ", "Updated: ")).Append(string.Join(", ", Done)).Append('.');
            if (Licensed.Count > 0) Line(sb).Append(t("Đã làm mới bản quyền: ", "Licence refreshed: ")).Append(string.Join(", ", Licensed)).Append('.');
            // Failures are joined with semicolons and get no closing period; in English each item
            // passes through AsciiOrCode.
            if (Failed.Count > 0) Line(sb).Append(t("Chưa cài được: ", "Not installed: ")).Append(string.Join("; ", vi ? Failed : Failed.ConvertAll(AsciiOrCode)));
            if (Waiting.Count > 0) Line(sb).Append(t("Đang chờ: ", "Waiting: ")).Append(string.Join(", ", vi ? Waiting : Waiting.ConvertAll(AsciiOrCode))).Append(t(" - sẽ cài tiếp khi đóng AutoCAD lần sau.", " - will be installed the next time AutoCAD closes."));
            message = sb.ToString();
        }
        static StringBuilder Line(StringBuilder sb) => sb.Length > 0 ? sb.Append('\n') : sb;
        static string AsciiOrCode(string item)
        {
            // Items with only ASCII characters are returned unchanged; a null item also comes back
            // as null, since the loop then runs over an empty string.
            foreach (var ch in item ?? "") if (ch > 127)
                {
                    // Keeps the text before the first ':' or '(' when that character is past
                    // position 0, e.g. "ABC (lỗi mạng)" becomes "ABC"; otherwise the whole item is
                    // kept, trimmed.
                    var cut = item.IndexOfAny(new[] { ':', '(' });
                    return (cut > 0 ? item.Substring(0, cut) : item).Trim();
                }
            return item;
        }

        public void Save()
        {
            Directory.CreateDirectory(PendingInstall.UpdatesRoot);
            // finishedUtc is written first without a trailing comma, so that AppendArray can start
            // every array with one.
            var sb = new StringBuilder("{\n  \"finishedUtc\": ");
            PendingInstall.AppendJsonString(sb, FinishedUtc);
            AppendArray(sb, "done", Done);
            AppendArray(sb, "licensed", Licensed);
            AppendArray(sb, "failed", Failed);
            AppendArray(sb, "waiting", Waiting);
            sb.Append("\n}\n");
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        static void AppendArray(StringBuilder sb, string name, List<string> items)
        {
            // Produces e.g. ,\n  "done": ["A", "B"]; an empty list gives [].
            sb.Append(",\n  \"").Append(name).Append("\": [");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                PendingInstall.AppendJsonString(sb, items[i]);
            }
            sb.Append(']');
        }

        /// <summary>Đọc KHÔNG xoá file kết quả.</summary>
        public static UpdateResult Load()
        {
            // A missing file or any read or parse error yields null; the file is left in place.
            try
            {
                return File.Exists(FilePath) ? FromJson(File.ReadAllText(FilePath, Encoding.UTF8)) : null;
            }
            catch { return null; }
        }

        /// <summary>Rename sang tên riêng rồi mới đọc/xoá: nếu File.Move thất bại
        /// thì coi như không còn gì.</summary>
        public static UpdateResult Take()
        {
            var path = FilePath;
            if (!File.Exists(path)) return null;
            // The name is unique per call, so two callers never read the same renamed file.
            var cur = path + "." + Guid.NewGuid().ToString("N") + ".taken";
            // Only one caller's rename can succeed; a caller whose rename throws an IO or access
            // error gets null.
            try { File.Move(path, cur); }
            catch (IOException) { return null; }          // ai đó vừa lấy hoặc vừa ghi đè
            catch (UnauthorizedAccessException) { return null; }
            // The renamed copy is deleted in finally, so the result is consumed even when its
            // content fails to parse.
            try { return FromJson(File.ReadAllText(cur, Encoding.UTF8)); }
            catch { return null; }
            finally { try { File.Delete(cur); } catch { } }
        }

        public static UpdateResult FromJson(string json)
        {
            var d = MiniJson.Parse(json.TrimStart('\uFEFF')) as Dictionary<string, object>;
            if (d == null) return null;
            Func<string, List<string>> list = key =>
            {
                var r = new List<string>();
                // Missing keys and non-array values give an empty list and non-string items are
                // dropped, so every list in the result is non-null.
                if (d.TryGetValue(key, out var v) && v is List<object> l)
                    foreach (var it in l) if (it is string s) r.Add(s);
                return r;
            };
            object fin;
            return new UpdateResult
            {
                FinishedUtc = d.TryGetValue("finishedUtc", out fin) ? fin as string : null,
                Done = list("done"),
                Licensed = list("licensed"),
                Failed = list("failed"),
                Waiting = list("waiting"),
            };
        }
    }
}

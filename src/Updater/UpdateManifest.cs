/*
 * Reads the server's update manifest, finds the loaded apps that have newer versions, and compares
 * version strings by number. UpdateManifest.Parse turns the JSON into one UpdateEntry per app code
 * plus an optional UpdaterTool entry, and drops entries without a version. FindUpdates matches
 * session apps against those entries with CompareVersion. It marks an update mandatory when the
 * running version is below MinVersion. MiniJson is the parser shared with the pending, result and
 * session files; its values are Dictionary, List, string, double, bool or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MIVELIA.Updater
{
    /// <summary>Một mục trong manifest: phiên bản mới nhất của một bản MIVELIA.</summary>
    public sealed class UpdateEntry
    {
        public string AppCode;
        public string Version;
        public string MinVersion;   // bản thấp hơn ngưỡng này là cập nhật bắt buộc
        public string Url;
        public string PageUrl;
        public long Size;
        public string Sha256;
        public string Notes;
        public string PublishedAt;
        public string BundleFolder;
    }

    /// <summary>Manifest cập nhật trên server.</summary>
    public sealed class UpdateManifest
    {
        public string GeneratedAt;
        public UpdaterTool Updater;
        /// <summary>
        /// Case-insensitive, so a session code "abc" finds a manifest key "ABC".
        /// </summary>
        public Dictionary<string, UpdateEntry> Apps = new Dictionary<string, UpdateEntry>(StringComparer.OrdinalIgnoreCase);

        public static UpdateManifest Parse(string json)
        {
            // FormatException from MiniJson propagates, and a valid document whose root is not an
            // object is also rejected with FormatException.
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            if (root == null) throw new FormatException("manifest.json không hợp lệ");

            var m = new UpdateManifest { GeneratedAt = Str(root, "generatedAt") };

            // Trường `updater` không bắt buộc; thiếu url hoặc sha256 thì bỏ qua.
            object up;
            if (root.TryGetValue("updater", out up) && up is Dictionary<string, object> ud)
            {
                m.Updater = new UpdaterTool
                {
                    Version = Str(ud, "version"),
                    Url = Str(ud, "url"),
                    Sha256 = Str(ud, "sha256"),
                };
                // Size is optional and read only from a JSON number, truncated to long.
                if (ud.TryGetValue("size", out var sz) && sz is double usz) m.Updater.Size = (long)usz;
                if (string.IsNullOrEmpty(m.Updater.Url) || string.IsNullOrEmpty(m.Updater.Sha256)) m.Updater = null;
            }

            object apps;
            if (root.TryGetValue("apps", out apps) && apps is Dictionary<string, object> list)
            {
                foreach (var kv in list)
                {
                    // The object key becomes the app code; values that are not objects are
                    // skipped.
                    var d = kv.Value as Dictionary<string, object>;
                    if (d == null) continue;
                    var e = new UpdateEntry
                    {
                        AppCode = kv.Key,
                        Version = Str(d, "version"),
                        MinVersion = Str(d, "minVersion"),
                        Url = Str(d, "url"),
                        PageUrl = Str(d, "pageUrl"),
                        Sha256 = Str(d, "sha256"),
                        Notes = Str(d, "notes"),
                        PublishedAt = Str(d, "publishedAt"),
                        BundleFolder = Str(d, "bundleFolder"),
                    };
                    if (d.TryGetValue("size", out var s) && s is double ds) e.Size = (long)ds;
                    // An entry without a version cannot be compared, so it is left out of Apps.
                    if (!string.IsNullOrEmpty(e.Version)) m.Apps[kv.Key] = e;
                }
            }
            return m;
        }

        /// <summary>
        /// Tìm các bản mới hơn bản đang chạy (so bằng số). Bản dưới MinVersion là bắt buộc
        /// và không bị bỏ qua bởi <paramref name="suppressed"/>.
        /// </summary>
        public List<AvailableUpdate> FindUpdates(IEnumerable<SessionApp> apps, Func<string, string, bool> suppressed)
        {
            var result = new List<AvailableUpdate>();
            // A null app list yields an empty result.
            foreach (var app in apps ?? new List<SessionApp>())
            {
                UpdateEntry latest;
                if (!Apps.TryGetValue(app.AppCode, out latest)) continue;
                // Only a strictly newer manifest version counts; equal or older versions are
                // skipped.
                if (CompareVersion(latest.Version, app.Version) <= 0) continue;
                // Example: running 1.2 with latest 1.5 and MinVersion 1.3 is mandatory, while
                // running 1.4 with the same entry is optional. An empty MinVersion never makes an
                // update mandatory.
                bool mandatory = !string.IsNullOrEmpty(latest.MinVersion) && CompareVersion(app.Version, latest.MinVersion) < 0;
                // The callback gets the app code and the offered version, and it is consulted only
                // for optional updates.
                if (!mandatory && suppressed != null && suppressed(app.AppCode, latest.Version)) continue;
                result.Add(new AvailableUpdate
                {
                    AppCode = app.AppCode,
                    DisplayName = app.DisplayName,
                    CurrentVersion = app.Version,
                    BundleDir = app.BundleDir,
                    Latest = latest,
                    Mandatory = mandatory,
                });
            }
            return result;
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return null;
            // Non-string values are converted with invariant culture, e.g. a version written as
            // the JSON number 2 becomes "2".
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>So "2026.12.9" với "2026.12.10" / "2026.12.9.1" bằng SỐ, không phải chuỗi: bản cài
        /// có thể 2 hay 4 số, thiếu đuôi tính là 0.</summary>
        public static int CompareVersion(string a, string b)
        {
            var pa = Parts(a);
            var pb = Parts(b);
            int n = Math.Max(pa.Count, pb.Count);
            for (int i = 0; i < n; i++)
            {
                long x = i < pa.Count ? pa[i] : 0;
                long y = i < pb.Count ? pb[i] : 0;
                // The result is always -1, 0 or 1; a null or empty string has no parts and so
                // compares equal to "0".
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        static List<long> Parts(string v)
        {
            var list = new List<long>();
            if (string.IsNullOrEmpty(v)) return list;
            // Leading v or V characters are removed, and '.', '-' and '+' all split, so
            // "v1.2-beta" gives [1, 2, 0].
            foreach (var part in v.Trim().TrimStart('v', 'V').Split('.', '-', '+'))
            {
                long n;
                // A part that does not parse leaves n at 0 instead of failing, so text segments
                // count as 0.
                long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                list.Add(n);
            }
            return list;
        }
    }

    /// <summary>Parser JSON tối giản (Dictionary/List/string/double/bool/null) — .NET 4.8, không NuGet.</summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Reads exactly one value; any non-whitespace left after it raises FormatException with
        /// its position.
        /// </summary>
        public static object Parse(string json)
        {
            int i = 0;
            var v = ReadValue(json, ref i);
            SkipWs(json, ref i);
            if (i < json.Length) throw new FormatException("JSON thừa ký tự ở vị trí " + i);
            return v;
        }

        static object ReadValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON kết thúc đột ngột");
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            // Literals must match in exact lowercase. Anything unrecognised falls to ReadNumber,
            // which throws if no number character is there.
            if (Match(s, ref i, "true")) return true;
            if (Match(s, ref i, "false")) return false;
            if (Match(s, ref i, "null")) return null;
            return ReadNumber(s, ref i);
        }

        static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            // Keys compare ignoring case, and a repeated key overwrites the earlier value.
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            i++; // {
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return dict; }
            while (true)
            {
                SkipWs(s, ref i);
                var key = ReadString(s, ref i);
                SkipWs(s, ref i);
                Expect(s, ref i, ':');
                dict[key] = ReadValue(s, ref i);
                SkipWs(s, ref i);
                // A comma continues the loop; a trailing comma before } fails, because the next
                // key must start with a quote.
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            Expect(s, ref i, '}');
            return dict;
        }

        static List<object> ReadArray(string s, ref int i)
        {
            var list = new List<object>();
            i++; // [
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true)
            {
                list.Add(ReadValue(s, ref i));
                SkipWs(s, ref i);
                // Same comma rule as objects: [1,] fails in ReadValue at the ].
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            Expect(s, ref i, ']');
            return list;
        }

        static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new System.Text.StringBuilder();
            while (i < s.Length)
            {
                // Raw characters, including control and non-ASCII ones, are copied unchanged; only
                // a backslash starts an escape.
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("Chuỗi JSON chưa đóng");
                        // Four hex digits become one UTF-16 unit; a character outside the basic
                        // plane arrives as two separate escapes.
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(e); break; // \/ \" \\ hợp lệ theo JSON
                }
            }
            // Reached when input ends before the closing quote, including after a lone trailing
            // backslash.
            throw new FormatException("Chuỗi JSON chưa đóng");
        }

        static double ReadNumber(string s, ref int i)
        {
            // Collects a run of sign, digit, dot and exponent characters and leaves validation to
            // double.Parse, so a run like "1-2" throws FormatException there.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new FormatException("Ký tự JSON không hợp lệ ở vị trí " + i);
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static bool Match(string s, ref int i, string word)
        {
            // When the word matches at i, i moves past it; when it does not, i is left unchanged.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        static void Expect(string s, ref int i, char c)
        {
            // Consumes the expected character, or throws with the current position.
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON thiếu '" + c + "' ở vị trí " + i);
            i++;
        }

        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
    }
}

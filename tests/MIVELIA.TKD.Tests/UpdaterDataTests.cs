/*
 * Exercises the updater's on-disk data against JSON text and files kept in a per-test temp root:
 * manifest parsing and update selection, version comparison, session and summary files,
 * pending-install records and the last-result file. The constructor points MIVELIA_UPDATES_ROOT at
 * a fresh folder, so every path these types derive lands under it. Dispose restores that variable
 * to TestRun.Dir and puts back UpdaterLang.Vie, because both are process-wide. Most tests
 * round-trip a value through Save or Write and then Load or Read. They then feed malformed or
 * loosely typed JSON to pin each reader's fallback: throw, null, empty or a default value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIVELIA.Updater;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>The updater's data: manifest, versions, session and summary files, pending installs and
    /// the last result. MIVELIA_UPDATES_ROOT points at a temp folder for each test.</summary>
    public class UpdaterDataTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives every test instance its own folder, so runs never see each other's
        /// files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "updd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before any test runs, so Dispose can undo the language switch made in
        /// UpdateResult_Describe.
        /// </summary>
        readonly bool vie = UpdaterLang.Vie;

        public UpdaterDataTests() { Environment.SetEnvironmentVariable("MIVELIA_UPDATES_ROOT", root); }

        public void Dispose()
        {
            UpdaterLang.Vie = vie;
            Environment.SetEnvironmentVariable("MIVELIA_UPDATES_ROOT", TestRun.Dir);
            // Teardown swallows delete failures, so a file that is still locked cannot fail an
            // otherwise passing test.
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>
        /// The text starts with a byte-order mark and its notes use JSON escapes that must decode.
        /// NOV has no version and BAD is not an object, so the parser is expected to drop both.
        /// </summary>
        const string Manifest = "\uFEFF{ \"generatedAt\": \"2026-01-02\",\n"
            + " \"updater\": { \"version\": \"1.2\", \"url\": \"https://x/u.exe\", \"sha256\": \"ab\", \"size\": 1024 },\n"
            + " \"apps\": { \"TKD\": { \"version\": \"2026.2.1\", \"minVersion\": \"2026.2\", \"url\": \"u1\", \"sha256\": \"s1\", \"size\": 12345,"
            + " \"notes\": \"Sửa \\\"lỗi\\\"\\n\\u0110\\/x\" },\n"
            + "   \"ABC\": { \"version\": \"2026.1.10\" }, \"OLD\": { \"version\": \"1.0\" }, \"NOV\": { \"url\": \"x\" }, \"BAD\": [5, true, null] } }";

        [Fact]
        public void Manifest_ParseAndFindUpdates()
        {
            // The mark is trimmed here, before Parse sees the text.
            var m = UpdateManifest.Parse(Manifest.TrimStart('\uFEFF'));
            Assert.Equal(("1.2", 1024L), (m.Updater.Version, m.Updater.Size));
            // Only ABC, OLD and TKD survive, so an entry without a version, or one that is not an
            // object, is skipped.
            Assert.Equal(new[] { "ABC", "OLD", "TKD" }, m.Apps.Keys.OrderBy(k => k));
            Assert.Equal(("u1", "s1", 12345L, "Sửa \"lỗi\"\nĐ/x"), (m.Apps["TKD"].Url, m.Apps["TKD"].Sha256, m.Apps["TKD"].Size, m.Apps["TKD"].Notes));

            var running = new[]
            {
                new SessionApp { AppCode = "TKD", Version = "2026.1.9", DisplayName = "Thiết kế đường" },
                new SessionApp { AppCode = "abc", Version = "2026.1.9" },   // 10 > 9 as numbers
                new SessionApp { AppCode = "OLD", Version = "1.0.0" },
                new SessionApp { AppCode = "XYZ", Version = "1" },
            };
            var asked = new List<string>();
            // The callback gets the running app's code and the latest version, and returning true
            // suppresses that update. Codes match case-insensitively: "abc" finds ABC.
            var found = m.FindUpdates(running, (code, ver) => { asked.Add(code + " " + ver); return true; });
            // Everything optional is suppressed; TKD is below minVersion, so it stays and is mandatory.
            var tkd = Assert.Single(found);
            Assert.Equal(("TKD", "Thiết kế đường", "2026.1.9", "2026.2.1", true), (tkd.AppCode, tkd.DisplayName, tkd.CurrentVersion, tkd.Latest.Version, tkd.Mandatory));
            // Only abc is asked. TKD is mandatory and bypasses the filter, OLD "1.0.0" equals
            // "1.0", and XYZ is not in the manifest.
            Assert.Equal(new[] { "abc 2026.1.10" }, asked);
            var all = m.FindUpdates(running, null);
            // A null filter keeps every candidate, in the order of the running list. abc is
            // optional because ABC has no minVersion.
            Assert.Equal(new[] { "TKD True", "abc False" }, all.Select(u => u.AppCode + " " + u.Mandatory));
            running[0].Version = "2026.2";                               // at minVersion: optional
            Assert.Empty(m.FindUpdates(running, (c, v) => true));
            // A null running list yields an empty result rather than an exception.
            Assert.Empty(m.FindUpdates(null, null));
        }

        [Theory]
        [InlineData("{ \"apps\": {} } x")]
        [InlineData("[1, 2]")]
        [InlineData("{ \"apps\": { \"A\": { \"version\": \"1 } }")]
        [InlineData("{ \"apps\": { \"A\": 1, } }")]
        [InlineData("")]
        [InlineData("{ \"a\": tru }")]
        public void Manifest_RejectsBadJson(string json)
        {
            // The cases are trailing text, an array root, an unterminated string, a trailing
            // comma, empty input and a bad literal. Each one surfaces as FormatException.
            Assert.Throws<FormatException>(() => UpdateManifest.Parse(json));
        }

        [Fact]
        public void Manifest_UpdaterNeedsUrlAndSha()
        {
            // The updater entry is kept only when it has both a url and a sha256. A null url
            // counts as missing.
            Assert.Null(UpdateManifest.Parse("{ \"updater\": { \"version\": \"1\", \"url\": \"u\" } }").Updater);
            Assert.Null(UpdateManifest.Parse("{ \"updater\": { \"sha256\": \"s\", \"url\": null } }").Updater);
            // A manifest without apps yields an empty dictionary, not null.
            Assert.Empty(UpdateManifest.Parse("{}").Apps);
        }

        [Theory]
        [InlineData("2026.12.10", "2026.12.9", 1)]
        [InlineData("2026.12", "2026.12.0.0", 0)]
        [InlineData("2026.12.9.1", "2026.12.9", 1)]
        [InlineData("v1.2-beta", "1.2.0", 0)]
        [InlineData(null, "0.0.1", -1)]
        public void CompareVersion_ByNumbers(string a, string b, int expected)
        {
            // Parts compare as numbers, so 10 beats 9 even though "10" sorts first as text.
            // Missing parts count as zero, so "2026.12" equals "2026.12.0.0". The "v" and "-beta"
            // text does not change the result, and null sorts below any version.
            Assert.Equal(expected, UpdateManifest.CompareVersion(a, b));
            // Swapping the arguments must negate the result.
            Assert.Equal(-expected, UpdateManifest.CompareVersion(b, a));
        }

        [Fact]
        public void Session_WriteRead_NormalisesCodes()
        {
            // Session files are named by process id under the sessions folder.
            string path = UpdaterSession.SessionPath(4321);
            Assert.Equal(Path.Combine(root, "sessions", "4321.json"), path);
            // " tkd " should come back trimmed and upper-cased. The blank code is dropped, and
            // "abc" collides with "ABC", so the later entry with version 2 wins.
            UpdaterSession.Write(path, new[]
            {
                new SessionApp { AppCode = " tkd ", DisplayName = "Đường \"mới\"\\\n", Version = "2026.1", BundleDir = @"C:\b\TKD.bundle" },
                new SessionApp { AppCode = "ABC", Version = "1" },
                new SessionApp { AppCode = "  ", Version = "9" },
                new SessionApp { AppCode = "abc", Version = "2" },
            }, 4321);
            var apps = UpdaterSession.Read(path);
            // The result is ordered by code. A missing DisplayName falls back to the code, and
            // quotes, backslashes and newlines survive the round trip.
            Assert.Equal(new[] { "ABC|ABC|2|", "TKD|Đường \"mới\"\\\n|2026.1|C:\\b\\TKD.bundle" },
                apps.Select(a => string.Join("|", a.AppCode, a.DisplayName, a.Version, a.BundleDir)));
            // Write leaves no *.tmp file behind in the sessions folder.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.tmp"));

            // A truncated file, a missing file, apps of the wrong type and null input all read as
            // an empty list.
            File.WriteAllText(path, "{ \"apps\": [ { \"appCode\": \"A\" ");
            Assert.Empty(UpdaterSession.Read(path));
            Assert.Empty(UpdaterSession.Read(UpdaterSession.SessionPath(1)));
            Assert.Empty(UpdaterSession.FromJson("{ \"apps\": 3 }"));
            Assert.Empty(UpdaterSession.FromJson(null));
        }

        [Fact]
        public void Summary_SaveLoad()
        {
            // The summary sits beside the session file and shares its process id.
            string path = UpdaterSession.SummaryPath(77);
            Assert.Equal(Path.Combine(root, "sessions", "77.result.json"), path);
            new UpdateCheckSummary { UpdateCount = 2, Mandatory = true, Queued = true, Title = "Cập nhật", Text = "TKD: 1 → 2\n\"ok\"", CommandLine = null }.Save(path);
            var s = UpdateCheckSummary.Load(path);
            // Failed was never set and reads false. A null CommandLine stays null.
            Assert.Equal((2, true, false, true, "Cập nhật", "TKD: 1 → 2\n\"ok\"", (string)null), (s.UpdateCount, s.Mandatory, s.Failed, s.Queued, s.Title, s.Text, s.CommandLine));
            Assert.True(s.ShouldNotify);
            // A summary with only a title and no count or flags does not ask to notify.
            Assert.False(new UpdateCheckSummary { Title = "x" }.ShouldNotify);

            // 3.9 truncates to 3. The string "true" and the number 1 are not booleans, so they
            // read false, and only a real true sets a flag.
            var loose = UpdateCheckSummary.FromJson("{ \"updateCount\": 3.9, \"mandatory\": \"true\", \"failed\": 1, \"queued\": true }");
            Assert.Equal((3, false, false, true), (loose.UpdateCount, loose.Mandatory, loose.Failed, loose.Queued));
            // Unlike session reads, bad summary input gives null: broken JSON, an array root or a
            // missing file.
            Assert.Null(UpdateCheckSummary.FromJson("{ broken"));
            Assert.Null(UpdateCheckSummary.FromJson("[]"));
            Assert.Null(UpdateCheckSummary.Load(UpdaterSession.SummaryPath(78)));
        }

        [Fact]
        public void PendingInstall_SaveLoadReplaceDelete()
        {
            // A size beyond the int range and text with spaces, quotes and tabs test a faithful
            // round trip.
            var p = new PendingInstall { AppCode = "TKD", Version = "2026.1.5", Url = "http://x/TKD.zip", Sha256 = "ff", Size = 123456789012, Target = @"C:\a b\TKD", State = PendingInstall.StateStaged, Error = "Lỗi \"x\"\t1" };
            // WorkDir comes from AppCode and Version alone, before anything is saved.
            Assert.Equal(Path.Combine(root, "TKD", "2026.1.5"), p.WorkDir);
            p.Save();
            Assert.Equal(Path.Combine(root, "pending", "TKD.json"), p.FilePath);
            var q = PendingInstall.Load("TKD");
            // Comparing ToJson output checks every serialised field at once.
            Assert.Equal(p.ToJson(), q.ToJson());
            // StagedDir is not derived from State: it stays null even when State is staged.
            Assert.Null(q.StagedDir);

            p.Version = "2026.1.6";
            p.Save();                                                     // one record per app
            new PendingInstall { AppCode = "ABC", Version = "1" }.Save();
            // LoadAll must pass over an unparsable file, a record without appCode and a *.json.tmp
            // file.
            File.WriteAllText(Path.Combine(PendingInstall.PendingDir, "BAD.json"), "{ nope");
            File.WriteAllText(Path.Combine(PendingInstall.PendingDir, "NOCODE.json"), "{ \"version\": \"1\" }");
            File.WriteAllText(Path.Combine(PendingInstall.PendingDir, "TMP.json.tmp"), "{ \"appCode\": \"TMP\" }");
            // ABC never set State and reads as queued. TKD shows only its latest version.
            Assert.Equal(new[] { "ABC 1 queued", "TKD 2026.1.6 staged" }, PendingInstall.LoadAll().Select(x => x.AppCode + " " + x.Version + " " + x.State).OrderBy(x => x));
            // Loading a single record by code throws on bad JSON, where LoadAll skips it.
            Assert.Throws<FormatException>(() => PendingInstall.Load("BAD"));

            PendingInstall.Delete("TKD");
            Assert.Null(PendingInstall.Load("TKD"));
            PendingInstall.Delete("TKD");                                 // nothing left: no error
            // Wrongly typed fields fall back: a numeric appCode gives null, a string size gives 0,
            // and a missing state gives queued.
            var d = PendingInstall.FromJson("{ \"appCode\": 5, \"size\": \"7\" }");
            Assert.Equal((null, 0L, PendingInstall.StateQueued), (d.AppCode, d.Size, d.State));
        }

        [Fact]
        public void UpdateResult_SaveLoadTake()
        {
            // With no file, Load and Take both return null.
            Assert.Null(UpdateResult.Load());
            Assert.Null(UpdateResult.Take());
            // The collection initializers add to lists that a new UpdateResult already holds.
            new UpdateResult { Done = { "TKD 2026.2" }, Licensed = { "ABC" }, Failed = { "XYZ: \"lỗi\"" }, FinishedUtc = "2026-01-01T00:00:00Z" }.Save();
            Assert.Equal(Path.Combine(root, "last-result.json"), UpdateResult.FilePath);
            var a = UpdateResult.Load();
            Assert.True(File.Exists(UpdateResult.FilePath));               // Load leaves the file
            // Take returns the same content as Load but removes the file.
            var b = UpdateResult.Take();
            Assert.False(File.Exists(UpdateResult.FilePath));
            Assert.Null(UpdateResult.Take());                              // taken once only
            // Waiting was never filled, so the final joined field is empty.
            foreach (var r in new[] { a, b })
                Assert.Equal("2026-01-01T00:00:00Z|TKD 2026.2|ABC|XYZ: \"lỗi\"|", string.Join("|", r.FinishedUtc, string.Join(",", r.Done), string.Join(",", r.Licensed), string.Join(",", r.Failed), string.Join(",", r.Waiting)));
            // last-result.json was the only file directly under the root.
            Assert.Empty(Directory.GetFiles(root));

            File.WriteAllText(UpdateResult.FilePath, "{ \"done\": [1, \"A\"], \"waiting\": \"B\"");
            // A corrupt file makes Load return null and keep the file, while Take deletes it.
            Assert.Null(UpdateResult.Load());
            Assert.True(File.Exists(UpdateResult.FilePath));
            Assert.Null(UpdateResult.Take());                              // a corrupt result is discarded
            Assert.Empty(Directory.GetFiles(root));
            // Non-string items in done are dropped, and a string where an array belongs leaves
            // waiting empty.
            var loose = UpdateResult.FromJson("{ \"done\": [1, \"A\"], \"waiting\": \"B\" }");
            Assert.Equal(new[] { "A" }, loose.Done);
            Assert.Empty(loose.Waiting);
        }

        [Fact]
        public void UpdateResult_Describe()
        {
            var r = new UpdateResult { Done = { "TKD 2026.2" }, Licensed = { "ABC" }, Failed = { "XYZ: lỗi tải", "QRS" }, Waiting = { "DEF (đang mở)" } };
            UpdaterLang.Vie = true;
            // A non-empty Failed list picks the warning title. Lines follow the order done,
            // licensed, failed joined by "; ", then waiting.
            r.Describe(out var title, out var msg);
            Assert.Equal("⚠\uFE0F MIVELIA Plugin Updater: có bản chưa cài được", title);
            Assert.Equal("Đã cập nhật: TKD 2026.2.\nĐã làm mới bản quyền: ABC.\nChưa cài được: XYZ: lỗi tải; QRS\nĐang chờ: DEF (đang mở) - sẽ cài tiếp khi đóng AutoCAD lần sau.", msg);
            UpdaterLang.Vie = false;
            r.Describe(out title, out msg);
            // The English text keeps only the part before ": " or " (", so "XYZ: lỗi tải" becomes
            // XYZ and "DEF (đang mở)" becomes DEF.
            Assert.Equal("Updated: TKD 2026.2.\nLicence refreshed: ABC.\nNot installed: XYZ; QRS\nWaiting: DEF - will be installed the next time AutoCAD closes.", msg);

            r.Failed.Clear();
            // Title priority: failures give the warning, otherwise anything done gives updated,
            // otherwise pending.
            r.Describe(out title, out _);
            Assert.Equal("✅ MIVELIA Plugin Updater: updated", title);
            r.Done.Clear();
            r.Describe(out title, out msg);
            Assert.Equal("⏳ MIVELIA Plugin Updater: updates pending", title);
            Assert.StartsWith("Licence refreshed: ABC.\nWaiting", msg);
            r.Waiting.Clear();
            Assert.True(r.IsEmpty);                                        // a licence refresh alone is no update
        }
    }
}

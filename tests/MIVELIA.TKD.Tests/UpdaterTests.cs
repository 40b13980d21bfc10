/*
 * Drives the plug-in's update check end to end through the host class: loading the plug-in starts
 * a background check, and commands at the host prompt print its report. Each test writes a
 * manifest to a local file and points the manifest variable at its file URI. MIVELIA_UPDATES_ROOT
 * and XDG_DATA_HOME move into the test's own temp folder. The test then checks the prompt output
 * and the files the check leaves: the session file, the summary keyed by this process's id and the
 * pending-install record. The start-up check runs on another thread, so StartPlugin blocks until
 * the summary file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AcadHost;
using MIVELIA.TKD;
using MIVELIA.Updater;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>
    /// The update check through the host stand-in. Each test points MIVELIA_UPDATES_ROOT, the
    /// manifest variable and (under Mono) the updater's LocalApplicationData at its own temp
    /// folder; the manifest is a local file: URL, never the vendor's address.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, and Dispose deletes it again.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));
        readonly bool vie = UpdaterLang.Vie;
        /// <summary>
        /// The plug-in runs in this process, so session and summary files are keyed by this id.
        /// </summary>
        readonly int pid = Process.GetCurrentProcess().Id;
        static readonly string[] Variables = { "MIVELIA_UPDATES_ROOT", MiveliaUpdater.ManifestVariable, "XDG_DATA_HOME" };
        /// <summary>
        /// Field initializers run before the constructor body, so these are the values from before
        /// the test changed them.
        /// </summary>
        readonly string[] saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
        /// <summary>
        /// This is the version the plug-in reports for itself. It must parse as a System.Version,
        /// or the static initializer below throws.
        /// </summary>
        static readonly string Installed = MiveliaUpdater.ReadInstalledVersion(typeof(TkdPlugin).Assembly, out _);
        /// <summary>
        /// Bumping the major part always compares higher, for example installed 2026.1.5 gives
        /// 2027.0.2.
        /// </summary>
        static readonly string Newer = (new Version(Installed).Major + 1) + ".0.2";

        string ManifestFile => Path.Combine(dir, "manifest.json");

        public UpdaterTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("MIVELIA_UPDATES_ROOT", Path.Combine(dir, "root"));
            // The check reads the manifest from this file URI.
            Environment.SetEnvironmentVariable(MiveliaUpdater.ManifestVariable, new Uri(ManifestFile).AbsoluteUri);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            // The assertions match the Vietnamese messages.
            UpdaterLang.Vie = true;
            Host.NewDrawing();
        }

        public void Dispose()
        {
            UpdaterLang.Vie = vie;
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], saved[i]);
            try { Directory.Delete(dir, true); } catch { }
        }

        void WriteManifest(string tkdVersion, string updater = "")
        {
            // The package fields are what a queued pending record is expected to copy. The updater
            // text is spliced in raw, so it must end with ", ".
            File.WriteAllText(ManifestFile, "{ " + updater + "\"apps\": { \"TKD\": { \"version\": \"" + tkdVersion +
                "\", \"url\": \"http://127.0.0.1:9/TKD.zip\", \"sha256\": \"00ff\", \"size\": 3, \"notes\": \"Sửa lỗi\" } } }");
        }

        /// <summary>Starts the plug-in as NETLOAD does, in this test's folders, and waits for its background check.</summary>
        void StartPlugin()
        {
            // Quitting first means Load starts a new plug-in instance and a new start-up check.
            Host.Quit();
            Host.Load(typeof(TkdPlugin).Assembly);
            WaitForStartCheck(pid);
        }

        /// <summary>Waits (10 s at most) for the summary file, the last file the start-up check writes.</summary>
        internal static void WaitForStartCheck(int pid) => WaitUntil(() => File.Exists(UpdaterSession.SummaryPath(pid)));

        static void WaitUntil(Func<bool> done)
        {
            // It polls every 20 ms, and the assertion inside the loop fails the test once 10
            // seconds pass.
            for (var until = DateTime.UtcNow.AddSeconds(10); !done(); Thread.Sleep(20))
                Assert.True(DateTime.UtcNow < until, "timed out");
        }

        [Fact]
        public void TkdUpdate_NewerVersion_IsReportedAndQueued()
        {
            StartPlugin();                     // no manifest yet: the start-up check fails quietly
            WriteManifest(Newer);
            // The command runs the check again, now that the manifest exists.
            var output = Host.Run("TKDUPDATE");
            Assert.Contains("có bản cập nhật mới", output);
            Assert.Contains("TKD: " + Installed + " → " + Newer + " - Sửa lỗi", output);
            Assert.Contains("bản cập nhật vẫn chờ", output);   // no updater program on this machine

            var p = PendingInstall.Load("TKD");
            // The record copies the manifest's fields and stays queued, because no updater ran.
            Assert.Equal(new[] { Newer, "http://127.0.0.1:9/TKD.zip", "00ff", PendingInstall.StateQueued },
                         new[] { p.Version, p.Url, p.Sha256, p.State });
            Assert.Equal(3, p.Size);
            var s = UpdateCheckSummary.Load(UpdaterSession.SummaryPath(pid));
            // The manifest gives no minVersion, so the update is not mandatory.
            Assert.True(s.UpdateCount == 1 && s.Queued && !s.Failed && !s.Mandatory);
        }

        [Fact]
        public void TkdUpdate_SameVersion_IsUpToDate()
        {
            // The manifest is written before start, so the start-up check also finds no newer
            // version.
            WriteManifest(Installed);
            StartPlugin();
            var output = Host.Run("TKDUPDATE");
            Assert.Contains("đang dùng bản mới nhất", output);
            Assert.Contains("TKD " + Installed, output);
            Assert.Null(PendingInstall.Load("TKD"));
            Assert.Equal(0, UpdateCheckSummary.Load(UpdaterSession.SummaryPath(pid)).UpdateCount);
        }

        [Fact]
        public void RunCheckCommand_SendsUpdateCommandToDrawing()
        {
            StartPlugin();
            WriteManifest(Installed);
            MiveliaUpdater.RunCheckCommand("tkd");              // the palette's button
            // An empty input gives the host a prompt, so it runs the queued command.
            var output = Host.Run("");
            Assert.Contains("Command: _TKDUPDATE", output);
            Assert.Contains("đang dùng bản mới nhất", output);
        }

        [Fact]
        public void TkdUpdate_ManifestNotFetched_ReportsFailedCheck()
        {
            StartPlugin();                     // no manifest at the address
            var output = Host.Run("TKDUPDATE");
            Assert.Contains("không kiểm tra được cập nhật", output);
            Assert.True(UpdateCheckSummary.Load(UpdaterSession.SummaryPath(pid)).Failed);
            Assert.Null(PendingInstall.Load("TKD"));
        }

        [Fact]
        public void Start_RecordsSession_AndShowsWaitingResultOnce()
        {
            WriteManifest(Installed);
            // A session recorded earlier for this pid should be merged with TKD, not replaced.
            UpdaterSession.Write(UpdaterSession.SessionPath(pid), new[] { new SessionApp { AppCode = "ABC", Version = "2026.1" } }, pid);
            // A result left from an earlier update run should be taken at start and shown.
            new UpdateResult { Done = { "TKD " + Newer }, FinishedUtc = "2026-01-01T00:00:00Z" }.Save();
            StartPlugin();

            var apps = UpdaterSession.Read(UpdaterSession.SessionPath(pid));
            Assert.Equal(new[] { "ABC 2026.1", "TKD " + Installed }, apps.Select(a => a.AppCode + " " + a.Version));
            // Start-up took the result file, so it cannot be shown twice.
            Assert.False(File.Exists(UpdateResult.FilePath));
            var first = Host.Run("");
            Assert.Contains("MIVELIA Plugin Updater: đã cập nhật\nĐã cập nhật: TKD " + Newer + ".", first);
            Assert.DoesNotContain("mới nhất", first);            // an up-to-date start-up check stays quiet
            // The second prompt repeats nothing, because the result was already taken.
            Assert.DoesNotContain("đã cập nhật", Host.Run(""));
        }

        [Theory]
        [InlineData(true, "có bản cập nhật mới")]
        [InlineData(false, null)]          // a failed start-up check stays quiet
        public void Start_ReportsFoundUpdatesAtIdleOnly(bool reachable, string expected)
        {
            if (reachable) WriteManifest(Newer);
            StartPlugin();
            var output = Host.Run("");
            if (expected != null)
            {
                // The report is queued a moment after the summary is written: a later prompt may show it.
                WaitUntil(() => output.Contains(expected) || (output += Host.Run("")).Contains(expected));
                Assert.Contains(expected, output);
            }
            else Assert.DoesNotContain("MIVELIA Plugin Updater", output);
            Assert.Equal(reachable, PendingInstall.Load("TKD") != null);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QueuedUpdate_FetchesUpdaterOnlyWithMatchingSha256(bool shaMatches)
        {
            Assert.StartsWith(dir, PendingInstall.ToolPath);   // never the machine's real updater
            var tool = Path.Combine(dir, "MIVELIAUpdater.exe");
            // This is plain text, not a program, so it can be copied but cannot start.
            File.WriteAllText(tool, "updater stand-in");
            StartPlugin();
            // Sixty-four zeros give a well-formed hash that cannot match the file.
            var sha = shaMatches ? PendingInstall.Sha256Of(tool) : new string('0', 64);
            WriteManifest(Newer, "\"updater\": { \"version\": \"1.0\", \"url\": \"" + new Uri(tool).AbsoluteUri + "\", \"sha256\": \"" + sha + "\" }, ");
            var output = Host.Run("TKDUPDATE");

            // The updater reaches ToolPath only when its SHA-256 matches.
            Assert.Equal(shaMatches, File.Exists(PendingInstall.ToolPath));
            Assert.Equal(!shaMatches, output.Contains("tải về sai SHA-256"));
            Assert.Contains("bản cập nhật vẫn chờ", output);   // the file is no program: it can't start
            Assert.NotNull(PendingInstall.Load("TKD"));
        }

        [Theory]
        [InlineData("<ApplicationPackage AppVersion=\"2026.1.5\" />", "2026.1.5")]
        [InlineData(null, null)]           // no PackageContents.xml: the assembly's version
        public void ReadInstalledVersion_TakesBundleAppVersion(string packageContents, string expected)
        {
            var bundle = Path.Combine(dir, "TKD.bundle");
            // This builds the bundle/Contents/Win64 layout that ReadInstalledVersion walks up
            // from.
            var contents = Directory.CreateDirectory(Path.Combine(bundle, "Contents", "Win64")).FullName;
            if (packageContents != null) File.WriteAllText(Path.Combine(bundle, "PackageContents.xml"), packageContents);
            var src = typeof(Xunit.Assert).Assembly.Location;
            var copy = Path.Combine(contents, Path.GetFileName(src));
            File.Copy(src, copy);
            // Loading from the copy puts the assembly's Location inside the bundle.
            var asm = System.Reflection.Assembly.LoadFile(copy);

            // AppVersion from PackageContents.xml wins when the file exists, and the assembly
            // version is the fallback. The bundle root is reported either way.
            Assert.Equal(expected ?? asm.GetName().Version.ToString(), MiveliaUpdater.ReadInstalledVersion(asm, out var bundleDir));
            Assert.Equal(bundle, bundleDir);
        }
    }
}

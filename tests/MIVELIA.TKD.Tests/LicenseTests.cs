using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AcadHost;
using MIVELIA.License.Client.ManagedWrapper;
using MIVELIA.TKD;
using MIVELIA.Updater;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>
    /// The start and the licence commands through the host stand-in, with the licence client's
    /// stand-in that always refuses. Other classes call TkdLics.UnlockForTests(), which sets a flag
    /// for the whole process: each test here clears that private flag first and puts it back after,
    /// so the checks below run in force whatever ran before.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        static readonly FieldInfo Unlocked = typeof(TkdLics).GetField("_testUnlocked", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo LastValidUtc = typeof(TkdLics).GetField("_lastValidUtc", BindingFlags.NonPublic | BindingFlags.Static);
        readonly bool wasUnlocked;

        public LicenseTests()
        {
            wasUnlocked = (bool)Unlocked.GetValue(null);
            Unlocked.SetValue(null, false);
            TkdLics.Reset();
            Host.Load(typeof(TkdPlugin).Assembly);
            Host.NewDrawing();
        }

        public void Dispose()
        {
            TkdLics.Reset();
            Unlocked.SetValue(null, wasUnlocked);
        }

        /// <summary>The app code of the licence client's open session (the stand-in keeps it).</summary>
        static string ClientSession()
            => (string)typeof(MiveliaLicenseProxy).GetField("_appCode", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void Start_InitializeRegistersCommandsAndSession_QuitTerminates()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MIVELIA_UPDATES_ROOT", dir);
            Environment.SetEnvironmentVariable(MiveliaUpdater.ManifestVariable, new Uri(Path.Combine(dir, "none.json")).AbsoluteUri);
            try
            {
                Host.Quit();
                Host.Load(typeof(TkdPlugin).Assembly);
                int pid = Process.GetCurrentProcess().Id;
                UpdaterTests.WaitForStartCheck(pid);
                var apps = UpdaterSession.Read(UpdaterSession.SessionPath(pid));
                Assert.Equal("TKD", apps.Single().AppCode);
                Assert.Equal("TKD", ClientSession());   // the last step, after the ribbon step failed under Mono

                string log = Host.Run("TKDYEUTO\nQUIT\n");
                Assert.Contains("Chưa có tuyến", log);
                Assert.DoesNotContain("Unknown command", log);
                Assert.Null(ClientSession());           // Terminate logged the account out
            }
            finally
            {
                TestRun.PointUpdaterHere();
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void Tkdlics_ShowsHardwareIdAndUnlicensed()
        {
            string log = Host.Run("TKDLICS\n");
            Assert.Contains("HWID: " + MiveliaLicenseProxy.GetHardwareId(), log);
            Assert.Contains("Trạng thái: Chưa có bản quyền", log);
        }

        [Theory]
        [InlineData("ABCD-1234", "Mã không hợp lệ")]                     // login refused: no verification follows
        [InlineData("MIVELIA1-OFF-ABCD", "Không thể kết nối máy chủ bản quyền")]
        [InlineData(".ajslic", "Không thể kết nối máy chủ bản quyền")]
        public void Tkdactivate_IsRefused(string key, string reason)
        {
            string file = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N") + ".ajslic");
            if (key == ".ajslic") { File.WriteAllText(file, "licence"); key = "\"" + file + "\""; }
            try
            {
                string log = Host.Run("TKDACTIVATE\n" + key + "\n");
                Assert.Contains("Kích hoạt thất bại: " + reason, log);
                Assert.Contains("Không thể kết nối máy chủ bản quyền", log);
                Assert.False(TkdLics.CheckAll());
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void LicensedCommand_IsLocked()
        {
            string log = Host.Run("TKDCOC\n");
            Assert.Contains("Chưa có bản quyền TKD – lệnh bị khoá", log);
            Assert.DoesNotContain("Chưa có tuyến", log);
        }

        [Theory]
        [InlineData(true, 4, true)]
        [InlineData(true, 6, false)]    // past five minutes the client is asked again, and refuses
        [InlineData(false, 1, false)]
        public void CheckAll_TrustsAValidResultForFiveMinutes(bool valid, int ageMinutes, bool expected)
        {
            TkdLics.LastResult = new VerificationResult { IsValid = valid };
            LastValidUtc.SetValue(null, DateTime.UtcNow.AddMinutes(-ageMinutes));
            Assert.Equal(expected, TkdLics.CheckAll());
            Assert.Equal(expected, TkdLics.LastResult != null);
        }

        /// <summary>
        /// A FIFO named *.ajslic beside the DLL: opening it for writing completes only once a reader
        /// opens it, so the writer shows whether CheckAll handed the file to the client.
        /// </summary>
        [Fact]
        public void CheckAll_TriesLicenceFilesBesideTheDll_OnlyPastTheCache()
        {
            string fifo = Path.Combine(Path.GetDirectoryName(typeof(TkdLics).Assembly.Location), "lic-" + Guid.NewGuid().ToString("N") + ".ajslic");
            Process.Start(new ProcessStartInfo("mkfifo", "\"" + fifo + "\"") { UseShellExecute = false }).WaitForExit();
            Task opened = Task.Run(() => { try { using (new FileStream(fifo, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { } } catch (IOException) { } });
            try
            {
                TkdLics.LastResult = new VerificationResult { IsValid = true };
                LastValidUtc.SetValue(null, DateTime.UtcNow);
                Assert.True(TkdLics.CheckAll());
                Assert.False(opened.Wait(300));

                TkdLics.Reset();
                Assert.False(TkdLics.CheckAll());
                Assert.True(opened.Wait(5000));
            }
            finally
            {
                if (!opened.IsCompleted) using (new FileStream(fifo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
                File.Delete(fifo);
            }
        }
    }
}

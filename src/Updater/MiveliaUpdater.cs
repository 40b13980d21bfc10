using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MIVELIA.Updater
{
    /// <summary>
    /// Cổng vào bộ cập nhật MIVELIA: ghi app vào phiên CAD, báo kết quả lần cài trước,
    /// kiểm tra manifest trên server và xếp hàng bản mới cho MIVELIAUpdater.exe (cài sau khi đóng CAD).
    /// </summary>
    public static class MiveliaUpdater
    {
        /// <summary>Manifest cập nhật trên server MIVELIA.</summary>
        public const string ManifestUrl = "https://lics.vendor.example/updates/manifest.json";
        /// <summary>Biến môi trường trỏ manifest sang chỗ khác (URL http: hoặc file:).</summary>
        public const string ManifestVariable = "MIVELIA_UPDATES_MANIFEST";

        public static string ManifestAddress => Environment.GetEnvironmentVariable(ManifestVariable) ?? ManifestUrl;

        static readonly object _sessionLock = new object();
        static readonly object _checkLock = new object();
        static readonly List<string[]> _idleReports = new List<string[]>();

        static int Pid => Process.GetCurrentProcess().Id;

        /// <summary>AppVersion trong PackageContents.xml của thư mục *.bundle chứa assembly,
        /// không có thì version của assembly. bundleDir = thư mục bundle (null nếu không nằm trong bundle).</summary>
        public static string ReadInstalledVersion(Assembly asm, out string bundleDir)
        {
            bundleDir = null;
            try
            {
                // Same walk as CadRibbon.BundleFile: up from the assembly folder to the nearest
                // *.bundle ancestor. PackageContents.xml sits in the bundle folder itself.
                var dir = new DirectoryInfo(Path.GetDirectoryName(asm.Location));
                while (dir != null && !dir.Name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                    dir = dir.Parent;
                if (dir != null)
                {
                    bundleDir = dir.FullName;
                    string pc = Path.Combine(dir.FullName, "PackageContents.xml");
                    if (File.Exists(pc))
                    {
                        var v = (string)XDocument.Load(pc).Root?.Attribute("AppVersion");
                        if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                    }
                }
            }
            catch { }
            return asm.GetName().Version?.ToString() ?? "0.0.0.0";
        }

        /// <summary>Gọi lúc nạp plugin: ghi phiên, báo kết quả lần cài trước, kiểm tra cập nhật chạy nền.
        /// Không ném lỗi, không chặn CAD.</summary>
        public static void Start(string appCode, string displayName, Assembly asm)
        {
            try
            {
                string bundleDir;
                var app = new SessionApp
                {
                    AppCode = appCode.Trim().ToUpperInvariant(),
                    DisplayName = displayName,
                    Version = ReadInstalledVersion(asm, out bundleDir),
                    BundleDir = bundleDir,
                };
                int pid = Pid;
                lock (_sessionLock)
                {
                    // Other MIVELIA apps of this CAD process share the file: keep their entries.
                    string path = UpdaterSession.SessionPath(pid);
                    var apps = UpdaterSession.Read(path).Where(a => a.AppCode != app.AppCode).ToList();
                    apps.Add(app);
                    UpdaterSession.Write(path, apps, pid);
                }

                var last = UpdateResult.Take();
                if (last != null && !last.IsEmpty)
                {
                    string title, message;
                    last.Describe(out title, out message);
                    ReportAtIdle(title, message);
                }

                // The start-up check reports only found updates; up to date or failed stays quiet.
                Task.Run(() =>
                {
                    try
                    {
                        var s = Check();
                        if (!s.Failed && s.UpdateCount > 0) ReportAtIdle(s.Title, s.Text);
                    }
                    catch (Exception ex) { CadHost.CadHost.Log("MiveliaUpdater.Start check: " + ex.Message); }
                });
            }
            catch (Exception ex) { CadHost.CadHost.Log("MiveliaUpdater.Start: " + ex.Message); }
        }

        /// <summary>Lệnh &lt;APP&gt;UPDATE: kiểm tra ngay mọi app của phiên và luôn báo kết quả.</summary>
        public static void CheckNow()
        {
            var s = Check();
            Write(s.Title, s.Text);
        }

        /// <summary>Gửi lệnh _&lt;APPCODE&gt;UPDATE tới bản vẽ đang mở; không có bản vẽ thì gọi CheckNow.</summary>
        public static void RunCheckCommand(string appCode)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { CheckNow(); return; }
            doc.SendStringToExecute(CadHost.CadHost.NormalizeCommand("_" + appCode.ToUpperInvariant() + "UPDATE "), true, false, true);
        }

        /// <summary>Tải manifest, tìm bản mới cho các app của phiên, xếp hàng cài và chạy MIVELIAUpdater.exe;
        /// ghi tóm tắt vào sessions\&lt;pid&gt;.result.json. Không ném lỗi: lỗi thành Failed.</summary>
        static UpdateCheckSummary Check()
        {
            bool vi = UpdaterLang.Vie;
            Func<string, string, string> t = (a, b) => vi ? a : b;
            int pid = Pid;
            var s = new UpdateCheckSummary();
            // The start-up check and TKDUPDATE may overlap: one check at a time writes the queue.
            lock (_checkLock)
            try
            {
                var apps = UpdaterSession.Read(UpdaterSession.SessionPath(pid));
                var manifest = UpdateManifest.Parse(Encoding.UTF8.GetString(Download(ManifestAddress)).TrimStart('\uFEFF'));
                var updates = manifest.FindUpdates(apps, null);
                s.UpdateCount = updates.Count;
                s.Mandatory = updates.Any(u => u.Mandatory);
                if (updates.Count == 0)
                {
                    s.Title = t("✅ MIVELIA Plugin Updater: đang dùng bản mới nhất", "✅ MIVELIA Plugin Updater: up to date");
                    s.Text = string.Join(", ", apps.Select(a => a.DisplayName + " " + a.Version)) + ".";
                }
                else
                {
                    var sb = new StringBuilder();
                    foreach (var u in updates)
                    {
                        new PendingInstall
                        {
                            AppCode = u.AppCode,
                            Version = u.Latest.Version,
                            Url = u.Latest.Url,
                            Sha256 = u.Latest.Sha256,
                            Size = u.Latest.Size,
                            Target = u.BundleDir,
                            State = PendingInstall.StateQueued,
                            CreatedUtc = DateTime.UtcNow.ToString("o"),
                        }.Save();
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(u.DisplayName ?? u.AppCode).Append(": ").Append(u.CurrentVersion).Append(" → ").Append(u.Latest.Version);
                        if (u.Mandatory) sb.Append(t(" (bắt buộc)", " (required)"));
                        if (!string.IsNullOrEmpty(u.Latest.Notes)) sb.Append(" - ").Append(u.Latest.Notes);
                    }
                    s.Queued = true;
                    string err = StartTool(manifest.Updater);
                    sb.Append('\n').Append(err == null
                        ? t("Sẽ cài khi đóng AutoCAD.", "It will be installed when AutoCAD closes.")
                        : t("Chưa chạy được MIVELIA Updater (" + err + ") - bản cập nhật vẫn chờ, sẽ thử lại khi khởi động lần sau.",
                            "MIVELIA Updater could not be started (" + err + ") - the update stays queued for the next start."));
                    s.Title = s.Mandatory ? t("⚠\uFE0F MIVELIA Plugin Updater: có bản cập nhật bắt buộc", "⚠\uFE0F MIVELIA Plugin Updater: required update available")
                                          : t("🔔 MIVELIA Plugin Updater: có bản cập nhật mới", "🔔 MIVELIA Plugin Updater: update available");
                    s.Text = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                s.Failed = true;
                s.Title = t("⚠\uFE0F MIVELIA Plugin Updater: không kiểm tra được cập nhật", "⚠\uFE0F MIVELIA Plugin Updater: could not check for updates");
                s.Text = ex.Message;
            }
            try { s.Save(UpdaterSession.SummaryPath(pid)); }
            catch (Exception ex) { CadHost.CadHost.Log("MiveliaUpdater summary: " + ex.Message); }
            return s;
        }

        /// <summary>Chạy MIVELIAUpdater.exe, tải lại theo mục `updater` của manifest khi thiếu hoặc sai SHA-256.
        /// Trả về lỗi, null nếu đã chạy được.</summary>
        static string StartTool(UpdaterTool tool)
        {
            try
            {
                string path = PendingInstall.ToolPath;
                if (tool != null && (!File.Exists(path) || !string.Equals(PendingInstall.Sha256Of(path), tool.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string tmp = path + ".download";
                    File.WriteAllBytes(tmp, Download(tool.Url));
                    if (!string.Equals(PendingInstall.Sha256Of(tmp), tool.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(tmp);
                        return UpdaterLang.Vie ? "tải về sai SHA-256" : "downloaded file has a wrong SHA-256";
                    }
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                if (!File.Exists(path)) return (UpdaterLang.Vie ? "chưa có " : "missing ") + path;
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        static byte[] Download(string url)
        {
            using (var wc = new WebClient())
                return wc.DownloadData(url);
        }

        /// <summary>Báo lên dòng lệnh khi CAD rảnh (gọi được từ luồng nền).</summary>
        static void ReportAtIdle(string title, string text)
        {
            lock (_idleReports) _idleReports.Add(new[] { title, text });
            CadHost.CadHost.AddIdle(OnIdleReport);
        }

        static void OnIdleReport(object sender, EventArgs e)
        {
            CadHost.CadHost.RemoveIdle(OnIdleReport);
            string[][] items;
            lock (_idleReports)
            {
                items = _idleReports.ToArray();
                _idleReports.Clear();
            }
            foreach (var it in items) Write(it[0], it[1]);
        }

        /// <summary>Ghi lên dòng lệnh của bản vẽ đang mở; không có bản vẽ thì chỉ ghi log.</summary>
        static void Write(string title, string text)
        {
            if (string.IsNullOrEmpty(title)) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { CadHost.CadHost.Log(title + ": " + text); return; }
            doc.Editor.WriteMessage("\n" + title + (string.IsNullOrEmpty(text) ? "" : "\n" + text) + "\n");
        }
    }
}

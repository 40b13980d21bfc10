/*
 * Gates the plugin's commands behind a license check and provides the AutoCAD commands that
 * register, activate and report that license. CheckAll tries three sources in turn: a recent
 * cached success, the native client's unified verification for code TKD, and then every .ajslic
 * file beside the assembly. The first valid result goes through Apply, which fills the shared
 * static fields that the commands print. The commands call Reset before re-checking, so a new
 * activation or registration is not hidden by the five-minute cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using MIVELIA.License.Client.ManagedWrapper;

namespace MIVELIA.TKD
{
    public static class TkdLics
    {
        /// <summary>
        /// Product code passed to VerifyUnified, both here and in the TKDACTIVATE command.
        /// </summary>
        public const string Code = "TKD";

        /// <summary>
        /// Public status fields written only by Apply. A failed CheckAll clears LastResult but
        /// leaves UserName, EXP and Licstype holding their last values.
        /// </summary>
        public static string UserName = "";
        public static DateTime EXP = DateTime.MinValue;
        public static string Licstype = "None";
        public static VerificationResult LastResult;

        private static bool _testUnlocked;
        private static DateTime _lastValidUtc = DateTime.MinValue;
        /// <summary>
        /// Length of time a successful verification is reused without asking the client again.
        /// </summary>
        private static readonly TimeSpan CacheWindow = TimeSpan.FromMinutes(5);

        public static bool CheckAll()
        {
            // Test-only override (deterministic CI). Never set in production code paths.
            if (_testUnlocked) return true;

            // Cached path: it needs a stored valid result and a success less than five minutes
            // old. For example, a success 4 minutes ago returns true at once, while one 5 minutes
            // ago forces re-verification.
            if (LastResult != null && LastResult.IsValid && (DateTime.UtcNow - _lastValidUtc) < CacheWindow)
                return true;

            // 1) Native client (server activations)
            try
            {
                // An exception from the client is swallowed, so the check falls through to the
                // file-based step.
                if (Apply(MiveliaLicenseProxy.VerifyUnified(Code))) return true;
            }
            catch (Exception) { }

            // 2) Paired key only (same folder as this assembly).
            try
            {
                // Offline license files are looked up only in the directory of this assembly. Any
                // exception here is also swallowed.
                string folder = Path.GetDirectoryName(typeof(TkdLics).Assembly.Location);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    // Files are tried in the order Directory.GetFiles returns them, and the first
                    // valid one wins. Its Licstype becomes the fixed "Offline (.ajslic)" label
                    // instead of the server's type.
                    foreach (string f in Directory.GetFiles(folder, "*.ajslic"))
                    {
                        if (Apply(MiveliaLicenseProxy.ActivateOfflineFile(f), "Offline (.ajslic)")) return true;
                    }
                }
            }
            catch { }

            // Clearing LastResult makes the cached path fail on the next call, so the next check
            // queries the sources again.
            LastResult = null;
            return false;
        }

        /// <summary>TKD có gói dùng thử trên server → Trial hoặc mua Product/1PC, Online 1Year, Online Lifetime, Offline-1PC Lifetime khi cần.</summary>
        public static bool Require(Editor ed)
        {
            // Intended as the guard at the start of a command: it returns false and prints the
            // locked message when no license is found. A null editor skips the message.
            if (CheckAll()) return true;
            ed?.WriteMessage("\n[MIVELIA TKD] Chưa có bản quyền TKD – lệnh bị khoá. Gõ TKDREGISTER để đăng ký (dùng thử / mua: 1PC vĩnh viễn, Online 1 năm, khoá USB) hoặc TKDACTIVATE để nhập mã. Hotline / Zalo: +84 000 000 000.\n");
            return false;
        }

        private static bool Apply(VerificationResult result, string typeOverride = null)
        {
            // An invalid or null result changes no state, so the caller's loop simply moves to the
            // next source.
            if (result == null || !result.IsValid) return false;
            LastResult = result;
            _lastValidUtc = DateTime.UtcNow;
            // The display name falls back from customer name, to license key, to a fixed default.
            UserName = !string.IsNullOrEmpty(result.CustomerName) ? result.CustomerName : (!string.IsNullOrEmpty(result.LicenseKey) ? result.LicenseKey : "MIVELIA TKD User");
            // A result without an expiry is shown with a fixed far-future date.
            EXP = result.ExpiresAtUtc ?? new DateTime(2099, 12, 31);
            // For example, LicenseType "None" with LicenseMode "X" gives "Native (X)". Any
            // non-null typeOverride takes precedence over both.
            Licstype = typeOverride ?? (!string.IsNullOrEmpty(result.LicenseType) && result.LicenseType != "None" ? result.LicenseType : "Native (" + result.LicenseMode + ")");
            return true;
        }

        /// <summary>
        /// Resets only the cache state. The public display fields keep their values until the next
        /// Apply.
        /// </summary>
        public static void Reset()
        {
            LastResult = null;
            _lastValidUtc = DateTime.MinValue;
        }

        /// <summary>Test-only: make CheckAll succeed without touching the server. Never call in production.</summary>
        internal static void UnlockForTests() { _testUnlocked = true; }
    }

    public sealed class TkdLicenseCommands
    {
        /// <summary>
        /// Editor of the active document. Each command reads it once and reuses it.
        /// </summary>
        private static Editor Ed => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

        [CommandMethod("TKDREGISTER")]
        public void Register()
        {
            var ed = Ed;
            // If the external registration program is found and starts, registration is left to
            // it. Only the cache is cleared, so the next check re-verifies.
            if (MiveliaRegisterLauncher.FindRegisterExe() != null && MiveliaRegisterLauncher.Launch("TKD", "HERE"))
            {
                TkdLics.Reset();
                return;
            }
            string hwid = MiveliaLicenseProxy.GetHardwareId();
            // Copying the HWID is best effort; a clipboard failure is ignored, and a null HWID is
            // copied as an empty string.
            try { System.Windows.Clipboard.SetText(hwid ?? ""); } catch { }

            ed.WriteMessage("\n=== ĐĂNG KÝ BẢN QUYỀN TKD – THIẾT KẾ ĐƯỜNG ===");
            ed.WriteMessage("\nMã phần cứng (HWID): " + hwid + " (đã sao chép vào Clipboard)");
            ed.WriteMessage("\nPrivacy Policy: https://www.vendor.example/p/privacy-policy.html");

            // Ask returns null on cancel or blank input. A missing name or phone therefore aborts
            // registration before anything is sent.
            string userName = Ask(ed, "\nNhập Họ và Tên: ", true); if (string.IsNullOrEmpty(userName)) { ed.WriteMessage("\nĐã hủy đăng ký.\n"); return; }
            string phone = Ask(ed, "\nNhập Số điện thoại / Zalo: ", false); if (string.IsNullOrEmpty(phone)) { ed.WriteMessage("\nĐã hủy đăng ký.\n"); return; }
            // Email is optional, and a skipped entry is sent as an empty string.
            string email = Ask(ed, "\nNhập Email (Enter để bỏ qua): ", false) ?? "";

            var pko = new PromptKeywordOptions("\nChọn gói [Trial/1Year/Lifetime]: ");
            foreach (var kw in new[] { "Trial", "1Year", "Lifetime" }) pko.Keywords.Add(kw);
            pko.Keywords.Default = "Trial";
            var pr = ed.GetKeywords(pko);
            // A cancelled or otherwise non-OK keyword prompt falls back to the Trial package.
            string package = pr.Status == PromptStatus.OK ? pr.StringResult : "Trial";

            ed.WriteMessage("\nĐang gửi thông tin đăng ký tới lics.vendor.example...");
            var reg = MiveliaLicenseProxy.Register(
                userName,
                phone,
                email,
                "AutoCAD Command",
                "TKD " + typeof(TkdLicenseCommands).Assembly.GetName().Version?.ToString(),
                package,
                "HERE");
            if (reg != null && reg.Success)
            {
                // An expiry in the reply means the license was activated at once. Without one, the
                // request is pending approval and only its request id is shown.
                if (reg.ExpiresAtUtc.HasValue)
                    ed.WriteMessage("\n[MIVELIA TKD] Đã kích hoạt! Hạn dùng: " + reg.ExpiresAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy"));
                else
                {
                    ed.WriteMessage("\n[MIVELIA TKD] Đã gửi yêu cầu đăng ký #" + reg.RequestId + ". Admin sẽ duyệt và gửi mã qua Zalo: +84 000 000 000.");
                    if (!string.IsNullOrEmpty(reg.QrPaymentUrl))
                    {
                        ed.WriteMessage("\n[MIVELIA TKD] Thanh toán: " + reg.QrPaymentUrl);
                        Uri payUri;
                        // Only absolute http or https payment links are opened through the shell.
                        // Any other text is printed but not launched.
                        if (Uri.TryCreate(reg.QrPaymentUrl, UriKind.Absolute, out payUri) &&
                            (payUri.Scheme == Uri.UriSchemeHttp || payUri.Scheme == Uri.UriSchemeHttps))
                        {
                            try { Process.Start(new ProcessStartInfo(payUri.AbsoluteUri) { UseShellExecute = true }); } catch { }
                        }
                    }
                }
            }
            else
            {
                ed.WriteMessage("\n[MIVELIA TKD] Đăng ký chưa thành công: " + (reg != null && !string.IsNullOrEmpty(reg.Message) ? reg.Message : "Không thể kết nối máy chủ"));
                ed.WriteMessage("\n[MIVELIA TKD] Gửi HWID cho Admin qua Zalo: +84 000 000 000 để nhận mã kích hoạt, rồi gõ TKDACTIVATE.");
            }
            ed.WriteMessage("\n");
            // Cleared on every path, so any activation made by registration is picked up by the
            // next check.
            TkdLics.Reset();
        }

        [CommandMethod("TKDACTIVATE")]
        public void Activate()
        {
            var ed = Ed;
            var r = ed.GetString(new PromptStringOptions("\nNhập mã kích hoạt (MIVELIA1-OFF-... / License Key) hoặc đường dẫn tệp .ajslic: ") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
            // Surrounding whitespace and double quotes are removed, so a pasted quoted path still
            // matches File.Exists.
            string key = r.StringResult.Trim().Trim('"');

            VerificationResult result;
            // Input routing: an existing .ajslic path is activated as a file. Text with the
            // offline key prefix, or containing '#', is treated as an offline key. Anything else
            // is treated as an online license key.
            if (key.EndsWith(".ajslic", StringComparison.OrdinalIgnoreCase) && File.Exists(key))
            {
                result = MiveliaLicenseProxy.ActivateOfflineFile(key);
            }
            else if (key.StartsWith("MIVELIA1-OFF-", StringComparison.OrdinalIgnoreCase) || key.Contains("#"))
            {
                result = MiveliaLicenseProxy.ActivateOfflineKey(key);
            }
            else
            {
                var login = MiveliaLicenseProxy.Login(key);
                // After a successful login, the license is verified through the same unified call
                // that CheckAll uses.
                result = (login != null && login.IsValid) ? MiveliaLicenseProxy.VerifyUnified(TkdLics.Code) : null;
                if (result == null) ed.WriteMessage("\n[MIVELIA TKD] " + (login != null && !string.IsNullOrEmpty(login.Message) ? login.Message : "Không thể kết nối máy chủ"));
            }

            // Success needs both a valid activation result and a fresh CheckAll. CheckAll runs
            // Apply, which fills the UserName and EXP values printed in the success message.
            TkdLics.Reset();
            if (result != null && result.IsValid && TkdLics.CheckAll())
                ed.WriteMessage("\n[MIVELIA TKD] Kích hoạt thành công! Người dùng: " + TkdLics.UserName + ". Hạn dùng: " + TkdLics.EXP.ToString("dd/MM/yyyy") + "\n");
            else
                ed.WriteMessage("\n[MIVELIA TKD] Kích hoạt thất bại: " + (result != null && !string.IsNullOrEmpty(result.Message) ? result.Message : "Mã không hợp lệ") + "\n");
        }

        [CommandMethod("TKDLICS")]
        public void Info()
        {
            var ed = Ed;
            // Reset forces a live check, so the status shown is never a cached one.
            TkdLics.Reset();
            bool ok = TkdLics.CheckAll();
            ed.WriteMessage("\n[MIVELIA TKD] HWID: " + MiveliaLicenseProxy.GetHardwareId());
            // The user and type are printed even when the check fails, so they can show values
            // from an earlier success.
            ed.WriteMessage("\n[MIVELIA TKD] Trạng thái: " + (ok ? "Đã kích hoạt" : "Chưa có bản quyền") +
                " | Người dùng: " + TkdLics.UserName + " | Loại: " + TkdLics.Licstype + (ok ? " | Hạn dùng: " + TkdLics.EXP.ToString("dd/MM/yyyy") : ""));
            ed.WriteMessage("\n[MIVELIA TKD] Privacy Policy: https://www.vendor.example/p/privacy-policy.html | Palette: TKDPAL\n");
        }

        [CommandMethod("TKDPAL")]
        public void Palette() { UI.TkdPalette.Show(); }

        [CommandMethod("TKDUPDATE")]
        public void Update() { MIVELIA.Updater.MiveliaUpdater.CheckNow(); }

        /// <summary>
        /// Trims the answer and returns null for a cancelled, empty or whitespace-only reply.
        /// </summary>
        private static string Ask(Editor ed, string message, bool allowSpaces)
        {
            var pso = new PromptStringOptions(message) { AllowSpaces = allowSpaces };
            var r = ed.GetString(pso);
            if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return null;
            return r.StringResult.Trim();
        }
    }
}

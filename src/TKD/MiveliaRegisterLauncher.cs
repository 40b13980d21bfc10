/*
 * Starts a register executable found at one of several candidate paths, passing the app and
 * referral codes as quoted arguments. If none is found, or starting it throws, a registration web
 * page is opened through the shell with the app code in the query string. Launch returns false
 * only when that second attempt also throws.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MIVELIA.TKD
{
    /// <summary>
    /// Launch MIVELIA.Register.exe (hoặc mở trang đăng ký trên browser)
    /// </summary>
    public static class MiveliaRegisterLauncher
    {
        /// <summary>
        /// Launch MIVELIA Register
        /// </summary>
        /// <param name="appCode">App code: TKD, etc</param>
        /// <param name="referralCode">Referral code</param>
        /// <returns>True nếu launch thành công</returns>
        public static bool Launch(string appCode = "TKD", string referralCode = "HERE")
        {
            // Try find MIVELIA.Register.exe
            string registerExe = FindRegisterExe();
            if (!string.IsNullOrEmpty(registerExe) && File.Exists(registerExe))
            {
                try
                {
                    // The process is started through the shell, with the executable's own folder
                    // as the working directory.
                    var psi = new ProcessStartInfo
                    {
                        FileName = registerExe,
                        Arguments = $"--app {Quote(appCode)} --referral {Quote(referralCode)}",
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(registerExe)
                    };
                    // Success means only that Process.Start did not throw; the exit code is never
                    // checked.
                    Process.Start(psi);
                    return true;
                }
                catch (Exception)
                {
                    // fall through to browser open
                }
            }

            // Last resort: open browser
            try
            {
                // The app code is escaped, and a null becomes an empty value. The referral code is
                // not sent on this path.
                var url = $"https://register.example/license?app={Uri.EscapeDataString(appCode ?? "")}";
                // With shell execute on, the URL opens in the default browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return true;
            }
            catch (Exception)
            {
                // Reached only when both the executable and the browser attempts have failed.
                return false;
            }
        }

        /// <summary>
        /// Embedded double quotes and trailing backslashes are stripped, because a trailing
        /// backslash would escape the closing quote in Windows argument parsing. For example, a"b\
        /// becomes "ab".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "").TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// Tìm MIVELIA.Register.exe trong các vị trí phổ biến
        /// </summary>
        public static string FindRegisterExe()
        {
            // The order sets precedence: the assembly folder and its Native subfolder, then local
            // AppData, then roaming plugin bundles, then Program Files. Both the dotted and the
            // spaced file names are tried.
            var candidates = new[]
            {
                // Same folder as current bundle
                GetRelativeAssemblyPath("MIVELIA.Register.exe"),
                GetRelativeAssemblyPath("MIVELIA Register.exe"),
                GetRelativeAssemblyPath(@"Native\MIVELIA.Register.exe"),
                GetRelativeAssemblyPath(@"Native\MIVELIA Register.exe"),

                // Local AppData
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"MIVELIA\Register\MIVELIA.Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"MIVELIA\Register\MIVELIA Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"MIVELIA\Native\MIVELIA.Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"MIVELIA\Native\MIVELIA Register.exe"),

                // Roaming AppData (Autodesk application plugins)
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Autodesk\ApplicationPlugins\MIVELIA.bundle\Contents\Windows\MIVELIA.Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Autodesk\ApplicationPlugins\Thiet ke duong by MIVELIA.bundle\Contents\Windows\MIVELIA.Register.exe"),

                // Program Files (if installed as admin)
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"MIVELIA\MIVELIA Register\MIVELIA Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    @"MIVELIA\MIVELIA Register\MIVELIA Register.exe"),
            };

            foreach (var path in candidates)
            {
                // Null candidates from GetRelativeAssemblyPath are skipped. The first path that
                // exists wins.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return path;
            }

            // A null result makes Launch fall back to the browser.
            return null;
        }

        private static string GetRelativeAssemblyPath(string relativePath)
        {
            try
            {
                // Location can be an empty string, for example for an assembly loaded from bytes.
                // In that case, or on any exception, the method returns null.
                var asmLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(asmLoc))
                {
                    var dir = Path.GetDirectoryName(asmLoc);
                    return Path.Combine(dir, relativePath);
                }
            }
            catch
            {
            }
            return null;
        }
    }
}

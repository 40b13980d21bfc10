/*
 * Registers the plugin with AutoCAD. It also supplies shared road standards and resolves helper
 * assemblies for the rest of the plugin. On load, Initialize runs host dependency setup, hooks
 * assembly resolution, primes the standards cache, adds the ribbon panel, then starts the update
 * check and licensing client. Standards is the single cached entry point for RoadStandards: a user
 * file in roaming application data wins over the embedded copy. Terminate ends the licensing
 * session when AutoCAD unloads the plugin.
 */
using System;
using System.IO;
using System.Reflection;
using MIVELIA.CadHost;
using MIVELIA.TKD.Core;
using Autodesk.AutoCAD.Runtime;

namespace MIVELIA.TKD
{
    public class TkdPlugin : IExtensionApplication
    {
        /// <summary>
        /// Each step has its own try/catch, so a failure in one (for example the ribbon) still lets
        /// the later update and licensing steps run.
        /// </summary>
        public void Initialize()
        {
            // Host dependencies first, so the command layer that then resolves
            // the host finds them.
            try { CadHost.CadHost.EnsureDependencies(typeof(TkdPlugin).Assembly); } catch (System.Exception) { /* host preflight best effort */ }
            // Resolve plugin-folder satellites.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolder;
            // Prime the standards up front. Best effort: on failure the rules
            // load on demand.
            try { Standards(); } catch (System.Exception) { /* rules load on first use */ }
            try { AddRibbon(); } catch (System.Exception) { /* host UI best effort */ }
            // Then the startup update check and the licensing client.
            try { MIVELIA.Updater.MiveliaUpdater.Start("TKD", null, typeof(TkdPlugin).Assembly); } catch { }
            try { MIVELIA.License.Client.ManagedWrapper.MiveliaLicenseProxy.Initialize("TKD", null); } catch (System.Exception) { /* licensing best effort; runs unlicensed if unavailable */ }
        }
        /// <summary>
        /// Any error while logging out is swallowed so unloading never throws back into AutoCAD.
        /// </summary>
        public void Terminate() { try { MIVELIA.License.Client.ManagedWrapper.MiveliaLicenseProxy.AccountLogout("TKD"); } catch { } }

        private static void AddRibbon()
        {
            // Both icons are loaded once and shared by every button through the RibBtn closure
            // below.
            var asm = typeof(TkdPlugin).Assembly;
            System.Windows.Media.ImageSource small = CadRibbon.LoadImage(asm, "Ribbon.TKD16.png");
            System.Windows.Media.ImageSource large = CadRibbon.LoadImage(asm, "Ribbon.TKD32.png");
            // The trailing arguments pass the panel key and the help file bundled beside the
            // assembly.
            CadRibbon.AddPanel("Thiết kế đường by MIVELIA", new[]
            {
                RibBtn("Tạo tuyến", "TKDTUYEN", "Tạo tuyến từ polyline đường sườn (đỉnh, R, Lct)", true),
                RibBtn("Palette", "TKDPAL", "Mở palette Thiết kế đường (tuyến, trắc dọc, trắc ngang, bản quyền)", true),
                RibBtn("Sửa đỉnh", "TKDDINH", "Đổi R, Lct riêng tại một đỉnh"),
                RibBtn("Cọc", "TKDCOC", "Phát sinh cọc Km / H / tiếp đầu-cuối / chi tiết"),
                RibBtn("Yếu tố cong", "TKDYEUTO", "Liệt kê yếu tố đường cong và cọc"),
                RibBtn("Tiêu chuẩn", "TKDTIEUCHUAN", "TCVN 4054 / 13592, tốc độ thiết kế"),
                RibBtn("Mặt đất TIN", "TKDDIAHINH", "Trắc dọc tự nhiên từ TIN, cọc địa hình"),
                RibBtn("Sổ đo", "TKDSODO", "Sổ đo trắc dọc .xlsx (mẫu / nhập)"),
                RibBtn("Đường đỏ", "TKDDUONGDO", "PVI, cong đứng, tự động bám mặt đất"),
                RibBtn("Trắc dọc", "TKDTRACDOC", "Vẽ trắc dọc theo bộ băng, chia tờ", true),
                RibBtn("Trắc ngang", "TKDTRACNGANG", "Mặt cắt TN, mẫu mặt cắt + khuôn, vẽ, diện tích", true),
                RibBtn("Xuất", "TKDXUAT", "LandXML 1.2 / Excel / CSV"),
                RibBtn("Nhập LandXML", "TKDNHAPXML", "Tạo tuyến từ LandXML"),
            }, "TKD", CadRibbon.BundleFile(asm, "TKD_help.html"), true);

            // Builds the macro as underscore + command + space, so "TKDCOC" becomes "_TKDCOC ":
            // the underscore selects the global command name and the space submits it like Enter.
            // The tooltip repeats the command name before the description.
            RibbonCommand RibBtn(string text, string cmd, string tip, bool big = false) => new RibbonCommand
            {
                Text = text, Command = "_" + cmd + " ", ToolTip = cmd + " – " + tip, Large = big,
                Image = small, LargeImage = large
            };
        }

        /// <summary>The shared road standards: APPDATA/MIVELIA/TKD/road-standards.json
        /// if present, else the built-in embedded copy. Cached.</summary>
        public static RoadStandards Standards()
        {
            // Once either source has loaded, later calls return the same object without touching
            // disk or resources.
            if (RoadStandards.Shared != null) return RoadStandards.Shared;
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "MIVELIA", "TKD", "road-standards.json");
            // A user copy at %APPDATA%\MIVELIA\TKD\road-standards.json overrides the embedded
            // rules; load errors propagate to the caller.
            if (File.Exists(path)) return RoadStandards.Shared = RoadStandards.Load(path);
            using (Stream s = typeof(TkdPlugin).Assembly.GetManifestResourceStream("MIVELIA.TKD.road-standards.json"))
            {
                // With no embedded resource nothing is cached, so the next call tries both sources
                // again.
                if (s == null) return null;
                using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                    return RoadStandards.Shared = RoadStandards.Parse(r.ReadToEnd());
            }
        }

        // Satellites live in the plugin folder.
        private static Assembly ResolveFromPluginFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string short_ = new AssemblyName(args.Name).Name;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var n = asm.GetName();
                    // An already loaded assembly with the same name (case-insensitive) is reused,
                    // which avoids loading a second copy from disk.
                    if (string.Equals(n.Name, short_, StringComparison.OrdinalIgnoreCase)) return asm;
                }
                string dir = Path.GetDirectoryName(typeof(TkdPlugin).Assembly.Location);
                // If the plugin location has no directory part, the candidate is just the file
                // name, relative to the current directory.
                string candidate = Path.Combine(dir ?? "", short_ + ".dll");
                // Returning null lets other resolve handlers or the default failure take over; any
                // exception also yields null.
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch { return null; }
        }
    }
}

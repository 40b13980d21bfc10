/*
 * Builds and maintains one shared ribbon tab in the host CAD application, to which each loaded
 * add-in contributes a panel of command buttons. AddPanel only records a panel definition and
 * queues work. The ribbon itself is built later, on an idle callback, by Ensure. Ensure is queued
 * again whenever the ribbon component initializes an item or the AutoCAD workspace changes, so the
 * tab is checked again after the ribbon changes. A fixed first panel carries account, update, link
 * and uninstalled-app menus, and every button routes through one shared ICommand handler that
 * dispatches on a prefix in the command string. Legacy menu groups are unloaded on idle through
 * late-bound COM calls, with a retry when a document is activated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MIVELIA.CadHost
{
    /// <summary>
    /// Ribbon tab chung: mỗi app thêm một panel (theo panel title, không thêm trùng).
    /// Panel MIVELIA nằm bên trái; cuối panel MIVELIA là menu các app MIVELIA chưa cài trên máy.
    /// </summary>
    public static class CadRibbon
    {
        public const string TabId = "MIVELIA_RIBBON_TAB";
        public const string TabTitle = "vendor.example";
        public const string MiveliaPanelTitle = "MIVELIA";
        /// <summary>
        /// Ensure searches for this id, not the title, to tell whether the fixed first panel is
        /// already in the tab. Panel ids built in BuildPanel share the same prefix.
        /// </summary>
        private const string MiveliaPanelId = "MIVELIA_RIBBON_TAB_MIVELIA";

        /// <summary>
        /// These are the targets of the "url:" items in LinksMenu, which the handler opens through
        /// the shell.
        /// </summary>
        public const string WebsiteUrl = "https://vendor.example";
        public const string FanpageUrl = "https://www.facebook.com/vendorpage";
        public const string YouTubeUrl = "https://youtube.com/@vendorchannel";
        /// <summary>Bộ cài MIVELIA Cowork, mở khi Cowork chưa cài.</summary>
        public const string CoworkSetupUrl =
            "https://lics.vendor.example/downloads/cowork/MIVELIA.Cowork_Setup.exe";
        /// <summary>Gốc URL bundle zip từng app MIVELIA (tên app + _Setup_Bundle.zip).</summary>
        public const string BundleDownloadBase = "https://lics.vendor.example/downloads/bundles/";

        // Panel được ghi nhận trước; ribbon chỉ được dựng ở lần Ensure() khi idle.
        static readonly List<PanelDef> _panels = new List<PanelDef>();
        /// <summary>
        /// Menu group names still waiting to be unloaded. RemoveLegacyCuix fills the list,
        /// OnIdleRemoveLegacy drains it, and the list is refilled when unloading has to be retried.
        /// </summary>
        static readonly List<string> _legacyGroups = new List<string>();

        /// <summary>
        /// IsBundleInstalled checks these folders. An app counts as installed if its bundle folder
        /// exists under any of them, and it is then left out of the uninstalled-apps menu.
        /// </summary>
        static readonly string[] _pluginRoots = new string[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "ApplicationPlugins"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "ApplicationPlugins"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VinaCAD", "ApplicationPlugins"),
        };

        /// <summary>
        /// One registered panel. Title is the dedupe key in both AddPanel and Ensure. AppCode and
        /// Vietnamese only affect the fixed first panel, and only for the first registered
        /// definition.
        /// </summary>
        sealed class PanelDef
        {
            public string Title;
            public IList<RibbonCommand> Commands;
            public string AppCode;
            public string HelpFile;
            public bool Vietnamese;
        }

        /// <summary>
        /// Records a panel and schedules a build; nothing touches the ribbon here. A later call
        /// with a title that is already registered is ignored even if its commands differ, so the
        /// first registration wins. A null vietnamese falls back to the current culture. Exceptions
        /// are logged rather than thrown.
        /// </summary>
        public static void AddPanel(string panelTitle, IList<RibbonCommand> commands,
            string appCode = null, string helpFile = null, bool? vietnamese = null)
        {
            try
            {
                lock (_panels)
                {
                    // The title comparison is ordinal and case-sensitive, so "Beam" and "beam"
                    // would both be kept.
                    if (_panels.Any(p => p.Title == panelTitle)) return;
                    _panels.Add(new PanelDef
                    {
                        Title = panelTitle,
                        Commands = commands,
                        AppCode = appCode,
                        HelpFile = helpFile,
                        Vietnamese = vietnamese ?? IsVietnameseRegion(),
                    });
                }
                // Hook subscribes the rebuild triggers only once. QueueEnsure then schedules a
                // single idle build, however many panels are added in a row.
                Hook();
                QueueEnsure();
            }
            catch (System.Exception ex) { CadHost.Log("CadRibbon.AddPanel: " + ex.Message); }
        }

        /// <summary>Tìm file trong thư mục Contents của bundle (thư mục *.bundle cha chứa
        /// assembly); null nếu không có.</summary>
        public static string BundleFile(Assembly asm, string fileName)
        {
            try
            {
                // Walks up from the assembly's folder to the nearest ancestor whose name ends in
                // .bundle. For example, an assembly in X.bundle/Contents/Win64 resolves to
                // X.bundle/Contents/fileName. A path outside any bundle, a missing file or any
                // exception yields null.
                var dir = new DirectoryInfo(Path.GetDirectoryName(asm.Location));
                while (dir != null && !dir.Name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                    dir = dir.Parent;
                if (dir == null) return null;
                string f = Path.Combine(dir.FullName, "Contents", fileName);
                return File.Exists(f) ? f : null;
            }
            catch { return null; }
        }

        /// <summary>Gỡ các menu group cũ theo tên (qua MenuGroup.Unload khi idle; chưa gỡ
        /// được thì thử lại khi có tài liệu được kích hoạt).</summary>
        public static void RemoveLegacyCuix(params string[] menuGroupNames)
        {
            // Only AutoCAD is handled, because unloading goes through its COM application object.
            if (!CadHost.IsAutoCAD || menuGroupNames == null || menuGroupNames.Length == 0) return;
            lock (_legacyGroups) _legacyGroups.AddRange(menuGroupNames);
            // Unloading is deferred to idle time. Calls made before that point only add names to
            // the pending list.
            CadHost.AddIdle(OnIdleRemoveLegacy);
        }

        static void OnIdleRemoveLegacy(object sender, EventArgs e)
        {
            // Detaches first so the handler runs once per queued request. The names are copied and
            // cleared under the lock, so names added afterwards wait for the next run.
            CadHost.RemoveIdle(OnIdleRemoveLegacy);
            string[] names;
            lock (_legacyGroups)
            {
                names = _legacyGroups.ToArray();
                _legacyGroups.Clear();
            }
            if (names.Length == 0) return;
            try
            {
                // False means the COM application or its menu groups were unavailable. The names
                // go back on the list and a retry is armed for the next document activation. True
                // does not mean every group was unloaded, because failures for single groups are
                // only logged.
                if (!UnloadMenuGroupsAcad(names))
                {
                    lock (_legacyGroups) _legacyGroups.AddRange(names);
                    RetryOnDocumentAcad();
                }
            }
            catch (System.Exception ex)
            {
                CadHost.Log("CadRibbon.RemoveLegacyCuix: " + ex.Message);
            }
        }

        /// <summary>
        /// NoInlining keeps the AutoCAD-specific types in this method from being needed when its
        /// caller is compiled. A host that never calls the method never resolves them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RetryOnDocumentAcad()
        {
            // The flag keeps only one activation handler armed, however often unloading fails. On
            // the first activation the handler removes itself, clears the flag and queues another
            // idle unload attempt.
            if (_retryHooked) return;
            _retryHooked = true;
            DocumentCollectionEventHandler h = null;
            h = delegate
            {
                Application.DocumentManager.DocumentActivated -= h;
                _retryHooked = false;
                CadHost.AddIdle(OnIdleRemoveLegacy);
            };
            Application.DocumentManager.DocumentActivated += h;
        }
        static bool _retryHooked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool UnloadMenuGroupsAcad(string[] names)
        {
            // The COM object is reached through late-bound reflection, so no interop assembly is
            // referenced. If MenuGroups cannot be read, the method returns false, which triggers a
            // retry.
            object app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            if (app == null) return false;
            object groups;
            try { groups = app.GetType().InvokeMember("MenuGroups", BindingFlags.GetProperty, null, app, null); }
            catch (TargetInvocationException) { return false; }
            if (groups == null) return false;
            foreach (string n in names)
            {
                object group;
                // Names whose Item lookup throws, such as groups that are not loaded, are skipped
                // and are not retried.
                try { group = groups.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, groups, new object[] { n }); }
                catch { continue; }
                try
                {
                    group.GetType().InvokeMember("Unload", BindingFlags.InvokeMethod, null, group, null);
                    CadHost.Log("CadRibbon: đã gỡ menu group cũ " + n);
                }
                catch (TargetInvocationException tie)
                {
                    // Reflection wraps the error thrown by Unload, so the inner message is logged
                    // when there is one.
                    CadHost.Log("CadRibbon: gỡ " + n + " lỗi: " + (tie.InnerException ?? tie).Message);
                }
            }
            return true;
        }

        static bool _hooked;
        /// <summary>
        /// Runs only once per process. In AutoCAD it also hooks workspace switches. Both triggers
        /// queue a rebuild check.
        /// </summary>
        static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Autodesk.Windows.ComponentManager.ItemInitialized += (s, e) => QueueEnsure();
            if (CadHost.IsAutoCAD) HookWorkspaceAcad();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void HookWorkspaceAcad()
        {
            Application.SystemVariableChanged += (s, e) =>
            {
                if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase)) QueueEnsure();
            };
        }

        /// <summary>
        /// The flag collapses bursts of triggers into a single idle Ensure. OnIdleEnsure clears it
        /// before calling Ensure, so a trigger that fires during the build queues another pass.
        /// </summary>
        static void QueueEnsure()
        {
            if (_ensureQueued) return;
            _ensureQueued = true;
            CadHost.AddIdle(OnIdleEnsure);
        }
        static bool _ensureQueued;

        static void OnIdleEnsure(object sender, EventArgs e)
        {
            CadHost.RemoveIdle(OnIdleEnsure);
            _ensureQueued = false;
            try { Ensure(); }
            catch (System.Exception ex) { CadHost.Log("CadRibbon.Ensure: " + ex.Message); }
        }

        /// <summary>
        /// Idempotent: the tab, the fixed first panel and each registered panel are added only when
        /// missing, so repeated passes only fill gaps. It returns early while the ribbon does not
        /// exist yet or no panel is registered, and a later trigger retries.
        /// </summary>
        static void Ensure()
        {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;
            PanelDef[] panels;
            lock (_panels) panels = _panels.ToArray();
            if (panels.Length == 0) return;

            var tab = ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
            // An existing tab with this id is reused and its title reset, so later passes never
            // add a second tab.
            if (tab == null)
            {
                tab = new RibbonTab { Title = TabTitle, Id = TabId };
                ribbon.Tabs.Add(tab);
            }
            else if (tab.Title != TabTitle)
                tab.Title = TabTitle;

            // The MIVELIA panel is always placed first. Its language and Updates command come
            // from the first registered panel.
            if (!tab.Panels.Any(p => p.Source != null && p.Source.Id == MiveliaPanelId))
                tab.Panels.Insert(0, new RibbonPanel { Source = BuildMiveliaPanel(panels[0]) });

            foreach (var d in panels)
            {
                // Registered panels are matched by title, so a panel already in the tab is never
                // rebuilt or moved.
                if (tab.Panels.Any(p => p.Source != null && p.Source.Title == d.Title)) continue;
                var panel = new RibbonPanel { Source = BuildPanel(d) };
                int pos = tab.Panels.Count;
                // Other panels are kept in case-insensitive title order, and the MIVELIA panel is
                // skipped. For example, with [MIVELIA, Beam, Slab], adding "Column" stops at Slab
                // (index 2) and inserts there. If no title sorts after it, the panel goes last.
                for (int i = 0; i < tab.Panels.Count; i++)
                {
                    var src = tab.Panels[i].Source;
                    // Sourceless panels and the fixed first panel are never chosen as the
                    // insertion point, which keeps the fixed panel in front.
                    if (src == null || src.Id == MiveliaPanelId) continue;
                    if (String.Compare(src.Title, d.Title, StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        pos = i;
                        break;
                    }
                }
                tab.Panels.Insert(pos, panel);
            }
        }

        /// <summary>
        /// Large commands become standalone buttons. Standard commands stack into row panels of up
        /// to three, separated by row breaks, and a large button closes the current row. For
        /// example, S,S,S,S,L,S gives a row of three, a row of one, the large button, then a new
        /// row of one.
        /// </summary>
        static RibbonPanelSource BuildPanel(PanelDef d)
        {
            var src = new RibbonPanelSource { Title = d.Title, Id = "MIVELIA_RIBBON_TAB_" + d.Title };
            RibbonRowPanel row = null;
            int inRow = 0;

            foreach (var c in d.Commands)
            {
                // Button ids are prefixed with this panel's id, which itself comes from the title.
                RibbonButton btn = Button(c, src.Id, d.HelpFile);

                if (c.Large)
                {
                    row = null;
                    src.Items.Add(btn);
                }
                else
                {
                    if (row == null || inRow >= 3)
                    {
                        row = new RibbonRowPanel();
                        src.Items.Add(row);
                        inRow = 0;
                    }
                    else
                    {
                        row.Items.Add(new RibbonRowBreak());
                    }
                    row.Items.Add(btn);
                    inRow++;
                }
            }
            return src;
        }

        /// <summary>
        /// Maps a RibbonCommand to a button whose parameter is the command string, handled by the
        /// shared Handler. A missing large image falls back to the small one, a missing tooltip
        /// falls back to the text, and the id uses the text when there is no command.
        /// </summary>
        static RibbonButton Button(RibbonCommand c, string idPrefix, string helpFile)
        {
            var btn = new RibbonButton
            {
                Text = c.Text,
                ShowText = true,
                Image = c.Image,
                LargeImage = c.LargeImage ?? c.Image,
                ShowImage = c.Image != null || c.LargeImage != null,
                Size = c.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = c.Large ? Orientation.Vertical : Orientation.Horizontal,
                CommandHandler = Handler.Instance,
                CommandParameter = c.Command,
                ToolTip = c.ToolTip ?? c.Text,
                Id = idPrefix + "_" + (c.Command ?? c.Text)
            };

            // The plain string tooltip is replaced by a rich one only in AutoCAD, and only when a
            // help file is given.
            if (CadHost.IsAutoCAD && !string.IsNullOrEmpty(helpFile))
                SetHelpToolTip(btn, c, helpFile);
            return btn;
        }

        /// <summary>
        /// The rich tooltip type is found by name and filled through reflection. If that type or a
        /// property is missing, the plain tooltip stays in place.
        /// </summary>
        static void SetHelpToolTip(RibbonButton btn, RibbonCommand c, string helpFile)
        {
            try
            {
                var tipType = typeof(RibbonButton).Assembly.GetType("Autodesk.Windows.RibbonToolTip");
                if (tipType == null) return;
                object tip = Activator.CreateInstance(tipType);
                Set(tip, "Title", c.Text);
                Set(tip, "Content", c.ToolTip ?? c.Text);
                // Trims spaces, then strips leading '_' and '.' characters, so "_.ABCUPDATE "
                // becomes "ABCUPDATE". Strings containing a colon are handler prefixes, not CAD
                // commands, so they get no Command link.
                string target = (c.Command ?? "").Trim().TrimStart('_', '.');
                if (target.Length > 0 && target.IndexOf(':') < 0) Set(tip, "Command", target);
                // new Uri throws for a relative path, and the catch then keeps the plain tooltip.
                Set(tip, "HelpSource", new Uri(helpFile));
                btn.ToolTip = tip;
            }
            catch (Exception ex) { CadHost.Log("CadRibbon.SetHelpToolTip: " + ex.Message); }
        }

        /// <summary>
        /// Writes only when the property exists, is writable and accepts the value's type.
        /// Mismatches are skipped silently instead of throwing.
        /// </summary>
        static void Set(object o, string prop, object value)
        {
            var p = o.GetType().GetProperty(prop);
            if (p != null && p.CanWrite && (value == null || p.PropertyType.IsInstanceOfType(value)))
                p.SetValue(o, value, null);
        }

        // ------------------------------------------------------------------ panel MIVELIA

        static RibbonPanelSource BuildMiveliaPanel(PanelDef owner)
        {
            bool vi = owner.Vietnamese;
            // T returns its first argument for Vietnamese and its second for English, based on the
            // owner's flag.
            Func<string, string, string> T = (v, e) => vi ? v : e;
            var src = new RibbonPanelSource { Title = MiveliaPanelTitle, Id = MiveliaPanelId };

            src.Items.Add(Button(new RibbonCommand
            {
                Text = "MIVELIA Cowork",
                Command = "cowork:overview",
                Large = true,
                Image = Asset("COWORK16"), LargeImage = Asset("COWORK32"),
                ToolTip = T("MIVELIA Cowork – tài khoản, bản quyền, cập nhật và hỗ trợ cho mọi app MIVELIA",
                            "MIVELIA Cowork – account, licenses, updates and support for all MIVELIA apps")
            }, MiveliaPanelId, null));
            // The three small items share one row next to the large button, separated by row
            // breaks.
            var row = new RibbonRowPanel();
            row.Items.Add(Button(new RibbonCommand
            {
                Text = T("Đăng ký", "Register"), Command = "cowork:billing",
                Image = Asset("STUB16"), LargeImage = Asset("STUB32"),
                ToolTip = T("Đăng ký / mua / dùng thử app MIVELIA (mở MIVELIA Cowork)",
                            "Register, buy or try MIVELIA apps (opens MIVELIA Cowork)")
            }, MiveliaPanelId, null));
            row.Items.Add(new RibbonRowBreak());
            // For example, AppCode "abc" yields "_ABCUPDATE", which the handler sends to the
            // command line.
            row.Items.Add(Button(new RibbonCommand
            {
                // Không có appCode: mở trang app của Cowork; có appCode: lệnh cập nhật của app.
                Text = T("Cập nhật", "Updates"),
                Command = string.IsNullOrEmpty(owner.AppCode) ? "cowork:apps"
                                                              : "_" + owner.AppCode.ToUpperInvariant() + "UPDATE",
                Image = Asset("UPD16"), LargeImage = Asset("UPD32"),
                ToolTip = T("Kiểm tra cập nhật các app MIVELIA đang dùng",
                            "Check for updates of your MIVELIA apps")
            }, MiveliaPanelId, null));
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(LinksMenu(T));
            src.Items.Add(row);

            // The apps menu is left out entirely when every listed app is installed.
            var apps = AppsMenu(T);
            if (apps != null) src.Items.Add(apps);

            return src;
        }

        /// <summary>Giới thiệu: menu website / fanpage / YouTube.</summary>
        static RibbonSplitButton LinksMenu(Func<string, string, string> T)
        {
            // A standard-size dropdown whose items carry "url:" commands for the handler.
            var menu = Menu(T("Giới thiệu", "About"), Asset("MIVELIA16"), Asset("MIVELIA32"), false,
                T("MIVELIA – Plugin Studio: website, fanpage, kênh YouTube",
                  "MIVELIA – Plugin Studio: website, fanpage, YouTube"));
            menu.Items.Add(MenuItem(T("Giới thiệu MIVELIA", "About MIVELIA"), "url:" + WebsiteUrl, Asset("MIVELIA16"), Asset("MIVELIA32")));
            menu.Items.Add(MenuItem("Website vendor.example", "url:" + WebsiteUrl, Asset("WEB16"), Asset("WEB32")));
            menu.Items.Add(MenuItem("Fanpage Plugin Studio", "url:" + FanpageUrl, Asset("FB16"), Asset("FB32")));
            menu.Items.Add(MenuItem(T("Kênh YouTube", "YouTube channel"), "url:" + YouTubeUrl, Asset("YT16"), Asset("YT32")));
            return menu;
        }

        /// <summary>Menu các app MIVELIA chưa cài trên máy (không có thư mục bundle dưới plugin
        /// root nào); null nếu không còn app nào.</summary>
        static RibbonSplitButton AppsMenu(Func<string, string, string> T)
        {
            // Each Apps entry is read by position. [0] keys the image and the "app:" command, [1]
            // and [2] are the two language labels, and [3] is the bundle folder name. Installation
            // is checked only when the panel is built, so the list changes only when the panel is
            // rebuilt.
            var listApps = CadRibbonAssets.Apps.Where(a => !IsBundleInstalled(a[3])).ToList();
            if (listApps.Count == 0) return null;

            var menu = Menu(T("App MIVELIA khác", "More MIVELIA apps"), Asset("APPS16"), Asset("APPS32"), true,
                T("App MIVELIA phổ biến chưa cài trên máy – chọn để xem / cài",
                  "Popular MIVELIA apps not installed yet – pick one to get it"));
            foreach (var a in listApps)
            {
                var img = Asset("APP_" + a[0]);
                menu.Items.Add(MenuItem(T(a[1], a[2]), "app:" + a[0], img, img));
            }
            return menu;
        }

        /// <summary>
        /// Image cache keyed by asset name. Failures are cached as null too, so each key is decoded
        /// at most once.
        /// </summary>
        static readonly Dictionary<string, ImageSource> _assets = new Dictionary<string, ImageSource>();

        /// <summary>
        /// IsSplit false makes a click open the list instead of running an item. The id comes from
        /// the display text, so it differs by language.
        /// </summary>
        static RibbonSplitButton Menu(string text, ImageSource img, ImageSource large, bool isLarge, string tip)
        {
            return new RibbonSplitButton
            {
                Text = text,
                ShowText = true,
                Image = img,
                LargeImage = large,
                ShowImage = img != null,
                Size = isLarge ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = isLarge ? Orientation.Vertical : Orientation.Horizontal,
                IsSplit = false,
                IsSynchronizedWithCurrentItem = false,
                ListStyle = RibbonSplitButtonListStyle.List,
                ToolTip = tip,
                Id = "MIVELIA_RIBBON_TAB_MIVELIA_" + text
            };
        }

        /// <summary>
        /// The id comes from the command string, and the parameter is passed to the handler on
        /// click.
        /// </summary>
        static RibbonButton MenuItem(string text, string command, ImageSource img, ImageSource large)
        {
            return new RibbonButton
            {
                Text = text,
                ShowText = true,
                Image = img,
                LargeImage = large,
                ShowImage = img != null,
                CommandHandler = Handler.Instance,
                CommandParameter = command,
                Id = "MIVELIA_RIBBON_TAB_MIVELIA_" + command
            };
        }

        /// <summary>Thư mục bundle có dưới một plugin root nào không.</summary>
        static bool IsBundleInstalled(string bundleFolder)
        {
            // An error on one root, such as an invalid path, is ignored and the next root is
            // tried.
            foreach (var root in _pluginRoots)
            {
                try { if (Directory.Exists(Path.Combine(root, bundleFolder))) return true; }
                catch { }
            }
            return false;
        }

        static bool IsVietnameseRegion()
        {
            // Either the UI culture or the formatting culture being Vietnamese is enough.
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "vi" ||
                   System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "vi";
        }

        /// <summary>Ảnh nhúng Base64 theo khóa (có cache), decode ở 96 DPI; null nếu không có
        /// hoặc lỗi.</summary>
        static ImageSource Asset(string key)
        {
            ImageSource img;
            // A cached entry is returned even when it is null, so a failed key is not decoded
            // again.
            if (_assets.TryGetValue(key, out img)) return img;
            try
            {
                var base64 = CadRibbonAssets.Get(key);
                if (base64 != null)
                {
                    var bytes = Convert.FromBase64String(base64);
                    using (var ms = new MemoryStream(bytes))
                        img = Decode(ms);
                }
            }
            catch { img = null; }
            _assets[key] = img;
            return img;
        }

        /// <summary>Decode frozen, ép DPI 96.</summary>
        static ImageSource Decode(Stream s)
        {
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole image during EndInit, which is why the callers can dispose
            // the stream right after Decode returns.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.StreamSource = s;
            bi.EndInit();
            // Freezing makes the image read-only so one instance can be shared by every button
            // that uses it.
            bi.Freeze();
            return At96Dpi(bi);
        }

        /// <summary>Nạp ảnh từ resource nhúng trong assembly theo hậu tố tên; null nếu không có.</summary>
        public static ImageSource LoadImage(Assembly asm, string resourceSuffix)
        {
            try
            {
                // Picks the first resource whose name ends with the suffix, ignoring case. For
                // example, "icon16.png" matches "Some.Namespace.Images.icon16.png". If several
                // names match, manifest order decides.
                string name = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase));
                if (name == null) return null;
                using (var s = asm.GetManifestResourceStream(name))
                    return Decode(s);
            }
            catch { return null; }
        }

        static System.Windows.Media.Imaging.BitmapSource At96Dpi(System.Windows.Media.Imaging.BitmapSource img)
        {
            // Images within 0.5 of 96 DPI on both axes pass through unchanged. Others are
            // re-created at 96 DPI with the same pixels, so a 32×32 image at 144 DPI keeps its 32
            // px size instead of showing at two thirds of it.
            if (Math.Abs(img.DpiX - 96) < 0.5 && Math.Abs(img.DpiY - 96) < 0.5) return img;
            var px = new System.Windows.Media.Imaging.FormatConvertedBitmap(img,
                System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Four bytes per BGRA pixel: 32 px wide gives a stride of 128, and 32 rows need a
            // 4096-byte buffer.
            int stride = px.PixelWidth * 4;
            byte[] buf = new byte[stride * px.PixelHeight];
            px.CopyPixels(buf, stride, 0);
            var res = System.Windows.Media.Imaging.BitmapSource.Create(
                px.PixelWidth, px.PixelHeight, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, buf, stride);
            res.Freeze();
            return res;
        }

        /// <summary>MIVELIA.Cowork.exe đã cài (ưu tiên current\, sau đó thư mục app-* mới nhất),
        /// null nếu chưa cài.</summary>
        public static string CoworkExe()
        {
            try
            {
                // Checks the fixed current folder first. Otherwise it scans app-version folders
                // newest first and, within each, tries the app subfolder before the folder itself.
                // Versions compare numerically, so app-1.10.0 is tried before app-1.2.0. Any I/O
                // error counts as not installed.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIVELIA", "Cowork");
                string cur = Path.Combine(root, "current", "MIVELIA.Cowork.exe");
                if (File.Exists(cur)) return cur;
                if (!Directory.Exists(root)) return null;
                return Directory.GetDirectories(root, "app-*").Select(d => new
                {
                    Dir = d,
                    Ver = ParseVersion(Path.GetFileName(d).Substring("app-".Length))
                }).OrderByDescending(x => x.Ver)
                  .SelectMany(x => new[] { Path.Combine(x.Dir, "app", "MIVELIA.Cowork.exe"), Path.Combine(x.Dir, "MIVELIA.Cowork.exe") })
                  .FirstOrDefault(File.Exists);
            }
            catch { return null; }
        }

        static Version ParseVersion(string s)
        {
            Version v;
            // Folder suffixes that do not parse sort as 0.0, so they are tried after normal
            // versions.
            return System.Version.TryParse(s, out v) ? v : new Version(0, 0);
        }

        /// <summary>Mở MIVELIA Cowork ở trang page; nếu chưa cài thì mở fallbackUrl (mặc định bộ
        /// cài Cowork).</summary>
        static void OpenCowork(string page, string fallbackUrl)
        {
            // If the app is installed, it starts with a --page argument. Otherwise the fallback,
            // by default the setup download, is opened through the shell.
            string exe = CoworkExe();
            if (exe != null) Start(exe, "--page " + page);
            else Start(fallbackUrl ?? CoworkSetupUrl, null);
        }

        static void Start(string file, string args)
        {
            // Launches on a pool thread so the ribbon click returns at once. With UseShellExecute,
            // a URL opens in the default browser. Failures are only logged.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var psi = new ProcessStartInfo(file) { UseShellExecute = true };
                    if (!string.IsNullOrEmpty(args)) psi.Arguments = args;
                    Process.Start(psi);
                }
                catch (Exception ex) { CadHost.Log("CadRibbon.Start " + file + ": " + ex.Message); }
            });
        }

        /// <summary>Lệnh ribbon: "url:..." mở web, "cowork:..." mở trang Cowork, "app:..." mở
        /// Cowork (hoặc bundle zip của app nếu chưa cài Cowork); còn lại gửi lệnh tới tài liệu
        /// đang mở qua SendStringToExecute.</summary>
        sealed class Handler : ICommand
        {
            /// <summary>
            /// One shared instance serves every button and menu item built here.
            /// </summary>
            public static readonly Handler Instance = new Handler();
            public event EventHandler CanExecuteChanged;
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter)
            {
                // The ribbon may pass either the clicked item or a bare string, and both are
                // reduced to the command string.
                var b = parameter as RibbonCommandItem;
                var raw = b != null ? b.CommandParameter as string : parameter as string;
                if (string.IsNullOrEmpty(raw)) return;

                // Prefixes are checked in this order with ordinal, case-sensitive matching. A
                // string matching none of them is treated as a CAD command.
                if (raw.StartsWith("url:", StringComparison.Ordinal))
                {
                    CadRibbon.Start(raw.Substring(4), null);
                    return;
                }
                if (raw.StartsWith("cowork:", StringComparison.Ordinal))
                {
                    CadRibbon.OpenCowork(raw.Substring("cowork:".Length), null);
                    return;
                }
                if (raw.StartsWith("app:", StringComparison.Ordinal))
                {
                    var bundle = raw.Substring("app:".Length);
                    // Opens the billing page when the app is installed. Otherwise the fallback is
                    // the app's bundle zip: "app:XYZ" becomes the base URL plus
                    // "XYZ_Setup_Bundle.zip".
                    CadRibbon.OpenCowork("billing", BundleDownloadBase + bundle + "_Setup_Bundle.zip");
                    return;
                }
                var doc = Application.DocumentManager.MdiActiveDocument;
                // With no active document the command is dropped.
                if (doc == null) return;
                // The trailing space acts as Enter on the command line, so the command runs rather
                // than staying typed at the prompt.
                if (!raw.EndsWith(" ")) raw += " ";
                doc.SendStringToExecute(CadHost.NormalizeCommand(raw), true, false, true);
            }
        }
    }
}

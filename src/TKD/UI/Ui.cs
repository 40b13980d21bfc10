using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MIVELIA.CadHost;
using MIVELIA.TKD.UI.Controls;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MIVELIA.TKD.UI
{
    /// <summary>Khối dựng chung của palette: trang cuộn, nhóm, dòng thông tin, thanh nút lệnh,
    /// ghi chú, chân trang, mở link / hướng dẫn và ghi ra command line.</summary>
    internal static class Ui
    {
        public static readonly Brush Back = Frozen(Color.FromRgb(34, 41, 51));
        /// <summary>Frozen: it is set into LicenseTab's sealed shared button template.</summary>
        public static readonly Brush Panel = Frozen(Color.FromRgb(46, 54, 68));
        public static readonly Brush Good = Brushes.LimeGreen;
        public static readonly Brush Bad = Brushes.OrangeRed;

        static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>Trang cuộn dọc của một tab, đặt làm nội dung của control.</summary>
        public static StackPanel Page(UserControl owner)
        {
            var page = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            owner.Background = Back;
            owner.Foreground = Brushes.White;
            owner.Content = new ScrollViewer
            {
                Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            return page;
        }

        /// <summary>Thêm một nhóm có tiêu đề (thu gọn được) vào trang và trả về nhóm đó.
        /// expanded: nhóm mở sẵn hay thu gọn.</summary>
        public static GroupProperties Group(Panel page, string icon, string title, string icon2, bool expanded = true)
        {
            var group = new GroupProperties();
            page.Children.Add(new ThinExpander
            {
                Header = new TextBlock
                {
                    Text = icon + " " + title + "  " + icon2,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                },
                Content = group,
                IsExpanded = expanded,
                Foreground = Brushes.White,
                Margin = new Thickness(4, 2, 4, 2)
            });
            return group;
        }

        /// <summary>Dòng chỉ đọc "tiêu đề | giá trị"; trả về ô chữ để cập nhật sau.</summary>
        public static TextBox Info(GroupProperties g, string title, string value)
        {
            return g.AddText(title, value, null, true).TB;
        }

        /// <summary>Một hàng nút chia đều bề ngang.</summary>
        public static void Bar(GroupProperties g, params Button[] buttons)
        {
            Grid row = g.AddGrid();
            foreach (Button b in buttons)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(b, row.ColumnDefinitions.Count - 1);
                row.Children.Add(b);
            }
        }

        /// <summary>Nút chạy lệnh trong bản vẽ hiện hành, vd. "TKDTUYEN" hoặc có kèm lựa chọn
        /// "TKDSODO Mau".</summary>
        public static Button Cmd(string text, string command, string tip, Brush fore)
        {
            return Btn(text, command + " – " + tip, () =>
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                // With no drawing open, the command is dropped, as the ribbon does.
                if (doc == null) return;
                doc.SendStringToExecute(CadHost.CadHost.NormalizeCommand("_" + command + " "), true, false, true);
            }, fore);
        }

        /// <summary>Nút chạy action; lỗi được ghi ra command line.</summary>
        public static Button Btn(string text, string tip, Action click, Brush fore)
        {
            var b = new DarkButton
            {
                Content = text,
                ToolTip = tip,
                Foreground = fore,
                Background = Back,
                BorderBrush = Panel,
                FontWeight = FontWeights.Bold,
                Height = 28,
                Margin = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            b.Click += (s, e) => { try { click(); } catch (Exception ex) { Write("\n[TKD] " + ex.Message); } };
            return b;
        }

        /// <summary>Dòng ghi chú chữ nghiêng, tự xuống dòng.</summary>
        public static void Note(GroupProperties g, string text)
        {
            g.AddGrid().Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontStyle = FontStyles.Italic,
                Foreground = Brushes.Silver,
                Margin = new Thickness(0, 4, 0, 4)
            });
        }

        /// <summary>Chân trang: tên app, lệnh mở palette và phiên bản.</summary>
        public static void Footer(Panel page)
        {
            var v = typeof(Ui).Assembly.GetName().Version;
            page.Children.Add(new DarkStatus { Foreground = Brushes.Gray, Margin = new Thickness(20, 10, 10, 10) }
                .Set("© MIVELIA", "Thiết kế đường", "TKDPAL", "v" + v.ToString(3)));
        }

        /// <summary>Mở link / file bằng shell; lỗi bỏ qua.</summary>
        public static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Mở TKD_help.html trong thư mục Contents của bundle.</summary>
        public static void OpenHelp()
        {
            string f = CadRibbon.BundleFile(typeof(Ui).Assembly, "TKD_help.html");
            if (f == null)
            {
                Write("\n[TKD] Không tìm thấy TKD_help.html trong thư mục Contents của bundle.");
                return;
            }
            Open(f);
        }

        /// <summary>Logo của app (ảnh nhúng Ribbon/TKD32.png); null nếu không nạp được.</summary>
        public static ImageSource LogoImage()
        {
            return CadRibbon.LoadImage(typeof(Ui).Assembly, "Ribbon.TKD32.png");
        }

        /// <summary>Ghi nguyên văn ra command line của bản vẽ hiện hành; không có bản vẽ thì
        /// bỏ qua.</summary>
        public static void Write(string s)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc != null) doc.Editor.WriteMessage(s);
        }
    }
}

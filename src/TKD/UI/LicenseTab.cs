/*
 * Builds the WPF license and information page for the palette. The page has a version and update
 * button, the license expiry and user fields, a product description, guide and contact links, a
 * logo with a status badge, registration and policy buttons, and a channel banner. Refresh reads
 * the license state from TkdLics and recolors the expiry text, user name, badge and register
 * button. Refresh runs at the end of construction, whenever the tab becomes visible, after the
 * re-verify button and after the register button. It reads fields assigned earlier in the
 * constructor, so those assignments must come first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;

namespace MIVELIA.TKD.UI
{
    internal sealed class LicenseTab : UserControl
    {
        const string PrivacyPolicyUrl = "https://www.cadtools.example/p/privacy-policy.html";
        const string VideoUrl = "https://youtube.com/@cadchannel";
        const string Describe = "[TKD] Thiết kế đường - Autolisp thật là đơn giản 🚗\n➕ Cắm tuyến: đỉnh, đường cong tròn + clothoid, cọc tự động 📌\n➕ Kiểm tra theo TCVN 4054 / TCVN 13592 📏\n➕ Mặt đất tự nhiên từ TIN hoặc sổ đo Excel 🗺\n➕ Đường đỏ, cong đứng, vẽ trắc dọc theo bộ băng 📈\n➕ Trắc ngang: mẫu mặt cắt, khuôn áo đường, diện tích đào/đắp ⛰\n➕ Xuất LandXML 1.2, Excel, CSV; nhập LandXML 📊\n➕ Cùng nhiều tính năng vượt trội khác\n\n✍ Chi tiết: https://cadhelp.example\n✍ Clip hướng dẫn: https://youtube.com/@cadchannel";

        /// <summary>
        /// These four controls are created once in the constructor and then only updated by
        /// Refresh.
        /// </summary>
        readonly Controls.TextBoxWithGetDist expired;
        readonly Controls.TextBoxWithGetDist userName;
        readonly Button register;
        readonly System.Windows.Shapes.Path sticker;
        /// <summary>
        /// Shared by every instance; RoundButton builds it on first use and seals it.
        /// </summary>
        static ControlTemplate roundTemplate;

        public LicenseTab()
        {
            var p = Ui.Page(this);
            var info = Ui.Group(p, "📱", "Application Informations", "🛈");
            string version = "";
            // If the installed version can't be read, the label shows just the prefix with an
            // empty version.
            try { string _v; version = MIVELIA.Updater.MiveliaUpdater.ReadInstalledVersion(GetType().Assembly, out _v); } catch { }
            Controls.Props.AddButton(info, "Phiên bản " + version, "Kiểm tra phiên bản mới (lệnh TKDUPDATE)", "Kiểm tra cập nhật")
                .Click += (s, e) => MIVELIA.Updater.MiveliaUpdater.RunCheckCommand("TKD");
            expired = Controls.Props.AddText(info, "Hạn sử dụng", "", null, true);
            expired.ShowBDist("🗘", "Xác thực lại với máy chủ bản quyền");
            // Resets TkdLics state, ignoring any error, then Refresh runs CheckAll again to show
            // the new result.
            expired.Picked += () => { try { TkdLics.Reset(); } catch { } Refresh(); };
            userName = Controls.Props.AddText(info, "User Name", "", null, true);
            // Disabled so the field only displays the licensed user name.
            userName.IsEnabled = false;

            p.Children.Add(new Border
            {
                Margin = new Thickness(20, 0, 10, 10), BorderBrush = Ui.Panel,
                BorderThickness = new Thickness(1), Padding = new Thickness(5),
                Child = new TextBlock
                {
                    Text = Describe, LineHeight = 20,
                    Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap
                }
            });

            var guide = Ui.Group(p, "🙋", "User's guide", "🧾");
            Controls.Props.AddButton(guide, "Thông tin thêm", "https://cadhelp.example", "cadhelp.example")
                .Click += (s, e) => Ui.Open("https://cadhelp.example");
            Controls.Props.AddButton(guide, "Hướng dẫn sử dụng", "TKD_help.html", "TKD__help ✨")
                .Click += (s, e) => Ui.OpenHelp();
            var vid = Controls.Props.AddButton(guide, "Video hướng dẫn", VideoUrl, "YouTUBE ▶");
            vid.Background = Brushes.Red;
            vid.Click += (s, e) => Ui.Open(VideoUrl);
            Controls.Props.AddButton(guide, "Liên hệ ✆", "Zalo / Hotline MIVELIA", "0900.00.00.00")
                .Click += (s, e) => Ui.Open("https://zalo.me/84900000000");

            // Three columns (80 for the logo, a 10 gap, the rest for buttons) and five rows
            // alternating 35 and 10. Rows 0, 2 and 4 hold buttons; rows 1 and 3 are spacing.
            var grid = new Grid { Margin = new Thickness(20) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (var h in new[] { 35.0, 10.0, 35.0, 10.0, 35.0 })
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h) });

            // Logo with the review sticker badge.
            var logoGrid = new Grid { Margin = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            var logo = Ui.LogoImage();
            if (logo != null) logoGrid.Children.Add(new Image { Source = logo, Width = 76, Height = 76 });
            // Badge shape whose Fill Refresh switches between lime green (licensed) and red
            // (unlicensed).
            sticker = new System.Windows.Shapes.Path
            {
                Fill = Brushes.Red,
                Data = Geometry.Parse("M23.236 10.913c.67.615.67 1.64 0 2.255l-.461.368a1.486 1.486 0 0 0-.42 1.722l.252.533c.335.82-.126 1.763-1.006 2.01l-.587.163a1.541 1.541 0 0 0-1.132 1.353l-.042.574c-.042.902-.88 1.558-1.803 1.394l-.587-.123a1.534 1.534 0 0 0-1.593.738l-.251.574c-.462.779-1.51 1.025-2.223.492l-.503-.328a1.606 1.606 0 0 0-1.802 0l-.503.328c-.755.533-1.803.287-2.223-.492l-.293-.533c-.293-.574-.964-.861-1.593-.78l-.587.083c-.922.164-1.761-.492-1.803-1.394l-.042-.574c-.042-.656-.461-1.189-1.09-1.353l-.587-.164c-.88-.246-1.341-1.189-1.006-2.009l.251-.533c.252-.574.084-1.27-.377-1.722l-.461-.41a1.515 1.515 0 0 1 0-2.254l.461-.37c.503-.41.671-1.106.42-1.721l-.252-.533c-.336-.82.126-1.763 1.006-2.01l.587-.163a1.541 1.541 0 0 0 1.132-1.353l.042-.574c.042-.902.88-1.558 1.803-1.394l.587.123c.629.123 1.3-.205 1.593-.738l.293-.533a1.51 1.51 0 0 1 2.222-.533l.504.328a1.606 1.606 0 0 0 1.802 0l.503-.328c.713-.492 1.761-.287 2.18.533l.294.533c.293.574.964.861 1.593.78l.587-.083c.923-.164 1.761.492 1.803 1.394l.042.574c.042.656.461 1.189 1.09 1.353l.587.164c.88.246 1.341 1.189 1.006 2.009l-.252.533c-.251.574-.083 1.27.378 1.722l.461.369Zm-5.786-1.19-2.054-2.05-4.78 4.633-1.97-1.926-2.096 2.008 1.97 1.968 2.055 2.05 2.096-2.009 4.78-4.673Z")
            };
            // The white 16×16 circle at (3,3) sits behind the badge path on a 25×25 canvas. The
            // Viewbox scales the whole canvas to 26×26 at the logo's top-right corner.
            var starCanvas = new Canvas { Width = 25, Height = 25, Effect = new System.Windows.Media.Effects.DropShadowEffect { ShadowDepth = 2, BlurRadius = 2 } };
            var whiteBack = new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Fill = Brushes.White };
            Canvas.SetLeft(whiteBack, 3); Canvas.SetTop(whiteBack, 3);
            starCanvas.Children.Add(whiteBack);
            starCanvas.Children.Add(sticker);
            logoGrid.Children.Add(new Viewbox { Child = starCanvas, Width = 26, Height = 26, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top });
            // The logo block spans all five rows of column 0.
            Grid.SetRowSpan(logoGrid, 5);
            grid.Children.Add(logoGrid);

            // Registration is launched only while the license check fails; Refresh runs either
            // way, so the label updates after the launcher returns.
            register = RoundButton("Đăng ký ngay!", Brushes.OrangeRed, () => { if (!TkdLics.CheckAll()) MiveliaRegisterLauncher.Launch("TKD", "HERE"); Refresh(); });
            Place(grid, register, 0, 2, 1);
            Place(grid, RoundButton("About us", Brushes.DodgerBlue, () => Ui.Open("http://cadtools.example")), 2, 2, 1);
            var policy = RoundButton("🔒 Privacy Policy", Brushes.DodgerBlue, () => Ui.Open(PrivacyPolicyUrl));
            policy.ToolTip = PrivacyPolicyUrl; // URL visible on hover
            // Unlike the two buttons above, the policy button spans all three columns of the
            // bottom row, under the logo column too.
            Place(grid, policy, 4, 0, 3);
            p.Children.Add(grid);

            var yt = new Grid { Margin = new Thickness(20) };
            yt.ColumnDefinitions.Add(new ColumnDefinition());
            yt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            var title = new Label
            {
                Content = "CAD Channel", FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Calibri"), FontSize = 16,
                Foreground = Brushes.White, HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center, Effect = new System.Windows.Media.Effects.DropShadowEffect()
            };
            // The label text shrinks with the available width: below 80 the shortest form, below
            // 150 the channel handle, otherwise the full name. For example, a width of 120 shows
            // "@cadchannel".
            title.SizeChanged += (s, e) => title.Content = title.ActualWidth < 80 ? "CC" : title.ActualWidth < 150 ? "@cadchannel" : "CAD Channel";
            yt.Children.Add(title);
            var btnYT = new Button
            {
                Content = " Channel ", Foreground = Brushes.White, Background = Brushes.Red, BorderBrush = null,
                Height = 28, FontWeight = FontWeights.Bold, FontSize = 16, FontFamily = new FontFamily("Calibri"),
                Margin = new Thickness(2), Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect()
            };
            // An implicit Border style in the button's own resources applies to the Border inside
            // the default Button template, giving it 7-unit rounded corners.
            var rounded = new Style(typeof(Border));
            rounded.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(7)));
            btnYT.Resources.Add(typeof(Border), rounded);
            btnYT.Click += (s, e) => Ui.Open(VideoUrl);
            Grid.SetColumn(btnYT, 1);
            yt.Children.Add(btnYT);
            p.Children.Add(yt);

            Ui.Footer(p);
            // Each time the tab is shown, the license display is read again.
            IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) Refresh(); };
            Refresh();
        }

        static void Place(Grid g, UIElement e, int row, int col, int span)
        {
            Grid.SetRow(e, row); Grid.SetColumn(e, col); Grid.SetColumnSpan(e, span);
            g.Children.Add(e);
        }

        static Button RoundButton(string text, Brush fore, Action click)
        {
            // The template parts are named "grid" and "border" so the trigger setters below can
            // target them by name.
            if (roundTemplate == null)
            {
                var grid = new FrameworkElementFactory(typeof(Grid), "grid");
                var border = new FrameworkElementFactory(typeof(Border), "border");
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
                border.SetValue(Border.BackgroundProperty, Ui.Panel);
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                content.SetValue(TextElement.FontWeightProperty, FontWeights.Bold);
                grid.AppendChild(border);
                grid.AppendChild(content);
                var t = new ControlTemplate(typeof(Button)) { VisualTree = grid };
                // On hover only the named border's background changes. When the button is
                // disabled, the whole grid drops to 0.25 opacity.
                var hot = new Trigger { Property = IsMouseOverProperty, Value = true };
                hot.Setters.Add(new Setter(Border.BackgroundProperty,
                    new SolidColorBrush(Color.FromRgb(64, 72, 89)), "border"));
                var off = new Trigger { Property = IsEnabledProperty, Value = false };
                off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.25, "grid"));
                t.Triggers.Add(hot);
                t.Triggers.Add(off);
                t.Seal();
                roundTemplate = t;
            }
            // The Foreground passed in colors the text through the ContentPresenter, since the
            // template has no brush of its own for content.
            var b = new Button { Template = roundTemplate, Content = text, Foreground = fore, Height = 30, Margin = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            b.Effect = new System.Windows.Media.Effects.DropShadowEffect { ShadowDepth = 5 };
            // Any exception from the action is written to the AutoCAD command line with a "[TKD]"
            // prefix instead of escaping the WPF click handler.
            b.Click += (s, e) => { try { click(); } catch (Exception ex) { Ui.Write("\n[TKD] " + ex.Message); } };
            return b;
        }

        void Refresh()
        {
            bool lic = false;
            // A failing check counts as unlicensed.
            try { lic = TkdLics.CheckAll(); } catch { }
            string text;
            // Three cases: unlicensed; an expiry year of 2090 or later, shown as permanent;
            // otherwise the date plus whole days left. For example, an expiry 9.6 days away shows
            // "(còn 9 ngày)". A date already passed shows 0 because of Math.Max.
            if (!lic) text = "Chưa kích hoạt (Unlicensed)";
            else if (TkdLics.EXP.Year >= 2090) text = "Vĩnh viễn";
            else text = TkdLics.EXP.ToString("dd/MM/yyyy") + " (còn " + Math.Max(0, (TkdLics.EXP - DateTime.Now).Days) + " ngày)";
            expired.TB.Text = text;
            expired.TB.Foreground = lic ? Brushes.Green : Brushes.OrangeRed;
            // The user name is cleared when unlicensed so an earlier name doesn't linger.
            userName.TB.Text = lic ? TkdLics.UserName : "";
            sticker.Fill = lic ? Brushes.LimeGreen : Brushes.Red;
            register.Content = lic ? "Đã đăng ký!" : "Đăng ký ngay!";
            register.Foreground = lic ? Brushes.LimeGreen : Brushes.OrangeRed;
        }
    }
}

/*
 * Shows the current road project of the active drawing and gives buttons for the alignment,
 * staking and ground commands. TabData.Current resolves the project through TkdService for the
 * active document's database. TabData.Show writes a status text colored good or bad. AlignmentTab
 * builds three command groups and fills its two summary fields only when the tab becomes visible.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using MIVELIA.TKD.Cad;
using MIVELIA.TKD.Core;

namespace MIVELIA.TKD.UI
{
    internal static class TabData
    {
        /// <summary>
        /// Returns null when no drawing is active or when any exception occurs, so callers only
        /// need a null check.
        /// </summary>
        public static RoadProject Current()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? null : TkdService.Current(doc.Database);
            }
            catch { return null; }
        }

        /// <summary>
        /// Green/red style is taken from Ui.Good and Ui.Bad according to ok.
        /// </summary>
        public static void Show(TextBox tb, string text, bool ok)
        {
            tb.Text = text;
            tb.Foreground = ok ? Ui.Good : Ui.Bad;
        }
    }

    /// <summary>Current alignment summary + the command buttons.</summary>
    internal sealed class AlignmentTab : UserControl
    {
        readonly TextBox name, info;
        public AlignmentTab()
        {
            var p = Ui.Page(this);
            var g = Ui.Group(p, "1.", "Tuyến hiện hành", "🚗", false);
            name = Ui.Info(g, "Tuyến", "");
            info = Ui.Info(g, "Đỉnh / chiều dài", "");
            Ui.Bar(g,
                Ui.Cmd("Tạo tuyến", "TKDTUYEN", "Chọn polyline đường sườn (đỉnh Đ1, Đ2…), lý trình đầu, R và Lct mặc định", Brushes.Lime),
                Ui.Cmd("Sửa đỉnh", "TKDDINH", "Chọn gần đỉnh để đổi R, Lct (clothoid) riêng", Brushes.Yellow),
                Ui.Btn("🗘", "Đọc lại tuyến hiện hành", Refresh, Brushes.Cyan));
            Ui.Note(g, "Tuyến lưu trong bản vẽ; sửa polyline đường sườn rồi chạy lệnh bất kỳ của TKD là tuyến tự cập nhật.");

            g = Ui.Group(p, "2.", "Cọc & yếu tố cong", "📌", false);
            Ui.Bar(g,
                Ui.Cmd("Phát sinh cọc", "TKDCOC", "Cọc Km / H / NĐ-TĐ-P-TC-NC / chi tiết theo khoảng cách", Brushes.Lime),
                Ui.Cmd("Yếu tố cong", "TKDYEUTO", "Liệt kê đỉnh, α, R, L, T, K, P và danh sách cọc", Brushes.Aquamarine));
            Ui.Bar(g, Ui.Cmd("Tiêu chuẩn TCVN", "TKDTIEUCHUAN", "Chọn TCVN 4054 / TCVN 13592 và tốc độ thiết kế để kiểm R, Lct, độ dốc", Brushes.Yellow));

            g = Ui.Group(p, "3.", "Mặt đất tự nhiên", "🗺", false);
            Ui.Bar(g,
                Ui.Cmd("Từ TIN", "TKDDIAHINH", "Chọn điểm / lưới TIN: trắc dọc tự nhiên + cọc địa hình", Brushes.Lime),
                Ui.Cmd("Giao cắt", "TKDGIAOCAT", "Cọc tại giao với đường theo layer (mương, đường ngang…)", Brushes.Orange));
            Ui.Bar(g,
                Ui.Cmd("Sổ đo: mẫu", "TKDSODO Mau", "Ghi sổ đo trắc dọc mẫu .xlsx theo cọc", Brushes.Aquamarine),
                Ui.Cmd("Sổ đo: nhập", "TKDSODO Nhap", "Nhập cao độ tự nhiên từ sổ đo .xlsx", Brushes.Magenta));
            Ui.Footer(p);
            // The summary fields stay empty until the tab is first shown, because the constructor
            // doesn't call Refresh.
            IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) Refresh(); };
        }

        void Refresh()
        {
            var proj = TabData.Current();
            // With no project, the name field shows the prompt in the bad color and the info line
            // is cleared.
            if (proj == null)
            {
                TabData.Show(name, "Chưa có tuyến (TKDTUYEN)", false);
                info.Text = "";
                return;
            }
            // The speed is appended only inside the standard part. Name "T1", Standard "TCVN
            // 4054", Vtk 60 gives "T1 – TCVN 4054 V60". An empty standard drops the speed as well.
            TabData.Show(name, proj.Name + (string.IsNullOrEmpty(proj.Standard) ? "" : " – " + proj.Standard
                + (proj.Vtk > 0 ? " V" + proj.Vtk : "")), true);
            // Curves are counted as vertices minus the two end vertices, clamped at 0: 5 vertices
            // gives "5 đỉnh, 3 đường cong". Null lists count as 0.
            int v = proj.Vertices?.Count ?? 0;
            info.Text = v + " đỉnh, " + Math.Max(0, v - 2) + " đường cong"
                + ((proj.Ground?.Count ?? 0) > 0 ? ", có mặt đất TN" : "");
        }
    }
}

using System;

namespace MIVELIA.TKD.UI
{
    /// <summary>Palette TKDPAL: tab Tuyến (AlignmentTab) và tab Bản quyền (LicenseTab). Tạo một
    /// lần, các lần sau chỉ hiện lại; mỗi tab tự làm mới khi hiện ra.</summary>
    internal static class TkdPalette
    {
        static Autodesk.AutoCAD.Windows.PaletteSet _set;

        public static void Show()
        {
            if (_set == null)
            {
                var set = new Autodesk.AutoCAD.Windows.PaletteSet("MIVELIA TKD – Thiết kế đường",
                    new Guid("4fe0abc5-5266-4f50-864b-210680c704f2"));
                set.AddVisual("Tuyến", new AlignmentTab());
                set.AddVisual("Bản quyền", new LicenseTab());
                // Kept only once both tabs are built, so a failed build is tried again next time.
                _set = set;
            }
            _set.Visible = true;
        }
    }
}

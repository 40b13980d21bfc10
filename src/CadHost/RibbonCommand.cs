using System.Windows.Media;

namespace MIVELIA.CadHost
{
    /// <summary>Dữ liệu một nút ribbon (CadRibbon dựng RibbonButton từ đây).</summary>
    public sealed class RibbonCommand
    {
        public string Text { get; set; }
        /// <summary>Macro lệnh (vd. "_TKDTUYEN ") hoặc hành động có tiền tố url:, cowork:, app:.</summary>
        public string Command { get; set; }
        public string ToolTip { get; set; }
        public bool Large { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }
}

namespace MIVELIA.CadHost
{
    /// <summary>
    /// Ảnh ribbon (PNG Base64 theo khóa) và danh mục các app MIVELIA khác. The art and the
    /// catalogue are not part of this source, so there are none: every key reads as missing
    /// (the button shows no image) and CadRibbon leaves out the "more apps" menu.
    /// </summary>
    public static class CadRibbonAssets
    {
        /// <summary>Mỗi app: {khóa, tên tiếng Việt, tên tiếng Anh, thư mục bundle}.</summary>
        public static readonly string[][] Apps = new string[0][];

        /// <summary>PNG Base64 của khóa; null nếu không có.</summary>
        public static string Get(string key)
        {
            return null;
        }
    }
}

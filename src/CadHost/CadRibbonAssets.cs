namespace MIVELIA.CadHost
{
    /// <summary>
    /// Ảnh ribbon (PNG Base64 theo khóa) và danh mục các app MIVELIA khác. The art and the
    /// catalogue are not part of this source: every key gets a blank placeholder of its size
    /// (keys end in 16 or 32) and, with no apps listed, CadRibbon leaves out the "more apps" menu.
    /// </summary>
    public static class CadRibbonAssets
    {
        /// <summary>Mỗi app: {khóa, tên tiếng Việt, tên tiếng Anh, thư mục bundle}.</summary>
        public static readonly string[][] Apps = new string[0][];

        const string Blank16 = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAEklEQVR42mNgGAWjYBSMAggAAAQQAAGvRYgsAAAAAElFTkSuQmCC";
        const string Blank32 = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAGklEQVR42u3BAQEAAACCIP+vbkhAAQAAAO8GECAAAcm1w7EAAAAASUVORK5CYII=";

        /// <summary>PNG Base64 của khóa: ảnh trống cỡ 32 cho khóa ...32, còn lại cỡ 16.</summary>
        public static string Get(string key)
        {
            return key != null && key.EndsWith("32") ? Blank32 : Blank16;
        }
    }
}

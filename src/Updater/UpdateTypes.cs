using System.Globalization;

namespace MIVELIA.Updater
{
    /// <summary>Mục `updater` trong manifest: bản MIVELIAUpdater.exe trên server.</summary>
    public sealed class UpdaterTool
    {
        public string Version;
        public string Url;
        public string Sha256;
        public long Size;
    }

    /// <summary>Một bản cập nhật có sẵn cho một plugin đang chạy.</summary>
    public sealed class AvailableUpdate
    {
        public string AppCode;
        public string DisplayName;
        public string CurrentVersion;
        public string BundleDir;
        public UpdateEntry Latest;
        public bool Mandatory;
    }

    /// <summary>Ngôn ngữ thông báo của bộ cập nhật: true = tiếng Việt.</summary>
    public static class UpdaterLang
    {
        public static bool Vie = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "vi";
    }
}

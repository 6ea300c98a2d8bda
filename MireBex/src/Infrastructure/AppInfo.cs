using System;

namespace MireBex.Infrastructure
{
    /// <summary>What the program says about itself: version, copyright, update files.</summary>
    public static class AppInfo
    {
        public static string Version => typeof(AppInfo).Assembly.GetName().Version.ToString(3);

        public static string Copyright => "© " + DateTime.Now.Year + " Sample Software Ltd.";

        /// <summary>Name of the update manifest on the download server.</summary>
        public const string UpdateFile = "elmeren-update.json";

        public static string Architecture => Environment.Is64BitProcess ? "x64" : "x86";

        public static string InstallerUrl(string version) =>
            "https://download.vendor.example/ElmeRen-" + version + "-" + Architecture + ".exe";
    }
}

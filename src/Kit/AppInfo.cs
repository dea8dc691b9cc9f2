using System;
using System.IO;

namespace LanmeLio.Kit
{
    /// <summary>The running app's name, id and version, set once at the start of Main.</summary>
    public static class AppInfo
    {
        const string Site = "https://lanmelio.com";

        public static void Init(string productName, string appId, string version)
        {
            ProductName = productName;
            AppId = appId;
            Version = version;
        }

        public static string ProductName { get; private set; }
        /// <summary>Short id such as "extender": names the data folder and the captures.</summary>
        public static string AppId { get; private set; }
        public static string Version { get; private set; }

        /// <summary>The app's own folder: LanmeLio\&lt;app id&gt; in the local application data folder.</summary>
        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", AppId ?? "app"); }
        }

        /// <summary>An absolute address on the maker's site for a path such as "/apps".</summary>
        public static string SiteUrl(string path) { return Site + path; }
    }
}

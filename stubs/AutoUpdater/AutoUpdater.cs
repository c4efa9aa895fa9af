// Stand-in for the AutoUpdater.NET library, which NuGet does not serve here: only what the tray
// calls. Start reads the update feed (<item><version/><url/></item>); when its version is newer
// than InstalledVersion it asks whether to download, and opens the download url on yes. A feed
// that cannot be read throws to the caller.
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static Version InstalledVersion { get; set; }

        public static void Start(string url)
        {
            var feed = new XmlDocument();
            feed.Load(url);

            var version = new Version(feed.SelectSingleNode("item/version").InnerText.Trim());
            string download_url = feed.SelectSingleNode("item/url").InnerText.Trim();

            if (version > InstalledVersion
                && MessageBox.Show($"Version {version} is available; you have {InstalledVersion}. Download it now?",
                    "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                Process.Start(download_url);
            }
        }
    }
}

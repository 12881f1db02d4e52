using System.Collections.Generic;

namespace ZoVLauncher
{
    public class ManifestResult
    {
        public bool Online { get; set; }
        public string LauncherVersion { get; set; }
        public List<GameBuildInfo> Builds { get; set; }
        public List<GameNewsItem> News { get; set; }
    }

    public class GameBuildInfo
    {
        public string Channel { get; set; }
        public string Version { get; set; }
        public string Title { get; set; }
        public string DownloadUrl { get; set; }
        public string InstallerUrl { get; set; }
        public string Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public string ExeRelPath { get; set; }
        public string Changelog { get; set; }
    }

    public class GameNewsItem
    {
        public string Date { get; set; }
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
    }

    public class ActivationResult
    {
        public bool Ok { get; set; }
        public bool OfflineFallback { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string Key { get; set; }
        public string Certificate { get; set; }
        public string Role { get; set; }
    }
}

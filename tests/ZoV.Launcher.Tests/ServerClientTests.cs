using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZoVLauncher.Tests
{
    // Runs ServerClient against the stand-in game server on 127.0.0.1, serving a temporary folder.
    public class ServerClientTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "zov-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _baseUrl = "http://127.0.0.1:" + FreePort();
        private readonly GameServer _server;

        public ServerClientTests()
        {
            Directory.CreateDirectory(_root);
            _server = new GameServer(_baseUrl, _root);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_root, true);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string SavedLicense()
        {
            string file = Path.Combine(LauncherCryptoTests.LicenseDir, "license.json");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        private static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        [Fact]
        public async Task ManifestGivesBuildsAndNews()
        {
            File.WriteAllText(Path.Combine(_root, "manifest.json"), @"{
  ""launcher"": { ""version"": ""1.2.0"" },
  ""builds"": [
    { ""channel"": ""zbt"", ""version"": ""0.7.5"", ""title"": ""ЗБТ"", ""download_url"": ""http://h/zbt.zip"", ""installer_url"": ""http://h/zbt.exe"",
      ""sha256"": ""ab12"", ""size_bytes"": 5368709120, ""exe_rel_path"": ""bin/ZoV.exe"", ""changelog"": ""Карта 80 км²"" },
    { ""channel"": ""obt"", ""version"": ""0.8.0"", ""title"": ""ОБТ"" }
  ],
  ""news"": [
    { ""date"": ""2026-12-01"", ""tag"": ""ЗБТ"", ""title"": ""Старт ЗБТ"", ""body"": ""Открыт доступ."" },
    { ""date"": ""2026-12-05"", ""tag"": ""Патч"", ""title"": ""Патч 0.7.5"", ""body"": ""Исправления."" }
  ]
}");
            var manifest = await new ServerClient(_baseUrl).FetchManifestAsync();

            Assert.True(manifest.Online);
            Assert.Equal("1.2.0", manifest.LauncherVersion);
            Assert.Equal(2, manifest.Builds.Count);
            var zbt = manifest.Builds[0];
            Assert.Equal(new object[] { "zbt", "0.7.5", "ЗБТ", "http://h/zbt.zip", "http://h/zbt.exe", "ab12", 5368709120L, "bin/ZoV.exe", "Карта 80 км²" },
                new object[] { zbt.Channel, zbt.Version, zbt.Title, zbt.DownloadUrl, zbt.InstallerUrl, zbt.Sha256, zbt.SizeBytes, zbt.ExeRelPath, zbt.Changelog });
            Assert.Equal("ZoV.exe", manifest.Builds[1].ExeRelPath);
            Assert.Equal(new[] { "2026-12-01|ЗБТ|Старт ЗБТ|Открыт доступ.", "2026-12-05|Патч|Патч 0.7.5|Исправления." },
                manifest.News.Select(n => n.Date + "|" + n.Tag + "|" + n.Title + "|" + n.Body));
        }

        [Fact]
        public async Task ManifestWithServerDownIsOffline()
        {
            var manifest = await new ServerClient("http://127.0.0.1:" + FreePort()).FetchManifestAsync();
            Assert.False(manifest.Online);
            Assert.Empty(manifest.Builds);
            Assert.Empty(manifest.News);
        }

        [Fact]
        public async Task ActivationIsRefusedByServerAndNothingIsSaved()
        {
            string before = SavedLicense();
            var result = await new ServerClient(_baseUrl).ActivateKeyAsync(LauncherCryptoTests.BadChecksumKey, LauncherCrypto.GetMachineHwid());

            Assert.False(result.Ok);
            Assert.False(result.OfflineFallback);
            Assert.Equal("KEY_REJECTED", result.Code);
            Assert.Equal("Ключ отклонён сервером лицензий.", result.Message);
            Assert.Equal(before, SavedLicense());
        }

        [Fact]
        public async Task OfflineFallbackRefusesKeyFailingChecksum()
        {
            string before = SavedLicense();
            var result = await new ServerClient("http://127.0.0.1:" + FreePort()).ActivateKeyAsync(LauncherCryptoTests.BadChecksumKey, LauncherCrypto.GetMachineHwid());

            Assert.False(result.Ok);
            Assert.True(result.OfflineFallback);
            Assert.Equal("INVALID_KEY", result.Code);
            Assert.Equal(before, SavedLicense());
        }

        [Fact]
        public async Task VerificationIsRefusedByServer()
        {
            var result = await new ServerClient(_baseUrl).VerifySavedLicenseAsync(LauncherCryptoTests.BadChecksumKey, LauncherCrypto.GetMachineHwid());

            Assert.False(result.Ok);
            Assert.False(result.OfflineFallback);
            Assert.Equal("Сервер лицензий не подтвердил ключ. Требуется повторная активация ключа.", result.Message);
        }

        [Fact]
        public async Task DownloadIsWholeResumesAndChecksSha256()
        {
            var build = new byte[300000];
            new Random(7).NextBytes(build);
            string sha = Sha256Hex(build);
            string served = Path.Combine(_root, "ZoV-Build.zip");
            File.WriteAllBytes(served, build);
            string url = _baseUrl + "/ZoV-Build.zip";
            var client = new ServerClient(_baseUrl);

            string whole = Path.Combine(_root, "whole.zip");
            await client.DownloadFileWithResumeAsync(url, whole, sha, null, CancellationToken.None);
            Assert.Equal(build, File.ReadAllBytes(whole));

            // The .part holds the first 100000 bytes; the server's copy has them zeroed,
            // so only a download resumed by Range gives the build back.
            string resumed = Path.Combine(_root, "resumed.zip");
            File.WriteAllBytes(resumed + ".part", build.Take(100000).ToArray());
            File.WriteAllBytes(served, new byte[100000].Concat(build.Skip(100000)).ToArray());
            await client.DownloadFileWithResumeAsync(url, resumed, sha, null, CancellationToken.None);
            Assert.Equal(build, File.ReadAllBytes(resumed));

            string broken = Path.Combine(_root, "broken.zip");
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadFileWithResumeAsync(url, broken, sha, null, CancellationToken.None));
            Assert.False(File.Exists(broken));

            // After a failed check the next try starts over and gets the build.
            File.WriteAllBytes(served, build);
            await client.DownloadFileWithResumeAsync(url, broken, sha, null, CancellationToken.None);
            Assert.Equal(build, File.ReadAllBytes(broken));
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZoVLauncher
{
    public class ServerClient
    {
        public const string DefaultServerBase = "https://api.launcher.example";
        
        public string BaseUrl { get; private set; }
        private readonly HttpClient _http;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public ServerClient(string baseUrl = DefaultServerBase)
        {
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            BaseUrl = baseUrl.TrimEnd('/');
            _http = new HttpClient();
            _http.Timeout = TimeSpan.FromSeconds(15);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZoV-Launcher/1.0");
        }

        private static string GetStr(Dictionary<string, object> d, string key, string def = "")
        {
            if (d != null && d.ContainsKey(key) && d[key] != null)
            {
                return Convert.ToString(d[key]);
            }
            return def;
        }

        private static long GetLong(Dictionary<string, object> d, string key, long def = 0)
        {
            try
            {
                if (d != null && d.ContainsKey(key) && d[key] != null)
                {
                    return Convert.ToInt64(d[key]);
                }
            }
            catch { }
            return def;
        }

        public async Task<ManifestResult> FetchManifestAsync()
        {
            var res = new ManifestResult { Online = false, LauncherVersion = "1.0.0", Builds = new List<GameBuildInfo>(), News = new List<GameNewsItem>() };
            try
            {
                string text = await _http.GetStringAsync(BaseUrl + "/api/game/manifest");
                var data = _json.Deserialize<Dictionary<string, object>>(text);
                res.Online = true;

                if (data.ContainsKey("launcher") && data["launcher"] is Dictionary<string, object> l)
                {
                    res.LauncherVersion = GetStr(l, "version", "1.0.0");
                }

                if (data.ContainsKey("builds") && data["builds"] is ArrayList builds)
                {
                    foreach (var b in builds)
                    {
                        if (b is Dictionary<string, object> bd)
                        {
                            res.Builds.Add(new GameBuildInfo
                            {
                                Channel = GetStr(bd, "channel"),
                                Version = GetStr(bd, "version"),
                                Title = GetStr(bd, "title"),
                                DownloadUrl = GetStr(bd, "download_url"),
                                InstallerUrl = GetStr(bd, "installer_url"),
                                Sha256 = GetStr(bd, "sha256"),
                                SizeBytes = GetLong(bd, "size_bytes"),
                                ExeRelPath = GetStr(bd, "exe_rel_path", "ZoV.exe"),
                                Changelog = GetStr(bd, "changelog")
                            });
                        }
                    }
                }

                if (data.ContainsKey("news") && data["news"] is ArrayList news)
                {
                    foreach (var n in news)
                    {
                        if (n is Dictionary<string, object> nd)
                        {
                            res.News.Add(new GameNewsItem
                            {
                                Date = GetStr(nd, "date"),
                                Tag = GetStr(nd, "tag"),
                                Title = GetStr(nd, "title"),
                                Body = GetStr(nd, "body")
                            });
                        }
                    }
                }
            }
            catch
            {
                res.Online = false;
            }
            return res;
        }

        public async Task<ActivationResult> ActivateKeyAsync(string rawKey, string hwid)
        {
            string cleanKey = (rawKey ?? "").Trim().ToUpperInvariant();
            var reqBody = new Dictionary<string, object>
            {
                { "key", cleanKey },
                { "hwid", LauncherCrypto.NormalizeHwid(hwid) },
                { "machine_name", Environment.MachineName },
                { "game_version", "launcher-1.0.0" }
            };

            string payload = _json.Serialize(reqBody);

            try
            {
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(BaseUrl + "/api/game/activate", content);
                var responseText = await response.Content.ReadAsStringAsync();

                if ((int)response.StatusCode >= 500)
                {
                    return OfflineActivateFallback(cleanKey, hwid);
                }

                var respData = _json.Deserialize<Dictionary<string, object>>(responseText);

                if (response.IsSuccessStatusCode)
                {
                    bool ok = respData != null && respData.ContainsKey("ok") && Convert.ToBoolean(respData["ok"]);
                    if (ok)
                    {
                        string cert = GetStr(respData, "certificate");
                        string role = GetStr(respData, "role", "LIFETIME");
                        LauncherCrypto.SaveLicenseFiles(cleanKey, hwid, cert, role);
                        return new ActivationResult
                        {
                            Ok = true,
                            OfflineFallback = false,
                            Code = GetStr(respData, "code", "ACTIVATED"),
                            Message = GetStr(respData, "message", "Лицензия успешно активирована!"),
                            Key = cleanKey,
                            Certificate = cert,
                            Role = role
                        };
                    }
                }
                return new ActivationResult
                {
                    Ok = false,
                    Code = GetStr(respData, "code", "ERROR"),
                    Message = GetStr(respData, "detail", "Не удалось активировать ключ.")
                };
            }
            catch
            {
                return OfflineActivateFallback(cleanKey, hwid);
            }
        }

        private ActivationResult OfflineActivateFallback(string cleanKey, string hwid)
        {
            string role;
            if (LauncherCrypto.VerifyKeyFormat(cleanKey, out role))
            {
                string signature = LauncherCrypto.SignActivationCertificate(cleanKey, hwid);
                LauncherCrypto.SaveLicenseFiles(cleanKey, hwid, signature, role);
                return new ActivationResult
                {
                    Ok = true,
                    OfflineFallback = true,
                    Code = "OFFLINE_FALLBACK",
                    Message = "Сервер обновляется — выполнена резервная офлайн-активация HMAC! Лицензия сохранена на ПК.",
                    Key = cleanKey,
                    Certificate = signature,
                    Role = role
                };
            }
            return new ActivationResult
            {
                Ok = false,
                OfflineFallback = true,
                Code = "INVALID_KEY",
                Message = "Сервер временно недоступен, а ключ не прошёл локальную проверку контрольной суммы."
            };
        }

        public async Task<ActivationResult> VerifySavedLicenseAsync(string key, string hwid)
        {
            var reqBody = new Dictionary<string, object>
            {
                { "key", key },
                { "hwid", LauncherCrypto.NormalizeHwid(hwid) },
                { "machine_name", Environment.MachineName },
                { "game_version", "launcher-1.0.0" }
            };

            try
            {
                string payload = _json.Serialize(reqBody);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(BaseUrl + "/api/game/verify", content);
                
                if ((int)response.StatusCode >= 500)
                {
                    return new ActivationResult { Ok = true, OfflineFallback = true };
                }

                var responseText = await response.Content.ReadAsStringAsync();
                var respData = _json.Deserialize<Dictionary<string, object>>(responseText);
                bool valid = respData != null && respData.ContainsKey("valid") && Convert.ToBoolean(respData["valid"]);

                if (response.IsSuccessStatusCode && valid)
                {
                    return new ActivationResult { Ok = true, Code = GetStr(respData, "code", "ACTIVE") };
                }
                return new ActivationResult
                {
                    Ok = false,
                    Code = GetStr(respData, "code", "VERIFY_FAILED"),
                    Message = GetStr(respData, "detail", "Требуется повторная активация ключа.")
                };
            }
            catch
            {
                return new ActivationResult { Ok = true, OfflineFallback = true };
            }
        }

        public async Task DownloadFileWithResumeAsync(string url, string destinationPath, string expectedSha256, Action<long, long, double> onProgress, CancellationToken ct)
        {
            string partPath = destinationPath + ".part";
            long startPosition = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(30);
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (startPosition > 0)
                    {
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(startPosition, null);
                    }

                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        bool isPartial = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                        if (!isPartial && startPosition > 0)
                        {
                            startPosition = 0; 
                        }
                        
                        response.EnsureSuccessStatusCode();

                        long? contentLength = response.Content.Headers.ContentLength;
                        long totalSize = contentLength.HasValue ? (isPartial ? startPosition + contentLength.Value : contentLength.Value) : 0;

                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(partPath, isPartial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            byte[] buffer = new byte[81920];
                            long currentTotal = startPosition;
                            long bytesSinceLastCalc = 0;
                            DateTime lastTime = DateTime.UtcNow;
                            int read;

                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read, ct);
                                currentTotal += read;
                                bytesSinceLastCalc += read;

                                double elapsed = (DateTime.UtcNow - lastTime).TotalSeconds;
                                if (elapsed >= 0.25 || (totalSize > 0 && currentTotal >= totalSize))
                                {
                                    double speedMbps = elapsed > 0 ? (bytesSinceLastCalc / 1048576.0) / elapsed : 0;
                                    if (onProgress != null) onProgress(currentTotal, totalSize, speedMbps);
                                    bytesSinceLastCalc = 0;
                                    lastTime = DateTime.UtcNow;
                                }
                            }
                        }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                string computedHash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(partPath))
                {
                    computedHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }

                if (!string.Equals(computedHash, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    File.Delete(partPath);
                    throw new InvalidOperationException("Контрольная сумма SHA-256 не совпала! Файл повреждён.");
                }
            }

            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }
            File.Move(partPath, destinationPath);
        }
    }
}

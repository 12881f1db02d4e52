using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZoVLauncher
{
    public static class LauncherCrypto
    {
        private static readonly byte[] HmacSecret = Encoding.UTF8.GetBytes("ZoV-Launcher-Offline-HMAC-v1");
        private static readonly Regex KeyPattern = new Regex(@"^(ZOV-BETA-[A-Z0-9]{4}-[A-Z0-9]{4})-([A-Z0-9]{4})$");

        private static string LicenseDir()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "ZoV");
        }

        private static string Hmac(string text)
        {
            using (var hmac = new HMACSHA256(HmacSecret))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        public static string GetMachineHwid()
        {
            var ids = new StringBuilder();
            try
            {
                foreach (var query in new[] { "Win32_Processor.ProcessorId", "Win32_BaseBoard.SerialNumber", "Win32_BIOS.SerialNumber" })
                {
                    string[] parts = query.Split('.');
                    using (var searcher = new ManagementObjectSearcher("SELECT " + parts[1] + " FROM " + parts[0]))
                    {
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            ids.Append(Convert.ToString(mo[parts[1]])).Append('|');
                        }
                    }
                }
            }
            catch
            {
                // No WMI (e.g. Mono): fall back to what .NET knows of the machine
                ids.Clear();
                ids.Append(Environment.MachineName).Append('|').Append(Environment.ProcessorCount).Append('|').Append(Environment.OSVersion.Platform);
            }

            string hex;
            using (var sha = SHA256.Create())
            {
                hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ids.ToString()))).Replace("-", "");
            }
            return NormalizeHwid(string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4)));
        }

        public static string NormalizeHwid(string hwid)
        {
            return Regex.Replace(hwid ?? "", @"\s+", "").ToUpperInvariant();
        }

        public static bool VerifyKeyFormat(string key, out string role)
        {
            role = null;
            var m = KeyPattern.Match((key ?? "").Trim().ToUpperInvariant());
            if (!m.Success || Hmac(m.Groups[1].Value).Substring(0, 4) != m.Groups[2].Value)
            {
                return false;
            }
            role = "LIFETIME";
            return true;
        }

        public static string SignActivationCertificate(string key, string hwid)
        {
            return Hmac(key + "|" + NormalizeHwid(hwid));
        }

        public static void SaveLicenseFiles(string key, string hwid, string cert, string role)
        {
            string dir = LicenseDir();
            Directory.CreateDirectory(dir);
            var data = new Dictionary<string, string>
            {
                { "key", key },
                { "hwid", NormalizeHwid(hwid) },
                { "certificate", cert },
                { "role", role },
                { "exp", "never" }
            };
            string json = new JavaScriptSerializer().Serialize(data);
            File.WriteAllText(Path.Combine(dir, "license.json"), json);
            File.WriteAllText(Path.Combine(dir, "license.sig"), Hmac(json));
        }

        public static bool TryLoadSavedLicense(string hwid, out string key, out string exp, out string msg)
        {
            key = null;
            exp = null;
            msg = null;
            try
            {
                string dir = LicenseDir();
                string json = File.ReadAllText(Path.Combine(dir, "license.json"));
                string seal = File.ReadAllText(Path.Combine(dir, "license.sig")).Trim();
                if (Hmac(json) != seal) return false;

                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
                if (data["hwid"] != NormalizeHwid(hwid)) return false;

                key = data["key"];
                exp = data["exp"];
                msg = data["role"];
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

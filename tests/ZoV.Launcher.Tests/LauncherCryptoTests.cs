using System;
using System.IO;
using Xunit;

// Both test classes touch the licence files in LocalApplicationData\ZoV.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZoVLauncher.Tests
{
    public class LauncherCryptoTests
    {
        // Well-formed, but its last group is not the checksum of the rest.
        internal const string BadChecksumKey = "ZOV-BETA-AAAA-BBBB-0000";

        internal static readonly string LicenseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZoV");

        [Fact]
        public void MachineHwidIsStableAndNormalized()
        {
            string hwid = LauncherCrypto.GetMachineHwid();
            Assert.False(string.IsNullOrEmpty(hwid));
            Assert.Equal(hwid, LauncherCrypto.GetMachineHwid());
            Assert.Equal(hwid, LauncherCrypto.NormalizeHwid(hwid));
        }

        [Theory]
        [InlineData("")]
        [InlineData("ZOV-ALPHA-1234-5678")]
        [InlineData(BadChecksumKey)]
        public void KeyCheckRefuses(string key)
        {
            string role;
            Assert.False(LauncherCrypto.VerifyKeyFormat(key, out role));
        }

        [Fact]
        public void CertificateIsBoundToNormalizedHwid()
        {
            string cert = LauncherCrypto.SignActivationCertificate(BadChecksumKey, "ABCD-1234-EF56-7890");
            Assert.NotEqual(cert, LauncherCrypto.SignActivationCertificate(BadChecksumKey, "ABCD-1234-EF56-7891"));
            Assert.Equal(cert, LauncherCrypto.SignActivationCertificate(BadChecksumKey, "  abcd-1234-ef56-7890 "));
        }

        [Fact]
        public void SavedLicenseIsRefusedForAnotherHwidOrWhenEdited()
        {
            try
            {
                LauncherCrypto.SaveLicenseFiles(BadChecksumKey, "AAAA-1111-AAAA-1111", "CERT", "LIFETIME");
                string key, exp, msg;
                Assert.False(LauncherCrypto.TryLoadSavedLicense("BBBB-2222-BBBB-2222", out key, out exp, out msg));

                string file = Path.Combine(LicenseDir, "license.json");
                File.WriteAllText(file, File.ReadAllText(file).Replace("LIFETIME", "owner_master"));
                Assert.False(LauncherCrypto.TryLoadSavedLicense("AAAA-1111-AAAA-1111", out key, out exp, out msg));
            }
            finally
            {
                File.Delete(Path.Combine(LicenseDir, "license.json"));
                File.Delete(Path.Combine(LicenseDir, "license.sig"));
            }
        }
    }
}

/*
 * Checks the two helpers directly: AES encryption against a fixed Base64 result and its round trip
 * back to the text, and registry reads that fall back to a default.
 */
using Microsoft.Win32;
using Xunit;

namespace PubLPApi.Tests
{
    public class HelperTests
    {
        [Fact]
        public void AesEncryptGivesKnownBase64AndDecryptGivesTextBack()
        {
            const string key = "0123456789abcdef0123456789abcdef";
            string enc = AESHelper.Encrypt("标签打印Label001", key);

            // A fixed expected string holds only if encryption is deterministic for a given key
            // and text.
            Assert.Equal("9ADdLj/ZKVW4exkEr9F3AsblTylz768EpGKT6m9NvLE=", enc);
            Assert.Equal("标签打印Label001", AESHelper.Decrypt(enc, key));
        }

        [Fact]
        public void RegistryValueIsReadAndMissingKeyOrValueGivesDefault()
        {
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\PubLPApiTests\\Reg").SetValue("Path", "/tmp/labels");

            Assert.Equal("/tmp/labels", RegistryHelper.GetRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\PubLPApiTests\\Reg", "Path", "C:"));
            // A missing value under an existing key and a missing key both give the default that
            // was passed in.
            Assert.Equal("C:", RegistryHelper.GetRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\PubLPApiTests\\Reg", "Other", "C:"));
            Assert.Equal("C:", RegistryHelper.GetRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\PubLPApiTests\\None", "Path", "C:"));
        }
    }
}

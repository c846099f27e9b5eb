/*
 * Runs Program.Main end to end against a JSON settings file in a temporary directory. The
 * arguments are the source path or handle, comma-separated field paths, the target path and,
 * optionally, section names. Exit code 0 means success and 1 means failure. Two private static
 * methods are called through reflection and their output is decrypted with a fresh RSA key pair,
 * which checks the RSA-OAEP-SHA256 and AES-CBC scheme.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CipherJSON.Tests
{
    public class SettingsEncoderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory, and
        /// Dispose deletes it with everything in it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Covers a nested value, a top-level value and a whole section.
        /// </summary>
        private readonly JObject _source =
            JObject.Parse(@"{""Db"": {""Host"": ""h"", ""Password"": ""pw""}, ""ApiKey"": ""k"", ""Secrets"": {""A"": 1}}");

        private string Target => Path.Combine(_dir, "target.json");

        public void Dispose() => Directory.Delete(_dir, true);

        private string WriteSource()
        {
            var path = Path.Combine(_dir, "settings.json");
            File.WriteAllText(path, _source.ToString());
            return path;
        }

        [Fact]
        public void EncryptsChosenValues()
        {
            // "Nothing.Here" does not exist in the source, and the run must still succeed.
            Assert.Equal(0, Program.Main(new[] { WriteSource(), "Db.Password,ApiKey,Nothing.Here", Target }));
            var result = JObject.Parse(File.ReadAllText(Target));
            // Only the length is checked, because the encrypted value can't be predicted here.
            Assert.Equal(256, Convert.FromBase64String((string)result["Db"]["Password"]).Length);
            Assert.Equal(256, Convert.FromBase64String((string)result["ApiKey"]).Length);
            // Putting the plain values back and comparing deeply shows that nothing else changed
            // and no property was added.
            result["Db"]["Password"] = "pw";
            result["ApiKey"] = "k";
            Assert.True(JToken.DeepEquals(_source, result));
        }

        [Fact]
        public void ReplacesChosenSections()
        {
            Assert.Equal(0, Program.Main(new[] { WriteSource(), "Nothing", Target, "Secrets" }));
            var section = (JObject)JObject.Parse(File.ReadAllText(Target))["Secrets"];
            // Names are sorted, so the order of the properties doesn't matter.
            Assert.Equal(new[] { "Data", "Hash", "IV", "Key" }, section.Properties().Select(p => p.Name).OrderBy(n => n));
            // The hash is uppercase hex MD5 of the section's JSON as JToken.ToString formats it.
            var md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(_source["Secrets"].ToString())));
            Assert.Equal(md5, (string)section["Hash"]);
        }

        [Fact]
        public void ReadsFromOpenHandle()
        {
            using var handle = File.OpenHandle(WriteSource());
            // The OS handle number is passed as a decimal string, and the handle stays open for
            // the call.
            Assert.Equal(0, Program.Main(new[] { handle.DangerousGetHandle().ToString(), "ApiKey", Target }));
            Assert.Equal("h", (string)JObject.Parse(File.ReadAllText(Target))["Db"]["Host"]);
        }

        [Fact]
        public void FailsOnMistakes()
        {
            // A missing target argument and a missing source file both return 1.
            Assert.Equal(1, Program.Main(new[] { WriteSource(), "ApiKey" }));
            Assert.Equal(1, Program.Main(new[] { Path.Combine(_dir, "missing.json"), "ApiKey", Target }));
            Assert.False(File.Exists(Target));
        }

        [Fact]
        public void EncryptedOutputDecryptsWithPrivateKey()
        {
            using var rsa = RSA.Create(2048);
            var publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            var password = (string)CallPrivate("EncryptPassword", "secret", publicKey);
            Assert.Equal("secret", Encoding.UTF8.GetString(
                rsa.Decrypt(Convert.FromBase64String(password), RSAEncryptionPadding.OaepSHA256)));

            var crypted = CallPrivate("EncryptBigSection", "{\"A\": 1}", publicKey);
            // Reads a base64 string property by name from the returned object.
            byte[] Field(string name) =>
                Convert.FromBase64String((string)crypted.GetType().GetProperty(name).GetValue(crypted));
            using var aes = Aes.Create();
            // Key and IV are each RSA-encrypted, and Data is decrypted with AES-CBC.
            aes.Key = rsa.Decrypt(Field("Key"), RSAEncryptionPadding.OaepSHA256);
            var iv = rsa.Decrypt(Field("IV"), RSAEncryptionPadding.OaepSHA256);
            Assert.Equal("{\"A\": 1}", Encoding.UTF8.GetString(aes.DecryptCbc(Field("Data"), iv)));
        }

        private static object CallPrivate(string name, params object[] args) =>
            typeof(SettingsEncoder).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }
}

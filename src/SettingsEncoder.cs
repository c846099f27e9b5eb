/*
 * Encrypts chosen values in a JSON settings document and writes the result to a new file.
 * ReadAndEncode parses the arguments, loads the JSON from an inherited handle or a path, and
 * replaces each listed small value with RSA-OAEP ciphertext. It then replaces each listed large
 * section with an AES-encrypted envelope whose key and IV are RSA-encrypted. Finally it writes the
 * indented document and returns 0, or 1 on bad arguments or any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CipherJSON
{
    public class SettingsEncoder
    {
        /// <summary>
        /// Base64 SubjectPublicKeyInfo, imported afresh by every encryption call.
        /// </summary>
        private const string PUBLICKEYSTR = @"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAw8pCniY75/ujTx4VJGh2YiZBt3MP9JnINRFxwgqz9L7qVGinItjpYIIrXqiH1gc9uMLEeNI69m0/vbnUiaXrgpZbG6V6ThxiDVVhBWA0c7jPLxyd7GD3t5EBP0mRh/XihvOF4dCucBFgfma4KOm3tZUkrmPJKNir8M0hLbEHcMbXSM1FCtbC442eQ9zsr2mBChlDBfTf/9UjriOg5/DOJrpUmx8v67pil5/liilJ+uls1DcwYRh5mYjdL/ok/zahikfw5ZzR25b3rwTF+PP9RxSQQIF/eg+Tf27hmFevhl2Vt7gHAogGP+MDRtKwtrOb7pC0mcs2bk17AxZuia88kQIDAQAB";
        private readonly ILogger<SettingsEncoder> _logger;

        public SettingsEncoder(ILogger<SettingsEncoder> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Expected args: source (integer handle or file path), comma-separated JSON paths for RSA,
        /// target file, and optional comma-separated paths for AES sections. Small values are
        /// encrypted before sections, so a secret inside a listed section ends up encrypted twice.
        /// </summary>
        public int ReadAndEncode(string[] args)
        {
            _logger.LogDebug("Start read and encode");
            if (!TryParseArgs(args, out var encodeParams))
                return 1;

            try
            {
                var settings = ReadSettingsFile(encodeParams);
                EncodeSecretList(settings, encodeParams.FieldsToEncode, PUBLICKEYSTR);
                EncodeBigSectionList(settings, encodeParams.BigFieldsToEncode, PUBLICKEYSTR);

                // write encoded json to file
                using var fs = new FileStream(encodeParams.TargetFile, FileMode.Create);
                using var sw = new StreamWriter(fs);
                using var writer = new JsonTextWriter(sw);
                writer.Formatting = Formatting.Indented;
                settings.WriteTo(writer);

                _logger.LogDebug("Read and encode done");
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return 1;
            }
        }

        private static JObject ReadSettingsFile(EncodeParams encodeParams)
        {
            // if handle for settings json file was passed read from handle otherwise read it from a file
            if (encodeParams.SourceHandle != null)
                return ReadJsonFromHandle(encodeParams.SourceHandle.Value);
            if (!File.Exists(encodeParams.SourceFile))
                throw new Exception($"File '{encodeParams.SourceFile}' not found!");
            using var stream = new FileStream(encodeParams.SourceFile, FileMode.Open, FileAccess.Read,
                FileShare.None);
            return ReadJsonFromFileStream(stream);
        }

        private bool TryParseArgs(string[] args, out EncodeParams encodeParams)
        {
            encodeParams = null;
            if (args.Length < 3)
            {
                _logger.LogError("args.Length < 3; args:\n\r{0}", string.Join("\n\r", args));
                return false;
            }

            encodeParams = new EncodeParams
            {
                FieldsToEncode = args[1].Split(","),
                TargetFile = args[2]
            };
            // A purely numeric first argument is always treated as a handle, so "5 Db.Password
            // out.json" reads from handle 5, never from a file named "5".
            if (int.TryParse(args[0], out var handle))
                encodeParams.SetHandle(handle);
            else encodeParams.SetFile(args[0]);

            if (args.Length >= 4)
                encodeParams.BigFieldsToEncode = args[3].Split(",");
            return true;
        }

        private static void EncodeSecretList(JObject settings, IEnumerable<string> fieldNames, string publicKeyStr)
        {
            if (fieldNames == null)
                return;
            foreach (var fieldName in fieldNames)
            {
                // SelectToken takes a JSON path such as "Db.Password"; paths that match nothing
                // are skipped silently.
                var prop = settings.SelectToken(fieldName);
                // A value too long for a single RSA block makes Encrypt throw, which ReadAndEncode
                // turns into exit code 1; such values belong in the big-section list.
                prop?.Replace(EncryptPassword(prop.ToString(), publicKeyStr));
            }
        }

        private static void EncodeBigSectionList(JObject settings, IEnumerable<string> fieldNames,
            string publicKeyStr)
        {
            if (fieldNames == null)
                return;
            foreach (var fieldName in fieldNames)
            {
                var prop = settings.SelectToken(fieldName);

                if (prop == null)
                    continue;
                // FromObject turns the envelope into an object with Key, IV, Data and Hash
                // properties, which replaces the original token in place.
                var section = JObject.FromObject(EncryptBigSection(prop.ToString(), publicKeyStr));
                prop.Replace(section);
            }
        }

        private static JObject ReadJsonFromHandle(int handle)
        {
            // ownsHandle is false, so disposing the wrapper leaves the handle open for whoever
            // passed it in.
            using var safeFileHandle = new SafeFileHandle(new IntPtr(handle), false);
            using var stream = new FileStream(safeFileHandle, FileAccess.Read);
            return ReadJsonFromFileStream(stream);
        }

        private static JObject ReadJsonFromFileStream(FileStream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            // Rewinds so a handle that was already read or written is parsed from its start.
            stream.Position = 0;
            using var sr = new StreamReader(stream);
            using var reader = new JsonTextReader(sr);
            return JObject.Load(reader);
        }

        private static string EncryptPassword(string password, string publicKeyString)
        {
            using var rsaAlg = RSA.Create();
            var pubKeyBytes = Convert.FromBase64String(publicKeyString);
            rsaAlg.ImportSubjectPublicKeyInfo(pubKeyBytes, out _);
            return Convert.ToBase64String(rsaAlg.Encrypt(Encoding.UTF8.GetBytes(password),
                RSAEncryptionPadding.OaepSHA256));
        }

        /// <summary>
        /// Each call draws a fresh random AES key and IV. They are RSA-encrypted separately, so a
        /// reader first needs the private key to recover both before it can decrypt Data.
        /// </summary>
        private static CryptedData EncryptBigSection(string rawData, string publicKeyString)
        {
            using var rsaAlg = RSA.Create();
            using var aesAlg = Aes.Create();

            aesAlg.GenerateKey();
            aesAlg.GenerateIV();

            var pubKeyBytes = Convert.FromBase64String(publicKeyString);
            rsaAlg.ImportSubjectPublicKeyInfo(pubKeyBytes, out _);

            // encrypt AES Key with public RSA key
            var encryptedKey = Convert.ToBase64String(rsaAlg.Encrypt(aesAlg.Key, RSAEncryptionPadding.OaepSHA256));
            var encryptedIV = Convert.ToBase64String(rsaAlg.Encrypt(aesAlg.IV, RSAEncryptionPadding.OaepSHA256));

            // encrypt data with AES key
            var data = Encoding.UTF8.GetBytes(rawData);
            byte[] encryptedData;
            using (var msEncrypt = new MemoryStream())
            {
                // Disposing the CryptoStream before ToArray flushes the final padded block;
                // reading the buffer inside this block would lose it.
                using (var csBody = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    csBody.Write(data, 0, data.Length);
                }

                encryptedData = msEncrypt.ToArray();
            }

            // convert encrypted body content in base64 string
            var encodedData = Convert.ToBase64String(encryptedData);

            // compute hash to verify data integrity
            var hashString = CreateMd5(rawData);

            return new CryptedData
            {
                Data = encodedData,
                Key = encryptedKey,
                IV = encryptedIV,
                Hash = hashString
            };
        }

        private static string CreateMd5(string input)
        {
            using var md5Hash = MD5.Create();
            var data = Encoding.UTF8.GetBytes(input);
            var hash = md5Hash.ComputeHash(data);

            var sBuilder = new StringBuilder();
            foreach (var t in hash)
            {
                // Each of the 16 hash bytes becomes two uppercase hex digits (10 becomes "0A"),
                // giving a 32-character string.
                sBuilder.Append(t.ToString("X2"));
            }

            return sBuilder.ToString();
        }

        private class CryptedData
        {
            public string Key { get; set; }
            public string IV { get; set; }
            public string Data { get; set; }
            public string Hash { get; set; }
        }
    }
}

// Stand-in for the shared services library's encryption service (SelteRo.Common2): AES with a key
// derived from the site's secret, the host setting "GUID" (set to a new one when missing).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DotNetNuke.Entities.Host;

namespace SelteRo.Common2.Services.Security.Cryptography
{
    public interface ICryptoService
    {
        /// <summary>
        /// Base64 of a random salt, the IV and the cipher text; urlSafe writes it with "-" and "_"
        /// and without padding. The key is derived from the secret in that many iterations.
        /// </summary>
        string EncryptAes(string plainText, bool urlSafe, int iterations);

        string DecryptAes(string cipherText, bool urlSafe, int iterations);
    }

    public class CryptoService : ICryptoService
    {
        private const int SaltSize = 16;

        public string EncryptAes(string plainText, bool urlSafe, int iterations)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (var aes = CreateAes(salt, iterations))
            {
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(plainText);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                var text = Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
                return urlSafe ? text.TrimEnd('=').Replace('+', '-').Replace('/', '_') : text;
            }
        }

        public string DecryptAes(string cipherText, bool urlSafe, int iterations)
        {
            if (urlSafe)
            {
                cipherText = cipherText.Replace('-', '+').Replace('_', '/');
                cipherText += new string('=', (4 - cipherText.Length % 4) % 4);
            }

            var data = Convert.FromBase64String(cipherText);
            using (var aes = CreateAes(data.Take(SaltSize).ToArray(), iterations))
            {
                aes.IV = data.Skip(SaltSize).Take(aes.BlockSize / 8).ToArray();
                var offset = SaltSize + aes.IV.Length;
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, offset, data.Length - offset));
            }
        }

        private static Aes CreateAes(byte[] salt, int iterations)
        {
            string secret;
            lock (Host.Settings)
            {
                if (!Host.Settings.TryGetValue("GUID", out secret))
                {
                    Host.Settings["GUID"] = secret = Guid.NewGuid().ToString();
                }
            }

            var aes = Aes.Create();
            using (var derived = new Rfc2898DeriveBytes(secret, salt, iterations))
            {
                aes.Key = derived.GetBytes(32);
            }

            return aes;
        }
    }
}

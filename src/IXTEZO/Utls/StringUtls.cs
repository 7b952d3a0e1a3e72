using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace IXTEZO.Utls
{
    public static class StringUtls
    {
        /// <summary>
        /// Splits on the whole separator, keeping empty parts; null text gives null.
        /// </summary>
        public static string[] Split(string text, string separator)
        {
            if (text == null)
                return null;
            return text.Split(new string[] { separator }, StringSplitOptions.None);
        }

        /// <summary>
        /// Addresses encrypted with AES (CBC, PKCS7); key and IV are the two halves of the SHA-256
        /// of the "Encryption" setting.
        /// </summary>
        public static class Encryption
        {
            /// <summary>
            /// forUrl: the text is URL-encoded base64 written with '-' and '_' for '+' and '/',
            /// padding optional. Text that does not decrypt gives an empty string.
            /// </summary>
            public static string Decrypt(string text, bool forUrl)
            {
                try
                {
                    if (forUrl)
                    {
                        text = HttpUtility.UrlDecode(text).Replace('-', '+').Replace('_', '/');
                        text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
                    }
                    byte[] data = Convert.FromBase64String(text);
                    byte[] hash;
                    using (SHA256 sha = SHA256.Create())
                        hash = sha.ComputeHash(Encoding.UTF8.GetBytes(NVEngine.Tools.NewTools.GetAppWebConfig("Encryption")));
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = Slice(hash, 0);
                        aes.IV = Slice(hash, 16);
                        using (ICryptoTransform decryptor = aes.CreateDecryptor())
                            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                    }
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }

            private static byte[] Slice(byte[] bytes, int start)
            {
                byte[] part = new byte[16];
                Array.Copy(bytes, start, part, 0, 16);
                return part;
            }
        }
    }
}

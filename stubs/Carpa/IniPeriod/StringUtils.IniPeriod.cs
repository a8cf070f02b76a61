// Stand-in for the Carpa string helpers' text encryption, as the forum gateway uses it: the text,
// AES-encrypted under a key made from a passphrase of this site, in URL-safe Base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Carpa.Common
{
	public static partial class StringUtils
	{
		private const string encryptPassphrase = "narnia-site";

		public static string Encrypt(string text)
		{
			using (Aes aes = Aes.Create())
			using (SHA256 sha = SHA256.Create())
			{
				byte[] key = sha.ComputeHash(Encoding.UTF8.GetBytes(encryptPassphrase));
				aes.Key = key;
				byte[] iv = new byte[16];
				Array.Copy(key, 16, iv, 0, 16);
				aes.IV = iv;
				byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
				using (ICryptoTransform encryptor = aes.CreateEncryptor())
				{
					byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
					return Convert.ToBase64String(cipher).TrimEnd('=').Replace('+', '-').Replace('/', '_');
				}
			}
		}
	}
}

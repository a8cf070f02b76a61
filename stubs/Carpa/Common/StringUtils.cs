// Stand-in for the Carpa string helpers: MD5 digests and pinyin initials.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Carpa.Common
{
	public static partial class StringUtils
	{
		/// <summary>The MD5 digest of the UTF-8 text, as 32 lower-case hex digits.</summary>
		public static string MD5(string text)
		{
			using (MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
				StringBuilder result = new StringBuilder();
				foreach (byte b in hash) result.Append(b.ToString("x2"));
				return result.ToString();
			}
		}

		private static readonly int[] pinyinStarts = { 45217, 45253, 45761, 46318, 46826, 47010, 47297, 47614, 48119, 48119, 49062, 49324, 49896, 50371, 50614, 50622, 50906, 51387, 51446, 52218, 52698, 52698, 52698, 52980, 53689, 54481, 55290 };
		private const string pinyinLetters = "ABCDEFGHJJKLMNOPQRSTWWWXYZ";

		/// <summary>The upper-case pinyin initial of each Chinese character (GB2312 level one); other characters stay.</summary>
		public static string GetPinyinCode(string text)
		{
			Encoding gb2312 = Encoding.GetEncoding("gb2312");
			StringBuilder result = new StringBuilder();
			foreach (char c in text ?? string.Empty)
			{
				byte[] bytes = gb2312.GetBytes(c.ToString());
				if (bytes.Length < 2) { result.Append(char.ToUpperInvariant(c)); continue; }
				int code = bytes[0] * 256 + bytes[1];
				char letter = '\0';
				for (int i = 0; i < pinyinLetters.Length; i++)
					if (code >= pinyinStarts[i] && (i + 1 >= pinyinStarts.Length || code < pinyinStarts[i + 1])) letter = pinyinLetters[i];
				if (letter != '\0') result.Append(letter);
			}
			return result.ToString();
		}
	}
}

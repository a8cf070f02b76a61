// Stand-in for the Carpa verification-code image: it makes a code, keeps it in the session, and
// serves it as plain text at /VerificationCode.gspx so that a person or a test can type it.
using System;
using System.Web;

namespace Carpa.Web.Script.UI
{
	public static class VerificationCode
	{
		private const string SessionKey = "__VerificationCode";
		private static readonly Random random = new Random();

		/// <summary>The code last made for this session; null before one is made.</summary>
		public static string LastValue
		{
			get
			{
				HttpContext context = HttpContext.Current;
				return context == null || context.Session == null ? null : (string)context.Session[SessionKey];
			}
		}

		public static string MakeNew()
		{
			string code;
			lock (random) code = random.Next(1000, 10000).ToString();
			HttpContext.Current.Session[SessionKey] = code;
			return code;
		}
	}
}

// Stand-in for the Carpa log: writes to standard error.
using System;

namespace Carpa.Logging
{
	public static class Log
	{
		private static void Write(string level, object message)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, message);
		}

		public static void Debug(object message) { Write("DEBUG", message); }
		public static void Debug(object message, Exception e) { Write("DEBUG", message + " " + e); }
		public static void DebugFormat(string format, params object[] args) { Write("DEBUG", string.Format(format, args)); }
		public static void Info(object message) { Write("INFO", message); }
		public static void Info(object message, Exception e) { Write("INFO", message + " " + e); }
		public static void InfoFormat(string format, params object[] args) { Write("INFO", string.Format(format, args)); }
		public static void Warn(object message) { Write("WARN", message); }
		public static void Error(object message) { Write("ERROR", message); }
		public static void Error(object message, Exception e) { Write("ERROR", message + " " + e); }
		public static void ErrorFormat(string format, params object[] args) { Write("ERROR", string.Format(format, args)); }
	}
}

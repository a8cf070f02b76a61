// Stand-in for the Carpa IP-location lookup (its address database is not to be had): it tells
// the loopback and private ranges apart and leaves other addresses unknown.
using System.Net;

namespace Carpa.Web.Common
{
	public static class IPSearcher
	{
		public static string GetIPLocation(string ip)
		{
			IPAddress address;
			if (!IPAddress.TryParse(ip ?? string.Empty, out address)) return string.Empty;
			if (IPAddress.IsLoopback(address)) return "本机地址";
			byte[] b = address.GetAddressBytes();
			if (b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168))) return "局域网";
			return "未知地址";
		}
	}
}

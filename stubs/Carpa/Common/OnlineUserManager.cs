// Stand-in for the Carpa online-user count: the sessions in which a user logged in.
using System;
using System.Collections.Generic;
using System.Web.SessionState;

namespace Carpa.Web.Common
{
	public static class OnlineUserManager
	{
		private static readonly Dictionary<string, ulong> users = new Dictionary<string, ulong>();
		private static int maxOnlineUser;

		public static void Login(HttpSessionState session, ulong profileId, ulong userId, string ipAddress)
		{
			lock (users)
			{
				users[session.SessionID] = userId;
				maxOnlineUser = Math.Max(maxOnlineUser, users.Count);
			}
		}

		public static int OnlineUser
		{
			get { lock (users) return users.Count; }
		}

		public static int MaxOnlineUser
		{
			get { lock (users) return maxOnlineUser; }
		}
	}
}

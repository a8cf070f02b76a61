// Stand-in for the Carpa grid control: the column layouts users saved for a page's grids, kept
// per page type, user and grid.
using System;
using System.Collections.Generic;

namespace Carpa.Web.Script.UI
{
	public static class GridConfig
	{
		private static readonly Dictionary<string, string> configs = new Dictionary<string, string>();

		private static string Key(Type pageType, string userId, string gridId)
		{
			return pageType.FullName + "|" + userId + "|" + gridId;
		}

		/// <summary>Drops the user's saved layout of the grid, so the page shows its own layout again.</summary>
		public static void RemoveGridConfig<T>(string userId, string gridId)
		{
			lock (configs) configs.Remove(Key(typeof(T), userId, gridId));
		}
	}
}

/*
 * Serves a category tree. Initialize loads the root categories (parent 0) through
 * DownLoadCatHelper.GetStandardCat, which asks TaobaoGateway for the standard category table, and
 * publishes them under Context["CatList"]. GetChildData expands one node into NodeData items with
 * haschild, is_used and Checked flags, and GetCatDetails returns the raw table for one id.
 * DownLoadCatHelper also wraps a DbHelper for queries scoped to the current profile. Each query
 * adds its own @profileid parameter just before calling Select, and the query results are gathered
 * as the keys of a HashObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Script.Mvc;

using Narnia.Common;
using System.Data;
using Narnia.Common.PhoneDataLogic;
using Narnia.EShop.ApiDownloder;
using Narnia.Common.Region;
using Carpa.DatabaseModel;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Response;
using Top4Net;
using Narnia.TaoBaoApis;
namespace Narnia.EShop
{
	/// <summary>
	/// DownLoadCat 的摘要说明
      /// 下载类目信息(已停用)
	/// </summary>
	[NeedLogin]
	public class DownLoadCat : DbPage
	{
		public override void Initialize()
		{
			base.Initialize();
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				DownLoadCatHelper helper  = new DownLoadCatHelper(dbHelper);
				DbTreeDataSource source = new DbTreeDataSource(helper.GetStandardCat(0),
					"name", "id", "parentid", int.Parse("0"));
				Context["CatList"] = source;
			}
		}

		[WebMethod]
		public IList<NodeData> GetChildData(int pid)
		{
			DownLoadCatHelper helper = new DownLoadCatHelper(DbHelper);
			DataTable dt = helper.GetStandardCat(pid);

			IList<NodeData> list = new List<NodeData>();
			NodeData nd;
			foreach (DataRow row in dt.Rows)
			{
				nd = new NodeData();
				nd._text = row["name"].ToString();
				nd._data.id = row["id"].ToString();
				nd._data.name = row["name"].ToString();
				nd._data.parentid = row["parentid"].ToString();
				// hasChild is cast straight to bool, so a DBNull or non-bool value throws
				// InvalidCastException. is_used and checked go through Convert.ToBoolean, which
				// also accepts numeric or "True"/"False" values.
				nd._data.haschild = (bool)row["hasChild"];
				nd._data.is_used = Convert.ToBoolean(row["is_used"]);
				nd._data.Checked = Convert.ToBoolean(row["checked"]);
				list.Add(nd);
			}
			
			return list;
		}

		[WebMethod]
		public DataTable GetCatDetails(long cid)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				DownLoadCatHelper helper = new DownLoadCatHelper(dbHelper);
				return helper.GetStandardCat(cid);
			}
		}
	}

    public class DownLoadCatHelper
	{
		private DbHelper dbHelper;
		public DownLoadCatHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}

		public DataTable GetStandardCat(long cid)
		{
			TaobaoGateway tg = new TaobaoGateway();
            return tg.GetTaoBaoStandardCat(cid);
		}

		/// <summary>
		/// Returns false and leaves the cache untouched when the cache holds exactly one entry and
		/// that entry is this cid. Otherwise it removes every entry for the cid and returns true.
		/// For example, a cache of [7, 9, 7] with cid 7 becomes [9].
		/// </summary>
		public bool UpdateSharePropertyUsedTable(long cid, HashObjectList shareUsedCache)
		{
			//特殊情况(下载的是自己的类目不往表里插入信息)
			if (shareUsedCache.Count == 1 && ((IDictionary<string, object>)shareUsedCache[0])["taobao_cid"].ToString() == cid.ToString())
				return false;

			// The loop walks backwards so that RemoveAt does not shift the entries still to be
			// visited.
			for (int i = shareUsedCache.Count - 1; i >= 0; i--)
			{
				if (shareUsedCache[i].GetValue<long>("taobao_cid") == cid)
					shareUsedCache.RemoveAt(i);
			}
			return true;
		}

		/// <summary>
		/// Joins the downloaded cids with '|' and skips the "0" key. For example, keys 0, 12 and 34
		/// give "12|34", and no keys give an empty string.
		/// </summary>
		public string GetLocalDownLoadedCids()
		{
			HashObject hs = GetDownLoadedCid();
			string cids = string.Empty;
			foreach (string key in hs.Keys)
			{
				if (key == "0")
					continue;
				cids += key + "|";
			}
			cids = cids.TrimEnd('|');
			return cids;
		}

		public HashObject GetPropertyUsedByPtype()
		{
			HashObject hsh = new HashObject();
			string sql = @"select distinct taobao_cid from ptype where deleted=0 and profileid=@profileid";

			this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObjectList list = dbHelper.Select(sql);

			foreach (HashObject itm in list)
			{
				// The distinct in the query keeps each taobao_cid to a single row before it
				// becomes a key.
				hsh.Add(itm.GetValue<string>("taobao_cid"),null);
			}
			return hsh;
		}

		private HashObject GetSharePropertyByName()
		{
			this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObjectList list = dbHelper.Select("select * from ptype_prop where profileid=@profileid and taobao_shared=1");

			HashObject hso = new HashObject();
			foreach (HashObject itm in list)
				hso.Add(itm["title"].ToString(), null);
			return hso;
		}

		private HashObject GetSharePropertyById()
		{
			this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObjectList list = dbHelper.Select("select * from ptype_prop where profileid=@profileid and taobao_shared=1");

			HashObject hso = new HashObject();
			foreach (HashObject itm in list)
			{
				hso.Add(itm["id"].ToString(), null);
			}

			return hso;
		}

		
		/// <summary>
		/// Returns true as soon as any '|'-separated id is missing from shareproper. For example,
		/// "3|8" against keys {3} gives true, and false comes back only when every id is present.
		/// </summary>
		private bool GetLocked(IHashObject shareproper, string propid)
		{
			string[] propids = propid.Split('|');

			foreach(string ID in propids)
			{
				if(!shareproper.ContainsKey(ID))
                    return true;
			}
            return false;
		}

		public HashObject GetDownLoadedCid()
		{
			this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObjectList list = dbHelper.Select("select distinct taobao_cid from ptype_taobaoclass where profileid=@profileid");

			HashObject hso = new HashObject();
			foreach (HashObject itm in list)
			{
				hso.Add(itm["taobao_cid"].ToString(), null);
			}
			return hso;
		}
	}
}

/*
 * Lists the current profile's non-deleted online shops for a selector, with an optional search.
 * The page reads SelectAll, FilterStr and Add from the request into the context and creates a
 * serializable pager source holding the profile id and filter settings. When that source queries,
 * it hands them to the page helper, which builds the SQL with name columns joined from the atype,
 * stock and btype tables. The helper also has an exact-match lookup that returns a shop only when
 * exactly one matches.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Selector {

	[NeedLogin]
	public class EShopSelector : DbPage {

		public override void Initialize() {
			base.Initialize();
			ulong profileId = AppUtils.GetProfileId();

			//是否选择全部
			string strSelectAll = Request.QueryString["SelectAll"];
			// Convert.ToBoolean gives false for a missing value but throws on text other than true
			// or false.
			bool bSelectAll = Convert.ToBoolean(strSelectAll);

			//构造过滤条件
			string strFilterStr = Request.QueryString["FilterStr"];
			// The page always uses quick query mode, so a search covers full name, user code and
			// namepy together.
			string strFilterMode = "quickquery";
			bool bFilter = false;
			// Only a non-empty FilterStr turns filtering on, and an empty one lists every shop.
			if (!String.IsNullOrEmpty(strFilterStr)) {
				bFilter = true;
			}
			//调配构造的条件
			Context["selectAll"] = bSelectAll;
			Context["filterMode"] = strFilterMode;
			Context["filterStr"] = strFilterStr;

			//添加菜单
			object objShowAdd = Request.Params["Add"];
			// Add is shown only when it reads "true" in any letter case, and a missing value hides
			// it.
			Context["showAdd"] = (objShowAdd != null && objShowAdd.ToString().ToLower() == "true");

			//设置数据源
			Context["dataSource"] = new EshopSelectorPagerSource(AppUtils.ConnectionString, profileId, bFilter, strFilterMode, strFilterStr);
		}
	}

	/// <summary>
	/// Holds the search settings that the pager source stores and passes to the helper on each
	/// query.
	/// </summary>
	[Serializable]
	public class EshopSelectorParams {

		public String filtermode;
		public String filterstr;

		public bool isfilter = false;

	}

    [Serializable]
    public class EshopSelectorPagerSource : DbPagerDataSource<EshopSelectorParams> {
        /// <summary>
        /// Profile that scopes every list query. It is kept beside, not inside, the params object.
        /// </summary>
        ulong profileId = 0;

        public EshopSelectorPagerSource(string connectionString, ulong profileId, bool isFilter, string filtermode, string filterstr)
            : base(connectionString) {
            queryParams = new EshopSelectorParams();
            queryParams.isfilter = isFilter;
            queryParams.filtermode = filtermode;
            queryParams.filterstr = filterstr;
            this.profileId = profileId;
        }

        /// <summary>
        /// Builds a helper over the supplied DbHelper and returns its shop list for the stored
        /// params and profile.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper) {
            EshopSelectorPageHelper pageHelper = new EshopSelectorPageHelper(dbHelper);
            return pageHelper.QueryEshopInfos(queryParams, profileId);
        }
    }
	public class EshopSelectorPageHelper {

		private DbHelper dbHelper;

		#region 构造函数
		public EshopSelectorPageHelper(DbHelper dbHelper) {
			this.dbHelper = dbHelper;
		}
		#endregion

		#region 公共方法


		/// <summary>
		/// Does an exact match on user code, full name or namepy for the logged-in profile. The SQL
		/// fetches at most two rows so that a second match shows up, and zero or two rows both give
		/// null.
		/// </summary>
		public IHashObject QueryEshopInfo(string filterstr) {
			string sSql = @" select shop.id,shop.name,shop.fullname,shop.usercode,shop.comment,shoptype,(case shop.shoptype when 0 then '淘宝网店' else '' end) as shoptypename,
                    shopaccount, shopatypeid as atypeid,a.name as afullname,shopktypeid as ktypeid,k.name as kfullname,shopbtypeid as btypeid,b.name as bfullname,shop.namePy
                   from eshop shop  
                    left join atype a on shop.shopatypeid = a.id and a.profileid=@profileid
                    left join stock k on shop.shopktypeid = k.id and k.profileid=@profileid
                    left join btype b on shop.shopbtypeid = b.id and b.profileid=@profileid
                   where shop.deleted=0 and shop.profileid=@profileid and
                         (shop.usercode=@filterstr or shop.fullname=@filterstr or shop.namepy=@filterstr)
                   limit 2";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@filterstr", filterstr);

			IHashObjectList resultList = dbHelper.Select(sSql);
			if (resultList.Count == 1)
				return resultList[0];
			else
				return null;
		}

		/// <summary>
		/// The profile check also sits inside each left join, so joined names come only from rows
		/// of the same profile.
		/// </summary>
		public DataTable QueryEshopInfos(EshopSelectorParams queryParams, ulong profileId) {
		    string sSql = @"  select shop.id,shop.name,shop.fullname,shop.usercode,shop.comment,shoptype,(case shop.shoptype when 0 then '淘宝' else '' end) as shoptypename,
                                    shopaccount, shopatypeid as atypeid,a.name as afullname,shopktypeid as ktypeid,k.name as kfullname,shopbtypeid as btypeid,b.name as bfullname,shop.namePy
                                   from eshop shop  
                                    left join atype a on shop.shopatypeid = a.id and a.profileid=@profileid
                                    left join stock k on shop.shopktypeid = k.id and k.profileid=@profileid
                                    left join btype b on shop.shopbtypeid = b.id and b.profileid=@profileid
                                    where shop.deleted=0 and shop.profileid=@profileid ";
			dbHelper.AddParameter("@profileid", profileId);
			if (queryParams.isfilter) {
				// A null search text becomes empty, so GetLikeStr always gets a string.
				if (String.IsNullOrEmpty(queryParams.filterstr)) queryParams.filterstr = String.Empty;
				// The mode is formatted into the SQL text as a column name, which cannot be bound
				// as a parameter, so it goes through CheckCommonFilterMode first and only the
				// search text uses @filterstr.
				AppUtils.CheckCommonFilterMode(queryParams.filtermode);
				if (queryParams.filtermode == "quickquery") {
					sSql += @" and (shop.fullname like @filterstr or
                                   shop.usercode like @filterstr or
                                   shop.namepy like @filterstr) ";
					dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
				} else {
					// For example, mode usercode appends "and shop.usercode like @filterstr".
					sSql += String.Format(" and shop.{0} like @filterstr ", queryParams.filtermode);
					dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
				}
			}

			// Without a filter, @profileid is the only parameter bound.
			return dbHelper.ExecuteSQL(sSql);
		}
		#endregion
	}


}

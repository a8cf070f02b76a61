/*
 * Builds the SQL for the freight btype selector on the DbHelper it was given. QueryFreightInfo
 * looks up one leaf record by exact usercode, fullname or namepy. QueryFreightInfos and
 * QueryFreightInfosCount only return SQL text for the paged list and its count, but they also add
 * the matching parameters to dbHelper. Those parameters must stay bound on the same helper until
 * the returned SQL runs.
 */
using Carpa.Web.Script;

namespace Narnia.Selector
{
    public class FreightSelectorPageHelper
	{
		private DbHelper dbHelper;

		public FreightSelectorPageHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}

		/// <summary>
		/// 查询单条往来单位信息
		/// </summary>
		/// <param name="filterstr"></param>
		/// <returns></returns>
		public IHashObject QueryFreightInfo(string filterstr)
		{
			// limit 2 is enough to tell a unique match from an ambiguous one.
			string strSql = @"select a.id,a.typeid,a.fullname,a.usercode,a.area,a.person,a.phone,rowindex,
                     (a.artotal - a.aptotal) as artotal,a.sonnum 
                   from btype a 
                   where a.profileid=@profileid and a.sonnum = 0 and a.isFreight=1 and
                         a.deleted=0 and a.isstop=0 and
                         (a.usercode=@filterstr or 
                          a.fullname=@filterstr or 
                          a.namepy=@filterstr)
                   limit 2";

			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@filterstr", filterstr);

			IHashObjectList hashList = dbHelper.Select(strSql);
			// Returns a record only when exactly one row matches. No match, or two matches, gives
			// null.
			if (hashList.Count == 1) return hashList[0];
			return null;
		}

		/// <summary>
		/// 往来单位记录
		/// </summary>
		/// <param name="queryParams"></param>
		/// <param name="profileId"></param>
		/// <returns></returns>
		public string QueryFreightInfos(FreightSelectorParams queryParams, ulong profileId)
		{
			string strSql = string.Empty;
			if (!queryParams.isfilter)
			{
			    // Browse mode lists every active leaf freight record by rowindex. The parent
			    // values normalized below are written back into queryParams, where AfterSelect
			    // reads partypeid.
			    strSql =@" select a.id,a.typeid,a.fullname,a.usercode,a.area,a.person,a.phone,a.sonnum,parid,a.rowindex,(a.artotal - a.aptotal) as artotal from
	                         btype a
	                         where a.profileid=@profileid and a.deleted=0 and a.isFreight=1 and sonnum=0 and a.isstop=0 order by a.rowindex";

                // A parid of 0 means the root and is replaced with the btype root id. If partypeid
                // is also empty and parid is the root, partypeid becomes "00000".
                if (queryParams.parid == 0)
                {
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "btype");
                }
                if (string.IsNullOrEmpty(queryParams.partypeid))
                {
                    if (queryParams.parid == AppUtils.GetBaseInfoRootId(dbHelper, "btype")) queryParams.partypeid = "00000";
                }

                dbHelper.AddParameter("@profileid", profileId);
            }
			else
			{
				// Filter mode also skips rows whose leveal is 0.
				strSql = "select a.id,a.typeid,a.fullname,a.usercode,parid,a.area,a.person,a.phone,a.rowindex,\r\n                            (a.artotal - a.aptotal) as artotal,a.sonnum  from btype a where a.profileid=@profileid and a.leveal<>0 and a.sonnum = 0  and a.isFreight=1 and a.deleted=0 and a.isstop=0 ";
				if (string.IsNullOrEmpty(queryParams.filterstr)) queryParams.filterstr = string.Empty;
				AppUtils.CheckCommonFilterMode(queryParams.filtermode);
				// quickquery matches the LIKE pattern against fullname, usercode and namepy. Any
				// other mode names a single column, which AppUtils.CheckCommonFilterMode receives
				// before the name is formatted into the SQL.
				if (queryParams.filtermode == "quickquery")
				{
					strSql += @" and (a.fullname like @filterstr or
                                   a.usercode like @filterstr or
                                   a.namepy like @filterstr) ";

					dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
				}
				else
				{
					strSql += string.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
					dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
				}
				strSql += " order by a.rowindex ";

				dbHelper.AddParameter("@profileid", profileId);
			}
			return strSql;
		}

        //往来单位统计
        public string QueryFreightInfosCount(FreightSelectorParams queryParams, ulong profileId)
        {
            // Uses the filter-mode conditions and the same quickquery-or-column choice as
            // QueryFreightInfos, and binds the same two parameters.
            string strSql = " select count(*) from btype a where a.leveal<>0 and a.deleted=0 and a.isstop=0 and a.isFreight=1";
            strSql += " and a.profileid=@profileid and a.sonnum = 0 ";
            if (string.IsNullOrEmpty(queryParams.filterstr)) queryParams.filterstr = string.Empty;
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);
            if (queryParams.filtermode == "quickquery")
            {
                strSql += @" and (a.fullname like @filterstr or
                               a.usercode like @filterstr or
                               a.namepy like @filterstr) ";

                dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            }
            else
            {
                strSql += string.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
                dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            }

            dbHelper.AddParameter("@profileid", profileId);
            return strSql;
        }
    }
}

/*
 * Builds area queries for the area selector. QueryAreaInfo runs its own lookup and returns one
 * match. QueryAreaInfos and QueryAreaInfosCount only return SQL text after adding the needed
 * parameters to the shared DbHelper, so the caller must execute that text on the same helper. Both
 * builders take either a tree path, which lists the children of one parent, or a filter path,
 * which searches leaf areas. Either path may rewrite parid, partypeid or filterstr on the params
 * object passed in.
 */
using Carpa.Web.Script;

namespace Narnia.Selector
{
    //地区选择器辅助类
    public class AreaSelectorPageHelper
    {
        /// <summary>
        /// All three methods add their parameters to this one helper.
        /// </summary>
        private DbHelper dbHelper;

        public AreaSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject QueryAreaInfo(string filterstr)
        {
            // Exact match on usercode, fullname or namepy among undeleted leaf areas of the
            // current profile; limit 2 is enough to tell one match from several.
            string sqlText = @"select *
                   from areatype a 
                   where a.profileid=@profileid and a.sonnum = 0 and 
                         a.deleted=0 and
                         (a.usercode=@filterstr or 
                          a.fullname=@filterstr or 
                          a.namepy=@filterstr)
                   limit 2";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@filterstr", filterstr);

            IHashObjectList list = dbHelper.Select(sqlText);
            // A row is returned only when exactly one area matches; no match and an ambiguous pair
            // both give null.
            if (list.Count == 1) return list[0];

            return null;
        }

        public string QueryAreaInfos(AreaSelectorParams queryParams, ulong profileId)
        {
            string sqlText = string.Empty;

            // On the tree path, the derived table takes the first 5*(level+1) characters of each
            // deeper area's typeid, e.g. 10 characters at level 1. Grouping keeps each prefix
            // once, so the left join neither drops nor repeats rows of a.
            if (!queryParams.isfilter)
            {
                //类别为空时默认查询所有的客户
                sqlText = @" select a.* from
	                         areatype a
	                         left join 
		                        (select left(typeid, 5*(@level+1)) as typeid from areatype
		                           where profileid=@profileid and deleted=0 and leveal>@level
		                           group by left(typeid, 5*(@level+1))
		                        ) b on a.typeId=b.typeid
	                         where a.profileid=@profileid and a.deleted=0 and a.leveal>@level and parid=@parid ";

                //加载最顶层节点 
                if (queryParams.parid == 0)
                {
                    // A parid of 0 means the top level, so it is replaced with the areatype root
                    // id before use.
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "areatype");
                }

                //设置查询根节点id.
                if (string.IsNullOrEmpty(queryParams.partypeid))
                {
                    // When the root is queried without a partypeid, it gets "00000" so that a
                    // query level can be derived from it.
                    if (queryParams.parid == AppUtils.GetBaseInfoRootId(dbHelper, "areatype"))
                        queryParams.partypeid = "00000";
                }

                //获取查询节点等级
                int level = AppUtils.GetTypeIdLevel(queryParams.partypeid);

                //dbhelper参数
                dbHelper.AddParameter("@profileid", profileId);
                dbHelper.AddParameter("@parid", queryParams.parid);
                // @level sets both the typeid prefix length and the leveal filter, so only areas
                // below the parent's level are listed.
                dbHelper.AddParameter("@level", level);
            }
            else
            {
                //模糊查询 
                sqlText = "select a.*  " + "from areatype a " +
                    "where a.profileid=@profileid and " +
                    "a.leveal<>0 and " +
                    "a.sonnum = 0 and a.deleted=0 ";

                // "00000" marks the root, where no parent filter is added. Otherwise parTypeId is
                // matched with LIKE against the pattern GetLeftLikeStr builds from partypeid.
                if (queryParams.partypeid != "00000")
                {
                    sqlText += " and a.parTypeId like @parTypeId ";
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

                //如果为空设置空字符串.
                if (string.IsNullOrEmpty(queryParams.filterstr))
                    queryParams.filterstr = string.Empty;

                //此处做字段检查过滤注入攻击
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);
                //检查查询模式
                if (queryParams.filtermode == "quickquery")
                {
                    // quickquery searches fullname, usercode and namepy together; any other mode
                    // names the single column to match, after CheckCommonFilterMode has checked
                    // it.
                    sqlText += @" and (a.fullname like @filterstr or
                                   a.usercode like @filterstr or
                                   a.namepy like @filterstr) ";

                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    //指定列进行匹配查询.
                    sqlText += string.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                //参数
                dbHelper.AddParameter("@profileid", profileId);
            }

            // Both paths end with the same ordering by rowindex.
            sqlText += "  order by a.rowindex ";
            return sqlText;
        }

        /// <summary>
        /// Counts rows under the same two paths as QueryAreaInfos. The filter path uses the same
        /// conditions as the listing. The tree path here filters only by parid and profile plus
        /// leveal&lt;&gt;0 and deleted=0, without the level test.
        /// </summary>
        public string QueryAreaInfosCount(AreaSelectorParams queryParams, ulong profileId)
        {
            string sqlText = " select count(*) from areatype a where a.leveal<>0 and a.deleted=0  ";

            if (!queryParams.isfilter)
            {
                //不是快速查询状态
                if (queryParams.parid == 0) queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "areatype");
                // @profileid for this clause is added once after the branch, so both paths share
                // it.
                sqlText += " and a.parid = @parId and a.profileid=@profileid ";
                dbHelper.AddParameter("@parId", queryParams.parid);
            }
            else
            {
                //模糊查询
                sqlText += " and a.profileid=@profileid and a.sonnum = 0 ";

                if (queryParams.partypeid != "00000")
                {
                    //前提不是根节点
                    sqlText += " and a.parTypeId like @parTypeId ";
                    // Same prefix rule as the listing query: the root "00000" adds no parent
                    // filter.
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

                //如果为空设置空字符串.
                if (string.IsNullOrEmpty(queryParams.filterstr))
                    queryParams.filterstr = string.Empty;

                //此处做字段检查过滤注入攻击
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);
                //检查查询模式
                if (queryParams.filtermode == "quickquery")
                {
                    sqlText += @" and (a.fullname like @filterstr or
                                   a.usercode like @filterstr or
                                   a.namepy like @filterstr) ";

                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    //指定列进行匹配查询.
                    sqlText += string.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
            }

            dbHelper.AddParameter("@profileid", profileId);

            // As with QueryAreaInfos, only the SQL text is returned; its parameters are already
            // waiting on dbHelper.
            return sqlText;
        }
    }
}

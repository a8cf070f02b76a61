/*
 * Builds a promotion sales report page. Initialize checks the user's report rights and reads the
 * date range, unit, warehouse, goods, level and filter values from the page parameters. It
 * publishes those values as a header object and passes them to PromotionGoodsSalePagerSource. The
 * pager source keeps them in a PromotionGoodsSaleParams instance. When the grid asks for data,
 * DoQuery turns them into SQL parameters and optional clauses, sums promotional sales per goods
 * class at the chosen level, and appends the grid's order clause.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionGoodsSale : PromotionBillDetail
    {
 
        public override void Initialize()
        {

            // The view/execute check on the promotion report comes first; print and detail-report
            // rights are only stored in Context for the page to read.
            UserLimitPower.CheckLoginUserPower(LimitName.PromotionGoodsSaleReport, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionGoodsSaleReport, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);//查看详细报表权限
            
            base.Initialize();

            // Only the date part is kept; a missing date parameter converts to DateTime.MinValue
            // before .Date is taken.
            DateTime promoStartDate = Convert.ToDateTime(pageParams["promoStartDate"]).Date;
            DateTime promoEndDate = Convert.ToDateTime(pageParams["promoEndDate"]).Date;

            // The header gets the dates as yyyy-MM-dd text, while the pager source below receives
            // the DateTime values themselves.
            IHashObject param = new HashObject();
            param.Add("promoStartDate", promoStartDate.ToString("yyyy-MM-dd"));
            param.Add("promoEndDate", promoEndDate.ToString("yyyy-MM-dd"));
            param.Add("bTypeid", pageParams["bTypeid"]);
            param.Add("kTypeid", pageParams["kTypeid"]);
            param.Add("pTypeid", pageParams["pTypeid"]);
            param.Add("leveal", pageParams["leveal"]);
            param.Add("filter", pageParams["filter"]);

            // A null id means that dimension is not filtered, so the header shows a fixed "all"
            // label instead of the name passed in pageParams.
            if (pageParams["bTypeid"] == null)
                param.Add("bfullname", "全部单位");
            else
                param.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["kTypeid"] == null)
                param.Add("kfullname", "全部仓库");
            else
                param.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null)
                param.Add("pfullname", "全部商品");
            else
                param.Add("pfullname", pageParams["pfullname"]);
            Context["params"] = param;     //赋值条件页眉

            // leveal and filter are converted to Int16 (a missing value gives 0) and widened to
            // int by the constructor; the ids are passed as raw objects, with null meaning
            // unfiltered.
            Context["datasource"] = new PromotionGoodsSalePagerSource(AppUtils.ConnectionString, pageParams["bTypeid"], pageParams["kTypeid"], pageParams["pTypeid"], Convert.ToInt16(pageParams["leveal"]), Convert.ToInt16(pageParams["filter"]), promoStartDate, promoEndDate);
        }
    }

    /// <summary>
    /// 促销品牌销售参数
    /// </summary>
    [Serializable]
    public class PromotionGoodsSaleParams
    {
        /// <summary>
        /// A null id leaves that dimension without a condition in DoQuery.
        /// </summary>
        public object bTypeid;
        public object pTypeid;
        public object kTypeid;
        /// <summary>
        /// leveal picks the class depth, because DoQuery groups by the first leveal*5 characters of
        /// the goods typeid.
        /// </summary>
        public int leveal;
        /// <summary>
        /// 1 keeps rows whose promoqty is non-zero, 2 keeps rows where it is zero or null, and any
        /// other value adds no condition.
        /// </summary>
        public int filter;
        public DateTime promoStartDate;
        public DateTime promoEndDate;
        /// <summary>
        /// Set from GetOrderClause on every query and appended verbatim after the SQL text.
        /// </summary>
        public string orderStr;
    }
    /// <summary>
    /// All filters live in queryParams, which DoQuery reads each time it runs.
    /// </summary>
    [Serializable]
    public class PromotionGoodsSalePagerSource : DbPagerDataSource<PromotionGoodsSaleParams>
    {
        public PromotionGoodsSalePagerSource(string connectionString, object bTypeid,object kTypeid, object pTypeid,int leveal,int filter, DateTime promoStartDate, DateTime promoEndDate)
            :base(connectionString)
        {
            queryParams = new PromotionGoodsSaleParams();
            queryParams.bTypeid = bTypeid;
            queryParams.pTypeid = pTypeid;
            queryParams.kTypeid = kTypeid;
            queryParams.leveal = leveal;
            queryParams.filter = filter;
            queryParams.promoStartDate = promoStartDate;
            queryParams.promoEndDate = promoEndDate;
        }
        
        /// <summary>
        /// These names are summed for the footer and must match column aliases in the DoQuery
        /// select.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("promoqty");
            items.Add("promototal");
            items.Add("total");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {

            string strSql_B = string.Empty;
            string strSql_filter = string.Empty;
            string strSql_P = string.Empty;

            // The order clause is not defaulted here, so an empty clause leaves the SQL without an
            // ORDER BY.
            queryParams.orderStr = GetOrderClause();

            dbHelper.AddParameter("@promostartdate", queryParams.promoStartDate);
            dbHelper.AddParameter("@promoenddate", queryParams.promoEndDate);
            // Unit and warehouse conditions go into the inner sales subquery (slot {0}), where b
            // and k are joined; the value returned by AppUtils.GetLeftLikeStr is matched against
            // typeid with LIKE.
            if (queryParams.bTypeid != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeid.ToString()));
                strSql_B += string.Format(@" and b.typeid like @btypeid");
            }
            if (queryParams.kTypeid != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeid.ToString()));
                strSql_B += string.Format(@" and k.typeid like @ktypeid");
            }

            // The goods condition goes into the outer query (slot {1}), so it limits which goods
            // classes are listed rather than which sales are summed.
            if (queryParams.pTypeid != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeid.ToString()));
                strSql_P += string.Format(@" and p.typeid like @ptypeid");
            }

            if (queryParams.filter == 1)
                strSql_filter = " and promoqty<>0 ";
            if (queryParams.filter == 2)
                strSql_filter = " and (promoqty=0 or promoqty is null)  ";

            // Appending the filter to the outer clause makes it test each listed class's summed
            // promoqty; with filter 2, classes that had no promotional sales are kept because the
            // right join leaves their promoqty null.
            strSql_P += strSql_filter;

            // The inner and outer query share these parameter names, so the profile id and leveal
            // are bound only once.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@leveal", queryParams.leveal);

            // Example with leveal 2: a sale whose goods typeid is 000010000200003 is grouped under
            // its first 10 characters, 0000100002. The right join then lists every undeleted
            // level-2 class of the profile, and ifnull turns classes without promotional sales
            // into zeros. Only lines with promovchcode <> 0 and a date inside the inclusive range
            // are counted, and their quantities and totals are summed with the sign flipped.
            string strSql = string.Format(@"select a.promovchcode, p.sonnum,a.salevchcode,
                                                            p.typeid as ptypeid ,p.fullname as pfullname,
                                                            standard as pstandard, type as ptype, area as parea,unit1 as punit,p.usercode as pusercode,
                                                            ifnull(promoqty,0) as promoqty,ifnull(a.promototal,0) as promototal,
                                                            ifnull(total/a.promoqty,0) as promoprice,ifnull(total,0) as total         
                                                   from 
                                                        (
                                                            select left(p.typeid,@leveal*5) as typeid,a.vchcode as salevchcode, 
                                                                     promovchcode,-sum(a.qty) as promoqty,sum(a.total)/sum(a.qty) as promoprice,
                                                                     -sum(a.tptotal) as promototal,-sum(total) as total,a.date,a.profileid
                                                            from dlysale a 
                                                            inner join ptype p  
                                                            on  p.id = a.ptypeid and a.profileid = p.profileid         
                                                            inner join btype b on a.btypeid = b.id and a.profileid = b.profileid 
                                                            inner join stock k on a.ktypeid = k.id and a.profileid = k.profileid 
                                                            where p.profileid = @profileid and a.promovchcode <> 0	
                                                            and  a.date between @promostartdate and @promoenddate 	
                                                            {0}	                        
                                                            group by left(p.typeid,@leveal*5)
                                                          )a
                                                  right join ptype p on a.typeid = p.typeId where p.leveal = @leveal and  p.deleted=0 and p.typeid<>'00000'
                                                  and p.profileid = @profileid{1}", strSql_B, strSql_P);

            // orderStr is joined as raw text directly after the last condition.
            return dbHelper.ExecuteSQL(strSql + queryParams.orderStr);
        }
    }
}

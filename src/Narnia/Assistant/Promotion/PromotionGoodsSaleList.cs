/*
 * Shows per-product sales made under promotions within a date range, optionally narrowed by btype,
 * warehouse and product ids. Initialize reads the page parameters and builds the labels for the
 * report header. It then hands the ids and the date-only values to
 * PromotionGoodsSaleListPagerSource. That source rebuilds its SQL on each query, adds a LIKE
 * condition only for each id that was given, and sums quantities and totals per product; the pager
 * also totals three columns.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Web.Ajax;
using System.Data.Common;
using Carpa.Zip;
namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionGoodsSaleList : Page
    {
        public override void Initialize()
        {
            base.Initialize();            
            //显示表格上的明细操作按钮
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            //打印按钮的显示
            Context["canPrint"]     = UserLimitPower.GetLoginUserPower(LimitName.PromotionGoodsSaleReport, LimitAction.Print);

            // Time of day is dropped from both dates, and the header receives them formatted as
            // yyyy-MM-dd.
            DateTime promoStartDate = Convert.ToDateTime(pageParams["promoStartDate"]).Date;
            DateTime promoEndDate = Convert.ToDateTime(pageParams["promoEndDate"]).Date;
            IHashObject parameters = new HashObject();
            parameters.Add("promoStartDate", promoStartDate.ToString("yyyy-MM-dd"));
            parameters.Add("promoEndDate", promoEndDate.ToString("yyyy-MM-dd"));
            parameters.Add("bTypeid", pageParams["bTypeid"]);
            parameters.Add("kTypeid", pageParams["kTypeid"]);
            parameters.Add("pTypeid", pageParams["pTypeid"]);
            // A missing id means no filter on that dimension, so the header shows an all-inclusive
            // label instead of a name.
            if (pageParams["bTypeid"] == null) parameters.Add("bfullname", "全部单位");
            else parameters.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["kTypeid"] == null) parameters.Add("kfullname", "全部仓库");
            else parameters.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null) parameters.Add("pfullname", "全部商品");
            else parameters.Add("pfullname", pageParams["pfullname"]);
            Context["params"] = parameters;
            // The raw ids, which may be null, go to the data source, where null causes that filter
            // to be skipped.
            Context["datasource"] = new PromotionGoodsSaleListPagerSource(AppUtils.ConnectionString, pageParams["bTypeid"], 
                pageParams["kTypeid"], pageParams["pTypeid"], promoStartDate,promoEndDate);

        }
    }

    [Serializable]
    public class PromotionGoodsSaleListPagerSource : DbPagerDataSource<PromotionGoodsSaleParams>
    {
        public PromotionGoodsSaleListPagerSource(string connectionString, object bTypeid, object kTypeid, object pTypeid, DateTime promoStartDate, DateTime promoEndDate)
            : base(connectionString)
        {
            // A new parameter object is created here and filled from the constructor arguments.
            queryParams = new PromotionGoodsSaleParams();
            queryParams.bTypeid = bTypeid;
            queryParams.pTypeid = pTypeid;
            queryParams.kTypeid = kTypeid;
            queryParams.promoStartDate = promoStartDate;
            queryParams.promoEndDate = promoEndDate;

        }
        /// <summary>
        /// These names match column aliases produced by DoQuery.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("promoqty");
            items.Add("promototal");
            items.Add("total");
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string strWhere_Stock = string.Empty;
            string strWhere_Btype = string.Empty;
            string strWhere_Ptype = string.Empty;
            // The date parameters are always added because the date condition is always part of
            // the inner query.
            dbHelper.AddParameter("@promostartdate", queryParams.promoStartDate);
            dbHelper.AddParameter("@promoenddate", queryParams.promoEndDate );
            string strWhere_StartEndDate = string.Format(" and  n.date between @promostartdate and @promoenddate");
            if (queryParams.bTypeid != null)
            {
                // Only a supplied id adds its parameter and condition. The btype and warehouse
                // conditions go into the inner query, and the product condition goes into the
                // outer one.
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeid.ToString()));
                strWhere_Btype = string.Format(" and b.typeid like @btypeid");
            }
            if (queryParams.kTypeid != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeid.ToString()));
                strWhere_Stock = string.Format(" and k.typeid like @ktypeid");
            }
            if (queryParams.pTypeid != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeid.ToString()));
                strWhere_Ptype = string.Format(" and p.typeid like @ptypeid");
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // The inner query joins sale rows to their voucher, btype and warehouse, keeps only
            // rows with a nonzero promovchcode, and flips the signs of qty, tptotal and total. The
            // outer query joins products and groups by ptypeid. promoprice is
            // sum(total)/sum(promoqty); for example, a total of 50 over a quantity of 10 gives 5,
            // and a null ratio becomes 0.
            string strInitSql =string.Format( @" select distinct  promovchcode, d.salevchcode,p.typeid as ptypeid ,p.fullname as pfullname,
                                                              p.usercode as pusercode, standard as pstandard, type as ptype, area as parea,unit1 as punit, 
                                                              ifnull(sum(promoqty),0) as promoqty, ifnull(sum(d.total)/sum(promoqty),0) as promoprice, 
                                                              ifnull(sum(promototal),0) as promototal,sum(d.total) as total
                                                      from  ptype p 
                                                      inner join (
                                                                     select a.promovchcode,b.typeid as btypeid,k.typeid as ktypeid,ptypeid,a.vchcode as salevchcode,-a.qty as promoqty,a.total/a.qty as promoprice,
                                                                             -a.tptotal as promototal,n.date,n.profileid,-a.total as total from dlyndx n  
                                                                       inner join dlysale a on n.vchcode = a.vchcode  and n.profileid = a.profileid 
                                                                       inner join btype b on n.btypeid = b.id and n.profileid = b.profileid 
                                                                       inner join stock k on n.ktypeid = k.id and n.profileid = k.profileid 
                                                                       where n.profileid = @profileid and promovchcode <> 0 " +
                                                                          strWhere_StartEndDate + strWhere_Btype +  strWhere_Stock +
                                                                       @"                        
                                                                     ) d
                                                      on d.ptypeid = p.id and d.profileid = p.profileid where p.profileid = @profileid  " + strWhere_Ptype + " group by ptypeid");
                                                     
                                                      
            // GetOrderClause appends the pager's sort after the group by.
            return dbHelper.ExecuteSQL(strInitSql + GetOrderClause());
        }

    }


}

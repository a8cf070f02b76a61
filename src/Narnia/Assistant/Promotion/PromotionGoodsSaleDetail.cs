/*
 * Builds the promotion sale detail report. Initialize checks that the login user may view the
 * detail report and puts print and view flags, the echoed filter values and a pager data source
 * into Context. The pager source keeps the raw page parameters in a serializable params object.
 * DoQuery later reads only that object. It turns each non-null type id into a LIKE filter, adds
 * date, profile and optional redold limits, and returns sale lines that carry a nonzero promotion
 * voucher code. Summary rows add up promoqty, tptotal and total.
 */
using System;
using Carpa.Web.Script;
using System.Data;
namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionGoodsSaleDetail : Page
    {
        public override void Initialize()
        {
            // The permission check runs before base.Initialize and before any page parameter is
            // parsed.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();
            // These truncated dates are only formatted as yyyy-MM-dd for the Context["params"]
            // echo. The data source below gets fresh Convert.ToDateTime values, so any time part
            // in the parameter reaches the SQL BETWEEN unchanged.
            DateTime promoStartDate = Convert.ToDateTime(pageParams["promoStartDate"]).Date;
            DateTime promoEndDate = Convert.ToDateTime(pageParams["promoEndDate"]).Date;
            IHashObject paramsHash = new HashObject();
            paramsHash.Add("bTypeid", pageParams["bTypeid"]);
            paramsHash.Add("kTypeid", pageParams["kTypeid"]);
            paramsHash.Add("pTypeid", pageParams["pTypeid"]);
            paramsHash.Add("promoStartDate", promoStartDate.ToString("yyyy-MM-dd"));
            paramsHash.Add("promoEndDate", promoEndDate.ToString("yyyy-MM-dd"));
            paramsHash.Add("bfullname", Convert.ToString(pageParams["bfullname"]));
            paramsHash.Add("kfullname", Convert.ToString(pageParams["kfullname"]));
            Context["params"] = paramsHash;
            // Convert.ToUInt16 turns a null filter into 0 and throws on a negative value; the
            // result is widened to int for the constructor.
            Context["datasource"] = new PromotionGoodsSaleDetailPagerSource(AppUtils.ConnectionString, pageParams["bTypeid"], pageParams["kTypeid"], pageParams["pTypeid"],
                                                                             Convert.ToDateTime(pageParams["promoStartDate"]), Convert.ToDateTime(pageParams["promoEndDate"]),Convert.ToUInt16(pageParams["filter"]));
        }
    }

    /// <summary>
    /// The type ids are typed object so that null can mean "no filter on this type" in DoQuery.
    /// </summary>
    [Serializable]
    public class PromotionGoodsSaleDetailParams
    {
        public object bTypeid;
        public object kTypeid;
        public object pTypeid;
        public DateTime promoStartDate;
        public DateTime promoEndDate;
        public int filter;
    }

    /// <summary>
    /// The instance is stored in Context; its queryParams is the only query state DoQuery reads.
    /// </summary>
    [Serializable]
    public class PromotionGoodsSaleDetailPagerSource : DbPagerDataSource<PromotionGoodsSaleDetailParams>
    {
        public PromotionGoodsSaleDetailPagerSource(string connectionString, object bTypeid, object kTypeid, object pTypeid, 
                                                   DateTime promoStartDate, DateTime promoEndDate,int filter)
            : base(connectionString)
        {
            queryParams = new PromotionGoodsSaleDetailParams();
            queryParams.bTypeid = bTypeid;
            queryParams.kTypeid = kTypeid;
            queryParams.pTypeid = pTypeid;
            queryParams.promoStartDate = promoStartDate;
            queryParams.promoEndDate = promoEndDate;
            queryParams.filter = filter;
        }

        /// <summary>
        /// These names match the column aliases produced by DoQuery's select.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("promoqty");
            items.Add("tptotal");
            items.Add("total");
        }
        /// <summary>
        /// Builds the extra WHERE text in powerSql alongside matching dbHelper parameters, then
        /// appends it after the fixed promotion condition.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string powerSql = string.Empty;
            // Each id that is not null adds both a parameter and its clause, so the SQL never
            // names a parameter that was not added.
            if (queryParams.bTypeid != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeid.ToString()));
                powerSql += string.Format(" and b.typeid like @btypeid");
            }
            if (queryParams.kTypeid != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeid.ToString()));
                powerSql += string.Format(" and k.typeid like @ktypeid");
            }
            if (queryParams.pTypeid != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeid.ToString()));
                powerSql += string.Format(" and p.typeid like @ptypeid");
            }
            // Only filter 1 restricts the result to rows with a.redold = 0; any other value,
            // including 0, keeps rows of both kinds.
            if(queryParams.filter==1)
                powerSql+=" and a.redold = 0";
            // BETWEEN includes both end values.
            dbHelper.AddParameter("@promoStartDate", queryParams.promoStartDate);
            dbHelper.AddParameter("@promoEndDate", queryParams.promoEndDate);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            powerSql += @" and  a.date between @promoStartDate and @promoEndDate
                                              and a.profileid = @profileid";
            // Quantity, total and tptotal are negated for display. promoprice divides the
            // unnegated total by qty, so the signs cancel: total 100 over qty 3 gives 33.33. When
            // qty is 0 the division yields NULL and ifnull turns it into 0.
            string sql=string.Format(@"select a.Vchcode,a.number as billnumber,a.Date as billdate,p.typeid as ptypeid,
                                                            p.fullname as pfullname,p.standard as pstandard,p.type as ptype,p.area as parea,
                                                             -d.Qty as promoqty,round(ifnull(d.total/d.qty,0),2) as promoprice,p.usercode as pusercode,
                                                            -d.total as total,a.redold,-d.tptotal as tptotal    
                                                    from dlyndx a 
                                                    inner join btype b on a.btypeid = b.id and a.profileid = b.profileid 
                                                    inner join stock k on a.ktypeid = k.id and a.profileid = k.profileid 
                                                    inner join dlysale d on a.Vchcode = d.Vchcode and a.profileid = d.profileid 
                                                    inner join ptype p on d.ptypeid = p.id and a.profileid = p.profileid 
                                                    where d.promovchcode <> 0  " + powerSql);

            // GetOrderClause, from the pager base, is appended after all the WHERE conditions.
            return dbHelper.ExecuteSQL(sql+ GetOrderClause());
            
        }
    }
}

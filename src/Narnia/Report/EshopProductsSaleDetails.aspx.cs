/*
 * Lists one online shop's product movements over a date range: shipped orders, reissue orders and
 * returns. Initialize gathers dates, shop id and names into a hash. That hash goes both to the
 * page context and to the data source constructor, which copies the formatted dates and shop id.
 * DoQuery unions three queries, adds product names, binds the range as whole days and applies the
 * grid's sort to the result's default view. backqty, alloutqty and total are summed.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Narnia;
using RalrarixWeb.UI.Controls.ReportGrid;
using Narnia.UI.Controls;
using RalrarixWeb.UI.Controls;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [NeedLogin]
    public class EshopProductsSaleDetails : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            
            base.Initialize();

            IHashObject param = new HashObject();
            // Dates are stored twice. The lowercase keys hold yyyy-MM-dd text that the data source
            // reads, and StartDate/EndDate keep the raw values for the page.
            param.Add("startdate", Convert.ToDateTime(pageParams["StartDate"]).ToString("yyyy-MM-dd"));
            param.Add("enddate", Convert.ToDateTime(pageParams["EndDate"]).ToString("yyyy-MM-dd"));
            param.Add("StartDate", pageParams["StartDate"]);
            param.Add("EndDate", pageParams["EndDate"]);
            param.Add("fullname", pageParams["pfullname"]);
            // A missing eshopId defaults to "0". The value stays a string and is bound as-is to
            // @eshopid.
            string eshopId = pageParams.ContainsKey("eshopId") ? pageParams["eshopId"].ToString() : "0";
            param.Add("eshopId", eshopId);
            param.Add("eshopfullname", pageParams["eshopfullname"]);
            Context["params"] = param;
            Context["datasource"] = new EshopProductsSaleDetailsSource(param);
        }
    }

    #region 分析方式参数

    [Serializable]
    public class EshopProductsSaleDetailsParams
    {
        public string startdate = "";
        public string enddate = "";
        public string eshopid = "0";
        public string sortClause;

    }

    #endregion//分析方式参数

    #region 分页的数据源定义
    
    [Serializable]
    public class EshopProductsSaleDetailsSource : DbPagerDataSource<EshopProductsSaleDetailsParams>
    {
        public EshopProductsSaleDetailsSource(IHashObject param)
            : base(AppUtils.ConnectionString)
        {            
            this.queryParams.startdate = param["startdate"].ToString();
            this.queryParams.enddate = param["enddate"].ToString();
            this.queryParams.eshopid = param["eshopId"].ToString();
        }
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("backqty");
            items.Add("alloutqty");
            items.Add("total");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // Read on every query, so the latest grid sort is the one applied to the returned
            // view.
            queryParams.sortClause = this.GetDataViewSort();
            // The first part takes non-discarded sends with sendstatus 100 and createType other
            // than 2. The second takes createType 2 sends with no send-status filter, dating them
            // by createTime when sendDate is empty or null and matching either date to the range.
            // The third takes refund lines whose source send passes the first part's filters,
            // putting qty in backqty and negating total. All parts require pstatus 0, the profile
            // and the shop, and the result is ordered by date.
            string sql =@"select a.*,p.fullname as ptypefullname from 
                            (
                                /* 没有合并的订单和合并的订单*/
                                select send.vchcode,send.number,send.sendDate as date,send.summary,bak.comment,bak.PtypeId,
                                    0 as backqty,bak.qty as alloutqty,bak.price,bak.total,
                                (case send.createType when 0 then '原单' when 1 then '手工' else '补发' end) as ordertype
                                from Dlyndx_EShopOrder_Send as send
                                left join Bakdly_EShopOrder_Send as bak on send.vchcode= bak.vchcode 
                                and send.profileid=bak.profileid 
                                where send.discarded=0 and send.sendstatus=100 and bak.pstatus=0 and send.createType<>2
                                and send.profileid=@profileid and bak.profileid=@profileid 
                                and send.eshopid=@eshopid and bak.eshopid=@eshopid and send.sendDate between @begin and @end

                                UNION ALL

                                /*补发订单，包括发货和未发货*/
                                select des.vchcode,des.number,
                                (case when des.sendDate ='' or des.sendDate is null then des.createTime else des.sendDate end) as date,
		                                des.summary,bak.comment,bak.PtypeId,
                                        0 as backqty,bak.qty as alloutqty,bak.price,bak.total,'补发' as ordertype
                                from Dlyndx_EShopOrder_Send as des
                                left join Bakdly_EShopOrder_Send as bak on des.vchcode= bak.vchcode 
                                and des.profileid=bak.profileid 
                                where des.profileid=@profileid and bak.profileid=@profileid and 
                                des.discarded=0 and bak.pstatus=0 and des.createtype=2 
                                and des.eshopid=@eshopid and bak.eshopid=@eshopid and (des.createTime between @begin and @end or des.sendDate between @begin and @end)

                                UNION ALL

	                            /* 退货订单*/
                                select dly.vchcode,dly.number,dly.date,dly.summary,bak.comment,bak.PtypeId,
                                    bak.qty as backqty,0 as alloutqty,bak.price,(-bak.total),'退货' as ordertype 
                                from Dlyndx_EShopOrder_Refund as dly
                                left join Bakdly_EShopOrder_Refund as bak on dly.vchcode = bak.vchcode 
                                and dly.profileid=bak.profileid 
                                left join Dlyndx_EShopOrder_Send as send on send.vchcode = dly.srcSendVchcode 
                                and send.profileid=dly.profileid 
                                where dly.profileid=@profileid and bak.profileid=@profileid and send.profileid=@profileid and 
                                send.createtype<>2 and send.discarded=0 and send.sendstatus=100 and bak.pstatus=0
                                and dly.eshopid=@eshopid and bak.eshopid=@eshopid and dly.date between @begin and @end 
                        ) as a
                        left join ptype as p on p.id = a.PtypeId
                        order by a.date";

            // @end is the end day plus one day minus one second, i.e. 23:59:59 of the end day, so
            // that whole day is covered. Both bounds are bound as DateTime.ToString text in the
            // current culture's format.
            dbHelper.AddParameter("@begin", Convert.ToDateTime(queryParams.startdate).ToString());
            dbHelper.AddParameter("@end", Convert.ToDateTime(queryParams.enddate).AddDays(1).AddSeconds(-1).ToString());
            dbHelper.AddParameter("@eshopid", queryParams.eshopid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt = dbHelper.ExecuteSQL(sql);
            // Only DefaultView is sorted. The table rows keep the SQL order by date, while the
            // view follows the grid sort.
            dt.DefaultView.Sort = queryParams.sortClause;
            return dt;
        }
    }

    #endregion//分页的数据源定义

}

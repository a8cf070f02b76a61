/*
 * Produces a freight report for a date range. Initialize reads begindate and enddate from the
 * query string and puts the print permission, a date label and both dates into the context. It
 * then hands the dates to BtypeShippingSaleSource. That source's DoQuery sums, per freight btype,
 * the customer freight fees from Dlyndx_EShopOrder_Send and the dlyndx totals of one voucher type.
 * It takes facttotal minus customerpaytotal as total, then filters the rows by showtype.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
using System.Data;
namespace Narnia.Report
{
    [NeedLogin]
    public class BtypeShippingSale : Page
    {

        public override void Initialize()
        {
            base.Initialize();

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.FreightFeeStat, LimitAction.Print);

            // A missing begindate or enddate leaves the value null, and the ToString calls below
            // then throw NullReferenceException.
            object begin = Request.QueryString["begindate"];
            object end = Request.QueryString["enddate"];
            Context["daterange"] = "日期："+begin.ToString() + "至" + end.ToString();
            Context["begin"] = begin;
            Context["end"] = end;
            Context["datasource"] = new BtypeShippingSaleSource(begin.ToString(), end.ToString());
        }
    }

    [Serializable]
    public class BtypeShippingSaleParams
    {
        public string fullname = "";
        public string usercode = "";
        public string begindate="";
        public string enddate="";
        /// <summary>
        /// showtype "0" applies no filter, "1" keeps rows whose total is nonzero and "2" keeps rows
        /// whose total is zero; the constructor leaves it at "0".
        /// </summary>
        public string showtype = "0";
    }

    [Serializable]
    public class BtypeShippingSaleSource : DbPagerDataSource<BtypeShippingSaleParams>
    {
        public BtypeShippingSaleSource(string begin, string end)
            : base(AppUtils.ConnectionString)
        {
            queryParams.begindate = begin;
            queryParams.enddate = end;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("customerpaytotal");
            items.Add("facttotal");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // tab1 groups this profile's send rows that have a nonblank, nonzero freightBTypeId,
            // sendStatus 100, discarded 0 and isMergeSrc 0; tab2 groups dlyndx rows by btypeid.
            // The left join keeps freight btypes with no tab2 rows and gives them facttotal 0, so
            // fees of 120.00 give a total of -120.00. A freight id with no matching btype row
            // yields null id, fullname and usercode.
            string sql = @"select b.id,b.fullname,b.usercode,tab.customerpaytotal,ifnull(tab.facttotal,0.00) as facttotal,
                            ifnull(ifnull(tab.facttotal,00) - ifnull(tab.customerpaytotal,0.00),0.00) as total
                             from 
                                (select tab1.freightBTypeId,ifnull(tab1.customerpaytotal,0.00) as customerpaytotal,
                                        ifnull(tab2.paytotal,0.00) as facttotal
                                     from 
                                        (select freightBTypeId,ifnull(sum(customerFreightFee),0.00) as customerpaytotal
                                            from Dlyndx_EShopOrder_Send 
                                            where freightBTypeId is not null and freightBTypeId <> '' and freightBTypeId <> '0'
                                            and sendDate is not null and discarded=0  and sendStatus=100 and profileid=@profileid 
                                            and  isMergeSrc=0 and sendDate between @begin and @end 
							                group by freightBTypeId) 
                                        as tab1
                                        left join 
                                        (select btypeid as freightbtypeid,ifnull(sum(total),0.00) as paytotal from dlyndx 
                                            where profileid=@profileid and redold=0 and 
                                            date between @begin and @end and vchtype=36 and dlytype=1 
						                    group by btypeid) 
                                        as tab2
                                        on tab1.freightBTypeId = tab2.freightBTypeId) as tab
                                left join btype as b on tab.freightBTypeId = b.id";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", Convert.ToDateTime(queryParams.begindate).ToShortDateString());
            // @end is the end day plus one day less one second, which is the last second of the
            // end day, so BETWEEN covers that whole day; both strings use the current culture's
            // date format.
            dbHelper.AddParameter("@end", Convert.ToDateTime(queryParams.enddate).AddDays(1).AddSeconds(-1).ToString());

            DataTable orderInfos = dbHelper.ExecuteSQL(sql);

            FilterShowType(orderInfos);
            
            return orderInfos;
        }

        private void FilterShowType(DataTable btypeInfos)
        {
            // The filter is set on DefaultView, so the returned table still holds every row; only
            // code that reads DefaultView sees the showtype filter.
            if (btypeInfos == null || btypeInfos.Rows.Count <= 0)
                return;

            if (queryParams.showtype == "1")
            {
                btypeInfos.DefaultView.RowFilter = " total<>0 ";
            }
            else if (queryParams.showtype == "2")
            {
                btypeInfos.DefaultView.RowFilter = " total=0 ";
            }
        }
    }
}

/*
 * Produces a per-shop online sales summary for a date range. Initialize reads begindate and
 * enddate from the query string, sets the print and detail-report flags and a range label, and
 * creates EShopSalePagerSource. That source's DoQuery passes the sort clause to
 * EShopSaleHelper.DoQuery, which runs three queries: shop totals, distinct customers and
 * settlement cost. It then merges their results row by row in memory. Derived columns are filled
 * in three passes, because the share percentages need grand totals that exist only after a full
 * pass.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Data;
using Carpa.Web.Ajax;
using System.Data;
using System.Web.Services.Protocols;
using Narnia.Models;

namespace Narnia.Report
{
    [NeedLogin]
    public class EShopSale : Page
    {
        public override void Initialize()
        {
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.EShopSaleStat, LimitAction.Print);
            object startDate = this.Request.QueryString["begindate"];
            object endDate = this.Request.QueryString["enddate"];
            // The dates stay as raw query strings here; they are parsed to DateTime only when the
            // query runs.
            Context["daterange"] = "查询时间: " + startDate.ToString() + " 至 " + endDate.ToString();
            this.Context["beginDate"] = startDate;
            this.Context["endDate"] = endDate;

            this.Context["datasource"] = new EShopSalePagerSource(startDate.ToString(), endDate.ToString());
            // detailReport tells the page whether the DetailReport view right is held;
            // CheckUserPower runs a check on the same right when the client calls it.
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();
        }

        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }
    }

    [Serializable]
    public class EShopSaleParams
    {
        public string begindate = "";
        public string enddate = "";
        public string orderClause;
    }

    [Serializable]
    public class EShopSalePagerSource : DbPagerDataSource<EShopSaleParams>
    {
        public EShopSalePagerSource(string begin, string end) :
            base(AppUtils.ConnectionString)
        {
            // The dates are kept as strings; EShopSaleHelper converts them with Convert.ToDateTime
            // for every query it runs.
            this.queryParams.begindate = begin;
            this.queryParams.enddate = end;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // These names refer to columns of the table that EShopSaleHelper.DoQuery returns.
            base.AddSummaryItems(items);
            items.Add("costtotal");
            items.Add("saleearntotal");
            items.Add("salecount");
            items.Add("total");
            items.Add("mallfee");
            items.Add("customerfreightfee");
            items.Add("freightfee");
            items.Add("earntotal");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            var helper = new EShopSaleHelper(dbHelper);
            // The helper applies this as DefaultView.Sort after its in-memory passes, because
            // columns such as saleearntotal and income_rate get their values only there.
            queryParams.orderClause = GetDataViewSort();//传进去排序语句
            return helper.DoQuery(queryParams);
        }
    }

    public class EShopSaleHelper
    {
        private DbHelper dbHelper;

        public EShopSaleHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(EShopSaleParams queryParams)
        {
            // totalCount and totalearn collect grand totals over all shops, and the percentage
            // columns divide by them.
            decimal totalCount = 0;
            decimal totalearn = 0;            
            // The union adds up five signed parts for each shop. Unmerged sent orders and merged
            // orders add counts and amounts. Supplement orders add when either their send date or
            // their create time is in range. Refunds subtract amounts. Full refunds, where the
            // refund total equals the send total, subtract one from the count. The selects are
            // joined by position, not by name, so every branch lists its columns in the same order.
            string sql = @"select e.fullname,e.id as eshopid,ifnull(sale.salecount,0) as salecount,ifnull(sale.total,0.00) as total,
                            0.00 as kedanjia,0.00 as total_rate,0.00 as saleearntotal,0.00 as income_rate,0.00 as costtotal,
                        ifnull(sale.mallfee,0.00) mallfee, ifnull(sale.freightFee,0.00) freightFee,ifnull(sale.customerFreightFee,0.00) customerFreightFee
                        ,(ifnull(sale.total,0.00) - ifnull(sale.mallfee,0.00) - ifnull(sale.freightFee,0.00) + ifnull(sale.customerFreightFee,0.00)) as earntotal

                        from 
                        eshop as e left join
                        (
                        SELECT SUM(ifnull(b.salecount,0)) AS salecount,b.eshopId AS eshopId,sum(ifnull(total,0.00)) as total
                        ,sum(ifnull(mallfee,0.00)) as mallfee
                        ,sum(ifnull(freightFee,0.00)) as freightFee
                        ,sum(ifnull(customerFreightFee,0.00)) as customerFreightFee
                        FROM
                        (   
                            /*未合并的订单数量以及金额*/        
                            SELECT eshopid,COUNT(1)as salecount,cast(round(SUM(IFNULL(total,0)),2) as decimal(18, 4)) AS total
                                ,cast(round(SUM(IFNULL(mallfee,0)),2) as decimal(18, 4)) AS mallfee
                                ,cast(round(SUM(IFNULL(customerFreightFee,0)),2) as decimal(18, 4)) AS customerFreightFee
                                ,cast(round(SUM(IFNULL(freightFee,0)),2) as decimal(18, 4)) AS freightFee
                                FROM dlyndx_eshoporder_send 
                                WHERE createType<>2 AND sendStatus=100 AND ismerged=0 AND isMergesrc=0 
                                AND senddate BETWEEN @begin AND @end and discarded=0 and profileid=@profileid GROUP BY eshopId
                                        
                            UNION ALL
			                /*合并订单数量以及金额*/ 
                            SELECT eshopid,COUNT(1) AS salecount,cast(round(SUM(IFNULL(total,0)),2) as decimal(18, 4)) AS total
                                ,cast(round(SUM(IFNULL(mallfee,0)),2) as decimal(18, 4)) AS mallfee 
                                ,cast(round(SUM(IFNULL(customerfreightfee,0)),2) as decimal(18, 4)) AS customerfreightfee
                                ,cast(round(SUM(IFNULL(freightfee,0)),2) as decimal(18, 4)) AS freightfee
                                FROM dlyndx_eshoporder_send WHERE sendStatus=100 and ismerged=1 AND createType<>2 and discarded=0 
						        AND senddate BETWEEN @begin AND @end and profileid=@profileid GROUP BY eshopId 
                			
                            UNION ALL
                            /*退补订单数量以及金额,包括发货的未发货的*/ 
                            SELECT eshopid,COUNT(1) AS salecount,cast(round(SUM(IFNULL(total,0)),2) as decimal(18, 4)) AS total 
                                ,cast(round(SUM(IFNULL(mallfee,0)),2) as decimal(18, 4)) AS mallfee
                                ,cast(round(SUM(IFNULL(customerFreightFee,0)),2) as decimal(18, 4)) AS customerFreightFee
                                ,cast(round(SUM(IFNULL(freightFee,0)),2) as decimal(18, 4)) AS freightfee
                                FROM dlyndx_eshoporder_send WHERE createType=2 and discarded=0 
						        AND (senddate BETWEEN @begin AND @end or createTime between @begin and @end) and profileid=@profileid GROUP BY eshopId 

			                UNION ALL
			                /*单纯退货订单金额*/ 
			                SELECT eshopid,0 AS salecount,cast(round(SUM(IFNULL(-total,0)),2) as decimal(18, 4)) AS total 
                                ,cast(round(SUM(IFNULL(-mallfee,0)),2) as decimal(18, 4)) AS mallfee
                                ,0.00 AS customerFreightFee
                                ,0.00 AS freightFee
                                FROM Dlyndx_EShopOrder_Refund
                                WHERE (destSendVchcode<>''or destSendVchcode <>'0' or destSendVchcode is not null)  AND date BETWEEN @begin 
                                AND @end and profileid=@profileid GROUP BY eshopId 
                			
			                UNION ALL
                            /*完全退货订单数*/ 
                            select eshopid,(-COUNT(1)) AS salecount,0.00 as total
                                ,cast(round(SUM(IFNULL(-mallfee,0)),2) as decimal(18, 4)) AS mallfee
                                ,0.00 AS customerFreightFee
                                ,0.00 AS freightFee from 
                            (
                                select send.eshopid,send.vchcode,send.senddate,dly.mallfee 
                                    from dlyndx_eshoporder_send as send
                                    left join Dlyndx_EShopOrder_Refund as dly on send.vchcode = dly.srcSendVchcode 
                                        and send.profileid = dly.profileid
                                    where send.sendStatus=100 AND send.createType<>2 and send.discarded=0 
                                    and send.profileid=@profileid and dly.profileid=@profileid and send.total = dly.total 
                                    and (dly.destSendVchcode='' or dly.destSendVchcode='0' or dly.destSendVchcode is null) 
                            ) as tab1
                            where senddate BETWEEN @begin AND @end group by eshopid
            			
                        ) as b GROUP BY b.eshopId) as sale on sale.eshopId=e.id where e.profileid=@profileid and e.deleted=0";

            //将日期转换为时间(开始时间，结束时间以及结束时间+1天-1秒)
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Each query binds its own profile id, begin and end, built the same way from
            // queryParams.
            dbHelper.AddParameter("@begin", Convert.ToDateTime(queryParams.begindate).ToString());           
            // The end bound is the end date plus one day minus one second. A date-only value of
            // midnight thus becomes 23:59:59 on the same day, and BETWEEN covers the whole last
            // day.
            dbHelper.AddParameter("@end", Convert.ToDateTime(queryParams.enddate).AddDays(1).AddSeconds(-1).ToString());
            // The result has one row per undeleted shop of the profile, and ifnull gives zeros to
            // shops with no sends or refunds in range. kedanjia, total_rate, saleearntotal,
            // income_rate and costtotal are 0.00 placeholders filled below. earntotal starts as
            // total minus mall fee and freight fee, plus customer freight fee.
            DataTable dt = dbHelper.ExecuteSQL(sql);

            //客单价
            string customerCountSql = @"select a.eshopid,count(a.customerShopAccount) as customercount from 
                            ( 
	                            select a.eshopid,a.customerShopAccount from 
	                            (          
		                            SELECT eshopid,customerShopAccount FROM dlyndx_eshoporder_send 
                                       WHERE createType<>2 AND sendStatus=100 and profileid=@profileid 
                                       AND senddate BETWEEN @begin AND @end and discarded=0
                                ) as a group by eshopid,customerShopAccount
                            ) as a group by eshopid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", Convert.ToDateTime(queryParams.begindate).ToString());
            dbHelper.AddParameter("@end", Convert.ToDateTime(queryParams.enddate).AddDays(1).AddSeconds(-1).ToString());
            // The inner GROUP BY on eshopid and customerShopAccount removes repeats, so a shop
            // whose sent, non-supplement orders come from accounts A, A and B counts 2 customers.
            IHashObjectList customerCount = dbHelper.Select(customerCountSql);

            //结算
            string costPriceSql =
            @"select id,ROUND(SUM(IFNULL(-sale.costtotal,0)) ,2) costtotal from eshop as e 
                                left join dlysale as sale on e.id = sale.eshopid and sale.profileid=@profileid and sale.pstatus=0  
                                AND sale.vchtype IN (11,45) and sale.date between @begin and @end
                                left join dlyndx on dlyndx.vchcode = sale.vchcode  and dlyndx.profileid = @profileid and dlyndx.redold=0
                                where e.profileid=@profileid  AND deleted=0  group by e.id";
            
            //将日期转换为时间(开始时间，结束时间以及结束时间+1天-1秒)
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", Convert.ToDateTime(queryParams.begindate).ToString());
            dbHelper.AddParameter("@end", Convert.ToDateTime(queryParams.enddate).AddDays(1).AddSeconds(-1).ToString());
            // Cost is the negated sum of costtotal over the shop's dlysale rows of voucher types
            // 11 and 45 with pstatus 0 in range. The left join from eshop gives a row with 0 to
            // shops that have no such rows.
            DataTable cost = dbHelper.ExecuteSQL(costPriceSql);
            foreach (DataRow row in dt.Rows)
            {
                // The shop id is converted to a number first, so the filter text is a plain
                // numeric string; a shop without exactly one cost row keeps the 0.00 placeholder.
                DataRow[] rows = cost.Select("id='" + Convert.ToUInt64(row["eshopid"]) + "'");
                if (rows != null && rows.Length == 1)
                {
                    row["costtotal"] = Convert.ToDecimal(rows[0]["costtotal"]);
                }
            }
            // This pass must finish before the next one, because total_rate and income_rate divide
            // by the totalCount and totalearn it builds.
            foreach (DataRow row in dt.Rows)
            {               
                decimal total = decimal.Parse(row["total"].ToString());
                totalCount += total;
                // Worked case: total 100 and cost 60 give a saleearntotal of 40. With mall fee 5,
                // freight fee 8 and customer freight fee 3, earntotal goes from 90 to 30.
                row["saleearntotal"] = Convert.ToDecimal(row["total"]) - Convert.ToDecimal(row["costtotal"]);
                //销售毛利 = 应收金额 - 平台服务费 - 平台物流费 +发货物流费 - 结算

                row["earntotal"] = Convert.ToDecimal(row["earntotal"])- Convert.ToDecimal(row["costtotal"]);
                // totalearn sums saleearntotal, not earntotal, so income_rate is each shop's share
                // of total minus cost.
                totalearn += decimal.Parse(row["saleearntotal"].ToString());
            }
            foreach (DataRow row in dt.Rows)
            {
                decimal total = decimal.Parse(row["total"].ToString());
                //计算客单价
                IHashObject countobj = new HashObject();
                // With no customer rows at all, countobj stays an empty HashObject; when Find
                // yields null for a shop, the customer count becomes 0.
                if (customerCount != null && customerCount.Count > 0)
                {
                    countobj = customerCount.Find("eshopid",row["eshopid"]);
                }
                decimal bcusttotal = countobj == null ? 0 :countobj.GetValue<decimal>("customercount");
                // kedanjia is the shop total per distinct customer, so 300 over 4 customers gives
                // 75; zero customers gives 0 instead of a division.
                row["kedanjia"] = bcusttotal == 0 ? 0 : total / bcusttotal;
                // total_rate is the shop's share of the grand total in percent, rounded to two
                // places, so 25 of 200 gives 12.5; income_rate is left unrounded here.
                row["total_rate"] = totalCount == 0 ? 0 : Math.Round(Convert.ToDecimal(row["total"]) / totalCount * 100, 2);
                row["income_rate"] = totalearn == 0 ? 0 : Convert.ToDecimal(row["saleearntotal"]) / totalearn * 100;
            }
            // The cost-related columns are handed to AppUtils.FormatCostPrice, and the sort is
            // then set on the view of the table it returns, so the underlying row order is
            // unchanged.
            DataTable dtsource = AppUtils.FormatCostPrice(dt, "costtotal", "total_rate", "income_rate", "saleearntotal","earntotal");
            dtsource.DefaultView.Sort = queryParams.orderClause;
            return dtsource;
        }
    }
}

/*
 * Produces a consignment balance report for one level of the product tree.
 * ConsignBalance.Initialize checks view permission and publishes the print, detail and cost-price
 * permissions, the date range and the unit label. It then hands btypeid and the dates to
 * ConsignBalanceDataSource. DoQuery lists the children of one parent, gives each a zeroed row and
 * runs six aggregate passes in turn: opening from documents, opening from inicommission, receipts,
 * a vchtype 50 pass, returns and settlements. Each pass is folded into the rows by typeid prefix.
 * The last step derives the closing quantity and value, drops rows by showtype and formats the
 * cost column.
 */
using System;
using System.Linq;
using System.Data;
using Carpa.Web.Script;
using Narnia.Core;
using System.Data.Common;

namespace Narnia.Report
{
    [NeedLogin]
    public class ConsignBalance : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // View permission is checked before any Context value is set. The other three
            // permissions are only read and passed to the page as flags.
            UserLimitPower.CheckLoginUserPower(LimitName.ConsignBalanceQuery, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBalanceQuery, LimitAction.Print);
            Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            Context["begindate"] = Request["beginDate"].ToString();
            Context["enddate"] = Request["endDate"].ToString();
            // An empty btypename falls back to the all-units label, which is used both in the
            // display text and under the btypename key.
            string typename = Request["btypename"].ToString() == "" ? "全部单位" : Request["btypename"].ToString();
            Context["btypefullname"] = "往来单位:" + typename;
            Context["btypename"] = typename;
            // The etypeid key receives the btypeid request value.
            Context["etypeid"] = Request["btypeid"].ToString();
            // The data source keeps only the unit id and the dates; the queries run later in
            // DoQuery.
            Context["list"] = new ConsignBalanceDataSource(Request["btypeid"].ToString(), Request["beginDate"].ToString(), Request["endDate"].ToString());

            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }
    }

    /// <summary>
    /// Query state lives in queryParams. The constructor sets btypeid and the dates, while DoQuery
    /// also reads parid and showtype, which it does not set.
    /// </summary>
    [Serializable]
    public class ConsignBalanceDataSource : DbPagerDataSource<param>
    {
        public ConsignBalanceDataSource(string btypeid, string begindate, string enddate)
            : base(AppUtils.ConnectionString)
        {
            queryParams.btypeid = btypeid;
            queryParams.begindate = begindate;
            queryParams.enddate = enddate;
        }

        /// <summary>
        /// Registers for summary the eleven decimal columns that DoQuery fills. The price averages
        /// avgprice and avgbalancetotal are left out.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("preqty");
            items.Add("pretotal");
            items.Add("inqty");
            items.Add("total");
            items.Add("backqty");
            items.Add("backtotal");
            items.Add("balanceqty");
            items.Add("balancetotal");
            items.Add("nowqty");
            items.Add("nowtotal");
            items.Add("nowcosttotal");
        }

        /// <summary>
        /// Here a null or empty btypeid means no unit filter, which matches the btypefilter check
        /// in DoQuery.
        /// </summary>
        private void AddBtypeParameter(DbHelper dbHelper)
        {
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
        }

        /// <summary>
        /// Every pass below adds into the same rows and nothing resets them in between, so the
        /// order of the passes matters only for avgprice.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            DataTable datasource = new DataTable();
            datasource.Columns.Add("id");
            datasource.Columns.Add("usercode");
            datasource.Columns.Add("fullname");
            datasource.Columns.Add("standard");
            datasource.Columns.Add("type");
            datasource.Columns.Add("typeid");
            datasource.Columns.Add("ptypeunit");
            datasource.Columns.Add("preqty", typeof(decimal));
            datasource.Columns.Add("pretotal", typeof(decimal));
            datasource.Columns.Add("inqty", typeof(decimal));
            datasource.Columns.Add("avgprice", typeof(decimal));
            datasource.Columns.Add("total", typeof(decimal));
            datasource.Columns.Add("backqty", typeof(decimal));
            datasource.Columns.Add("backtotal", typeof(decimal));
            datasource.Columns.Add("balanceqty", typeof(decimal));
            datasource.Columns.Add("avgbalancetotal", typeof(decimal));
            datasource.Columns.Add("balancetotal", typeof(decimal));
            datasource.Columns.Add("nowqty", typeof(decimal));
            datasource.Columns.Add("nowtotal", typeof(decimal));
            datasource.Columns.Add("nowcosttotal", typeof(decimal));
            datasource.Columns.Add("sonnum");

            DataTable temp = new DataTable();
            ulong parid;
            // A parid of "0" or empty starts from the ptype root; any other value is parsed as the
            // parent id. Only direct children get rows, and deeper products reach them through the
            // typeid prefix match.
            if (queryParams.parid == "0" || string.IsNullOrEmpty(queryParams.parid))
            {
                parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
            }
            else
            {
                parid = Convert.ToUInt64(queryParams.parid);
            }
            dbHelper.AddParameter("@parid", parid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = @"select a.* from ptype a where a.leveal<>0 and a.deleted=0 and a.parid =@parid  and a.profileid=@profileid  
                            group by a.id,a.usercode,a.fullname,a.type,a.area,a.unit1,a.sonnum";
            temp = dbHelper.ExecuteSQL(sql);
            // 扫描商品表 填充datasource
            foreach (DataRow ptyperow in temp.Rows)
            {
                DataRow row = datasource.NewRow();
                row["usercode"] = ptyperow["usercode"];
                row["fullname"] = ptyperow["fullname"];
                row["standard"] = ptyperow["standard"];
                row["type"] = ptyperow["type"];
                row["typeid"] = ptyperow["typeid"];
                row["ptypeunit"] = ptyperow["Unit1"];
                row["id"] = ptyperow["id"];
                row["sonnum"] = ptyperow["sonnum"];

                // Every counter starts at 0, so the later passes can use Convert.ToDecimal on them
                // without null checks.
                row["preqty"] = "0";
                row["pretotal"] = "0";
                row["inqty"] = "0";
                row["avgprice"] = "0";
                row["total"] = "0";
                row["backqty"] = "0";
                row["backtotal"] = "0";
                row["balanceqty"] = "0";
                row["avgbalancetotal"] = "0";
                row["balancetotal"] = "0";
                row["nowqty"] = "0";
                row["nowtotal"] = "0";
                row["nowcosttotal"] = "0";

                datasource.Rows.Add(row);
            }

            // 统计
            // 期初

            string btypefilter = "";
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
                btypefilter = " and btypeid=@btypeid";
            }
            // Opening from documents dated before @begin. vchtype 50 rows count toward total and
            // cost but add zero quantity through the if(). Result rows come from the dlyother
            // aggregate, and dlysale sums are added only for ptypeids that also appear there.
            sql = string.Format(@"select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.costtotal,0)+ifnull(b.costtotal,0)) costtotal,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from 
                            (select sum(if (vchtype=50,0, qty))  qty,ptypeid,sum(total) total,sum(costtotal) costtotal from  dlyother where profileid=@profileid and date <@begin  and ktypeid='2' {0} group by ptypeid) a
                            left join (select sum(qty) qty,ptypeid,sum(total) total,sum(costtotal) costtotal  from dlysale where profileid=@profileid and date <@begin  and ktypeid='2' {0} group by ptypeid)b
                            on a.ptypeid=b.ptypeid left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid", btypefilter);

            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            AddBtypeParameter(dbHelper);
            temp = dbHelper.ExecuteSQL(sql);
            // 扫描商品表 填充datasource
            foreach (DataRow ptyperow in datasource.Rows)
            {
                // Prefix match: a row with typeid "001" collects every aggregate row whose typeid
                // starts with "001". So a category totals its descendants and a leaf matches its
                // own rows.
                DataRow[] editrows = temp.Select("typeid like '" + ptyperow["typeid"].ToString() + "%'");
                foreach (var row in editrows)
                {
                    ptyperow["pretotal"] = Convert.ToDecimal(ptyperow["pretotal"]) + Convert.ToDecimal(row["total"]);
                    ptyperow["preqty"] = Convert.ToDecimal(ptyperow["preqty"]) + Convert.ToDecimal(row["qty"]);
                    ptyperow["nowcosttotal"] = Convert.ToDecimal(ptyperow["nowcosttotal"]) + Convert.ToDecimal(row["costtotal"]);
                }
            }
            // 统计
            // 期初
            sql = string.Format(@"select inicommission.ptypeid,inicommission.btypeid,sum(inicommission.qty) qty,inicommission.type,sum(inicommission.taxtotal) taxtotal
                          ,sum(inicommission.costtotal) costtotal
                          ,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =1 {0}  group by inicommission.ptypeid", btypefilter);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            AddBtypeParameter(dbHelper);
            temp = dbHelper.ExecuteSQL(sql);
            // 扫描商品表 填充datasource
            foreach (DataRow ptyperow in datasource.Rows)
            {
                DataRow[] editrows = temp.Select("typeid like '" + ptyperow["typeid"].ToString() + "%'");
                foreach (var row in editrows)
                {
                    ptyperow["pretotal"] = Convert.ToDecimal(ptyperow["pretotal"]) + Convert.ToDecimal(row["taxtotal"]);
                    ptyperow["preqty"] = Convert.ToDecimal(ptyperow["preqty"]) + Convert.ToDecimal(row["qty"]);
                    ptyperow["nowcosttotal"] = Convert.ToDecimal(ptyperow["nowcosttotal"]) + Convert.ToDecimal(row["costtotal"]);
                }
            }
            //统计 收货 
            sql = string.Format(@"select ifnull(sum(qty),0) qty,ptypeid,ifnull((sum(price)/count(*)),0) avgprice,ifnull(sum(total),0) total ,sum(dlyother.costtotal) costtotal,ptype.typeid 
                                               from dlyother left join ptype on ptype.id=dlyother.ptypeid  where dlyother.profileid=@profileid and ptype.profileid=@profileid and date between @begin and @end 
                                                   and vchtype=25  and ktypeid='2' {0} group by ptypeid ", btypefilter);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddBtypeParameter(dbHelper);
            temp = dbHelper.ExecuteSQL(sql);
            // 扫描商品表 填充datasource
            foreach (DataRow ptyperow in datasource.Rows)
            {
                DataRow[] editrows = temp.Select("typeid like '" + ptyperow["typeid"].ToString() + "%'");
                foreach (var row in editrows)
                {
                    ptyperow["total"] = Convert.ToDecimal(ptyperow["total"]) + Convert.ToDecimal(row["total"]);
                    ptyperow["inqty"] = Convert.ToDecimal(ptyperow["inqty"]) + Convert.ToDecimal(row["qty"]);
                    ptyperow["nowcosttotal"] = Convert.ToDecimal(ptyperow["nowcosttotal"]) + Convert.ToDecimal(row["costtotal"]);
                }
                // Compares the value, because the decimal column may format zero with any scale,
                // and dividing by zero would throw.
                if (Convert.ToDecimal(ptyperow["inqty"]) != 0)
                    ptyperow["avgprice"] = Convert.ToDecimal(ptyperow["total"]) / Convert.ToDecimal(ptyperow["inqty"]);
                else
                    ptyperow["avgprice"] = new decimal(0);
            }

            //统计 收消售退
            sql = string.Format(@"select sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,sum(total) total ,sum(dlyother.costtotal) costtotal,ptype.typeid 
                                               from dlyother left join ptype on ptype.id=dlyother.ptypeid  where dlyother.profileid=@profileid and ptype.profileid=@profileid and date between @begin and @end 
                                                   and vchtype=50  and ktypeid='2' {0} group by ptypeid ", btypefilter);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddBtypeParameter(dbHelper);

            temp = dbHelper.ExecuteSQL(sql);
            // 扫描商品表 填充datasource
            foreach (DataRow ptyperow in datasource.Rows)
            {
                DataRow[] editrows = temp.Select("typeid like '" + ptyperow["typeid"].ToString() + "%'");
                foreach (var row in editrows)
                {
                    ptyperow["total"] = Convert.ToDecimal(ptyperow["total"]) + Convert.ToDecimal(row["total"]);
                    ptyperow["nowcosttotal"] = Convert.ToDecimal(ptyperow["nowcosttotal"]) + Convert.ToDecimal(row["costtotal"]);
                    if (Convert.ToDecimal(ptyperow["inqty"]) != 0)
                        ptyperow["avgprice"] = Convert.ToDecimal(ptyperow["total"]) / Convert.ToDecimal(ptyperow["inqty"]);
                }
            }

            //统计 退货 
            sql = string.Format(@"select -sum(qty) qty,ptypeid,-sum(total) total,ptype.typeid,sum(dlyother.costtotal) costtotal  from dlyother   left join ptype on ptype.id=dlyother.ptypeid 
                                                  where ptype.profileid=@profileid and dlyother.profileid=@profileid and date between @begin and @end and vchtype=30
                                                       and ktypeid='2' {0} group by ptypeid ", btypefilter);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddBtypeParameter(dbHelper);
            temp = dbHelper.ExecuteSQL(sql);
            // 扫描商品表 填充datasource
            foreach (DataRow ptyperow in datasource.Rows)
            {
                DataRow[] editrows = temp.Select("typeid like '" + ptyperow["typeid"].ToString() + "%'");
                foreach (var row in editrows)
                {
                    ptyperow["backtotal"] = Convert.ToDecimal(ptyperow["backtotal"]) + Convert.ToDecimal(row["total"]);
                    ptyperow["backqty"] = Convert.ToDecimal(ptyperow["backqty"]) + Convert.ToDecimal(row["qty"]);
                    ptyperow["nowcosttotal"] = Convert.ToDecimal(ptyperow["nowcosttotal"]) + Convert.ToDecimal(row["costtotal"]);
                }
            }

            //统计 结售
            sql = string.Format(@"select -sum(qty) qty,ptypeid,ifnull((sum(price)/count(*)),0) avgprice,-sum(total) total,ptype.typeid ,sum(dlysale.costtotal ) costtotal 
                                               from dlysale left join ptype on ptype.id=dlysale.ptypeid where ptype.profileid=@profileid and dlysale.profileid=@profileid and date between @begin and @end and vchtype=26 
                                                   and ktypeid='2' {0} group by ptypeid", btypefilter);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddBtypeParameter(dbHelper);

            temp = dbHelper.ExecuteSQL(sql);
            // 扫描商品表 填充datasource
            foreach (DataRow ptyperow in datasource.Rows)
            {
                DataRow[] editrows = temp.Select("typeid like '" + ptyperow["typeid"].ToString() + "%'");
                foreach (var row in editrows)
                {
                    ptyperow["balancetotal"] = Convert.ToDecimal(ptyperow["balancetotal"]) + Convert.ToDecimal(row["total"]);
                    ptyperow["balanceqty"] = Convert.ToDecimal(ptyperow["balanceqty"]) + Convert.ToDecimal(row["qty"]);
                    ptyperow["nowcosttotal"] = Convert.ToDecimal(ptyperow["nowcosttotal"]) + Convert.ToDecimal(row["costtotal"]);
                }
                if (Convert.ToDecimal(ptyperow["balanceqty"]) != 0)
                    ptyperow["avgbalancetotal"] = Convert.ToDecimal(ptyperow["balancetotal"]) / Convert.ToDecimal(ptyperow["balanceqty"]);
                else
                    ptyperow["avgbalancetotal"] = new decimal(0);
            }

            // 扫描数据 集 删除期初与期间都为零的数据
            for (int i = datasource.Rows.Count - 1; i >= 0; i--)
            {
                datasource.Rows[i]["nowqty"] = Convert.ToDecimal(datasource.Rows[i]["inqty"]) - Convert.ToDecimal(datasource.Rows[i]["backqty"]) - Convert.ToDecimal(datasource.Rows[i]["balanceqty"]) + Convert.ToDecimal(datasource.Rows[i]["preqty"]);
                datasource.Rows[i]["nowtotal"] = Convert.ToDecimal(datasource.Rows[i]["total"]) - Convert.ToDecimal(datasource.Rows[i]["backtotal"]) - Convert.ToDecimal(datasource.Rows[i]["balancetotal"]) + Convert.ToDecimal(datasource.Rows[i]["pretotal"]);
                double nowqty = Convert.ToDouble(datasource.Rows[i]["nowqty"].ToString());
                // showtype "1" drops rows whose nowqty is zero. showtype "2" drops rows with a
                // nonzero nowqty, and also rows where preqty and inqty are both zero. Any other
                // showtype keeps every row. The || binds looser than &&, but its right side
                // repeats the showtype "2" check.
                if (queryParams.showtype == "1" && nowqty == 0)
                {
                    datasource.Rows.RemoveAt(i);
                }
                else if (queryParams.showtype == "2" && nowqty != 0 || (queryParams.showtype == "2" && Convert.ToDecimal(datasource.Rows[i]["preqty"]) == 0 && Convert.ToDecimal(datasource.Rows[i]["inqty"]) == 0))
                {
                    datasource.Rows.RemoveAt(i);
                }
            }
            // Only nowcosttotal is formatted, and this happens after the rows have been filtered.
            return AppUtils.FormatCostPrice(datasource, new string[] { "nowcosttotal" });
        }
    }
}

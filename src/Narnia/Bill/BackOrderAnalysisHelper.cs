/*
 * Builds return-order analysis data. Two chart sources turn a set of voucher codes into a pie of
 * refund counts per return reason and a bar list of the 10 most returned products.
 * BackOrderAnalysisHelper lists employees, counts returns per employee for one reason, and queries
 * the refund log with optional filters. Each chart source clears its items on refresh and, when
 * vchcodes is set, queries into a temporary ChartDataSource and copies its items across. Voucher
 * codes are joined into a comma-separated list that goes into an IN clause, while the profile id
 * and filter values go in as parameters.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace Narnia.Bill
{
    [Serializable]
    public class BackOrderChartPieDatasource : ChartDataSource<vchcode>
    {
        public BackOrderChartPieDatasource()
        {
            // Refreshing in the constructor means a new instance starts with no items when
            // queryParams has no vchcodes.
            DoRefresh();
        }

        protected override void DoRefresh()
        {
            // Items are cleared in both branches, so a refresh with no voucher codes leaves the
            // chart empty instead of keeping old data.
            if (queryParams.vchcodes == null)
            {
                ClearItems();
            }
            else
            {
                ClearItems();
                GetChartPieDataSource();
            }
        }


        private void GetChartPieDataSource()
        {
            StringBuilder vchcodeStr = BuildVchcodes();

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Returns one row per backReason value, with the count in column b and a display
                // label in backreasonname.
                IHashObjectList reasonList = GetBackReasonCount(vchcodeStr, dbHelper);

                ChartDataSource tempSource = new ChartDataSource();


                // All reasons go into a single chart item, one coordinate each (label, count),
                // which the pie shows as its slices.
                ChartItem item = tempSource.AddItem();
                string str;
                foreach (HashObject row in reasonList)
                {
                    str = string.Empty;
                    str = row.GetValue<string>("backreasonname");
                    item.AddCoordinate(str, row.GetValue<double>("b"));


                }


                foreach (ChartItem chaitem in tempSource.ChartItems)
                {
                    ChartItems.Add(chaitem);
                }
            }
        }

        private IHashObjectList GetBackReasonCount(StringBuilder vchcodeStr, DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList backReason = dbHelper.Select(string.Format(
                                                @"SELECT backReason,COUNT(*) AS b ,
	                                              CASE backReason WHEN 0 THEN '无理由' WHEN 1 THEN '质量问题' WHEN 2 THEN '损坏' WHEN 3 THEN '漏发' ELSE '错发' END AS backreasonname
                                                  FROM dlyndx_eshoporder_refund 
                                                  WHERE vchcode IN({0}) AND profileid=@profileid GROUP BY backReason"
                                               , vchcodeStr.ToString()
                                               ));
            return backReason;
        }

        /// <summary>
        /// Joins the codes with commas and no spaces; for example, 5, 7 and 9 become "5,7,9".
        /// </summary>
        private StringBuilder BuildVchcodes()
        {
            StringBuilder vchcodeStr = new StringBuilder();
            foreach (ulong vchcode in queryParams.vchcodes)
            {
                if (vchcodeStr.Length == 0)
                    vchcodeStr.Append(vchcode);
                else
                {
                    vchcodeStr.Append(",");
                    vchcodeStr.Append(vchcode);
                }
            }
            return vchcodeStr;
        }
    }

    [Serializable]
    public class BackOrderChartDatasource : ChartDataSource<vchcode>
    {
        public BackOrderChartDatasource() { DoRefresh(); }

        protected override void DoRefresh()
        {
            if (queryParams.vchcodes == null)
            {
                ClearItems();
            }
            else
            {
                ClearItems();
                ChartDataSource tempSource = GetTop(queryParams.vchcodes);

                foreach (ChartItem item in tempSource.ChartItems)
                {
                    ChartItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Builds one chart item holding the top products by returned quantity, labelled by product
        /// user code.
        /// </summary>
        public ChartDataSource GetTop(ulong[] vchcodes)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                StringBuilder vchcodeStr = GetTopVchcodes(vchcodes);
                string queryStr = GetTopQuery(vchcodeStr);

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // The query sums Qty per product for rows with a non-zero price, sorts from
                // highest to lowest and keeps at most 10.
                IHashObjectList result = dbHelper.Select(queryStr);

                ChartDataSource tempSource = new ChartDataSource();

                ChartItem item = tempSource.AddItem();
                string str;
                foreach (HashObject row in result)
                {
                    str = string.Empty;
                    str = row.GetValue<string>("usercode");
                    item.AddCoordinate(str, row.GetValue<double>("qtycount"));
                }

                // Pads with blank zero-value coordinates so the chart always has 10 bars; for
                // example, 7 result rows get 3 blank ones.
                if (result.Count < 10)
                {
                    for (int i = 0; i < 10 - result.Count; i++)
                    {
                        item.AddCoordinate("", 0d);
                    }
                }
                return tempSource;
            }

        }

        private string GetTopQuery(StringBuilder vchcodeStr)
        {
            return string.Format(@"SELECT p.usercode as usercode, p.fullname as FullName,SUM(dly.Qty) AS qtycount 
                                FROM Bakdly_EShopOrder_Refund dly
                                LEFT JOIN ptype p ON p.id=dly.PtypeId
                                WHERE dly.price!=0 and dly.profileid=@profileid and dly.vchcode in ({0})
                                GROUP BY p.fullname,p.usercode ORDER BY qtycount DESC LIMIT 10"
                , vchcodeStr.ToString());
        }



        private StringBuilder GetTopVchcodes(ulong[] vchcodes)
        {
            StringBuilder vchcodeStr = new StringBuilder();
            foreach (ulong vchcode in vchcodes)
            {
                if (vchcodeStr.Length == 0)
                    vchcodeStr.Append(vchcode);
                else
                {
                    vchcodeStr.Append(",");
                    vchcodeStr.Append(vchcode);
                }
            }
            return vchcodeStr;
        }
    }



    /// <summary>
    /// Each query method uses the DbHelper given to the constructor. The parameterless constructor
    /// leaves it null, so those methods need the other constructor.
    /// </summary>
    public class BackOrderAnalysisHelper
    {
        DbHelper dbHelper;

        public BackOrderAnalysisHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public BackOrderAnalysisHelper() { }

        /// <summary>
        /// Counts refund rows per return employee for one reason among the given row ids (the id
        /// column, not vchcode). Rows with backetypeid 0 are left out, and the employee name comes
        /// from a left join.
        /// </summary>
        public IHashObjectList GetReasonETypeCount(int reason, ulong[] id)
        {
            StringBuilder idStr = new StringBuilder();
            foreach (ulong item in id)
            {
                if (idStr.Length == 0)
                    idStr.Append(item);
                else
                {
                    idStr.Append(",");
                    idStr.Append(item);
                }
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@backreason", reason);
            return dbHelper.Select(string.Format(
                                         @"SELECT backetypeid,COUNT(*) as times ,emp.fullname 
                                           FROM Bakdly_EShopOrder_Refund as back
                                           LEFT JOIN employee as emp ON emp.id=back.backetypeid AND emp.profileid=back.profileid
                                           WHERE back.backreason=@backreason AND back.backetypeid<>0 AND back.profileid=@profileid 
                                           AND id in({0}) GROUP BY back.backETypeId,emp.fullname"
                                        , idStr.ToString())
            );

        }

        public IHashObjectList GetETypeList()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Returns id and fullname for employees of the profile with deleted=0 and sonnum=0,
            // for the employee filter.
            return dbHelper.Select("SELECT id,fullname FROM employee WHERE profileid=@profileid AND deleted=0 and sonnum=0");
        }

        /// <summary>
        /// Lists refunds in the date range, joining the return employee and the new send order. The
        /// backtype, backreason and backetype filters are each added only when they are not -1.
        /// </summary>
        public IHashObjectList GetLog(IHashObject Parameter)
        {
            StringBuilder parameters = new StringBuilder();
            string queryStr = @"select dly.vchcode,dly.date,dly.backtype,dly.backreason,dly.summary,dly.srcsendvchcode ,
                                send.number as dlynumber,dly.number as ndxnumber,emp.fullname as fullname ,dly.comment
                                from Dlyndx_EShopOrder_Refund as dly
                                left join employee as emp on emp.id=dly.backETypeId and emp.profileid= dly.profileid and emp.profileid=@profileid 
                                left join Dlyndx_EShopOrder_Send as send on send.vchcode=dly.destSendVchcode   
                                and send.profileid=dly.profileid 
                                WHERE dly.profileid=@profileid  and 
                                (dly.date >=@startDate AND dly.date <@endDate) {0}";

            #region/日志查询/
            if (Parameter.GetValue<int>("backtype") != -1)
            {
                parameters.Append(" AND dly.backtype=@backtype ");
                dbHelper.AddParameter("@backtype", Parameter.GetValue<int>("backtype"));
            }
            if (Parameter.GetValue<int>("backreason") != -1)
            {
                parameters.Append(" AND dly.backReason=@backreason ");
                dbHelper.AddParameter("@backreason", Parameter.GetValue<int>("backreason"));
            }
            // The employee filter is read as a string, so it is compared with "-1" and not with
            // the number.
            if (Parameter.GetValue<string>("backetype") != "-1")
            {
                parameters.Append(" AND dly.backETypeId=@backetypeId ");
                dbHelper.AddParameter("@backetypeId", Parameter.GetValue<string>("backetype"));
            }
            #endregion

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@startDate", Parameter.GetValue<DateTime>("startdate"));
            // One day is added to the end date and the bound is exclusive, so refunds at any time
            // on the chosen end day are included.
            dbHelper.AddParameter("@endDate", Parameter.GetValue<DateTime>("enddate").AddDays(1));
            queryStr = string.Format(queryStr, parameters.ToString());
            IHashObjectList result = dbHelper.Select(queryStr);
            string number;

            // Builds a display string per row: the send order number first, then the refund
            // number, separated by two spaces when both exist; if neither exists it stays empty.
            foreach (HashObject row in result)
            {
                number = string.Empty;
                if (row.GetValue<string>("dlynumber") != "")
                    number += "新发货单:" + row.GetValue<string>("dlynumber");
                if (row.GetValue<string>("ndxnumber") != "")
                {
                    if (string.IsNullOrEmpty(number))
                        number += "退货单:" + row.GetValue<string>("ndxnumber");
                    else
                        number += "  退货单:" + row.GetValue<string>("ndxnumber");
                }
                row["number"] = number;
            }

            return result;
        }




    }


}

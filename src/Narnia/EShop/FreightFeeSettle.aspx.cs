/*
 * Serves the freight fee settlement page. Initialize checks view rights and exposes the print and
 * post flags, the freight unit list, a default one-week date range and a pager source that lists
 * shipped shop orders carrying a freight unit. The browser ticks rows through SelectAll and
 * UpdateSelectedStatus, which set a selected column in the pager's table.
 * CheckAndGetFreigthFeeTotal and Settle then read the rows where selected is 1. Settle hands those
 * rows to FreightFeeSettleHelper inside one transaction, so the expense bill and the record
 * updates commit or roll back together.
 */
using System;
using System.Data;
using System.Linq;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Bill;
using Narnia.EShop2;

namespace Narnia.EShop
{
    [NeedLogin]
    public class FreightFeeSettle : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.EShopFreightFeeSettle, LimitAction.View);
            Context["canprint"] = UserLimitPower.GetLoginUserPower(LimitName.EShopFreightFeeSettle, LimitAction.Print);
            Context["canpost"] = UserLimitPower.GetLoginUserPower(LimitName.ExpenseBill, LimitAction.Post);


            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);

            //快递类型
            Context["FreightBTypeList"] = EShopUtils.GetAllFreightBtype();

            //默认查询近一周的数据
            DateTime begintime = DateTime.Now.AddDays(-6);
            DateTime endtime = DateTime.Today;
            // Today minus six days through today gives seven days inclusive; a Thursday, for
            // example, yields the previous Friday to that Thursday. Only the date part of each
            // value reaches the page.
            Context["beginDate"] = begintime.ToShortDateString();
            Context["endDate"] = endtime.ToShortDateString();

            // The source starts with a null begindate, so its DoQuery returns an empty table until
            // the page submits search parameters.
            FreightFeeSettlePagerSource dataSource = new FreightFeeSettlePagerSource(AppUtils.ConnectionString);
            
            Context["dataSource"] = dataSource;
            YorNPic();

        }

        [WebMethod]
        public void SelectAll(string pagerId, bool selected)
        {
            // Edits go only to the table returned for this pager, with no database write.
            // CheckAndGetFreigthFeeTotal and Settle later read selected from that same table.
            DataTable data = GetDbPagerDataTable(pagerId);
            foreach (DataRow row in data.Rows)
            {
                row["selected"] = selected;
            }
        }

        [WebMethod]
        public void UpdateSelectedStatus(string pagerId, ulong vchcode, bool selected)
        {
            DataTable data = GetDbPagerDataTable(pagerId);
            // Only the first matching row is used, so the vchcode must be present in the pager's
            // table.
            DataRow[] rowList = data.Select(string.Format("vchcode='{0}'", vchcode));
            rowList[0]["selected"] = selected ? 1 : 0;
        }

        [WebMethod]
        public IHashObject CheckAndGetFreigthFeeTotal(string pagerId)
        {
            DataTable data = GetDbPagerDataTable(pagerId);
            DataRow[] rowList = data.Select("selected=1");
            int count = rowList.Length;
            AppUtils.CheckError(count == 0, "请选择要结算的单据！");

            decimal freightFeeTotal = 0.0M;
            foreach (DataRow row in rowList)
            {
                // A null fee counts as zero. Fees of 10, null and 5.5 on three ticked rows give
                // billcount 3 and freightfeetotal 15.5.
                freightFeeTotal += row["freightfee"] == DBNull.Value ? 0.0M : Convert.ToDecimal(row["freightfee"]);
            }
            IHashObject result = new HashObject();
            result["billcount"] = count;
            result["freightfeetotal"] = freightFeeTotal;
            return result;
        }

        [WebMethod]
        public void Settle(string pagerId, IHashObject data)
        {
            DataTable tbl = GetDbPagerDataTable(pagerId);
            DataRow[] rows = tbl.Select("selected=1");

            // The transaction covers the profile check, the new expense bill and every record
            // update. Any exception, such as one order found already settled, rolls all of it back
            // and is rethrown.
            DbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(DbHelper);
                FreightFeeSettleHelper helper = new FreightFeeSettleHelper(DbHelper);
                helper.Settle(rows, data);
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Maps the value "1" to the yes image URL, so a column holding 1 can be shown with that
        /// image.
        /// </summary>
        public void YorNPic()
        {
            HashObject yorn = new HashObject();
            yorn["1"] = Context.PageInfo.GetWebResourceUrl("Images/yes.png");
            Context["yorn"] = yorn;
        }
    }



    /// <summary>
    /// Search filters for the pager, where zero or empty means no filter. The exception is
    /// settlestatus: -1 means any status, and the default 0 keeps only unsettled records.
    /// </summary>
    [Serializable]
    public class FreightFeeSettleParams
    {
        public string begindate;
        public string enddate;
        /// <summary>
        /// Zero matches the "全部" row that GetAllFreightBtype puts first, so choosing it drops the
        /// freight unit condition.
        /// </summary>
        public ulong freightbtypeid = 0;
        public int settlestatus = 0;
        public decimal minweight = 0;
        public string filterstr = string.Empty;
    }

    [Serializable]
    public class FreightFeeSettlePagerSource : DbPagerDataSource<FreightFeeSettleParams>
    {
        public FreightFeeSettlePagerSource(string connStr)
            : base(connStr)
        {
        }


        /// <summary>
        /// The base filter keeps this profile's send records that are not discarded, have
        /// sendstatus 100, a non-empty freight unit, isMergeSrc 0 and postid above 1, and were sent
        /// within the date range. Each optional filter adds a parameter and an and clause. Every
        /// row gets selected 0, so the page starts with nothing ticked.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            if (queryParams.begindate == null)
                return new DataTable();

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", Convert.ToDateTime(queryParams.begindate).ToString());
            // Extends the end to the last second of that day so records sent during the end day
            // are included; an end at midnight becomes 23:59:59 of the same day.
            dbHelper.AddParameter("@enddate", Convert.ToDateTime(queryParams.enddate).AddDays(1).AddSeconds(-1).ToString());
            string sql = @"select n.*,ep.fullname as efullname,CONCAT(ifnull(n.receiverPhone,''),'; ',ifnull(n.receiverMobile,'')) AS tReceiverphone,
                                 concat(n.receiverprovince,n.receivercity,n.receiverdistrict) as customerarea,b.fullname freightbfullname,0 as selected 
                            from dlyndx_eshoporder_send as n
                            left join btype as b on n.freightbtypeid=b.id 
                            LEFT JOIN employee as ep ON n.etypeid = ep.id AND ep.profileid = n.profileid 
                           where n.profileid=@profileid and n.discarded<>1 and n.sendstatus=100 and n.freightbtypeid is not null and 
                            n.freightbtypeid <>'' and n.freightbtypeid <>'0'  and  n.isMergeSrc=0  and n.postid > 1 and 
                            n.senddate between @begindate and @enddate ";

            if (queryParams.freightbtypeid != 0)
            {
                dbHelper.AddParameter("@freightbtypeid", queryParams.freightbtypeid);
                sql += " and n.freightbtypeid=@freightbtypeid ";
            }
            if (queryParams.minweight > 0)
            {
                dbHelper.AddParameter("@minweight", queryParams.minweight);
                sql += " and n.weight >= @minweight ";
            }

            if (queryParams.settlestatus != -1)
            {
                dbHelper.AddParameter("@freightfeesettled", queryParams.settlestatus);
                sql += " and n.freightfeesettled=@freightfeesettled ";
            }
            if (!string.IsNullOrEmpty(queryParams.filterstr))
            {
                // The value from GetLikeStr is matched with like against the bill number,
                // receiver, phone and mobile.
                dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                sql += @"  and (n.freightbillno like @filterstr or n.receiver like @filterstr or 
                        n.receiverPhone like @filterstr or n.receiverMobile like @filterstr) ";
            }
            return dbHelper.ExecuteSQL(sql);
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            //合计应该对所有符合条件的值进行汇总
            DataTable data = GetQueryData();
            decimal totalFreightFee = 0.0M;
            decimal settledFreightFee = 0.0M;
            foreach (DataRow row in data.Rows)
            {
                // An empty fee is read as 0, and freightfeesettled is unboxed straight to bool.
                // Fees of 10 settled and 5 unsettled give _total 15, _settledtotal 10 and
                // _unsettledtotal 5.
                string freightFeeString = string.IsNullOrEmpty(row["freightfee"].ToString()) ? "0":row["freightfee"].ToString();
                decimal freightFee = Convert.ToDecimal(freightFeeString);
                bool settled = (bool)row["freightfeesettled"];
                totalFreightFee += freightFee;
                if (settled)
                    settledFreightFee += freightFee;
            }
            items.Add("_total", AppUtils.DecimalToStr(totalFreightFee));
            items.Add("_settledtotal", AppUtils.DecimalToStr(settledFreightFee));
            items.Add("_unsettledtotal", AppUtils.DecimalToStr(totalFreightFee - settledFreightFee));
        }

    }
}

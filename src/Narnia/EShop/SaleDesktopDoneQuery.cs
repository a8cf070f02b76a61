/*
 * Backs a page listing completed online-shop sale bills. Initialize checks view permission and
 * seeds a seven-day date range (today and the six days before). It also seeds the freight btype
 * dropdown and a pager source over all send statuses, and splits the client height between two
 * grids. Web methods then call Redword on a bill inside a transaction, load one bill with display
 * fields added, and set a bill's lock flag and remark. DoneOrderQueryHelper does the lock update
 * and builds the freight list with a leading entry of id 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;
using Narnia.Bill;
using Carpa.Web.Mvc.Controls;
using Carpa.Web.Mvc;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    [NeedLogin]
    public class SaleDesktopDoneQuery : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            //检查权限
            UserLimitPower.CheckLoginUserPower(LimitName.EShopSale, LimitAction.View);

            // begin/end and beginDate/endDate describe the same range, but each value comes from
            // its own DateTime.Now call.
            Context["begin"] = DateTime.Now.AddDays(-6);
            Context["end"] = DateTime.Now;
            Context["beginDate"] = DateTime.Now.AddDays(-6);
            Context["endDate"] = DateTime.Now;

            DoneOrderQueryHelper helper = new DoneOrderQueryHelper(DbHelper);

            Context["freightBTypeList"] = helper.GetFreightBTypeList();

            EShopSaleBillQueryParams query = new EShopSaleBillQueryParams();

            query.sendStatus = "all";
            query.beginDate = DateTime.Now.AddDays(-6);
            query.endDate = DateTime.Now;

            Context["doneOrderList"] = new EShopSaleBillPagerSource(AppUtils.ConnectionString, query);

            AppUtils.PreparePTypePropInfosContext(Context);

            //计算表格高度
            int clientHeight = Context.GetClientHeight(555);
            // For example, a client height of 555 leaves 555 - 184 = 371, and integer division
            // gives each grid 185.
            int height = clientHeight - 184;
            Context["gridHeight"] = height / 2;
            Context["gridDetailsHeight"] = height / 2;
        }

        /// <summary>
        /// 单据红冲
        /// </summary>
        [WebMethod]
        public void RedwordBill(ulong vchcode, string pagerId)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.RedwordBill, LimitAction.ViewOrExecute, "您没有【单据红冲】的权限！");
            DbHelper.BeginTransaction();
            try
            {
                SaleBillHelper helper = new SaleBillHelper(DbHelper);
                helper.Redword(vchcode);

                // The cache is invalidated before the commit, so if invalidation throws, the
                // Redword change is rolled back as well.
                InvalidatePagerDataSourceCache(pagerId);

                DbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                DbHelper.RollbackTransaction();
                throw ex;
            }
        }

        [WebMethod]
        public IHashObject LoadSaleBill(ulong vchcode)
        {
            SaleBillHelper billHelper = new SaleBillHelper(DbHelper);
            IHashObject bill = billHelper.Load(vchcode);
            EShopUtils.BuildSellerFlagImages((IHashObjectList)bill["details"]);

            foreach (IHashObject param in (IHashObjectList)bill["details"])
            {
                Dictionary<string, object> p = (Dictionary<string, object>)param;
                // Every detail row gets the same fixed icon path; the cast requires each row to be
                // a Dictionary<string, object>.
                p["icon"] = ("Images/ptypepic.jpg");
            }

            // A sendstatus of 0 blanks the freight btype name for display.
            if (bill.GetValue<int>("sendstatus") == 0) bill["freightbfullname"] = "";

            // An empty locked value counts as unlocked; any other value must parse as a bool, or
            // bool.Parse throws.
            if (bill["locked"].ToString() != "" && bool.Parse(bill["locked"].ToString()))
                bill["lockedimage"] = "Images/billlocked.gif";
            else
                bill["lockedimage"] = "";

            return bill;
        }

        [WebMethod]
        public void LockSaleBill(ulong vchcode, bool block, string remark)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.EShopSale, LimitAction.View);
            DoneOrderQueryHelper helper = new DoneOrderQueryHelper(DbHelper);
            // This needs only the EShopSale view right, the same right as opening the page.
            helper.LockSaleBill(vchcode, block, remark);
        }
    }

    /// <summary>
    /// Wraps the page's DbHelper for the freight list query and the bill lock update; it adds
    /// parameters to that shared helper.
    /// </summary>
    public class DoneOrderQueryHelper
    {
        private DbHelper dbHelper;

        public DoneOrderQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObjectList GetFreightBTypeList()
        {
            // Selects freight btypes in the current profile that are not stopped, are leaf entries
            // (sonnum = 0), have leveal other than 0 and are not deleted.
            string sql = @"select id,fullname as name from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            IHashObject all = new HashObject();
            all["id"] = 0;
            all["name"] = "全部";

            // The synthetic entry with id 0 is placed first, so the dropdown defaults to it.
            list.Insert(0, all);

            return list;
        }

        /// <summary>
        /// 锁定／解锁单据
        /// </summary>
        public void LockSaleBill(ulong vchcode, bool block, string remark)
        {
            SaleBillHelper billHelper = new SaleBillHelper(dbHelper);
            IHashObject bill = billHelper.Load(vchcode);

            // The lock update needs an existing bill; a missing vchcode stops here before anything
            // is written.
            if (bill == null) throw new Exception("单据不存在！");

            bill["locked"] = block;
            bill["lockedremark"] = remark;

            // Only vchcode, locked and lockedremark are taken from the loaded bill and sent to
            // dlyndx; its other fields are not written.
            dbHelper.Update("dlyndx", new string[] { "vchcode", "locked", "lockedremark" }, bill);
        }
    }
}

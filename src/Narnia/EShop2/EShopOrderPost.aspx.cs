/*
 * Runs the page that posts online-shop orders into sales settlement. Initialize checks the view
 * right, sets a 15-day default date window and creates a pager data source, filtered by ptypeids
 * when page parameters are given. The Ajax calls check preconditions and post selected orders
 * inside one transaction. They also list unpaused orders from the pager's cached rows and pause or
 * resume single orders. Pausing or resuming patches the matching cached row so the grid stays in
 * step without a new query.
 */
using System;
using Carpa.Web.Script;
using Narnia.EShop;
using Narnia.Bill;
using Carpa;
using Narnia;
using Narnia.Area;
using Narnia.ScriptDataSource;
namespace Narnia.EShop2 {
    [NeedLogin]
    public class EShopOrderPost : DbPage {
        public override void Initialize() {
            base.Initialize();
            Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);
            // The round trip through the short date string drops the time. The window therefore
            // runs from midnight 15 days ago to midnight today.
            Context["begin"] = Convert.ToDateTime(DateTime.Now.ToShortDateString()).AddDays(-15);
            Context["end"] = Convert.ToDateTime(DateTime.Now.ToShortDateString());
            Context["sendbegin"] = Convert.ToDateTime(DateTime.Now.ToShortDateString()).AddDays(-15);
            Context["sendend"] = Convert.ToDateTime(DateTime.Now.ToShortDateString());
            UserLimitPower.CheckLoginUserPower(LimitName.EShopOrderPost, LimitAction.View);
            Context["post"] = UserLimitPower.GetLoginUserPower(LimitName.EShopOrderPost, LimitAction.Post);
            // With page parameters the list is limited to the given product ids and the filter
            // area is hidden.
            if (pageParams != null) {
                Context["orderList"] = new EShopOrderPostDataSource(pageParams["ptypeids"].ToString());
                Context["visible"] = false;
            }else {
                Context["orderList"] = new EShopOrderPostDataSource();
                Context["visible"] = true;
            }
            Context["eshops"] = EShopUtils.GetEShopsAndAll(DbHelper);
        }
        /// <summary>
        /// 进入销售结存的方法
        /// </summary>
        /// <param name="data">结存ids</param>
        /// <returns></returns>
        [Carpa.Web.Ajax.WebMethodAttribute]
        public IHashObjectList ESopOrderPost(HashObject data) {
            IHashObjectList error = new HashObjectList();
            DbHelper.BeginTransaction();
            try {
                EShopOrderPostHelper eshoporderposthelper = new EShopOrderPostHelper(DbHelper);
                error = eshoporderposthelper.Post(data);
                // Post returns one entry per result. A single entry whose type is not "ok" rolls
                // back the whole batch, and the entries are still returned for display. An empty
                // result commits.
                foreach (IHashObject errorlist in error) {
                    if (errorlist["type"].ToString() != "ok") {
                        DbHelper.RollbackTransaction();
                        return error;
                    }
                }
                DbHelper.CommitTransaction();
                return error;
            }catch (Exception e){
                DbHelper.RollbackTransaction();
                // A deadlock from concurrent posting becomes a message saying several users are
                // posting at once. Other errors are rethrown unchanged.
                if (e.Message.Contains("Deadlock found when trying to get lock"))
                    throw new Exception("发现目前多人在同时进行结存操作，为保证数据准确，您的操作已被终止！");
                else
                    throw;
            }
        }
        /// <summary>
        /// 进入销售结存之前的检测
        /// </summary>
        [Carpa.Web.Ajax.WebMethodAttribute]
        public void Check() {
            // Lets the page run the profile, expiry and bill-save checks before it starts posting.
            AppUtils.CheckProfileCanModify(DbHelper);
            AppUtils.CheckExpireDate(DbHelper);
            BillUtils.CheckInioverOnBillSave(DbHelper);
        }
        [Carpa.Web.Ajax.WebMethodAttribute]
        public HashObjectList GetBills(string pagerid) {
            IHashObjectList list = ((EShopOrderPostDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
            // Orders with a nonzero postid are paused and are removed here, leaving only postid 0
            // rows.
            return FilterStopPostOrders(list);
        }

        HashObjectList FilterStopPostOrders(IHashObjectList list) {
            HashObjectList result = new HashObjectList();
            foreach (HashObject item in list) {
                if (AppUtils.FetchValue<ulong>(item, "postid") == 0)
                    result.Add(item);
            }
            return result;
        }

        [Carpa.Web.Ajax.WebMethodAttribute]
        public void Stop(string pagerid,ulong vchcode,int backOrder) {
            EShopOrderPostPageHelper helper = new EShopOrderPostPageHelper(DbHelper);
            helper.Stop(vchcode,backOrder);
            // The cached row is updated after the database change. Without this, GetBills would
            // keep reading the old state from the cache.
            ModifyCach(pagerid, vchcode, 1);
        }

        [Carpa.Web.Ajax.WebMethodAttribute]
        public void Restore(string pagerid,ulong vchcode,int backOrder) {
            EShopOrderPostPageHelper helper = new EShopOrderPostPageHelper(DbHelper);
            helper.Restore(vchcode, backOrder);
            ModifyCach(pagerid, vchcode, 0);
        }

        void ModifyCach(string pagerid, ulong vchcode, int postid) {
            IHashObjectList list = ((EShopOrderPostDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
            foreach(IHashObject item in list) {
                if(AppUtils.FetchValue<ulong>(item,"vchcode")== vchcode) {
                    item["postid"] = postid;
                    // Only the first row with this vchcode changes; if none matches, the cache
                    // stays as is. Postid 0 gets the not-posted label and any other value the
                    // paused label.
                    item["poststate"] = postid == 0 ? "未结存":"暂停结存";
                    break;
                }
            }
        }
    }
}

/*
 * Lists online-shop orders awaiting payment collection, lets the user tick rows, and turns the
 * ticked rows into collection bills. Initialize refuses the page when the system setting
 * "gatheringMode" is 1. It then checks view power and seeds the context with a 15-day date range,
 * an order source and the shop list. UpdateItemChecked sets a "checked" flag on rows held by the
 * pager's data source. CreateGatheringBill later collects exactly those flagged rows, so the two
 * calls share that row state and must run in that order.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web;
using NarniaUtils;
using NarniaUtils.Formula;

namespace Narnia.EShop
{
    public class GatheringDesktop : DbPage
    {
        public override void Initialize()
        {

            base.Initialize();
            // An unset gatheringMode falls back to "0". The value 1 stops the page here, before
            // the power check runs.
            if(AppUtils.GetSysData<int>(DbHelper,"gatheringMode","0")==1)
              throw new Exception("您在【用户配置】里设置的网店订单收款方式为【手工开收款单收款】,请手工开收款单进行网店订单收款!");
            UserLimitPower.CheckLoginUserPower(LimitName.EShopGathering, LimitAction.View);
            this.Context["canpost"] = UserLimitPower.GetLoginUserPower(LimitName.GatheringBill, LimitAction.Post);
            // The ToShortDateString round trip drops the time of day: at 10:30 on the 20th, begin
            // becomes 00:00 on the 5th and end becomes 00:00 on the 20th.
            this.Context["begin"] = Convert.ToDateTime(DateTime.Now.ToShortDateString()).AddDays(-15);
            this.Context["end"] = Convert.ToDateTime(DateTime.Now.ToShortDateString());
            this.Context["orderList"] = new GatheringDesktopDataSource(null);
            this.Context["eshops"] = EShopUtils.GetEShops(DbHelper);
            this.Context["skVisible"] = false;
            YorNPic();
        }

        [WebMethod]
        public void UpdateItemChecked(string pagerid, bool selected, string id)
        {
            var datasource = ((GatheringDesktopDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
           
            // An empty id means select or deselect all rows. Rows already gathered
            // (gatheringstatus 1) or with iscangathger 0 are skipped and keep their current flag.
            if (string.IsNullOrEmpty(id))
            {
                foreach (HashObject i in datasource)
                {
                    if (i.FetchValue<int>("gatheringstatus",0) == 1)
                        continue;
                    else
                    {
                        if (i.FetchValue<int>("iscangathger", 0) == 0)
                            continue;
                        else
                         i["checked"] = selected;
                    }
                }
            }
            else
            {
                foreach (HashObject i in datasource)
                {
                    // Otherwise the id is matched against vchcode, and only the first matching row
                    // is changed.
                    if (i.FetchValue<string>("vchcode") == id)
                    {
                        i["checked"] = selected;
                        break;
                    }
                }
            }
        }


        [WebMethod]
        public IHashObjectList CreateGatheringBill(string pagerid, ulong etypeid, ulong deptid, ulong eshopid, string efullname)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.GatheringBill, LimitAction.Post, "你没有收款单过账的权限，要想对网上订单生成收款单请确保你有【销售类业务-收款单】过账的权限。");

            var datasource = ((GatheringDesktopDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
            var sourcedata = new HashObjectList();
            foreach (HashObject i in datasource)
            {
                // Rows never touched by UpdateItemChecked have no "checked" key and default to
                // false, so they are left out.
                if (i.FetchValue<bool>("checked", false))
                    sourcedata.Add(i);
            }
            var service = new GatheringDesktopHelper(DbHelper);
            return service.CreateGatheringBill(sourcedata, etypeid, deptid, eshopid, efullname);
        }



        [WebMethod]
        public bool Check(string pagerid)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.GatheringBill, LimitAction.Post, "你没有收款单过账的权限，要想对网上订单生成收款单请确保你有【销售类业务-收款单】过账的权限。");
            // Unlike CreateGatheringBill, Check passes every row of the source to the helper, not
            // only the ticked ones.
            var goods = ((GatheringDesktopDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
            var service = new GatheringDesktopHelper(DbHelper);
            return service.Check(goods);  
        }


        [WebMethod]
        public void CheckEShop(ulong eshopid)
        {
            // The return value is not used.
            EShopUtils.GetTaobaoSessionInfo(DbHelper, eshopid);
        }

        #region 判断 页面和增加数据
        /// <summary>
        /// Puts a map from key "1" to the yes.png resource URL into the context under "yorn".
        /// </summary>
        public void YorNPic()
        {
            var val = new HashObject();
            val["1"] = Context.PageInfo.GetWebResourceUrl("Images/yes.png");
            Context["yorn"] = val;
        }


        #endregion
    }


    /// <summary>
    /// Serializable bag of query criteria; its string fields start empty and notexist starts false.
    /// </summary>
    [Serializable]    
    public class GatheringDesktopQueryParams
    {
        public DateTime begin;

        public DateTime end;

        public bool notexist = false;

        public string ptypename = string.Empty;

        public string buyer = string.Empty;

        public string state = string.Empty;

        public short gatheringstate;

        public short tradestate;

        public ulong etypeid;

        public ulong eshopid;
    }
}

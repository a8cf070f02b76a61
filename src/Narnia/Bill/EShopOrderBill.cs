/*
 * Builds the page state for entering a new e-shop sale order, and exposes web methods the page can
 * call for area lookups and suite item lists. Initialize checks the view permission and rejects
 * any request that carries a voucher code. It then creates an empty bill through the helper
 * returned by CreateBillHelper and stores it in Context, along with user settings and permission
 * flags. The province, city and district methods pass straight through to AreaData, and
 * GetSuitePtype builds its own EShopOrderBillHelper over the page's DbHelper.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;
using System.Data;

namespace Narnia.Bill
{
    [NeedLogin]
    public class EShopOrderBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.EShopSale, LimitAction.View );
            string vchCode = Request.QueryString["Vchcode"];
            IHashObject bill;
            string mode = Request.QueryString["Mode"];
            IGoodsBillHelper billHelper = CreateBillHelper(this.DbHelper);
            Boolean canView = true;
            // A non-empty Vchcode asks for an existing voucher, but this page only opens new
            // bills, so it throws instead of loading one.
            if (!string.IsNullOrEmpty(vchCode))
            {
                throw new Exception("只能开单！");
            }
            bill = billHelper.New();
            // Whatever Mode came in the query string is replaced, so the page always runs in "New"
            // mode.
            mode = "New";
            this.Context["bill"] = bill;
            this.Context["mode"] = mode;
            this.Context["readPreprice"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.ReadPrePriceWhenSale);
            this.Context["customerPriceTrack"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.CustomerPriceTrack);
            this.Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);

            this.Context["customerDiscountTrack"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.CustomerDiscountTrack);
            
            // The discount and tax columns are fixed to disabled and hidden here, not read from
            // user configuration.
            this.Context["discountEnabled"] = false;
            this.Context["discountVisible"] = false;
            this.Context["taxEnabled"] = false;
            this.Context["taxVisible"] = false;
            // Print and F9 gift rights are only read as flags here, unlike the view right, which
            // throws when missing.
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.EShopSale, LimitAction.Print);
            this.Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
            this.Context["canView"] = canView;
        }

        /// <summary>
        /// Initialize obtains its helper through this override, so the bill it creates comes from
        /// EShopOrderBillHelper.
        /// </summary>
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new EShopOrderBillHelper(dbHelper);
        }
        /// <summary>
        /// 获得省
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public DataTable GetProvinces()
        {
            return AreaData.GetProvinces();
        }

        /// <summary>
        /// 获得城市
        /// </summary>
        /// <param name="provinceName"></param>
        /// <returns></returns>
        [WebMethod]
        public DataTable GetCitys(String provinceName)
        {
            return AreaData.GetCitys(provinceName);
        }
        /// <summary>
        /// 获得地区
        /// </summary>
        /// <param name="cityName"></param>
        /// <returns></returns>
        [WebMethod]
        public DataTable GetDistricts(String cityName)
        {
            return AreaData.GetDistricts(cityName);
        }

        [WebMethod]
        public IHashObjectList GetSuitePtype(ulong suiteId)
        {
            // A helper is built per call from the page's DbHelper, because the web method does not
            // reuse the one from Initialize.
            EShopOrderBillHelper helper = new EShopOrderBillHelper(DbHelper);
            return helper.GetSuitePtype(suiteId);
        }

    }
}

/*
 * Prepares the consignment bill page. After checking view permission it either creates a new bill,
 * when Vchcode parses to 0, or loads the stored one. It then publishes the bill, three user
 * settings, the print permission and the page mode into Context for the page.
 */
using System;
using System.Web;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.Bill
{
    [NeedLogin]
    public class ConsignBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.ConsignBill, LimitAction.View);
            String mode = Request.QueryString["Mode"];
            ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);

            using  (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                IGoodsBillHelper helper = CreateBillHelper(dbHelper);
                IHashObject bill;
                // A Vchcode of 0 means a new bill. Creating one needs Input permission as well as
                // View, and the mode is forced to New whatever the query string said.
                if (vchcode == 0)
                {
                    //新单
                    UserLimitPower.CheckLoginUserPower(LimitName.ConsignBill, LimitAction.Input);
                    bill = helper.New();
                    Context["bill"] = bill;
                    mode = "New";
                }
                else
                {
                    bill = helper.Load(vchcode);
                    // Cost and price columns of the details are reformatted only in Read mode, so
                    // other modes see the loaded values unchanged.
                    if (mode=="Read")
                        AppUtils.FormatCostPrice((IHashObjectList)bill["details"], new string[] { "costprice", "costtotal", "dpprice", "dptotal" });
                    Context["bill"] = bill;
                }

                // The three settings and the print permission are set for both new and loaded
                // bills, inside the using block, because the settings are read through the open
                // dbHelper.
                Context["readPreprice"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.ReadPrePriceWhenSale);
                Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBill, LimitAction.Print);
            }
            Context["mode"] = mode;
        }

        /// <summary>
        /// Supplies the consignment helper that Initialize uses for New and Load.
        /// </summary>
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new ConsignBillHelper(dbHelper);
        }


    }
}

/*
 * Prepares the page for a sales exchange bill. Initialize checks view rights, then either creates
 * a new bill, which needs input rights and forces New mode, or loads the bill named by Vchcode and
 * switches to Read once it is no longer a draft. Loading and creation both go through the helper
 * returned by CreateBillHelper. The method then publishes configuration and permission flags to
 * the page context. GetAllowChangeTotal gives the client the customer's remaining exchange
 * allowance.
 */
using System;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;

namespace Narnia.Bill
{
	[NeedLogin]
	public class SaleChangeBill : GoodsBill
	{
		public override void Initialize()
		{
			base.Initialize();

			UserLimitPower.CheckLoginUserPower(LimitName.SaleChangeBill, LimitAction.View);

			string mode = Request.QueryString["Mode"];
			ulong bill_id = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);

			Context["discountmodify"] = UserLimitPower.GetLoginUserPower(LimitName.DiscountModify, LimitAction.ModifyOrDelete);

			IGoodsBillHelper helper = CreateBillHelper(this.DbHelper);
			IHashObject bill;
			// A parsed id of zero takes the new-bill path, which needs input rights on top of view
			// rights.
			if (bill_id == 0)
			{
				UserLimitPower.CheckLoginUserPower(LimitName.SaleChangeBill, LimitAction.Input);
				bill = helper.New();
				Context["bill"] = bill;
				mode = "New";
			}
			else
			{
				bill = helper.Load(bill_id);

				//检查草稿状态，如果已登帐则进入阅读模式
				if (!bill.FetchValue<bool>("draft")) mode = "Read";

				if (mode == "Read")
				{
					IHashObjectList goods = (IHashObjectList)bill["inDetails"];
					AppUtils.FormatCostPrice(goods, "costprice", "costtotal");
                    goods = (IHashObjectList)bill["outDetails"];
                    AppUtils.FormatCostPrice(goods, "costprice", "costtotal");
				}

				Context["bill"] = bill;
			}

			bool discountEnabled = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.SaleDiscountEnabled);
			bool taxEnabled = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.SaleTaxEnabled);


			Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);
			Context["readPreprice"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.ReadPrePriceWhenSale);
			Context["customerPriceTrack"] = AppUtils.GetUserConfig(this.DbHelper, UserConfigTypes.CustomerPriceTrack);
			Context["customerDiscountTrack"] = AppUtils.GetUserConfig(this.DbHelper, UserConfigTypes.CustomerDiscountTrack);
			Context["discountEnabled"] = discountEnabled;
			Context["discountVisible"] = BillUtils.GetBillDiscountVisible(bill, discountEnabled);
			Context["taxEnabled"] = taxEnabled;
			Context["taxVisible"] = BillUtils.GetBillTaxVisible(bill, taxEnabled);
			Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleChangeBill, LimitAction.Print);
			Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
			// Two grids split the client height left after 198 units, e.g. a client height of 798
			// gives (798 - 198) / 2 = 300 for each grid.
			Context["gridHeight"] = (Convert.ToInt32(Context["clientHeight"]) - 198) / 2;
			Context["billBalance"] = (SysData.BalanceMode == BalanceMode.Bill);
			Context["mode"] = mode;
			Context["Op_IsShowPreference"] = ProductController.SupportOp(ProductOp.SalePreferential);
			Context["Op_G3Version"] = ProductController.Product == Product.G3;
		}

		protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
		{
			return new SaleChangeBillPageHelper(dbHelper);
		}

		#region WebMethod
		/// <summary>
		/// Uses its own DbHelper rather than the page's, and disposes it once the allowance is
		/// computed.
		/// </summary>
		[WebMethod]
		public decimal GetAllowChangeTotal(ulong btypeid)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				SaleChangeBillPageHelper helper = new SaleChangeBillPageHelper(dbHelper);
				return helper.GetAllowChangeTotal(btypeid);
			}
		}
		
		#endregion
	}
}

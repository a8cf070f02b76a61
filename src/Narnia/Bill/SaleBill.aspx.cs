/*
 * Prepares the sales bill page. Initialize checks the user's view right, then either creates a new
 * bill or loads an existing one from the Vchcode query value, and settles the page mode. It then
 * publishes the bill, user settings, permission flags and product feature flags into Context. The
 * remaining web methods answer Ajax calls for VIP card, promotion, goods, suite and region
 * lookups. The VIP card, promotion and goods lookups each open their own short-lived DbHelper per
 * call.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Narnia.Assistant.VIPCard;
using Narnia.Assistant.Promotion;
using Narnia.Common;

namespace Narnia.Bill
{
	[NeedLogin]
	public class SaleBill: GoodsBill
	{
		public override void Initialize ()
		{
			base.Initialize ();
		    // The discount-modify right is published before the view check, and for both new and
		    // loaded bills.
		    Context["discountmodify"] = UserLimitPower.GetLoginUserPower(LimitName.DiscountModify, LimitAction.ModifyOrDelete);
			UserLimitPower.CheckLoginUserPower (LimitName.SaleBill, LimitAction.View);
			string vchstr = Request.QueryString ["Vchcode"];
			IHashObject bill;
			string mode = Request.QueryString ["Mode"];
			IGoodsBillHelper billHelper = CreateBillHelper (this.DbHelper);
			bool canView = true;
			bool isLocalBill = true;
			// No Vchcode means a new bill: the input right is checked as well, and any Mode from
			// the query string is overwritten with "New".
			if (string.IsNullOrEmpty (vchstr)) {
				UserLimitPower.CheckLoginUserPower (LimitName.SaleBill, LimitAction.Input);
				bill = billHelper.New ();
				mode = "New";

				// DlyType defaults to 0 when it is absent or empty; a non-numeric value makes
				// Convert.ToInt32 throw a FormatException.
				int dlyType = 0;
				string dlyTypeStr = Request ["DlyType"];
				if (!string.IsNullOrEmpty (dlyTypeStr)) {
					dlyType = Convert.ToInt32 (dlyTypeStr);
				}
				bill ["dlytype"] = dlyType;
				this.Context ["isNewBill"] = true;
			} else {
				this.Context ["isNewBill"] = false;
				ulong vchcode = DbHelper.ParseCuid (vchstr);
				bill = billHelper.Load (vchcode);
				// A saved (non-draft) bill is always shown read-only, whatever Mode was requested,
				// while a draft keeps the requested Mode. Example: draft=false with Mode=Edit
				// gives "Read"; draft=true with no Mode leaves mode null and canView true.
				if (!AppUtils.FetchValue<bool> (bill, "draft"))
					mode = "Read";
				// canView ends up false only when the final mode is "Read"; new bills and editable
				// drafts keep it true.
				if (mode == "Read")
					canView = false;
				
				// The local-bill check uses a separate DbHelper from AppUtils, which is disposed
				// right after; new bills stay marked as local.
				using (DbHelper localDb = AppUtils.CreateDbHelper ())
					isLocalBill = BillUtils.CheckLocalBill (localDb, vchcode);
			}
			
			bool discountEnabled = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.SaleDiscountEnabled);
			bool taxEnabled = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.SaleTaxEnabled);
			int billtype = AppUtils.FetchValue<int> (bill, "billtype");
			this.Context ["bill"] = bill;
			this.Context ["LocalBill"] = isLocalBill;

			this.Context ["mode"] = mode;
			this.Context ["readPreprice"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.ReadPrePriceWhenSale);
			this.Context ["customerPriceTrack"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.CustomerPriceTrack);
			// Stored as the negation of the modify-price/discount right, so true means price
			// editing is blocked.
			this.Context ["dontAllowModifyPrice"] = !(UserLimitPower.GetLoginUserPower (LimitName.ModifyPriceDiscountInSaleBill, LimitAction.ViewOrExecute));
			this.Context ["mustInputEType"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.MustInputEType);
			this.Context ["customerDiscountTrack"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.CustomerDiscountTrack);
			this.Context ["discountEnabled"] = discountEnabled;
			// Visibility is computed from both the bill and the discount setting, not from the
			// setting alone; the tax flag below follows the same pattern.
			this.Context ["discountVisible"] = BillUtils.GetBillDiscountVisible (bill, discountEnabled);
			this.Context ["taxEnabled"] = taxEnabled;
			this.Context ["taxVisible"] = BillUtils.GetBillTaxVisible (bill, taxEnabled);
			this.Context ["canPrint"] = UserLimitPower.GetLoginUserPower (LimitName.SaleBill, LimitAction.Print);
			this.Context ["canF9Gift"] = UserLimitPower.GetLoginUserPower (LimitName.F9Gift, LimitAction.ViewOrExecute);
			this.Context ["canView"] = canView;
			// True only when the system balance mode is per bill.
			this.Context ["billBalance"] = (SysData.BalanceMode == BalanceMode.Bill);
			
			// Feature flags come from ProductController, not from user settings or rights.
			this.Context ["Op_vipcard"] = (ProductController.SupportOp (ProductOp.VipCard));
			this.Context ["Op_IsShowOutputBill"] = (ProductController.SupportOp (ProductOp.OrderBill));
			this.Context ["Op_IsShowBillType"] = (ProductController.SupportOp (ProductOp.BillChange));
			this.Context ["Op_IsShowDept"] = (ProductController.SupportOp (ProductOp.DepartmentInfo));
			this.Context ["Op_SalePreferential"] = (ProductController.SupportOp (ProductOp.SalePreferential));
			
			this.Context ["Op_G3Version"] = (ProductController.Product == Product.G3);
			this.Context ["Op_T5Version"] = (ProductController.Product == Product.T5);
			this.Context ["Op_G5Version"] = (ProductController.SupportOp (ProductOp.G5Op));
		}

		/// <summary>
		/// Supplies the sales helper that Initialize uses to create or load the bill.
		/// </summary>
		protected override IGoodsBillHelper CreateBillHelper (DbHelper dbHelper)
		{
			return new SaleBillHelper (dbHelper);
		}

        #region 优惠券
        
        /// <summary>
        /// Each VIP call opens and disposes its own DbHelper and tags the lookup with the sales
        /// bill voucher type.
        /// </summary>
        [Carpa.Web.Ajax.WebMethod]
        public IHashObject QueryVIPCardInfo(string cardstr)
        {
            using (DbHelper db=AppUtils.CreateDbHelper())
            {
                VIPManageHelper helper = new VIPManageHelper(db);
                return helper.QueryVIPCardInfo(cardstr, MTVchType.SaleBill);
            }
        }

        [Carpa.Web.Ajax.WebMethod]
        public IHashObject GetVIPCardInfo(ulong cardid)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                VIPManageHelper helper = new VIPManageHelper(db);
                return helper.GetVIPCardInfo(cardid, MTVchType.SaleBill);
            }
        }


        #endregion

        #region 促销
        /// <summary>
        /// 销售类型的促销返回
        /// </summary>
        [Carpa.Web.Ajax.WebMethod]
        public IHashObject GetPromoSaleInfo(ulong ptypeid, int ucode, ulong btypeid, ulong ktypeid)
        {
            using (DbHelper db=AppUtils.CreateDbHelper())
            {
                return PromotionBillUtils.GetPromoSaleInfo(db, ptypeid, ucode, btypeid, ktypeid);
            }
        }
        #endregion

        [Carpa.Web.Ajax.WebMethod]
        public IHashObject GetGoodsInfo(ulong ptypeid,string pfullname,int ucode, ulong btypeid, ulong ktypeid)
        {
            // Uses a fresh SaleBillHelper over its own DbHelper rather than the page's DbHelper.
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                SaleBillHelper saleBillHelper = new SaleBillHelper(db);
                return saleBillHelper.GetGoodsInfo(ptypeid, pfullname, ucode, btypeid, ktypeid);
            }
        }

		[Carpa.Web.Ajax.WebMethod]
		public IHashObjectList GetSuitePtype(ulong suiteId)
		{
			// Unlike the lookups above, this reuses the page's DbHelper and does not dispose it.
			EShopOrderBillHelper helper = new EShopOrderBillHelper(base.DbHelper);
			return helper.GetSuitePtype(suiteId);
		}

		#region 获取省市地区
		
		[Carpa.Web.Ajax.WebMethod]
		public DataTable GetProvinces()
		{
			// The region lookups pass straight through to AreaData and use no database helper of
			// their own.
			return AreaData.GetProvinces (); 
		}

		[Carpa.Web.Ajax.WebMethod]
		public DataTable GetCitys (string provinceName)
		{
			return AreaData.GetCitys (provinceName);
		}
		
		[Carpa.Web.Ajax.WebMethod]
		public DataTable GetDistricts (string cityName)
		{
			return AreaData.GetDistricts (cityName);
		}
		
		#endregion
	}//SaleBill
}

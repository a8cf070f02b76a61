/*
 * Backs the stock return bill page and its bill logic. Initialize checks the view right, creates a
 * new bill when the parsed Vchcode is 0 or loads an existing one, and publishes the bill, buy-side
 * settings, rights and feature flags into Context. StockBackBillPageHelper supplies the load, new,
 * validate, draft and save steps. Saving checks stock and cost, writes the index, posts a
 * stock-out on the dlybuy table, and then posts account entries using the cost total that the
 * stock post returns.
 */
using System;
using System.Collections;
using Carpa.Web.Script;
using Narnia.Assistant;
using Narnia.Common;

namespace Narnia.Bill
{
	[NeedLogin]
	public class StockBackBill: GoodsBill
	{
		public override void Initialize ()
		{
			base.Initialize ();
			UserLimitPower.CheckLoginUserPower (LimitName.StockBackBill, LimitAction.View);
			string mode = Request.QueryString ["Mode"];
			ulong vchcode = DbHelper.ParseCuid (Request.QueryString ["Vchcode"]);
			IGoodsBillHelper billHelper = CreateBillHelper (this.DbHelper);
			IHashObject bill;
			// A zero code means a new bill: the input right is checked, and any requested Mode
			// becomes "New".
			if (vchcode == 0) {
				UserLimitPower.CheckLoginUserPower (LimitName.StockBackBill, LimitAction.Input);
				bill = billHelper.New ();
				this.Context ["bill"] = bill;
				mode = "New";
			} else {
				bill = billHelper.Load (vchcode);
				// Non-draft bills are forced to "Read"; only in read mode are the listed price and
				// total columns of the details passed through FormatCostPrice.
				if (!AppUtils.FetchValue<bool> (bill, "draft"))
					mode = "Read";
				if (mode == "Read")
					AppUtils.FormatCostPrice ((IHashObjectList)bill ["details"],
						new string []{ "assprice", "costprice", "total", "costtotal", "assdpprice", "dptotal", "asstpprice", "tptotal", "taxtotal" });
				this.Context ["bill"] = bill;
			}
			// Discount and tax switches here use the buy-side settings, not the sale ones.
			bool discountEnabled = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.BuyDiscountEnabled);
			bool taxEnabled = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.BuyTaxEnabled);
			
			this.Context ["readRecprice"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.ReadRecentPriceWhenBuy);
			this.Context ["customerPriceTrack"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.CustomerPriceTrack);
			this.Context ["mustInputEType"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.MustInputEType);
			this.Context ["customerDiscountTrack"] = AppUtils.GetUserConfig (this.DbHelper, UserConfigTypes.CustomerDiscountTrack);
			this.Context ["discountEnabled"] = discountEnabled;
			this.Context ["discountVisible"] = BillUtils.GetBillDiscountVisible (bill, discountEnabled);
			this.Context ["taxEnabled"] = taxEnabled;
			this.Context ["taxVisible"] = BillUtils.GetBillTaxVisible (bill, taxEnabled);
			this.Context ["canPrint"] = UserLimitPower.GetLoginUserPower (LimitName.StockBackBill, LimitAction.Print);
			this.Context ["canF9Gift"] = UserLimitPower.GetLoginUserPower (LimitName.F9Gift, LimitAction.ViewOrExecute);
			this.Context ["billBalance"] = (SysData.BalanceMode == BalanceMode.Bill);
			
			this.Context ["mode"] = mode;
			this.Context ["Op_IsShowBillType"] = (ProductController.SupportOp (ProductOp.BillChange));
			this.Context ["Op_IsShowDept"] = (ProductController.SupportOp (ProductOp.DepartmentInfo));
			this.Context ["Op_IsShowPreference"] = (ProductController.SupportOp (ProductOp.SalePreferential));
			
			this.Context ["Op_G3Version"] = (ProductController.Product == Product.G3);
		}

		protected override IGoodsBillHelper CreateBillHelper (DbHelper dbHelper)
		{
			// Initialize calls this, so the page creates and loads bills through
			// StockBackBillPageHelper.
			return new StockBackBillPageHelper (dbHelper);
		}
	}

	/// <summary>
	/// Bill helper fixed to the stock return voucher type; its overrides define how this bill
	/// loads, validates, saves drafts and posts.
	/// </summary>
	public class StockBackBillPageHelper: GoodsBillHelper
	{
		public StockBackBillPageHelper (DbHelper dbHelper)
            : base (dbHelper, MTVchType.StockBackBill)
		{
		}

		protected override IHashObject DoLoad (ulong vchcode)
		{
			return BillUtils.LoadStockBill (dbHelper, vchcode);
		}

		protected override GoodsStocksPoster DoCreateStockPoster ()
		{
			// Each call builds a new poster for the dlybuy table as a stock-out, with the final
			// flag false.
			return new GoodsStocksPoster (dbHelper, "dlybuy", GoodsStocksBillType.StockOut, false);
		}
		
		protected override void DoSave (IHashObject bill)
		{
			// Order matters here. The post right and the stock and cost checks run before anything
			// is written. The stock post must come before ModifyAccount, because its return value
			// is the cost total the account entries use.
			UserLimitPower.CheckLoginUserPower (LimitName.StockBackBill, LimitAction.Post);
			GoodsBillPostChecker checker = new GoodsBillPostChecker (dbHelper, this);
			checker.CheckNegStock (bill, 0);
			checker.CheckInputCostPrice (bill, 1);
			BillUtils.WriteDlyndx (dbHelper, bill, VCHTYPE);
			decimal total_all = DoCreateStockPoster ().Post (bill);
			this.ModifyAccount (bill, total_all);
			BillUtils.WriteGatheringDly_BizBill (dbHelper, bill, (int)BizBillType.FirstAccount, false);
			this.CheckPTypes (Check_bill, "details");
		}

		/// <summary>
		/// Prepares six account entries and writes them with one Post call. Example: total 1000,
		/// atypetotal 600 and preference 50 give -(1000-600-50) = -350 on the third entry; tptotal
		/// 900 with a cost total of 800 gives 100 on the fourth.
		/// </summary>
		private void ModifyAccount (IHashObject bill, decimal costTotal_all)
		{
			ulong atypeId = DbHelper.ParseCuid (bill ["atypeid"]);
			string atypetypeId = ((string)bill ["atypetypeid"]);
			decimal atypetotal = Convert.ToDecimal (bill ["atypetotal"]);
			decimal total = Convert.ToDecimal (bill ["total"]);
			// Detail sums are taken as absolute values, so negative detail totals post the same as
			// positive ones.
			decimal taxtotal = Math.Abs (BillUtils.GetBillDetailsSum (bill, "taxtotal"));
			decimal tptotal = Math.Abs (BillUtils.GetBillDetailsSum (bill, "tptotal"));
			decimal preference = AppUtils.FetchValue<decimal> (bill, "preference");
			
			AccountPoster poster = new AccountPoster (dbHelper);
			// The cost total from the stock post is entered negated.
			poster.PrepareDlya (bill, "0000100001", -costTotal_all);
			poster.PrepareDlya (bill, atypeId, atypetypeId, atypetotal);
			poster.PrepareDlya (bill, "0000200001", -(total - atypetotal - preference));
			poster.PrepareDlya (bill, "000030000200004", tptotal - costTotal_all);
			poster.PrepareDlya (bill, "0000200004", taxtotal);
			poster.PrepareDlya (bill, "000040000300003", preference);
			poster.Post ();
		}

		protected override void DoSaveDraft (IHashObject bill)
		{
			// After the base draft save, the bill's preference is also written through
			// WriteBakdlyPreference.
			base.DoSaveDraft (bill);
			BillUtils.WriteBakdlyPreference (dbHelper, bill, false, (int)BizBillType.FirstAccount);
		}

		protected override IHashObject DoNew ()
		{
			// Starts from the base new bill, then sets vchcode to the string "0", sets this
			// voucher type, marks the bill editable and gives it an empty detail list.
			IHashObject bill = base.DoNew ();
			bill ["vchcode"] = "0";
			bill ["vchtype"] = this.VCHTYPE;
			bill ["canmodify"] = true;
			bill ["details"] = new ArrayList ();
			return bill;
		}

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            // Fixed summary text; @pfullname, @bfullname and @efullname are placeholders within
            // it.
            return "进货退货【@pfullname】等给【@bfullname】:@efullname";
        }

		protected override void DoValidate (IHashObject bill)
		{
			// Base validation runs before the quantity, price and total check on the details rows.
			base.DoValidate (bill);
			this.CheckQtyPriceTotal (bill, "details");
		}
	}
}

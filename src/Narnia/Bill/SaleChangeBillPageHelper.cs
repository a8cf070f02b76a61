/*
 * Implements the sales exchange bill on GoodsBillHelper with bill type 142 and two detail lists:
 * inDetails for goods coming into stock and outDetails for goods going out of the second store
 * (ktypeid2). Loading a draft attaches the customer's remaining exchange allowance. Saving a
 * posted bill checks rights, the allowance, negative stock and cost prices, then writes the index,
 * posts stock in and out, posts accounts from the resulting cost totals and writes the customer's
 * receivables. Saving a draft rewrites the draft rows instead.
 */
using System;
using System.Collections;
using System.Web;

using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.Bill
{
	public class SaleChangeBillPageHelper : GoodsBillHelper
	{
		public SaleChangeBillPageHelper(DbHelper dbHelper)
			: base(dbHelper, 142)
		{

		}

		protected override IHashObject DoLoad(ulong vchcode)
		{
			IHashObject bill = BillUtils.Load(this.dbHelper, vchcode, "dlysale_outin");

			decimal allowChangeTotal = 0;
			// Posted bills, and drafts with no customer, keep an allowance of 0 and skip the btype
			// lookup.
			if (bill.FetchValue<bool>("draft"))
			{
				ulong btypeid = bill.FetchValue<ulong>("btypeid");
				if (btypeid != 0) allowChangeTotal = GetAllowChangeTotal(btypeid);
			}

			bill["allowChangeTotal"] = allowChangeTotal;

			return bill;
		}

		protected override GoodsStocksPoster DoCreateStockPoster()
		{
			return new GoodsStocksPoster(this.dbHelper, "dlysale_outin", GoodsStocksBillType.StockInOut, false);
		}


		protected override void DoAutoCreateSummary_PTypeBill(IHashObject bill, string template)
		{
			//换货只录从什么货换入什么货
			bill["details"] = bill["inDetails"];
            base.DoAutoCreateSummary_PTypeBill(bill, template);
			// Cleared afterwards so that the temporary details key does not stay on the bill.
			bill["details"] = null;
		}

		protected override string DoGetSummaryTemplate(IHashObject bill)
		{
			return "从【@bfullname】换入【@pfullname】等:@efullname";
		}

		protected override void DoSave(IHashObject bill)
		{
			UserLimitPower.CheckLoginUserPower(LimitName.SaleChangeBill, LimitAction.Post);
			// Check index 0 comes before the checker's indexes 1 to 3; CheckAllowChangeTotal skips
			// itself once CheckIndex has passed 0, so a warning the user has already confirmed is
			// not raised again.
			CheckAllowChangeTotal(bill, 0);		
            GoodsBillPostChecker checker = new GoodsBillPostChecker(this.dbHelper, this);
            checker.CheckNegStock(bill, "outDetails", "ktypeid2", 1);
            checker.CheckInputCostPrice(bill, "outDetails", "ktypeid2", 2);
            checker.CheckInputCostPrice(bill, "inDetails", "ktypeid", 3);
			
			//注意这个操作必须放到登帐之前，因为账户登帐需要调整一些字段，从而导致判断欠款的数据不准确
			BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);

			//更改库存状态
			CostTotals costTotals = DoCreateStockPoster().PostOutIn(bill);

			//更改账户状态：汇款
            ModifyAccount(bill, costTotals.TotalOut, costTotals.TotalIn);

            //更改往来客户账款
			BillUtils.WriteGatheringDly_BizBill(this.dbHelper, bill, 1, false);
			CheckPTypes(Check_bill, "inDetails");
            CheckPTypes(Check_bill, "outDetails");

            
		}

		/// <summary>
		/// Queues one account entry per ledger code and posts them together. Stock-side entries use
		/// the cost totals from stock posting, and the rest use absolute detail sums. Example: with
		/// cost in 100 and out 150, the first entry is 100 - 150 = -50 and the entry three lines
		/// below the income one is 150 - 100 = 50.
		/// </summary>
		private void ModifyAccount(IHashObject bill, decimal outTotal, decimal inTotal)
		{
            //入库总金额 = 出库总金额 + （汇款 - 优惠）
            //出库总金额 - 入库总金额 + 汇款 = 入库总金额 + 优惠 - 入库税额 + 出库税额
            ulong atypeid = DbHelper.ParseCuid(bill["atypeid"]);
            string atypetypeid = (string)bill["atypetypeid"];
            decimal atypeTotal = Convert.ToDecimal(bill["atypetotal"]);

            // Math.Abs turns each sum into a magnitude, so the differences below depend only on
            // which list is larger.
            decimal intaxtotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "inDetails", "taxtotal"));
            decimal outtaxtotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "outDetails", "taxtotal"));

            decimal inTotal2 = Math.Abs(BillUtils.GetBillDetailsSum(bill, "inDetails", "total"));
            decimal outTotal2 = Math.Abs(BillUtils.GetBillDetailsSum(bill, "outDetails", "total"));
            decimal outtpTotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "outDetails", "tptotal"));
            decimal intpTotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "inDetails", "tptotal"));


            decimal preference = bill.FetchValue<decimal>("preference");

            AccountPoster aposter = new AccountPoster(this.dbHelper);

            //资产增加（贷记）为负，资产减少（借记）为正
			aposter.PrepareDlya(bill, "0000100001", inTotal - outTotal, "ktypeid2");
			aposter.PrepareDlya(bill, atypeid, atypetypeid, atypeTotal);

            //收入增加（贷记）为负，收入减少（借记）为正
            aposter.PrepareDlya(bill, "0000100005", outTotal2 - inTotal2 - atypeTotal - preference);

            //支出增加（借记）为正，支出减少（贷记）为负
            aposter.PrepareDlya(bill, "0000300001", outtpTotal - intpTotal);
            aposter.PrepareDlya(bill, "0000400001", outTotal - inTotal);
            aposter.PrepareDlya(bill, "0000200004", intaxtotal - outtaxtotal);
            aposter.PrepareDlya(bill, "000040000300003", preference);
            aposter.Post();
		}


		protected override void DoSaveDraft(IHashObject bill)
		{
			CheckDraftStatus(bill);

            //删除已有的草稿
			DeleteSavedDraft(bill);

            //保存草稿单据主表
			BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);

            //保存草稿单据明细表
			WriteBakdly(bill, "outDetails");
			// In details are written with the stock-in io type; out details use WriteBakdly's
			// default.
			WriteBakdly(bill, "inDetails", (int)StockIoType.StockIn);

            //保存客户的账。
			WriteATypeTotal(bill, 2);

			BillUtils.WriteBakdlyPreference(dbHelper, bill, false, 3);
		}


		protected override IHashObject DoNew()
		{
			IHashObject result = base.DoNew();
			result["vchcode"] = "0";
			result["vchtype"] = this.VCHTYPE;
			result["canmodify"] = true;
			result["type"] = 0;

            // Both lists start empty, and the out store copies the in store until the user changes
            // it.
            result["outDetails"] = new ArrayList();
            result["inDetails"] = new ArrayList();
			result["allowChangeTotal"] = 0;
			result["ktypeid2"] = result["ktypeid"];
			result["kfullname2"] = result["kfullname"];

			return result;
		}

		protected override void DoValidate(IHashObject bill)
		{
			base.DoValidate(bill);
            CheckQtyPriceTotal(bill, "inDetails");
		}

		private void CheckAllowChangeTotal(IHashObject bill, int expectedCheckIndex)
		{
			if (CheckIndex > expectedCheckIndex) return;
			AddCheckIndex();

			ulong btypeid = bill.FetchValue<ulong>("btypeid");
			decimal allowChangeTotal = GetAllowChangeTotal(btypeid);
			decimal inTotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "inDetails", "total"));
			// Exceeding the allowance raises a confirmation, not a hard error, so the user can
			// continue.
			if (inTotal > allowChangeTotal) throw CreateConfirm("换货金额超过允许换货金额！是否继续操作？");
		}


		public decimal GetAllowChangeTotal(ulong btypeid)
		{
			dbHelper.AddParameter("@id", btypeid);
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObject obj = dbHelper.SelectSingleRow("select changeDay, changeRate from btype where id=@id");
			int changeDay = obj.FetchValue<int>("changeday");
			int changeRate = obj.FetchValue<int>("changerate");

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@btypeid", btypeid);
            // The window runs from today minus changeDay through today.
            dbHelper.AddParameter("@startdate", DateTime.Today.AddDays(-changeDay));
            dbHelper.AddParameter("@enddate", DateTime.Today);
            // Negates total for bill types 11 and 45, so negative stored amounts count as positive
            // sales.
            decimal lastdaysaletotal = Convert.ToDecimal(dbHelper.ExecuteScalerSQL(
              @"select ifnull(sum(-total), 0) from dlysale 
              where btypeid=@btypeid 
                    and profileid=@profileid 
                    and vchtype in (11,45) 
                    and date between @startdate and @enddate"));

            //去掉已换货的金额
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@btypeid", btypeid);
			dbHelper.AddParameter("@startdate", DateTime.Today.AddDays(-changeDay));
			dbHelper.AddParameter("@enddate", DateTime.Today);
			// Subtracts exchanges already made in the same window: type 142 rows with usedtype 1,
			// taken as an absolute amount.
			decimal lastdaychangetotal = Convert.ToDecimal(dbHelper.ExecuteScalerSQL(
			  @"select abs(ifnull(sum(total), 0)) from dlysale 
              where btypeid=@btypeid 
                    and profileid=@profileid and usedtype=1 
                    and vchtype=142 
                    and date between @startdate and @enddate"));

			// Example: sales 1000, rate 20 and 150 already exchanged give 1000 * 20 / 100 - 150 =
			// 50; if exchanges exceed the share, the result is clamped to 0.
			decimal result = Math.Max(lastdaysaletotal * changeRate / 100 - lastdaychangetotal, 0);
			return AppUtils.Round(result, 2);
		}
	}

}

/*
 * Handles the commission return bill of type 31. The page loads an existing bill or builds a new
 * one and fills Context. CommissionBackBillHelper overrides the load, save, red-word, summary and
 * validation hooks of GoodsBillHelper. Saving writes the bill index and posts stock, then copies
 * each detail and its property rows into dlyother and records a commission stock-out for each.
 * Red-word writes negated copies under the new voucher and records matching commission stock-ins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Bill
{
    [NeedLogin]
    public class CommissionBackBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.CommissionBackBill, LimitAction.View);
            string mode = base.Request.QueryString["Mode"];
            ulong vchcode = DbHelper.ParseCuid(base.Request.QueryString["Vchcode"]);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                IGoodsBillHelper helper = CreateBillHelper(dbHelper);
                IHashObject bill;
                // A Vchcode that parses to 0 means a new bill. That path needs input power and
                // forces mode to New, whatever the query said.
                if (vchcode == 0)
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.CommissionBackBill, LimitAction.Input);
                    bill = helper.New();
                    base.Context["bill"] = bill;
                    mode = "New";
                }
                else
                {
                    bill = helper.Load(vchcode);
                    // Only Read mode formats the cost-related columns listed here.
                    if (mode == "Read")
                        AppUtils.FormatCostPrice((IHashObjectList)bill["details"], new string[] { "assprice", "costprice", "total", "costtotal", "dpprice", "dptotal" });
                    base.Context["bill"] = bill;
                }
                base.Context["readRecprice"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.ReadRecentPriceWhenBuy);
                base.Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
                base.Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                base.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBackBill, LimitAction.Print);
            }
            base.Context["mode"] = mode;
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new CommissionBackBillHelper(dbHelper);
        }
    }

    public class CommissionBackBillHelper : GoodsBillHelper
    {
        public CommissionBackBillHelper(DbHelper dbHelper)
            : base(dbHelper, 31)
        {
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadCommissionBill(dbHelper, vchcode);
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            // Stock leaves through the dlyother_commission table.
            return new GoodsStocksPoster(dbHelper, "dlyother_commission", GoodsStocksBillType.StockOut, false, true);
        }

        protected override void DoSave(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.CommissionBackBill, LimitAction.Post);
            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);
            checker.CheckNegStock(bill, 0);
            checker.CheckInputCostPrice(bill, 1);
            BillUtils.WriteDlyndx(dbHelper, bill, this.VCHTYPE);
            decimal costTotal_all = DoCreateStockPoster().Post(bill);
            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                // dlyorder is removed before WriteDly, so the value read back for the property
                // rows below is the one that write sets.
                detail.Remove("dlyorder");
                detail["ktypeid"] = "3";
                decimal costPrice = Convert.ToDecimal(detail["costprice"]);
                decimal costTotal = Convert.ToDecimal(detail["costtotal"]);
                // The dlyother row is written with cost price 0.0000 and a cost total equal to the
                // sale total, and then the original costs are put back. For example, costprice 8,
                // costtotal 80 and total 100 are written as 0 and 100, then restored to 8 and 80.
                detail["costprice"] = "0.0000";
                detail["costtotal"] = detail["total"];
                BillUtils.WriteDly(dbHelper, detail, "dlyother");
                detail["costprice"] = costPrice;
                detail["costtotal"] = costTotal;
                BillUtils.WriteDlyDetails(dbHelper, (ulong)detail["dlyorder"], (IHashObjectList)detail["propdetails"], true, "dlyother");
                ulong ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");
                ulong btypeid = AppUtils.FetchValue<ulong>(detail, "btypeid");
                // Quantity and total are negated, so qty 10 and total 100 are passed as -10, -100
                // and -100.
                commissionPoster.StockOut(5, ptypeid, btypeid, -AppUtils.FetchValue<decimal>(detail, "qty"), -AppUtils.FetchValue<decimal>(detail, "total"), -AppUtils.FetchValue<decimal>(detail, "total"), (string)detail["ptypecode"], (string)detail["pfullname"]);
                // Each property row of the detail is also posted to commission stock with its own
                // qty.
                foreach (IHashObject prop in (IList)detail["propdetails"])
                {
                    commissionPoster.PropDetailsStockOut(5, ptypeid, btypeid,
                        AppUtils.FetchValue<ulong>(prop, "prop1"),
                        AppUtils.FetchValue<ulong>(prop, "prop2"),
                        AppUtils.FetchValue<ulong>(prop, "prop3"),
                        AppUtils.FetchValue<string>(prop, "prop1name"),
                        AppUtils.FetchValue<string>(prop, "prop2name"),
                        AppUtils.FetchValue<string>(prop, "prop3name"),
                        AppUtils.FetchValue<string>(detail, "pfullname"),
                        AppUtils.FetchValue<decimal>(prop, "qty"));
                }
            }
            // Accounts are posted with the cost total returned by the stock poster, not with the
            // detail sums.
            ModifyAccount(bill, costTotal_all);
            CheckPTypes(Check_bill, "details");
        }

        protected override ulong DoRedword(ulong vchcode)
        {
            // The base creates the red-word voucher and returns its code, while the commission
            // rows below are read from the original vchcode.
            ulong newVchcode = base.DoRedword(vchcode);
            IHashObjectList details = BillUtils.LoadDlyCommisstionPriceOther(dbHelper, vchcode);
            details = BillDataConvertor.DetailToLevel((IList)details);
            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);
            foreach (IHashObject detail in details)
            {
                IHashObject redDetail = BillUtils.WriteRedwordDly(dbHelper, newVchcode, detail, true, "dlyother");
                // Property rows are attached to the dlyorder of the new red row, not to the
                // original one.
                BillUtils.WriteDlyDetails(dbHelper, redDetail.GetValue<ulong>("dlyorder"), (IHashObjectList)detail["propdetails"], false, "dlyother");
                ulong ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");
                ulong btypeid = AppUtils.FetchValue<ulong>(detail, "btypeid");
                // This records a commission stock-in with negated qty and total, mirroring the
                // StockOut call in DoSave.
                commissionPoster.StockIn(5, ptypeid, btypeid, -AppUtils.FetchValue<decimal>(detail, "qty"), -AppUtils.FetchValue<decimal>(detail, "total"), -AppUtils.FetchValue<decimal>(detail, "total"));
                foreach (IHashObject prop in (IList)detail["propdetails"])
                {
                    commissionPoster.PropDetailsStockIn(5, ptypeid, btypeid, prop.GetValue<ulong>("prop1"), prop.GetValue<ulong>("prop2"), prop.GetValue<ulong>("prop3"), -prop.GetValue<decimal>("qty"));
                }
            }
            return newVchcode;
        }

        private void ModifyAccount(IHashObject bill, decimal costTotal_all)
        {
            decimal total = Convert.ToDecimal(bill["total"]);
            AccountPoster poster = new AccountPoster(dbHelper);
            // Take costTotal_all 80 and a bill total of 100. 0000100001 gets -80, the difference
            // 80 - 100 = -20 goes to 0000400001, and 0000200003 gets -100. When the magnitudes are
            // equal, the middle entry is skipped.
            poster.PrepareDlya(bill, "0000100001", -costTotal_all);
            if (Math.Abs(costTotal_all) - Math.Abs(total) != 0)
                poster.PrepareDlya(bill, "0000400001", Math.Abs(costTotal_all) - Math.Abs(total));
            poster.PrepareDlya(bill, "0000200003", -total);
            // One Post call writes all the prepared entries.
            poster.Post();
        }

        protected override IHashObject DoNew()
        {
            IHashObject bill = base.DoNew();
            // A new bill starts with vchcode "0", is editable, and has an empty detail list.
            bill["vchcode"] = "0";
            bill["vchtype"] = this.VCHTYPE;
            bill["canmodify"] = true;
            bill["details"] = new ArrayList();
            return bill;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "受托退货【@pfullname】等给【@bfullname】:@efullname";
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            // Base checks run first, and then qty, price and total are checked on the details
            // rows.
            CheckQtyPriceTotal(bill, "details");
        }
    }
}

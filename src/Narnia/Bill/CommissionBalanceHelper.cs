/*
 * Saves and reverses commission balance bills. On save, each detail is written to dlybuy with
 * negated quantity and amounts and then posted out of commission stock. The summed detail totals
 * drive the account postings in ModifyAccount, and after that the bill index and the customer
 * business record are written. Redword marks the original bill, writes a copy of its index flagged
 * as a red reversal, reverses the account postings and posts each stored detail back in. DoNew,
 * DoValidate and the summary template supply the empty bill, the quantity, price and total checks,
 * and the summary text.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using System.Collections.Generic;
using System.Collections;
using Top4Net.Entity;

using Narnia.Baa.CostAmort;
using Top4Net.Entity.Message;

namespace Narnia.Bill
{
    public class CommissionBalanceHelper : GoodsBillHelper
    {
        public CommissionBalanceHelper(DbHelper dbHelper) :
            base(dbHelper, (int)VchType.CommissionBalanceBill)
        {
            // Turns off readDefaultKType for this bill type. Each detail gets the fixed ktypeid
            // "3" when it is saved.
            readDefaultKType = false;
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadCommissionBalanceBill(dbHelper, vchcode);
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlybuy", GoodsStocksBillType.StockIn, false);
        }
        protected override void DoSave(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.CommissionBalanceBill, LimitAction.Post);            
            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);
            // Accumulates the positive detail totals before they are negated below. This sum
            // becomes the stock-goods amount in ModifyAccount.
            decimal costTotal_all = 0;

            CommissionPoster sp = new CommissionPoster(dbHelper);
            foreach (IHashObject detail in (IList)bill["details"])
            {
                BillUtils.FillDetailInfo(bill, detail);
                // The total is added here because the negation a few lines down would otherwise
                // flip its sign.
                costTotal_all = costTotal_all + Convert.ToDecimal(detail["total"]);
                //下面几个字段若不正确，将会导致在结存的时候，结不掉入库的部分

                detail["costprice"] = 0;
                detail["discount"] = 1;
                detail["ktypeid"] = "3";

                detail["dpprice"] = detail["price"];
                detail["tpprice"] = detail["price"];
                detail["asstpprice"] = detail["price"];
                detail["assdpprice"] = detail["price"];

                // tptotal and dptotal are set from the total that has not yet been negated, so
                // they end up negative once.
                detail["tptotal"] = -Convert.ToDecimal(detail["total"]);
                detail["dptotal"] = -Convert.ToDecimal(detail["total"]);
       
                detail["tax"] = "0";
                detail["taxtotal"] = "0";
                // Quantity and total flip sign. Example: qty 10 and total 100 become -10 and -100,
                // and costtotal below copies -100.
                detail["qty"] = -Convert.ToDecimal(detail["qty"]);
                detail["total"] = -Convert.ToDecimal(detail["total"]);
                detail["costtotal"] = detail["total"];


                // The detail row goes into dlybuy first. Its dlyorder is then read back to link
                // the property rows that WriteDlyDetails writes.
                BillUtils.WriteDly(dbHelper, detail, "dlybuy");
                BillUtils.WriteDlyDetails(dbHelper, detail.GetValue<ulong>("dlyorder"), (IHashObjectList)detail["propdetails"],true ,"dlybuy");
                ulong ptypeId = AppUtils.FetchValue<ulong>(detail, "ptypeid");
                ulong btypeId = AppUtils.FetchValue<ulong>(detail, "btypeid");
                // qty and costtotal are negated again here, so the stock-out receives the original
                // positive values. With the example above the call gets quantity 10 and both
                // amounts 100.
                sp.StockOut(5, ptypeId, btypeId, -AppUtils.FetchValue<decimal>(detail, "qty"), -AppUtils.FetchValue<decimal>(detail, "costtotal"), -AppUtils.FetchValue<decimal>(detail, "costtotal"), (string)detail["ptypecode"], (string)detail["pfullname"]);
                //属性
                foreach (IHashObject propdetail in (IList)detail["propdetails"])
                {
                    // Each property combination on the detail is also taken out by its own
                    // quantity, using the same ptype and btype ids.
                    sp.PropDetailsStockOut(5, ptypeId, btypeId, propdetail.GetValue<ulong>("prop1"), propdetail.GetValue<ulong>("prop2"), propdetail.GetValue<ulong>("prop3"),propdetail.GetValue<string>("prop1name"),propdetail.GetValue<string>("prop2name"),propdetail.GetValue<string>("prop3name"), detail.GetValue<string>("pfullname"),propdetail.GetValue<decimal>("qty"));
                }
            }
            
            // Account entries are prepared and posted before the bill index is written.
            ModifyAccount(bill, costTotal_all);
            BillUtils.WriteDlyndx(dbHelper, bill);
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, (int)CustomerBizBillType.CustomerBalanceBill ,true);
            // CheckPTypes runs last, after every detail has been written.
            CheckPTypes(Check_bill, "details");
        }



        protected override ulong DoRedword(ulong vchcode)
        {
            // Updates only the redold flag of the original index row. The row is keyed by vchcode.
            IHashObject bill = new HashObject();
            bill["vchcode"] = vchcode;
            bill["redold"] = true;
            dbHelper.Update("dlyndx", "vchcode", bill);
            ulong redwordId = DbHelper.NewCuid();
            // The original index is loaded again and saved under a new cuid with redword and
            // redold set. The reversal suffix is added to its summary.
            IHashObject redBill = BillUtils.LoadDlyndx(dbHelper, vchcode);
            redBill["vchcode"] = redwordId;
            redBill["redword"] = true;
            redBill["redold"] = true;
            redBill["summary"] = (string)redBill["summary"]+ "(红字反冲)";
            BillUtils.WriteDlyndx(dbHelper, redBill);

            AccountPoster posterAccount = new AccountPoster(dbHelper);
            // Account postings are reversed from the original vchcode to the red one before the
            // detail rows are copied.
            posterAccount.Redword(vchcode, redwordId);



            IHashObjectList leveledDetails = BillUtils.LoadDlybuy(dbHelper, vchcode);
            // The flat dlybuy rows are grouped into details with their propdetails, which the loop
            // and WriteDlyDetails rely on.
            leveledDetails = BillDataConvertor.DetailToLevel((IList)leveledDetails);
            CommissionPoster sp = new CommissionPoster(dbHelper);
            foreach (IHashObject detail in leveledDetails)
            {
                IHashObject newDetail = BillUtils.WriteRedwordDly(dbHelper, redwordId, detail, false,"dlybuy");
                BillUtils.WriteDlyDetails(dbHelper, newDetail.GetValue<ulong>("dlyorder"), (IHashObjectList)detail["propdetails"], false,"dlybuy");
                ulong ptypeId = AppUtils.FetchValue<ulong>(detail, "ptypeid");
                ulong btypeId = AppUtils.FetchValue<ulong>(detail, "btypeid");
                // Stock goes back in using the stored qty and total as loaded, with no sign change
                // here.
                sp.StockIn(5, ptypeId, btypeId, AppUtils.FetchValue<decimal>(detail, "qty"), AppUtils.FetchValue<decimal>(detail, "total"), AppUtils.FetchValue<decimal>(detail, "total"));
                //属性
                foreach (IHashObject propdetail in (IList)detail["propdetails"])
                {
                    sp.PropDetailsStockIn(5, ptypeId, btypeId, propdetail.GetValue<ulong>("prop1"), propdetail.GetValue<ulong>("prop2"), propdetail.GetValue<ulong>("prop3"),propdetail.GetValue<decimal>("qty"));
                }
            }

            return redwordId;
        }

        private void ModifyAccount(IHashObject bill, decimal costTotal_all)
        {
            //客户/供应商
            ulong atypeId = DbHelper.ParseCuid(bill["atypeid"]);
            // Example with summed detail totals of 100, a bill total of 100 and atypetotal 60: the
            // entries are -100 on the stock account, -60 on the customer or supplier, and 40 on
            // the expense account.
            string atypeTypeId = (string)bill["atypetypeid"];
            decimal gathering = Convert.ToDecimal(bill["atypetotal"]);
            decimal total = Convert.ToDecimal(bill["total"]);
            AccountPoster posterAccount = new AccountPoster(dbHelper);
            posterAccount.PrepareDlya(bill, "0000200003", -costTotal_all);//减少库存商品
            // The customer or supplier entry is made only for a positive atypetotal.
            if (gathering > 0)
            {
                posterAccount.PrepareDlya(bill, atypeId, atypeTypeId, -gathering);//减少客户/供应商
            }
            // No expense entry is made when the total equals atypetotal.
            if (total - gathering != 0)
            {
                posterAccount.PrepareDlya(bill, "0000200001", total - gathering);//费用
            }
            posterAccount.Post();


        }

        /// <summary>
        /// The new bill starts with vchcode "0", so reopening it takes the new-bill path in
        /// Initialize.
        /// </summary>
        protected override IHashObject DoNew()
        {
            IHashObject hash = base.DoNew();
            hash["vchcode"] = "0";
            hash["vchtype"] = VCHTYPE;
            hash["canmodify"] = true;
            hash["details"] = new ArrayList();
            return hash;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "受托结算【@pfullname】等从【@bfullname】:@efullname";
        }
        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            // Besides the base checks, the quantity, price and total of every detail are checked.
            CheckQtyPriceTotal(bill, "details");
        }
    }
}

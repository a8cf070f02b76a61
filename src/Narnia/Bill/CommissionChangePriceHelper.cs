/*
 * Saves and reverses commission price-change bills. A change moves value but no quantity. On save,
 * each detail is written to dlyother with zero cost and the fixed ktypeid "3". It is then posted
 * as a stock-out of quantity 0 with its total negated. After that the index is written and the
 * bill total is posted to two accounts. Redword flags the original, copies its index as a red
 * bill, reverses the account entries and posts each stored detail out again with the total's sign
 * flipped. Property details and ptype property checks are turned off for this bill type.
 */
using System;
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
    public class CommissionChangePriceHelper:GoodsBillHelper
    {
        public CommissionChangePriceHelper(DbHelper dbHelper) : base(dbHelper, (int)VchType.CommissionChangePriceBill)
        {
        
            readDefaultKType = false;
            checkPTypeProps = false;
        }


        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadCommissionChangePriceBill(dbHelper, vchcode);
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlyother", GoodsStocksBillType.StockIn, false);
        }

        protected override bool SupportPropDetails()
        {
            return false;
        }


        protected override void DoSave(IHashObject bill)
        {

            UserLimitPower.CheckLoginUserPower(LimitName.CommissionChangePriceBill, LimitAction.Post);
            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);            
            CommissionPoster sp = new CommissionPoster(dbHelper);
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                BillUtils.FillDetailInfo(bill, detail);
                detail["costprice"] = "0";
                detail["costtotal"] = "0";
                // dlyorder is removed, so WriteDly receives no dlyorder value from the submitted
                // detail.
                detail.Remove("dlyorder");
                detail["ktypeid"] = "3";
                BillUtils.WriteDly(dbHelper, detail, "dlyother");
                ulong ptypeId=	AppUtils.FetchValue<ulong>(detail,"ptypeid");
                ulong btypeId = AppUtils.FetchValue<ulong>(detail,"btypeid");
                // Example: a detail total of 50 gives StockOut with quantity 0 and both amounts
                // -50, which changes commission stock value only.
                sp.StockOut(5, ptypeId, btypeId, 0, -(AppUtils.FetchValue<decimal>(detail,"total")), -(AppUtils.FetchValue<decimal>(detail,"total")), (string)detail["ptypecode"],(string)detail["pfullname"]);
            }
            // Here the index is written before the account posting, the reverse of the commission
            // balance save.
            BillUtils.WriteDlyndx(dbHelper, bill);
            ModifyAccount(bill);
            CheckPTypes(Check_bill, "details");
        }

        private void ModifyAccount(IHashObject bill)
        {
            decimal Total = Convert.ToDecimal(bill["total"]);
            AccountPoster posterAccount = new AccountPoster(dbHelper);
            // The same bill total, with the same sign, goes to both accounts.
            posterAccount.PrepareDlya(bill, "0000400001", Total);
            posterAccount.PrepareDlya(bill, "0000200003", Total);
            posterAccount.Post();
        }

        protected override ulong DoRedword(ulong vchcode)
        {
            IHashObject bill = new HashObject();
            bill["vchcode"] = vchcode;
            bill["redold"] = true;
            dbHelper.Update("dlyndx", "vchcode", bill);
            ulong redwordId = DbHelper.NewCuid();
            IHashObject redBill = BillUtils.LoadDlyndx(dbHelper, vchcode);
            redBill["vchcode"] = redwordId;
            redBill["redword"] = true;
            redBill["redold"] = true;
            redBill["summary"] = (string)redBill["summary"]+ "(红字反冲)";
            BillUtils.WriteDlyndx(dbHelper, redBill);

            AccountPoster posterAccount = new AccountPoster(dbHelper);
            posterAccount.Redword(vchcode, redwordId);



            // Details come back from dlyother for the original vchcode and are not regrouped,
            // because property details are not supported.
            IHashObjectList details = BillUtils.LoadDlyCommisstionPriceOther(dbHelper, vchcode);
            CommissionPoster sp = new CommissionPoster(dbHelper);
            foreach (IHashObject detail in details)
            {
                BillUtils.WriteRedwordDly(dbHelper, redwordId, detail, true,"dlyother");
                // The stored total is passed without negation, so a detail saved with -50 is
                // posted here with 50, which undoes the save.
                sp.StockOut(5, AppUtils.FetchValue<ulong>(detail,"ptypeid"), AppUtils.FetchValue<ulong>(detail,"btypeid"), 0, AppUtils.FetchValue<decimal>(detail,"total"), AppUtils.FetchValue<decimal>(detail,"total"), (string)detail["ptypecode"],(string)detail["pfullname"]);
            }
            return redwordId;
        }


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
            return "受托调价【@pfullname】等【@bfullname】:@efullname";
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            CheckQtyPriceTotal(bill, "details");
        }
    }
}

/*
 * Stock loss bill of type 9. Saving posts stock out through dlyother, books the cost total against
 * two accounts, and writes the bill index with that cost total as its total.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Bill
{
    public class StockLossBillHelper : GoodsBillHelper
    {
        public StockLossBillHelper(DbHelper dbHelper)
            : base(dbHelper, 9)
        {
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlyother", GoodsStocksBillType.StockOut, true);
        }

        protected override string DoGetSummaryTemplate(Carpa.Web.Script.IHashObject bill)
        {
            return "报损【@pfullname】等:@efullname";
        }

        protected override void DoSave(Carpa.Web.Script.IHashObject bill)
        {
            ulong Dlytype = bill.GetValue<ulong>("dlytype");

            // Only a dlytype of 0 checks post power, negative stock and cost input; any other
            // value skips all three checks.
            if (Dlytype == 0)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockLossBill, LimitAction.Post);
                GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);
                checker.CheckNegStock(bill, 0);
                checker.CheckInputCostPrice(bill, 1);
            }

            // The index is prepared before posting and is written only after the total has been
            // replaced.
            BillUtils.PrepareDlyndx(dbHelper, bill, this.VCHTYPE);
           
            decimal costTotal_all = DoCreateStockPoster().Post(bill);
            ModifyAccount(bill, costTotal_all);

            //写入汇总数据
            bill["total"] = costTotal_all;
            // WriteDlyndx receives the cost total as the bill total. For example, it gets 50 when
            // the posted cost is 50, replacing the total entered on the bill.
            BillUtils.WriteDlyndx(dbHelper, bill, this.VCHTYPE);
            //检查属性设置的正确性
            CheckPTypes(Check_bill, "details");
        }

        protected override Carpa.Web.Script.IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadOther(dbHelper, vchcode);
        }

        private void ModifyAccount(Carpa.Web.Script.IHashObject bill, decimal costTotal_all)
        {
            AccountPoster poster = new AccountPoster(dbHelper);
            // The two entries cancel out, so a cost total of 50 gives +50 and -50.
            poster.PrepareDlya(bill, "000040000200001", costTotal_all);
            poster.PrepareDlya(bill, "0000100001", -costTotal_all);
            poster.Post();
        }

        protected override void DoValidate(Carpa.Web.Script.IHashObject bill)
        {
            base.DoValidate(bill);
        }
        
    }
}

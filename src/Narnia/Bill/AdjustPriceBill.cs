/*
 * Implements the cost price adjustment bill. The page checks rights, then loads an existing bill
 * or creates a new one and chooses the mode New, Read or the one requested. The helper subclass
 * plugs adjustment rules into the shared goods bill flow. On posting, every inDetails row has its
 * entered price forced in as the cost, stock is moved out of ktypeid and into ktypeid2, and the
 * difference between the two cost totals goes to accounts. Drafts, red-word reversal, summary text
 * and validation are also overridden to use the inDetails and outDetails lists.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Collections;
using System.Collections.Generic;

namespace Narnia.Bill
{
    [NeedLogin]
    public class AdjustPriceBill : GoodsBill
    {
        public override void Initialize()
        {
            // base.Initialize runs first because base.DbHelper and the other bill context are used
            // from here on.
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.AdjustPriceBill, LimitAction.View);
            // Users without the LookCostPrice right get "***" so the page can hide cost figures.
            Context["lookprice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute) ? "" : "***";

            string mode = Request.QueryString["Mode"];
            ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);
            var billHelper = CreateBillHelper(base.DbHelper);

            // ParseCuid gives 0 when the Vchcode value does not parse to an id, which is treated
            // as a request for a new bill and needs the Input right.
            if (vchcode == 0)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.AdjustPriceBill, LimitAction.Input);
                Context["bill"] = billHelper.New();
                mode = "New";                
            }
            else
            {
                IHashObject bill = billHelper.Load(vchcode);
                // A bill that is not a draft can only be read, whatever Mode was requested; a
                // draft keeps the requested mode.
                if (!AppUtils.FetchValue<bool>(bill, "draft")) mode = "Read";
                if (mode == "Read")
                {
                    // Only read-only bills have their cost fields passed through FormatCostPrice,
                    // for both the in and the out detail lists.
                    IHashObjectList inDetails = (IHashObjectList)bill["inDetails"];
                    AppUtils.FormatCostPrice(inDetails, "price", "costprice", "total", "costtotal");

                    IHashObjectList outDetails = (IHashObjectList)bill["outDetails"];
                    AppUtils.FormatCostPrice(outDetails, "price", "costprice", "total", "costtotal");
                }
                Context["bill"] = bill;
            }
            Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);
            Context["mode"] = mode;
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.AdjustPriceBill, LimitAction.Print);
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper) { return new AdjustPriceBillPageHelper(dbHelper); }

        [WebMethod]
        public bool CheckUserPower()
        {
            return UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }


    }

    public class AdjustPriceBillPageHelper : GoodsBillHelper
    {
        /// <summary>
        /// The helper is built with voucher type 57 and has checkPTypeProps turned off.
        /// </summary>
        public AdjustPriceBillPageHelper(DbHelper dbHelper) : base(dbHelper, 57) { checkPTypeProps = false; }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.Load(dbHelper, vchcode, "dlyother_outin");
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlyother_outin", GoodsStocksBillType.StockOutIn, false, true);
        }

        protected override void DoAutoCreateSummary_PTypeBill(IHashObject bill, string template)
        {
            // The base summary builder reads "details", so it is pointed at inDetails for the call
            // and cleared afterwards, leaving the bill without a details key when saved.
            bill["details"] = bill["inDetails"];
            base.DoAutoCreateSummary_PTypeBill(bill, template);
            bill["details"] = null;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            // The base summary code fills @pfullname and @efullname from the bill.
            return "调整【@pfullname】等的成本价:@efullname";
        }

        protected override bool SupportPropDetails()
        {
            return false;
        }

        protected override void DoSave(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.AdjustPriceBill, LimitAction.Post);

            GoodsBillPostChecker billChecker = new GoodsBillPostChecker(dbHelper, this);
            // Negative stock is checked only for the out side, at the warehouse in ktypeid.
            billChecker.CheckNegStock(bill, "outDetails", "ktypeid", true, 0, true);
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            ulong ktypeid = DbHelper.ParseCuid(bill["ktypeid"]);

            // Each incoming row is marked as carrying an entered cost, using its price and total,
            // so the stock poster books the in side at the adjusted price instead of a computed
            // cost.
            foreach (System.Collections.Generic.IDictionary<string, object> row in (IList)bill["inDetails"])
            {
                row["needinputcostprice"] = true;
                row["inputcostprice"] = row["price"];
                row["inputcosttotal"] = row["total"];
            }

            // PostOutIn moves the out and in rows and returns the cost totals taken out and put
            // in; these drive the account entries.
            CostTotals costTotals = DoCreateStockPoster().PostOutIn(bill);

            ModifyAccount(bill, costTotals.TotalOut, costTotals.TotalIn); //修改账户信息

            CheckPTypes(Check_bill, "inDetails");
        }


        /// <summary>
        /// Reversal order: load the index, refuse a bill that was already reversed, mark the
        /// original, create the red index, then reverse stock and account entries against the new
        /// voucher.
        /// </summary>
        protected override ulong DoRedword(ulong vchcode)
        {
            IHashObject bill = BillUtils.LoadDlyndx(dbHelper, vchcode);
            CheckBillIsRedold(bill);
            WriteRedoldFlag(vchcode);
            ulong redVchcode = CreateRedwordDlyndx(bill);
            DoCreateStockPoster().Redword_AdjustPriceBill(vchcode, redVchcode);

            AccountPoster accPoster = new AccountPoster(dbHelper);
            accPoster.Redword(vchcode, redVchcode);

            return redVchcode;
        }

        /// <summary>
        /// Books the out cost as negative on the ktypeid side and the in cost as positive on the
        /// ktypeid2 side, then posts the difference to a second account. For example, out 100 and
        /// in 120 give -100, +120 and +20.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal outTotal, decimal inTotal)
        {
            AccountPoster accPoster = new AccountPoster(dbHelper);
            accPoster.PrepareDlya(bill, "0000100001", -outTotal, "ktypeid");

            accPoster.PrepareDlya(bill, "0000100001", inTotal, "ktypeid2");
            // When both totals are equal the difference entry is skipped, since it would be zero.
            if (inTotal - outTotal != 0)
            {
                accPoster.PrepareDlya(bill, "000030000200003", inTotal - outTotal);
            }
            accPoster.Post();
        }

        /// <summary>
        /// A draft replaces its previously saved rows, which is why they are deleted before the
        /// index and both detail lists are written again.
        /// </summary>
        protected override void DoSaveDraft(IHashObject bill)
        {
            CheckDraftStatus(bill);
            DeleteSavedDraft(bill);
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            // Out rows are written as stock out against ktypeid and in rows as stock in against
            // ktypeid2, the same split that posting uses.
            WriteBakdly(bill, "outDetails", (int)StockIoType.StockOut, true);
            WriteBakdly(bill, "inDetails", (int)StockIoType.StockIn, false, "ktypeid2");
        }

        protected override IHashObject DoNew()
        {
            IHashObject result = base.DoNew();
            // A new bill gets vchcode "0", the same id that Initialize treats as unsaved.
            result["vchcode"] = "0";
            result["vchtype"] = VCHTYPE;
            result["canmodify"] = true;
            result["details"] = new ArrayList();

            return result;
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            // Besides the base checks, only the inDetails rows get the quantity, price and total
            // check.
            CheckQtyPriceTotal(bill, "inDetails");
        }
    }
}

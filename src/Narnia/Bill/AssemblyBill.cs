/*
 * Assembly bill page and helper: materials leave as outDetails, products arrive as inDetails,
 * possibly in a second warehouse (ktypeid2). Initialize either creates a new bill or loads one,
 * forcing read-only mode for posted bills and pushing permission and layout flags into Context.
 * DoSave checks the material rows, writes the index, stock-posts both sides to get cost totals,
 * then books those totals to accounts. DoSaveDraft skips stock and account posting and writes only
 * the index and the backing detail rows for both lists.
 */
namespace Narnia.Bill
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using Carpa.Web.Ajax;
    using Carpa.Web.Script;

    [NeedLogin]
    public class AssemblyBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();

            // View permission is required for every visit. Input permission is checked further
            // down, and only when a new bill is being created.
            UserLimitPower.CheckLoginUserPower(LimitName.AssemblyBill, LimitAction.View);

            string mode = base.Request.QueryString["Mode"];
            ulong vchcode = DbHelper.ParseCuid(base.Request.QueryString["Vchcode"]);
            IGoodsBillHelper billHelper = this.CreateBillHelper(this.DbHelper);
            // A vchcode of 0 means no existing bill, so a blank bill is built and the Mode query
            // value is overridden with "New".
            if (vchcode == 0)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.AssemblyBill, LimitAction.Input);
                this.Context["bill"] = billHelper.New();
                mode = "New";
            }
            else
            {
                IHashObject bill;
                bill = billHelper.Load(vchcode);
                // Any bill that is not a draft opens read-only, whatever Mode the query string
                // asked for.
                if (!AppUtils.FetchValue<bool>(bill, "draft"))
                    mode = "Read";

                if (mode == "Read")
                {
                    IHashObjectList inDetails = (IHashObjectList)bill["inDetails"];
                    // In-details are formatted with the extra assprice column. Out-details use the
                    // same call without it.
                    AppUtils.FormatCostPrice(inDetails, "price", "assprice", "costprice", "total", "costtotal");
                    IHashObjectList outDetails = (IHashObjectList)bill["outDetails"];
                    AppUtils.FormatCostPrice(outDetails, "price", "costprice", "total", "costtotal");
                }

                this.Context["bill"] = bill;
            }
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            this.Context["mustInputEType"] = AppUtils.GetUserConfig(this.DbHelper, UserConfigTypes.MustInputEType);
            this.Context["mode"] = mode;
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.AssemblyBill, LimitAction.Print);
            this.Context["costPriceReplaceText"] = "";
            // Users without the LookCostPrice right see "***" wherever the page uses this
            // replacement text.
            if (!UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute))
            {
                this.Context["costPriceReplaceText"] = "***";
            }
            // The two detail grids share the client height left after 165 pixels, using integer
            // division. Example: clientHeight 765 gives 300 each. A missing clientHeight converts
            // to 0 and gives -82.
            this.Context["gridHeight"] = (Convert.ToInt32(Context["clientHeight"]) - 165) / 2;
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new AssemblyBillPageHelper(dbHelper);
        }
    }

    public class AssemblyBillPageHelper : GoodsBillHelper
    {

        public AssemblyBillPageHelper(DbHelper dbHelper)
            : base(dbHelper, 16)
        {
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.Load(dbHelper, vchcode, "dlyother_outin");
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlyother_outin", GoodsStocksBillType.StockOutIn, true);
        }
        protected override void DoAutoCreateSummary_PTypeBill(IHashObject bill, string template)
        {
            // The base summary builder reads bill["details"], so for the duration of the call it
            // is pointed at outDetails, meaning the raw materials drive the summary. Afterwards it
            // is set to null, not to any earlier value.
            bill["details"] = bill["outDetails"];
            base.DoAutoCreateSummary_PTypeBill(bill, template);
            bill["details"] = null;
        }
        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "用原料【@pfullname】等拆卸或组装:@efullname";
        }
        /// <summary>
        /// Order matters here: checks run on outDetails before anything is written, and the index
        /// is written before stock posting.
        /// </summary>
        protected override void DoSave(IHashObject bill)
        {
            //权限
            UserLimitPower.CheckLoginUserPower(LimitName.AssemblyBill, LimitAction.Post);
            //属性检查
            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);
            checker.CheckNegStock(bill, "outDetails", "ktypeid", 0);
            checker.CheckInputCostPrice(bill, "outDetails", "ktypeid", 1);
            //生成单据索引
            BillUtils.WriteDlyndx(dbHelper, bill, this.VCHTYPE);
            //生成库存成本
            foreach (IDictionary<string, object> detail in (IList)bill["inDetails"])
            {
                // Every in-detail is marked to take its own entered price as its input cost price
                // before stock posting.
                detail["needinputcostprice"] = true;
                detail["inputcostprice"] = detail["price"];
            }
            // PostOutIn returns the cost totals for both sides, and ModifyAccount books them.
            CostTotals ct = this.DoCreateStockPoster().PostOutIn(bill);
            this.ModifyAccount(bill, ct.TotalOut, ct.TotalIn);

            CheckPTypes(Check_bill, "inDetails");
            CheckPTypes(Check_bill, "outDetails");
        }

        /// <summary>
        /// Out cost is booked negatively against the bill's ktypeid and in cost positively against
        /// ktypeid2. The difference is booked to a third account only when it is nonzero. Example:
        /// out 100, in 120 gives -100, +120, then +20. Nothing is committed until Post.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal outTotal, decimal inTotal)
        {
            AccountPoster aPoster = new AccountPoster(dbHelper);
            aPoster.PrepareDlya(bill, "0000100001", -outTotal, "ktypeid");
            aPoster.PrepareDlya(bill, "0000100001", inTotal, "ktypeid2");
            if (inTotal - outTotal != 0)
                aPoster.PrepareDlya(bill, "000030000200006", inTotal - outTotal);
            aPoster.Post();
        }

        protected override void DoSaveDraft(IHashObject bill)
        {
            // The draft status is checked and the existing saved draft removed before the index
            // and detail rows are written again.
            this.CheckDraftStatus(bill);
            this.DeleteSavedDraft(bill);

            BillUtils.WriteDlyndx(dbHelper, bill, this.VCHTYPE);
            WriteBakdly(bill, "outDetails", (int)StockIoType.StockOut, true);
            // In-details are written with StockIn against the second warehouse column, ktypeid2.
            WriteBakdly(bill, "inDetails", (int)StockIoType.StockIn, false, "ktypeid2");
        }

        protected override IHashObject DoNew()
        {
            IHashObject bill = base.DoNew();
            // The string "0" matches the vchcode == 0 test that Initialize uses for new bills.
            bill["vchcode"] = "0";
            bill["vchtype"] = this.VCHTYPE;
            bill["canmodify"] = true;
            bill["outDetails"] = new ArrayList();
            bill["inDetails"] = new ArrayList();
            // The target warehouse starts out equal to the source warehouse and can be changed
            // afterwards.
            bill["ktypeid2"] = bill["ktypeid"];
            bill["kfullname2"] = bill["kfullname"];
            return bill;
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            // Only inDetails get the extra quantity/price/total check. outDetails rely on the base
            // validation.
            CheckQtyPriceTotal(bill, "inDetails");
        }
    }
}

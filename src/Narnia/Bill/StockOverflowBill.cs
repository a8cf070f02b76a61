/*
 * Stock overflow (surplus) bill page and helper. Initialize checks view rights, creates or loads
 * the bill, and marks posted bills read-only. DoSave stock-posts the surplus rows into the
 * warehouse, takes the resulting cost total, books it to two accounts, and stores it as the bill
 * total before writing the bill index.
 */
namespace Narnia.Bill
{
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;

    [NeedLogin]
    public class StockOverflowBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.StockOverflowBill, LimitAction.View);
            string queryString = base.Request.QueryString["Vchcode"];
            IHashObject bill;
            string mode = base.Request.QueryString["Mode"];
            IGoodsBillHelper billHelper = this.CreateBillHelper(this.DbHelper);
            if (string.IsNullOrEmpty(queryString))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockOverflowBill, LimitAction.Input);
                bill = billHelper.New();
                mode = "New";
            }
            else
            {
                ulong vchcode = DbHelper.ParseCuid(queryString);
                bill = billHelper.Load(vchcode);
                // A posted bill always opens as "Read". A draft keeps the Mode given in the query
                // string, which may be null.
                if (!AppUtils.FetchValue<bool>(bill, "draft"))
                    mode = "Read";
            }

            this.Context["bill"] = bill;
            this.Context["mode"] = mode;
            this.Context["mustInputEType"] = AppUtils.GetUserConfig(this.DbHelper, UserConfigTypes.MustInputEType);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOverflowBill, LimitAction.Print);
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            this.Context["Op_G3Version"] = ProductController.Product == Product.G3;
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new StockOverflowBillHelper(dbHelper);
        }
    }

    public class StockOverflowBillHelper : GoodsBillHelper
    {
        /// <summary>
        /// Captured once at construction, from the current profile and logged-in user.
        /// </summary>
        private ulong profileId;
        private ulong loginUserId;

        public StockOverflowBillHelper(DbHelper dbHelper)
            : base(dbHelper, 14)
        {
            this.profileId = AppUtils.GetProfileId();
            this.loginUserId = AppUtils.GetLoginUserId();
        }
        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlyother", GoodsStocksBillType.StockIn, true);
        }
        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "报溢【@pfullname】等:@efullname";
        }
        /// <summary>
        /// The order matters: the index is prepared before stock posting, and written only after
        /// bill["total"] has been replaced by the computed cost total, so the stored total is the
        /// cost total rather than any entered value.
        /// </summary>
        protected override void DoSave(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.StockOverflowBill, LimitAction.Post);
            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);
            checker.CheckInputCostPrice(bill, 0);
            BillUtils.PrepareDlyndx(dbHelper, bill, this.VCHTYPE);
            decimal costTotal_all = this.DoCreateStockPoster().Post(bill);
            this.ModifyAccount(bill, costTotal_all);
            bill["total"] = costTotal_all;
            BillUtils.WriteDlyndx(dbHelper, bill, this.VCHTYPE);
            CheckPTypes(Check_bill, "details");
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadOther(dbHelper, vchcode);
        }

        /// <summary>
        /// The same cost total is booked positively to both accounts. Example: a cost of 250 gives
        /// +250 on each. Post commits the two staged entries.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal costTotal_all)
        {
            AccountPoster aPoster = new AccountPoster(dbHelper);
            aPoster.PrepareDlya(bill, "000030000200001", costTotal_all);
            aPoster.PrepareDlya(bill, "0000100001", costTotal_all);
            aPoster.Post();
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
        }
    }
}

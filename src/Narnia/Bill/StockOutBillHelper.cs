/*
 * Handles stock-out bills on top of GoodsBillHelper by overriding its draft, check, insert, load,
 * summary and validation hooks. A draft save deletes the old bakdly rows of an existing vchcode,
 * then writes the index row and one bakdly row per detail. An insert writes the index row, posts
 * stock through a GoodsStocksPoster on dlyother, and passes the returned amount to ModifyAccount.
 * The bill's integer type, 0, 1 or 2, selects both the summary template and the pair of account
 * entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;

// --------- 出库单 ----------
namespace Narnia.Bill {
    public class StockOutBillHelper : GoodsBillHelper {

        private ulong profileId;
        private ulong loginUserId;
        private bool allowNegStock;

        public StockOutBillHelper(DbHelper dbHelper, ulong profileId, ulong loginUserId, bool allowNegStock) : base(dbHelper, 9){
            this.profileId = profileId;
            this.loginUserId = loginUserId;
            this.allowNegStock = allowNegStock;
        }

        /// <summary>
        /// Takes the profile, the login user and the AllowNegativeStock setting from AppUtils for
        /// the current context.
        /// </summary>
        public StockOutBillHelper(DbHelper dbHelper)
            : this(dbHelper, AppUtils.GetProfileId(), AppUtils.GetLoginUserId(), AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AllowNegativeStock)) {
        }

        protected override void DoSaveDraft(IHashObject bill) {
            // Convert.ToBoolean turns a null draft value into false, so such a bill is rejected
            // here.
            if (!Convert.ToBoolean(bill["draft"]))
                throw new Exception("该单据不是草稿！");
            // For an existing vchcode, the status check runs before the old bakdly rows are
            // deleted. The write below therefore replaces the detail lines instead of adding to
            // them.
            if (bill.ContainsKey("vchcode")) {
                ulong vchCode = DbHelper.ParseCuid(bill["vchcode"]);
                BillUtils.CheckStatusOnBillSaveDraft(dbHelper, vchCode);  
                BillUtils.DeleteBakdly(dbHelper, vchCode);       
            }
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            foreach (IHashObject detail in (IList)bill["details"]) {
                // Each detail goes through BillUtils.FillDetailInfo together with the bill before
                // WriteBakdly stores it.
                BillUtils.FillDetailInfo(bill, detail);
                BillUtils.WriteBakdly(dbHelper, detail);
            }
        }

        protected override object DoCheck(IHashObject bill) {
            // The PostBill power and BillUtils.CheckInioverOnBillSave run before any bill-specific
            // check.
            AppUtils.CheckLoginUserPower(UserPowers.PostBill);
            BillUtils.CheckInioverOnBillSave(dbHelper);
            // Unlike the Convert in DoSaveDraft, this direct cast throws if draft is null or not a
            // boxed bool.
            bool draft = (bool)bill["draft"];
            if (draft) {
                if (bill.ContainsKey("vchcode")) {
                    ulong vchCode = DbHelper.ParseCuid(bill["vchcode"]);
                    BillUtils.CheckStatusOnBillDraftSave(dbHelper, vchCode);  
                }
            }
            IHashObject otherBill = null;
            if (!draft) {
                // A non-draft bill must carry a vchcode. The stored bill is loaded with LoadOther
                // and passed to CheckSimpleBill together with the incoming one.
                ulong vchCode = DbHelper.ParseCuid(bill["vchcode"]);
                otherBill = BillUtils.LoadOther(dbHelper, vchCode);
            }
            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper);
            return checker.CheckSimpleBill(bill, otherBill, false);
        }

        protected override GoodsStocksPoster DoCreateStockPoster() {
            return new GoodsStocksPoster(dbHelper, "dlyother", GoodsStocksBillType.StockOut, true);
        }

        protected override string DoGetSummaryTemplate(IHashObject bill) {
            switch ((int)bill["type"]) {
                case 0: return "报损【@pfullname】等:@efullname";
                case 1: return "【@bfullname】借出【@pfullname】等:@efullname";
                case 2: return "【@bfullname】借入还出【@pfullname】等:@efullname";
                default: throw new Exception("未知的出库类型！");
            }
        }

        protected override void DoInsert(IHashObject bill) {
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            // Post returns the decimal that ModifyAccount books, so the account entries depend on
            // the stock posting having run first.
            decimal costTotal_all = DoCreateStockPoster().Post(bill);
            ModifyAccount(bill, costTotal_all);
        }

        protected override IHashObject DoLoad(ulong vchcode) {
            return BillUtils.LoadOther(dbHelper, vchcode);
        }

        /// <summary>
        /// Queues two entries with PrepareDlya and writes them with one Post. Types 0 and 1 book
        /// plus cost and minus cost to two codes, while type 2 books minus cost to both. For a cost
        /// of 500, type 1 gives +500 and -500, and type 2 gives -500 and -500. Any other type
        /// queues nothing, but Post is still called.
        /// </summary>
        void ModifyAccount(IHashObject bill, decimal costTotal_all) {
            AccountPoster poster = new AccountPoster(dbHelper);
            switch ((int)bill["type"]) {
                case 0:
                    poster.PrepareDlya(bill, "000040000200001", costTotal_all);
                    poster.PrepareDlya(bill, "0000100001", -costTotal_all);
                    break;
                case 1:
                    poster.PrepareDlya(bill, "0000100006", costTotal_all);
                    poster.PrepareDlya(bill, "0000100001", -costTotal_all);
                    break;
                case 2:
                    poster.PrepareDlya(bill, "0000200002", -costTotal_all);
                    poster.PrepareDlya(bill, "0000100001", -costTotal_all);
                    break;
            }
            poster.Post();
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            // After the base validation, CheckPTypes checks the products in the details list.
            CheckPTypes(bill, "details");
        }
    }
}

/*
 * Opens a stock-in bill for entry, editing or viewing, and saves, checks, posts, updates and
 * deletes it through StockInBillHelper. Initialize picks a new or stored bill from the query
 * string and hands the bill, the mode and two user settings to the page through Context. In the
 * helper, DoInsert writes the bill index, posts stock through the poster from DoCreateStockPoster,
 * and only then books the returned cost total to accounts. DoUpdate calls Redword on the stored
 * bill and then inserts the edited one again. The bill's integer "type" (0, 1 or 2) selects both
 * the summary template and the account pair.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Narnia.Bill;

namespace Narnia.Bill
{
    [NeedLogin]
    public class StockInBill : GoodsBill
	{
        public override void Initialize()
        {
            base.Initialize();

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {

                // With no Vchcode a new bill is created and mode is forced to "New", whatever Mode
                // says; with a Vchcode, an empty Mode falls back to "Modify".
                string vchcode = Request.QueryString["Vchcode"];
                IHashObject bill;
                string mode = Request.QueryString["Mode"];

                IGoodsBillHelper helper = CreateBillHelper(dbHelper);

                if (string.IsNullOrEmpty(vchcode))
                {
                    // Only a new bill needs the InputBill power here; loading a stored bill does
                    // not check it.
                    AppUtils.CheckLoginUserPower(UserPowers.InputBill);

                    bill = helper.New();
                    mode = "New";

                }
                else
                {

                    if (string.IsNullOrEmpty(mode))
                        mode = "Modify";

                    ulong lvchcode = DbHelper.ParseCuid(vchcode);
                    bill = helper.Load(lvchcode);


                    // Ownership is checked only in "Modify" mode, so any other Mode value loads
                    // the bill without this check.
                    if (mode == "Modify")
                        BillUtils.CheckUserConfig_ModifyOwnedBillOnly(dbHelper, bill);
                }

                bool allowNegStock = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AllowNegativeStock);

                // These Context entries are what the page reads; allowNegStock and mustInputEType
                // come from the same user settings the helper reads.
                Context["bill"] = bill;
                Context["mode"] = mode;
                Context["allowNegStock"] = allowNegStock;
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);

            }
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new StockInBillHelper(dbHelper);
        }
    }


    public class StockInBillHelper : GoodsBillHelper
    {
        /// <summary>
        /// Set once by the constructor; allowNegStock is the flag DoDelete passes to Redword.
        /// </summary>
        ulong profileId;
        ulong loginUserId;
        bool allowNegStock;

        public StockInBillHelper(DbHelper dbHelper, ulong profileId, ulong loginUserId, bool allowNegStock) :
            base(dbHelper, FlatBillTypes.StockIn)
        {
            this.profileId = profileId;
            this.loginUserId = loginUserId;
            this.allowNegStock = allowNegStock;

        }

        /// <summary>
        /// Takes the profile, the login user and the AllowNegativeStock setting from the current
        /// login, then defers to the full constructor.
        /// </summary>
        public StockInBillHelper(DbHelper dbHelper) :
            this( dbHelper,
                  AppUtils.GetProfileId(),
                  AppUtils.GetLoginUserId(),
                  AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AllowNegativeStock)
                 )
        {
 
        }

        protected override void DoSaveDraft(IHashObject bill)
        {
            // Only a bill flagged as draft may be saved as a draft; any other bill throws.
            bool isDraft = Convert.ToBoolean(bill["draft"]);

            if (!isDraft)
                throw new Exception("该单据不是草稿！");

            // A vchcode means the draft was saved before: its status is checked and its old detail
            // rows are removed, so the whole detail list below can be written again without
            // duplicates.
            if (bill.ContainsKey("vchcode"))
            {
                ulong vchcode = DbHelper.ParseCuid(bill["vchcode"]);

                BillUtils.CheckStatusOnBillSaveDraft(dbHelper, vchcode);

                //删掉草稿可以重新添加
                BillUtils.DeleteBakdly(dbHelper, vchcode);
            }

            //dlyndx
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);

            // Each detail row is filled from the bill header before it is written.
            foreach (IHashObject item in (System.Collections.IList)bill["details"])
            {
                BillUtils.FillDetailInfo(bill, item);
                //保存明细
                BillUtils.WriteBakdly(dbHelper, item);
            }
        }

        protected override void DoDelete(ulong vchcode)
        {
            try
            {
                // Any failure is thrown again as a new exception whose message is the prefix plus
                // the inner message; the original exception object is not attached.
                Redword(vchcode, allowNegStock);
            }
            catch (Exception ex)
            {
                throw new Exception("删除失败！" + ex.Message);
            }
        }

        protected override object DoCheck(IHashObject bill)
        {
            //检查单据
            AppUtils.CheckLoginUserPower(UserPowers.PostBill);

            BillUtils.CheckInioverOnBillSave(dbHelper);
            // A direct cast, so bill["draft"] must hold a real bool here, unlike the Convert call
            // in DoSaveDraft.
            bool isDraft = (bool)bill["draft"];
            ulong vchcode;
            if (isDraft)
            {
                if (bill.ContainsKey("vchcode"))
                {
                    vchcode = DbHelper.ParseCuid(bill["vchcode"]);

                    BillUtils.CheckStatusOnBillDraftSave(dbHelper, vchcode);
                }
            }
            //获取原有单据
            IHashObject other = null;
            // A non-draft bill must carry vchcode; its stored copy is loaded and passed to the
            // checker together with the new bill, while a draft passes null.
            if (!isDraft)
            {
                vchcode = DbHelper.ParseCuid(bill["vchcode"]);
                //重新读取原单据
                other = BillUtils.LoadOther(dbHelper, vchcode);
            }

            GoodsBillPostChecker helper = new GoodsBillPostChecker(dbHelper);
            return helper.CheckSimpleBill(other, bill, true);
        }

        protected override void DoUpdate(IHashObject bill)
        {
            ulong vchcode = DbHelper.ParseCuid(bill["vchcode"]);

            // The stored bill is run through Redword with true as the negative-stock flag,
            // whatever the user setting, and only then is the edited bill inserted.
            Redword(vchcode, true);

            Insert(bill);

        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlyother", GoodsStocksBillType.StockIn, true);
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            // Type 0, 1 and 2 each have a template; any other value throws.
            switch ((int)bill["type"])
            {
                case 0:
                    return "报溢【@pfullname】等:@efullname";
                case 1:
                    return "从【@bfullname】借入【@pfullname】等:@efullname";
                case 2:
                    return "从【@bfullname】借出还回【@pfullname】等:@efullname";
                default:
                    throw new Exception("未知的入库类型！");
            }
        }

        protected override void DoInsert(IHashObject bill)
        {
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);

            // Post returns the cost total of the posted stock, which is the amount ModifyAccount
            // books.
            decimal costTotal_all = DoCreateStockPoster().Post(bill);

            //最后才修改账户
            ModifyAccount(bill, costTotal_all);
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
           
            return BillUtils.LoadOther(dbHelper, vchcode);
        }

        private void ModifyAccount(IHashObject bill, decimal costTotal_all)
        {
            AccountPoster accPoster = new AccountPoster(dbHelper);

            // Each type books the cost to two account codes; for type 2 with a cost of 100,
            // 0000100001 gets +100 and 0000100006 gets -100. Any other type prepares nothing, but
            // Post is still called.
            switch ((int)bill["type"])
            {
                case 0:
                    accPoster.PrepareDlya(bill, "000030000200001", costTotal_all);
                    accPoster.PrepareDlya(bill, "0000100001", costTotal_all);
                    break;

                case 1:
                    accPoster.PrepareDlya(bill, "0000100001", costTotal_all);
                    accPoster.PrepareDlya(bill, "0000200002", costTotal_all);
                    break;
                case 2:
                    accPoster.PrepareDlya(bill, "0000100001", costTotal_all);
                    accPoster.PrepareDlya(bill, "0000100006", -costTotal_all);
                    break;

            }
            accPoster.Post();

        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);

            // Base validation runs first, then the products in the "details" list are checked.
            CheckPTypes(bill, "details");
        }   
    }
}

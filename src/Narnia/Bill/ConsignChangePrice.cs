/*
 * Two bill kinds live here: a consignment price-change goods bill, and an account bill that posts
 * each detail line and then one summed line to a fixed account code. ConsignChangePrice checks the
 * view right, then builds a new bill or loads an existing one. It publishes the bill, the mode,
 * the MustInputEType setting and the print right. ConsignChangePriceHelper supplies the load,
 * save, reversal and new-bill steps of GoodsBillHelper, writing details to dlyother and posting a
 * commission entry for each line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Services;
using Carpa.Web.Script;
using System.Web;

namespace Narnia.Bill
{
    [NeedLogin]
    public class ConsignChangePrice : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.ConsignChangePriceBill, LimitAction.View);

            string mode = Request.QueryString["Mode"];
            ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);
            // Loading runs on a freshly created DbHelper that is disposed when this block ends.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                IHashObject bill;
                IGoodsBillHelper helper = CreateBillHelper(dbHelper);
                // Vchcode 0 means a new bill: the input right is checked as well, and mode is
                // forced to New whatever the query string asked.
                if (vchcode == 0)
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.ConsignChangePriceBill, LimitAction.Input);
                    bill = helper.New();
                    Context["bill"] = bill;
                    mode = "New";
                }
                else
                {
                    // An existing bill opens as Modify unless a mode was given. Only Read mode
                    // reformats the costprice, costtotal, dpprice and dptotal columns of the
                    // details.
                    if (String.IsNullOrEmpty(mode))
                    {
                        mode = "Modify";
                    }
                    bill = helper.Load(vchcode);
                    if (mode == "Read")
                        AppUtils.FormatCostPrice((IHashObjectList)bill["details"], "costprice", "costtotal",
                            "dpprice", "dptotal");
                    Context["bill"] = bill;
                }
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignChangePriceBill, LimitAction.Print);
            }
            Context["mode"] = mode;
        }
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new ConsignChangePriceHelper(dbHelper);
        }

    }
    public class ConsignChangePriceHelper : GoodsBillHelper
    {
        /// <summary>
        /// Passes 50 to the base and clears the readDefaultKType and checkPTypeProps flags.
        /// </summary>
        public ConsignChangePriceHelper(DbHelper dbHelper)
            : base(dbHelper, 50)
        {
            this.readDefaultKType = false;
            checkPTypeProps = false;
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadConsignChangePriceBill(dbHelper, vchcode);
        }
        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlyother", GoodsStocksBillType.StockIn, false);
        }
        protected override bool SupportPropDetails()
        {
            return false;
        }
        /// <summary>
        /// Checks the post right and prepares the dlyndx header. It then writes every detail,
        /// writes the header, and runs CheckPTypes on the details last.
        /// </summary>
        protected override void DoSave(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ConsignChangePriceBill, LimitAction.Post);

            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);

            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);

            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                // Each detail is filled from the bill, given zero cost, stripped of dlyorder and
                // pinned to ktypeid "2" before it is written to dlyother. The stored line
                // therefore carries those values whatever was entered.
                BillUtils.FillDetailInfo(bill, detail);
                detail["costprice"] = "0";
                detail["costtotal"] = "0";
                detail.Remove("dlyorder");
                detail["ktypeid"] = "2";
                BillUtils.WriteDly(dbHelper, detail, "dlyother");
                // The commission entry gets the negated line total, so a detail with total 120
                // passes -120. DoRedword passes the loaded total without negation.
                commissionPoster.StockOut(1, AppUtils.FetchValue<UInt64>(detail, "ptypeid"),
                    AppUtils.FetchValue<UInt64>(detail, "btypeid"), 0, 0,
                    -AppUtils.FetchValue<decimal>(detail, "total"), (string)detail["ptypecode"], (string)detail["pfullname"]);
            }

            BillUtils.WriteDlyndx(dbHelper, bill);
            CheckPTypes(Check_bill, "details");
        }

        /// <summary>
        /// Reversal order: flag the old dlyndx row redold, then copy its header under a new vchcode
        /// marked redword and redold with a suffixed summary. Next it reverses the account postings
        /// from old to new and writes a red-word copy of each dlyother line, posting its
        /// commission. Returns the new vchcode.
        /// </summary>
        protected override ulong DoRedword(ulong vchcode)
        {
            IHashObject oldbill = new HashObject();
            oldbill["vchcode"] = vchcode;
            oldbill["redold"] = true;
            dbHelper.Update("dlyndx", "vchcode", oldbill);

            ulong newvchcode = DbHelper.NewCuid();

            IHashObject bill = BillUtils.LoadDlyndx(dbHelper, vchcode);
            bill["vchcode"] = newvchcode;
            bill["redword"] = true;
            bill["redold"] = true;
            bill["summary"] = (string)bill["summary"] + "(红字反冲)";
            BillUtils.WriteDlyndx(dbHelper, bill);

            AccountPoster accountPoster = new AccountPoster(dbHelper);
            accountPoster.Redword(vchcode, newvchcode);

            IHashObjectList dlyOtherList = BillUtils.LoadDlyConsignPriceOther(dbHelper, vchcode);
            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);
            foreach (IHashObject detail in dlyOtherList)
            {
                BillUtils.WriteRedwordDly(dbHelper, newvchcode, detail, true, "dlyother");
                commissionPoster.StockOut(1, AppUtils.FetchValue<UInt64>(detail, "ptypeid"),
                    AppUtils.FetchValue<UInt64>(detail, "btypeid"), 0, 0,
                    AppUtils.FetchValue<decimal>(detail, "total"), (string)detail["ptypecode"], (string)detail["pfullname"]);
            }
            return newvchcode;
        }

        protected override IHashObject DoNew()
        {
            IHashObject bill = base.DoNew();
            // A new bill gets vchcode "0", matching the zero the page reads as new. It also gets
            // VCHTYPE, canmodify and an empty ArrayList for the details that DoSave later
            // iterates.
            bill["vchcode"] = "0";
            bill["vchtype"] = VCHTYPE;
            bill["canmodify"] = true;
            bill["details"] = new ArrayList();
            return bill;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "委托调价【@pfullname】等【@bfullname】:@efullname";
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            CheckQtyPriceTotal(bill, "details");
        }
    }

    /// <summary>
    /// Account bill page that shows department fields only when DepartmentInfo is supported, and
    /// hands bill work to Payable_Addition_AccountBillHelper.
    /// </summary>
    public class AccountPayable_Addition_Bill : AccountBill
    {

        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new Payable_Addition_AccountBillHelper(dbHelper);
        }
    }

    public class Payable_Addition_AccountBillHelper : AccountBillHelper
    {
        public Payable_Addition_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 128) { }

        public override LimitName BillLimitName
        {
            get { return LimitName.AccountPayable_Addition_Bill; }
        }

        protected override string AutoSummaryFormat()
        {
            return "调账::【{5}】的往来账上亏损{1}元:{2}";
        }

        /// <summary>
        /// Writes one bakdly row per detail with its parsed total and comment, then one row of the
        /// summed total to the fixed account code. Details of 30 and 20 give rows of 30 and 20 plus
        /// a row of 50. A non-numeric total makes decimal.Parse throw.
        /// </summary>
        protected override void WriteBakdly(HashObject bill)
        {
            decimal total = 0;

            decimal subtotal;
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                subtotal = 0;
                subtotal = decimal.Parse(detail["total"].ToString());
                InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), subtotal, detail["comment"].ToString(), 1);
                total += decimal.Parse(detail["total"].ToString());
            }
            InsertBakDly(bill, "0000200001", total);
        }
        /// <summary>
        /// Mirrors WriteBakdly for account postings, also passing each detail's atypetypeid, with
        /// the same amounts.
        /// </summary>
        protected override void WriteDlya(HashObject bill)
        {
            decimal total = 0;

            decimal subtotal;

            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                subtotal = 0;
                subtotal = decimal.Parse(detail["total"].ToString());
                accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()), detail["atypetypeid"].ToString(), subtotal, detail["comment"].ToString(), 1);
                total += decimal.Parse(detail["total"].ToString());
            }
            accountPoster.PrepareDlya(bill, "0000200001", total);
        }
    }
}

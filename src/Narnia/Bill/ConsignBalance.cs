/*
 * Handles the consignment balance bill. The ConsignBalance page loads a new or existing bill into
 * Context and picks the mode. ConsignBalanceHelper, built through CreateBillHelper, supplies the
 * bill-specific steps of GoodsBillHelper. Saving turns each detail into a negated sale line in
 * dlysale, moves commission stock out per product and property, posts the account entries, and
 * then writes the header and receivable. Reversal marks the old header, writes a copy under a new
 * vchcode, reverses the accounts, and moves commission stock back in while writing reversal lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.UI;
using Carpa.Web.UI.WebControls;

namespace Narnia.Bill
{
    [NeedLogin]
    public class ConsignBalance : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.ConsignBalanceBill, LimitAction.View);

            string mode = Request.QueryString["Mode"];
            ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                IGoodsBillHelper helper = CreateBillHelper(dbHelper);

                IHashObject bill;

                // A vchcode of 0 means a new bill. This path also needs the input right and forces
                // the mode to New whatever the query string says.
                if (vchcode == 0) //新单
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.ConsignBalanceBill, LimitAction.Input);

                    bill = helper.New();
                    Context["bill"] = bill;
                    mode = "New";

                }
                else
                {
                    // An existing bill that arrives without a Mode opens for modification.
                    if (string.IsNullOrEmpty(mode))
                    {
                        mode = "Modify";
                    }

                    bill = helper.Load(vchcode);

                    // Cost price columns are formatted only when the bill opens in Read mode.
                    if (mode == "Read")
                        AppUtils.FormatCostPrice((IHashObjectList)bill["details"], "costprice", "costtotal", "dpprice", "dptotal");

                    Context["bill"] = bill;
                }

                Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                Context["customerDiscountTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerDiscountTrack);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBalanceBill, LimitAction.Print);
            }

            Context["mode"] = mode;
        }
        /// <summary>
        /// Initialize uses this override too, so the page and the save path share the same helper
        /// type.
        /// </summary>
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new ConsignBalanceHelper(dbHelper);
        }
    }


    public class ConsignBalanceHelper : GoodsBillHelper
    {
        public ConsignBalanceHelper(DbHelper dbHelper)
            : base(dbHelper, 26)
        {
            this.readDefaultKType = false;
        }
        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadConsignBalanceBill(dbHelper, vchcode);
        }
        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            //即时销售
            return new GoodsStocksPoster(dbHelper, "dlysale", GoodsStocksBillType.StockOut, false);
        }
        protected override void DoSave(IHashObject bill)
        {   
            // The post right is checked before anything is written; the header is then prepared
            // with VCHTYPE.
            UserLimitPower.CheckLoginUserPower(LimitName.ConsignBalanceBill, LimitAction.Post);

            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);

            // This is the sum of the absolute commission cost totals of all details, and
            // ModifyAccount posts it once. For example, cost totals of 30 and 50 give 80.
            decimal costTotal_all = 0;

            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);

            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                BillUtils.FillDetailInfo(bill, detail);

                //取佣金单位成本价
                IHashObject priceInfo_com = BillUtils.LoadCommissionCostPrice(dbHelper,
                    Convert.ToUInt64(detail["ptypeid"]), Convert.ToUInt64(detail["btypeid"]), Convert.ToDecimal(detail["qty"]));

                ulong ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
                ulong ktypeid = DbHelper.ParseCuid(detail["ktypeid"]);

                // Discount 1 and the copied prices make every price field equal the unit price,
                // and both order links are zeroed.
                detail["discount"] = 1;
                detail["dpprice"] = detail["price"];//打单单价设为与单价一致
                detail["tpprice"] = detail["price"];
                detail["asstpprice"] = detail["price"];
                detail["assdpprice"] = detail["price"];
                detail["ordercode"] = 0;//没有订单
                detail["orderdlycode"] = 0;//没有订单

                detail["ktypeid"] = "2";

                // tptotal and dptotal are taken before total is negated, so with qty 3 and total
                // 90 the line stores qty -3, total -90, tptotal and dptotal -90, and zero tax.
                detail["tptotal"] = -Convert.ToDecimal(detail["total"]);//红字
                detail["dptotal"] = -Convert.ToDecimal(detail["total"]);//红字
                detail["tax"] = "0";//红字
                detail["taxtotal"] = "0";//红字
                detail["qty"] = -Convert.ToDecimal(detail["qty"]);//此负值表示出库
                detail["total"] = -Convert.ToDecimal(detail["total"]);//红字

                decimal costPrice_com = Convert.ToDecimal(priceInfo_com["costprice"]);
                detail["costtotal"] = -Convert.ToDecimal(priceInfo_com["costtotal"]); ;//红字
                
                // costtotal is stored negative, so Math.Abs adds the positive amount.
                costTotal_all += Math.Abs(Convert.ToDecimal(detail["costtotal"]));

                detail["costprice"] = costPrice_com;

                BillUtils.WriteDly(dbHelper, detail, "dlysale");
                // This reads detail's dlyorder after WriteDly has run.
                BillUtils.WriteDlyDetails(dbHelper, (ulong)detail["dlyorder"], (IHashObjectList)detail["propdetails"], true, "dlysale");

                ulong btypeid = AppUtils.FetchValue<ulong>(detail, "btypeid");
                //真正存储库存改动
                commissionPoster.StockOut(1, ptypeid, btypeid, -AppUtils.FetchValue<decimal>(detail, "qty"), -AppUtils.FetchValue<decimal>(detail, "costtotal"), -AppUtils.FetchValue<decimal>(detail, "total")
                    , (string)detail["ptypecode"], (string)detail["pfullname"]);
                //真正存储库存改动属性库存
                foreach (IHashObject propdetail in (IList)detail["propdetails"])
                {
                    // Property stock uses each propdetail qty as entered, with no negation in this
                    // method.
                    commissionPoster.PropDetailsStockOut(1, ptypeid, btypeid
                        , AppUtils.FetchValue<ulong>(propdetail, "prop1")
                        , AppUtils.FetchValue<ulong>(propdetail, "prop2")
                        , AppUtils.FetchValue<ulong>(propdetail, "prop3")
                        , AppUtils.FetchValue<string>(propdetail, "prop1name")
                        , AppUtils.FetchValue<string>(propdetail, "prop2name")
                        , AppUtils.FetchValue<string>(propdetail, "prop3name")
                        , AppUtils.FetchValue<string>(detail, "pfullname")
                        , AppUtils.FetchValue<decimal>(propdetail, "qty"));
                }
            }

            // This is posted after the loop, once costTotal_all covers every detail.
            ModifyAccount(bill, costTotal_all);

            BillUtils.WriteDlyndx(dbHelper, bill);

            //写结算应收欠款
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, 1, false);

            // 检查商品编码重复, 放后检查:出库有可能会编码有修改 
            CheckPTypes(Check_bill, "details");
        }
        /// <summary>
        /// The old header is only marked redold; a copy is written under a new vchcode with redword
        /// set and the summary suffixed. The accounts and stock are then reversed against both
        /// codes.
        /// </summary>
        protected override ulong DoRedword(ulong vchcode)
        {
            IHashObject headerParams = new HashObject();
            headerParams["vchcode"] = vchcode;
            headerParams["redold"] = true;
            dbHelper.Update("dlyndx", "vchcode", headerParams);

            ulong billVchcode = DbHelper.NewCuid();

            IHashObject dlyndx = BillUtils.LoadDlyndx(dbHelper, vchcode);
            dlyndx["vchcode"] = billVchcode;
            dlyndx["redword"] = true;
            dlyndx["redold"] = true;
            dlyndx["summary"] = dlyndx["summary"] + "(红字反冲)";

            BillUtils.WriteDlyndx(dbHelper, dlyndx);

            //反写帐
            AccountPoster accountPoster = new AccountPoster(dbHelper);
            accountPoster.Redword(vchcode, billVchcode);

            //红冲明细
            IHashObjectList dlypays = BillUtils.LoadDlysale(dbHelper, vchcode);
            // The loop below reads detail["propdetails"] from this converted list.
            dlypays = BillDataConvertor.DetailToLevel((IList)dlypays);

            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);

            foreach (IHashObject detail in dlypays)
            {
                IHashObject dly = BillUtils.WriteRedwordDly(dbHelper, billVchcode, detail, false, "dlysale");
                BillUtils.WriteDlyDetails(dbHelper, dly.GetValue<ulong>("dlyorder"), (IHashObjectList)detail["propdetails"], false, "dlysale");

                ulong ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");
                ulong btypeid = AppUtils.FetchValue<ulong>(detail, "btypeid");

                // Stock goes back in through StockIn with the saved line's qty and totals,
                // reversing DoSave's StockOut.
                commissionPoster.StockIn(1, ptypeid, btypeid,
                AppUtils.FetchValue<decimal>(detail, "qty"), AppUtils.FetchValue<decimal>(detail, "costtotal"), AppUtils.FetchValue<decimal>(detail, "total"));

                foreach (IHashObject dtlproperty in (IList)detail["propdetails"])
                {
                    commissionPoster.PropDetailsStockIn(1, ptypeid, btypeid,
                        dtlproperty.GetValue<ulong>("prop1")
                        , dtlproperty.GetValue<ulong>("prop2")
                        , dtlproperty.GetValue<ulong>("prop3")
                        , dtlproperty.GetValue<decimal>("qty"));
                }
            }

            // The caller receives the code of the new reversal bill.
            return billVchcode;
        }

        /// <summary>
        /// Builds every ledger entry for the bill and posts them together. The cost total goes to
        /// one account and its negation to another, and the sale total to a third. Payment is added
        /// only when above zero, and the unpaid rest only when non-zero. For example, total 100
        /// with atypetotal 60 posts 60 to the payment account and 40 to the debt account.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal costTotal_all)
        {
            ulong atypeid = DbHelper.ParseCuid(bill["atypeid"]);
            string atypetypeid = (string)bill["atypetypeid"];
            decimal atypetotal = Convert.ToDecimal(bill["atypetotal"]);

            decimal total = Convert.ToDecimal(bill["total"]);
            
            AccountPoster poster = new AccountPoster(dbHelper);
            poster.PrepareDlya(bill, "0000400001", costTotal_all);
            poster.PrepareDlya(bill, "0000100008", -costTotal_all);//总价负值
            poster.PrepareDlya(bill, "0000300001", total);//销售

            //收款
            if (atypetotal > 0)
                poster.PrepareDlya(bill, atypeid, atypetypeid, atypetotal);

            //欠款
            if (total - atypetotal != 0)
                poster.PrepareDlya(bill, "0000100005", total - atypetotal);

            poster.Post();

        }
       
        #region Override Default Methods

        protected override IHashObject DoNew()
        {
            IHashObject bill = base.DoNew();

            bill["vchcode"] = "0";
            bill["vchtype"] = VCHTYPE;
            bill["canmodify"] = true;

            // An ArrayList is used so that DoSave's cast of details to IList works for a new bill.
            bill["details"] = new ArrayList();

            return bill;
        }
        #endregion

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "委托结算【@pfullname】等从【@bfullname】:@efullname";
        }

        protected override void DoValidate(IHashObject bill)
        {
            // The base checks run first, then quantity, price and total are checked on each
            // detail.
            base.DoValidate(bill);

            CheckQtyPriceTotal(bill, "details");
        }
    }
}

/*
 * Handles a purchase bill page and its saving. StockBill.Initialize checks view rights, then
 * either creates a new bill (which needs input rights) or loads an existing one by Vchcode. It
 * forces read mode for non-draft bills and publishes the bill with many configuration and
 * permission flags to Context. StockBillPageHelper overrides the GoodsBillHelper hooks for
 * loading, creating, validating, drafting, red-wording and saving. DoSave runs in a fixed order:
 * rights check, header preparation, stock posting (whose cost total feeds the account entries),
 * price tracking, order quantity increase, then journal writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Carpa.Web.Script;
using Narnia.Common;
using Carpa.Web.Utility;
using Narnia.Other;
using System.Web.UI.HtmlControls;
using Carpa.Tools;

namespace Narnia.Bill
{
    [NeedLogin]
    public class StockBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.StockBill, LimitAction.View);
          
            // Mode from the query string is overridden below: it is set to New when there is no
            // voucher code, and to Read when the loaded bill is not a draft.
            string mode = Request.QueryString["Mode"];
            ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);
            bool editable = true;

            Context["discountmodify"] = UserLimitPower.GetLoginUserPower(LimitName.DiscountModify, LimitAction.ModifyOrDelete);

            bool localBill = true;
            
            IHashObject bill;
            IGoodsBillHelper billHelper = CreateBillHelper(DbHelper);
            // A voucher code of 0, which includes a missing Vchcode, means a new bill is being
            // created.
            if (vchcode == 0)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockBill, LimitAction.Input);
            
                bill = billHelper.New();               
                Context["bill"] = bill;
                mode = "New";
            }
            else
            {
                bill = billHelper.Load(vchcode);
                // A non-draft bill is always shown read-only, whatever Mode was requested.
                if (!AppUtils.FetchValue<bool>(bill, "draft")) mode = "Read";
                if (mode == "Read")//保存单据时不能改拷贝时的单据属性
                {                   
                    // In read mode, the listed price and total columns of every detail row go
                    // through FormatCostPrice before display, and editable is cleared.
                    AppUtils.FormatCostPrice((IHashObjectList)bill["details"], new string[] { 
                        "assprice", "costprice", "total", "costtotal", 
                        "assdpprice", "dptotal", 
                        "asstpprice", "tptotal" ,
                        "taxtotal"});               
                    editable = false;
                }
                // A separate DbHelper is opened and disposed just for this check; its result is
                // published as LocalBill.
                using (DbHelper localDb = AppUtils.CreateDbHelper())
                    localBill = BillUtils.CheckLocalBill(localDb, vchcode);//是否是本店单据
                Context["bill"] = bill;
            }
            Context["LocalBill"] = localBill;
            
            bool discountEnabled = AppUtils.GetUserConfig(base.DbHelper, UserConfigTypes.BuyDiscountEnabled);
            bool taxEnabled = AppUtils.GetUserConfig(base.DbHelper, UserConfigTypes.BuyTaxEnabled);
            Context["readRecprice"] = AppUtils.GetUserConfig(base.DbHelper, UserConfigTypes.ReadRecentPriceWhenBuy);
            Context["customerPriceTrack"] = AppUtils.GetUserConfig(base.DbHelper, UserConfigTypes.CustomerPriceTrack);
            Context["mustInputEType"] = AppUtils.GetUserConfig(base.DbHelper, UserConfigTypes.MustInputEType);
            Context["customerDiscountTrack"] = AppUtils.GetUserConfig(base.DbHelper, UserConfigTypes.CustomerDiscountTrack);
            Context["discountEnabled"] = discountEnabled;
            // Discount and tax visibility are worked out from both the loaded or new bill and the
            // purchase configuration switch.
            Context["discountVisible"] = BillUtils.GetBillDiscountVisible(bill, discountEnabled);
            Context["taxEnabled"] = taxEnabled;
            Context["taxVisible"] = BillUtils.GetBillTaxVisible(bill, taxEnabled);                 

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockBill, LimitAction.Print);
            Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
            // canView carries editable, which is false whenever mode ended up as Read.
            Context["canView"] = editable;
            Context["billBalance"] = (SysData.BalanceMode == Common.BalanceMode.Bill);
            Context["mode"] = mode;
            Context["Op_IsShowInputBill"] = ProductController.SupportOp(ProductOp.OrderBill);
            Context["Op_IsShowBillType"] = ProductController.SupportOp(ProductOp.MultUnits);
            Context["Op_IsShowPreference"] = ProductController.SupportOp(ProductOp.SalePreferential);
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_G3Version"] = (ProductController.Product == Product.G3);
        }
       
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new StockBillPageHelper(dbHelper);
        }
    }

    public class StockBillPageHelper : GoodsBillHelper
    {
        public StockBillPageHelper(DbHelper dbHelper)
            : base(dbHelper, (int)VchType.StockBill)
        {

        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            IHashObject result = BillUtils.LoadStockBill(this.dbHelper, vchcode);
            // The stored preference is shown with its sign flipped, so a stored -20 appears as 20.
            result["preference"] =  -AppUtils.FetchValue<decimal>(result, "preference");
            return result;
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(this.dbHelper, "dlybuy", GoodsStocksBillType.StockIn, false);
        }
                      
        /// <summary>
        /// Requires post rights before anything is written. The steps after PrepareDlyndx depend on
        /// the details having been prepared for the stock poster first.
        /// </summary>
        protected override void DoSave(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.StockBill, LimitAction.Post); 
            BillUtils.PrepareDlyndx(this.dbHelper, bill, VCHTYPE);
            // Every detail row is marked to use an input cost taken from tpprice and tptotal.
            // These fields are set before Post reads the details.
            foreach (IDictionary<string, object> item in (IList)bill["details"])
            {
                item["needinputcostprice"] = true;
                item["inputcostprice"] = item["tpprice"];
                item["inputcosttotal"] = item["tptotal"];
            }

            // Post returns the overall cost total, which ModifyAccount passes to its first account
            // entry.
            decimal costTotal_all = DoCreateStockPoster().Post(bill);
        
            ModifyAccount(bill, costTotal_all);
            WritePriceAndDiscountTrack(bill);
            // DecreaseOrderToQty in DoRedword undoes this increase when the bill is red-worded.
            BillUtils.IncreaseOrderToQty(this.dbHelper, bill, "dlybuy");

            BillUtils.WriteDlyndx(this.dbHelper, bill);
            BillUtils.WriteGatheringDly_BizBill(this.dbHelper, bill, (int)BizBillType.FirstAccount, true);
            BillUtils.WriteFreightGatheringDly_BizBill(this.dbHelper, bill);

            // 审核商品的图片、描述是否齐全，以及发布状态，如发现问题进行提示
            CheckPTypes(Check_bill, "details");
        }

        /// <summary>
        /// Reads both tracking switches once, then handles each detail row. When a switch is on, it
        /// records assdpprice and discount for the product against the bill's btypeid, and it
        /// writes the product's recent price from asstpprice, assdpprice, unit and unitrate.
        /// </summary>
        private void WritePriceAndDiscountTrack(IHashObject bill)
        {
            bool priceTrack = AppUtils.GetUserConfig(this.dbHelper, UserConfigTypes.CustomerPriceTrack);
            bool discountTrack = AppUtils.GetUserConfig(this.dbHelper, UserConfigTypes.CustomerDiscountTrack);
            ulong btypeId = DbHelper.ParseCuid(bill["btypeid"]);
            foreach (IDictionary<string, object> item in (IList)bill["details"])
            {
                ulong ptypeId = DbHelper.ParseCuid(item["ptypeid"]);
                decimal suitDpprice = Convert.ToDecimal(item["assdpprice"]);
                decimal discount = Convert.ToDecimal(item["discount"]);
                int unit = AppUtils.FetchValue<int>(item, "unit");

                bool pstatus = Convert.ToBoolean(item["pstatus"]);
                // Rows with pstatus true skip all writes, including the recent price.
                if (pstatus)
                {
                    continue;
                }

                if (priceTrack) BillUtils.WriteBuyPriceTrack(this.dbHelper, ptypeId, btypeId, suitDpprice, unit);
                if (discountTrack) BillUtils.WriteBuyDiscountTrack(this.dbHelper, ptypeId, btypeId, discount, unit);

                //写商品档案近期成交价
                decimal asstpprice = AppUtils.FetchValue<decimal>(item, "asstpprice");
                decimal unitRate = AppUtils.FetchValue<decimal>(item, "unitrate");
                BillUtils.WritePTypeRecprice(dbHelper, ptypeId, asstpprice, suitDpprice, unit, unitRate);
            }
        }

        /// <summary>
        /// Prepares account entries on one AccountPoster and posts them together at the end.
        /// Example: total 1000, atypetotal 300 and preference 50 give a cash entry of -300 and a
        /// second entry of 1000 - 300 - 50 = 650.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal costTotal_all)
        {
            //欠款账户支出（现金等于0时）/预存款账户支出（差额不够扣除，超额部分实算）    
            ulong atypeid = DbHelper.ParseCuid(bill["atypeid"]);
            string atypetypeid = (string)bill["atypetypeid"];
            decimal atypeTotal = Convert.ToDecimal(bill["atypetotal"]);//现金
            decimal total = Convert.ToDecimal(bill["total"]);//合计
            // Abs makes both detail sums positive whatever sign the rows carry.
            decimal taxtotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "taxtotal"));//公司税额(公司负担的税额     商家挣到的税)
            decimal tptotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "tptotal"));//公司采购原价总计
            decimal preference = AppUtils.FetchValue<decimal>(bill, "preference");
            //和销售单不同的：没有预收预付增减明细

            ulong freightatypeid = DbHelper.ParseCuid(bill["freightatypeid"]);
            string freightatypetypeid = (string)bill["freightatypetypeid"];
            decimal freightfee = Convert.ToDecimal(bill["freightfee"]);
            decimal freightatypetotal = Convert.ToDecimal(bill["freightatypetotal"]);

            // Example: freightfee 40 with freightatypetotal 15 stores 25.
            bill["freightfee_remain"] = freightfee - freightatypetotal;    //保存飞单物流费用剩余部分

            AccountPoster accPoster = new AccountPoster(this.dbHelper);
            accPoster.PrepareDlya(bill, "0000100001", costTotal_all);//预加速
            accPoster.PrepareDlya(bill, atypeid, atypetypeid, -atypeTotal);//实际现金等
            //欠供应商账户增加计算（当欠款账户金额为0时）, 由于账方向和进销存方向相反，所以取反
            //ps:考虑欠款账户在收现金之前已经含有优惠的情况，所以要再减去优惠(和销售单的区别)
            accPoster.PrepareDlya(bill, "0000200001", total - atypeTotal-preference);

            //对物流往来单位的操作
            //物流费用……欠物流公司账户……
            if (ProductController.Product != Product.G3)
            {
                // Freight entries and the tax and preference adjustments are prepared only when
                // the product is not G3; for G3, just the three entries above are prepared.
                accPoster.PrepareSecondAcountDlya(bill, "0000200001",
               freightfee - freightatypetotal,
               "freightbtypeid");
                //0000200001欠物流费用
                accPoster.PrepareSecondAcountDlya(bill, freightatypeid, freightatypetypeid, -freightatypetotal, "", "freightbtypeid");

                accPoster.PrepareSecondAcountDlya(bill, "000040000300004", freightfee, "freightbtypeid", string.Format("进货单【{0}】运费", bill["number"].ToString()));
                accPoster.PrepareDlya(bill, "0000200004", -taxtotal);//税额调整
                accPoster.PrepareDlya(bill, "000040000300003", -preference); //进货优惠(比如000040000300003)
            }
            // Posting happens once, after every entry has been prepared.
            accPoster.Post();            
        }

        /// <summary>
        /// Runs the base draft save first, then writes the bill's preference and freight records
        /// with their BizBillType codes.
        /// </summary>
        protected override void DoSaveDraft(IHashObject bill)
        {
            base.DoSaveDraft(bill);
            
            BillUtils.WriteBakdlyPreference(this.dbHelper, bill,true, (int) BizBillType.FirstAccount);
            BillUtils.WriteBakdlyFreight(this.dbHelper, bill,(int) BizBillType.FreightAccount);
        }

        protected override IHashObject DoNew()
        {
            // Starts from the base new bill, then sets vchcode to the string "0", the voucher
            // type, canmodify and an empty details list.
            IHashObject result = base.DoNew();
            result["vchcode"] = "0";
            result["vchtype"] = VCHTYPE;
            result["canmodify"] = true;
            result["details"] = new ArrayList();
            return result;
        }

        protected override ulong DoRedword(ulong vchcode)
        {
            // After the base red-word step, reloads the original bill and reduces the order
            // quantities that DoSave increased.
            ulong result = base.DoRedword(vchcode);
            
            IHashObject oldBill = Load(vchcode, true);
            BillUtils.DecreaseOrderToQty(this.dbHelper, oldBill);
            return result;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            // The placeholders @bfullname, @pfullname and @efullname name fields of the bill.
            return "从【@bfullname】购进【@pfullname】等:@efullname";
        }

        protected override void DoValidate(IHashObject bill)
        {
            // The base checks run first, followed by the quantity, price and total check on the
            // details list.
            base.DoValidate(bill);

            CheckQtyPriceTotal(bill, "details");
        }
    }
}

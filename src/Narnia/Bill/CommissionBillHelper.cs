/*
 * Handles commission goods bills: loading, creating, validating, saving and reversing them. Saving
 * first checks the post permission and prepares the index, then copies each detail row's price and
 * total into its cost fields. Only after that does it post the stock-in, whose returned cost total
 * later feeds the account entries. Each row and its property rows are then written to dlyother and
 * recorded with a CommissionPoster, followed by account, price and discount tracking, the dlyndx
 * write and the product check. Reversal runs the base red-word first, then reloads the saved
 * dlyother rows and records a matching stock-out for each row and property row.
 */
using Carpa.Web.Script;

namespace Narnia.Bill {
    public class CommissionBillHelper : GoodsBillHelper {
        /// <summary>
        /// Every instance is bound to BillType.Commission, so the base class works with that bill
        /// type.
        /// </summary>
        public CommissionBillHelper(DbHelper dbHelper)
            : base(dbHelper, BillType.Commission) {
        }

        protected override IHashObject DoLoad(ulong vchcode) {
            return BillUtils.LoadCommissionBill(dbHelper, vchcode);
        }

        /// <summary>
        /// A new poster is built on each call; DoSave calls it once to post the stock-in into the
        /// dlyother_commission table.
        /// </summary>
        protected override GoodsStocksPoster DoCreateStockPoster() {
            return new GoodsStocksPoster(dbHelper, "dlyother_commission", GoodsStocksBillType.StockIn, false, true);
        }

        /// <summary>
        /// The steps run in a fixed order: cost fields must be filled before the stock post reads
        /// them, and ModifyAccount needs the cost total that the post returns.
        /// </summary>
        protected override void DoSave(IHashObject bill) {
            //检查权限
            UserLimitPower.CheckLoginUserPower(LimitName.CommissionBill, LimitAction.Post);

            //处理关联
            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);

            //取btypeid
            ulong btypeid = DbHelper.ParseCuid(bill["btypeid"]);

            //处理成本
            foreach (IHashObject row in (System.Collections.IList)bill["details"]) {
                // Every row is forced to take the entered price as its cost, so stock cost follows
                // the bill price rather than any stored cost.
                row["needinputcostprice"] = true;
                row["inputcostprice"] = row["price"];
                row["inputcosttotal"] = row["total"];
                // With discount fixed at 1 and both tax fields at 0, the discount later written by
                // WritePriceAndDiscountTrack is always 1 for every saved row.
                row["discount"] = 1;
                row["asstpprice"] = row["price"];
                row["tptotal"] = row["total"];
                row["tax"] = 0d;
                row["taxtotal"] = 0d;
            }

            //入库
            decimal costTotal_all = DoCreateStockPoster().Post(bill);

            //委托付款
            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);

            //写dlyother
            foreach (IHashObject row in (System.Collections.IList)bill["details"]) {
                // The old dlyorder is removed before writing; the cast on the WriteDly details
                // line relies on WriteDly having stored a new value in the row.
                row.Remove("dlyorder");
                // Every row is written with the same fixed ktypeid, whatever was entered.
                row["ktypeid"] = "3";
                BillUtils.WriteDly(dbHelper, row, "dlyother");
                BillUtils.WriteDlyDetails(dbHelper, (ulong)row["dlyorder"], (IHashObjectList)row["propdetails"], false, "dlyother");

                ulong ptypeid = row.FetchValue<ulong>("ptypeid");

                // The row's costtotal is passed for both amount arguments.
                commissionPoster.StockIn(5, ptypeid, btypeid, row.FetchValue<decimal>("qty"), row.FetchValue<decimal>("costtotal"), row.FetchValue<decimal>("costtotal"));

                //处理属性
                foreach (IHashObject subrow in (System.Collections.IList)row["propdetails"]) {
                    commissionPoster.PropDetailsStockIn(5, ptypeid, btypeid, subrow.FetchValue<ulong>("prop1"), subrow.FetchValue<ulong>("prop2"), subrow.FetchValue<ulong>("prop3"),
                        subrow.FetchValue<decimal>("qty"));
                }
            }

            //记往来账
            ModifyAccount(bill, costTotal_all);

            //记录制单和折扣历史
            WritePriceAndDiscountTrack(bill, btypeid);

            //写dlyndx
            BillUtils.WriteDlyndx(dbHelper, bill);

            //检查商品
            CheckPTypes(Check_bill, "details");
        }

        /// <summary>
        /// Both settings are read once per call; when both are off, the loop still parses each row
        /// but writes nothing.
        /// </summary>
        private void WritePriceAndDiscountTrack(IHashObject bill, ulong btypeid) {
            bool recordPriceTrack = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
            bool recordDiscountTrack = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerDiscountTrack);

            foreach (System.Collections.Generic.IDictionary<string, object> row in (System.Collections.IList)bill["details"]) {
                ulong ptypeid = DbHelper.ParseCuid(row["ptypeid"]);
                decimal assprice = System.Convert.ToDecimal(row["assprice"]);
                decimal discount = System.Convert.ToDecimal(row["discount"]);
                int unit = System.Convert.ToInt32(row["unit"]);
                // A true pstatus marks the row as a gift, and gift rows are skipped for both
                // tracks.
                bool isgift = System.Convert.ToBoolean(row["pstatus"]);
                if (isgift) {
                    //赠品不记录
                } else {
                    if (recordPriceTrack) BillUtils.WriteBuyPriceTrack(dbHelper, ptypeid, btypeid, assprice, unit);
                    if (recordDiscountTrack) BillUtils.WriteBuyDiscountTrack(dbHelper, ptypeid, btypeid, discount, unit);
                }
            }
        }

        protected override ulong DoRedword(ulong vchcode) {
            //处理红冲
            ulong redwordVchcode = base.DoRedword(vchcode);

            //出库
            IHashObjectList dlyotherdetails = BillUtils.LoadDlyCommisstionPriceOther(dbHelper, vchcode);
            // The flat detail list is regrouped so that each row carries the propdetails list used
            // by the loop below.
            dlyotherdetails = BillDataConvertor.DetailToLevel((System.Collections.IList)dlyotherdetails);

            //委托付款
            CommissionPoster commissionPoster = new CommissionPoster(dbHelper);

            //写dlyother
            foreach (IHashObject dlyrow in dlyotherdetails) {
                //写dly
                IHashObject newdlyother = BillUtils.WriteRedwordDly(dbHelper, redwordVchcode, dlyrow, true, "dlyother");
                // The new red-word row's dlyorder ties the copied property details to it, with the
                // flag set to true, unlike the save path.
                BillUtils.WriteDlyDetails(dbHelper, newdlyother.GetValue<ulong>("dlyorder"), (IHashObjectList)dlyrow["propdetails"], true, "dlyother");

                ulong ptypeid = dlyrow.FetchValue<ulong>("ptypeid");
                ulong btypeid = dlyrow.FetchValue<ulong>("btypeid");

                // Stock-out uses the stored total for both amounts, mirroring the costtotal pair
                // passed at stock-in.
                commissionPoster.StockOut(5, ptypeid, btypeid, dlyrow.FetchValue<decimal>("qty"), dlyrow.FetchValue<decimal>("total"), dlyrow.FetchValue<decimal>("total"),
                    (string)dlyrow["ptypecode"], (string)dlyrow["pfullname"]);

                //处理属性
                foreach (IHashObject subrow in (System.Collections.IList)dlyrow["propdetails"]) {
                    commissionPoster.PropDetailsStockOut(5, ptypeid, btypeid, subrow.GetValue<ulong>("prop1"), subrow.GetValue<ulong>("prop2"), subrow.GetValue<ulong>("prop3"),
                        subrow.GetValue<string>("prop1name"), subrow.GetValue<string>("prop2name"), subrow.GetValue<string>("prop3name"), dlyrow.GetValue<string>("pfullname"), subrow.GetValue<decimal>("qty"));
                }
            }

            return redwordVchcode;
        }

        private void ModifyAccount(IHashObject bill, decimal costTotal_all) {
            ulong atypeid = DbHelper.ParseCuid(bill["atypeid"]);
            string atypetypeid = (string)bill["atypetypeid"];
            decimal atypetotal = System.Convert.ToDecimal(bill["atypetotal"]);
            decimal total = System.Convert.ToDecimal(bill["total"]);

            AccountPoster ap = new AccountPoster(dbHelper);

            ap.PrepareDlya(bill, "0000100001", costTotal_all);    //应付账款，受赠物料的采购价
            ap.PrepareDlya(bill, "0000200003", total);    //委托代销商品，受赠物料的批发价
            // Both entries are prepared before a single Post call: one for the cost total returned
            // by the stock post and one for the bill total.
            ap.Post();
        }

        protected override IHashObject DoNew() {
            // The base bill is extended so that it starts with vchcode "0", an empty details list,
            // and is modifiable.
            IHashObject bill = base.DoNew();
            bill["vchcode"] = "0";
            bill["vchtype"] = VCHTYPE;
            bill["canmodify"] = true;
            bill["details"] = new System.Collections.ArrayList();
            return bill;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill) {
            // The same template is returned for every bill; the placeholders are filled in from
            // product, unit and employee names.
            return "受托【@pfullname】等从【@bfullname】:@efullname";
        }

        protected override void DoValidate(IHashObject bill) {
            base.DoValidate(bill);
            // Only quantity, price and total are checked here, because the product check runs at
            // the end of DoSave.
            CheckQtyPriceTotal(bill, "details");
            //商品检查由DoSave负责
        }

    }
}

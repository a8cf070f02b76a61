/*
 * Loads, validates, saves and deletes purchase order bills, mirroring the sale order helper but
 * checking purchase records. Saving an existing bill first deletes it through Delete, which also
 * guards edits. The header, detail rows and property rows are then rewritten in that order.
 * Deletion is refused when any detail has executed quantity or a dlybuy row references the order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Carpa.Web.Script;

namespace Narnia.Bill
{
    /// <summary>
    /// Helper for purchase order bills; VchType.StockOrder passed to the base is the voucher type
    /// used when the order header is written.
    /// </summary>
    public class StockOrderBillHelper : OrderBillHelper
    {
        /// <summary>
        /// Supplies the purchase order voucher type, which DoSave passes as VCHTYPE when writing
        /// the header.
        /// </summary>
        public StockOrderBillHelper(DbHelper dbHelper)
            : base(dbHelper, (int)VchType.StockOrder)
        {
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            return BillUtils.LoadOrderBill(dbHelper, vchcode);
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            CheckQtyPriceTotal(bill, "details");
        }

        protected override void DoSave(IHashObject bill)
        {
            // When the bill has a nonzero vchcode, its stored rows are deleted first. An order
            // that is already executed therefore cannot be re-saved either.
            ulong vchcode = bill.GetValue<ulong>("vchcode");
            if (vchcode != 0)
            {
                Delete(vchcode);
            }
            BillUtils.WriteDlyndxOrder(dbHelper, bill, VCHTYPE);

            foreach (IHashObject detail in (IList)bill["details"])
            {
                BillUtils.FillDetailInfo(bill, detail);

                BillUtils.WriteBakdlyOrder(dbHelper, detail);

                // Copies the parent's dlyorder onto each property row once the detail has been
                // written, so the property rows point at that detail.
                foreach (IHashObject detailProp in detail["propdetails"] as IHashObjectList)
                {
                    detailProp["dlyorder"] = detail["dlyorder"];
                    BillUtils.WriteBakdlyOrderDetail(dbHelper, detailProp);
                }
            }
            // Runs after all rows are written, against Check_bill rather than the bill argument.
            CheckPTypes(Check_bill, "details");
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "进货订货【@pfullname】等给【@bfullname】:@efullname";
        }

        /// <summary>
        /// New purchase orders start with today as the delivery date and draft set to false.
        /// </summary>
        protected override IHashObject DoNew()
        {
            IHashObject bill = base.DoNew();
            bill["todate"] = DateTime.Today;
            bill["draft"] = false;
            return bill;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        /// <param name="vchcode"></param>
        public void Delete(ulong vchcode)
        {
            AppUtils.CheckProfileCanModify(dbHelper);

            //单据执行完成，不允许删除
            IHashObject bill = Load(vchcode);
            // Loads the stored bill and rejects the delete as soon as any detail has toqty greater
            // than zero.
            foreach (IHashObject item in (IList)bill["details"])
            {
                decimal toqty = AppUtils.FetchValue<decimal>(item, "toqty");
                AppUtils.CheckError(toqty > 0, "该订单已经被执行，不允许修改删除！");
            }

            DoDelete(vchcode);
        }

        private void DoDelete(ulong vchcode)
        {
            //检查该订单是否已经被执行，如果已经被执行则返回错误
            dbHelper.AddParameter("@ordercode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Checks dlybuy for any row whose ordercode is this order. Finding one means the order
            // was executed, and the next line raises the error.
            IHashObject hashObj = dbHelper.SelectFirstRow(@"select dlyorder from dlybuy 
                  where profileid=@profileid and ordercode=@ordercode limit 1");
            AppUtils.CheckError(hashObj != null, "该订单已经被执行，不允许修改删除！");

            dbHelper.AddParameter("@vchcode", vchcode);
            // Deletes the property rows before bakdlyorder, because the subquery needs the
            // bakdlyorder rows to find them.
            dbHelper.ExecuteNonQuerySQL(@"delete from bakdlyorder_detail where dlyorder in (select dlyorder from bakdlyorder where vchcode=@vchcode)");
            dbHelper.Delete("dlyndxorder", "vchcode", vchcode);
            dbHelper.Delete("bakdlyorder", "vchcode", vchcode);
        }
    }
}

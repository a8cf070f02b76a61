/*
 * Loads, validates, saves and deletes sale order bills for the shared order-bill base class.
 * DoSave handles an edit by first deleting the stored order through Delete, then writes the
 * header, each detail row and each detail's property rows in that order. Delete refuses to remove
 * an order whose details show executed quantity or that a sale record already references. Only
 * then does DoDelete remove the rows, children before parents.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;
using System.Collections;

namespace Narnia.Bill
{
    /// <summary>
    /// Helper for sale order bills; VchType.SaleOrder passed to the base is the voucher type used
    /// when the order header is written.
    /// </summary>
    public class SaleOrderBillHelper : OrderBillHelper
    {
        /// <summary>
        /// Passes the sale order voucher type to the base; DoSave writes it into the header as
        /// VCHTYPE.
        /// </summary>
        public SaleOrderBillHelper(DbHelper dbHelper)
            : base(dbHelper, (int)VchType.SaleOrder)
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
            // A nonzero vchcode means the bill is already stored, so its old rows are removed
            // before the new ones are written. Delete's checks therefore also block editing an
            // executed order.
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

                // Each property row takes the dlyorder value its detail holds after
                // WriteBakdlyOrder, which links it to that detail row.
                foreach (IHashObject detailProp in detail["propdetails"] as IHashObjectList)
                {
                    detailProp["dlyorder"] = detail["dlyorder"];
                    BillUtils.WriteBakdlyOrderDetail(dbHelper, detailProp);
                }
            }
            // Product checks run only after every row has been written.
            CheckPTypes(Check_bill, "details");
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "销售订货【@pfullname】等给【@bfullname】:@efullname";
        }

        /// <summary>
        /// A new sale order defaults its delivery date to today and is not a draft.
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
            // The first detail with toqty above zero stops the deletion with an error, so no rows
            // are touched.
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
            // Any dlysale row carrying this order's code counts as execution; the limit 1 only
            // tests that such a row exists.
            IHashObject hashObj = dbHelper.SelectFirstRow(@"select dlyorder from dlysale 
                  where profileid=@profileid and ordercode=@ordercode limit 1");

            AppUtils.CheckError(hashObj != null, "该订单已经被执行，不允许修改删除！");

            dbHelper.AddParameter("@vchcode", vchcode);
            // Property rows are deleted first because the subquery finds them through bakdlyorder
            // rows, which must still exist at that point.
            dbHelper.ExecuteNonQuerySQL(@"delete from bakdlyorder_detail where dlyorder in (select dlyorder from bakdlyorder where vchcode=@vchcode)");
            dbHelper.Delete("dlyndxorder", "vchcode", vchcode);
            dbHelper.Delete("bakdlyorder", "vchcode", vchcode);
        }
    }
}

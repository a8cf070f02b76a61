/*
 * Updates the invoice total of one buy or sale detail line, and the invoice tag of its voucher, in
 * one batch on the caller's DbHelper.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class InvoiceTotalEditHelper
    {
        DbHelper dbHelper;

        public InvoiceTotalEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public void ModifyInvoiceTotal(HashObject data, string pagerId)
        {
            string OrderSql = string.Empty;
            string InvoiceTagSql = string.Empty;
            
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", data["vchcode"]);
            OrderSql = "select 1 from dlyndx where profileid=@profileid and vchcode=@vchcode and redold=0";
            // A voucher that is missing, or whose redold is not 0, throws here before any update
            // is built.
            if (dbHelper.SelectFirstRow(OrderSql) == null)
                throw new Exception("该单据已被红冲，不能修改开票金额！");
            // A non-zero total sets invoicetag 1 on the line and the voucher. A zero total sets 0,
            // and the voucher is then cleared only if no line of it in dlybuy or dlysale still has
            // invoicetag 1.
            if (Convert.ToDecimal(data["invoicetotal"]) != 0)
                InvoiceTagSql += ",invoicetag=1 ";
            else
                InvoiceTagSql += ",invoicetag=0";
            if (data["from"].ToString().Equals("buy"))
                OrderSql = "update dlybuy set invoicetotal=@invoicetotal" + InvoiceTagSql +
                    " where profileid=@profileid and dlyorder=@dlyorder";
            else
                OrderSql = "update dlysale set invoicetotal=@invoicetotal " +InvoiceTagSql+
                    " where profileid=@profileid and dlyorder=@dlyorder";
            // Substring(1) drops the leading comma, so the same tag fragment fits the dlyndx set
            // clause.
            OrderSql += ";update dlyndx set " + InvoiceTagSql.Substring(1) + 
                    " where profileid=@profileid and vchcode=@vchcode";
            if (Convert.ToDecimal(data["invoicetotal"]) == 0)
                OrderSql += " and not exists (select 1 from " + (data["from"].ToString().Equals("buy") ? "dlybuy" : "dlysale") +
                    " where profileid=@profileid and vchcode=@vchcode and invoicetag=1)";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@invoicetotal", data["invoicetotal"]);
            dbHelper.AddParameter("@dlyorder", data["dlyorder"]);            
            dbHelper.AddParameter("@vchcode", data["vchcode"]);

            dbHelper.ExecuteNonQuerySQL(OrderSql);

           
        }
    }
}

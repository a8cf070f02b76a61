/*
 * Builds the purchase invoice report query over dlybuy lines of the current profile and date
 * range. It joins the unit, product, voucher header and voucher type, and the employee when one
 * matches, and computes signed quantities and totals, the uninvoiced remainder and an invoice
 * flag. Optional filters are added only for non-default parameter values, each with its own
 * parameter, and the caller's ORDER BY text goes last.
 */
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    public class ProductsBuyInvoiceQueryHelper
    {
        private DbHelper dbHelper;

        public ProductsBuyInvoiceQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        #region 将查询写成公共方法，以便导出类能通过，不用在页面加载对象
        public DataTable DoQuery(ProductsBuyInvoiceQueryParam queryParams)
        {
            string owhere = string.Empty;
            string owhere1 = string.Empty;
            // Filters on source columns go into owhere inside the subquery, while invoiceflag goes
            // into owhere1 because it is computed and can only be tested on the outer alias t.
            if (queryParams.redold != -1)
            {
                owhere += " and ndx.redold=@redold";
                dbHelper.AddParameter("@redold", queryParams.redold);
            }
            if (queryParams.vchtype != 0)
            {
                owhere += " and buy.vchtype=@vchtype ";
                dbHelper.AddParameter("@vchtype", queryParams.vchtype);
            }
            if (queryParams.btypeid != 0)
            {
                owhere += " and buy.btypeid=@btypeid ";
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            }
            if (queryParams.invoiceflag != 0)
            {
                owhere1 += " where t.invoiceflag=@invoiceflag ";
                dbHelper.AddParameter("@invoiceflag", queryParams.invoiceflag);
            }
            // vchtype 28 lines have qty and total negated. UnInvoiceTotal example: total 100 and
            // InvoiceTotal 40 give 60; total -100 gives -100 - (-40) = -60; vchtype 28 with total
            // 100 gives -100 - 40 = -140. Inner joins drop lines missing a unit, product, header
            // or voucher type, while the left employee join keeps lines without an employee and
            // leaves efullname null.
            string sql = string.Format(@"select * from (
                                    select b.usercode as busercode,b.fullname as bfullname,p.usercode as pusercode,p.fullname as pfullname,
	                                    p.unit1,ndx.number,ndx.redold,v.vchtype,v.name as vfullname,buy.pstatus,
	                                    buy.date,buy.vchcode,buy.dlyorder,(Case When buy.vchType = 28 then -buy.Qty  else 
                                             buy.qty End) qty,e.FullName as efullname,
	                                     (case when buy.vchtype=28 then -buy.total else buy.total end) as total, InvoiceTotal,                
                (Case When buy.vchType = 28 then (-buy.Total - InvoiceTotal)  else 
                 (buy.Total - (Case When buy.total < 0 then -abs(InvoiceTotal) Else abs(InvoiceTotal) end)) end) UnInvoiceTotal,
                                              (CASE WHEN abs(buy.InvoiceTotal) < ABS(buy.Total) THEN 1 ELSE 2 END )as invoiceflag
                                     from dlybuy buy inner join btype b on buy.btypeid=b.id and buy.profileid = b.profileid
                                                            Left JOIN Employee e ON buy.ETypeID = e.ID and buy.profileid = e.profileid
                                                            INNER JOIN Ptype p ON buy.ptypeid=p.id and buy.profileid = p.profileid
                                                            INNER JOIN dlyndx ndx ON buy.Vchcode=ndx.VchCode and buy.profileid = ndx.profileid
                                                            INNER JOIN VchType v ON buy.VchType = v.VchType and buy.profileid = v.profileid
                                    where buy.profileid=@profileid  and buy.date between @begin and @end {0} ) t {1}",
                                owhere, owhere1);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The dates are sent as ToShortDateString text, so the time part is dropped and the
            // format follows the current culture; BETWEEN includes both ends.
            dbHelper.AddParameter("@begin", queryParams.begin.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.end.ToShortDateString());


            // orderstr is appended as raw text after the outer query; a null value adds nothing.
            return dbHelper.ExecuteSQL(sql + queryParams.orderstr);
        }
        #endregion
    }
}

/*
 * Runs the sale invoice query for the pager source. It builds optional conditions from the params,
 * binds their parameters, and selects sale voucher lines with customer, employee, product, index
 * and voucher type details. Quantity and total are negated from their stored values. Each line
 * also gets its invoiced amount, uninvoiced amount and an invoice flag computed in SQL. The flag
 * filter is applied outside that select, and the caller's order clause goes last.
 */
using System.Data;
using System.Linq;
using Carpa.Web.Script;
using Carpa;

namespace Narnia.Report
{
    public class ProductsSaleInvoiceQueryHelper
    {
        private DbHelper dbHelper;
        public ProductsSaleInvoiceQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public DataTable DoQuery(ProductsSaleInvoiceQueryParam queryParams)
        {
            string  sqlWhere = string.Empty, invoiceflag = string.Empty;
          
            // Each condition and its parameter are added together, and only when that filter is
            // set, so the SQL names only parameters that were bound.
            if (queryParams.redold != -1)//-1为全部单据
            {
                sqlWhere += " and ndx.redold=@redold";
                dbHelper.AddParameter("@redold", queryParams.redold);//0正单据1红单据
            }
            if (queryParams.vchtype != 0)
            {
                sqlWhere += " and sale.vchtype=@vchtype ";
                dbHelper.AddParameter("@vchtype", queryParams.vchtype);
            }
            if (queryParams.btypeid != 0)
            {               
                sqlWhere += " and sale.btypeid=@btypeid ";              
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            }
            // invoiceflag is a computed column of the inner select, so its filter goes in a where
            // on the outer alias t rather than in sqlWhere.
            if (queryParams.invoiceflag != 0)
            {
                invoiceflag += " where t.invoiceflag=@invoiceflag ";               
                dbHelper.AddParameter("@invoiceflag", queryParams.invoiceflag);
            }
            // Worked example: sale.total -100 with InvoiceTotal 40 gives total 100, InvoiceTotal
            // 40, UnInvoiceTotal 100 - 40 = 60 and invoiceflag 1, since 40 is below 100. With
            // InvoiceTotal 100, the uninvoiced part is 0 and the flag is 2.
            string sql = @"select * from (
                                    select b.usercode as busercode,b.fullname as bfullname,p.usercode as pusercode,p.fullname as pfullname,
	                                    p.unit1,ndx.number,ndx.redold,v.vchtype,v.name as vfullname,
	                                    sale.date,sale.vchcode,sale.dlyorder,-sale.Qty as qty ,sale.pstatus
                                              ,e.FullName as efullname,
	                                    -sale.total as total,
                                     (Case When (sale.total < 0)  then abs(InvoiceTotal) Else -abs(InvoiceTotal) end) InvoiceTotal,
                                     (-sale.Total - (Case When sale.total > 0 then -abs(InvoiceTotal) Else abs(InvoiceTotal) end)) UnInvoiceTotal,
                                              (CASE WHEN abs(sale.InvoiceTotal) < ABS(sale.Total) THEN 1 ELSE 2 END )as invoiceflag
                                     from dlysale sale inner join btype b on sale.btypeid=b.id and sale.profileid = b.profileid
                                                            Left JOIN Employee e ON sale.ETypeID = e.ID and sale.profileid = e.profileid
                                                            INNER JOIN Ptype p ON sale.ptypeid=p.id and sale.profileid = p.profileid
                                                            INNER JOIN dlyndx ndx ON sale.Vchcode=ndx.VchCode and sale.profileid = ndx.profileid
                                                            INNER JOIN VchType v ON sale.VchType = v.VchType and sale.profileid = v.profileid
                                    where sale.profileid=@profileid  and sale.date between @begin and @end " + sqlWhere + " ) t " + invoiceflag;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.end.ToShortDateString());
            // The order clause from the pager source is appended as is, after any flag filter on
            // the outer select.
            return dbHelper.ExecuteSQL(sql + queryParams.orderstr);
        }
    }
}

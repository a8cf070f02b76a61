/*
 * Serves a login-only page whose web method changes an invoice total. It checks that the profile
 * can be modified and runs the update through InvoiceTotalEditHelper on one DbHelper. It then
 * applies the same data to the dlyorder row in the pager's cached data.
 */
using Carpa.Web.Script;
using RalrarixWeb.UI.Controls.ReportGrid;
using Narnia.UI.Controls;
using RalrarixWeb.UI.Controls;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [NeedLogin]
    public class InvoiceTotalEdit : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();            
        }
        
        [WebMethod]
        public void ModifyInvoiceTotal(HashObject data, string pagerId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AppUtils.CheckProfileCanModify(dbHelper);
                InvoiceTotalEditHelper helper = new InvoiceTotalEditHelper(dbHelper);
                helper.ModifyInvoiceTotal(data, pagerId);                
                this.ModifyRowInPagerDataSourceCache(pagerId, "dlyorder", data);
            }
        }
    }
}

/*
 * Exports the rows of a stored pager data source: the one named by the pagerId query string is
 * cast, stored in Context with ptype property info, and passed with the ktypeid and kfullname
 * request values to AutoCheckStockQtyExportHelper, which performs the export.
 */
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class AutoCheckStockQtyExport : DbPage
    {

        public override void Initialize()
        {
            base.Initialize();
            string pagerId = this.Request.QueryString["pagerId"];

            AutoCheckStockQtyPagerDataSource dataSource =
                (AutoCheckStockQtyPagerDataSource)GetPagerDataSource(pagerId);
            this.Context["dataSource"] = dataSource;
            AppUtils.PreparePTypePropInfosContext(this.Context);

            AutoCheckStockQtyExportHelper helper = new
                    AutoCheckStockQtyExportHelper(dataSource, this.Request["ktypeid"], this.Request["kfullname"], this.Context);

            helper.ExportAutoCheckStockQty();
        }

    }
}

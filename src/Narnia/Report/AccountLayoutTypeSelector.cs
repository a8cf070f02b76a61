/*
 * Builds the name/value list of fee-layout report types for the selector, with values 1 (staff), 3
 * (department) and 2 (unit). The department entry appears only when the product supports
 * MultUnits. DefaultType is passed through unchecked.
 */
using System.Data;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class AccountLayoutTypeSelector : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["defaultType"] = this.RequestParams["DefaultType"];
            DataTable dt = new DataTable();
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("value", typeof(string));
            dt.Rows.Add("职员费用分布", "1");
            if (ProductController.SupportOp(ProductOp.MultUnits))
                dt.Rows.Add("部门费用分布", "3");
            dt.Rows.Add("单位费用分布", "2");
            this.Context["dataSource"] = dt;
            
        }
    }

}

/*
 * Builds a two-row list for a selector page and stores it as datasource in Initialize. Each row
 * has one textfield key: the first is a fixed caption for the full list, and the second is a
 * partial-list caption with the fullname query-string value in parentheses. If fullname is absent,
 * string.Format inserts an empty string, giving empty parentheses.
 */
namespace Narnia.Report
{
    /// <summary>
    /// 盘点单选择
    /// </summary>    
    [Carpa.Web.Script.NeedLogin]
    public class CheckStockSelector : Carpa.Web.Script.Page
    {
        System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>> GetDataSource()
        {
            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> list = new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();

            System.Collections.Generic.IDictionary<string, object> dict2 = new System.Collections.Generic.Dictionary<string, object>();
            dict2.Add("textfield", "全部列表");
            list.Add(dict2);

            dict2 = new System.Collections.Generic.Dictionary<string, object>();
            dict2.Add("textfield", string.Format("部分列表({0})", this.Request.QueryString["fullname"]));
            list.Add(dict2);
            return list;
        }

        public override void Initialize()
        {
            base.Initialize();
            this.Context["datasource"] = GetDataSource();
        }
    }
}

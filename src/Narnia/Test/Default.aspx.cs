/*
 * Shows every session key with its value as a key/val table stored in the page context under ds.
 */
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;

namespace Narnia.Test
{
    public class Info : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            DataTable dt = new DataTable();
            dt.Columns.Add("key");
            dt.Columns.Add("val");

            ISessionGateway sessionGetway = AppUtils.CurrentSession;

            // Keys are enumerated from Session, but each value is fetched by key through the
            // AppUtils.CurrentSession gateway.
            foreach (string key in Session.Keys)
            {
                DataRow row = dt.NewRow();
                row["key"] = key;
                row["val"] = sessionGetway[key];
                dt.Rows.Add(row);
            }
            Context["ds"] = dt;
        }
    }
}

/*
 * A page whose one web method reads the current shop API from AppUtils. It returns that API's
 * authorization URL when no visitor session key is held, and an empty string when one is present.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;
using Narnia.TaoBaoApis;
using Narnia.Common.ERP;
using Narnia.EShop;



namespace Narnia.Other.NavigatorNewUser2
{
    public class PTypeConfigNav : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        [WebMethod]
        public string CheckSessionKey()
        {
            IEshopApi eapi = AppUtils.CurrentEShopApi;
            if (string.IsNullOrEmpty(eapi.VisitorSessionKey))
            {
                return AppUtils.CurrentEShopApi.AuthUrl;
            }
            return string.Empty;
        }
    }
}

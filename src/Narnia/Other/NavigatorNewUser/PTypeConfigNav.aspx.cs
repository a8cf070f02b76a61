/*
 * Page class with one web method: it reads AppUtils.CurrentEShopApi and returns that API's AuthUrl
 * when its VisitorSessionKey is null or empty, and an empty string otherwise; Initialize adds
 * nothing to the base setup.
 */
using Narnia.TaoBaoApis;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
namespace Narnia.Other.NavigatorNewUser
{
    public class PTypeConfigNav : Carpa.Web.Script.Page
    {
        #region UserPage
        public override void Initialize()
        {
            base.Initialize();



        }
        [WebMethod]
        public string CheckSessionKey()
        {
            IEshopApi api = AppUtils.CurrentEShopApi;
            if (string.IsNullOrEmpty(api.VisitorSessionKey))
            {
                return AppUtils.CurrentEShopApi.AuthUrl;
            }
            return string.Empty;
        }
        #endregion

    }
}

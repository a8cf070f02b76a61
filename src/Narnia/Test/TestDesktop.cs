/*
 * Test page built on DbPage that lists the profile's shops of type 0 that are not deleted. Its web
 * methods drive TaobaoGateway. They download item digests for a chosen shop using its stored
 * account and session key, download details for a fixed set of item ids, and send registration
 * information.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Data;
using Carpa.Data.Linq;
using Narnia.EShop;

namespace Narnia.Test
{
    public class TestDesktop : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["eshops"] = GetTaobaoEShops();
        }

        private IHashObjectList GetTaobaoEShops()
        {
            // Only undeleted shops with shopType 0 are offered in Context["eshops"].
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return DbHelper.Select(
                @"select id,fullname from eshop 
                                      where profileid=@profileid and shopType=0 and deleted=0;");
        }

        [WebMethod]
        public List<EShopPType> DownloadPTypeDigests(ulong eshopId)
        {
            TaobaoGateway gw = new TaobaoGateway();
            // The shop's stored account and session key are set on the gateway before the download
            // call.
            IHashObject shopInfo = EShopUtils.GetTaobaoSessionInfo(DbHelper, eshopId);
            gw.TaobaoAccount = shopInfo.GetValue<string>("shopaccount");
            gw.TaobaoSessionKey = shopInfo.GetValue<string>("taobao_sessionkey");
            // Requests on-sale items, with the other two string arguments empty.
            return gw.DownloadPTypeDigests("onsale", "", "");
        }

        [WebMethod]
        public List<EShopPType> DownloadPTypeDetails()
        {
            TaobaoGateway gw = new TaobaoGateway();
            return gw.DownloadPTypes(new string[] { "8620907451", "8308695437", "8621054297" });
        }

        [WebMethod]
        public List<EShopOrder> DownloadOrders()
        {
            return null;
        }

        private void FilterOrders(List<EShopOrder> list)
        {
        }


        [WebMethod]
        public void Test()
        { 
            TaobaoGateway gw = new TaobaoGateway();
            // Sends the registration with a validity window from today to one year later.
            gw.SendShopRegisterInfo("sampleuser", DateTime.Today, DateTime.Today.AddYears(1), "3333333");
        }
    }
}

/*
 * Prepares a page listing e-shop sale bills in the "send" status for the warehouse of the shop
 * kept in the session under "currentEshopInfo", together with the freight partner list and product
 * property data. The pager source is built from that shop's warehouse id and fixed filter values.
 * A web method loads a single bill with optional stock figures on demand.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Assistant;
using Narnia.Business_Query;

namespace Narnia.EShop
{
    [NeedLogin]
    public class GoodsSendedOrderQuery : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            HashObject shopInfo = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];
            EShopSaleBillQueryParams queryParams = new EShopSaleBillQueryParams();
            queryParams.ktypeid = AppUtils.FetchValue<ulong>(shopInfo, "shopktypeid");
            queryParams.expressprinted = 2;
            queryParams.produrce = 0;
            queryParams.sendStatus = "send";
            this.Context["dataSourceFinish"] =
                 new EShopSaleBillPagerSource(AppUtils.ConnectionString, queryParams);

            this.Context["FreightBTypeList"] = EShopUtils.GetAllFreightBtype();
            AppUtils.PreparePTypePropInfosContext(Context);

            int clientHeight = Context.GetClientHeight(555);
            // The client height, obtained with 555 passed in, loses 70 pixels before being halved
            // between the two grids. For example, 755 leaves 685, and integer division gives each
            // grid 342.
            int realHeight = clientHeight - 70;
            Context["gridHeight"] = realHeight / 2;
            Context["gridDetailsHeight"] = realHeight / 2;
        }

        [WebMethod]
        public IHashObject LoadSaleBill(ulong vchcode, bool bShowStock)
        {
            return EShopUtils.LoadSaleBill(DbHelper, vchcode, bShowStock);
        }
	}
}

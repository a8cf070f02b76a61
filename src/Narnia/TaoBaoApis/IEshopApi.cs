/*
 * Contract for the current online-shop platform. It covers the authorisation link and visitor
 * identity, downloads of products, categories and trades as hash lists, shipment confirmation, and
 * SKU quantity updates. Trade queries default to TradeType.All.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.TaoBaoApis
{
    /// <summary>
    /// 网店平台接口：AppUtils.CurrentEShopApi 交出的当前网店访问者
    /// </summary>
    public interface IEshopApi
    {
        string AuthUrl { get; }

        string VisitorNick { get; }

        string VisitorSessionKey { get; }

        IHashObjectList DownAllProducts(string filterstr_name, string sellercid);

        IHashObjectList GetSellerClass(string nick);

        IHashObjectList GetTradeList(string begindate, string enddate, string buyer, string itemname, string state, TradeType type = TradeType.All);

        bool DeliverySend(string tid, string company_code, string out_sid, string seller_name, string seller_area_id, string seller_address, string seller_zip, string seller_phone, string seller_mobile, string memo);

        bool DeliverySend(string tid, string memo);

        /// <summary>
        /// The session key is passed on each call, before the quantity, so the argument order
        /// differs from TaobaoGateway's three-argument call.
        /// </summary>
        void ItemsUpdateSkuQty(long num_iid, string taobaoSessionKey, int qty, string properties);
    }
}

/*
 * Backs a retry action for shop product updates. ReTry splits the posted rows into SKU and item
 * objects by their "sku" and "item" keys. It sends each non-empty group through one TaobaoGateway
 * for the given shop and collects the entries the gateway returns. It returns null when nothing
 * came back; otherwise it returns a HashObject listing those entries, each marked with a message.
 */
using System.Collections.Generic;
using System.Collections;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;
using Narnia.Other;

namespace Narnia.EShop2
{
    public class ErrorList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// 重试
        /// </summary>
        [WebMethod]
        public IHashObject ReTry(HashObjectList list, ulong eshopId)
        {
            List<EShopPTypeSku> skuList = new List<EShopPTypeSku>();
            List<EShopPType> itemList = new List<EShopPType>();
            IHashObjectList ptypeErrList = new HashObjectList();
            ArrayList outerIderrList = new ArrayList();
            
            //部分商品更新淘宝
            IHashObject result = null;
            EShopPTypeSku eshopSku;
            EShopPType eshopItem;
            
            // A row can carry both keys and then adds to both lists. Rows with neither key are
            // ignored.
            foreach (IHashObject item in list)
            {
                
                if (item.ContainsKey("sku"))//item是sku
                {
                    eshopSku = HashObjectConverter.ConvertTo<EShopPTypeSku>((IHashObject)item["sku"]);
                    skuList.Add(eshopSku);
                }
                if (item.ContainsKey("item"))
                {
                    eshopItem = HashObjectConverter.ConvertTo<EShopPType>((IHashObject)item["item"]);
                    itemList.Add(eshopItem);
                }             
            }

            // One gateway, created for eshopId, serves both calls below.
            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(base.DbHelper, eshopId); //一个EShop只能上传一个商铺

            // An empty list skips its gateway call entirely.
            if(skuList.Count!=0)
                outerIderrList.AddRange(gateway.ModifySkus(skuList, false));

            if(itemList.Count!=0)
                outerIderrList.AddRange(gateway.ModifyPtype(itemList, false));

            if (outerIderrList.Count > 0)//更新淘宝失败
            {
                for (int i = 0; i < outerIderrList.Count; i++)//保存失败原因
                {
                    // Each returned entry is cast to IHashObject and given the message text.
                    IHashObject ho = (IHashObject)outerIderrList[i];
                    ho["msg"] = "自动更新淘宝商家编码失败!";
                }
            }

            // The result stays null when both lists are empty, so the page gets null when nothing
            // came back.
            if(ptypeErrList.Count > 0 || outerIderrList.Count >0)
            {
                //失败情况返回
                result = new HashObject();
                result["ptypeerrlist"] = ptypeErrList;
                result["outeriderrList"] = outerIderrList;
            }
            return result;
        }
       
    }
}

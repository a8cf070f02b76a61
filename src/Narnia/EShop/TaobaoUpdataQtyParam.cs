/*
 * Holds, as public fields with no behaviour, the values for one quantity update of an item:
 * gateway, session key, item id, quantities, sale property, price and names.
 */
using System.Web;

namespace Narnia.EShop
{
    public class TaobaoUpdataQtyParam
    {
        public TaobaoGateway gateway;
        //宝贝id
        public long iid;
        public string sessionKey;
        //库存数
        public int qty;
        //销售属性
        public string property;
        //当前价格
        public string price;
        //宝贝名称
        public string pfullname;
        public int allqty;
        //属性1名称
        public string prop1name;
        //属性2名称
        public string prop2name;
    }
}

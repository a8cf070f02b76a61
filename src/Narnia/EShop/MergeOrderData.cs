/*
 * Two list fields that are filled together and returned as one result; the class has no behaviour
 * of its own.
 */
using Carpa.Web.Script;

namespace Narnia.EShop
{
    /// <summary>
    /// 合单检查的结果：可选的物流方式和收货地址
    /// </summary>
    public class MergeOrderData
    {
        public IHashObjectList shippingTypeList;

        public IHashObjectList shippingAddressList;
    }
}

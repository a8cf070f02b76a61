/*
 * Two public fields that travel together as the result of saving a shop; the type has no logic.
 */
using Carpa.Web.Script;

namespace Narnia.EShop
{
    /// <summary>
    /// 保存网店的结果：修改后的网店信息和是否需要发送开店成功信息
    /// </summary>
    public struct EshopData
    {
        public bool SendShopRegisterSate;

        public IHashObject shopData;
    }
}

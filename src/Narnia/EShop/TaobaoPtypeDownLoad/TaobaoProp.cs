/*
 * Holds a category's edit permission and its property list.
 */
using Carpa.Web.Script;

namespace Narnia.EShop.TaobaoPtypeDownLoad
{
    public class TaobaoProp
    {
        /// <summary>
        /// 设置该类目是否允许允许新增属性值，同时也控制商品中的勾选属性是否允许编辑
        /// </summary>
        public bool AllowModify;
        /// <summary>
        /// 类目相关信息
        /// </summary>
        public IHashObjectList Props;
    }
}

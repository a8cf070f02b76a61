/*
 * One tree node's fields; nodes link to their parent through parentid, not by nesting.
 */
namespace Narnia.EShop
{
    /// <summary>
    /// 树节点（地区、淘宝类目）的数据
    /// </summary>
    public struct Data
    {
        public string id;
        public string name;
        public string parentid;
        public bool haschild;
        public bool is_used;
        public bool Checked;
    }
}

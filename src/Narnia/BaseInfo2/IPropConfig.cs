/*
 * Implementers apply an IHashObject through a DbHelper with Excute and read settings with
 * GetPropConfig.
 */
using Carpa.Web.Script;

namespace Narnia.BaseInfo2
{
    /// <summary>
    /// 商品属性配置方式
    /// </summary>
    interface IPropConfig
    {
        bool Excute(IHashObject obj, DbHelper dbHelper);
        HashObject GetPropConfig(DbHelper dbHelper);
    }
}

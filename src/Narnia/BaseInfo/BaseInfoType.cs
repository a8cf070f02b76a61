/*
 * Values are the stored xtype numbers, so renumbering changes saved rows' meaning.
 */
namespace Narnia.BaseInfo
{
    /// <summary>
    /// 受权限限制的基本信息类别（baseinfo_forbid.xtype）
    /// </summary>
    public enum BaseInfoType
    {
        Stock = 0,
        Department = 1
    }
}

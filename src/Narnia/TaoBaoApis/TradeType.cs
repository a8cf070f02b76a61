/*
 * The values are explicit, so All is -1 wherever it is stored or passed.
 */
namespace Narnia.TaoBaoApis
{
    /// <summary>
    /// 交易类型：全部（-1，销售窗口的默认值）、非代销、代销（货到付款）
    /// </summary>
    public enum TradeType
    {
        All = -1,
        Normal = 0,
        Cod = 1
    }
}

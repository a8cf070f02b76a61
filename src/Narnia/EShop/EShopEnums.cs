namespace Narnia.EShop
{
    /// <summary>
    /// 发货流程（dlyndx.sendstatus）：未配货/拣货中(0,1)、拣货完成(5)、验货完成(10)、打包称重(15)、已发货(100)；
    /// 快递发货走打包称重，只记在 deliverytype 上
    /// </summary>
    public enum SendStatus
    {
        Noprepare = 0,
        Prepare = 1,
        FetchGoods = 1,
        Prepared = 5,
        ChechGoods = 10,
        PackageWeigh = 15,
        ExpressSend = 20,
        Sent = 100
    }

    /// <summary>
    /// 发货方式（dlyndx.deliverytype）
    /// </summary>
    public enum PackageSendType
    {
        EShopSend = 0,
        ExpressSend = 1
    }

    /// <summary>
    /// 网店订单流程（dlyndx_eshoporder_send.sendstatus）
    /// </summary>
    public enum FlowStatus
    {
        待配货 = 1,
        待验货 = 5,
        待发货 = 10,
        已发货 = 100
    }

    /// <summary>
    /// 负库存检查时机：过账时最后检查
    /// </summary>
    public enum StockCheckMode
    {
        LastCheck = 0
    }

    /// <summary>
    /// 成本价检查方式：录入时检查
    /// </summary>
    public enum CostPriceCheckMode
    {
        AddInCheck = 1
    }

    /// <summary>
    /// 费用单类型
    /// </summary>
    public enum DlyType
    {
        DirectExpense = 0
    }

    /// <summary>
    /// 费用单创建方式：由运费结算面板生成
    /// </summary>
    public enum ExpenseCreateType
    {
        WithPanle = 1
    }

    /// <summary>
    /// 网店商品对应方式（linktype）：1 商品，2 套餐
    /// </summary>
    public enum PTypeLinkType
    {
        Normal = 1
    }

    /// <summary>
    /// 网店类型（eshop.shoptype）：0 淘宝
    /// </summary>
    public enum EShopType
    {
        TB = 0
    }

    /// <summary>
    /// 订单创建方式（createtype）：0 人工，1 合并，2 补发
    /// </summary>
    public enum ERETAILORDERTYPE
    {
        CUSTOMER = 0
    }

    /// <summary>
    /// 订单发货状态：已发货
    /// </summary>
    public enum ELIFESTYLE
    {
        SENDED = 100
    }
}

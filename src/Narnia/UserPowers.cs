/*
 * Lists the powers that AppUtils.CheckLoginUserPower checks, such as GoodsBuyQuery and
 * GoodsSaleQuery for the report pages. Values are implicit from 0 in declaration order, so
 * inserting or reordering members changes the numbers of the later ones.
 */
using System.Web;
using Carpa.Utils;

namespace Narnia
{
    public enum UserPowers
    {
        InputBill,  //录单
        BusinessDraft,
        PostBill,
        BusinessHistory, //历史单据查询
        StockState, //库存状态查询
        GoodsStockWarm,
        AutoCheckStockQty,
        AccountQuery_Money,
        AccountReceivableQuery,
        AccountQuery_Fee,
        AccountQuery_OtherIncome,
        AccountQuery_Capital,
        GoodsSaleQuery,
        BusinessStatQuery,
        AccountReport,
        BTypeAnalyse,
        BaseInfoManage,
        PriceTrack,
        IniPeriodManage,
        ModifyBill,
        LookCostPrice,
        GoodsBuyQuery,
        YearProcInfo,
        EShopManage,
    }
}

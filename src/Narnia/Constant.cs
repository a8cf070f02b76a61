/*
 * Defines shared enumerations for permission checks, product editions and feature options, profile
 * state and user settings, plus a week date-range struct. LimitName lists permission items, and
 * the UserLimit attribute on some of them records a category alias, a LimitType and a
 * LimitSubType. LimitAction lists the operations checked against an item, as when the VIP card
 * analysis page checks LimitName.VIPCardConsumeAnalyse with ViewOrExecute and Print. Some of these
 * enums are explicitly numbered and others rely on declaration order, which decides how safely
 * they can be edited.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Web.Script.Serialization;
using Top4Net.Upgrade;

namespace Narnia
{
    /// <summary>
    /// 权限操作
    /// </summary>
    public enum LimitAction
    {
        /// <summary>
        /// Explicit values 0 to 6 fix each action's number regardless of member order.
        /// </summary>
        View = 0,
        ViewOrExecute = 1,
        Input = 2,
        InsertOrCopy = 3,
        Post = 4,
        ModifyOrDelete = 5,
        Print = 6
    }

    /// <summary>
    /// 权限名字
    /// </summary>
    public enum LimitName
    {
        /// <summary>
        /// Members without explicit values are numbered in declaration order from 0, so
        /// StockOrderBill is 0, StockBill 1 and PaymentBill 4; inserting or moving a member shifts
        /// the number of every later one. An attribute applies only to the member right after it,
        /// so StockBill through PaymentBill carry no UserLimit of their own.
        /// </summary>
        [UserLimit(Alias = "采购", LimitType = LimitType.Bill, LimitSubType = LimitSubType.BuyGoodsBill)]
        StockOrderBill, //采购订单   
        StockBill, //采购单  
        StockBackBill, //采购退货单  
        StockChangeBill, //采购换货单  
        PaymentBill, //付款单  


        [UserLimit(Alias = "销售", LimitType = LimitType.Bill, LimitSubType = LimitSubType.SaleGoodsBill)]
        SaleOrderBill, //销售订单  
        SaleBill, //销售单  
        SaleBackBill, //销售退货单  
        SaleChangeBill, //销售换货单  
        GatheringBill, //收款单  


        /// <summary>
        /// Purchase items take 0 to 4, sale items 5 to 9 and these stock items 10 to 14.
        /// </summary>
        [UserLimit(Alias = "库存", LimitType = LimitType.Bill, LimitSubType = LimitSubType.StockManageBill)]
        GoodsTransBill, //仓库调拨单  
        AdjustPriceBill, //商品调价单  
        StockLossBill,  //报损单
        StockOverflowBill, //报溢单
        AssemblyBill, //组装拆卸单
        
        
        [UserLimit(Alias = "费用", LimitType = LimitType.Bill, LimitSubType = LimitSubType.ATypeBill)]
        ExpenseBill, //费用单  
        ExpenseCashBill, //费用现金报销单  
        /// <summary>
        /// Despite the blank line that follows, this attribute belongs to OtherIncomeBill; the same
        /// holds for the ones above FixedAssets_Buy_Bill and AccountReceivable_Addition_Bill.
        /// </summary>
        [UserLimit(Alias = "账务", LimitType = LimitType.Bill, LimitSubType = LimitSubType.ATypeBill)]
        
        OtherIncomeBill,//其它收入单  
        TurnAccountBill, //银行转账单  
        [UserLimit(Alias = "固定资产", LimitType = LimitType.Bill, LimitSubType = LimitSubType.ATypeBill)]
        
        FixedAssets_Buy_Bill, //固定资产购进单  
        FixedAssets_Sale_Bill, //固定资产售出单  
        FixedAssets_Depreciation_Bill, //固定资产折旧单  
        [UserLimit(Alias = "调整", LimitType = LimitType.Bill, LimitSubType = LimitSubType.ATypeBill)]
        
        AccountReceivable_Addition_Bill, //应收账款增加单  
        AccountReceivable_Decrease_Bill, //应收账款减少单  
        AccountPayable_Addition_Bill, //应付账款增加单  
        AccountPayable_Decrease_Bill, //应付账款减少单  
        Bankroll_Addition_Bill,//资金增加单  
        Bankroll_Decrease_Bill,//资金减少单  


        [UserLimit(Alias = "代销", LimitType = LimitType.Bill, LimitSubType = LimitSubType.CommissionBill)]
        CommissionBill, //代销入库单  
        CommissionBackBill, //代销退货单  
        CommissionBalanceBill, //代销结算单  
        CommissionChangePriceBill, //代销调价单  




        [UserLimit(Alias = "寄售", LimitType = LimitType.Bill, LimitSubType = LimitSubType.ConsignBill)]
        ConsignBill, //寄售入库单  
        ConsignBackBill, //寄售退货单  
        ConsignBalanceBill, //寄售结算单  
        ConsignChangePriceBill, //寄售调价单 




        /// <summary>
        /// The same alias is used with two subtypes. EShopSale, EShopGathering, EshopAppraiseEdit
        /// and EShopOrderDetail carry EShopBill, while EShopGoodsSend_FetchGoods,
        /// EShopFreightFeeSettle, EshopBatchAppraise and EShopGoodsSendDescription carry OtherBill.
        /// The members between them have no attribute.
        /// </summary>
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.EShopBill)]
        EShopSale, //易商销售单
        BackEShopOrder, //退回到易商订单
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.OtherBill)]
        EShopGoodsSend_FetchGoods, //检货
        EShopGoodsSend_CheckGoods, //验货
        EShopGoodsSend_PackWeigh, //打包称重
        EShopGoodsSend_SendGoods, //发货
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.EShopBill)]
        EShopGathering, //网店收款 
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.OtherBill)]
        EShopFreightFeeSettle, //快递费及佣金结算单 
        EShopPTypeListing, //商品在售设置
     
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.EShopBill)]
        EshopAppraiseEdit, //易商评价编辑    
        
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.OtherBill)]
        EshopBatchAppraise, //批量评价
        EShopOrderPost, //订单邮寄    
        
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.EShopBill)]
        EShopOrderDetail, //易商订单明细 
            
        [UserLimit(Alias = "易商单据", LimitType = LimitType.Bill, LimitSubType = LimitSubType.OtherBill)]
        EShopGoodsSendDescription,//配货单打印说明书
        
        /// <summary>
        /// FreightFeeStat is the only member under this alias.
        /// </summary>
        [UserLimit(Alias = "运费", LimitType = LimitType.Report, LimitSubType = LimitSubType.OtherReport)]
        FreightFeeStat,//运费统计
        
        /// <summary>
        /// This alias also appears with two subtypes: EShopSaleStat and BackOrderAnalysis use
        /// EShopReport, while BuyerInfoAnalyse uses OtherReport.
        /// </summary>
        [UserLimit(Alias = "易商统计", LimitType = LimitType.Report, LimitSubType = LimitSubType.EShopReport)]
        EShopSaleStat,//统计分析
        [UserLimit(Alias = "易商统计", LimitType = LimitType.Report, LimitSubType = LimitSubType.OtherReport)]
        BuyerInfoAnalyse,//买家数据分析
        [UserLimit(Alias = "易商统计", LimitType = LimitType.Report, LimitSubType = LimitSubType.EShopReport)]
        BackOrderAnalysis,//退货原因统计

      
        /// <summary>
        /// The report groups use the Report type with subtypes from the report block of
        /// LimitSubType, such as BuyGoodsReport here.
        /// </summary>
        [UserLimit(Alias = "进销报表", LimitType = LimitType.Report, LimitSubType = LimitSubType.BuyGoodsReport)]
        ProductsInReport,//商品入库汇总表  
        BTypeInReport, //供应商入库汇总表  
        ProductsInAndOutReport, //商品入库出库汇总表  
        BTypeInAndOutReport, //供应商入库出库汇总表  
        ProductsInMonthReport, //商品入库月报表  
        ProductsBuyInvoiceQuery, //商品入库发票查询   
        StockOrderQuery, //采购订单查询  
        StockOrderReport, //采购订单汇总表


        [UserLimit(Alias = "销售报表", LimitType = LimitType.Report, LimitSubType = LimitSubType.SaleGoodsReport)]
        ProductsSaleReport, //商品销售量汇总  
        BTypeSaleReport, //供应商销售量汇总  
        ProductsSaleAndOutReport, //商品销售情况表  
        BTypeSaleAndOutReport, //供应商销售情况表  
        ProductsSaleMonth, //商品销售月报表  
        ProductsSaleInvoiceQuery, //商品销售发票查询  
        SalePreferentialQuery, //优惠政策查询
        PTypeSaleTopQuery, //商品销售排行
        BTypeSaleTopQuery, //客户销售排行
        ETypeSaleTopQuery, //业务员销售排行
        KTypeSaleTopQuery, //仓库销售排行
        ProductsSaleCostQuery,//商品销售成本
        SaleYearMonthDayReport, //年度销售分析报表
        SaleOrderQuery, //销售订单查询  
        SaleOrderReport, //销售订单汇总表  
   
 
        [UserLimit(Alias = "库存报表", LimitType = LimitType.Report, LimitSubType = LimitSubType.StockManageReport)]
        StockStateReport, //商品库存状况表  
        GoodsStocksDistReport, //商品库存分布报表  
        StockAlarmConfig, //库存报警设置  
        StockAlarmUpReport, //库存上限报警  
        StockAlarmDownReport, //库存下限报警  
        NegStockQuery, //负库存查询
        AutoCheckStockQty, //自动盘点


        [UserLimit(Alias = "客户", LimitType = LimitType.Report, LimitSubType = LimitSubType.BTypeReport)]
        BTypeReceivableQuery, //供应商往来查询  
        DepartmentReceivableQuery, //部门往来查询  
        ETypeReceivableQuery, //业务员往来查询 
        BtypeAnalyse, //客户分析报表 
        CurrentAccountQuery, //往来帐查询

        [UserLimit(Alias = "收银", LimitType = LimitType.Report, LimitSubType = LimitSubType.BTypeReport)]
        EmployeeBackMoney,//客户钱碟回笼情况表  
        BillerBackMoney,//操作员钱碟回笼情况表  

        /// <summary>
        /// The cash-register report attribute uses SaleGoodsReport, the same subtype as the sales
        /// report group above ProductsSaleReport.
        /// </summary>
        [UserLimit(Alias = "收银报表", LimitType = LimitType.Report, LimitSubType = LimitSubType.SaleGoodsReport)]
        BTypeSale, //客户销售统计表
        BTypeBackCashReport, //客户反结利润表  
        DepartmentSale, //部门销售统计  
        EmployeeRecvedCash, //营业员收款统计  
        EmployeeCashMonth, //营业员收款月报  
        EmployeeSale, //营业员销售统计     
          
        [UserLimit(Alias = "账务", LimitType = LimitType.Report, LimitSubType = LimitSubType.ATypeReport)]
        MoneyAccountQuery, //现金银行账查询  
        FeeAccountQuery, //费用账查询  
        OtherIncomeAccountQuery, //其它收入账查询  
        FixedAssetsAccountQuery, //固定资产账查询  

        /// <summary>
        /// Ledger queries and ledger reports use separate aliases but share the ATypeReport
        /// subtype.
        /// </summary>
        [UserLimit(Alias = "账务报表", LimitType = LimitType.Report, LimitSubType = LimitSubType.ATypeReport)]
        ETypeFeeLayoutQuery, //业务员费用开支情况表  
        DepartmentFeeLayQuery, //部门费用开支情况表  
        BTypeFeeLayoutQuery, //供应商费用开支情况表
        ProfitReport, //利润统计
        AssertsDebtReport,//资产负债统计

        [UserLimit(Alias = "代销", LimitType = LimitType.Report, LimitSubType = LimitSubType.CommissionReport)]
        CommissionStockQuery, //代销库存查询  
        CommissionBalanceQuery, //代销结算查询  
        CommissionBTypeQuery, //代销客户统计报表  
        CommissionBTypeAndPTypeQuery, //代销客户商品统计表  

        [UserLimit(Alias = "寄售", LimitType = LimitType.Report, LimitSubType = LimitSubType.ConsignReport)]
        ConsignStockQuery, //寄售库存查询
        ConsignBalanceQuery, //寄售结算查询
        ConsignBTypeQuery, //寄售客户统计报表 
        ConsignBTypeAndPTypeQuery, //寄售客户商品统计表 

        [UserLimit(Alias = "进销存明细统计", LimitType = LimitType.Report, LimitSubType = LimitSubType.OtherReport)]
        ProductsInSaleStockDayReport, //商品进销存流水账
        DetailReport, //商品进销存月统计表
        MonthCompareReport, //商品进销存环比统计表

        [UserLimit(Alias = "图表报表", LimitType = LimitType.Report, LimitSubType = LimitSubType.OtherReport)]
        ChartReport,//进销存同期环比

        [UserLimit(Alias = "业务状况", LimitType = LimitType.Report, LimitSubType = LimitSubType.OtherReport)]
        NavigatorBizReport,//业务状况导视

        /// <summary>
        /// This attribute marks only BalanceByBillQuery, a query item filed with the Other type and
        /// BaseInfo subtype; the archive members from PTypeBaseInfo to EShopBaseInfo carry none.
        /// </summary>
        [UserLimit(Alias = "档案设置", LimitType = LimitType.Other, LimitSubType = LimitSubType.BaseInfo)]
        BalanceByBillQuery,//单据结算查询

        PTypeBaseInfo, //商品档案  
        BTypeBaseInfo, //供应商档案  
        FreightBTypeBaseInfo,// 快递公司档案
        ETypeBaseInfo, //业务员档案  
        KTypeBaseInfo, //仓库档案  
        DeparmentBaseInfo, //部门档案  
        AreaBaseInfo, //区域档案  
        FeeBaseInfo, //费用科目档案  
        OtherIncomeBaseInfo, //其它收入科目档案  
        FixedAssetsBaseInfo, //固定资产档案  
        BankAccountBaseInfo, //银行账号档案  
        BaseInfoBatchImport, //档案批量导入  
        EShopBaseInfo, //易商档案  

        [UserLimit(Alias = "商品配置", LimitType = LimitType.Other, LimitSubType = LimitSubType.BaseInfo)]
        PTypeConfig,//商品配置
        PTypeRelation,//商品关联
        PTypeDownload,//商品下载
        PTypeSuite,//组合装

        [UserLimit(Alias = "初始化", LimitType = LimitType.Other, LimitSubType = LimitSubType.IniPeriod)]
        IniStockAdjustment, //初始库存调整

        /// <summary>
        /// This attribute pairs the Other type with a report subtype, BTypeReport, while the later
        /// attribute with the same alias above IniAssetsDebtReport uses IniPeriod.
        /// </summary>
        [UserLimit(Alias = "核对", LimitType = LimitType.Other, LimitSubType = LimitSubType.BTypeReport)]
        IniStockStateReport, //库存核对
        IniAccountReceivable, //往来账

        [UserLimit(Alias = "初始化", LimitType = LimitType.Other, LimitSubType = LimitSubType.IniPeriod)]
        IniAccountFixedAssets, //固定资产期初
        IniAccountMoney, //资金余额期初
        IniCommission, //代销期初
        IniConsign, //寄售期初

        [UserLimit(Alias = "核对", LimitType = LimitType.Other, LimitSubType = LimitSubType.IniPeriod)]
        IniAssetsDebtReport, //资产负债核对
        IniOver, //年节存初始化

        /// <summary>
        /// PriceTrackQuery is the only member this attribute marks.
        /// </summary>
        [UserLimit(Alias = "价格追踪", LimitType = LimitType.Report, LimitSubType = LimitSubType.OtherReport)]
        PriceTrackQuery,  //价格追踪查询


        /// <summary>
        /// The VIP card items carry no attribute; VIPCardConsumeAnalyse is the item the consumption
        /// analysis page checks for view and print.
        /// </summary>
        VIPCardEmit, //发行VIP卡
        VIPCardManage,//VIP卡管理
        VIPCardType,//VIP卡类型设置
        VIPCardAutoDiscount,//自动折扣
        VIPCardConsumeQuery,//消费记录查询
        VIPCardConsumeAnalyse,//VIP卡消费分析
        VIPIntegralManage,//VIP积分处理


        /// <summary>
        /// Of the system items only StartAlert carries this attribute; the month-end and year-end
        /// items after it have none.
        /// </summary>
        [UserLimit(Alias = "系统配置", LimitType = LimitType.Other, LimitSubType = LimitSubType.SystemMaintain)]
        StartAlert,//启动提示文字
        MonthProc,//月结
        MonthProcInfo,//月结模拟
        YearProc,//年节
        YearProcInfo,//年节模拟
        /// <summary>
        /// LookCostPrice and RedwordBill each have their own attribute, under different aliases and
        /// subtypes.
        /// </summary>
        [UserLimit(Alias = "成本价格", LimitType = LimitType.Other, LimitSubType = LimitSubType.OtherBill)]
        LookCostPrice, //查看成本价格
        [UserLimit(Alias = "开单权限", LimitType = LimitType.Other, LimitSubType = LimitSubType.BillOther)]
        RedwordBill,


        //用于折扣控制
        [UserLimit(Alias = "折扣控制", LimitType = LimitType.Other, LimitSubType = LimitSubType.Assistant)]
        ModifyPriceDiscountInSaleBill,//修改销售单价和折扣系数


        /// <summary>
        /// Each of these three members repeats the attribute, since one attribute would mark only
        /// the first of them.
        /// </summary>
        [UserLimit(Alias = "他人单据", LimitType = LimitType.Other, LimitSubType = LimitSubType.Assistant)]
        ModifyOthersBillDraft,
        [UserLimit(Alias = "他人单据", LimitType = LimitType.Other, LimitSubType = LimitSubType.Assistant)]
        LookOthersBillDraft,
        [UserLimit(Alias = "他人单据", LimitType = LimitType.Other, LimitSubType = LimitSubType.Assistant)]
        LookOthersBill,

        /// <summary>
        /// F9Gift carries no attribute, unlike the three members before it.
        /// </summary>
        F9Gift, //开单界面F9赠品选择组件显示


        [UserLimit(Alias = "单据统计", LimitType = LimitType.Report, LimitSubType = LimitSubType.Assistant)]
        BusinessHistory,//业务历史
        BusinessDraft,//业务草稿


        /// <summary>
        /// Only PromotionBillManage gets this attribute; the other promotion items after it have
        /// none.
        /// </summary>
        [UserLimit(Alias = "促销单", LimitType = LimitType.Other, LimitSubType = LimitSubType.Promotion)]        
        PromotionBillManage, //促销单
        PromotionBillDetailQuery, //促销单详细查询
        PromotionGoodsSaleReport,  //进销存同期环比
        PromotionBillStop,   //停用促销单
        PromotionBillAudit,   //审核促销单
        PromotionBill,  //促销单
        
        
        /// <summary>
        /// Only SmsSend carries the SMS attribute.
        /// </summary>
        [UserLimit(Alias = "短信", LimitType = LimitType.Other, LimitSubType = LimitSubType.SMS)]
        SmsSend,//短信发送
        SmsCharge, //短信充值
        SmsContactor, //地址本

        //商品定价
        [UserLimit(Alias = "商品定价", LimitType = LimitType.Other, LimitSubType = LimitSubType.BaseInfo)]
        PriceManage,
        [UserLimit(Alias = "商品配置", LimitType = LimitType.Other, LimitSubType = LimitSubType.BaseInfo)]
        ServiceRateConfig,
        /// <summary>
        /// PTypeBarcodeList carries no attribute; the one above marks only ServiceRateConfig.
        /// </summary>
        PTypeBarcodeList, //商品条码列表
        //加入属性控制
        [UserLimit(Alias = "商品配置", LimitType = LimitType.Other, LimitSubType = LimitSubType.BaseInfo)]
        PTypePropConfig,//商品属性配置
        
        //新加控制权限
        [UserLimit(Alias = "折扣修改", LimitType = LimitType.Other, LimitSubType = LimitSubType.BillOther)]
        DiscountModify, //采购销售折扣修改
        /// <summary>
        /// Only these three attributes in the enum set SwitchCode, each naming a different key.
        /// </summary>
        [UserLimit(Alias = "销售单据修改", LimitType = LimitType.Other, LimitSubType = LimitSubType.Assistant, SwitchCode = "saleBillModify")]
        SaleBillModify, //销售单据修改
        [UserLimit(Alias = "进货单据修改", LimitType = LimitType.Other, LimitSubType = LimitSubType.Assistant, SwitchCode = "buyGoodsBillModify")]
        BuyGoodsBillModify, //进货单据修改
        [UserLimit(Alias = "单据日期修改", LimitType = LimitType.Other, LimitSubType =  LimitSubType.Assistant, SwitchCode = "billDateModify")]
        ModfyBillDate   //单据日期修改

    }

    /// <summary>
    /// Implicit values Bill 0, Report 1 and Other 2 follow declaration order, so reordering
    /// renumbers them.
    /// </summary>
    public enum LimitType
    {
        Bill, //单据
        Report, //报表
        Other//其他
    }

    /// <summary>
    /// Subtypes sit in numbered blocks: bill subtypes run 0 to 9 (OtherBill 9), report subtypes 10
    /// to 19 (ConsignReport 19), other categories start at 20 (SMS 27), and All is 100. A new
    /// member appended after OtherBill would silently take 10, the same value as BuyGoodsReport,
    /// because C# allows duplicate enum values.
    /// </summary>
    public enum LimitSubType
    {
        BuyGoodsBill, //采购单据
        SaleGoodsBill, //销售单据
        StockManageBill, //库存单据
        ATypeBill, //账务单据
        CommissionBill, //代销单据
        BorrowBill, //借出单据
        OutAccountBill, //未出单据
        EShopBill, //易商单据
        ConsignBill, //寄售单据
        OtherBill, //其他单据

        BuyGoodsReport = 10, //进销报表
        SaleGoodsReport, //销售报表
        StockManageReport, //库存报表
        BTypeReport, //客户报表
        ATypeReport, //账务报表
        CommissionReport, //代销报表
        borrowReport, //借出报表
        OtherReport, //其他报表
        EShopReport,	// 易商统计
        ConsignReport, //寄售报表

        BaseInfo = 20, //基础信息
        IniPeriod, //初始化信息
        Assistant, //辅助信息
        SystemMaintain, //系统配置
        BillOther,//单据权限配置
        Promotion,//促销单权限配置
        CRM, //CRM权限
        SMS,//短信权限

        All = 100, //全部
    }

    /// <summary>
    /// Holds a date range in two public fields; as a struct it is copied on assignment, so changing
    /// a copy leaves the original as it was.
    /// </summary>
    public struct PreviousWeek
    {
        public DateTime beginDate;
        public DateTime endDate;
    }

    /// <summary>
    /// NotSet is 3, not 0, so a default or unassigned Product value reads as G3.
    /// </summary>
    public enum Product
    {
        G3 = 0,
        G5 = 1,
        T5 = 2,
        NotSet = 3
    }

    /// <summary>
    /// Every member has an explicit value, from 0 to 30 without gaps, so source order does not
    /// affect numbering.
    /// </summary>
    public enum ProductOp
    {
        G5Op = 0,
        EShopOp = 1,
        OrderBill = 2,
        MultUnits = 3,
        BanlanceByBill = 4,
        Promotion = 5,
        VipCard = 6,
        Commission = 7,
        Consign = 8,
        ProductsInSaleStockDay = 9,
        BTypeIn = 10,
        ProductsInAndOut = 11,
        ProductsBuyInvoice = 12,
        ProductsOrderSearch = 13,
        ProductsOrderStatistics = 14,
        BTypeSale = 15,
        ProductsSaleAndOut = 16,
        SalePreferential = 17,
        ProductsSaleInvoice = 18,
        ProductsSaleCost = 19,
        AccountReceivable = 20,
        EmployeeBackMoney = 21,
        BillerBackMoney = 22,
        BarCode = 23,
        ProductMeal = 24,
        BillChange = 25,
        PriceManage = 26,
        AreaInfo = 27,
        DepartmentInfo = 28,
        SystemUserConfigTax = 29,
        BusinessReprot = 30
    }

    /// <summary>
    /// A default ProfileState is Normal, the member with value 0.
    /// </summary>
    public enum ProfileState
    {
        Normal = 0,
        YearProcing = 1,
        YearProced = 2,
        UnyearProcing = 3
    }

    /// <summary>
    /// Values are explicit, out of order and gapped: BuyDiscountEnabled = 5 is declared after
    /// BatchAlarmConfig = 36. No member is 0, so a default value names none of them. A new member
    /// needs its own unused number; left implicit after CustomerPriceTrack = 8 it would take 9 and
    /// collide with CustomerDiscountTrack.
    /// </summary>
    public enum UserConfigTypes
    {
        ReadRecentPriceWhenBuy = 1,
        ReadPrePriceWhenSale = 2,
        AutoModifyPrePricceWhenSale = 3,
        MustInputEType = 7,
        CustomerPriceTrack = 8,
        AllowNegativeStock = 14,
        AutoCreateSummary = 33,
        ShowStockAlarmRecvPayStateWhenStartup = 35,
        BatchAlarmConfig = 36,
        BuyDiscountEnabled = 5,
        SaleDiscountEnabled = 6,
        CustomerDiscountTrack = 9,
        BuyTaxEnabled = 101,
        SaleTaxEnabled = 102,
        eShopPTypeCodeEnabled = 46,
        PackageWeight = 47,
        VerfiySendQty = 48,
        DeListing = 49,
        SimplifyProcess = 103,
        UseOuterId = 104,
        autoBalance = 105,
        MustSaveDataBeforePrintBill = 106
    }
}

/*
 * Supplies pie chart items from one of two sources: a list handed to the constructor, or a
 * database query chosen by queryParams. The constructor stores the list and then calls DoRefresh,
 * so the items exist as soon as the object does. DoRefresh clears and refills ChartItems each time
 * it runs. A query runs only when both type and outtype are nonzero. For most types, outtype 1
 * picks the monthly variant, 2 the weekly one and any other nonzero value the plain one. Otherwise
 * the stored list is copied in unchanged.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Entity;
using Narnia.BaseInfo;

namespace Narnia.Assistant
{
    /// <summary>
    /// 饼图
    /// 0--圆饼
    /// 1--热销品类5个
    /// 2--付款往来占比5个
    /// 3--销售客户
    /// 4--收款往来5个
    /// 5--采购供应商
    /// 6--采购材料
    /// 7--产品销售
    /// 8--采购与销售
    /// 9--单位或部门回款
    /// 10--客户回款
    /// </summary>
    [Serializable]
    public class PieDataSource : ChartDataSource<ChartParam>
    {
        /// <summary>
        /// Marked NonSerialized, so the list is left out when the data source is serialized.
        /// </summary>
        [NonSerialized]
        private IList<ChartItem> list = null;

        /// <summary>
        /// The list is assigned before DoRefresh because the fallback branch reads it.
        /// </summary>
        public PieDataSource(IList<ChartItem> data)
        {
            list = data;
            DoRefresh();
        }

        protected override void DoRefresh()
        {
            // Clearing first keeps a second refresh from appending the same items again.
            this.ClearItems();
            // Both values must be nonzero to query. For example, type 3 with outtype 0 skips the
            // database and shows the stored list, while type 3 with outtype 2 runs
            // QuerySaleBtypeWeek.
            if (this.queryParams.type != 0 && this.queryParams.outtype != 0)
            {
                ChartDataSource chart = null;
                // The DbHelper is disposed at the end of this block, before the items are copied
                // out of the chart the helper returned.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                    // Each case keeps only the pieDataSource of the helper's result.
                    switch (this.queryParams.type)
                    {
                        case 1:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QueryHotPtypeMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QueryHotPtypeWeek().pieDataSource;
                            else
                                chart = helper.QueryHotPtype().pieDataSource;
                            break;
                        // Types 2 and 4 have a single query each, so any nonzero outtype gives the
                        // same result for them.
                        case 2:
                            //付款往来
                            chart = helper.QueryApPayBtype().pieDataSource;//查询付款往来
                            break;
                        case 3:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QuerySaleBtypeMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QuerySaleBtypeWeek().pieDataSource;
                            else
                                chart = helper.QuerySaleBtype().pieDataSource;
                            break;
                        case 4:
                            //收款往来
                            chart = helper.QueryArPayBtype().pieDataSource;//查询收款往来
                            break;
                        case 5:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QueryBuyBtypeMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QueryBuyBtypeWeek().pieDataSource;
                            else
                                chart = helper.QueryBuyBtype().pieDataSource;
                            break;
                        case 6:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QueryBuyPtypeMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QueryBuyPtypeWeek().pieDataSource;
                            else
                                chart = helper.QueryBuyPtype().pieDataSource;
                            break;
                        case 7:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QueryGoodsSaleMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QueryGoodsSaleWeek().pieDataSource;
                            else
                                chart = helper.QueryGoodsSale().pieDataSource;
                            break;
                        case 8:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QueryPtypeSaleBuyMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QueryPtypeSaleBuyWeek().pieDataSource;
                            else
                                chart = helper.QueryPtypeSaleBuy().pieDataSource;
                            break;
                        case 9:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QueryEmployBackMoneyMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QueryEmployBackMoneyWeek().pieDataSource;
                            else
                                chart = helper.QueryEmployBackMoney().pieDataSource;
                            break;
                        case 10:
                            if (this.queryParams.outtype == 1)
                                chart = helper.QueryBtypeBackMoneyMonth().pieDataSource;
                            else if (this.queryParams.outtype == 2)
                                chart = helper.QueryBtypeBackMoneyWeek().pieDataSource;
                            else
                                chart = helper.QueryBtypeBackMoney().pieDataSource;
                            break;                      
                    }
                }
                // Items are added one by one into this source's own ChartItems; the collection
                // itself is not replaced.
                foreach (ChartItem q in chart.ChartItems)
                {
                    this.ChartItems.Add(q);
                }
            }
            else
            {
                // With type or outtype zero, the constructor's list is the only source of items.
                foreach (ChartItem q in list)
                {
                    this.ChartItems.Add(q);
                }
            }
        }
    }
}

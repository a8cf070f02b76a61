/*
 * Supplies bar chart items from one of two sources: a list given to the constructor, or, when
 * queryParams.type is nonzero, one of four BusinessReprotHelper queries. The constructor stores
 * the list and calls DoRefresh, which clears the items and refills them from whichever source
 * applies. Unlike the pie source, outtype is never consulted.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Entity;
using Narnia.BaseInfo;

namespace Narnia.Assistant
{
    /// <summary>
    /// 柱状图
    /// 0--外部数据
    /// 1--销售客户
    /// 2--客户回款
    /// 3--近五天销售
    /// 4--近五个月利润
    /// </summary>
    [Serializable]
    public class saleAnalyseDataSource : ChartDataSource<ChartParam>
    {
        [NonSerialized]
        private IList<ChartItem> list = null;

        public saleAnalyseDataSource(IList<ChartItem> data)
        {
            list = data;
            DoRefresh();
        }

        protected override void DoRefresh()
        {
            this.ClearItems();
            // Only type decides the source. 0 uses the stored list, while 1 to 4 pick the sale,
            // back-money, daily total and monthly profit queries.
            if (this.queryParams.type != 0)
            {
                ChartDataSource chart = null;
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);

                        switch (this.queryParams.type)
                        {
                            case 1:
                                chart = helper.GetChartDataSourceBySale();//查询销售客户
                                break;
                            case 2:
                                chart = helper.GetChartDataSourceByBackMoney();//查询客户回款
                                break;
                            case 3:
                                chart = helper.GetSaleTotalByDay();//查询近五天
                                break;
                            case 4:
                                chart = helper.GetProfitByMonth();//查询近五个月
                                break;
                        }
                }
                // Copying happens after the DbHelper block closes and reads only the returned
                // chart's items.
                foreach (ChartItem q in chart.ChartItems)
                {
                    this.ChartItems.Add(q);
                }
            }
            else
            {
                foreach (ChartItem q in list)
                {
                    this.ChartItems.Add(q);
                }
            }
        }
    }
}

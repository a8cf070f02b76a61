/*
 * Report page analysing one shop customer's purchases over the last three months, in one of two
 * ways chosen by showtype. "liking" ranks products by net bought quantity and shows up to five,
 * with their share of the total, in a grid. "period" sums order amounts into 10-day buckets and
 * plots them as chart coordinates. The chart mode comes from the mode value, and the data comes
 * from BuyerShoppingQueryHelper.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Narnia.Pages;

namespace Narnia.Report
{
    [NeedLogin]
    public class BuyerShoppingAnalyse : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // Only Curve and Pie set cmode; any other mode leaves it unset and the page carries
            // on.
            CheckAndSetChartMode(Request["mode"]);

            Context["caption"] = Request["caption"];//名称
            Context["canPrint"] = true;

            // Both views share this source and its single series item1; only the period view adds
            // coordinates to it.
            ChartDataSource chartDataSource = new ChartDataSource();
            chartDataSource.ClearItems();
            ChartItem item1 = chartDataSource.AddItem();

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BuyerShoppingQueryHelper helper = new BuyerShoppingQueryHelper(dbHelper);
                // The date range always comes from the parameter defaults, three months back to
                // now; only showtype and account are taken from the request, and any other
                // showtype makes Query throw.
                BuyerShoppinQueryParams queryParams = new BuyerShoppinQueryParams();
                queryParams.showType = Request["showtype"];
                queryParams.account = Request["account"];

                Context["startdate"] = queryParams.startdate.ToShortDateString();
                Context["enddate"] = queryParams.enddate.ToShortDateString();

                DataTable dtShows = helper.Query(queryParams);

                //商品偏好分析
                if (queryParams.showType == "liking")
                {
                    Context["gridshow"] = true;
                    Context["chartDataSource"] = chartDataSource;
                    IHashObjectList likeTable = DbHelper.DataTableToObjectList(dtShows);
                    // buycount is net of refunds, so a product can contribute a negative amount to
                    // the total.
                    decimal buyTotal = 0;
                    foreach (IHashObject item in likeTable)//求得总统计数
                    {
                        buyTotal += item.GetValue<decimal>("buycount");
                    }

                    IHashObjectList sourceList = new HashObjectList();

                    // The query orders rows by buycount descending, so the first five rows are the
                    // top five; with fewer rows, all of them are shown.
                    if (likeTable.Count >= 5)
                    {
                        for (int i = 0; i < 5; i++)//获得top5，并且为其赋值统计比例
                        {
                            IHashObject likeItem = likeTable[i];
                            // The share is a percentage rounded to two places; e.g. a buycount of
                            // 30 out of a total of 120 gives 25.00, and a zero total gives 0
                            // rather than dividing by zero.
                            decimal rate = buyTotal == 0 ? 0 : Math.Round(likeItem.GetValue<decimal>("buycount", 0) / buyTotal * 100M, 2);
                            likeItem["total_rate"] = rate;
                            sourceList.Add(likeItem);
                        }
                    }
                    else
                    {
                        foreach (IHashObject likeItem in likeTable)//获得top5，并且为其赋值统计比例
                        {
                            decimal rate = buyTotal == 0 ? 0 : Math.Round(likeItem.GetValue<decimal>("buycount", 0) / buyTotal * 100M, 2);
                            likeItem["total_rate"] = rate;
                            sourceList.Add(likeItem);
                        }
                    }

                    Context["datasource"] = sourceList;
                }
                else if (queryParams.showType == "period")//时段采购分析
                {
                    Context["gridshow"] = false;
                    // Each bucket is labelled with its end date in MM-dd form.
                    HashObjectList intertimeRecords = GetPeriodAnalyseHL(dtShows, queryParams.startdate, queryParams.enddate, 10);
                    foreach (HashObject record in intertimeRecords)
                    {
                        item1.AddCoordinate(Convert.ToDateTime(record["date"]).ToString("MM-dd"), Convert.ToDouble(record["buytotal"]));
                    }

                    Context["chartDataSource"] = chartDataSource;
                    Context["datasource"] = null;
                }
            }
        }

        /// <summary>
        /// 获得时间段统计的金额记录集
        /// </summary>
        /// <param name="list">记录集</param>
        /// <param name="startdate">开始查询时间</param>
        /// <param name="enddate">结束查询时间</param>
        /// <param name="length">每次查询的间隔时间</param>
        /// <returns></returns>
        private HashObjectList GetPeriodAnalyseHL(DataTable list, DateTime startdate, DateTime enddate, int length)
        {
            HashObjectList periodAnalyseList = new HashObjectList();
            double iAddLength = 0;
            double length_ = length;
            while ((enddate - startdate.AddDays(iAddLength + length_)).Seconds >= 0)
            {
                HashObject item = new HashObject();
                foreach (DataRow row in list.Rows)//如果表示求得所在天的实际上是结束时间的前一天
                {
                    if ((Convert.ToDateTime(row["date"]) >= startdate.AddDays(iAddLength)) &&
                        (Convert.ToDateTime(row["date"]) < startdate.AddDays(iAddLength + length_)))
                    {
                        item["date"] = startdate.AddDays(iAddLength + length_);
                        // The sum is kept as a double and starts from 0 the first time a row falls
                        // into this bucket.
                        if (!item.ContainsKey("buytotal")) item["buytotal"] = 0;
                        item["buytotal"] = Convert.ToDouble(row["buytotal"]) + Convert.ToDouble(item["buytotal"]);
                    }
                }

                if (!item.ContainsKey("date"))
                {
                    item["date"] = startdate.AddDays(iAddLength + length_);
                    item["buytotal"] = 0;
                }
                periodAnalyseList.Add(item);

                iAddLength += length_;
                // From here on, length_ becomes the fractional number of days left, so the next
                // bucket ends exactly at enddate.
                if (startdate.AddDays(iAddLength + length_) > enddate)//计算最后两个时间区间差距
                {
                    TimeSpan rangeSpan = enddate - startdate.AddDays(iAddLength);
                    length_ = rangeSpan.TotalDays;
                    // Stops only when no span is left (below AddDays' millisecond rounding), so
                    // the short bucket is still added.
                    if (rangeSpan.TotalMilliseconds < 1)//区间必须是整天，即为 seconds 等于 0表示无时间，只有日期
                    {
                        break;
                    }
                }
            }

            return periodAnalyseList;
        }


        #region 判断显示模式

        private void CheckAndSetChartMode(string mode)
        {
            switch (mode)
            {
                case "Curve":
                    Context["cmode"] = "Curve";
                    break;
                case "Pie":
                    Context["cmode"] = "Pie";
                    break;
                default:
                    new Exception("未知客户资料分析模式。");
                    break;
            }
        }

        #endregion
    }

}

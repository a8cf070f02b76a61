/*
 * Builds the chart for a top-sales report from page parameters. After the chart report view check,
 * it reads a ranked table through XTypeSaleTopQueryHelper, using the property-grouped query when
 * any of bprop1 to bprop3 is set. Chart type 0 produces a sales total series and an income series,
 * offered as bar or line. Any other chart type produces a single quantity series that may also be
 * shown as a pie. The chart, its option list and the caption go into the page context.
 */
using System;
using System.Data;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Entity;
using Narnia.Common;
using Narnia.BaseInfo;
using System.Data.SqlClient;


namespace Narnia.Report
{
    [NeedLogin]
    public class XTypeSaleTopChartView : Page<XTypeSaleTopQueryParam>
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ChartReport, LimitAction.View);
            base.Initialize();
            String ptypeid = this.pageParams.ptypeid;
            DataTable dt;
            // The table is read inside this block and used after the DbHelper is disposed, so
            // everything below works only on the DataTable.
            using (DbHelper helper = Narnia.AppUtils.CreateDbHelper())
            {
                XTypeSaleTopQueryHelper topHelper = new XTypeSaleTopQueryHelper(this.pageParams, helper);
                if (this.pageParams.bprop1 || this.pageParams.bprop2 || this.pageParams.bprop3)
                    dt = topHelper.GetSaleTopTableByProp("fullname");
                else
                    dt = topHelper.GetSaleTopTable("fullname");
            }

            ChartDataSource chart = new ChartDataSource();
            if (this.pageParams.charttype == 0)
            {
                base.Context["content"] = "0=柱状图,2=曲线图";
                ChartItem cItemSaleTotal = chart.AddItem();
                // Both series are created up front. The income series stays empty in property mode
                // or when the user may not look at cost prices.
                ChartItem cItemIncome = chart.AddItem();

                foreach(DataRow row in dt.Rows)
                {
                    if (this.pageParams.bprop1 || this.pageParams.bprop2 || this.pageParams.bprop3)
                    {
                        string propName = string.Empty;
                        PTypePropInfos propInfo = AppUtils.PTypePropInfos;
                        // Labels join the selected properties as title:value pairs; for example,
                        // bprop1 and bprop3 give "T1:red,T3:L". With only bprop2 set, the label
                        // begins with a comma.
                        if(this.pageParams.bprop1)
                            propName = propInfo.GetPropTitle(1) + ":" + Convert.ToString(row["prop1name"]);
                        if (this.pageParams.bprop2)
                            propName = propName + "," + propInfo.GetPropTitle(2) + ":" + Convert.ToString(row["prop2name"]);
                        if (this.pageParams.bprop3)
                            propName = propName + "," + propInfo.GetPropTitle(3) + ":" + Convert.ToString(row["prop3name"]);
                        cItemSaleTotal.AddCoordinate(propName, Convert.ToDouble(row["tptotal"]));
                    }
                    else
                    {
                        cItemSaleTotal.AddCoordinate(Convert.ToString(row["usercode"]), Convert.ToDouble(row["tptotal"]));
                        // The cost price power is checked again for every row.
                        if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute))
                            cItemIncome.AddCoordinate(Convert.ToString(row["usercode"]), Convert.ToDouble(row["income"]));
                    }
                }
            }
            else
            {
                base.Context["content"] = "0=柱状图,1=饼图,2=曲线图";
                ChartItem qty = chart.AddItem();

                // Property-mode labels are built as in the chart type 0 branch, with qty as the
                // value.
                foreach (DataRow row in dt.Rows)
                {
                    if (this.pageParams.bprop1 || this.pageParams.bprop2 || this.pageParams.bprop3)
                    {
                        string propName = string.Empty;
                        PTypePropInfos propInfo = AppUtils.PTypePropInfos;
                        if (this.pageParams.bprop1)
                            propName = propInfo.GetPropTitle(1) + ":" + Convert.ToString(row["prop1name"]);
                        if (this.pageParams.bprop2)
                            propName = propName + "," + propInfo.GetPropTitle(2) + ":" + Convert.ToString(row["prop2name"]);
                        if (this.pageParams.bprop3)
                            propName = propName + "," + propInfo.GetPropTitle(3) + ":" + Convert.ToString(row["prop3name"]); 

                        qty.AddCoordinate(propName, Convert.ToDouble(row["qty"]));
                    }
                    else
                        qty.AddCoordinate(Convert.ToString(row["usercode"]), Convert.ToDouble(row["qty"]));
                 }
            }
            base.Context["chartDataSource"] = chart;
            base.Context["chartCaption"] = this.pageParams.caption;
        }
    }
}

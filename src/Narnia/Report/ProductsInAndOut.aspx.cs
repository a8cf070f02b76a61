/*
 * Builds the goods in-and-out report page. It first checks the view permission, then copies the
 * request filters into a parameter object that the condition form can refill from. For any unit,
 * employee, warehouse or product filter that is not set, it fills in an "all" label. It also
 * formats the date range for display. The same filters, converted to dates and integers, go to a
 * ProductsQueryPagerSource stored in the page context, and print and cost-price permissions are
 * stored as flags for the client.
 */
using System;
using Carpa.Web.Script;
using Narnia.Bank;
using Narnia.BaseInfo;
using Narnia.Report;
using Narnia.Utils;

namespace Narnia.Report
{
     [NeedLoginAttribute]
    public class ProductsInAndOut : Page
    {
        public override void Initialize()
        {
            // The view permission is checked before base initialisation, so a user without it
            // stops before any page setup.
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsInAndOutReport, LimitAction.View);
            // The print permission is only read as a flag for the client and does not stop the
            // page from loading.
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsInAndOutReport, LimitAction.Print);
            base.Initialize();
            HashObject dataSource = new HashObject();
            // The filters are echoed back to the client so the condition form can refill itself.
            dataSource.Add("mode", pageParams["mode"]);
            dataSource.Add("dlytype",pageParams["dlytype"]);
            dataSource.Add("pTypeid", pageParams["pTypeid"]);
            dataSource.Add("eTypeid", pageParams["eTypeid"]);
            dataSource.Add("kTypeid",pageParams["kTypeid"]);
            dataSource.Add("bTypeid", pageParams["bTypeid"]);
            dataSource.Add("StartDate", pageParams["StartDate"]);
            dataSource.Add("EndDate", pageParams["EndDate"]);
            dataSource.Add("filter", pageParams["filter"]);
            dataSource.Add("leveal", pageParams["leveal"]);
            dataSource.Add("querytype", pageParams["querytype"]);
            dataSource.Add("reporttype", pageParams["reporttype"]);
            // A null id shows the "all" text; otherwise the matching fullname is passed through.
            if (pageParams["bTypeid"] == null)
                dataSource.Add("bfullname", "全部单位");
            else
                dataSource.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["eTypeid"] == null)
                dataSource.Add("efullname", "全部职员");
            else
                dataSource.Add("efullname", pageParams["efullname"]);
            if (pageParams["kTypeid"] == null)
                dataSource.Add("kfullname", "全部仓库");
            else
                dataSource.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null)
                dataSource.Add("pfullname", "全部商品");
            else
                dataSource.Add("pfullname", pageParams["pfullname"]);
            Context["params"] = dataSource;
            // Convert.ToDateTime turns a null date into DateTime.MinValue instead of failing, but
            // non-date text throws a FormatException before the page finishes building.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // The filter, leveal, querytype and reporttype values are parsed with Convert.ToInt32,
            // so a null becomes 0 and non-numeric text throws; the last argument is always passed
            // as 0.
            Context["datasource"] = new ProductsQueryPagerSource(
                AppUtils.ConnectionString
                , pageParams["pTypeid"]
                , pageParams["bTypeid"]
                , pageParams["eTypeid"]
                , pageParams["kTypeid"]
                , pageParams["dlytype"]
                , Convert.ToDateTime(pageParams["StartDate"])
                , Convert.ToDateTime(pageParams["EndDate"])
                , Convert.ToInt32(pageParams["filter"])
                , Convert.ToInt32(pageParams["leveal"]),
                Convert.ToInt32(pageParams["querytype"])
                , Convert.ToInt32(pageParams["reporttype"]),0ul);
        }
    }
}

/*
 * Detail list page for the sales-by-unit report. It fills the context with print and detail power
 * flags, filter labels, date strings and a BTypeQueryPagerSource built from the incoming page
 * parameters, which use the key names BTypeSaleQuery places in its params.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia;

namespace Narnia.Report
{
    [Carpa.Web.Script.NeedLogin]
    public class BTypeSaleList : Page
    {
        public override void Initialize()
        {

            this.Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeSaleReport, LimitAction.Print);

            base.Initialize();


            // A null id means no filter on that dimension, so a catch-all label ("all units", "all
            // employees", and so on) is shown instead of the passed full name.
            if (pageParams["bTypeid"] == null) this.Context["bTypeName"] = "全部单位"; else this.Context["bTypeName"] = pageParams["bfullname"];
            if (pageParams["eTypeid"] == null) this.Context["eTypeName"] = "全部职员"; else this.Context["eTypeName"] = pageParams["efullname"];
            if (pageParams["kTypeid"] == null) this.Context["kTypeName"] = "全部仓库"; else this.Context["kTypeName"] = pageParams["kfullname"];
            if (pageParams["pTypeid"] == null) this.Context["pTypeName"] = "全部商品"; else this.Context["pTypeName"] = pageParams["pfullname"];

            this.Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            this.Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();

            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // Filter and level are passed as 0 here, while BTypeSaleQuery passes the page's values
            // for them.
            this.Context["datasource"] = new BTypeQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), 0, 0, Convert.ToInt32(pageParams["querytype"]),Convert.ToInt32(pageParams["reporttype"]));


        }



    }
}

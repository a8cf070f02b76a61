/*
 * Sets up the BTypeSaleAndOut report page. It checks the view permission before base.Initialize
 * and before any parameter parsing, and it stores the print and cost-price permissions. Incoming
 * page parameters are copied into a hash for the page. When an id is missing, a fixed "all" label
 * in Chinese replaces the passed display name for that dimension. Start and end dates are
 * formatted for display, and the same parameters are parsed into a BTypeQueryPagerSource that
 * supplies the report rows.
 */
using System;
using System.Data.SqlClient;
using System.Web.Security;
using Carpa.Data;
using Carpa.Data.Persister;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Expression;
using Narnia;
using Narnia.Report;
using Carpa.Data.Query;
using Carpa.Web.EControl;
using Carpa.Web.View;
using Carpa.Web.Query;
using Carpa.Web.Util;
using Carpa.DataAccess;
using Carpa.Common;
using Carpa.Web.Component;
namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeSaleAndOut : Page
    {        
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeSaleAndOutReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeSaleAndOutReport, LimitAction.Print);
            base.Initialize();
            
            IHashObject p = new HashObject();
            p.Add("mode", pageParams["mode"]);
            p.Add("dlytype", pageParams["dlytype"]);            
            p.Add("pTypeid", pageParams["pTypeid"]);
            p.Add("eTypeid", pageParams["eTypeid"]);
            p.Add("kTypeid", pageParams["kTypeid"]);
            p.Add("bTypeid", pageParams["bTypeid"]);
            p.Add("StartDate", pageParams["StartDate"]);
            p.Add("EndDate", pageParams["EndDate"]);
            p.Add("filter", pageParams["filter"]);
            p.Add("leveal", pageParams["leveal"]);
            p.Add("querytype", pageParams["querytype"]);
            p.Add("reporttype", pageParams["reporttype"]);            
            // A null bTypeid means no unit filter, so bfullname gets the fixed all-units label
            // even if a bfullname parameter was passed. The same rule applies to the employee,
            // warehouse and product pairs below.
            if (pageParams["bTypeid"] == null)
                p.Add("bfullname", "全部单位");
            else
                p.Add("bfullname", pageParams["bfullname"]);                
            if (pageParams["eTypeid"] == null)
                p.Add("efullname", "全部职员");
            else
                p.Add("efullname", pageParams["efullname"]);
            if (pageParams["kTypeid"] == null)
                p.Add("kfullname", "全部仓库");
            else
                p.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null)
                p.Add("pfullname", "全部商品");
            else
                p.Add("pfullname", pageParams["pfullname"]);
            Context["params"] = p;

            // Convert.ToDateTime gives DateTime.MinValue for a null value and throws for text it
            // cannot parse. ToShortDateString follows the current culture.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
                        
            // The four numeric parameters go through Convert.ToInt32, which gives 0 for null and
            // throws on non-numeric text. The ids and dlytype are passed on without conversion.
            Context["datasource"] = new BTypeQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"],
                pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]),
                Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt32(pageParams["filter"]), Convert.ToInt32(pageParams["leveal"]),
                Convert.ToInt32(pageParams["querytype"]), Convert.ToInt32(pageParams["reporttype"]));
        }
    }
}

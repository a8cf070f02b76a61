/*
 * Sets up the product in-and-out list from the conditions in pageParams. For the heading, each of
 * the unit, employee, warehouse and product ids gives an all label when it is null and the
 * matching full name otherwise. The dates are shown as short dates, and a ProductsQueryPagerSource
 * is built from the ids, the document types and the date range.
 */
using System;
using Carpa.Web;
using Carpa.Web.Script;


namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsInAndOutList : Page
	{
		public override void Initialize()
		{
			// The print permission is read before base.Initialize, and pageParams is read only
			// after it.
			Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsInAndOutReport, LimitAction.Print);
			
			base.Initialize();
			if(pageParams["bTypeid"] == null)
				Context["bTypeName"] = "全部单位";
			else
				Context["bTypeName"] = pageParams["bfullname"];
			
			if(pageParams["eTypeid"] == null)
				Context["eTypeName"] = "全部职员";
			else
				Context["eTypeName"] = pageParams["efullname"];


            if (pageParams["kTypeid"] == null)
                Context["kTypeName"] = "全部仓库";
            else
                Context["kTypeName"] = pageParams["kfullname"];

			if(pageParams["pTypeid"] == null)
				Context["pTypeName"] = "全部商品";
			else
				Context["pTypeName"] = pageParams["pfullname"];
			
			Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
			Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
			
			// lookCostPrice tells the page whether the user may see cost prices.
			Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString,
                    						pageParams["pTypeid"], 
                    						pageParams["bTypeid"], 
											pageParams["eTypeid"],
                                            pageParams["kTypeid"], 
                    						pageParams["dlytype"], 
                    						Convert.ToDateTime(pageParams["StartDate"]), 
                    						Convert.ToDateTime(pageParams["EndDate"]), 
											0, 
                                            0, 
                                            0, 
                                            1,  0);
		}
	}
	
}

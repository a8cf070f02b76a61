/*
 * Prepares a product report page whose filters arrive as page parameters. It checks the view
 * right, records the print, detail, month-compare and cost-price rights, and echoes the filters
 * with display names into Context["params"]. It also builds a ProductsQueryPagerSource from the
 * same values, with 0 in the last argument. Two web methods serve later page calls: CheckUserPower
 * repeats the detail-report right check, and CheckProperty reruns the query for posted filters to
 * decide whether a two-feature table can be shown.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsIn : Page
	{
		public override void Initialize()
		{
			// The view check runs before base.Initialize, ahead of all other page setup.
			UserLimitPower.CheckLoginUserPower(LimitName.ProductsInReport,LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsInReport, LimitAction.Print);
            Context["detailReport"]=UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["monthCompareReport"] = UserLimitPower.GetLoginUserPower(LimitName.MonthCompareReport, LimitAction.View);
            base.Initialize();
			Context["Op_IsShow"] = ProductController.SupportOp(ProductOp.MultUnits);
			Context["isT5"] = ProductController.SupportOp(ProductOp.EShopOp);
			HashObject objParam = new HashObject();
			// objParam returns the raw filter values to the page under the same keys. The typed
			// conversions for the pager source are done separately below.
			objParam.Add("mode", pageParams["mode"]);
			objParam.Add("dlytype", pageParams["dlytype"]);
			objParam.Add("pTypeid", pageParams["pTypeid"]);
			objParam.Add("eTypeid", pageParams["eTypeid"]);
			objParam.Add("kTypeid", pageParams["kTypeid"]);
			objParam.Add("bTypeid", pageParams["bTypeid"]);

			objParam.Add("StartDate", pageParams["StartDate"]);
			objParam.Add("EndDate", pageParams["EndDate"]);

			objParam.Add("filter", pageParams["filter"]);
			objParam.Add("leveal", pageParams["leveal"]);
			objParam.Add("querytype", pageParams["querytype"]);
			objParam.Add("reporttype", pageParams["reporttype"]);

			// When no unit, employee or warehouse id is given, a fixed all-items label replaces
			// the display name. The product label is always the fixed one, whatever pTypeid holds.
			if (pageParams["bTypeid"] == null)
				objParam.Add("bfullname", "全部单位");
			else
				objParam.Add("bfullname", pageParams["bfullname"]);

			if (pageParams["eTypeid"] == null)
				objParam.Add("efullname", "全部职员");
			else
				objParam.Add("efullname", pageParams["efullname"]);

			if (pageParams["kTypeid"] == null)
				objParam.Add("kfullname", "全部仓库");
			else
				objParam.Add("kfullname", pageParams["kfullname"]);

			objParam.Add("pfullname", "全部商品");
			Context["propEnabled"] = AppUtils.PTypePropInfos.GetPropEnabled();

			Context["params"] = objParam;
			// Convert.ToDateTime turns a null date into DateTime.MinValue instead of throwing, and
			// Convert.ToInt32 turns a null number into 0.
			Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
			Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();

            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute); ;
			// CheckProperty passes eshopId in the last position of this constructor; here it is
			// fixed at 0.
			Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString
								, pageParams["pTypeid"]
								, pageParams["bTypeid"]
								, pageParams["eTypeid"]
								, pageParams["kTypeid"]
								, pageParams["dlytype"]
                                , Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"])
                                , Convert.ToInt32(pageParams["filter"])
                                , Convert.ToInt32(pageParams["leveal"])
                                , Convert.ToInt32(pageParams["querytype"])
                                , Convert.ToInt32(pageParams["reporttype"])
								, 0
								);
            string title1DShow = AppUtils.GetSysData("customfeature1", "颜色");
            string title2DShow = AppUtils.GetSysData("customfeature2", "尺码");
            // The two feature labels are joined, so the fallbacks give "颜色尺码". CheckProperty reads
            // the same pair for its messages.
            Context["title2DShow"] = title1DShow + title2DShow;
		}

        [WebMethod]
        public void CheckUserPower() {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }

        [WebMethod]
        public IHashObject CheckProperty(ProductsQueryParams pare) {
            string title1DShow = AppUtils.GetSysData("customfeature1", "颜色");
            string title2DShow = AppUtils.GetSysData("customfeature2", "尺码");
             // Builds a pager source from the posted filters only to read its QueryData table at
             // once.
             DataTable dt =new ProductsQueryPagerSource(AppUtils.ConnectionString
                                , pare.pTypeId
                                , pare.bTypeId
                                , pare.eTypeId
                                , pare.kTypeId
                                , pare.dlyType
                                , pare.startDate
                                , pare.endDate
                                , pare.filter
                                , pare.leveal
                                , pare.queryType
                                , pare.reportType
                                , pare.eshopId
                                ).QueryData;
             // These defaults are returned, together with the datasource, when no row has sonnum
             // above 0. In that case the message says the feature properties are missing.
             IHashObject returnObj = new HashObject();
            returnObj["result"] = false;
            returnObj["feature"] = false;
            returnObj["message"] = string.Format("没有填写{0}{1}属性，不能查看{0}{1}表", title1DShow, title2DShow);
            // feature becomes true if any row has both feature texts. A DBNull prints as an empty
            // string and counts as missing. The message keeps its default text even when feature
            // is true.
            foreach (DataRow row in dt.Rows) {
                //检查是否存在自类
                if (Convert.ToInt32(row["sonnum"]) > 0) {
                    // The first row with sonnum above 0 ends the method with result true and the
                    // parent-category message, and no datasource is attached.
                    returnObj["result"] = true;
                    returnObj["message"] = string.Format("该分类下面存在父类商品，请进入商品末级{0}{1}层查询{0}{1}表。", title1DShow, title2DShow);
                    return returnObj;
                }

                if (!string.IsNullOrEmpty(row["feature2"].ToString()) && !string.IsNullOrEmpty(row["feature1"].ToString())) {
                    returnObj["feature"] = true;
                }
            }
            returnObj["datasource"] = DbHelper.DataTableToObjectList(dt);
            return returnObj;
        }
	}
}

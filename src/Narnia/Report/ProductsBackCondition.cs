/*
 * Prepares the query conditions for the product in-and-out report and handles two small client
 * calls. Initialize chooses the date range from the saved-date setting and fills a parameter set
 * with report type 4, document types 0 to 3 and no unit, employee, warehouse or product selected.
 * saveStatus stores the client's settings, and JudgeStockIsForbid reports whether warehouse data
 * is limited for the user.
 */
using System;
using System.Web;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Validation;
using Narnia.Common;
using Narnia.Assistant;
using Narnia.BaseInfo;

namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsBackCondition : Page
	{
		public override void Initialize()
		{
			base.Initialize();
			using(DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				DateSysDataHelper dateSysDataHelper = new DateSysDataHelper(dbHelper);
				Context["checked"] = dateSysDataHelper.ifAutoSaveDate();
				
				IHashObject param = new HashObject();
				string mode = Request.QueryString["mode"];
				param.Add("mode", mode);
				param.Add("reporttype", 4);
				// With the saved-date option on, the stored begin and end dates are reused;
				// otherwise the range is today and the six days before it, seven days in all.
				if((bool)Context["checked"])
				{
					param.Add("StartDate", DateTime.Parse(dateSysDataHelper.getBeginDate()).ToString("yyyy-MM-dd"));
					param.Add("EndDate", DateTime.Parse(dateSysDataHelper.getEndDate()).ToString("yyyy-MM-dd"));
				}
				else
				{
					param.Add("StartDate", DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd"));
					param.Add("EndDate", DateTime.Now.ToString("yyyy-MM-dd"));
				}
				int[] dlytype = new int[]{0, 1, 2, 3};
				param.Add("dlytype", dlytype);
				param.Add("pTypeid", null);
				param.Add("eTypeid", null);
				param.Add("kTypeid", null);
				param.Add("bTypeid", null);
				param.Add("saveDate", Context["checked"]);
				
				Context["params"] = param;
			}
		}
		
		[WebMethod]
		public void saveStatus(HashObject hashValue)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				DateSysDataHelper dateSysDataHelper = new DateSysDataHelper(dbHelper);
				dateSysDataHelper.saveStatus(hashValue);
			}
		}
		
		[WebMethod]
        public bool JudgeStockIsForbid()
        {
            BaseInfoLimitPower limit = new BaseInfoLimitPower();
            return limit.HaveLimitForbidden(BaseInfoType.Stock);
        }
	}
}

/*
 * Accepts an uploaded stock count Excel file for the automatic stock check page. SaveFile rejects
 * anything without an .xls extension. It then has ImportAutoCheckStockQtyHelper parse the sheet
 * and cache the rows in the pager data source named by pagerId, and it returns the warehouse of
 * the first row.
 */
using System;
using System.Data;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Validation;
using Narnia.Common;

namespace Narnia.Report
{
	[NeedLogin]
	public class AutoCheckStockQtyImport: DbPage
	{
		public override void Initialize()
		{
			base.Initialize();
			Context.AddValidationType(typeof(FileInfo));
			Context["pagerId"] = Request["pagerId"];
		}

		/// <summary>
		/// 保存要导入的文件信息
		/// </summary>
		[WebMethod]
		public HashObject SaveFile(FileInfo fileInfo)
		{
            // ToUpper makes the extension test case-insensitive, but .xlsx files are still
            // refused.
            if (System.IO.Path.GetExtension(fileInfo.loadfile.FileName).ToUpper() != ".XLS")
            {
                throw new Exception("文件必须是Excel格式！");
            }

			ImportAutoCheckStockQtyHelper helper = new ImportAutoCheckStockQtyHelper();
			IHashObjectList data = helper.GetExcelData(fileInfo, (AutoCheckStockQtyPagerDataSource)GetPagerDataSource(fileInfo.pagerId));

			HashObject newkTypeInfo = new HashObject();
			newkTypeInfo["ktypeid"] = data[0].GetValue<string>("ktypeid");
			newkTypeInfo["ktypename"] = data[0].GetValue<string>("ktypename");
			
			return newkTypeInfo;
		}
	}
}

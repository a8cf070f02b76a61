/*
 * Fills the labels and the popup width of the product list condition dialog from pageParams.
 * Report types 3 and 6 use product wording and other types use list wording, each with pfullname
 * in brackets.
 */
using System;
using Aspose.Excel;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsListCondition : Page
	{
		public override void Initialize()
		{
			base.Initialize();
			string mode = pageParams["mode"].ToString();
			int reporttype = Convert.ToUInt16(pageParams["reporttype"]);
			string pfullname = pageParams["pfullname"].ToString();


			if(reporttype == 3)
			{
				Context["radAll"] = "全部商品";
				Context["productName"] = "部分商品【" + pfullname + "】";
			}
			else if(reporttype == 6)
			{
				Context["radAll"] = "全部商品";
				Context["productName"] = "部分商品【" + pfullname + "】";
			}
			else
			{
				Context["radAll"] =  "全部列表";
				if (mode == "pbuy" || mode == "psale")
					Context["productName"] = "部分列表【" + pfullname + "】";
				else
					Context["productName"] = "部分列表【" + pfullname + "】";
			}
            // Integer division gives 70 pixels for each full 10 characters, with a floor of 250,
            // so a 25-character name gives 250 and a 40-character one gives 280.
            int width = pfullname.Length / 10 * 70;
            Context["width"] = width > 250 ? width : 250;//调整弹出框的大小
		}
	}
}

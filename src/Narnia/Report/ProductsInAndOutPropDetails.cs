/*
 * Shows purchase and purchase-return detail rows for one product. It titles the page with the
 * product's code and name, loads the product's property info into the context, and runs the
 * details query over the posted filters and date range.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Carpa.Data;
using Carpa.Web;
namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsInAndOutPropDetails : Page
	{
		public override void Initialize() {
			base.Initialize();
			Context["title"] = "商品进货退货明细 - [编号:" + AppUtils.FetchValue<string>(pageParams, "pusercode")
			+ " 名称:" + AppUtils.FetchValue<string>(pageParams, "pfullname") + "]";
				//添加product信息至上下文
			AppUtils.PreparePTypePropInfosContext(Context, AppUtils.FetchValue<ulong>(pageParams, "pTypeid"));
			ProductsDetailsQuery myproductsQuery = new ProductsDetailsQuery();
			// Malformed date or querytype text throws before the query runs, while a null converts
			// to DateTime.MinValue or 0.
			Context["datasource"] =	myproductsQuery.ProductsQuery(pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"],
				pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), 
				Convert.ToInt32(pageParams["querytype"]));
		}
	}
}

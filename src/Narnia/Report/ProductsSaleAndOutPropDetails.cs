/*
 * Shows sales and sales-return detail rows for one product in the same steps as the purchase
 * detail page: a title from code and name, the product's property info in the context, then the
 * details query over the posted filters and dates.
 */
using System;
using System.Web;
using Carpa.Data;
using Carpa.Web.Script;
namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsSaleAndOutPropDetails : Page
	{
        public override void Initialize()
        {
            base.Initialize();
           Context["title"] = "商品销售退货明细 - [编号:" + AppUtils.FetchValue<string>(pageParams, "pusercode")
			+ " 名称:" + AppUtils.FetchValue<string>(pageParams, "pfullname") + "]";
				//添加product信息至上下文
			AppUtils.PreparePTypePropInfosContext(Context, AppUtils.FetchValue<ulong>(pageParams, "pTypeid"));
			// pTypeid goes in as a ulong for the property info and as the raw parameter to the
			// query.
			ProductsDetailsQuery myproductsQuery = new ProductsDetailsQuery();
			Context["datasource"] =	myproductsQuery.ProductsQuery(pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"],
     pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]),Convert.ToInt32(pageParams["querytype"]));
        }
	}
}

/*
 * Sets up the product purchase-detail page. It builds the title from the product's code and name
 * and prepares property info for the product. It then takes its data source from
 * ProductsDetailsQuery, using the passed unit, employee, stock and document-type filters, the date
 * range and the query type.
 */
namespace Narnia.Report
{
    using AppExt;

    using Carpa.Web;
    using Carpa.Web.Script;
    using System;

    using Assistant;

    [NeedLogin]
    public class ProductsInPropDetails : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            base.Context["title"] = "商品进货明细 - [编号:" + AppUtils.FetchValue<string>(pageParams, "pusercode") +
                " 名称:" + AppUtils.FetchValue<string>(pageParams, "pfullname") + "]";
            // The product id is fetched as ulong for the property context, while the query below
            // receives the raw page parameter.
            AppUtils.PreparePTypePropInfosContext(base.Context, AppUtils.FetchValue<ulong>(pageParams, "pTypeid"));
            var queryer = new ProductsDetailsQuery();
            base.Context["datasource"] = queryer.ProductsQuery(pageParams["pTypeid"], pageParams["bTypeid"],
                pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"],
                Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt32(pageParams["querytype"]));
        }
    }
}

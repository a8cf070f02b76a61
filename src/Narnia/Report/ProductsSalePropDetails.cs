/*
 * Prepares the product sales detail page. The title shows the product code and name, and the
 * product's property info is put into the context. ProductsDetailsQuery builds the data source
 * from the filters in pageParams.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    /// <summary>
    /// 商品销售属性明细查询.
    /// </summary>   
    [NeedLogin]
    public class ProductsSalePropDetails : Page
    {
        //页面初始化
        public override void Initialize()
        {
            base.Initialize();

            //设置模块标题
            Context["title"] = "商品销售明细 - [编号:" + AppUtils.FetchValue<string>(pageParams,"pusercode") + " 名称:" + AppUtils.FetchValue<string>(pageParams, "pfullname") + "]";
            AppUtils.PreparePTypePropInfosContext(Context, AppUtils.FetchValue<ulong>(pageParams, "pTypeid"));
            
            ProductsDetailsQuery query = new ProductsDetailsQuery ();
            // Both dates and the query type are converted here, so a malformed value throws before
            // the query is built.
            Context["datasource"] = query.ProductsQuery(pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"],
                Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt32(pageParams["querytype"]));
        }

    }

}

/*
 * Sales detail report page: it copies the four type-id filters, the date range and two display
 * names from the page parameters into a params object for the page. It also builds a paging data
 * source that queries with the same filters.
 */
using System;

using Carpa.Web.Script;
using Narnia.Bill;
namespace Narnia.Report
{
    public class ETypeSaleDetails : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            IHashObject dic = new HashObject();
            dic.Add("pTypeid", pageParams["pTypeid"]);
            dic.Add("bTypeid", pageParams["bTypeid"]);
            dic.Add("eTypeid", pageParams["eTypeid"]);
            dic.Add("kTypeid", pageParams["kTypeid"]);

            // The page copy gets the dates as yyyy-MM-dd strings, while the data source below gets
            // the DateTime values.
            dic.Add("startdate", Convert.ToDateTime(pageParams["startdate"]).ToString("yyyy-MM-dd"));
            dic.Add("enddate", Convert.ToDateTime(pageParams["enddate"]).ToString("yyyy-MM-dd"));

            dic.Add("efullname", pageParams["efullname"]);
            dic.Add("bfullname", pageParams["bfullname"]);

            Context["params"] = dic;

            Context["datasource"] = new ProductsSaleQueryDetailPagerSource(AppUtils.ConnectionString, 
                pageParams["pTypeid"],
                pageParams["bTypeid"],
                pageParams["eTypeid"],
                pageParams["kTypeid"],
                Convert.ToDateTime(pageParams["startdate"]),
                Convert.ToDateTime(pageParams["enddate"]), true, true);
        }
    }

}

/*
 * Builds a sale detail report page from page parameters. It echoes the four type ids and the start
 * and end dates, formatted yyyy-MM-dd, into Context, and gives the same ids with the parsed dates
 * to a ProductsSaleQueryDetailPagerSource as its datasource.
 */
using System;
using Carpa.Web.Script;
namespace Narnia.Report
{
    public class KTypeSaleDetails: Page
    {
        public override void Initialize()
        {
            base.Initialize();

            IHashObject param = new HashObject();
            param.Add("pTypeid", pageParams["pTypeid"]);
            param.Add("bTypeid", pageParams["bTypeid"]);
            param.Add("eTypeid", pageParams["eTypeid"]);
            param.Add("kTypeid", pageParams["kTypeid"]);
            // Convert.ToDateTime turns a null parameter into DateTime.MinValue; unparsable text
            // throws.
            param.Add("startdate", Convert.ToDateTime(pageParams["startdate"]).ToString("yyyy-MM-dd"));
            param.Add("enddate", Convert.ToDateTime(pageParams["enddate"]).ToString("yyyy-MM-dd"));

            Context["params"] = param;

            Context["datasource"] = new ProductsSaleQueryDetailPagerSource(AppUtils.ConnectionString,
                pageParams["pTypeid"],
                pageParams["bTypeid"],
                pageParams["eTypeid"],
                pageParams["kTypeid"],
                Convert.ToDateTime(pageParams["startdate"]),
                Convert.ToDateTime(pageParams["enddate"]),
                true, true);

        }
    }
}

/*
 * Paged data source for the opening consignment grid. queryParams, of the serializable parma type,
 * carries the filters between requests, and DoQuery hands them to IniCommissionHelper on the
 * pager's DbHelper.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Controls;
using Carpa.Web;

namespace Narnia.IniPeriod
{
    [Serializable]
    public class parma
    {
        public string btypeid;
        public string initype;

        /// <summary>
        /// A parid of "0" means the root of the product tree and a showtype of "0" means no
        /// quantity filter; btypeid stays null unless it is set.
        /// </summary>
        public string parid = "0";
        public string showtype = "0";
    }

    [Serializable]
    public class IniCommissionDataSource : DbPagerDataSource<parma>
    {
        public IniCommissionDataSource(string type)
            : base(AppUtils.ConnectionString)
        {
            // Fixes the type filter for the lifetime of the data source.
            queryParams.initype = type;
        }

        /// <summary>
        /// qty, costtotal and taxtotal are registered as the summed columns of the grid.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("qty");
            items.Add("costtotal");
            items.Add("taxtotal");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            IniCommissionHelper helper = new IniCommissionHelper(dbHelper);

            return helper.QueryInitGoods(queryParams);
        }
    }
}

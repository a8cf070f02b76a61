/*
 * Loads the price choices for one product and unit into the view's dataSource, using a price
 * helper that shares this page's DbHelper.
 */
using System;
using Carpa.Web.Script;
using NarniaUtils;
using Narnia.Assistant;
using System.Web;
using Carpa.Web.Ajax;

namespace Narnia.Selector
{
	[NeedLogin]
    public class PTypePriceSelector : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            ulong ptypeid = DbHelper.ParseCuid(Request["PTypeId"]);
            // A missing UCode converts to 0, which takes the non-base-unit path in ReadPrices.
            int ucode = Convert.ToInt32(Request["UCode"]);
			ulong ktypeid = DbHelper.ParseCuid(Request["KTypeId"]);
            PTypePriceSelectorHelper helper = Common.DbHelperConsumer.Create<PTypePriceSelectorHelper>(DbHelper);

            Context["dataSource"] = helper.ReadPrices(ptypeid, ucode, ktypeid);
        }
    }
}

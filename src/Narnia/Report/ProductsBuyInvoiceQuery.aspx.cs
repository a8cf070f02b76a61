/*
 * Sets up the purchase invoice query page. After the permission checks it reads btypeid, the date
 * range, ptypeid, invoiceflag and materialadd from pageParams, echoes them into the page context
 * and builds a ProductsBuyInvoiceQueryPagerSource from them.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsBuyInvoiceQuery : DbPage
    {
        #region Overrides of Page

        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsBuyInvoiceQuery, LimitAction.View); 
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsBuyInvoiceQuery, LimitAction.Print); 
            base.Initialize();

            

            // redold and vchtype are fixed at -1 and 0 and go straight to the data source; nothing
            // on this page changes them.
            short redold = -1;
            short vchtype = 0;
            
            // The context gets 0 when btypeid is absent and the raw value otherwise. The typed
            // btypeid for the pager source is fetched separately on the next line.
            Context["btypeid"] = pageParams["btypeid"] == null ? 0 :pageParams["btypeid"];
            ulong btypeid = AppUtils.FetchValue<ulong>(pageParams,"btypeid");
            DateTime beginDate = AppUtils.FetchValue<DateTime>(pageParams,"begin");
            DateTime endDate = AppUtils.FetchValue<DateTime>(pageParams,"end");
            string ptypeid = AppUtils.FetchValue<string>(pageParams, "ptypeid");
            short invoiceflag=AppUtils.FetchValue<short>(pageParams,"invoiceflag");
            short materialadd = AppUtils.FetchValue<short>(pageParams, "materialadd");
            
            Context["invoiceflag"] = invoiceflag;
            Context["begin"] = beginDate.ToShortDateString();
            Context["end"] = endDate.ToShortDateString();

            Context["bfullname"] = pageParams["bfullname"];
            Context["ptypeid"] = ptypeid;
            Context["materialadd"] = materialadd;
            Context["datasource"] = new ProductsBuyInvoiceQueryPagerSource(AppUtils.ConnectionString,btypeid,beginDate,endDate,invoiceflag,redold,vchtype);
        }
        #endregion
    }
}

/*
 * Backs a login-protected page that lists the current profile's promotion bills. Initialize puts a
 * DbPagerDataSource subclass into Context["datasource"]. That source's DoQuery then runs one
 * select, filtered by profile id, which returns each bill header with the names of its customer,
 * its stock and the employees recorded for input, audit, stop, unaudit and unstop.
 */
using System;
using System.Linq;
using System.Data;
using Carpa;
using Carpa.Data.DAF;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Widgets;

namespace Narnia.Assistant.Promotion
{
    [NeedLogin()]
    public class PromotionBillSelector : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // A new source is made on each page initialisation and holds the application's
            // connection string; the query itself runs later in DoQuery, on the DbHelper handed to
            // it.
            this.Context["datasource"] = new PromotionBillSelectorPagerSource(AppUtils.ConnectionString);
        }
    }

    [Serializable()]
    public class PromotionBillSelectorPagerSource : DbPagerDataSource
    {
        public PromotionBillSelectorPagerSource(string connectionString)
            : base(connectionString)
        {

        }

        protected override DataTable DoQuery(Carpa.Web.Script.DbHelper dbHelper)
        {
            // @profileid limits promondx and also every joined table except promodly, because each
            // of those joins matches on profileid as well as id.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Every join is a left join, so a bill with no customer, stock or employee still
            // appears, with null names. promodly adds one row per detail line; distinct folds
            // these back to one row per bill, since no promodly column is selected.
            string templateSql = string.Format(
                @"select distinct a.billdate,a.number,e1.fullname as efullname,a.billname,k.fullname as kfullname,b.fullname as bfullname,
	                                             a.promostartdate,a.promoenddate,
	                                             a.promocyc,promocount,a.audittime,a.unaudittime,a.stoptime,unstoptime,summary,    
	                                             a.etypeid,a.AuditNo,a.inputno,a.StopNo,a.UnAuditNo,a.UnStopNo, 
                                                 e2.fullname as inputname,e3.fullname as auditname,e4.fullname as stopname,e5.fullname as unauditname,
                                                 e6.fullname as unstopname,status from promondx a 	                                   
	                                             left join btype b on a.btypeid = b.id and a.profileid = b.profileid
	                                             left join stock k on a.ktypeid = k.id  and a.profileid = k.profileid
                                                 left join promodly p on a.vchcode = p.vchcode
                                                 left join  employee e1 on a.etypeid = e1.id and a.profileid = e1.profileid  
	                                             left join employee e2 on a.inputno = e2.id and a.profileid = e2.profileid  
                                                 left join employee e3 on a.AuditNo = e3.id and a.profileid = e3.profileid  
                                                 left join employee e4 on a.StopNo = e4.id and a.profileid = e4.profileid
                                                 left join employee e5 on a.UnAuditNo = e5.id and a.profileid = e5.profileid  
                                                 left join employee e6 on a.UnStopNo = e6.id and a.profileid = e6.profileid
                                                 where a.profileid = @profileid");
            // The result goes back as a DataTable using the aliases above, such as efullname,
            // kfullname, bfullname and inputname.
            return dbHelper.ExecuteSQL(templateSql);
        }
    }
}

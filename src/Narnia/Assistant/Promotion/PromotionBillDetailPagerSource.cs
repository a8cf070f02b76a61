/*
 * Builds the paged list of promotion bills with their product detail lines for the current
 * profile. The list is filtered by period overlap, customer, store, product class and status. The
 * constructor copies the filter values into the serializable queryParams. DoQuery, called by the
 * DbPagerDataSource base, turns them into SQL parameters and WHERE fragments, then runs one
 * statement ordered by the grid's current sort. DoQuery writes back into queryParams (orderStr,
 * and bTypeid or kTypeid when they equal "00000"), so those values stay changed on the data source
 * between page requests.
 */
using System;
using System.Web;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Assistant.Promotion
{
    [Serializable]
    public class PromotionBillDetailPagerSource : DbPagerDataSource<PromotionBillDetailParams>
    {
        /// <summary>
        /// A null bTypeid, pTypeid or kTypeid means no filter on that dimension. promoStatus 1 to 5
        /// picks a status filter, and any other value leaves status open.
        /// </summary>
        public PromotionBillDetailPagerSource(string connectionString, object bTypeid, object pTypeid, object kTypeid,
                                        int promoStatus,DateTime promoStartDate,DateTime promoEndDate)
            : base(connectionString)
        {
            queryParams = new PromotionBillDetailParams();
            queryParams.bTypeid = bTypeid;
            queryParams.pTypeid = pTypeid;
            queryParams.kTypeid = kTypeid;
            queryParams.promoStatus = promoStatus;
            queryParams.promoStartDate = promoStartDate;
            queryParams.promoEndDate = promoEndDate;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string statusSql = string.Empty, dateSql = string.Empty;
            // This is kept in queryParams and appended last, after every WHERE fragment, so the
            // ORDER BY follows the status condition.
            queryParams.orderStr = GetOrderClause();
            dbHelper.AddParameter("@promostartdate", queryParams.promoStartDate);
            dbHelper.AddParameter("@promoenddate", queryParams.promoEndDate);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Together the four OR branches keep any promotion whose period overlaps the requested
            // range. For a range of the 10th to the 20th, a promotion running 5th to 12th passes
            // the second branch, 15th to 25th the first, and 1st to 30th the third. The profile
            // check keeps rows to the logged-in account.
            string sql = string.Format(@" where  (promostartdate between @promostartdate and @promoenddate 
                                             or promoenddate between @promostartdate and @promoenddate or 
                                            (promostartdate <= @promostartdate and promoenddate >= @promoenddate) or 
                                             (promostartdate >= @promostartdate and promoenddate <= @promoenddate))  
                                            and a.profileid = @profileid",queryParams.promoStartDate,queryParams.promoEndDate,AppUtils.GetProfileId());
            if (queryParams.bTypeid != null)
            {
                int iLeng = 0;
                // Turning "00000" into an empty string makes the prefix length 0, so both sides of
                // the comparison below become empty strings and every joined customer passes.
                if (queryParams.bTypeid.ToString() == "00000") queryParams.bTypeid = "";
                iLeng = queryParams.bTypeid.ToString().Length;
                dbHelper.AddParameter("@btypeid", queryParams.bTypeid);
                dbHelper.AddParameter("@lBtypeID", iLeng);
                // The two codes are compared over the shorter of the selected length and the
                // customer's own code length, so a customer passes when one code is a prefix of
                // the other. With a selected code of 1234, both 12345678 and 12 match, and 1299
                // does not. Bills with btypeid 0 pass regardless.
                dateSql += " and (left(b.typeid,(case when length(b.typeid) >= @lBtypeID then @lBtypeID else length(b.typeid) end)) = left(@btypeid,(case when length(b.typeid) >= @lBtypeID then @lBtypeID else length(b.typeid) end)) or a.btypeid = 0) ";
            }
            if (queryParams.kTypeid != null)
            {
                int iLeng = 0;
                if (queryParams.kTypeid.ToString() == "00000") queryParams.kTypeid = "";
                iLeng = queryParams.kTypeid.ToString().Length;
                dbHelper.AddParameter("@ktypeid", queryParams.kTypeid);
                dbHelper.AddParameter("@lKtypeID", iLeng);
                // This applies the same prefix rule as the customer filter to the store code;
                // bills with ktypeid 0 pass regardless.
                dateSql += " and (left(k.typeid,(case when length(k.typeid) >= @lKtypeID then @lKtypeID else length(k.typeid) end)) = left(@ktypeid,(case when length(k.typeid) >= @lKtypeID then @lKtypeID else length(k.typeid) end)) or a.ktypeid = 0) ";
            }
            if (queryParams.pTypeid != null)
            {
                // This filters individual detail lines through detail.ptypecode. A bill appears
                // only with the lines that match, and not at all when none do, because detail is
                // inner-joined.
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeid.ToString()));
                dateSql += string.Format(" and detail.ptypecode like @ptypeid");
            }

            // Each case repeats the condition of the matching statusname label in the select
            // below, so filtering by a status returns exactly the rows shown with that label.
            // Cases 2, 3 and 4 split status 1 by comparing the period with today's date.
            switch (queryParams.promoStatus)
            {
                case 1:
                    statusSql = " and status = 0 ";
                    break;
                case 2:
                    statusSql = " and status = 1 and promostartdate > curdate() ";
                    break;
                case 3:
                    statusSql = " and status = 1 and curdate() between promostartdate and promoenddate";
                    break;
                case 4:
                    statusSql = " and status = 1 and promoenddate < curdate()";
                    break;
                case 5:
                    statusSql = " and status = 2";
                    break;
            }

            // Each row is one promotion detail line. The promondx header is joined to customer,
            // store and six employee rows (etypeid, inputno, AuditNo, StopNo, UnAuditNo,
            // UnStopNo), and statusname is derived from status and the dates. Inside detail, u
            // unions each product's base unit (ucode 1, from ptype) with its extra units from
            // unitprice, so the line unit's preprice comes back as oriprice.
            string selectSql  = string.Format(@"select  a.vchcode, a.billdate,a.number,e.fullname as efullname,a.billname,k.fullname as kfullname,
	                                                  b.fullname as bfullname, concat(cast(a.promostartdate as Char),'至',cast(a.promoenddate as char)) as promodate ,
                                                      concat(cast(a.promostarttime as Char),'至',cast(a.promoendtime as char)) as promotime,a.promocyc,promocount,
	                                                  a.audittime,a.stoptime,summary, a.etypeid,a.AuditNo,a.inputno,a.StopNo, 
                                                     e1.fullname as inputname,e2.fullname as auditname,e3.fullname as stopname,e4.fullname as unauditname,e5.fullname as unstopname, 	
                                                     (case when (status = 1 and promostartdate > curdate()) then '审核未执行' 
                                                     when (status = 0) then '未审核' 
                                                     when (status = 1 and curdate() between promostartdate and promoenddate) then '执行中'
                                                     when (status = 1 and promoenddate < curdate()) then '完成'		
                                                     when status=2 then '终止' end) 
                                                    as statusname,status ,detail.* from promondx a 	                                   
                                                    left join btype b on a.btypeid = b.id and a.profileid = b.profileid
                                                    left join stock k on a.ktypeid = k.id and a.profileid = k.profileid
                                                    left join promodly p on a.vchcode = p.vchcode and a.profileid = p.profileid
                                                    left join  employee e on a.etypeid = e.id and a.profileid = e.profileid
                                                    left join  employee e1 on a.inputno = e1.id and a.profileid = e1.profileid
                                                    left join  employee e2 on a.AuditNo = e2.id and a.profileid = e2.profileid
                                                    left join  employee e3 on a.StopNo = e3.id and a.profileid = e3.profileid
                                                    left join  employee e4 on a.UnAuditNo = e4.id and a.profileid = e4.profileid
                                                    left join  employee e5 on a.UnStopNo = e5.id and a.profileid = e5.profileid                                                                                                    
                                                    inner join 
		                                                (
                                                            select a.vchcode, p.id,p.typeid as ptypecode,p.usercode as pusercode, p.FullName as pfullname,p.Standard as pstandard,
                                                            p.Type as ptype,p.Area as parea,u.uname AS ptypeunit, u.preprice as oriprice, a.promoprice, p.comment, u.ucode 
                                                            from promodly a 
                                                            left join ptype p on a.ptypeid = p.id   
                                                             left join (select id as ptypeid, 1 ucode,unit1 as uname, 1 as urate,recprice,preprice
                                                                from ptype where  profileid=@profileid AND deleted=0 AND typeid<>'00000'
                                                                  union all
                                                                  select ptypeid, ucode,uname,urate,recprice ,preprice
                                                                    from unitprice where  profileid=@profileid 
                                                                    order by ucode) u on (a.ptypeid = u.ptypeid AND a.ucode=u.ucode) 
                                                            where   a.profileid = p.profileid and  a.profileid = @profileid
                                                         )detail  on a.vchcode = detail.vchcode and detail.id = p.ptypeid and detail.ucode = p.ucode ");

            // The base WHERE must come first, because the customer, store, product and status
            // fragments all start with "and".
            string Sql = selectSql + sql + dateSql + statusSql;
            return dbHelper.ExecuteSQL(Sql + queryParams.orderStr);
        }
    }
}

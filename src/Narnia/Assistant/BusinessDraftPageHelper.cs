/*
 * Builds, but does not run, the SQL that lists the current profile's draft vouchers (dlyndx rows
 * with draft = 1), joined to their voucher-type name and entering employee. Each optional filter
 * appends a condition and registers its parameter on the injected DbHelper. The caller therefore
 * has to execute the returned text on that same helper instance.
 */
using System;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.Assistant
{
    public class BusinessDraftPageHelper
    {
        private DbHelper dbHelper;
        public BusinessDraftPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// A vchtype of 0 and null strings mean "no filter". Users lacking the LookOthersBillDraft
        /// power only see drafts where they are the handling or the entering employee.
        /// </summary>
        public string QueryBusinessInfos(BusinessDraftQueryParams queryParams)
        {
            string sql =
                @"select n.vchcode,cast(n.date as char) date,n.number,n.inputno,e.fullname as inputfullname,
                                n.vchtype vchtype,n.summary,n.Comment,v.name as vchtypename,n.etypeid
                               from dlyndx n 
                                  left join vchtype v on n.vchtype=v.vchtype
                                  left join employee e on n.inputno=e.id
                               where n.draft = 1 and n.profileid=@profileid and v.profileid=@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            if (queryParams.vchtype != 0)
                sql += TextUtils.AppendCondSql(dbHelper, !String.IsNullOrEmpty(queryParams.vchtype.ToString()), "  and n.vchtype=@vchType ", queryParams.vchtype);
            if (queryParams.summary != null)
                sql += TextUtils.AppendCondSql(dbHelper, !String.IsNullOrEmpty(queryParams.summary), "  and n.summary like @summary ", AppUtils.GetLikeStr(queryParams.summary));

            sql += TextUtils.AppendCondSql(dbHelper, !String.IsNullOrEmpty(queryParams.begin.ToShortDateString()), "  and  n.date >= @begin ", queryParams.begin.ToShortDateString());
            sql += TextUtils.AppendCondSql(dbHelper, !String.IsNullOrEmpty(queryParams.end.ToShortDateString()), "  and n.date <= @end ", queryParams.end.ToShortDateString());

            if (queryParams.number != null)
                sql += TextUtils.AppendCondSql(dbHelper, !String.IsNullOrEmpty(queryParams.number), "  and n.number like @number ", AppUtils.GetLikeStr(queryParams.number));
            // Keeps drafts entered by non-deleted employees of this profile whose TypeId matches
            // the GetLeftLikeStr pattern; it reuses the @profileid parameter added above.
            if (queryParams.etypeid != null)
                sql += TextUtils.AppendCondSql(dbHelper, !String.IsNullOrEmpty(queryParams.etypeid), "   and n.inputno in (select id from employee where TypeId like @etypeid and deleted=0 and profileid=@profileid) ", AppUtils.GetLeftLikeStr(queryParams.etypeid));


            if (!UserLimitPower.GetLoginUserPower(LimitName.LookOthersBillDraft, LimitAction.ViewOrExecute))
            {
                sql += " and (n.etypeid=@loginuserid or n.inputno=@loginuserid) ";
                dbHelper.AddParameter("@loginuserid", AppUtils.GetLoginUserId());
            }


            // Newest date first; vchcode orders drafts that share a date.
            sql += " order by n.date desc, n.vchcode desc ";

            return sql;

        }
    }
}

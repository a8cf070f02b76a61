/*
 * A login-only page that exposes its caption query-string value, plus a serializable set of
 * product search fields that becomes SQL filter fragments. The two static builders register their
 * LIKE patterns on the caller's DbHelper and return text that starts with " and " and uses the
 * table alias a. The caller appends that text to a WHERE clause that already has a condition and
 * runs it on the same helper.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class PTypeBaseInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The caption is copied into the template context; it is null when the URL has no
            // caption.
            Context["caption"] = Request.QueryString["caption"];;
            
        }
    }

    [Serializable]
    public class PTypeBaseInfoQueryParams
    {
        public string fullname;
        public string usercode;
        public string unit1;
        public string standard;
        public string type;
        public string area;
        public string supplyinfo;
        public string comment;
        public string alermtype;

        /// <summary>
        /// Adds one "and a.column like" condition for each non-empty field among fullname,
        /// usercode, unit1, standard, type, area, supplyinfo and comment, each with an
        /// AppUtils.GetLikeStr pattern. A null object or all-empty fields give "", which means no
        /// extra filter.
        /// </summary>
        public static string GetQueryCondition(DbHelper dbHelper, PTypeBaseInfoQueryParams queryParams)
        {
            string cond = "";

            if (null == queryParams)
            {
                return cond;
            }

            if (!String.IsNullOrEmpty(queryParams.fullname))
            {
                dbHelper.AddParameter("@___fullname", AppUtils.GetLikeStr(queryParams.fullname));
                cond += String.Format(" and a.fullname like @___fullname ");
            }
            if (!String.IsNullOrEmpty(queryParams.usercode))
            {
                dbHelper.AddParameter("@___usercode", AppUtils.GetLikeStr(queryParams.usercode));
                cond += String.Format(" and a.usercode like @___usercode ");
            }
            if (!String.IsNullOrEmpty(queryParams.unit1))
            {
                dbHelper.AddParameter("@___unit1", AppUtils.GetLikeStr(queryParams.unit1));
                cond += String.Format(" and a.unit1 like @___unit1 ");
            }
            if (!String.IsNullOrEmpty(queryParams.standard))
            {
                dbHelper.AddParameter("@___standard", AppUtils.GetLikeStr(queryParams.standard));
                cond += String.Format(" and a.standard like @___standard ");
            }
            if (!String.IsNullOrEmpty(queryParams.type))
            {
                dbHelper.AddParameter("@___type", AppUtils.GetLikeStr(queryParams.type));
                cond += String.Format(" and a.type like @___type ");
            }
            if (!String.IsNullOrEmpty(queryParams.area))
            {
                dbHelper.AddParameter("@___area", AppUtils.GetLikeStr(queryParams.area));
                cond += String.Format(" and a.area like @___area ");
            }
            if (!String.IsNullOrEmpty(queryParams.supplyinfo))
            {
                dbHelper.AddParameter("@___supplyinfo", AppUtils.GetLikeStr(queryParams.supplyinfo));
                cond += String.Format(" and a.supplyinfo like @___supplyinfo ");
            }
            if (!String.IsNullOrEmpty(queryParams.comment))
            {
                dbHelper.AddParameter("@___comment", AppUtils.GetLikeStr(queryParams.comment));
                cond += String.Format(" and a.comment like @___comment ");
            }
            
            return cond;
        }


        /// <summary>
        /// Matches the fullname search text against five columns at once. IFNULL turns a null
        /// column into '' because CONCAT yields NULL when any argument is NULL, and that would drop
        /// the row from the LIKE. Example: fullname 'Bolt', type null and usercode 'B01'
        /// concatenate to 'BoltB01'. A match can span two adjoining columns.
        /// </summary>
        public static string GetQueryConditionJustFullName(DbHelper dbHelper, PTypeBaseInfoQueryParams queryParams)
        {
            string cond = "";

            if (null == queryParams)
            {
                return cond;
            }

            if (!String.IsNullOrEmpty(queryParams.fullname))
            {
                dbHelper.AddParameter("@___fullname", AppUtils.GetLikeStr(queryParams.fullname));
                cond += String.Format(" and CONCAT(ifnull(a.fullname,''),ifnull(a.type,''),ifnull(a.usercode,''),ifnull(a.standard,''),ifnull(a.comment,'')) like @___fullname ");
            }
            return cond;
        }
    }
}

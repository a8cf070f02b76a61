/*
 * Builds the SQL text for listing and counting non-draft business documents from dlyndx within a
 * date range, and registers the shared parameters on the injected DbHelper. Both public query
 * methods start from a template with a {0} slot. GetCondiSqlDetails fills that slot with a join on
 * a vchcode subquery when any line-level filter is set, and GetMasterCondiSql then appends
 * header-level AND clauses. A final string.Format with an empty string clears the slot if no
 * line-level join was added. Only SQL text is returned; its parameters live on the same DbHelper
 * instance.
 */
using System;
using System.Linq;
using Carpa.Common;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.Assistant
{
    public class BusinessPageHelper
    {
        /// <summary>
        /// The query methods register their parameters on this instance rather than returning them.
        /// </summary>
        private DbHelper dbHelper;
        public BusinessPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// Returns a lookup whose keys and values are each code in the comma list;
        /// GetCondiSqlDetails only checks key membership. A new object is built on every call.
        /// </summary>
        private HashObject VchList()
        {
            string str = "34,6,143,66,11,45,142,4,14,9,16,57,21,27,31,28,51,25,30,26,50,115,116,128,129,131,130,35,36,93,77,84,85,78";
            string[] srcs = str.Split(',');
            HashObject ho = new HashObject();
            foreach (string s in srcs)
            {
                ho.Add(s, s);
            }
            return ho;
        }
        /// <summary>
        /// Whitelists a comparison operator before it is placed into SQL text. Input is trimmed,
        /// and null, empty or any other text falls back to "=". For example " &gt;= " yields
        /// "&gt;=", while "like" yields "=".
        /// </summary>
        private static string GetSafeOperator(string op)
        {
            string[] allowed = { "=", ">", "<", ">=", "<=", "<>", "!=" };
            string trimmed = op == null ? string.Empty : op.Trim();
            return Array.IndexOf(allowed, trimmed) >= 0 ? trimmed : "=";
        }
        /// <summary>
        /// Replaces the {0} slot in sql with a join that keeps only documents having a detail row
        /// matching the product, account, detail comment, price or discount filters. If none of
        /// these is set, sql is left untouched with its slot still open. A pricetype or
        /// discounttype of "0" means that comparison is off.
        /// </summary>
        private void GetCondiSqlDetails(BusinessQueryParams queryParams,  ref string sql)
        {
            if (!string.IsNullOrEmpty(queryParams.ptypeid)
                || !string.IsNullOrEmpty(queryParams.atypeid)
                || !string.IsNullOrEmpty(queryParams.detailscomment)
                || queryParams.pricetype != "0"
                || queryParams.discounttype != "0")
            {
                string ss = string.Empty;
                string temp_sqlCondition = string.Empty;
                string temp_atype = string.Empty;
                HashObject vchcode_other_list=VchList();
                // A product filter becomes a join that restricts v.ptypeid to non-deleted ptype
                // rows of the profile whose typeid matches @ptypeid.
                temp_sqlCondition += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.ptypeid),
                            @" join (select id from ptype where typeid like @ptypeid and profileid=@profileid and deleted=0   ) p on v.ptypeid=p.id ", AppUtils.GetLeftLikeStr(queryParams.ptypeid));
                // An account filter becomes a join on dlya vchcodes with usedtype 0 in the date
                // range for the given account ids. It is also kept separately in temp_atype
                // because the dlya branch of the union reuses it without the product join.
                temp_atype = TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.atypeid),
                            @" join (select distinct vchcode from dlya where profileid=@profileid and usedtype = 0  and atypeid in
                   (" + AppUtils.GetATypeIds(dbHelper, queryParams.atypeid) + @") and date between @beginDate and @endDate  ) v1 on v.vchcode=v1.vchcode");
                temp_sqlCondition += temp_atype;

                temp_sqlCondition += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.detailscomment),
                    @" WHERE  v.comment like @detailscomment ", AppUtils.GetLikeStr( queryParams.detailscomment));

                // The same comment filter is added to the account-only condition without a value;
                // the parameter comes from the call just above.
                temp_atype += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.detailscomment),
                    @" WHERE  v.comment like @detailscomment ");
                // If no join or WHERE was produced, " where 1=1 " is substituted so the " and ..."
                // clauses appended below still form valid SQL. If only a join was produced, those
                // clauses extend that join's ON condition instead.
                if (temp_sqlCondition.Trim() == "")
                {
                    temp_sqlCondition = " where 1=1 ";
                }
                if (ss.Trim() == "")
                {
                    ss = " where 1=1 ";
                }
                if (temp_atype.Trim() == "")
                {
                    temp_atype = " where 1=1 ";
                }
                // The operator goes through GetSafeOperator, and ptypeprice is inserted as text.
                if (queryParams.pricetype != "0")
                {
                    temp_sqlCondition += string.Format(" and v.dpprice {0} {1}",
                        GetSafeOperator(queryParams.pricetype),
                        queryParams.ptypeprice);
                }
                // This copy is taken before the discount clause is added, and dpprice is renamed
                // to price in it. The dlyother queries use it, so they never carry the discount
                // filter.
                ss = temp_sqlCondition.Replace("dpprice", "price");
                if (queryParams.discounttype != "0")
                {
                    // The discount is compared with discountprice divided by 100 and applies only
                    // to the dlybuy and dlysale queries.
                    temp_sqlCondition += string.Format(" and v.discount {0} {1}",
                        GetSafeOperator(queryParams.discounttype),
                        queryParams.discountprice / 100);
                }
                // With no document type chosen, the vchcodes of the line tables are unioned. With
                // a discount filter only dlybuy and dlysale are searched, because the other
                // condition copies lack that clause.
                if (string.IsNullOrEmpty(queryParams.vchtype))
                {
                    if (queryParams.discounttype != "0")
                    {
                        ss = string.Format(@"select vchcode from ( select distinct v.vchcode from dlybuy v
                                       {0}
                                     and v.profileid=@profileid and v.date between @beginDate and @endDate
                                     union
                                      select distinct v.vchcode from dlysale v
                                       {0} 
                                       and v.profileid=@profileid and v.date between @beginDate and @endDate
                                    ) k", temp_sqlCondition);
                    }
                    else
                    {
                        // dlya joins the union only when an account is given, no product is given
                        // and the price filter is off. It is queried through temp_atype, which has
                        // neither the product join nor the price clause.
                        if ((vchcode_other_list.ContainsKey(queryParams.vchtype) || queryParams.vchtype == "") && 
                            (queryParams.atypeid != "" && string.IsNullOrEmpty(queryParams.ptypeid))
                            && queryParams.pricetype == "0" )
                        {
                            ss = string.Format(@"select vchcode from ( select distinct v.vchcode from dlybuy v
                                       {0}
                                      and v.profileid=@profileid and v.date between @beginDate and @endDate
                                      union
                                      select distinct v.vchcode from dlysale v
                                      {0}
                                      and v.profileid=@profileid and v.date between @beginDate and @endDate
                                      union 
                                      select distinct v.vchcode from dlyother v
                                      {1} 
                                      and v.profileid=@profileid and v.date between @beginDate and @endDate
                                      union
                                      select distinct v.vchcode from dlya v
                                      {2}
                                      and v.profileid=@profileid and v.vchtype in(16,9,14,57,21,36,35,93,77,4,66,84,85,78,115,116,128,129,131,130,41,112) and v.date between @beginDate and @endDate
                                      ) k", temp_sqlCondition, ss, temp_atype);
                        }
                        else
                        {
                            ss = string.Format(@"select vchcode from ( select distinct v.vchcode from dlybuy v
                                       {0}
                                       and v.profileid=@profileid and v.date between @beginDate and @endDate
                                      union
                                      select distinct v.vchcode from dlysale v
                                      {0}
                                       and v.profileid=@profileid and v.date between @beginDate and @endDate
                                      union 
                                      select distinct v.vchcode from dlyother v
                                      {1} 
                                        and v.profileid=@profileid and v.date between @beginDate and @endDate
                                      ) k", temp_sqlCondition, ss);
                        }
                    }
                }
                else if (queryParams.vchtype == "34" || queryParams.vchtype == "6")
                {
                    // A chosen type narrows the search. Types 34 and 6 go to dlybuy, 11 and 45 go
                    // to dlysale, and any other type goes to dlyother plus the listed dlya types.
                    ss = string.Format(@"select distinct v.vchcode from dlybuy v {0} and v.profileid=@profileid and v.date between @beginDate and @endDate ", temp_sqlCondition);
                }
                else if (queryParams.vchtype == "11" || queryParams.vchtype == "45")
                {
                    ss = string.Format(@"select distinct v.vchcode from dlysale v {0} and v.profileid=@profileid and v.date between @beginDate and @endDate ", temp_sqlCondition);
                }
                else
                {
                    // The dlyother part uses the price-renamed copy in ss, and the dlya part uses
                    // the account-only condition.
                    ss = string.Format(@"select distinct v.vchcode from dlyother v {0}  and v.profileid=@profileid and v.date between @beginDate and @endDate 
                                                                 union
                                                              select distinct v.vchcode from dlya v
                                                              {1}  and v.profileid=@profileid and v.vchtype in(16,9,14,57,21,36,35,93,77,4,66,84,85,78,115,116,128,129,131,130,41,112) and v.date between @beginDate and @endDate", ss, temp_atype);
                }
              
                // Wraps the vchcode set as a derived table joined to dlyndx by vchcode, so
                // documents without a matching detail row drop out.
                ss = " join (" + ss + @") t1 on n.vchcode=t1.vchcode ";
                // Fills the template's {0}. The template must hold no other brace placeholders, or
                // Format throws.
                sql = string.Format(sql, ss);
            }
        }
        /// <summary>
        /// Appends header-level AND clauses, so sql must already end inside a WHERE clause. Each
        /// fragment is paired with a flag that is true only when its input is set. A redwordType
        /// other than 0 keeps only rows with redold 0. A dlyType of 0 adds nothing, 1 keeps dlytype
        /// 0, and any other value keeps dlytype 1; for example, 2 appends " and dlytype = 1 ".
        /// </summary>
        public void GetMasterCondiSql(BusinessQueryParams queryParams, ref string sql)
        {           
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.vchCode),
               @" and n.number like @number ", AppUtils.GetLikeStr(queryParams.vchCode));
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.comment),
                @" and n.comment like @comment ", AppUtils.GetLikeStr(queryParams.comment));
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.vchtype),
               @"  and n.vchtype=@vchType ", queryParams.vchtype);
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.etypeid),
               @"   and n.etypeid in (select id from employee where TypeId like @etypeid and deleted=0 and profileid=@profileid) ", AppUtils.GetLeftLikeStr(queryParams.etypeid));
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.btypeid),
               @"  and n.btypeid in (select id from btype where TypeId like @typeid and deleted=0 and profileid=@profileid) ", AppUtils.GetLeftLikeStr(queryParams.btypeid));
            // A stock matches when it equals either of the document's two stock ids.
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.stockid),
               @"  and (n.ktypeid=@ktypeid or n.ktypeid2=@ktypeid)  ", queryParams.stockid);
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(queryParams.summary),
                 @"  and n.summary like @summary ", AppUtils.GetLikeStr(queryParams.summary));
            sql += TextUtils.AppendCondSql(dbHelper, queryParams.redwordType != 0,
                @"   and n.redold=0   ");
            string dlytypesql =  queryParams.dlyType == 0 ? string.Empty : queryParams.dlyType == 1 ? " and dlytype = 0 " : " and dlytype = 1 ";
            sql += TextUtils.AppendCondSql(dbHelper, !string.IsNullOrEmpty(dlytypesql),
               dlytypesql);
            
        }
        /// <summary>
        /// Returns the listing SQL, newest first by date and then by vchcode. The order by is
        /// appended only after both condition helpers have run, because their clauses must come
        /// before it.
        /// </summary>
        public string QueryBusinessInfos(BusinessQueryParams queryParams)
        {
            string temp_sql = string.Empty;
            // total is signed: with total 100, customerFreightFee 10 and mallfee 5 it is 105, or
            // -105 when redword is 1. The {0} slot sits between the joins and the WHERE so the
            // detail join can go there.
            string sql =
                    @"select n.vchcode,cast(n.date as char) date,n.number,v.name vchtype,n.redword,n.redold,n.dlytype,
                    n.vchtype vchtypeid,n.summary,n.Comment,e.fullname efullname,n.inputno,n.etypeid,
                    e2.fullname as inputfullname, e3.fullname as postfullname,
                    if(n.redword=1,-(n.total+n.customerFreightFee -n.mallfee),n.total+n.customerFreightFee -n.mallfee) total   
                  from dlyndx n 
                    left join employee e on n.etypeid = e.id and e.profileid=@profileid
                    left join employee e2 on n.inputno = e2.id and e2.profileid=@profileid
                    left join employee e3 on n.postno = e3.id and e3.profileid=@profileid
                    join vchtype v on v.vchtype = n.vchtype and n.profileid = @profileid and v.profileid = @profileid
                    {0}
                  where n.draft=0 and n.date between @beginDate and @endDate ";
            GetCondiSqlDetails(queryParams, ref sql);
            GetMasterCondiSql(queryParams, ref sql);
            sql += " order by n.date desc,n.vchcode desc";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            // Dates are passed as short date strings, so their form follows the current culture.
            dbHelper.AddParameter("@beginDate", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@endDate", queryParams.endDate.ToShortDateString());
            // Clears the {0} slot when GetCondiSqlDetails did not fill it; otherwise the text has
            // no placeholder and stays unchanged.
            sql = string.Format(sql, temp_sql); 
            return sql;
        }
        /// <summary>
        /// Returns count SQL with the same filters and parameters, without ordering. A vchtype of
        /// "" drops the vchtype join and checks profileid in the WHERE instead, while null still
        /// takes the first template.
        /// </summary>
        public string QueryBusinessInfosCount(BusinessQueryParams queryParams)
        {
            string temp_sql = string.Empty;
            string sql = string.Empty;
            if (queryParams.vchtype != "")
            {
                sql =
                  @"select count(*) 
                                    from dlyndx n 
                                    join vchtype v on  v.vchtype = n.vchtype and n.profileid = @profileid and v.profileid = @profileid 
                                    left join employee e on e.id=n.etypeid
                                    left join employee e2 on e2.id=n.inputno
                                    {0}
                                    where n.draft=0 and n.date between @beginDate  and @endDate
                                ";
            }
            else
            {
                sql =
                     @"select count(*) 
                             from dlyndx n 
                                left join employee e on e.id=n.etypeid
                                left join employee e2 on e2.id=n.inputno
                            {0}
                             where n.draft=0 and n.date between @beginDate and @endDate
                                and n.profileid = @profileid";
            }
            GetCondiSqlDetails(queryParams, ref sql);
            GetMasterCondiSql(queryParams, ref sql);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@beginDate", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@endDate", queryParams.endDate.ToShortDateString());
            sql = string.Format(sql, temp_sql); 
            return sql;
        }    
    }
}

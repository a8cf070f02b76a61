/*
 * Builds and runs report queries that total voucher detail rows per btype over a date range,
 * either rolled up to one btype tree level or listed per leaf btype. Each public query method adds
 * named parameters to the DbHelper, asks GetVchType for the detail table and the vchtype code
 * list, adds optional ptype, employee and stock joins with typeid LIKE filters, then formats the
 * SQL text and runs it with the ORDER BY suffix that CheckOrderStr accepts. queryType 0 reads
 * dlybuy and passes the result through AppUtils.FormatCostPrice; queryType 1 reads dlysale and
 * returns the table as is.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Carpa.Web.Script;
namespace Narnia.Report
{
    public class BTypeQueryHelper
    {
        private DbHelper dbHelper;

        public BTypeQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;

        }

        /// <summary>
        /// Returns one row per btype at level queryParams.leveal, with the figures of its
        /// descendants rolled into it. The inner query groups detail rows by the first leveal*5
        /// characters of the btype typeid. The outer right join back to btype keeps every
        /// non-deleted, non-freight btype at that level, so btypes with no activity still appear
        /// with zeros and isnullflag -1. Example: with leveal 2, typeid 000010000300001 groups
        /// under prefix 0000100003 and lands on a level-2 btype whose typeid is exactly 0000100003.
        /// </summary>
        public DataTable BTypeQuery(BTypeInSaleQueryParams queryParams)
        {
            string typeWhere = string.Empty;
            string filter = string.Empty;
            string strsql = string.Empty;
            string dlyTable = string.Empty;
            string strfrom = string.Empty;
            // Dates are passed as short date strings in the current culture and compared with
            // a.date through BETWEEN, so both ends of the range are inclusive; @leveal sets the
            // prefix length leveal*5 used for grouping.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@leveal", queryParams.leveal);
            // Also sets dlyTable, which is formatted in as the FROM table, while the returned
            // comma list fills the vchtype IN (...) clause.
            string strvchtype = GetVchType(queryParams.queryType, queryParams.dlyType, ref dlyTable);
            // The ptype, employee and stock filters each add a join to strfrom and a condition to
            // typeWhere, and both end up inside the inner query, so they narrow the detail rows
            // before grouping.
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                typeWhere += " and p.typeid like @ptypeid ";
                strfrom += "  inner join ptype p on  a.ptypeid = p.id and a.profileid = p.profileid ";
            }
            // The btype filter goes into strsql instead, which is appended to the outer WHERE, so
            // it removes whole result rows rather than detail rows.
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                strsql += " and  b.typeid like @btypeid ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                typeWhere += " and e.typeid like @etypeid ";
                strfrom += "   inner join employee e on a.etypeid = e.id and a.profileid = e.profileid ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                typeWhere += " and k.typeid like @ktypeid ";
                strfrom += "   inner join stock k on a.ktypeid = k.id and a.profileid = k.profileid ";
            }
            // filter 1 keeps rows with a nonzero Qty, and filter 2 keeps rows where Qty is zero or
            // null; any other value adds nothing. Either test sits in the outer WHERE, after the
            // grouping.
            if (queryParams.filter == 1)
            {
                filter = " and Qty<>0 ";
            }
            if (queryParams.filter == 2)
            {
                filter = " and (Qty=0 or  Qty is null) ";
            }
            strsql += filter;
            // @dly carries queryType into the SQL. With 0, detail quantities and amounts keep
            // their sign; with 1 they are negated; vchtype 28 rows are negated in either mode.
            // btimes counts distinct vouchers with redword 0 minus distinct vouchers with redword
            // 1, so 5 and 1 give 4.
            dbHelper.AddParameter("@dly", queryParams.queryType);
            // Placeholders: {0} is the vchtype list, {1} the detail table, {2} the optional joins,
            // {3} the inner filters and {4} the outer btype and Qty filters. ifnull turns missing
            // aggregates into 0. In MySQL a division by zero yields NULL, so price, tpprice and
            // per also fall back to 0 when qty, inqty or outqty is 0. per is backqty/inqty*100 in
            // mode 0 and backqty/outqty*100 in mode 1; for example, backqty 5 over outqty 50 gives
            // per 10.
            string sql = string.Format(@"select b.usercode as busercode,b.id as id,sonnum,b.typeid as btypeid,ifnull(b.Person,'') as bperson,
                                                           ifnull(b.telandaddress,'') as btelandaddress, b.FullName as bfullname,ifnull(btimes,0) as btimes,
                                                           b.TaxNumber as btaxnumber,b.BankAndAcount as bbankandacount,	
                                                           b.area as barea,b.postcode as bpostcode,ifnull(taxtotal,0) as taxtotal, ifnull(tptotal/qty,0) as tpprice,
	                                                       ifnull(tptotal,0) as tptotal,  ifnull(qty,0) as qty ,ifnull(total/qty,0) as price,
                                                           ifnull(total,0) as total,ifnull(outqty,0) as outqty,ifnull(backqty,0) as backqty,   
                                                           ifnull(backtotal,0) as backtotal,  ifnull(outtotal,0) as outtotal,ifnull(inqty,0) as inqty,ifnull(intotal,0) as intotal,
	                                                       ifnull((case @dly when 0 then (backqty/inqty)*100 else (backqty/outqty)*100 end),0) as per, 
                                                           ifnull(presentqty,0) as presentqty, ifnull(isnullflag,-1) as isnullflag 
                                                    from (
	                                                        select distinct a.btypeid,count(a.btypeid) as pchildren ,left(b.typeid,@leveal*5) as typeid,
                                                                      count(distinct(case redword when 0 then vchcode end )) - count(distinct(case redword when 1 then vchcode end ))  as btimes,	                                                                    
                                                                      sum(case a.vchtype when  28 then  -a.qty else(case @dly when 0 then a.qty else -a.qty end) end) as qty,                                                                     
                                                                      sum(case a.vchtype when  28 then  -a.total else(case @dly when 0 then a.total else -a.total end) end) as total,
                                                                      sum(case a.vchtype when  28 then  -a.taxtotal else(case @dly when 0 then a.taxtotal else -a.taxtotal end) end) as taxtotal,                                                                 
                                                                      sum(case a.vchtype when  28 then  -a.tptotal else(case @dly when 0 then a.tptotal else -a.tptotal end) end) as tptotal, 
                                                                      sum(case when vchtype in (34) then a.qty 
                                                                             when vchtype in (28) then -a.qty 
                                                                             when vchtype in (143) and a.redword=0 and  a.qty>0 then a.qty     
                                                                             when vchtype in (143) and a.redword=1 and  a.qty<0 then a.qty                                                                     
                                                                             end) as inqty,
                                                                      sum(case when vchtype in (34) then a.tptotal 
                                                                                   when vchtype in (28) then -a.tptotal 
                                                                                   when vchtype in (143) and a.redword=0 and  a.qty>0 then a.tptotal     
                                                                                   when vchtype in (143) and a.redword=1 and  a.qty<0 then a.tptotal 
                                                                             end) as intotal,
                                                                     sum(case when vchtype in (11,26) then -a.qty                 
                                                                                   when vchtype in (142) and a.redword=0 and a.qty<0 then -a.qty 
                                                                                   when vchtype in (142) and a.redword=1 and a.qty>0 then -a.qty 
                                                                            end) as outqty,
                                                                      sum(case when vchtype in (11,26) then -a.tptotal                 
                                                                                   when vchtype in (142) and a.redword=0 and a.tptotal<0 then -a.tptotal 
                                                                                   when vchtype in (142) and a.redword=1 and a.tptotal>0 then -a.tptotal 
                                                                            end) as outtotal,                                                      
                                                                       sum(case @dly when 0 then 
                                                                                  case when vchtype in(6) then -a.qty 
                                                                                        when vchtype in(143) and a.redword = 0 and a.qty<0 then -a.qty
                                                                                        when vchtype in(143) and a.redword = 1 and a.qty>0 then -a.qty
                                                                                  end
                                                                                  else 
                                                                                  case when vchtype in(45) then a.qty 
                                                                                         when vchtype in(142) and a.redword = 0 and a.qty>0 then a.qty
                                                                                         when vchtype in(142) and a.redword = 1 and a.qty<0 then a.qty
                                                                                  end
                                                                             end)  as backqty,
                                                                      sum(case @dly when 0 then 
                                                                                  case when vchtype in(6) then -a.tptotal 
                                                                                        when vchtype in(143) and a.redword = 0 and a.tptotal<0 then -a.tptotal
                                                                                        when vchtype in(143) and a.redword = 1 and a.tptotal>0 then -a.tptotal
                                                                                  end
                                                                                  else 
                                                                                  case when vchtype in(45) then a.tptotal 
                                                                                         when vchtype in(142) and a.redword = 0 and a.tptotal>0 then a.tptotal
                                                                                         when vchtype in(142) and a.redword = 1 and a.tptotal<0 then a.tptotal
                                                                                  end
                                                                             end)  as backtotal,
                                                                       sum(case @dly when 0 then case pstatus when 1 then qty end
                                                                                            when 1 then case pstatus when 1 then -qty end 
                                                                              end) as presentqty,
                                                                      (case  when sum(a.qty) is null then -1 else 1 end) as isnullflag,                                                                    
                                                                      vchtype
                                                            from {1} a  force index(IX_profileid_date)                                                         
	                                                        inner join btype b on a.btypeid = b.id and a.profileid = b.profileid 
	                                                       {2}
                                                            where  a.profileid = @profileid and b.isfreight=0 and a.date between @startdate and @enddate {3} 
                                                             and a.vchtype in({0}) group by left(b.typeid,@leveal*5)
                                                    )a
                                                    right join btype b on a.typeid = b.typeId where b.leveal = @leveal  and b.isfreight=0 and  b.deleted=0 and b.typeid<>'00000'
                                                    and b.profileid = @profileid{4}", strvchtype, dlyTable, strfrom, typeWhere, strsql);
            // CheckOrderStr returns the order string, or an empty string when the string fails its
            // pattern, and a null order string adds nothing, so an order request it does not
            // accept just leaves the query without ORDER BY.
            DataTable dt = dbHelper.ExecuteSQL(sql + CheckOrderStr(queryParams.orderstr));
            // Only queryType 0 results pass through FormatCostPrice, for the listed amount and
            // price columns; every other mode returns the raw table.
            if (queryParams.queryType == 0)
            {
                return AppUtils.FormatCostPrice(dt, "taxtotal", "tpprice", "tptotal", "price", "total", "outtotal", "intotal", "backtotal");
            }
            else
                return dt;
        }
        /// <summary>
        /// Returns one row per leaf btype (sonnum 0) under the optional bTypeId prefix, grouped by
        /// b.id, with no roll-up across levels. Detail rows join btype through an inner join that
        /// carries the vchtype, date and type filters in its ON clause. As a result, only btypes
        /// with matching rows in the range appear, and they appear with their own totals only.
        /// </summary>
        public DataTable BTypeQueryList(BTypeInSaleQueryParams queryParams)
        {
            string typeWhere = string.Empty;
            string filter = string.Empty;
            string strfrom = string.Empty;
            string dlyTable = string.Empty;

            // The parameters match BTypeQuery except for @leveal, which this query does not
            // reference.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            string strvchtype = GetVchType(queryParams.queryType, queryParams.dlyType, ref dlyTable);
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                typeWhere += " and  p.typeid like @ptypeid ";
                strfrom += "  inner join ptype p on  a.ptypeid = p.id and a.profileid = p.profileid ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                typeWhere += " and e.typeid like @etypeid ";
                strfrom += "   inner join employee e on a.etypeid = e.id and a.profileid = e.profileid ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                typeWhere += " and k.typeid like @ktypeid ";
                // Stock uses a left join here, but the k.typeid LIKE condition sits in the btype
                // join's ON clause. When this filter is set, detail rows without a matching stock
                // are still dropped.
                strfrom += "     left join stock k on a.ktypeid = k.id and a.profileid = k.profileid  ";
            }

            // @btypeid must always be bound, because the derived btype table always applies typeid
            // like @btypeid. Without a bTypeId, the pattern comes from GetLeftLikeStr of an empty
            // string.
            if (queryParams.bTypeId != null)
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
            else
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(""));
            // @dly is queryType again: 0 keeps signs except for vchtype 28, and 1 negates every
            // qty and amount.
            dbHelper.AddParameter("@dly", queryParams.queryType);
            // price, tpprice and per divide two sums directly, and ifnull maps a NULL quotient
            // from a zero divisor to 0. isnullflag is -1 when no detail row contributed a qty and
            // 1 otherwise. The placeholders match BTypeQuery except that there is no {4}, so btype
            // filtering happens in the derived table instead.
            string strsql1 = string.Format(@"select   b.usercode as busercode,b.id as id,b.sonnum,b.typeid as btypeid,b.FullName as bfullname,ifnull(b.Person,'') as bperson,
                                                             b.TaxNumber as btaxnumber, b.BankAndAcount as bbankandacount,  b.postcode as bpostcode,
                                                             ifnull( count(distinct(case redword when 0 then vchcode end )) - count(distinct(case redword when 1 then vchcode end )),0) as btimes,
                                                             ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.qty else a.qty end) else -a.qty end),0) as qty, 
                                                             ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.total else a.total end)  else -a.total end)/
                                                             sum(case @dly when 0 then (case vchtype when  28 then -a.qty else a.qty end) else -a.qty end),0) as price , 
                                                             ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.total else a.total end)  else -a.total end),0) as total, 
                                                             ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.taxtotal else a.taxtotal end)  else -a.taxtotal end),0) as taxtotal,
                                                             ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.tptotal else a.tptotal end) else -a.tptotal end)/
                                                             sum(case @dly when 0 then (case vchtype when  28 then -a.qty else a.qty end) else -a.qty end),0) as tpprice,
                                                             ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.tptotal else a.tptotal end) else -a.tptotal end),0) as tptotal, 
                                                              ifnull(sum(case when vchtype in (34) then a.qty 
                                                                             when vchtype in (28) then -a.qty 
                                                                             when vchtype in (143) and a.redword=0 and  a.qty>0 then a.qty     
                                                                             when vchtype in (143) and a.redword=1 and  a.qty<0 then a.qty                                                                     
                                                                             end),0) as inqty,
                                                              ifnull(sum(case when vchtype in (34) then a.tptotal 
                                                                           when vchtype in (28) then -a.tptotal 
                                                                           when vchtype in (143) and a.redword=0 and  a.qty>0 then a.tptotal     
                                                                           when vchtype in (143) and a.redword=1 and  a.qty<0 then a.tptotal 
                                                                     end),0) as intotal,
                                                             ifnull(sum(case when vchtype in (11,26) then -a.qty                 
                                                                           when vchtype in (142) and a.redword=0 and a.qty<0 then -a.qty 
                                                                           when vchtype in (142) and a.redword=1 and a.qty>0 then -a.qty 
                                                                    end),0) as outqty,
                                                              ifnull(sum(case when vchtype in (11,26) then -a.tptotal                 
                                                                           when vchtype in (142) and a.redword=0 and a.tptotal<0 then -a.tptotal 
                                                                           when vchtype in (142) and a.redword=1 and a.tptotal>0 then -a.tptotal 
                                                                    end),0) as outtotal,                                            
                                                                 ifnull(sum(case @dly when 0 then 
                                                                                  case when vchtype in(6) then -a.qty 
                                                                                        when vchtype in(143) and a.redword = 0 and a.qty<0 then -a.qty
                                                                                        when vchtype in(143) and a.redword = 1 and a.qty>0 then -a.qty
                                                                                  end
                                                                                  else 
                                                                                  case when vchtype in(45) then a.qty 
                                                                                         when vchtype in(142) and a.redword = 0 and a.qty>0 then a.qty
                                                                                         when vchtype in(142) and a.redword = 1 and a.qty<0 then a.qty
                                                                                  end
                                                                             end),0)  as backqty,
                                                              ifnull(sum(case @dly when 0 then 
                                                                                  case when vchtype in(6) then -a.tptotal 
                                                                                        when vchtype in(143) and a.redword = 0 and a.tptotal<0 then -a.tptotal
                                                                                        when vchtype in(143) and a.redword = 1 and a.tptotal>0 then -a.tptotal
                                                                                  end
                                                                                  else 
                                                                                  case when vchtype in(45) then a.tptotal 
                                                                                         when vchtype in(142) and a.redword = 0 and a.tptotal>0 then a.tptotal
                                                                                         when vchtype in(142) and a.redword = 1 and a.tptotal<0 then a.tptotal
                                                                                  end
                                                                             end),0)  as backtotal,
                                                             ifnull((case @dly when 0 then                                                            
	                                                           sum( case when vchtype in(6) then -a.qty 
                                                                               when vchtype in(143) and a.redword = 0 and a.qty<0 then -a.qty
                                                                               when vchtype in(143) and a.redword = 1 and a.qty>0 then -a.qty
                                                                        end)/sum(case when vchtype in (34) then a.qty 
                                                                                              when vchtype in (28) then -a.qty 
                                                                                              when vchtype in (143) and a.redword=0 and  a.qty>0 then a.qty     
                                                                                              when vchtype in (143) and a.redword=1 and  a.qty<0 then a.qty                                                                     
                                                                                              end)*100
                                                             else 
                                                                sum(case when vchtype in(45) then a.qty 
                                                                                         when vchtype in(142) and a.redword = 0 and a.qty>0 then a.qty
                                                                                         when vchtype in(142) and a.redword = 1 and a.qty<0 then a.qty
                                                                       end)/sum(case when vchtype in (11,26) then -a.qty                 
                                                                                            when vchtype in (142) and a.redword=0 and a.qty<0 then -a.qty 
                                                                                            when vchtype in (142) and a.redword=1 and a.qty>0 then -a.qty 
                                                                                      end)*100
                                                             end),0)
                                                             as per,
	                                                         ifnull(sum(case @dly when 0 then case pstatus when 1 then qty end
                                                                                            when 1 then case pstatus when 1 then -qty end 
                                                                              end),0) as presentqty,                                                     
                                                             (case  when -sum(a.Qty) is null then -1 else 1 end) as isnullflag
                                                     from {1} a force index(IX_profileid_date)    
                                                    {2}
                                                     inner join (select * from btype where profileid=@profileid and typeid like @btypeid)  b on a.btypeid = b.id and a.profileid = b.profileid 
                                                     and a.vchtype in ({0}) and a.date between @startdate and @enddate {3}
                                                     where  b.profileid=@profileid  and b.deleted=0 and b.sonnum = 0 and b.typeid<>'00000'
                                                     group by b.id,a.btypeid ", strvchtype, dlyTable, strfrom, typeWhere);
            // A null or rejected order string appends nothing, so no ORDER BY clause is added.
            DataTable dt = dbHelper.ExecuteSQL(strsql1 + CheckOrderStr(queryParams.orderstr));
            // Same formatting rule as BTypeQuery: only queryType 0 is passed to FormatCostPrice.
            if (queryParams.queryType == 0)
            {
                return AppUtils.FormatCostPrice(dt, "taxtotal", "tpprice", "tptotal", "price", "total", "outtotal", "intotal", "backtotal");
            }
            else
                return dt;
        }

        /// <summary>
        /// Returns null or empty input unchanged. Otherwise the whole string must be an optional,
        /// case-insensitive "order by" clause: comma-separated names made of word characters, dots
        /// and backticks, each with an optional asc or desc. Anything else returns an empty string.
        /// Example: "order by b.usercode desc, qty" passes unchanged, while "order by total; x"
        /// becomes empty, and an all-whitespace string passes. The result is appended to the SQL
        /// with no separator, so an accepted string needs its own leading whitespace.
        /// </summary>
        private static string CheckOrderStr(string orderstr)
        {
            if (string.IsNullOrEmpty(orderstr))
                return orderstr;
            if (Regex.IsMatch(orderstr, @"^\s*(order\s+by\s+[\w\.`]+(\s+(asc|desc))?(\s*,\s*[\w\.`]+(\s+(asc|desc))?)*)?\s*$", RegexOptions.IgnoreCase))
                return orderstr;
            return string.Empty;
        }

        /// <summary>
        /// Maps queryType to the detail table and four vchtype codes, then picks codes by the
        /// indexes in dlyType and joins them with commas. Example: queryType 1 with dlyType {0, 2}
        /// sets dlyTable to dlysale and returns "11,142".
        /// </summary>
        private string GetVchType(int queryType, object[] dlyType, ref string dlyTable)
        {
            string strlst = string.Empty;
            // If queryType is neither 0 nor 1, every code stays 0 and dlyTable is left as passed
            // in.
            int[] varr = new int[4];
            if (queryType == 0)//按购货
            {
                dlyTable = "dlybuy";
                varr[0] = 34;
                varr[1] = 6;
                varr[2] = 143;
                varr[3] = 28;
            }
            if (queryType == 1)//按销售
            {
                dlyTable = "dlysale";
                varr[0] = 11;
                varr[1] = 45;
                varr[2] = 142;
                varr[3] = 26;
            }
            // Each dlyType entry goes through Convert.ToInt16 and is used as an index, so it must
            // be 0 to 3; other values throw IndexOutOfRangeException, and a null entry converts to
            // 0. Duplicate indexes repeat the code in the list.
            for (int i = 0; i < dlyType.Length; i++)
                strlst += varr[Convert.ToInt16(dlyType[i])].ToString() + ",";
            // Drops the trailing comma. An empty dlyType leaves strlst empty, and Remove(-1) then
            // throws ArgumentOutOfRangeException, so at least one entry is required.
            return strlst.Remove(strlst.Length - 1);
        }
    }
}

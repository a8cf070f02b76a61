/*
 * Builds MySQL report queries over the buy or sale detail tables for goods, runs them through one
 * shared DbHelper and returns DataTables. Each public method binds its values as named parameters
 * on that helper, gets the detail table name and a comma list of voucher type codes from
 * GetVchType, adds optional filter text for btype, employee, stock and ptype type codes, and then
 * formats one SQL string. Caller ordering text reaches the SQL only after GetOrderClause has
 * matched it against a fixed pattern. For queryType 0, all but the twelve-month comparison pass
 * their money columns through AppUtils.FormatCostPrice. That comparison adds its amount row only
 * for sales or for users holding the LookCostPrice right. Every method binds its parameters first
 * and calls ExecuteSQL last, because the SQL text names parameters that must already be on the
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;
using Carpa.Web.Script;
using Top4Net;
using Narnia.Common;

namespace Narnia.Report
{
    #region 货物查询

    /// <summary>
    /// 货物查询
    /// </summary>
    public class ProductsQueryHelper
    {
        /// <summary>
        /// Shared by all methods: each one adds its parameters here and runs its SQL here, so the
        /// values a method binds stay on this instance until its own ExecuteSQL call.
        /// </summary>
        private DbHelper dbHelper;

        public ProductsQueryHelper(DbHelper dbHelper)
        {
            // Stored as given with no null check, so a null helper fails with a
            // NullReferenceException at the first AddParameter call.
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 查询汇总
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable ProductsQuery(ProductsQueryParams queryParams)
        {
            // Builds one row per product class at tree level leveal. strwhere collects conditions
            // for the inner detail query, strwhere1 collects conditions for the outer ptype rows,
            // strpush collects the joins those inner conditions need, strtable briefly holds the
            // quantity filter, and strtable1 receives the detail table name from GetVchType.
            string strwhere = string.Empty;
            string strwhere1 = string.Empty;
            string strtable = string.Empty;
            string strpush = string.Empty;
            string strtable1 = string.Empty;

            // The same @profileid limits both the inner detail rows and the outer ptype rows.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The dates are bound as short date strings and compared with between, which includes
            // both the start and the end date.
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            // @leveal sets the grouping depth: the inner query groups by left(p.typeid,
            // @leveal*5), and the outer query keeps only ptype rows whose leveal equals it. For
            // example, @leveal 2 groups every product under the first 10 characters of its typeid,
            // and that prefix is then matched to the level-2 class row with the same typeid.
            dbHelper.AddParameter("@leveal", queryParams.leveal);
            // @dly carries queryType into the SQL, where case @dly when 0 picks the buy-side
            // formula for per, presentqty, backqty and backtotal, and the other branch picks the
            // sale-side one.
            dbHelper.AddParameter("@dly", queryParams.queryType);
            // GetVchType writes dlybuy or dlysale into strtable1 through ref and returns the codes
            // for the in(...) list. Both values go into the SQL text, so they must be set before
            // the Format call.
            string vchType = GetVchType(queryParams.queryType, queryParams.dlyType, ref strtable1);
            // The product filter tests the outer p, so it narrows which class rows are listed
            // rather than which detail rows are summed.
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                strwhere1 += " and p.typeid like @ptypeid ";
            }

            // The btype, employee and stock filters test columns of joined tables inside the inner
            // query, so each one adds both a where condition and an inner join. A detail row whose
            // btypeid, etypeid or ktypeid has no match in that table drops out of every sum.
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                strwhere += " and  b.typeid like @btypeid ";
                strpush += "  inner join btype b on a.btypeid = b.id and a.profileid = b.profileid ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                strwhere += " and e.typeid like @etypeid ";
                strpush += "    inner join employee e on a.etypeid = e.id and a.profileid = e.profileid  ";
            }

            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                strwhere += " and k.typeid like @ktypeid ";
                strpush += "      inner join stock k on a.ktypeid = k.id and a.profileid = k.profileid   ";
            }

            // filter 1 keeps classes whose net qty is non-zero. filter 2 keeps classes with zero
            // net qty, or with null, which is what a class with no detail rows gets through the
            // right join. Any other value adds no quantity condition.
            if (queryParams.filter == 1)
            {
                strtable = " and Qty<>0 ";
            }
            if (queryParams.filter == 2)
            {
                strtable = " and (Qty=0 or  Qty is null) ";
            }

            // The quantity condition is added after the ptype condition, so both reach the outer
            // where through slot {3}.
            strwhere1 += strtable;

            // The inner query sums detail rows per class prefix. qty, total, taxtotal and tptotal
            // add codes 34, 6 and 143 and subtract 28, 11, 45, 142 and 26. inqty, outqty and
            // backqty split rows of 143 and 142 by redword and sign. The outer right join onto
            // ptype lists every undeleted class at that level, even one with no rows, and gives
            // such a class isnullflag -1. The unitprice joins add unit names and rates for ucode 2
            // and 3; a missing unit gives '' and 0. Only an empty feature1 or feature2 is
            // replaced; a null one passes through.
            string SQLStr = string.Format(@"select p.usercode as pusercode,p.id as id,sonnum,p.typeid as ptypeid,p.FullName as pfullname,p.parid,
                                    /*这里加入G7网店查询时要用到的两个属性,devuser 2012-02-10*/
                                    (CASE p.feature2 WHEN '' THEN CONVERT('无' USING gbk) ELSE p.feature2 END) feature2,
                                    (CASE p.feature1 WHEN '' THEN CONVERT('无' USING gbk) ELSE p.feature1 END) feature1,
                                                           p.area as parea,p.unit1 as punit,round(ifnull(taxtotal,0),2) as taxtotal, round(ifnull(tptotal/qty,0),4) as tpprice,
                                                           round(ifnull(tptotal,0),2) as tptotal,ifnull(p.standard,'') as pstandard,ifnull(p.type,'') as ptype,  
                                                           ifnull(qty,0) as qty ,round(ifnull(total/qty,0),4) as price,round(ifnull(total,0),2) as total,ifnull(outqty,0) as outqty,
                                                           round(ifnull(outtotal,0),2) as outtotal,ifnull(inqty,0) as inqty,round(ifnull(intotal,0),2) as intotal,ifnull(backqty,0) as backqty,   
                                                           ifnull(backtotal,0) as backtotal,    ifnull(presentqty,0) as presentqty,                                                      
                                                           round(ifnull((case @dly when 0 then (backqty/inqty)*100 else (backqty/outqty)*100 end),0),2) as per,                                                        
                                                           ifnull(isnullflag,-1) as isnullflag,
                                                           p.unit1 as uname1, ifnull(u2.uname,'') as uname2, ifnull(u3.uname,'') as uname3,
                                                           1 as urate1, ifnull(u2.urate, 0) as urate2, ifnull(u3.urate,0) as urate3
                                                    from (
	                                                        select distinct a.ptypeid,count(a.ptypeid) as pchildren ,left(p.typeid,@leveal*5) as typeid,
	                                                                  sum(case when vchtype in (34,6,143) then a.qty 
                                                                                    when vchtype in (28,11,45,142,26) then  -a.qty
                                                                             end) as qty,                                                                         
                                                                      sum(case when vchtype in (34,6,143) then a.total 
                                                                                    when vchtype in (28,11,45,142,26) then  -a.total
                                                                             end) as total,    
                                                                      sum(case when vchtype in (34,6,143) then a.taxtotal 
                                                                                    when vchtype in (28,11,45,142,26) then  -a.taxtotal
                                                                             end) as taxtotal,                                                                
                                                                      sum(case when vchtype in (34,6,143) then a.tptotal 
                                                                                    when vchtype in (28,11,45,142,26) then  -a.tptotal
                                                                             end) as tptotal,                                                                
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
                                                                      sum(case @dly when 0 then case pstatus when 1 then qty end
                                                                                            when 1 then case pstatus when 1 then -qty end 
                                                                              end) as presentqty,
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
                                                                      (case  when sum(a.qty) is null then -1 else 1 end) as isnullflag,
                                                                      vchtype
                                                            from {1} a force index(IX_profileid_date)
                                                            inner join ptype p force index(primary) on  a.ptypeid = p.id and a.profileid = p.profileid{4}
                                                        
                                                            where  a.profileid = @profileid and  a.date between @startdate and @enddate {0}
                                                            and a.vchtype in({2}) group by left(p.typeid,@leveal*5)
                                                    )a
                                                    right join ptype p on a.typeid = p.typeId 
                                                    left join unitprice u2 on p.id=u2.ptypeid and u2.ucode=2 
                                                    left join unitprice u3 on p.id=u3.ptypeid and u3.ucode=3
                                                    where p.leveal = @leveal and  p.deleted=0 and p.typeid<>'00000'
                                                    and p.profileid = @profileid{3}"
                                                               , strwhere, strtable1, vchType, strwhere1, strpush);

            // unitx and unitxqty columns are not in the SQL result, so any order text containing
            // "unitx" is left out of the SQL. That test also covers every string containing
            // "unitxqty". A null orderstr throws at Contains here.
            string orderstr = queryParams.orderstr.Contains("unitx") ? "" : queryParams.orderstr.Contains("unitxqty") ? "" : queryParams.orderstr;
            // In each row, price is total divided by qty, rounded to 4 places. When qty is 0 or
            // null, MySQL returns null for the division and ifnull turns the price into 0. per
            // follows the same rule. For example, backqty 3 with inqty 60 under @dly 0 gives
            // 3/60*100 = 5.00.
            DataTable Dt = dbHelper.ExecuteSQL(SQLStr + GetOrderClause(orderstr));

            //计算 换算单位数量
            Narnia.Common.AssQtyBuilder.BuildAssUnitX(Dt);

            // Columns computed by BuildAssUnitX are sorted on the DataTable view instead. "order
            // by" is replaced by a space, so "order by unitxqty desc" becomes the sort expression
            // " unitxqty desc". Only DefaultView is reordered; the rows of the table keep the SQL
            // order.
            if (queryParams.orderstr.Contains("unitxqty") || queryParams.orderstr.Contains("unitx"))
            { 
                //1-按单位数量1 排序
                Dt.DefaultView.Sort = queryParams.orderstr.Replace("order by", " ");
            }

            // Only purchase results pass their eight money columns to FormatCostPrice; a sales
            // table is returned as it came back from ExecuteSQL.
            if (queryParams.queryType == 0)
                return AppUtils.FormatCostPrice(Dt, "taxtotal", "tpprice", "tptotal", "price", "total", "outtotal", "intotal", "backtotal");
            else return Dt;
        }

        /// <summary>
        /// 按进价统计查询
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable ProductsQueryList(ProductsQueryParams queryParams)
        {
            // Builds one row per leaf product (p.sonnum = 0) instead of per class. Here the btype,
            // employee and stock tables are left joined, and their typeid conditions are appended
            // to the ON clause of the inner join to ptype.
            string strwhere = string.Empty;
            string strtable = string.Empty;
            string strtable1 = string.Empty;
            string strpush = string.Empty;
            // These three values are bound the same way as in ProductsQuery, and the date range is
            // also inclusive at both ends.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            // strtable1 receives dlybuy or dlysale, which becomes slot {1} after from.
            string vchType = GetVchType(queryParams.queryType, queryParams.dlyType, ref strtable1);

            // The left join text goes into slot {0}, ahead of the inner join to ptype. Its typeid
            // condition goes in strwhere, which lands in slot {3} inside that inner join's ON
            // clause. A detail row whose btype code fails the pattern is therefore still removed,
            // even though the join itself is a left join.
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                strwhere += " and  b.typeid like @btypeid ";
                strpush += "  left join btype b on a.btypeid = b.id and a.profileid = b.profileid ";
            }

            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                strwhere += " and e.typeid like @etypeid ";
                strpush += "    left join employee e on a.etypeid = e.id and a.profileid = e.profileid  ";
            }

            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                strwhere += " and k.typeid like @ktypeid ";
                strpush += "    left join stock k on a.ktypeid = k.id and a.profileid = k.profileid  ";
            }

            // @ptypeid is always bound because the SQL always contains p.typeid like @ptypeid.
            // When no product is chosen, it gets whatever AppUtils.GetLeftLikeStr returns for an
            // empty string.
            if (queryParams.pTypeId != null)
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
            else
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(""));
            // Unlike ProductsQuery, this method binds no @leveal, because grouping is by p.id and
            // not by typeid prefix.
            dbHelper.AddParameter("@dly", queryParams.queryType);

            // Sign rule: under @dly 0, code 28 is negated and other rows count as stored; under
            // @dly 1, every row is negated. For example, buy rows with qty 10 and total 100 plus a
            // code 28 row with qty 2 and total 20 give qty 8, total 80 and price 10.0000. per is
            // the ratio times 100 with ifnull but no rounding. isnullflag is -1 only when the
            // product has no summed qty.
            string selectstr = string.Format(@"select   p.usercode as pusercode, p.id as id,p.typeid as ptypeid,p.fullname as pfullname,
                                                             ifnull(p.standard,'') as pstandard,ifnull(p.type,'') as ptype,  p.area as parea,p.unit1 as punit, 
                                                             ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.qty else a.qty end) else -a.qty end),0) as qty, 
                                                             round(ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.total else a.total end)  else -a.total end)/
                                                             sum(case @dly when 0 then (case vchtype when  28 then -a.qty else a.qty end) else -a.qty end),0),4) as price , 
                                                             round(ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.total else a.total end)  else -a.total end),0),2) as total, 
                                                             round(ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.taxtotal else a.taxtotal end)  else -a.taxtotal end),0),2) as taxtotal,
                                                             round(ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.tptotal else a.tptotal end) else -a.tptotal end)/
                                                             sum(case @dly when 0 then (case vchtype when  28 then -a.qty else a.qty end) else -a.qty end),0),4) as tpprice,
                                                             round(ifnull(sum(case @dly when 0 then (case vchtype when  28 then -a.tptotal else a.tptotal end) else -a.tptotal end),0),2) as tptotal, 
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
                                                              ifnull(sum(case @dly when 0 then case pstatus when 1 then qty end
                                                                                    when 1 then case pstatus when 1 then -qty end 
                                                                      end),0) as presentqty,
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
                                                     {0} 
                                                     inner join   ptype p on a.ptypeid = p.id and a.profileid = p.profileid 
                                                     and a.vchtype in ({2}) and a.date between @startdate and @enddate {3}
                                                     where  a.profileid=@profileid  and p.deleted=0 and p.sonnum = 0 and p.typeid<>'00000'
                                                     and p.typeid like @ptypeid
                                                     group by p.id,a.ptypeid,p.fullname,p.standard,p.type ",
                                                               strpush, strtable1, vchType, strwhere);
            // The order text is kept only if GetOrderClause accepts it; otherwise the rows come
            // back in whatever order MySQL returns.
            DataTable dt = dbHelper.ExecuteSQL(selectstr + GetOrderClause(queryParams.orderstr));
            // Purchase results pass the same eight money columns as ProductsQuery to
            // FormatCostPrice.
            if (queryParams.queryType == 0)
                return AppUtils.FormatCostPrice(dt, "taxtotal", "tpprice", "tptotal", "price", "total", "outtotal", "intotal", "backtotal");
            else return dt;
        }


        /// <summary>
        /// 货物往来情况查询
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable ProductsQueryDetail(ProductsQueryParams queryParams)
        {
            // Lists the individual detail lines: each header row from dlyndx is joined to its
            // lines in the buy or sale detail table, and then to product, btype, employee and
            // stock names.
            string strwhere = string.Empty;
            string strwhere1 = string.Empty;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            string strTable = string.Empty;
            // strTable becomes the detail table in slot {1}, and vchType fills the in(...) list in
            // slot {0}.
            string vchType = GetVchType(queryParams.queryType, queryParams.dlyType, ref strTable);

            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                strwhere += " and  b.typeid like @btypeid ";
            }

            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                strwhere += " and e.typeid like @etypeid ";
            }

            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                strwhere += " and k.typeid like @ktypeid ";
            }

            // Every filter table is already joined in the fixed SQL, so each filter only adds a
            // where condition here and no join.
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                strwhere += " and p.typeid like @ptypeid ";
            }
            // filter 1 keeps only headers whose redold is 0; any other filter value leaves them
            // all in.
            if (queryParams.filter == 1)
                strwhere += " and a.redold = 0";
            // An eshopId of 0 means no shop filter; any other value is bound and compared with
            // a.eshopid.
            if (queryParams.eshopId != 0)
            {
                dbHelper.AddParameter("@eshopid", queryParams.eshopId);
                strwhere += " and a.eshopid = @eshopid ";
            }
            // @dly picks the sign of tptotal in the SQL: under 0 only code 28 is negated, under 1
            // every line is negated.
            dbHelper.AddParameter("@dly", queryParams.queryType);


            // strwhere is joined to the format string before string.Format runs; its fixed texts
            // contain no braces, so they pass through unchanged. For codes 28 and 26, kfullname is
            // a fixed label instead of the stock name. CAST makes all branches utf8. For code 28
            // the qty sign is flipped: qty 5 gives alloutqty 5 and backqty 0. For other codes, qty
            // -5 gives alloutqty 5 and qty 5 gives backqty 5. Because the where tests d.vchtype, a
            // header with no matching line drops out despite the left join.
            string selectstr = string.Format(@"select a.vchcode,a.vchtype,a.date as billdate,a.number,a.summary, 
                                                            p.fullname as pfullname,p.standard,p.type,p.area,
                                                            b.fullname as bfullname,a.redold,
                                                           (case d.vchtype when 28 then CAST( '受托结算仓库' AS CHAR CHARACTER SET utf8)  when 26 then 
                                                            CAST( '委托结算仓库' AS CHAR CHARACTER SET utf8) else CAST(k.fullname AS CHAR CHARACTER SET utf8) end)as kfullname ,
                                                           (case d.vchtype when 28 then  (case when -d.qty<= 0 then d.qty else 0 end) else (case when d.qty<= 0 then -d.qty else 0 end) end) as alloutqty,
                                                           (case d.vchtype when 28 then  (case when -d.qty> 0 then -d.qty else 0 end) else (case when d.qty > 0 then d.qty else 0 end) end) as backqty,
                                                           round((case @dly when 0 then (case d.vchtype when  28 then -d.tptotal else d.tptotal end) else -d.tptotal end),2) as tptotal,
                                                     round(d.tpprice,4) as tpprice from dlyndx a 
                                                     left join {1} d on a.vchcode = d.vchcode and a.profileid = d.profileid 
                                                     left join ptype p on d.ptypeid = p.id and d.profileid = p.profileid
                                                     left join btype b on a.btypeid = b.id and a.profileid = b.profileid  
                                                     left join employee e on a.etypeid = e.id and a.profileid = e.profileid 
                                                     left join stock k on a.ktypeid = k.id and a.profileid = k.profileid                                           
                                                     where d.vchtype in ({0}) and a.date between @startdate and @enddate 
                                                     and a.profileid = @profileid "
                                                               + strwhere, vchType, strTable);


            // The order text is kept only if GetOrderClause accepts it; a rejected or empty string
            // adds nothing.
            DataTable dt = dbHelper.ExecuteSQL(selectstr + GetOrderClause(queryParams.orderstr));
            // Only tptotal and tpprice are money columns in this result, so only they go to
            // FormatCostPrice for purchases.
            if (queryParams.queryType == 0)
                return AppUtils.FormatCostPrice(dt, "tptotal", "tpprice");
            else return dt;
        }


        /// <summary>
        /// 进销存同期统计查询
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable ProductsQueryCompare(ProductsQueryParams queryParams)
        {
            // Returns one to two rows of twelve month columns: a quantity row, and, when allowed,
            // a tptotal amount row. Both come from the detail table grouped by its period column.
            // strdlyType receives the table name through ref.
            string strdlyType = string.Empty;
            // The returned code list goes into where vchtype in (...) in both halves of the SQL.
            string strvchType = GetVchType(queryParams.queryType, queryParams.dlyType, ref strdlyType);
            //拼带参数
            string strWhere = PutInParams(dbHelper, queryParams);
            // strmsg holds the twelve quantity columns and strmsg1 the twelve amount columns; each
            // piece ends with a comma, so the project label can follow directly.
            string strmsg = string.Empty;
            string strmsg1 = string.Empty;
            //每个月的数量和金额拆分信息
            string sqlQty = string.Empty;
            string sqlTotal = string.Empty;
            //正负
            int phsum = 1;
            //判断是销售还是进货的核算
            if (queryParams.queryType == 0)
            {
                // The project column holds a fixed label, so the quantity row and the amount row
                // stay distinct rows after the union.
                sqlQty = "'进货数量' as project ";
                sqlTotal = "'进货金额' as project ";
            }
            else
            {
                // For sales, phsum is -1, which multiplies every month value by -1 in both rows.
                phsum = -1;
                sqlQty = "'销售数量' as project ";
                sqlTotal = "'销售金额' as project ";
            }


            //生成月份拆分字符串
            for (int i = 1; i <= 12; i++)
            {
                // For i = 3 with phsum -1, this appends "-1*sum(case period when 3 then qty else 0
                // end) as month3,". A period outside 1 to 12 falls into no month column.
                strmsg += phsum + "*sum(case period when " + i + " then qty else 0 end) as month" + i + ",";
                strmsg1 += phsum + "*sum(case period when " + i + " then tptotal else 0 end) as month" + i + ",";
            }
            dbHelper.AddParameter("@dly", queryParams.queryType);

            //合成字符串
            string sql = "select  " + strmsg + sqlQty + @"                                                                       
                                                                        from (
                                                                        select period,
                                                                                  sum(case vchtype when 28 then -qty else qty end) as qty                 
                                                                        from " + strdlyType + " where vchtype in (" + strvchType + ") " + strWhere + @"  group by period 
                                                                        ) a ";
            // The amount row repeats the same filters with tptotal in place of qty. It is appended
            // only when the login user has the LookCostPrice right, or when the query is a sales
            // query. union removes duplicate rows, but the differing project labels keep both
            // rows.
            string sqlUnion = " union select  " + strmsg1 + sqlTotal + @"                                                                       
                                                                        from (
                                                                        select period,
                                                                                  sum(case vchtype when 28 then -tptotal else tptotal end) as tptotal                 
                                                                        from " + strdlyType + " where vchtype in (" + strvchType + ") " + strWhere + @"  group by period 
                                                                        ) a ";
            //权限判断
            if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute) || queryParams.queryType == 1)
                sql += sqlUnion;
            // No order clause is added, so the order of the two rows comes from MySQL.
            return dbHelper.ExecuteSQL(sql);
        }

        /// <summary>
        /// 月份统计查询
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable ProductsQueryMonth(ProductsQueryParams queryParams)
        {
            // Builds a twelve-month pivot per product class at tree level leveal. A right join
            // onto ptype lists every class at that level, filling months without rows with 0.
            string strwhere = string.Empty;
            string strwhere1 = string.Empty;
            string strdlyType = string.Empty;
            // strdlyType becomes the detail table in slot {7}, and vchType becomes the in(...)
            // list in slot {9}.
            string vchType = GetVchType(queryParams.queryType, queryParams.dlyType, ref strdlyType);
            // filter 1 sums the total column; any other value sums tptotal. Either column is
            // aliased total in the innermost query, so the SQL above it does not change.
            string strtotal = "total";
            if (queryParams.filter == 1)
            {
                strtotal = "total";
            }
            else
            {
                strtotal = "tptotal";
            }
            // @leveal drives both the prefix grouping, left(p.typeid, @leveal*5), and the outer
            // p.leveal filter, as in ProductsQuery.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@leveal", queryParams.leveal);
            dbHelper.AddParameter("@dly", queryParams.queryType);

            // The loop below fills these strings with one column per month: the signed month sums,
            // their ifnull wrappers, and the terms of the totals.
            string strproject1 = string.Empty;
            string strproject2 = string.Empty;
            string emptyqty = string.Empty;
            string emptytotal = string.Empty;
            string sumqty = string.Empty;
            string sumtotal = string.Empty;
            //生成拆分字符串
            for (int i = 1; i <= 12; i++)
            {
                //拆分数量
                strproject1 += string.Format(@"(case @dly when 0 then 
                                                           sum(case a.period when {0} then a.qty else 0 end)
                                                           else - sum(case a.period when {0} then a.qty else 0 end)
                                                           end) as qty{0} ,", i.ToString());
                //拆分金额
                strproject2 += string.Format(@"(case @dly when 0 then 
                                                           sum(case a.period when {0} then a.total else 0 end)
                                                           else - sum(case a.period when {0} then a.total else 0 end)
                                                           end) as total{0} ,", i.ToString());
                //总数量合计
                sumqty += string.Format(@"qty{0}+", i.ToString());
                //总金额合计
                sumtotal += string.Format(@"total{0}+", i.ToString());
                //末值数量置0
                emptyqty += string.Format(@"ifnull(a.qty{0},0) as qty{0},", i.ToString());
                //末值金额置0
                emptytotal += string.Format(@"ifnull(a.total{0},0) as total{0},", i.ToString());

            }
            //合成总计
            sumqty = "(" + sumqty.Remove(sumqty.Length - 1) + ")";
            // Remove drops the trailing plus sign, giving "(qty1+qty2+...+qty12)", and the same
            // for total. For a class with no rows, every term is null, so the sum is null, and
            // ifnull in the SQL turns it into 0.
            sumtotal = "(" + sumtotal.Remove(sumtotal.Length - 1) + ")";

            //查询过滤
            if (queryParams.pTypeId != null)
            {
                // The product filter goes into the outer where on p, so it chooses which class
                // rows are listed.
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                strwhere1 += " and p.typeid like @ptypeid ";
            }

            // GetMonthQueryParams returns inner joins whose ON clauses hold the type filters, so
            // detail rows failing them drop out before grouping.
            strwhere = GetMonthQueryParams(queryParams);

            // The innermost query sums qty and the chosen amount per period and class prefix, with
            // code 28 negated. The middle query pivots those into qty1 to qty12 and total1 to
            // total12, negating them when @dly is not 0. The outer query right joins ptype and
            // wraps each month in ifnull. For example, a class with qty 4 in period 1 and qty 6 in
            // period 3 under @dly 0 gives qty1 4, qty3 10-4... no: qty3 6, all other months 0, and
            // sumqty 10.
            string selectstr = string.Format(@"select ifnull(p.typeid,0) as ptypeid,sonnum,p.fullname as pfullname,
                                                                    p.standard as pstandard, p.type as ptype,p.area as parea,p.unit1 as punit,
                                                                    {0}{1} 
                                                                    ifnull({2},0) as sumqty, ifnull({3},0)as sumtotal                                                                  
                                                    from(
                                                            select {4} {5} typeid
                                                             from(
                                                                select distinct left(p.typeid,@leveal*5) as typeid,a.period,
	                                                                       sum(case a.vchtype when 28 then -a.qty else a.qty end) as qty, 
	                                                                       sum(case a.vchtype when 28 then -a.{6} else a.{6} end) as total 	                                                                     
	                                                                from {7} a inner join ptype p force index(primary)
	                                                                on a.ptypeid = p.id and a.profileid = p.profileid   {8}
	                                                                where a.profileid = @profileid and a.vchtype in ({9})	
	                                                                group by a.period,left(p.typeid,@leveal*5) 
                                                                )a group by typeid
                                                            ) a
                                                            right join ptype p on a.typeid = p.typeId 
                                                            where p.leveal = @leveal and  p.deleted=0 and p.typeid<>'00000'
                                                            and p.profileid = @profileid {10} "
                                                                        , emptyqty, emptytotal, sumqty, sumtotal, strproject1, strproject2,
                                                                        strtotal, strdlyType, strwhere, vchType, strwhere1);

            // The order text is kept only if GetOrderClause accepts it.
            DataTable dt = dbHelper.ExecuteSQL(selectstr + GetOrderClause(queryParams.orderstr));
            // For purchases, the yearly total and all twelve monthly amounts go to
            // FormatCostPrice; the quantity columns are left as they are.
            if (queryParams.queryType == 0)
                dt = AppUtils.FormatCostPrice(dt, "sumtotal"
                                                  , "total1"
                                                  , "total2"
                                                  , "total3"
                                                  , "total4"
                                                  , "total5"
                                                  , "total6"
                                                  , "total7"
                                                  , "total8"
                                                  , "total9"
                                                  , "total10"
                                                  , "total11"
                                                  , "total12");
            // For sales, the table is returned without formatting.
            return dt;

        }


        /// <summary>
        /// 月份统计查询
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable ProductsQueryMonthList(ProductsQueryParams queryParams)
        {
            // Builds the same twelve-month pivot per product typeid instead of per class. There is
            // no right join onto ptype, so only products that have detail rows appear.
            string strwhere = string.Empty;
            string strwhere1 = string.Empty;
            string strdlyType = string.Empty;
            // strdlyType fills slot {7} as the detail table, and vchType fills the in(...) list in
            // slot {9}.
            string vchType = GetVchType(queryParams.queryType, queryParams.dlyType, ref strdlyType);
            // As in ProductsQueryMonth, filter 1 sums total and any other value sums tptotal; the
            // result is aliased total.
            string strtotal = "total";
            if (queryParams.filter == 1)
            {
                strtotal = "total";
            }
            else
            {
                strtotal = "tptotal";
            }
            // @dly sets the sign of the month columns: under 0 sums are kept, otherwise they are
            // negated.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@leveal", queryParams.leveal);
            dbHelper.AddParameter("@dly", queryParams.queryType);

            // The loop below builds these strings exactly as ProductsQueryMonth does, so both
            // methods return the same month column names.
            string strproject1 = string.Empty;
            string strproject2 = string.Empty;
            string emptyqty = string.Empty;
            string emptytotal = string.Empty;
            string sumqty = string.Empty;
            string sumtotal = string.Empty;
            //生成拆分字符串
            for (int i = 1; i <= 12; i++)
            {
                //拆分数量
                strproject1 += string.Format(@"(case @dly when 0 then 
                                                           sum(case a.period when {0} then a.qty else 0 end)
                                                           else - sum(case a.period when {0} then a.qty else 0 end)
                                                           end) as qty{0} ,", i.ToString());
                //拆分金额
                strproject2 += string.Format(@"(case @dly when 0 then 
                                                           sum(case a.period when {0} then a.total else 0 end)
                                                           else - sum(case a.period when {0} then a.total else 0 end)
                                                           end) as total{0} ,", i.ToString());
                //总数量合计
                sumqty += string.Format(@"qty{0}+", i.ToString());
                //总金额合计
                sumtotal += string.Format(@"total{0}+", i.ToString());
                //末值数量置0
                emptyqty += string.Format(@"ifnull(a.qty{0},0) as qty{0},", i.ToString());
                //末值金额置0
                emptytotal += string.Format(@"ifnull(a.total{0},0) as total{0},", i.ToString());

            }
            //合成总计
            sumqty = "(" + sumqty.Remove(sumqty.Length - 1) + ")";
            // Remove drops the trailing plus sign, giving "(total1+...+total12)"; ifnull in the
            // outer select turns a null sum into 0.
            sumtotal = "(" + sumtotal.Remove(sumtotal.Length - 1) + ")";

            //查询过滤
            if (queryParams.pTypeId != null)
            {
                // Here the product filter lands in slot {10}, inside the innermost where, so it
                // removes detail rows before they are summed.
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                strwhere1 += " and p.typeid like @ptypeid ";
            }

            // GetMonthQueryParams returns inner joins for the btype, employee and stock filters,
            // which go into slot {8}.
            strwhere = GetMonthQueryParams(queryParams);

            // The innermost query groups by period and p.typeid and also carries the product name
            // and unit columns. The middle query pivots the periods into month columns per
            // ptypeid. The outer query adds the ifnull wrappers and the yearly sums. rowindex is
            // carried through the middle query but is not selected at the outer level.
            string selectstr = string.Format(@"select  ptypeid,sonnum,pfullname, pstandard,  ptype, parea,punit,
                                                             {0}{1} 
                                                             ifnull({2},0) as sumqty, ifnull({3},0)as sumtotal                                                                  
                                                    from(
                                                            select {4} {5} sonnum,pfullname,rowindex,pstandard, ptype,parea, punit,ptypeid                                                                     
                                                             from(
                                                                select distinct p.typeid as ptypeid, p.sonnum,p.fullname as pfullname,p.rowindex,
                                                                         p.standard as pstandard, p.type as ptype,p.area as parea,p.unit1 as punit,
                                                                         a.period,sum(case a.vchtype when 28 then -a.qty else a.qty end) as qty, 
	                                                                     sum(case a.vchtype when 28 then -a.{6} else a.{6} end) as total 	                                                                     
	                                                                from {7} a inner join ptype p force index(primary)
	                                                                on a.ptypeid = p.id and a.profileid = p.profileid   {8}
	                                                                where a.profileid = @profileid and a.vchtype in ({9}) {10}	
	                                                                group by a.period,p.typeid
                                                                )a group by ptypeid
                                                            ) a "
                                                                        , emptyqty, emptytotal, sumqty, sumtotal, strproject1, strproject2,
                                                                        strtotal, strdlyType, strwhere, vchType, strwhere1);

            // The order text is kept only if GetOrderClause accepts it; otherwise no order clause
            // is added.
            DataTable dt = dbHelper.ExecuteSQL(selectstr + GetOrderClause(queryParams.orderstr));
            // Purchase results format the yearly total and the twelve monthly amounts; the
            // quantity columns are not passed.
            if (queryParams.queryType == 0)
                dt = AppUtils.FormatCostPrice(dt, "sumtotal"
                                                  , "total1"
                                                  , "total2"
                                                  , "total3"
                                                  , "total4"
                                                  , "total5"
                                                  , "total6"
                                                  , "total7"
                                                  , "total8"
                                                  , "total9"
                                                  , "total10"
                                                  , "total11"
                                                  , "total12");
            // Sales results skip FormatCostPrice and are returned unchanged.
            return dt;

        }

        /// <summary>
        /// 获取交易单据类型
        /// </summary>
        /// <param name="queryType"></param>
        /// <param name="dlyType"></param>
        /// <param name="dlyTable"></param>
        /// <returns></returns>
        private string GetVchType(int queryType, object[] dlyType, ref string dlyTable)
        {
            // Maps each entry of dlyType to a voucher code and sets dlyTable through ref. For
            // example, queryType 0 with dlyType {0, 2} sets dlybuy and returns "34,143". Each
            // entry is converted with Convert.ToInt16 and used as an index, so a value outside 0
            // to 3 throws IndexOutOfRangeException, and a null dlyType throws at Length.
            string strVchType = string.Empty;
            // The four slots are indexed by the values in dlyType; their codes depend on
            // queryType.
            int[] vchType = new int[4];
            //判断往来方式：进货或销售
            if (queryType == 0)
            {
                // queryType 0 reads from dlybuy. Its slot 3 (code 28) is the code that the
                // callers' SQL negates.
                dlyTable = "dlybuy";
                vchType[0] = 34;
                vchType[1] = 6;
                vchType[2] = 143;
                vchType[3] = 28;
            }
            // queryType 1 reads from dlysale with its own four codes. Any other queryType leaves
            // dlyTable unchanged and the slots at 0.
            if (queryType == 1)
            {
                // Slot 3 here holds 26, which the callers' SQL also subtracts in ProductsQuery and
                // labels separately in ProductsQueryDetail.
                dlyTable = "dlysale";
                vchType[0] = 11;
                vchType[1] = 45;
                vchType[2] = 142;
                vchType[3] = 26;
            }

            //拼成交易类型字符串
            for (int i = 0; i < dlyType.Length; i++)
                strVchType += vchType[Convert.ToInt16(dlyType[i])] + ",";

            // Remove drops the trailing comma. An empty dlyType leaves the string empty, so
            // Remove(-1) throws ArgumentOutOfRangeException.
            strVchType = strVchType.Remove(strVchType.Length - 1);

            // A duplicate index in dlyType repeats its code in the list, which in(...) accepts
            // without changing the result.
            return strVchType;

        }

        /// <summary>
        /// 拼带参数
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        private string PutInParams(DbHelper dbHelper, ProductsQueryParams queryParams)
        {
            // Builds where text for ProductsQueryCompare, whose SQL has no joins. Each filter
            // therefore becomes an "id in (subquery)" against its own table, and tests unqualified
            // btypeid, etypeid, ktypeid and ptypeid columns of the detail table.
            string strwhere = string.Empty;
            //按供应商过滤
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                // Each subquery also matches profileid, so only type codes from the current
                // profile count. The text starts with "and", so it can follow the vchtype in(...)
                // condition directly.
                strwhere += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }
            //按业务员过滤
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                strwhere += "and etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }
            //按仓库过滤
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                strwhere += "and ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }
            //按货物过滤
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                strwhere += "and ptypeid in (select id from ptype where typeid like @ptypeid and profileid=@profileid) ";
            }
            // Every subquery and the final condition name @profileid, so it is bound in every
            // case, whichever filters are set.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            //加上档案主账套
            strwhere += " and profileid=@profileid ";
            return strwhere;
        }


        /// <summary>
        /// Returns the caller's order clause unchanged only when the whole string has the form
        /// "order by" followed by comma-separated column names, each optionally followed by asc or
        /// desc. Any other string becomes empty.
        /// </summary>
        private static string GetOrderClause(string orderstr)
        {
            // Null or empty is returned as is; adding it to the SQL string adds nothing.
            if (string.IsNullOrEmpty(orderstr))
                return orderstr;
            // Column names may contain only word characters, dots and backticks. For example,
            // "order by qty desc, p.usercode" passes, but "order by sum(qty)" or any text after
            // the column list fails, and the query then runs with no order clause.
            return Regex.IsMatch(orderstr,
                @"^\s*order\s+by\s+[\w.`]+(\s+(asc|desc))?(\s*,\s*[\w.`]+(\s+(asc|desc))?)*\s*$",
                RegexOptions.IgnoreCase) ? orderstr : string.Empty;
        }

        /// <summary>
        /// Builds the filter joins for the two month queries. Each condition sits in the ON clause
        /// of an inner join, so a detail row is kept only if its btype, employee or stock row
        /// matches the pattern.
        /// </summary>
        private string GetMonthQueryParams(ProductsQueryParams queryParams)
        {
            string strwhere = string.Empty;
            //按供应商过滤
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                // The join matches on both id and profileid, so a btype row from another profile
                // cannot satisfy it.
                strwhere += "  inner join btype b on a.btypeid = b.id and a.profileid = b.profileid and  b.typeid like @btypeid ";
            }
            //按业务员过滤
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                strwhere += "  inner join employee e on a.etypeid = e.id and a.profileid = e.profileid and e.typeid like @etypeid ";
            }
            //按仓库过滤
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                strwhere += "  inner join stock k on a.ktypeid = k.id and a.profileid = k.profileid  and k.typeid like @ktypeid ";
            }
            // When no filter is set, an empty string is returned and slot {8} adds nothing.
            return strwhere;
        }

    }
    #endregion
}

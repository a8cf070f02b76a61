/*
 * Builds and runs a per-property quantity breakdown for one product from either the purchase or
 * the sale voucher tables, limited to a date range and to optional customer, employee and
 * warehouse filters. ProductsQuery opens its own DbHelper, binds the fixed parameters and asks
 * GetVchType for the voucher type list and the table name. It then appends a join and a like
 * condition for each filter that is given and fills all of these into the SQL template. The result
 * has one row per combination of prop1, prop2 and prop3, with quantity columns summed by voucher
 * type and the property value names joined in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Carpa.Web.Script;
using Carpa.Maths;

namespace Narnia.Report
{
    public class ProductsDetailsQuery
    {
        public DataTable ProductsQuery(object pTypeId, object bTypeId, object eTypeId, object kTypeId, object dlyType, DateTime startDate, DateTime endDate,int queryType)
        {
            // The helper is created and disposed inside this method, so callers pass only filter
            // values, never a connection.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string sqlWhere = string.Empty,tablesql= string.Empty,dlytable=string.Empty;
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@startdate", startDate.ToShortDateString());
                dbHelper.AddParameter("@enddate", endDate.ToShortDateString());
                // queryType is also bound as @dly so the SQL can choose the sign and branch for
                // present and returned quantities: 0 takes the purchase branch and 1 the sale
                // branch.
                dbHelper.AddParameter("@dly", queryType);
                dbHelper.AddParameter("@ptypeid", pTypeId);
                // dlyType must be an object array of indices; GetVchType also sets dlytable, which
                // names both the header table and its _detail table in the SQL.
                string vchtype=GetVchType(queryType, (object[])dlyType,ref dlytable);
                // Each filter adds its join and its condition only when an id is given, so an
                // unfiltered query joins none of btype, employee or stock.
                if (bTypeId != null)
                {
                    dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(bTypeId.ToString()));
                    sqlWhere += " and  b.typeid like @btypeid ";
                    tablesql += "  inner join btype b on a.btypeid = b.id and a.profileid = b.profileid ";
                }
                if (eTypeId != null)
                {
                    dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(eTypeId.ToString()));
                    sqlWhere += " and e.typeid like @etypeid ";
                    tablesql += "    inner join employee e on a.etypeid = e.id and a.profileid = e.profileid  "; 
                }
                if (kTypeId != null)
                {
                    dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(kTypeId.ToString()));
                    sqlWhere += " and k.typeid like @ktypeid ";
                    tablesql += "      inner join stock k on a.ktypeid = k.id and a.profileid = k.profileid   ";
                }
                // Placeholders are {0} voucher type list, {1} header table name, {2} extra joins
                // and {3} extra conditions; ids and dates go through parameters. For types 143 and
                // 142, the sign of c.qty together with a.redword decides whether a line counts as
                // in, out or back quantity. Inner sums are null when no branch matches, hence the
                // ifnull wrappers in the outer select.
                string sql = string.Format(@"select ifnull(qty,0) as qty,ifnull(presentqty,0) as presentqty,
                                                    v1.name prop1name,v2.name prop2name,v3.name prop3name,
                                                    ifnull(inqty,0) as inqty,ifnull(outqty,0) as outqty,ifnull(backqty,0) as backqty
                                                    from (
	                                                        select a.ptypeid,c.prop1,c.prop2,c.prop3,
		                                                        sum(case when vchtype in (34,6,143) then c.qty 
		                                                            when vchtype in (28,11,45,142,26) then  -c.qty
	                                                                end) as qty,
		                                                        sum(case @dly when 0 then case pstatus when 1 then c.qty end
	                                                                when 1 then case pstatus when 1 then -c.qty end 
		                                                            end) as presentqty,
                                                                sum(case when vchtype in (34) then c.qty 
                                                                             when vchtype in (28) then -c.qty 
                                                                             when vchtype in (143) and a.redword=0 and  c.qty>0 then c.qty     
                                                                             when vchtype in (143) and a.redword=1 and  c.qty<0 then c.qty                                                                     
                                                                             end) as inqty,
                                                                sum(case when vchtype in (11,26) then -c.qty                 
                                                                                   when vchtype in (142) and a.redword=0 and c.qty<0 then -c.qty 
                                                                                   when vchtype in (142) and a.redword=1 and c.qty>0 then -c.qty 
                                                                            end) as outqty,
                                                                sum(case @dly when 0 then 
                                                                                  case when vchtype in(6) then -c.qty 
                                                                                        when vchtype in(143) and a.redword = 0 and c.qty<0 then -c.qty
                                                                                        when vchtype in(143) and a.redword = 1 and c.qty>0 then -c.qty
                                                                                  end
                                                                                  else 
                                                                                  case when vchtype in(45) then c.qty 
                                                                                         when vchtype in(142) and a.redword = 0 and c.qty>0 then c.qty
                                                                                         when vchtype in(142) and a.redword = 1 and c.qty<0 then c.qty
                                                                                  end
                                                                             end)  as backqty
                                                            from {1} a force index(IX_profileid_date) inner join {1}_detail c on a.dlyorder = c.dlyorder {2}                                                     
                                                            where a.profileid = @profileid and a.date between @startdate and @enddate {3} and a.vchtype in({0}) and a.ptypeid = @ptypeid
                                                            group by c.prop1,c.prop2,c.prop3
                                                        )a 
                                                        left join ptype_propvalue v1 on a.prop1=v1.id
                                                        left join ptype_propvalue v2 on a.prop2=v2.id
                                                        left join ptype_propvalue v3 on a.prop3=v3.id",vchtype,dlytable,tablesql,sqlWhere);
                return dbHelper.ExecuteSQL(sql);
            }
        }


        /// <summary>
        /// Maps the selected indices to voucher type codes, returns them as a comma-separated list
        /// for the SQL in clause, and picks the table through dlyTable. For example, queryType 0
        /// with dlyType {0, 2} gives "34,143" and "dlybuy"; queryType 1 with {1, 3} gives "45,26"
        /// and "dlysale".
        /// </summary>
        private string GetVchType(int queryType, object[] dlyType,ref string dlyTable)
        {
            String vchStr = string.Empty;
            Int32[] vchType = new int[4];//将销售单和采购单单据类型存起来
            if (queryType == 0)
            {
                dlyTable="dlybuy";
                vchType[0] = 34;
                vchType[1] = 6;
                vchType[2] = 143;
                vchType[3] = 28;
            }
            // A queryType other than 0 or 1 leaves every code at 0 and dlyTable unchanged.
            if (queryType == 1)
            {
                dlyTable = "dlysale";
                vchType[0] = 11;
                vchType[1] = 45;
                vchType[2] = 142;
                vchType[3] = 26;
            }
            // Each element is converted with Convert.ToInt16 and used as an array index, so it
            // must be 0 to 3.
            for (int i = 0; i < dlyType.Length; i++)
                vchStr = vchStr + vchType[Convert.ToInt16(dlyType[i])].ToString() + ",";//取得选中的单据类型
            // Drops the trailing comma; at least one type must be selected, since an empty string
            // would give Remove an index of -1.
            vchStr = vchStr.Remove(vchStr.Length - 1);
            return vchStr;
        }

    }
}

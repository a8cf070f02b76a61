/*
 * Builds a back-money table with one row per login user's employee and one decimal column per
 * qualifying account. Query first loads the accounts that become columns. It then sums voucher
 * amounts for each entering user and account over the date range. ConvertToDataSourceTable merges
 * both results into the employee list and accumulates "total" and "littletotal". ExpandColumns is
 * refilled by every Query, so callers read it afterwards.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class BillerBackMoneyHelper
    {
        DbHelper dbHelper;
        public List<ColumnInfo> ExpandColumns
        {
            get { return expandColumns; }
        }
        List<ColumnInfo> expandColumns = new List<ColumnInfo>();
        public BillerBackMoneyHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// 构造要返回的DataTable
        /// </summary>
        DataTable ConvertToDataSourceTable(DataTable columnTable, DataTable rowTable, BillerBackMoneyParam queryParam)
        {
            DataTable retTable = new DataTable();
            // The fixed columns are usercode, id, fullname, total and littletotal, at indexes 0 to
            // 4; the two totals start at zero for accumulation.
            string sql = @"select employee.usercode,employee.id,employee.fullname,0.0000 total,0.0000 littletotal from loginuser left join employee on loginuser.etypeid=employee.id 
                                    where loginuser.profileid=@profileid and employee.profileid=@profileid and loginuser.deleted<>1";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            retTable = dbHelper.ExecuteSQL(sql);

            // With no accounts, the caller gets only the fixed columns and ExpandColumns stays
            // empty.
            if (columnTable.Rows.Count == 0)
                return retTable;
            int i = 0;
            for (; i < columnTable.Rows.Count; i++)
            {
                // Column names follow "<atypeid>__total", so account 12 becomes "12__total", the
                // same name built from typeid when amounts are copied in.
                DataColumn col = retTable.Columns.Add(columnTable.Rows[i]["atypeid"].ToString() + "__total", typeof(decimal));
                col.Caption = columnTable.Rows[i]["fullname"] as string;//列名
                ColumnInfo info = new ColumnInfo();
                info.caption = col.Caption;
                info.fieldName = col.ColumnName;
                // An account captioned 预收账款 still gets a filled column in the table, but it is
                // never listed in ExpandColumns.
                if (col.Caption == "预收账款")
                {

                }
                else
                {
                    HashObject o = new HashObject();
                    o["typeid"] = columnTable.Rows[i]["atypeid"].ToString();
                    // Membership is tested with a new HashObject holding only typeid, so the
                    // result depends on how exptionTypeid compares HashObjects.
                    if (!queryParam.exptionTypeid.Contains(o))
                    {
                        expandColumns.Add(info);
                    }
                }


            }
            foreach (DataRow r in retTable.Rows)
            {
                DataRow[] tmpr = null;
                // The filter matches summed rows whose InputNo equals this employee's id, giving
                // one row per account.
                tmpr = rowTable.Select(string.Format("InputNo='{0}'", r["id"].ToString()));

                foreach (DataRow t in tmpr)
                {
                    // Every account id in rowTable needs a column created above; otherwise this
                    // assignment fails for a missing column.
                    r[t["typeid"].ToString() + "__total"] = t["total"];
                    // total counts every account, while littletotal skips excluded accounts unless
                    // the exclusion list is empty. For example, 100 on account 5 and 30 on
                    // excluded account 7 give total 130 and littletotal 100.
                    r["total"] = (decimal)r["total"] + (decimal)t["total"];/*记录每行的total*/
                    HashObject o = new HashObject();
                    o["typeid"] = t["typeid"].ToString();
                    if (!queryParam.exptionTypeid.Contains(o) || queryParam.exptionTypeid.Count == 0)
                    {
                        r["littletotal"] = (decimal)r["littletotal"] + (decimal)t["total"];
                    }

                }
                // i is reused. Starting at 4 covers littletotal and every per-account column.
                i = 4;
                for (; i < retTable.Columns.Count; i++)
                {
                    // Cells with no summed amount hold DBNull, whose text is empty; setting them
                    // to 0 keeps sorting and display numeric.
                    if (r[retTable.Columns[i].ColumnName].ToString() == "")
                        r[retTable.Columns[i].ColumnName] = 0.0000m;
                }
            }
            // Only the DefaultView is sorted, so callers must read the view to get this order, and
            // oerdrstr must name columns of this table.
            retTable.DefaultView.Sort = queryParam.oerdrstr;
            return retTable;
        }

        /// <summary>
        /// 查询方法，返回按制单人汇总的回款数据表。
        /// </summary>
        /// <param name="queryParam">查询参数</param>
        /// <returns>每个制单人一行，含合计、小计及各科目金额列</returns>
        public DataTable Query(BillerBackMoneyParam queryParam)
        {
            expandColumns.Clear();
            // Column accounts are leaf (sonnum=0), undeleted accounts under three typeId prefixes,
            // excluding the exact 0000100004 node itself.
            string sql = @"select fullname,id,id atypeid,0 etypeid,0.0000 total,'' efullname,'' usercode from atype
                                where (atype.typeId like '0000100004%' or atype.typeId like '0000100003%' 
                                         or atype.typeId like '0000200005%') 
                                            and profileid=@profileid and typeid !='0000100004' and deleted=0 and sonnum=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable columntable = dbHelper.ExecuteSQL(sql);
            // Amounts are summed per entering user and account over an inclusive date range, and
            // only for the listed vchtype/usedtype pairs. Only the first two prefixes are
            // included, so accounts under 0000200005 keep zero amounts.
            sql = @"select sum(dlya.total) total, atype.id as typeId,atype.id,dlyndx.InputNo,atype.FullName,t.fullname efullname,t.usercode from dlya 
                                                            left join dlyndx on dlyndx.Vchcode=dlya.vchcode
                                                            left join atype on atype.id=dlya.atypeid
                                                            left join (select fullname,usercode,id from loginuser 
                                                            left join employee on loginuser.etypeid=employee.id 
                                                            where loginuser.profileid=@profileid and employee.profileid=@profileid)t
                                                            on dlyndx.InputNo=t.id
                                                            where dlya.profileid=@profileid and dlyndx.profileid=@profileid and dlya.date between @begindate and @enddate 
                                                            and  ((dlya.vchtype=4 and dlya.usedtype = 1) or (dlya.usedtype = 0 and (dlya.vchtype=11 or dlya.vchtype=45 or dlya.vchtype=142)))
                                                            and atype.profileid=@profileid and (atype.typeId like '0000100004%' or atype.typeId like '0000100003%')
                                                            group by dlyndx.InputNo,atype.typeId ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParam.beginDate);
            dbHelper.AddParameter("@enddate", queryParam.endDate);
            DataTable rowtable = dbHelper.ExecuteSQL(sql);
            return ConvertToDataSourceTable(columntable, rowtable, queryParam);
        }
    }
}

/*
 * Builds the consumption detail report for one VIP card over a date range. DoQuery first reads the
 * atype rows whose typeid starts with a fixed prefix and that have no children. It adds one summed
 * column per such row to the SQL. Through FormatColumn it records each column's caption and field
 * name in ExpandColumns, which the pager source reads after the query. GetCardState separately
 * maps a numeric card state to its display name.
 */
using System.Data;
using System.Collections.Generic;

using Carpa.Web.Script;
using Narnia.Report;
namespace Narnia.Assistant.VIPCard
{
    public class VIPCardConsumeDetailHelper
    {
        #region 私有成员
       /// <summary>
       /// Filled only by FormatColumn and never cleared in this class, so a second DoQuery on the
       /// same instance appends the entries again.
       /// </summary>
       private List<ColumnInfo> expandColumns = new List<ColumnInfo>();
       public List<ColumnInfo> ExpandColumns
       {
           get { return expandColumns; }
       }
       private DbHelper dbHelper;
        #endregion

        public VIPCardConsumeDetailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 格式化列 
        /// </summary>
        /// <param name="table"></param>
        private void FormatColumn(DataTable table)
        {
            ColumnInfo info;
            // Each row of the helper table becomes one column entry, with fullname as the caption
            // and the generated alias, such as total0, as the field name.
            foreach(DataRow dr in table.Rows)
             {
                 info = new ColumnInfo();
                 info.caption = dr["fullname"].ToString();
                 info.fieldName = dr["total"].ToString();
                 expandColumns.Add(info);
             }

        }

        /// <summary>
        /// 根据查询条件完成查询
        /// </summary>
        public DataTable DoQuery(VIPCardConsumeDetailParams queryParams)
        {
            string strData = string.Empty;
            string strSql = "select id ,fullname from atype where typeid like '0000100004%' and profileid=@profileid and sonnum=0 and deleted=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable table = dbHelper.ExecuteSQL(strSql);
            DataTable tbTable = new DataTable();
            tbTable.Columns.Add("fullname", typeof(string));
            tbTable.Columns.Add("total", typeof(string));
            int i;
            // Each matching atype row i gets a column alias totali with its own @atypeidi
            // parameter. With two rows named A and B, strData gains total0 and total1, and tbTable
            // maps A to total0 and B to total1, matching the SQL aliases.
            for (i = 0; i < table.Rows.Count; i++)
            {
                DataRow dr = tbTable.NewRow();
                dr["fullname"] = table.Rows[i]["fullname"];
                dr["total"] = "total" + i;
                tbTable.Rows.Add(dr);
                strData += ",round(sum(case when dlya.atypeid =@atypeid" + i + " then   dlya.total  else 0 end),2) total" + i;
                dbHelper.AddParameter("@atypeid" + i, table.Rows[i]["id"]);
            }

           // The inner query sums negated sale quantities and amounts per voucher for the card
           // between the two dates. The outer query joins employee and dlya and splits the dlya
           // totals into fixed columns for three single typeids and the prefix group, with ystotal
           // negated, followed by the generated columns. Because the where clause filters on e and
           // dlya, vouchers with no matching employee or dlya row are dropped.
           strSql = @"select * from (
                                select ndx.vchcode,ndx.redold,ndx.vchtype,ndx.number, ndx.date,
                                 ndx.qty,
                                 round(ndx.total,4) as total,
                                round(sum(case when dlya.atypeid = (select id from atype where typeid='0000100003' and profileid=@profileid) then  dlya.total  else 0 end),2) xjtotal,
                                round(sum(case when dlya.atypeid = (select id from atype where typeid='000040000300003' and profileid=@profileid) then  dlya.total else 0 end),2) yhtotal,
                                round(sum(case when dlya.atypeid = (select id from atype where typeid='0000200005'and profileid=@profileid) then  -dlya.total  else 0 end),2) ystotal,
                                round(sum(case when dlya.atypeid in ( select id from atype where typeid like '0000100004%'and profileid=@profileid) then  dlya.total  else 0 end),2) banktotal" + strData + @"
                                 from 
                                (select 
                                sum(-sale.qty) qty,sum(-sale.total) as total,
                               ndx.vchcode,ndx.vchtype,ndx.redold,number,ndx.date,inputno from dlysale sale, 
                                dlyndx ndx where ndx.vchcode = sale.vchcode  
                                 and ndx.Date BETWEEN  @beginadte  And  @enddate and sale.profileid=@profileid and ndx.profileid=@profileid and sale.vipcardid=@cardid and ndx.vipcardid=@cardid
                                 group by ndx.vchcode,number,ndx.date,inputno) ndx 
                                left join employee e on ndx.inputno = e.id
                                left join dlya on ndx.vchcode = dlya.vchcode
                                where e.profileid=@profileid and dlya.profileid=@profileid
                                group by ndx.vchcode,number,ndx.date,qty,total) f
                                order by date";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@beginadte", queryParams.begin);
            dbHelper.AddParameter("@enddate", queryParams.end);
            dbHelper.AddParameter("@cardid", queryParams.cardid);

            // Column metadata is recorded before the query runs. The result columns come in the
            // order vchcode, redold, vchtype, number, date, qty, total, fixed totals, then
            // generated totals. The pager source counts on this order when it sums from index 5.
            FormatColumn(tbTable);
            return dbHelper.ExecuteSQL(strSql);
        }

        /// <summary>
        /// 得到会员卡状态
        /// </summary>
        public string GetCardState(int state)
        {
            // States 0, 1 and 2 map to in use, disabled and reported lost; any other value gives
            // an empty string.
            string stateName = string.Empty;
            switch (state)
            {
                case 0:  //使用
                    stateName = "使用";
                    break;
                case 1:  //停用
                    stateName = "停用";
                    break;
                case 2:  //挂失
                    stateName = "挂失";
                    break;
                default:
                    stateName = "";
                    break;
            }
            return stateName;
        }
    }

}

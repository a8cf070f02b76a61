/*
 * Builds a pivoted table with one row per inputno, carrying employee usercode and fullname, and
 * one decimal column per atype account with sonnum 0 whose typeId has either of two prefixes.
 * DoQuery loads those accounts into _cashAcounts first, then fills the table from grouped dlya
 * totals. AddSummaryItems and ExpandColumn only read _cashAcounts, so they depend on DoQuery
 * having run. Every account column is named "total" followed by the account id.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [Serializable]
    public class EmployeeRecvedCashQueryParams
    {
        public string begindate = System.DateTime.Today.ToString();
        public string enddate = System.DateTime.Today.ToString();
    }

    [Serializable]
    public class EmployeeRecvedCashPagerDataSource : DbPagerDataSource<EmployeeRecvedCashQueryParams>, IPagerDataColumnExpand
    {

        /// <summary>
        /// Row j holds the fullname and the "total"+id column name of the j-th account. The loops
        /// use Length/2 as the row count because the array always has two columns.
        /// </summary>
        private string[,] _cashAcounts; //属性账户名称和账户ID
        public EmployeeRecvedCashPagerDataSource()
            : base(AppUtils.ConnectionString)
        {
            
        }

        #region Overrides of DbPagerDataSource<EmployeeRecvedCashQueryParams>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            for (int i = 0; i < _cashAcounts.Length / 2; i++)
            {
                items.Add(_cashAcounts[i, 1]);
            }
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            //先查询出来账户是属性的账户
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dtCashAcount = dbHelper.ExecuteSQL("select * from atype where deleted=0 and sonnum=0 and profileid=@profileid and (typeId like '0000100003%' or typeId like '0000100004%') order by id");

            int j = 0;    //列索引
            _cashAcounts = new string[dtCashAcount.Rows.Count, 2];
            foreach (DataRow dr in dtCashAcount.Rows)
            {
                _cashAcounts[j, 0] = dr["fullname"].ToString();
                _cashAcounts[j, 1] = "total" + dr["id"].ToString();
                j++;
            }

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParams.begindate);
            dbHelper.AddParameter("@enddate", queryParams.enddate);
            // The inner query sums dlya totals per inputno and account for the date range, limited
            // to the listed vchtype/usedtype pairs and the same account prefixes. The outer query
            // adds the employee's usercode and fullname and orders by inputno, an order the pivot
            // loop below depends on.
            string sql = "select a.atypeid,b.inputno,sum(a.total) total from dlya a "+
                "left join dlyndx b on a.vchcode=b.vchcode " +
                "left join atype c on a.atypeid=c.id "+
                "where a.profileid=@profileid and a.`date` between @begindate and @enddate and   " +
                "((a.vchtype=4 and a.usedtype = 1) or (a.usedtype = 0 and (a.vchtype=11 or a.vchtype=45 or a.vchtype=142))) and " +
                " (c.typeId like '0000100003%' or c.typeId like '0000100004%') "+
                " group by b.inputno,a.atypeid";
                sql = "select a.inputno,a.atypeid,c.usercode,c.fullname,a.total from (" + sql + " ) a " +
                    " left join atype b on a.atypeid=b.id " +
                    "left join employee c on a.inputno=c.id and c.deleted = 0 order by a.inputno";
            DataTable innerTable = dbHelper.ExecuteSQL(sql);
            DataTable returnTable = new DataTable();
            // Copies every query column except the last one, total. The result therefore starts
            // with inputno, atypeid, usercode and fullname, each defaulting to 0.
            for (j = 0; j < innerTable.Columns.Count-1; j++)
            {
                DataColumn dc = new DataColumn();
                DataColumn dmp = innerTable.Columns[j];
                dc.DataType = dmp.DataType;
                dc.ColumnName = dmp.ColumnName;
                if (dc.DataType == typeof(string))
                {
                    dc.MaxLength = dmp.MaxLength;
                }
                dc.DefaultValue = 0;
                returnTable.Columns.Add(dc);
            }
            // Adds one decimal column per account, defaulting to 0, so an account with no receipts
            // reads 0.
            for (j = 0; j < _cashAcounts.Length / 2; j++)
            {
                DataColumn dc = new DataColumn();
                dc.DataType = typeof(decimal);
                dc.ColumnName = _cashAcounts[j,1];
                dc.DefaultValue = 0;
                returnTable.Columns.Add(dc);
            }

            string inputno = "";
            DataRow newDataRow = null;
            // Because rows arrive sorted by inputno, a new output row starts whenever inputno
            // changes, and each later row with the same inputno fills only its own account column.
            // For example, rows (7, account 12, 100) and (7, account 15, 50) become one row with
            // total12=100 and total15=50.
            foreach (DataRow dr in innerTable.Rows)
            {
                string temp = dr["inputno"].ToString();
                if (temp != inputno)
                {
                    // ItemArray has five values while the result has only four base columns, so
                    // the fifth value, total, lands in the first account column. Index 4 is reset
                    // to 0 to clear it before the per-account fill.
                    inputno = temp;
                    //从sql语句拷贝全部记录
                    newDataRow = returnTable.Rows.Add(dr.ItemArray);
                    //然后清空收款金额
                    newDataRow[4] = 0;
                }

                try
                {
                    // Only positive totals are written; a zero or negative sum leaves the default
                    // 0. An atypeid without a matching column makes the row indexer throw
                    // ArgumentException, which is caught, so that amount is dropped.
                    if(decimal.Parse(dr["total"].ToString()) > 0)
                        newDataRow["total" + dr["atypeid"].ToString()] = dr["total"];
                }
                catch (ArgumentException)
                {
                    //忽略
                }
            }
            return returnTable;
        }



        /// <summary>
        /// Describes the dynamic account columns to the grid. Each account supplies its fullname as
        /// the caption and its "total"+id as the data field, and gets a numbered report field
        /// starting at 职员1收款.
        /// </summary>
        public void ExpandColumn(ColumnExpandInfo info)
        {
            using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
            {
                info.Name = "Employee";
                for (int i = 0; i < _cashAcounts.Length / 2; i++)
                {
                    info.Captions.Add(_cashAcounts[i,0]);
                    info.DataFields.Add(_cashAcounts[i,1]);
                    info.ReportFields.Add("职员"+ (i+1) + "收款");
                }
            }
        }
        #endregion
    }
}

/*
 * Produces a stock layout report with one row per product and one quantity column per stock,
 * counting only stocks with deleted 0, sonnum 0 and a typeid other than '00000'. DoQuery first
 * reads those stocks into _stocks as caption and column-name pairs. It then queries every product
 * and stock combination with its quantity and pivots the rows into one row per product, including
 * a total qty. ExpandColumn exposes the same _stocks pairs as the report's Stock columns, so it
 * relies on DoQuery having run on the same instance.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Narnia.Assistant;
namespace Narnia.Report
{
    public class GoodsStockLayoutReport : DbPage<PTypeBaseInfoQueryParams>
    {
        public override void Initialize()
        {
            base.Initialize();
            // pageParams holds this DbPage's PTypeBaseInfoQueryParams, which are passed straight
            // to the data source.
            this.Context["datasource"] = new GoodsStockLayoutPagerDataSource(this.pageParams);
        }
    }

    [Serializable]
    public class GoodsStockLayoutPagerDataSource : DbPagerDataSource<PTypeBaseInfoQueryParams>, Carpa.Web.Script.IPagerDataColumnExpand
    {
        /// <summary>
        /// Row i holds stock i's full name in column 0 and its generated column name qty&lt;id&gt;
        /// in column 1.
        /// </summary>
        private string[,] _stocks;

        public GoodsStockLayoutPagerDataSource(PTypeBaseInfoQueryParams queryParams)
            : base(AppUtils.ConnectionString)
        {
            this.queryParams = queryParams;
        }


        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dtStock = dbHelper.ExecuteSQL(@"select * from stock where deleted=0 and sonnum=0 and profileid=@profileid and typeid<>'00000' order by id");
            int i = 0;
            this._stocks = new string[dtStock.Rows.Count, 2];
            foreach (DataRow row in dtStock.Rows)
            {
                this._stocks[i, 0] = row["fullname"].ToString();
                this._stocks[i, 1] = "qty" + row["id"].ToString();
                i++;
            }

            // @profileid is added again for the main query; GetQueryCondition adds its own
            // parameters to the same DbHelper and returns the matching condition text.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sqlCondition = PTypeBaseInfoQueryParams.GetQueryCondition(dbHelper, queryParams);

            // The inner join without ON yields every product and stock pair. The left join to
            // goodsstocks fills qty, and ifnull gives 0 where no stock row exists. Ordering by
            // ptypeid, then ktypeid, keeps each product's rows together, which the pivot below
            // depends on.
            string sql = @"select a.ptypeid,a.ktypeid,a.usercode,a.goodsname fullname, a.stockname,ifnull(b.qty, 0) qty from 
 (
  select * from 
  (
    select a.id as ptypeid,a.usercode,a.fullname as goodsname from ptype as a 
    where a.deleted=0 and a.sonnum=0 and a.profileid=@profileid" + sqlCondition + @"
  ) a 
  inner join 
  (
    select id as ktypeid,fullname as stockname from stock where deleted=0 and sonnum=0 and typeid<>'00000' and profileid=@profileid
  ) b
) a 
 left join goodsstocks b on a.ptypeid=b.ptypeid and a.ktypeid=b.ktypeid and b.profileid=@profileid
 where (1=1) 
 order by a.ptypeid,a.ktypeid";

            DataTable dtv = dbHelper.ExecuteSQL(sql);
            DataTable dtvm = new DataTable();
            // The output table starts with the same columns as the query result, then receives one
            // decimal column per stock, named as in _stocks.
            for (i = 0; i < dtv.Columns.Count; i++)
            {
                DataColumn mdc = new DataColumn();
                DataColumn vdc = dtv.Columns[i];
                mdc.DataType = vdc.DataType;
                mdc.ColumnName = vdc.ColumnName;
                if (mdc.DataType == typeof(System.String))
                {
                    mdc.MaxLength = vdc.MaxLength;
                }
                dtvm.Columns.Add(mdc);
            }
            // For a two-column array, Length is the number of rows times 2, so Length / 2 is the
            // stock count.
            for (i = 0; i < this._stocks.Length / 2; i++)
            {
                DataColumn mdc = new DataColumn();
                mdc.DataType = typeof(System.Decimal);
                mdc.ColumnName = this._stocks[i, 1];
                dtvm.Columns.Add(mdc);
            }
            string ptypeno = "";
            DataRow drm = null;
            // The first row of each ptypeid is copied into a new output row, and later rows for
            // that product add their qty to it, so qty ends as the product total. For example,
            // rows (p1, stock 1, 3) and (p1, stock 2, 5) become one row with qty 8, qty1 3 and
            // qty2 5.
            foreach (DataRow dr in dtv.Rows)
            {
                string vptypeno = dr["ptypeid"].ToString();
                if (vptypeno != ptypeno)
                {
                    ptypeno = vptypeno;
                    drm = dtvm.Rows.Add(dr.ItemArray);
                }
                else
                {
                    drm["qty"] = (Decimal)dr["qty"] + (Decimal)drm["qty"];
                }
                // If no column qty<ktypeid> exists, the indexer throws ArgumentException, and that
                // row's qty is subtracted back out of the total. Only stocks in _stocks therefore
                // count; on a product's first row the subtraction returns the copied qty to 0.
                try
                {
                    drm["qty" + dr["ktypeid"].ToString()] = dr["qty"];
                }
                catch (ArgumentException)
                {
                    drm["qty"] = (Decimal)drm["qty"] - (Decimal)dr["qty"];
                }
            }
            return dtvm;
        }


        /// <summary>
        /// Each stock in _stocks adds a caption, its data field, and a report field named 仓库N数量,
        /// with N counting from 1.
        /// </summary>
        public void ExpandColumn(ColumnExpandInfo info)
        {
            using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
            {
                info.Name = "Stock";
                for (int i = 0; i < this._stocks.Length / 2; i++)
                {
                    info.Captions.Add(this._stocks[i, 0]);
                    info.DataFields.Add(this._stocks[i, 1]);
                    info.ReportFields.Add("仓库" + (i + 1) + "数量");
                }
            }
        }
    }
}

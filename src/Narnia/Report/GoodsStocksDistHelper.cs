/*
 * Builds the goods-by-location stock table for one level of the product tree. DoQuery pairs every
 * allowed location with every child product of parid and sums their stock. For rows with sonnum >
 * 0 it swaps in a second sum over products that match a typeid pattern. FormatTable then pivots
 * the rows into one row per product, with a qty and total column pair per location. GetTotal picks
 * the amount formula from pricemode; for pricemode 0 and 2 the amount columns also pass through
 * AppUtils.FormatCostPrice. expandColumns is filled in FormatTable and read through ExpandColumns
 * after DoQuery returns.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    public class GoodsStocksDistHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// Holds two entries per location, in stockTable order. It is only appended to, and the
        /// data source creates a new helper for each query, so each list covers one run.
        /// </summary>
        private List<ColumnInfo> expandColumns = new List<ColumnInfo>();
        private string allowIds = string.Empty;
        public GoodsStocksDistHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            // The allowed location ids are fetched once per instance and inserted into both
            // location queries.
            allowIds = new Narnia.BaseInfo.BaseInfoLimitPower().GetAllowIds(Narnia.BaseInfo.BaseInfoType.Stock);
        }
        public List<ColumnInfo> ExpandColumns
        {
            get { return expandColumns; }
        }
        public DataTable DoQuery(GoodsStocksDistParam queryParams)
        {
            string totalStr = GetTotal(queryParams);
            // The comma join of k and p gives one row per location and child product, and the left
            // join keeps pairs with no stock, giving qty 0 through ifnull. For example, 3
            // locations and 4 products give 12 rows after grouping by p.id and k.id.
            string sql = string.Format(@" select p.id ,p.parid,p.typeId,p.parTypeId,p.sonnum,p.usercode,p.fullname as pfullname,p.standard,p.type,p.area,p.unit1,round(ifnull(sum(s.qty),0),4) as qty,{0},k.id as kid,k.fullname
                                 from 
                                (
                                (select * from stock where profileid=@profileid and parid!=0 and deleted=0 and id in ({1}) ) k ,
                                (select * from ptype where profileid=@profileid and deleted=0 and parid=@parid ) p 
                                )
                                left join (select * from goodsstocks where profileid=@profileid) s on(s.KtypeId=k.id and s.PtypeId=p.id )
                                group by p.id,k.id order by p.typeid,k.typeid ", totalStr, allowIds);
            // parid 0 stands for the top level and is replaced by the root ptype id before
            // binding. queryParams itself is changed, so the root id stays in it.
            if (queryParams.parid == 0)
            {
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@parid", queryParams.parid);
            DataTable firstTable = dbHelper.ExecuteSQL(sql);
            foreach (DataRow row in firstTable.Rows)
            {
                // For a row with children, a second query sums stock at the same location for
                // every product whose typeid matches the pattern that AppUtils.GetLeftLikeStr
                // builds from the row's typeid.
                if (int.Parse(row["sonnum"].ToString()) > 0)
                {
                    sql = "select round(ifnull(sum(s.qty),0),4) as qty," + totalStr + " ,p.typeid ,s.ktypeid as kid from  goodsstocks s left join (select * from ptype where profileid=@profileid and deleted=0) p\r\n                                 on s.ptypeid=p.id where s.profileid=@profileid and p.typeid like @typeid and s.ktypeid=@ktypeid";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(row["typeid"].ToString()));
                    dbHelper.AddParameter("@ktypeid", row["kid"]);
                    IHashObject ht = dbHelper.SelectFirstRow(sql);
                    // An empty kid means the sum matched no stock row, and the row keeps its
                    // figures from the first query. Otherwise the figures are replaced only when
                    // the location ids agree, which needs both values unboxed as ulong.
                    if (!ht["kid"].ToString().Equals(string.Empty))
                    {
                        if ((ulong)row["kid"] == (ulong)ht["kid"])
                        {
                            row["qty"] = ht["qty"];
                            row["total"] = ht["total"];
                        }
                    }

                }
            }

            // secondTable lists the child product ids in rowindex, typeid order; it decides which
            // products appear and in what order.
            sql = "select id from ptype where profileid=@profileid and deleted=0 and parid=@parid order by rowindex,typeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@parid", queryParams.parid);
            DataTable secondTable = dbHelper.ExecuteSQL(sql);//查询出parid所属的id

            sql = "select id,typeid,fullname from stock where profileid=@profileid and parid!=0 and deleted=0  and id in(" + allowIds + ") order by typeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // stockTable repeats the location query with ids and names; its row order gives each
            // location its column index i.
            DataTable stockTable = dbHelper.ExecuteSQL(sql);

            var formatTable = FormatTable(firstTable, secondTable, stockTable, queryParams);

            #region 无效库存 成本为0
            string[] costPriceColumns = new string[0];
            List<string> lst = new List<string>();
            // Only pricemode 0 and 2 send the amount columns, every i_total plus total, through
            // AppUtils.FormatCostPrice.
            if (queryParams.pricemode == 0 || queryParams.pricemode == 2)
            {
                // Uses the same column arithmetic as AddSummaryItems: 9 fixed columns, a pair per
                // location, then qty and total.
                int rightColumnsNum = formatTable.Columns.Count - 9;
                for (int i = 0; i < (rightColumnsNum - 2) / 2; i++)
                {
                    lst.Add(i + "_total");
                }
                lst.Add("total");
            }


            if (lst.Count > 0)
            {
                costPriceColumns = lst.ToArray();
                formatTable = AppUtils.FormatCostPrice(formatTable, costPriceColumns);
            }
            #endregion
            // The sort is set only on the DefaultView; the rows themselves stay in secondTable
            // order.
            formatTable.DefaultView.Sort = queryParams.orderstr;
            return formatTable;
        }

        private DataTable FormatTable(DataTable allDataTable, DataTable pidTable, DataTable kidTable, GoodsStocksDistParam queryParams)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("id", typeof(ulong));
            dt.Columns.Add("typeid", typeof(string));
            dt.Columns.Add("sonnum", typeof(int));
            dt.Columns.Add("usercode", typeof(string));
            dt.Columns.Add("pfullname", typeof(string));
            dt.Columns.Add("standard", typeof(string));
            dt.Columns.Add("type", typeof(string));
            dt.Columns.Add("area", typeof(string));
            dt.Columns.Add("unit1", typeof(string));
            // Each location gets i_qty then i_total, plus two ColumnInfo entries with the same
            // caption; the /2 loops elsewhere depend on this paired layout.
            for (int i = 0; i < kidTable.Rows.Count; i++)
            {
                DataColumn dcQty = dt.Columns.Add(i + "_qty", typeof(decimal));
                DataColumn dcTotal = dt.Columns.Add(i + "_total", typeof(decimal));
                ColumnInfo infoQty = new ColumnInfo();
                infoQty.caption = kidTable.Rows[i]["fullname"].ToString();
                expandColumns.Add(infoQty);
                ColumnInfo infoTotal = new ColumnInfo();
                infoTotal.caption = kidTable.Rows[i]["fullname"].ToString();
                expandColumns.Add(infoTotal);
            }
            dt.Columns.Add("qty", typeof(decimal));
            dt.Columns.Add("total", typeof(decimal));

            for (int i = 0; i < pidTable.Rows.Count; i++)
            {
                bool isExist = false;
                // Each child product's rows are found by id with DataTable.Select; a product with
                // no rows there produces no output row.
                DataRow[] rows = allDataTable.Select(string.Format("id='{0}'", pidTable.Rows[i]["id"]));
                if (rows.Length > 0)
                {
                    DataRow row = dt.NewRow();
                    row["id"] = rows[0]["id"];
                    row["typeid"] = rows[0]["typeid"];
                    row["sonnum"] = rows[0]["sonnum"];
                    row["usercode"] = rows[0]["usercode"];
                    row["pfullname"] = rows[0]["pfullname"];
                    row["standard"] = rows[0]["standard"];
                    row["type"] = rows[0]["type"];
                    row["area"] = rows[0]["area"];
                    row["unit1"] = rows[0]["unit1"];
                    decimal qtySum = 0;
                    decimal totalSum = 0;
                    // A location's pair is matched by name, not by id, and the first row with that
                    // name fills the pair and ends the inner loop.
                    for (int j = 0; j < expandColumns.Count / 2; j++)
                    {
                        for (int k = 0; k < rows.Length; k++)
                        {
                            if (expandColumns[j * 2].caption == rows[k]["fullname"].ToString())
                            {
                                row[j + "_qty"] = rows[k]["qty"];
                                row[j + "_total"] = rows[k]["total"];
                                decimal qty =Convert.ToDecimal(rows[k]["qty"]);
                                decimal total =Convert.ToDecimal(rows[k]["total"]);
                                //数量或金额有一项不为0时标记为真true
                                if (qty != 0 || total != 0)
                                    isExist = true;
                                // The per-location values add up into the row's qty and total; for
                                // example 2 at one location and 3 at another give qty 5.
                                qtySum += qty;
                                totalSum += total;
                                
                                break;
                            }
                        }
                    }
                    row["qty"] = qtySum;
                    row["total"] = totalSum;
                    // A nonzero filter keeps only products with a nonzero qty or total at some
                    // location; filter 0 keeps every product.
                    if (queryParams.filter != 0)
                    {
                        if (isExist) dt.Rows.Add(row);
                    }
                    else dt.Rows.Add(row);

                }
            }
            return dt;
        }

        /// <summary>
        /// pricemode 0 sums the stored totals. Modes 1, 3, 4 and 5 multiply the summed qty by
        /// preprice, preprice2, preprice3 or preprice4. Any other value, including 2, uses qty
        /// times recprice and falls back to the stored total when that product is 0. Amounts are
        /// rounded to 2 places, quantities to 4.
        /// </summary>
        private string GetTotal(GoodsStocksDistParam queryParams)
        {
            string reStr = string.Empty;
            switch (queryParams.pricemode)
            {
                case 0:
                    reStr = "round( ifnull(sum(s.total),0),2) as total ";
                    break;
                case 1:
                    reStr = "round(ifnull(sum(s.qty)*p.preprice,0),2) as total";
                    break;
                case 3:
                    reStr = "round(ifnull(sum(s.qty)*p.preprice2,0),2) as total";
                    break;
                case 4:
                    reStr = "round(ifnull(sum(s.qty)*p.preprice3,0),2) as total";
                    break;
                case 5:
                    reStr = "round(ifnull(sum(s.qty)*p.preprice4,0),2) as total";
                    break;
                default:
                    reStr = "round((case ifnull(sum(s.qty)*p.recprice,0) when 0 then ifnull(sum(s.total),0) else ifnull(sum(s.qty)*p.recprice,0) end),2) as total";
                    break;
            }
            return reStr;
        }
    }
}

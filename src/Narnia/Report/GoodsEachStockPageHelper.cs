/*
 * Supplies stock figures for one product code and its subtree. The constructor reads the product's
 * recent price. GetEachStockState totals quantity and amount for each warehouse the login user may
 * see, reading from a table the caller chooses, and prepends a grand-total row before cost-price
 * formatting.
 */
using System;
using System.Data;
using System.Linq;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class GoodsEachStockPageHelper
    {
        public decimal recentPrice = 0;
        public GoodsEachStockPageHelper(string pid, string sonnum)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@pid", pid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // ifnull makes recprice 0 when the column is null; if no product row matches,
                // recentPrice stays 0.
                DataRow dr = dbHelper.ExecuteFirstRowSQL("select ifnull(recprice, 0) recprice from ptype  where typeid=@pid and profileid=@profileid");
                if (null != dr)
                {
                    this.recentPrice = (decimal)dr["recprice"];
                }
            }
        }


        public static object GetEachStockState(string tableName, string pid)
        {
            bool bLook = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@pid", pid);
                
                //商品库存权限
                Narnia.BaseInfo.BaseInfoLimitPower baseInfoLimitPower = new Narnia.BaseInfo.BaseInfoLimitPower();
                // The allowed warehouse ids are spliced into the IN list as text, while pid and
                // profileid stay bound parameters.
                String ids = baseInfoLimitPower.GetAllowIds(BaseInfo.BaseInfoType.Stock);

                // Warehouses come first in a left join, so each allowed warehouse gets a row even
                // without stock, showing qty 0 and total 0. pid matches as a prefix of typeid, so
                // a pid of 001 also covers 00101.
                string tSql = " select  ifnull(sum(a.qty),0) as qty, round(ifnull(sum(a.total),0),2)  total, k.fullname   from  (select * from stock where profileid=@profileid and leveal>0 and deleted=0 and id in ( " + ids + ") ) k  left join  (  select s.Qty,s.Total,s.KtypeId from " + QuoteIdentifier(tableName) + " s inner join (select * from ptype where profileid=@profileid and deleted=0 and typeid like concat(@pid, '%')  ) p on s.ptypeid=p.id  ) a on k.id=a.ktypeid  group by k.id";
                DataTable dt = dbHelper.ExecuteSQL(tSql);
                double qty = 0;
                double total = 0;
                // Values that fail to parse as double are skipped, so they add nothing to the
                // grand total.
                foreach (DataRow dr in dt.Rows)
                {
                    double n;
                    if (double.TryParse(dr["qty"].ToString(), out n))
                    {
                        qty += n;
                    }
                    if (double.TryParse(dr["total"].ToString(), out n))
                    {
                        total += n;
                    }
                }
                IHashObjectList h = DbHelper.DataTableToObjectList(dt);
                IHashObject ho = new HashObject();
                ho.Add("qty", qty);
                ho.Add("total", total);
                ho.Add("fullname", "全部仓库合计");
                // Index 0 puts the total row, labelled 全部仓库合计, above the per-warehouse rows.
                h.Insert(0, ho);
                return AppUtils.FormatCostPrice(h, new string[] { "total" });
            }
        }

        /// <summary>
        /// Wraps the table name in backticks and doubles any backtick inside it, so a`b becomes
        /// `a``b`; null gives an empty quoted name.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "`" + (name ?? string.Empty).Replace("`", "``") + "`";
        }

    }

}

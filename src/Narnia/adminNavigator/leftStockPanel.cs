/*
 * Feeds a stock dashboard panel. Initialize opens one DbHelper and fills the context with: counts
 * of products above and below their warning limits, total stock value, the current period's in and
 * out money, and three top-five lists. Each web method rebuilds one list. Key "0" selects the
 * current-period query, and any other key, null included, selects the all-time query.
 * leftStockPanelHelper uses the DbHelper it is given and adds @profileid again before every
 * statement. Current-period queries read the period from sysdata where subname is 'period', and
 * ratios worked out in C# are rounded to two decimals.
 */
using System;
using System.Data;
using System.Web;

using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.adminNavigator
{
    #region ==========  Page  ==========

    [NeedLogin]
    public class leftStockPanel : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // The using block disposes the connection after every query has run; the helper only
            // borrows it.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftStockPanelHelper helper = new leftStockPanelHelper(dbHelper);
                // Each alarm query returns one row whose total column holds the count.
                Context["loweralerm"] = helper.DoQueryGoodsStockLowerAlerm()["total"];
                Context["upperalerm"] = helper.DoQueryGoodsStockUpperAlerm()["total"];

                // The "0.##" format drops trailing zeros, so 1234.5000 shows as 1234.5 and 80.0000
                // as 80.
                Context["stocktotal"] = Convert.ToDecimal(helper.QueryGoodsStockTotalMoney()["total"]).ToString("0.##");

                // Both amounts come from the same single row.
                IHashObject row = helper.QueryGoodsInOutStock();
                Context["instockmoney"] = Convert.ToDecimal(row["instockmoney"]).ToString("0.##");
                Context["outstockmoney"] = Convert.ToDecimal(row["outstockmoney"]).ToString("0.##");

                Context["list"] = helper.QueryGoodsSaleMonth();

                Context["listbuy"] = helper.QueryBuyBtypeMonth();
          
                Context["listptypesalebuy"] = helper.QueryPtypeSaleBuyMonth();
            }
        }

        /// <summary>
        /// Key "0" returns the current period's top five purchased products; any other key returns
        /// the all-time list.
        /// </summary>
        [WebMethod]
        public IHashObjectList doChangeBuyBtype(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftStockPanelHelper helper = new leftStockPanelHelper(dbHelper);

                if (key == "0")
                { 
                    return helper.QueryBuyBtypeMonth();
                }
                else
                { 
                    return helper.QueryBuyBtype();
                }
            }
        }

        [WebMethod]
        public IHashObjectList doChangeSaleBtype(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftStockPanelHelper helper = new leftStockPanelHelper(dbHelper);

                if (key == "0") 
                {
                    return helper.QueryGoodsSaleMonth();
                }
                else
                { 
                    return helper.QueryGoodsSale();
                }
            }
        }
         
        /// <summary>
        /// Returns DataRow objects rather than IHashObjectList, because the rate ranking is sorted
        /// in a DataTable.
        /// </summary>
        [WebMethod]
        public DataRow[] doQueryPtypeSaleBuy(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftStockPanelHelper helper = new leftStockPanelHelper(dbHelper);

                if (key == "0") 
                {
                    return helper.QueryPtypeSaleBuyMonth();
                }
                else
                { 
                    return helper.QueryPtypeSaleBuy();
                }
            }
        }
    }

    #endregion

    #region ==========  PageHelper  ==========

    public class leftStockPanelHelper
    {
        private DbHelper dbHelper;

        public leftStockPanelHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Counts products whose summed stock over all GoodsStocks rows is above WarnUp. A product
        /// with no stock rows sums to 0 through the left join and IFNULL, and a WarnUp of 0 turns
        /// the check off. For example, WarnUp 100 with stock rows of 60 and 50 gives 110 &gt; 100,
        /// so that product is counted.
        /// </summary>
        public IHashObject DoQueryGoodsStockUpperAlerm() 
        {
            string sql = @" select count(*) total from (  SELECT a.id, a.WarnUp as qty_limit, a.WarnDown, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY
     FROM ptype a LEFT JOIN GoodsStocks b
       ON a.id = b.PTypeID  and b.profileid=@profileid
   Where a.profileid=@profileid and a.deleted=0
    GROUP BY a.id ,a.WarnUp, a.WarnDown
   HAVING SUM(IFNULL(b.Qty, 0)) > a.WarnUp and a.WarnUp<>0) as warn left join ptype on warn.id=ptype.id and ptype.profileid=@profileid ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());  
            
            return dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// Works like the upper alarm but tests qty &lt; WarnDown, with a WarnDown of 0 turning the
        /// check off. For example, WarnDown 10 with no stock rows gives 0 &lt; 10, so a product
        /// with no stock is counted.
        /// </summary>
        public IHashObject DoQueryGoodsStockLowerAlerm() 
        {
            string sql = @" select count(*) total from (  SELECT a.id, a.WarnUp, a.WarnDown as qty_limit, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY
     FROM ptype a LEFT JOIN GoodsStocks b
       ON a.id = b.PTypeID and b.profileid=@profileid
     Where a.profileid=@profileid and a.deleted=0
    GROUP BY a.id,a.WarnUp, a.WarnDown
   HAVING SUM(IFNULL(b.Qty, 0)) < a.warndown and a.WarnDown<>0 ) as warn left join ptype on warn.id=ptype.id and ptype.profileid=@profileid  ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return dbHelper.SelectSingleRow(sql);
        }

 
        /// <summary>
        /// Starts from top-level products (leveal = 1), joins every product whose typeid begins
        /// with that typeid, and then joins their stock rows. With no group by, the sums cover all
        /// of those trees together, and ifnull turns "no stock" into 0. The page reads only total.
        /// </summary>
        public IHashObject QueryGoodsStockTotalMoney() 
        {
            string sql = @"select a.id,ifnull(sum(c.qty), 0) qty, ifnull(sum(c.total), 0) total 
                                    from ( select id,typeid from ptype a 
                                    where  a.leveal=1 and a.deleted=0 and a.profileid=@profileid ) a 
                                     left join ptype b on b.profileid=@profileid and b.typeid like concat(a.typeid, '%') 
                                    left join goodsstocks c on c.ptypeid=b.id and c.profileid=@profileid ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// Combines three current-period sources: dlybuy valued by tptotal, dlysale by costtotal,
        /// and dlyother by total for the listed voucher types. Rows with positive qty count as in
        /// money. Rows with negative qty count as out money with the sign flipped, so a row with
        /// qty -2 and value -40 adds 40 to out.
        /// </summary>
        public IHashObject QueryGoodsInOutStock() 
        {
            string sql = @"select ifnull(sum(a.instockMoney),0) instockMoney,ifnull(sum(a.outstockMoney),0) outstockMoney from (
                                          select sum(if(qty>0,tptotal,0)) instockMoney,-sum(if(qty<0,tptotal,0)) outstockMoney 
                                                   from dlybuy where profileid=@profileid and period = (
                                                          select subvalue from sysdata where profileid=@profileid and subname='period')

                                     union

                                         select sum(if(qty>0,costtotal,0)) instockMoney,-sum(if(qty<0,costtotal,0)) outstockMoney 
                                                  from dlysale where profileid=@profileid and period = (
                                                          select subvalue from sysdata where profileid=@profileid and subname='period')
                                   union
                                      select sum(if(qty>0,total,0)) instockMoney,-sum(if(qty<0,total,0)) outstockMoney 
                                                from dlyother where profileid=@profileid and vchtype in (14,9,16,21) and period = (
                                                        select subvalue from sysdata where profileid=@profileid and subname='period')
                                   ) a";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// Both queries negate their sums, so values the table stores as negative come out
        /// positive. The first gives the all-time sales total. The second gives the five products
        /// with the largest totals, and each row starts with proportion 0.
        /// </summary>
        public IHashObjectList QueryGoodsSale() 
        {
            string totalsql = @"select -sum(qty) qty,-sum(tptotal) total from dlysale where profileid=@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId()); 
            IHashObject total = dbHelper.SelectFirstRow(totalsql);

            string sql = @" select -sum(tptotal) total,-sum(qty) qty,0 proportion ,fullname 
                             from dlysale left join ptype on dlysale.ptypeid=ptype.id 
                                 where dlysale.profileid=@profileid and ptype.profileid=@profileid 
                              group by ptypeid  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);
             
            // An empty value, as when there are no sales rows, is read as 0.
            decimal total2 = total["total"].ToString() == "" ? 0 : Convert.ToDecimal(total["total"]);
            foreach (HashObject row in list) {
                
                // proportion is the row total divided by the overall total, times 100: a product
                // with 250 out of 1000 gets 25.00. It keeps the SQL's 0 when the overall total is
                // 0.
                if (total2 != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total2 * 100, 2);

            }

            return list;
        }

        /// <summary>
        /// Same as QueryGoodsSale, restricted to the period stored in sysdata for the profile.
        /// </summary>
        public IHashObjectList QueryGoodsSaleMonth() 
        {
            string totalsql = @"select -sum(qty) qty,-sum(tptotal) total from dlysale where profileid=@profileid and  period=(select subvalue from sysdata where profileid=@profileid and subname='period')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject total = dbHelper.SelectFirstRow(totalsql);

            string sql = @"select -sum(tptotal) total,-sum(qty) qty,0 proportion ,fullname 
                         from dlysale left join ptype on dlysale.ptypeid=ptype.id 
                         where dlysale.profileid=@profileid and ptype.profileid=@profileid 
                          and  period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                           group by ptypeid order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);
         
           
            decimal total2 = total["total"].ToString() == "" ? 0 : Convert.ToDecimal(total["total"]);
            foreach (HashObject row in list) {
                
                if (total2 != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total2 * 100, 2);

            }

            return list;
        }

 
        /// <summary>
        /// Rows with ktypeid 3 are subtracted, and all other dlybuy rows are added, for both qty
        /// and dptotal. The union joins the two signed parts, and the outer query sums them into a
        /// net figure per product. For example, 500 from other rows and 100 from ktypeid 3 give a
        /// net total of 400. The five products with the largest net totals are kept, and each gets
        /// a proportion of the overall net total.
        /// </summary>
        public IHashObjectList QueryBuyBtype() 
        {
            string totalsql= @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.dptotal) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, ifnull(ktypeid,0) ktypeid from dlybuy d
                                                                            where d.profileid=@profileid and ktypeid=3  
                                      ) k ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());  

            IHashObject total = dbHelper.SelectFirstRow(totalsql);

            string sql = @" select sum(k.qty) qty,sum(k.total) total,k.ptypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                        group by d.ptypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3  
                                     group by d.ptypeid  
                                    ) k group by ptypeid order by total desc  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            
            // An empty overall total is read as 0, which leaves every proportion at 0.
            decimal total2 = total["total"].ToString() == "" ? 0 : Convert.ToDecimal(total["total"]);
            foreach (HashObject row in list)
            {

                if (total2 != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total2 * 100, 2);

            }

            return list;
        }

        /// <summary>
        /// Same netting as QueryBuyBtype, restricted to the current period in both the total and
        /// the per-product query.
        /// </summary>
        public IHashObjectList QueryBuyBtypeMonth() 
        {
            string totalsql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.dptotal) total from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                      and   period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total from dlybuy d
                                                                            where d.profileid=@profileid and ktypeid=3   and
                                       period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                      ) k ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());  

            IHashObject total = dbHelper.SelectFirstRow(totalsql);

            string sql = @"  select sum(k.qty) qty,sum(k.total) total,k.ptypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 and
                                      period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by d.ptypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3  and
                                   period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                     group by d.ptypeid  
                                    ) k group by ptypeid order by total desc  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

           
            decimal total2 = total["total"].ToString() == "" ? 0 : Convert.ToDecimal(total["total"]);
            foreach (HashObject row in list)
            {

                if (total2 != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total2 * 100, 2);

            }

            return list;
        }

        /// <summary>
        /// Ranks products by rate, expressed as a percentage. The numerator is twice the outflow:
        /// the absolute dlysale costtotal plus the absolute dlybuy costtotal of rows with negative
        /// qty and ktypeid above 1000. The divisor is opening stock (inigoodsstocks) plus positive
        /// current stock. For example, outflow 300, opening 200 and stock 400 give 300*2/600*100 =
        /// 100.00.
        /// </summary>
        public DataRow[] QueryPtypeSaleBuy() 
        {
            string sql = @"select sum(total) total,ptypeid,0.0 rate,fullname from 
                                (
                                select abs(sum(costtotal)) total ,ptypeid from dlysale 

                                 where dlysale.profileid=@profileid  group by ptypeid 

                                union 

                                select abs(sum(costtotal)) total ,ptypeid from dlybuy  where profileid=@profileid and qty<0 and ktypeid>1000 group by ptypeid

                                ) k left join ptype on k.ptypeid=ptype.id where ptype.profileid=@profileid   group by ptypeid ";
            
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
            DataTable list = dbHelper.ExecuteSQL(sql);

            sql = @"select abs(sum(total)) total,ptypeid from inigoodsstocks where profileid=@profileid  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Opening stock value per product, taken as an absolute value.
            DataTable inigoodslist = dbHelper.ExecuteSQL(sql);

            sql = @"select abs(sum(total)) total,ptypeid from goodsstocks where profileid=@profileid and qty>0  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Only rows with positive qty make up the current stock value.
            DataTable goodslist = dbHelper.ExecuteSQL(sql);

            DataRow[] rows1 = null;
            DataRow[] rows2 = null;
            foreach (DataRow row in list.Rows) {
                // Rows are matched by ptypeid text through a DataTable.Select filter, and one
                // matching row on each side is expected.
                rows1 = inigoodslist.Select(string.Format("ptypeid='{0}'", row["ptypeid"].ToString()));
                rows2 = goodslist.Select(string.Format("ptypeid='{0}'", row["ptypeid"].ToString()));
                // A product with no positive stock row keeps the SQL's rate of 0.0.
                if (rows2.Length == 1) {
                    if (rows1.Length == 1)
                    {
                        if (Convert.ToDecimal(rows1[0]["total"]) + Convert.ToDecimal(rows2[0]["total"]) != 0)
                            row["rate"] = AppUtils.Round(Convert.ToDecimal(row["total"]) * 2 / (Convert.ToDecimal(rows1[0]["total"]) + Convert.ToDecimal(rows2[0]["total"])) * 100, 2);
                    }
                    else {
                        // With no opening row, the divisor is current stock alone. The division is
                        // skipped when that stock total reads "0.0000".
                        if(rows2[0]["total"].ToString()!="0.0000")
                        row["rate"] = AppUtils.Round(Convert.ToDecimal(row["total"]) * 2 / Convert.ToDecimal(rows2[0]["total"]) * 100, 2);
                     
                    }
                }
            
            }
            // The "1=1" filter keeps every row and sorts it by rate in descending order. At most
            // the first five rows are copied out.
            DataRow[] list2 = list.Select("1=1 ","rate Desc");
            if (list2.Length > 5)
            {
                DataRow[] list3 = new DataRow[5];
                for (int i = 0; i < 5; i++)
                {
                    list3[i] = list2[i];
                }
                return list3;
            }
            else {
                return list2;
            }
        }

        /// <summary>
        /// Current-period version with a different divisor: twice the current stock value minus the
        /// period's per-product movement total. For example, outflow 150, stock 400 and movement
        /// 200 give 150*2/(800-200)*100 = 50.00.
        /// </summary>
        public DataRow[] QueryPtypeSaleBuyMonth() 
        {
            string sql = @"select sum(k.total) total,k.ptypeid,k.vchcode,fullname,0.0 rate from (
                                    select abs(sum(costtotal)) total ,ptypeid,vchcode
                                      from dlysale 
                                      where dlysale.profileid=@profileid 
                                      and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                       group by ptypeid 
                                    union

                                    select abs(sum(costtotal)) total ,ptypeid,vchcode
                                      from dlybuy  where profileid=@profileid and qty<0 and ktypeid>1000 
                                       and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                     group by ptypeid
                                    ) k left join ptype on k.ptypeid=ptype.id group by k.ptypeid  ";

            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
            DataTable list = dbHelper.ExecuteSQL(sql);

            // Movement per product comes from: dlybuy costtotal with ktypeid 3 subtracted, dlysale
            // costtotal, and dlyother costtotal for voucher types outside the listed ones, all in
            // the current period.
            sql = @"select ifnull(sum(k.total),0) total,k.ptypeid  from (
                    select vchcode,ifnull(sum(k.total),0) total,k.ptypeid from (
                    select  vchcode,sum(d.costtotal) total ,ptypeid from dlybuy d 
			                        where d.profileid=@profileid and ktypeid!=3 
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                    union

                    select  vchcode,-sum(d.costtotal) total, ifnull(ptypeid,0) ptypeid  from dlybuy d 
			                        where d.profileid=@profileid  and ktypeid=3  
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                    ) k group by k.ptypeid
                    union
                    select vchcode,ifnull(sum(costtotal),0) total,ptypeid from dlysale where profileid=@profileid 
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                   union

                    select vchcode,ifnull(sum(costtotal),0) total,ptypeid from  dlyother where profileid=@profileid and  vchtype not in(25,26,27,28,30,31,50,51)
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                    )k group by ptypeid";
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
            DataTable inigoodslist = dbHelper.ExecuteSQL(sql);
            // Unlike QueryPtypeSaleBuy, the stock rows here are not limited to positive qty.
            sql = @"select abs(sum(total)) total,ptypeid from goodsstocks where profileid=@profileid  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable goodslist = dbHelper.ExecuteSQL(sql);

            DataRow[] rows1 = null;
            DataRow[] rows2 = null;
            foreach (DataRow row in list.Rows)
            {
                rows1 = inigoodslist.Select(string.Format("ptypeid='{0}'", row["ptypeid"].ToString()));
                rows2 = goodslist.Select(string.Format("ptypeid='{0}'", row["ptypeid"].ToString()));
                if (rows2.Length == 1)
                {
                    if (rows1.Length == 1)
                    {
                        // A zero divisor sets rate to "0" instead of dividing; the DataTable
                        // converts that text into the numeric rate column.
                        if (Convert.ToDecimal(rows2[0]["total"]) * 2 - Convert.ToDecimal(rows1[0]["total"]) == 0)
                            row["rate"] = "0";
                        else  
                        row["rate"] = AppUtils.Round(Convert.ToDecimal(row["total"]) * 2 / (Convert.ToDecimal(rows2[0]["total"]) * 2 - Convert.ToDecimal(rows1[0]["total"])) * 100, 2);
                    }
                   else
                    {
                        // With no movement row, the divisor is just twice the current stock value.
                        if (Convert.ToDecimal(rows2[0]["total"]) * 2 == 0)
                        {
                            row["rate"] = "0";
                        }
                        else
                        {
                            row["rate"] = AppUtils.Round(Convert.ToDecimal(row["total"]) * 2 / (Convert.ToDecimal(rows2[0]["total"]) * 2) * 100, 2);
                        }
                    }
                }

            }

            // Sorts every row by rate in descending order and returns at most the first five.
            DataRow[] list2 = list.Select("1=1 ", "rate Desc");
            if (list2.Length > 5)
            {
                DataRow[] list3 = new DataRow[5];
                for (int i = 0; i < 5; i++)
                {
                    list3[i] = list2[i];
                }
                return list3;
            }
            else
            {
                return list2;
            }
            
        }
    }
    #endregion
}

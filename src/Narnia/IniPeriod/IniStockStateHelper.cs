/*
 * Reads and edits opening-period stock for products. QueryIniStock lists the child product rows
 * under one parent and joins each to stock totals rolled up from its leaf products, filtered to
 * one warehouse or to a caller-supplied id list. ModifyIni writes one product's opening stock in a
 * warehouse. It runs the use and property checks, locks and upserts the header row through
 * ModifyIniGoodsStocks, then locks and upserts one detail row per property combination. Every
 * query goes through the shared dbHelper, and the code adds each parameter again before each
 * statement that uses it.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.IniPeriod {
    public class IniStockStateHelper {
        DbHelper dbHelper;

        public IniStockStateHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        public DataTable QueryIniStock(IniStockStateQueryParam queryParams, string allowIds) {
            string strTyped = "select * from ptype where deleted=0 and parid = @parId and profileid=@profileid";
            // A parent id of "0" stands for the top level: it is replaced with the product root
            // id, and the parent typeid with "00000". This changes the caller's queryParams
            // object.
            if (queryParams.parid == "0")
            {
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype").ToString();
                queryParams.partypeid = "00000";
            }
            dbHelper.AddParameter("@parId", queryParams.parid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string stockFilter = "";
            if (!string.IsNullOrEmpty(queryParams.ktypeid))
            {
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
                stockFilter = " and s.ktypeid=@ktypeid ";
            }
            else
            {
                // Without a chosen warehouse, allowIds is pasted into the SQL text as a comma list
                // of warehouse ids.
                stockFilter = " and s.ktypeid in ( "+allowIds+" ) ";
            }

            // Stock is summed per typeid prefix, so every leaf (sonnum=0) below a child rolls into
            // that child's row. Price is total divided by quantity, rounded to 4 places, and is 0
            // when the summed quantity is 0.
            string strSql = @"select id,left(p.typeid, @typeIdLength) typeid, 
                    ifnull(sum(s.qty), 0) qty, 
                    ifnull(sum(s.total), 0) total, 
                    round(ifnull(case when sum(s.qty) = 0 then 0 else sum(s.total)/sum(s.qty) end, 0),4) price
               from ptype p 
                  left join inigoodsstocks s on s.ptypeid=p.id 
               where left(p.typeid, @typeIdLength) in (select typeid from ({0}) px)  and p.sonnum=0 {1}
                        and s.profileid=@profileid
               group by left(p.typeid, @typeIdLength)";
            int level = AppUtils.GetTypeIdLevel(queryParams.partypeid);
            // The prefix length is five characters for each level plus one: a level of 1 gives
            // left(typeid, 10).
            dbHelper.AddParameter("@typeIdLength", ((level + 1) * 5));
            
            strSql = string.Format(strSql, strTyped, stockFilter );

            // Sale total is preset price times quantity, and revenuerate is the margin against it
            // in percent. For example, qty 10, total 80 and preprice 10 give (1 - 80/100) * 100 =
            // 20. A NULL ratio, as when the product has no stock row, becomes 0.
            string strSqlCount = @"select p.id,p.typeid,p.usercode,p.fullname,p.standard,p.type,p.area,ifnull(p.preprice, 0) preprice, p.sonnum, ifnull(k.qty, 0) as qty, ifnull(k.price, 0) as price, ifnull(k.total, 0) total, round(ifnull(p.preprice * k.qty, 0),4) saletotal, round(ifnull((1 - k.total / (k.qty * p.preprice)) * 100, 0),2) revenuerate  from ({0}) p left join ({1}) k on p.typeid=k.typeid ";
                
            // Both placeholders are filled with SQL text, so @parId, @profileid and @typeIdLength
            // added above serve every nested copy.
            strSqlCount = string.Format(strSqlCount, strTyped,strSql);
            DataTable dt = dbHelper.ExecuteSQL(strSqlCount+ " order by rowIndex");
            return AppUtils.FormatCostPrice(dt, new string[] { "price", "total", "revenuerate" });
        }
        
        /// <summary>
        /// Order matters: the checks run before any write. The header row is written before the
        /// detail loop, which then reuses the qty variable for each detail's quantity.
        /// </summary>
        public void ModifyIni(HashObject data)
        {
            //检查是否已经使用过
            ulong ktypeid = DbHelper.ParseCuid(data["ktypeid"]);
            ulong ptypeid = DbHelper.ParseCuid(data["id"]);
            decimal qty = Convert.ToDecimal(data["qty"]);
            decimal price = Convert.ToDecimal(data["price"]);
            decimal total = Convert.ToDecimal(data["total"]);
            ulong profileid = AppUtils.GetProfileId();

            string ptypename = data["fullname"].ToString();

            BaseInfoUseChecker useChecker = new BaseInfoUseChecker(dbHelper);
            useChecker.PTypeCheckUsed(ptypeid, "不能修改数量与单价");

            //检查存在属性内容
            if (ProductController.Product == Product.G5 && AppUtils.PTypePropInfos.GetPropEnabled()) CheckPtypeProp(data,ptypeid,ptypename);
           
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ktypeid", ktypeid);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            // The for update read locks the existing header row, if any. Whether a row came back
            // tells ModifyIniGoodsStocks to insert, or to update or delete.
            IHashObject ini = dbHelper.SelectFirstRow(@"select 1 as xx from inigoodsstocks 
                where ptypeid=@ptypeid and ktypeid=@ktypeid and profileid=@profileid limit 1 for update");
            ModifyIniGoodsStocks(ktypeid, ptypeid, qty, price, total, profileid, ini);
            // data["details"] must be an object array of HashObject entries, each one a property
            // combination of this product.
            object[] details = (object[])data["details"];
            for (int i = 0; i < details.Length; i++)
            {
                HashObject detail = (HashObject)details[i];

                ulong prop1 = DbHelper.ParseCuid(detail.GetValue<string>("prop1"));
                ulong prop2 = DbHelper.ParseCuid(detail.GetValue<string>("prop2"));
                ulong prop3 = DbHelper.ParseCuid(detail.GetValue<string>("prop3"));

                #region 判断属性，前台页面可能已经修改(但为做保存)
                string strSql = @"select 1 from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and value = @value";
                // Each nonzero property value must still be listed for this product; otherwise the
                // edit stops with an error asking to fetch again. Zero values are skipped, so a
                // detail with no properties checks nothing.
                for (int j = 1; j <= 3; j++)
                {
                    if (j == 1)
                    {
                        if (prop1 == 0) continue;
                        dbHelper.AddParameter("@value", prop1);
                    }
                    if (j == 2)
                    {
                        if (prop2 == 0) continue;
                        dbHelper.AddParameter("@value", prop2);
                    }
                    if (j == 3)
                    {
                        if (prop3 == 0) continue;
                        dbHelper.AddParameter("@value", prop3);
                    }
                    dbHelper.AddParameter("@profileid", profileid);
                    dbHelper.AddParameter("@ptypeid", ptypeid);

                    IHashObject objPType = dbHelper.SelectFirstRow(strSql);
                    AppUtils.CheckError(objPType == null, "商品属性已被更改,请重新获取!");
                    //表示已经被修改
                
                }
                #endregion
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@prop1", prop1 );
                dbHelper.AddParameter( "@prop2", prop2 );
                dbHelper.AddParameter( "@prop3", prop3 );
                 // Locks the detail row keyed by warehouse, product, profile and the three
                 // property values.
                 IHashObject dInfo=dbHelper.SelectFirstRow(@"select 1 as xx from inigoodsstocks_detail  
                        where ptypeid=@ptypeid and ktypeid=@ktypeid and profileid=@profileid and prop1=@prop1 and prop2=@prop2 and prop3=@prop3 limit 1 for update");
                 // A detail without a qty key counts as 0. That deletes an existing detail row and
                 // writes nothing for a new one.
                 if (detail.ContainsKey("qty")) qty = Convert.ToDecimal(detail["qty"]); else qty = 0;
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@ktypeid", ktypeid );
                dbHelper.AddParameter( "@ptypeid", ptypeid );
                dbHelper.AddParameter( "@prop1", prop1 );
                dbHelper.AddParameter( "@prop2", prop2 );
                dbHelper.AddParameter( "@prop3", prop3 );
                dbHelper.AddParameter("@qty", qty);
                if (dInfo == null)
                {
                    if (qty != 0)
                        dbHelper.ExecuteNonQuerySQL(@"insert into inigoodsstocks_detail (ktypeid, ptypeid,prop1,prop2,prop3, qty, profileid) 
     values (@ktypeid, @ptypeid,@prop1,@prop2,@prop3, @qty, @profileid)");
                    else
                        dbHelper.ExecuteNonQuerySQL("select 1 from inigoodsstocks_detail limit 1");
                }
                else
                {
                    if (qty == 0)
                        dbHelper.ExecuteNonQuerySQL(@"delete from inigoodsstocks_detail where ktypeid=@ktypeid and ptypeid=@ptypeid and prop1=@prop1 and prop2=@prop2 and prop3=@prop3 and profileid=@profileid");
                    else
                        dbHelper.ExecuteNonQuerySQL(@"update inigoodsstocks_detail set qty=@qty  where ktypeid=@ktypeid and ptypeid=@ptypeid and prop1=@prop1 and prop2=@prop2 and prop3=@prop3 and profileid=@profileid ");
                }
                
               
            }
        }

        /// <summary>
        /// Expects at least one detail, since details[0] is read. When the first detail carries no
        /// property values, a single check runs with zeros and empty names. Otherwise each detail
        /// is checked with its own values and names.
        /// </summary>
        private  void CheckPtypeProp(HashObject data,ulong ptypeid,string pfullname)
        {
            object[] details = (object[])data["details"];

            if (DbHelper.ParseCuid(((HashObject)details[0]).GetValue<string>("prop1"))==0 && DbHelper.ParseCuid(((HashObject)details[0]).GetValue<string>("prop2")) == 0 && DbHelper.ParseCuid(((HashObject)details[0]).GetValue<string>("prop3")) == 0)
            {
                Bill.BillUtils.CheckPTypeProps(dbHelper, ptypeid, pfullname, 0,0,0,"","","");
            }
            else
            {
                for (int i = 0; i < details.Length; i++)
                {
                    HashObject detail = (HashObject)details[i];

                    Bill.BillUtils.CheckPTypeProps(dbHelper, ptypeid, pfullname, DbHelper.ParseCuid(detail.GetValue<ulong>("prop1")), DbHelper.ParseCuid(detail.GetValue<ulong>("prop2")), DbHelper.ParseCuid(detail.GetValue<ulong>("prop3")),
                        detail.GetValue<string>("prop1name"), detail.GetValue<string>("prop2name"), detail.GetValue<string>("prop3name"));
                }
            }
        }

        /// <summary>
        /// Keeps one header row per warehouse, product and profile. With no existing row, a nonzero
        /// qty inserts one and a zero qty writes nothing. With a row, a zero qty deletes it, and
        /// any other value overwrites qty, price and total.
        /// </summary>
        private void ModifyIniGoodsStocks(ulong ktypeid, ulong ptypeid, decimal qty, decimal price, decimal total, ulong profileid, IHashObject ini)
        {
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ktypeid", ktypeid);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@qty", qty);
            dbHelper.AddParameter("@price", price);
            dbHelper.AddParameter("@total", total);
            if (ini == null)
            {
                if (qty != 0)
                    dbHelper.ExecuteNonQuerySQL(@"insert into inigoodsstocks (ktypeid, ptypeid, qty, price, total, profileid) 
     values (@ktypeid, @ptypeid, @qty, @price, @total, @profileid)");
                else
                    dbHelper.ExecuteNonQuerySQL("select 1 from inigoodsstocks_detail limit 1");
            }
            else
            {
                if (qty == 0)
                    dbHelper.ExecuteNonQuerySQL(@"delete from inigoodsstocks where ktypeid=@ktypeid and ptypeid=@ptypeid and profileid=@profileid");
                else
                    dbHelper.ExecuteNonQuerySQL(@"update inigoodsstocks 
  set qty=@qty, price=@price, total=@total 
  where ktypeid=@ktypeid and ptypeid=@ptypeid and profileid=@profileid ");
            }
        }
    }
}

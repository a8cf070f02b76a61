/*
 * Reads and writes opening quantities for one product, one business unit and one type, always
 * scoped to the current profile. QueryIniStock first reads which of the product's three properties
 * are enabled. It then builds a cross join of their values with CreatDKR and left-joins saved
 * detail quantities, or reads the header row directly when no property is enabled. Save runs in
 * one transaction: permission and period checks, CheckBaseInfo, then a delete-and-insert of the
 * header row in inicommission and of the detail rows in inicommission_detail. All SQL goes through
 * the DbHelper given to the constructor, with parameters added right before each statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;
using System.Collections;
using Carpa.Web.Security;
using Carpa.Web;
using Narnia.Common;

namespace Narnia.IniPeriod
{
    public class CommissionIniInputHelper
    {
        /// <summary>
        /// Owned by the caller, which opens and disposes it. This class only adds parameters, runs
        /// statements and drives the transaction in Save.
        /// </summary>
        private DbHelper dbHelper;

        public CommissionIniInputHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 查询初始商品库存
        /// </summary>
        public DataTable QueryIniStock(ulong ptypeid, ulong btypeid, string type)
        {
            IHashObject enable = GetPropertysEnable(ptypeid);
            string sql = CreatDKR(enable);

            // A product with any enabled property is listed once per value combination. Otherwise
            // a single source of rows with empty property columns is used.
            bool enableProp = (bool)enable["prop1_enabled"] || (bool)enable["prop2_enabled"] || (bool)enable["prop3_enabled"];
            if (!enableProp)
            {
                // Without properties the quantity comes straight from the header table. After a
                // Save there is one such row for the key, and none if nothing was saved.
                sql = @"select '' as prop1name,'' as prop1,'' as prop2name,'' as prop2,'' as prop3name,'' as prop3,qty 
                    from inicommission where ptypeid =@ptypeid and btypeid = @btypeid and @type = type and profileid = @profileid";
            }
            else
            {
                // The left join keeps every combination from CreatDKR and shows qty 0 where no
                // detail row matches. This pairs with SaveIniCommissionDetails, which stores only
                // non-zero quantities.
                sql = @"select a.prop1name,a.prop1,a.prop2name,a.prop2,a.prop3name,a.prop3,ifnull(b.qty,0) as qty from (" + sql + @") a
                    left join inicommission_detail b
                    on a.prop1 = b.prop1 and a.prop2 = b.prop2 and a.prop3 = b.prop3 and b.ptypeid =@ptypeid and b.btypeid = @btypeid and b.type = @type and b.profileid = @profileid";
            }
            
            // Parameters are bound after the SQL text is complete; @ptypeid and @profileid also
            // feed the subqueries produced by CreatDKR.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@btypeid", btypeid);
            dbHelper.AddParameter("@type", type);
            DataTable result = dbHelper.ExecuteSQL(sql);
            return result;
        }


        /// <summary>
        /// 保存表体信息
        /// </summary>
        public void Save(HashObject data)
        {
            // Header and details are rewritten together. Any exception from the checks or the
            // writes rolls both back and is rethrown to the web method.
            dbHelper.BeginTransaction();
            try
            {
                // The permission and opening-period checks sit inside the try, so a refusal also
                // rolls back the transaction that was just started.
                UserLimitPower.CheckLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute); 
                // Once AppUtils.Iniover reports true, opening data may no longer change and the
                // save stops with an error before anything is deleted.
                if (AppUtils.Iniover())
                    throw new Exception("已经开账，不能再修改期初！");
                CheckBaseInfo(data);
                // The header is written before the details. Both methods first delete the rows for
                // the same product, business unit, type and profile, so saving replaces the stored
                // data rather than adding to it.
                SaveIniCommission(data);
                SaveIniCommissionDetails(data);
               dbHelper.CommitTransaction();
            }
            catch 
            {
                dbHelper.RollbackTransaction();
                throw;
            }
        }

        private void SaveIniCommissionDetails(HashObject data)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@btypeid", data["btypeid"]);
            dbHelper.AddParameter("@ptypeid", data["ptypeid"]);
            dbHelper.AddParameter("@type", data["initype"]);
            // Clears every detail for this key before reinserting, so combinations the client
            // drops or sets to zero disappear from the table.
            dbHelper.ExecuteNonQuerySQL(@"delete from inicommission_detail
                  where ptypeid=@ptypeid and btypeid=@btypeid and type = @type and 
                       profileid=@profileid");
            decimal qty;
            foreach (IHashObject item in (IList)data["details"])
            {
                qty = Convert.ToDecimal(item["qty"]);
                // Zero quantities are not stored; QueryIniStock shows missing combinations as 0
                // anyway.
                if (qty == 0)  continue;

                // Each insert is given its full parameter set again, together with the per-row
                // property values and qty.
                dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
                dbHelper.AddParameter("@btypeid", data["btypeid"]);
                dbHelper.AddParameter("@ptypeid", data["ptypeid"]);
                dbHelper.AddParameter("@type", data["initype"]);

                // Property ids arrive from the client as strings and are converted with
                // DbHelper.ParseCuid before being bound.
                dbHelper.AddParameter("@prop1", DbHelper.ParseCuid(item.GetValue<string>("prop1")));
                dbHelper.AddParameter("@prop2", DbHelper.ParseCuid(item.GetValue<string>("prop2")));
                dbHelper.AddParameter("@prop3", DbHelper.ParseCuid(item.GetValue<string>("prop3")));
                dbHelper.AddParameter("@qty", qty);

                dbHelper.ExecuteNonQuerySQL(@"insert into inicommission_detail (btypeid, ptypeid,type,prop1,prop2,prop3, qty, profileid)  values (@btypeid, @ptypeid,@type,@prop1,@prop2,@prop3, @qty, @profileid)");
            }
        }

        private void SaveIniCommission(HashObject data)
        {
            // initype chooses the header row to replace and decides below how costtotal is filled.
            int type=data.GetValue<int>("initype");
            dbHelper.AddParameter("@pid", data["ptypeid"]);
            dbHelper.AddParameter("@bid", data["btypeid"]);
            dbHelper.AddParameter("@type", type);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"delete from inicommission 
                  where ptypeid=@pid and btypeid=@bid and 
                       type=@type and profileid=@profileid");
            
            IHashObject main = new HashObject();
            main["profileid"] = AppUtils.GetProfileId();
            
            main["type"] = type;
            main["qty"] = data["qty"];
            main["taxtotal"] = data["taxtotal"];
            main["tax"] = data["price"];
            // Type 1 takes costtotal from the client; any other type stores taxtotal as both total
            // and costtotal. For example, taxtotal 120 with type 2 gives total 120 and costtotal
            // 120.
            if (type == 1)
            {
                main["costtotal"] = data["costtotal"];
                main["total"]  = data["taxtotal"];
            }
            else
            {
                main["total"] = data["taxtotal"];
                main["costtotal"] = data["taxtotal"];
            }                  
            
            main["ptypeid"] = data["ptypeid"];
            main["btypeid"] = data["btypeid"];

            dbHelper.Insert("inicommission", main);
        }

        private IHashObject GetPropertysEnable(ulong ptypeid)
        {
            // Reads the three enable flags of the product within the current profile;
            // QueryIniStock and CreatDKR cast each of them to bool.
            string sql = @"select prop1_enabled ,prop2_enabled,prop3_enabled from ptype where profileid = @profileid and id = @ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            return dbHelper.SelectFirstRow(sql);       
        }
        private string CreatDKR(IHashObject enableList)
        {
            // Lists the values assigned to this product for a single property. The property number
            // 1, 2 or 3 is appended after "a.propid = " below.
            string sql = @"select a.name,a.id from ptype_propvalue a,ptype_ptypepropvalues b where 
                a.profileid = b.profileid and a.id = b.value and a.profileid = @profileid and b.ptypeid = @ptypeid and a.propid = ";
            // A disabled property is replaced by a one-row placeholder with an empty name and id
            // 0, so it does not empty the cross join below.
            string result = @"select '' as name,0 as id";
            string prop1 = result, prop2 = result, prop3 = result;
            if ((bool)enableList["prop1_enabled"])
                prop1 = sql + "1";
            if ((bool)enableList["prop2_enabled"])
                prop2 = sql + "2";
            if ((bool)enableList["prop3_enabled"])
                prop3 = sql + "3";
           // The comma join multiplies the three sets. With 3 values for property 1, 2 for
           // property 2 and property 3 disabled, the result has 3 × 2 × 1 = 6 rows, ordered by the
           // three ids. An enabled property with no assigned values yields no rows at all.
           sql = string.Format(@"select a.name as prop1name,a.id as prop1,b.name as prop2name,b.id as prop2,c.name as prop3name,c.id as prop3 from 
                        ({0}) a,
                        ({1}) b,
                        ({2}) c
                        order by a.id,b.id,c.id", prop1, prop2, prop3);
            return sql;
        }
        //初始化期初库存金额
        private void updateIniAtye(string initype,decimal value)
        {
            string sql="";
            if (initype=="1")
                sql = "update  atype set total00=@values where profileid=@profileid and typeid='0000100008' ";
            else
                sql = "update  atype set total00=@values where profileid=@profileid and typeid='0000200003' ";
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
            dbHelper.AddParameter("@values", value);
            dbHelper.ExecuteNonQuerySQL(sql);


        }


        /// <summary>
        /// Checks the product and the business unit with BaseInfoUseChecker, passing the message
        /// used when either is already in use. It runs before any delete, so a refusal leaves the
        /// stored data untouched.
        /// </summary>
        private void CheckBaseInfo(IHashObject data)
        {
            Narnia.Common.BaseInfoUseChecker Checker =
                new Narnia.Common.BaseInfoUseChecker(dbHelper);

            Checker.PTypeCheckUsed(data.GetValue<ulong>("ptypeid"), "不能修改数量与单价");
            Checker.BTypeCheckUsed(data.GetValue<ulong>("btypeid"), "不能修改数量与单价");
        }
    }
}

/*
 * Writes a product's property value into every bill-detail, stock and commission table that keeps
 * a copy of it. Both public overloads store the product, property and new value ids in fields,
 * plus an optional old value id. doUpdatePropValue then runs the same update over a fixed list of
 * tables using those fields. An old value of 0 means overwrite without a condition. A nonzero old
 * value limits the update to rows that still hold that old value.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Security;

using Carpa.Utility;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    /// <summary>
    /// 更新备查簿明细销售存款；商品库存账存表；单据明细 上的 商品属性字段
    /// </summary>
    public class PropValueDataUpdater
    {
        private DbHelper dbHelper;

        /// <summary>
        /// Per-call state set by the overloads and read by both update helpers, so the helpers need
        /// no parameters of their own.
        /// </summary>
        private ulong ptypeid;
        private ulong propid;
        private ulong valueid;
        private ulong old_valueid;

        public PropValueDataUpdater(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 更新某个商品，增加属性
        /// </summary>
        /// <param name="ptypeid">产品ptypeid</param>
        /// <param name="propid">属性id</param>
        /// <param name="valueid">新属性值id</param>
        public void UpdatePropValue(ulong ptypeid, ulong propid, ulong valueid)
        {
            this.ptypeid = ptypeid;
            this.propid = propid;
            this.valueid = valueid;
            // Zero makes both helpers leave out the prop=@oldvalue condition, so every matching
            // row gets the new value.
            this.old_valueid = 0;

            doUpdatePropValue();
        }

        /// <summary>
        /// 更新某个商品，修改属性
        /// </summary>
        /// <param name="ptypeid">产品ptypeid</param>
        /// <param name="propid">属性id</param>
        /// <param name="valueid">新属性值id</param>
        /// <param name="old_valueid">旧新属性值id</param>
        public void UpdatePropValue(ulong ptypeid, ulong propid, ulong valueid, ulong old_valueid)
        {
            this.ptypeid = ptypeid;
            this.propid = propid;
            this.valueid = valueid;
            this.old_valueid = old_valueid;

            doUpdatePropValue();
        }

        /// <summary>
        /// The first six tables are bill tables whose {name}_detail rows are found through
        /// dlyorder; the last four are updated directly by ptypeid.
        /// </summary>
        private void doUpdatePropValue()
        {
            UpdateDlyDetailPropValue("dlybuy");
            UpdateDlyDetailPropValue("dlysale");
            UpdateDlyDetailPropValue("dlyother");
            UpdateDlyDetailPropValue("bakdly");
            UpdateDlyDetailPropValue("bakdly_eshoporder_send");
            UpdateDlyDetailPropValue("bakdlyorder");
            UpdateDetailPropValue("goodsstocks_detail");
            UpdateDetailPropValue("inigoodsstocks_detail");
            UpdateDetailPropValue("commission_detail");
            UpdateDetailPropValue("inicommission_detail");
        }

        private void UpdateDlyDetailPropValue(string tableName)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            // Collects the dlyorder of every row in the bill table that has this product in the
            // current profile.
            IHashObjectList pl = dbHelper.Select(string.Format(@"select dlyorder from  {0} where ptypeid=@ptypeid and profileid=@profileid", tableName));
            // {0} becomes the bill table and {1} the property id, so dlysale with propid 3 updates
            // prop3 in dlysale_detail.
            string sql = @"update {0}_detail set prop{1}=@newvalue 
                                                            where profileid=@profileid and dlyorder = @dlyorder";

            if (old_valueid != 0)
                sql += string.Format(" and prop{0}=@oldvalue ", propid);

            foreach (IHashObject row in pl)
            {
                // @oldvalue is added even when the SQL has no old-value condition, that is when
                // old_valueid is 0.
                dbHelper.AddParameter("@oldvalue", old_valueid);
                dbHelper.AddParameter("@newvalue", valueid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@dlyorder", row["dlyorder"]);
                // One update runs per dlyorder found; if no rows were found, this table is left
                // unchanged.
                dbHelper.ExecuteNonQuerySQL(string.Format(sql, tableName, propid));
            }
        }

        private void UpdateDetailPropValue(string tableName)
        {
            // Unlike the bill tables, all of the product's rows in the profile are updated in a
            // single statement.
            string sql = @"update {0} set prop{1}=@newvalue 
                           where profileid=@profileid and ptypeid=@ptypeid";

            if (old_valueid != 0)
            {
                // Left unformatted so that the one Format call below fills {1} in both the SET
                // clause and the WHERE clause.
                sql += " and prop{1}=@oldvalue ";
                dbHelper.AddParameter("@oldvalue", old_valueid);
            }

            // Example: goodsstocks_detail with propid 2 and a nonzero old value gives update
            // goodsstocks_detail set prop2=@newvalue ... and prop2=@oldvalue.
            sql = string.Format(sql, tableName, propid);
            dbHelper.AddParameter("@newvalue", valueid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.ExecuteNonQuerySQL(sql);
        }
    }
}

/*
 * Reads stock quantities from the goodsstocks table for the current profile: one decimal for a
 * single product id, or rows for a batch of ids joined with their ptype_relation entries to carry
 * taobao_iid.
 */
using System;
using System.Linq;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class LocalStockGoodsInfo
    {
        /// <summary>
        /// 根据ptypeid获取库存量
        /// </summary>
        /// <param name="ptypeId"></param>
        /// <returns></returns>
        public static decimal GetQtyByPtypeId(ulong ptypeId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeId);
                string Sql = @"select qty from goodsstocks where profileid=@profileid and 
                        ptypeid=@ptypeid";
                object _qty = dbHelper.ExecuteScalerSQL(Sql);

                // No matching row gives null and a NULL qty gives DBNull; both count as zero
                // stock.
                if (_qty == null || _qty == DBNull.Value)
                    return 0;
                else
                    return (decimal)_qty;
            }
        }
        /// <summary>
        /// 根据ptypeids获取库存量
        /// </summary>
        /// <param name="ptypeIds"></param>
        /// <returns></returns>
        public static IHashObjectList GetQtyByPtypeId(HashObject[] ptypeIds)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                string ids = "";
                // The LEFT JOIN keeps stock rows that have no relation; their taobao_iid comes
                // back null.
                string Sql = @"SELECT gs.ptypeid,gs.qty,pr.taobao_iid FROM goodsstocks gs LEFT JOIN ptype_relation pr 
                                ON gs.PtypeId = pr.ptypeid AND pr.profileid =@profileid
                                WHERE gs.profileid=@profileid";

                // Each id gets its own numbered parameter, so two entries end as "AND gs.ptypeid
                // IN (@ptypeid0,@ptypeid1)" once the trailing comma is cut.
                int index = 0;
                foreach (HashObject ptypeId in ptypeIds)
                {
                    string paramName = "@ptypeid" + index++;
                    dbHelper.AddParameter(paramName, ptypeId["ptypeid"]);
                    ids += paramName + ",";
                }
                // With an empty array no IN clause is added, and every stock row of the profile is
                // returned.
                if (ids.Length > 0)
                {
                    ids = ids.Substring(0, ids.Length - 1);
                    Sql = Sql + " AND gs.ptypeid IN (" + ids + ")";
                }
                return dbHelper.Select(Sql);
            }
        }
    }
}

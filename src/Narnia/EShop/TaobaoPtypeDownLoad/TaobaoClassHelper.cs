/*
 * Reads and maintains the Taobao category settings of the current profile; every query adds the
 * profile id itself. GetCids turns a distinct taobao_cid query into a hash used as a set, with
 * null values, so callers only test its keys. TaobaoCidUsed checks a category against those used
 * by undeleted local products. A save replaces the category's existing row, and deleting a
 * category also removes its value rows.
 */
using Carpa.Web.Script;

namespace Narnia.EShop.TaobaoPtypeDownLoad
{
    /// <summary>
    /// 淘宝类目设置（ptype_taobaoclass）的辅助类
    /// </summary>
    public static class TaobaoClassHelper
    {
        /// <summary>
        /// 网店商品对应关系中用到的淘宝类目（以 taobao_cid 为键）
        /// </summary>
        public static IHashObject GetTaobaoClass()
        {
            return GetCids("select distinct taobao_cid from ptype_relation where profileid=@profileid");
        }

        /// <summary>
        /// 本地商品已使用的淘宝类目（以 taobao_cid 为键）
        /// </summary>
        public static IHashObject GetUserdTaobaoClass()
        {
            return GetCids("select distinct taobao_cid from ptype where profileid=@profileid and deleted=0");
        }

        public static bool TaobaoCidUsed(string cid)
        {
            // Runs the full query on every call, so checking ten categories issues ten queries.
            return GetUserdTaobaoClass().ContainsKey(cid);
        }

        /// <summary>
        /// 保存一个类目的设置（同一类目只保留一条）
        /// </summary>
        public static void InsertPTypeTaobaoClass(HashObject taobaoClass)
        {
            // Without a taobao_cid key nothing is written, since the delete below could not target
            // a category.
            if (!taobaoClass.ContainsKey("taobao_cid")) return;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@cid", taobaoClass["taobao_cid"]);
                // Deleting first keeps one row per profile and category, so saving the same
                // category twice does not duplicate it.
                dbHelper.ExecuteNonQuerySQL("delete from ptype_taobaoclass where profileid=@profileid and taobao_cid=@cid");
                dbHelper.Insert("ptype_taobaoclass", taobaoClass);
            }
        }

        /// <summary>
        /// 删除一个类目的设置及其属性值
        /// </summary>
        public static void DeleteClass(HashObject cid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@cid", cid.GetValue<string>("taobao_cid"));
                dbHelper.ExecuteNonQuerySQL("delete from ptype_taobaoclass where profileid=@profileid and taobao_cid=@cid");
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@cid", cid.GetValue<string>("taobao_cid"));
                dbHelper.ExecuteNonQuerySQL("delete from ptype_taobaovalue where profileid=@profileid and taobao_cid=@cid");
            }
        }

        private static IHashObject GetCids(string sql)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject cids = new HashObject();
                foreach (IHashObject row in dbHelper.Select(sql))
                {
                    string cid = row.GetValue<string>("taobao_cid");
                    // The query is already distinct; this check still keeps a repeated id from
                    // being added twice.
                    if (!cids.ContainsKey(cid)) cids.Add(cid, null);
                }
                return cids;
            }
        }
    }
}

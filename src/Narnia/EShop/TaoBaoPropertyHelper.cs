/*
 * Loads the current profile's product properties and property values from ptype_prop and
 * ptype_propvalue into HashObject lookups for matching Taobao items. Each method opens its own
 * DbHelper, filters by AppUtils.GetProfileId() and returns on its own, so no state is shared and
 * they can be called in any order. Property rows are keyed either by title or by id. Property
 * values are keyed by the Taobao pid and vid pair, or looked up one pair at a time.
 */
using Narnia;
using Narnia.EShop;
using Narnia;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Web;

namespace Narnia.EShop
{
    /// <summary>
    /// 获取淘宝属性，属性名称为key值
    /// </summary>
    public class TaoBaoPropertyHelper
    {

        public static HashObject GetProperty()
        {
            using (DbHelper sh = AppUtils.CreateDbHelper())
            {
                sh.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList iList = sh.Select("select * from ptype_prop where profileid=@profileid");
                HashObject po = new HashObject();
                foreach (HashObject item in iList)
                {
                    //进销存上的属性"未定义",不能添加到这个字典里面去
                    if (item["title"].ToString() == "未定义")
                    {
                        continue;
                    }
                    // Keyed by the title text, so callers find a property by its name; the value
                    // stored is the whole database row.
                    po.Add(item["title"].ToString(), item);
                }
                return po;
            }
        }
        /// <summary>
        /// 根据属性Id放到一个字典里
        /// </summary>
        public static HashObject GetPropertyById()
        {
            using (DbHelper sh = AppUtils.CreateDbHelper())
            {
                sh.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList iList = sh.Select("select * from ptype_prop where profileid=@profileid");
                HashObject po = new HashObject();
                foreach (HashObject item in iList)
                {
                    //进销存上的属性"未定义",不能添加到这个字典里面去
                    if (item["title"].ToString() == "未定义")
                    {
                        continue;
                    }
                    // Same rows and filter as GetProperty, but keyed by the id column converted to
                    // a string.
                    po.Add(item["id"].ToString(), item);
                }
                return po;
            }
        }
        /// <summary>
        /// 得到属性值列表
        /// </summary>
        public static HashObject GetPropertyValuesByKey()
        {
            using (DbHelper sh = AppUtils.CreateDbHelper())
            {
                sh.AddParameter("@profileid", AppUtils.GetProfileId());
                // Rows come ordered by ptypeid descending, so for any pid and vid pair the row
                // with the highest ptypeid is met first and kept.
                IHashObjectList iList = sh.Select("select * from ptype_propvalue where profileid=@profileid order by ptypeid desc");
                HashObject po = new HashObject();
                string key = "";
                foreach (HashObject item in iList)
                {
                    // For example, taobao_pid 20000 and taobao_vid 3000 give the key "20000_3000".
                    key = string.Format("{0}_{1}", item["taobao_pid"], item["taobao_vid"]);
                    if (po.ContainsKey(key))
                    {
                        continue;
                    }
                    // Only the row's id is stored here, not the whole row.
                    po.Add(key, item["id"]);
                }
                return po;
            }
        }
        /// <summary>
        /// 根据Pid 和 Vid获取属性信息
        /// </summary>
        public static IHashObject GetPropertyValue(string pid, string vid)
        {
            using (DbHelper sh = AppUtils.CreateDbHelper())
            {
                sh.AddParameter("@profileid", AppUtils.GetProfileId());
                sh.AddParameter("@pid", pid);
                sh.AddParameter("@vid", vid);
                return sh.SelectFirstRow("select propid from ptype_propvalue where profileid=@profileid and taobao_pid=@pid and taobao_vid=@vid order by ptypeid desc");
            }
        }
    }
}

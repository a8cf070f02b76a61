/*
 * Stores and reads the links between the shop's own product properties and Taobao category,
 * property and value ids, always scoped to the current profile id from AppUtils. Every method adds
 * named parameters to the shared dbHelper and then runs its statement, and @profileid is added
 * again before each query inside loops. The two Add methods look up the key columns first and
 * insert only when no row exists. The Get methods return rows, or a HashObject whose keys serve as
 * a set.
 */
using System.Text;
using System.Web;
using Carpa.Utility;
using Carpa.Web.Script;

namespace Narnia.EShop.TaobaoPtypeDownLoad {
    public class TaobaoPropHelper {

        /// <summary>
        /// Shared by every method, so parameter setup and the statement that uses it belong
        /// together on this one instance.
        /// </summary>
        private DbHelper dbHelper;

        public TaobaoPropHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Skips the insert when the profile already has a ptype_propvalue row with the same
        /// propid, taobao_pid and taobao_vid.
        /// </summary>
        public void AddTaobaoProp(HashObject data) {
            string sql = @"select id from ptype_propvalue where profileid=@profileid and propid=@propid and taobao_pid=@taobao_pid
            and taobao_vid=@taobao_vid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@propid", data["propid"]);
            dbHelper.AddParameter("@taobao_pid", data["taobao_pid"]);
            dbHelper.AddParameter("@taobao_vid", data["taobao_vid"]);
            IHashObject firstRow = dbHelper.SelectFirstRow(sql);
            // On a duplicate, data is left unchanged and nothing is written.
            if (firstRow != null)
                return;
            // Writes a new id and the profile id into the caller's data before inserting it, so
            // the caller sees both values afterwards.
            data["id"] = DbHelper.NewCuid();
            data["profileid"] = AppUtils.GetProfileId();
            dbHelper.Insert("ptype_propvalue", data);
        }

        /// <summary>
        /// Relinks every ptype_taobaovalue row with this cid, pid and vid in the current profile to
        /// the given propid; if no row matches, nothing changes.
        /// </summary>
        public void UpdataPropValue(HashObject data) {
            string sql = "update ptype_taobaovalue set propid=@propid where profileid=@profileid and taobao_cid=@cid and taobao_pid=@pid and taobao_vid=@vid";
            dbHelper.AddParameter("@cid", data["taobao_cid"]);
            dbHelper.AddParameter("@pid", data["taobao_pid"]);
            dbHelper.AddParameter("@vid", data["taobao_vid"]);
            dbHelper.AddParameter("@propid", data["propid"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sql);
        }

        /// <summary>
        /// Checks for an existing ptype_taobaovalue row with the same cid, pid and vid, and inserts
        /// data only if there is none.
        /// </summary>
        public void AddTaobaoPropValue(HashObject data) {
            string sql = @"select taobao_cid from ptype_taobaovalue where profileid=@profileid and taobao_cid=@taobao_cid
                        and taobao_pid=@taobao_pid and taobao_vid=@taobao_vid limit 1";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@taobao_cid", data["taobao_cid"]);
            dbHelper.AddParameter("@taobao_pid", data["taobao_pid"]);
            dbHelper.AddParameter("@taobao_vid", data["taobao_vid"]);
            IHashObject row = dbHelper.SelectFirstRow(sql);
            // Unlike AddTaobaoProp, no id or profileid is added here; data is inserted with the
            // fields it already has.
            if (row == null)
                dbHelper.Insert("ptype_taobaovalue", data);
        }

        /// <summary>
        /// Returns enabled properties with checked=1, is_used=true and their linked Taobao property
        /// names, both as a list and as one joined string.
        /// </summary>
        public IHashObjectList GetPtypeProp() {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList result = new HashObjectList();
            result = dbHelper.Select("select id, title, 1 checked from ptype_prop where profileid=@profileid and enabled=1");
            foreach (IHashObject item in result) {
                // The cast assumes the driver returns id as ulong; any other boxed type throws
                // InvalidCastException.
                ulong id = (ulong)item["id"];
                item["is_used"] = true;
                
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@propid", id);
                IHashObjectList propnameList = dbHelper.Select(@"select taobao_pname from ptype_prop_taobaoprop
                      where propid=@propid and profileid=@profileid");

                item["taobao_pnamelist"] = propnameList;
                StringBuilder builder = new StringBuilder();
                // With no linked names, taobao_pnames is not set at all, not even to an empty
                // string.
                if (propnameList.Count > 0) {
                    foreach (IHashObject hash in propnameList) {
                        // The separator goes only between names, so "A" and "B" give "A、B".
                        if (builder.Length > 0)
                            builder.Append('、');
                        builder.Append(hash.GetValue<string>("taobao_pname"));
                    }
                    item["taobao_pnames"] = builder.ToString();
                }

            }
            return result;
        }
        /// <summary>
        /// 获取所有已经下载的属性值
        /// </summary>
        public IHashObjectList GetPtypeProp(bool id) {
            // Collects the distinct cid and pid pairs mapped to each enabled property into one
            // flat list, tagging each row with propId; properties with no mapped values add no
            // rows.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList result = new HashObjectList();
            result = dbHelper.Select("select id, title, 1 checked from ptype_prop where profileid=@profileid and enabled=1");
            HashObjectList hashObjectList = new HashObjectList();
            foreach (IHashObject item in result) {
                ulong id1 = (ulong)item["id"];
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@propid", id1);
                IHashObjectList ss = dbHelper.Select(@"select  taobao_cid,taobao_pid FROM ptype_taobaovalue WHERE propid=@propid and profileid=@profileid
                        GROUP BY taobao_cid,taobao_pid");
                foreach (HashObject one in ss) {
                    one["propId"] = id1;
                    hashObjectList.Add(one);
                }
            }
            return hashObjectList;
        }

        /// <summary>
        /// True as soon as any product property value refers to one of this property's
        /// ptype_propvalue ids; limit 1 stops at the first match.
        /// </summary>
        private bool GetPropIsUsed(ulong propId) {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@propid", propId);
            IHashObject data = dbHelper.SelectFirstRow(@"select 1 from ptype_ptypepropvalues where profileid=@profileid and value in (
                            select id from ptype_propvalue where profileid=@profileid and propid=@propid) limit 1");
            return data != null;
        }
        /// <summary>
        /// 获取所有已使用的商品属性名字
        /// </summary>
        public HashObject GetUsedProp() {
            HashObject result = new HashObject();
            // Read once, and the same value fills all three @profileid placeholders.
            ulong profileid = AppUtils.GetProfileId();
            string sql = @"select * from ptype_prop where id in ( select distinct propid from ptype_propvalue where  profileid=@profileid and
                                 id in (select distinct value from ptype_ptypepropvalues where profileid=@profileid ))  and profileid=@profileid";
            dbHelper.AddParameter("@profileid", profileid);
            IHashObjectList propList = dbHelper.Select(sql);
            // Keys are property titles and values are null; only the first row with a given title
            // is added.
            foreach (HashObject prop in propList) {
                if (result.ContainsKey(prop["title"].ToString()))
                    continue;
                result.Add(prop["title"].ToString(), null);
            }
            return result;
        }
        /// <summary>
        /// 获取所有的属性列表
        /// </summary>
        public IHashObjectList GetManagePTypeProps() {
            // Includes disabled properties, unlike GetPtypeProp.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(@"select * from ptype_prop where profileid=@profileid");
        }
        /// <summary>
        /// 获取淘宝属性与属性的对应关系
        /// </summary>
        public IHashObjectList GetManagePtypeTaobaoProps() {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(@"select * from ptype_prop_taobaoprop where profileid=@profileid");
        }
        /// <summary>
        /// 获取已下载的淘宝属性值
        /// </summary>
        /// <returns>返回hash表  有下标为 cid_pid_vid的数据项</returns>
        public HashObject GetDownloadedTaobaoValues() {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // All downloaded Taobao values for the profile, with no category filter.
            IHashObjectList data = dbHelper.Select(@"select taobao_pid,taobao_cid,taobao_vid from ptype_taobaovalue where profileid=@profileid");
            HashObject result = new HashObject();
            foreach (HashObject hash in data) {
                // For example, cid 10, pid 20 and vid 3 give the key "10_20_3".
                string key = string.Format("{0}_{1}_{2}", hash["taobao_cid"], hash["taobao_pid"], hash["taobao_vid"]);
                result.Add(key, null);
            }
            return result;
        }

        /// <summary>
        /// Distinct taobao_vid values already stored in ptype_propvalue for this Taobao pid and
        /// local property in the current profile.
        /// </summary>
        public IHashObjectList GetExistsPropValue(string pid, ulong propId) {
            dbHelper.AddParameter("pid", pid);
            dbHelper.AddParameter("propid", propId);
            dbHelper.AddParameter("profileid", AppUtils.GetProfileId());
            return dbHelper.Select(@"select distinct taobao_vid from ptype_propvalue 
                              where profileid=@profileid and taobao_pid=@pid and propid=@propId");
        }
    }
}

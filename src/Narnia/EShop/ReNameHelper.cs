/*
 * Removes Taobao product mappings and, depending on the link type and a delete flag, deletes the
 * linked local product and marks it as old. Save checks that the profile may be modified, stamps
 * each row with the flag and calls DeleteRelation on it. All work shares the one DbHelper given to
 * the constructor.
 */
using System;
using System.Linq;
using System.Data;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;

namespace Narnia.EShop
{
    public class ReNameHelper
    {
        private DbHelper dbHelper;
        public ReNameHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="isDeletePtype">是否删除商品</param>
        public void Save(HashObjectList data, bool isDeletePtype)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            string profileid = AppUtils.GetProfileId().ToString();
            foreach (HashObject hash in data)
            {
                // DeleteRelation reads "isDelete" from the row itself, so the flag has to be
                // written here before the call.
                hash["isDelete"] = isDeletePtype;
                this.DeleteRelation(hash);
            }           
        }
        /// <summary>
        /// 删除关系
        /// </summary>
        /// <param name="data"></param>
        public void DeleteRelation(HashObject data)
        {
            PTypeEditHelper proService = new PTypeEditHelper(dbHelper);            
            string profileid = AppUtils.GetProfileId().ToString();
            // Rows without a linktype value are skipped entirely.
            if (data.GetValue<int>("linktype", -1) == -1) return;

            // Only relation rows matching the item id, pids and vids exactly, within the current
            // profile, are removed.
            string sql = @"delete from ptype_relation where taobao_iid=@iid and taobao_pids = @pids and taobao_vids = @vids and profileid=@profileid";
            dbHelper.AddParameter("@iid", data["taobao_iid"]);
            dbHelper.AddParameter("@pids", data["taobao_pids"]);
            dbHelper.AddParameter("@vids", data["taobao_vids"]);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL(sql);

            //如果是单品单映射，则不删除平台商品
            if (data["linktype"].ToString() == "2") return;
            //删除ptype,首先判断此ptype是否已经映射//
            sql = @"select ptypeid from ptype_relation where profileid=@profileid and ptypeid=@ptypeid";
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ptypeid", data["ptypeid"]);
            // If the product still has any other relation, it is kept and the method stops here.
            IHashObject hash = dbHelper.SelectFirstRow(sql);

            if (hash != null) return;

            // With the flag false, the relation is removed but the product is neither deleted nor
            // renamed.
            if (!bool.Parse(data["isDelete"].ToString())) return; //不删除此商品

            sql = @"select id,typeid from ptype where profileid=@profileid and id=@ptypeid and deleted=0";
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ptypeid", data["ptypeid"]);
            IHashObject sonnumHash = dbHelper.SelectFirstRow(sql);
            // Deletion runs only for an existing, undeleted product, using the profile id stored
            // in the row. Any exception it throws is swallowed, so the rename below still runs.
            if (sonnumHash != null)
            {
                try
                {
                    PTypeListHelper plHelper = new PTypeListHelper(dbHelper, ulong.Parse(data["profileid"].ToString()));
                    plHelper.DeletePType(Convert.ToUInt64(sonnumHash["id"]), sonnumHash["typeid"].ToString());
                }
                catch { }
            }
            // The rename always follows once this point is reached. It appends "(旧)" to fullname
            // and usercode, so "Cup" becomes "Cup(旧)".
            sql = @"update ptype set fullname=@name,usercode = @usercode where id=@id and profileid=@profileid";
            dbHelper.AddParameter("@id", data["ptypeid"]);
            dbHelper.AddParameter("@name", data["pname"].ToString()+"(旧)");
            dbHelper.AddParameter("@usercode", data["usercode"].ToString()+"(旧)");
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL(sql);
        }
    }
}

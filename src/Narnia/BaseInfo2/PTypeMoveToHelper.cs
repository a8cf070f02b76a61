/*
 * Moves a product category row in the ptype tree, either under another category or to the top
 * level, and returns the ancestor chain of its new position. A node's position is held in its
 * typeid, which is its parent's typeid followed by a five-digit child number; the root row has
 * typeid "00000". MoveTotarget and MoveToTop lock the rows involved, check the move, then adjust
 * both parents' child counters and SKU rows. They then give the node a new typeid, level and
 * rowindex, and call ModifySubClass to rewrite every descendant's typeid prefix and level. They
 * finish with BuildStack.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.BaseInfo2{
    public class PTypeMoveToHelper{
        /// <summary>
        /// Every statement in this class runs through this helper, and each statement's parameters
        /// are added just before it runs; the same names are added again for each statement rather
        /// than reused.
        /// </summary>
        private DbHelper dbHelper;

        public PTypeMoveToHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// The new typeid is built from the target's typeid, so parTypeId is taken from the locked
        /// row for parId rather than from the caller.
        /// </summary>
        public IHashObject MoveTotarget(ulong id, ulong parId, string parTypeId) {
            AppUtils.CheckProfileCanModify(dbHelper);

            //id要移动到的父类商品
            ulong profileId = AppUtils.GetProfileId();
            // FOR UPDATE locks both the moved row and the target row within the current
            // transaction, so the counters and typeids read here cannot change before the updates
            // below write values derived from them.
            DataTable chdt = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,typeid from ptype where id={0} and profileid={1} for update",
                                                                               id,profileId));
            DataTable parentdt = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,soncount,sonnum,typeid from ptype where id={0} and profileid={1} for update",
                                                                               parId,profileId));
            parTypeId = parentdt.Rows[0]["typeid"].ToString();
            // A target that has no children yet is about to get its first one, so
            // PTypeListHelper.CheckCanBeClassed is run on it before anything is changed.
            if ((int)parentdt.Rows[0]["sonnum"] == 0) {
                var helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                helper.CheckCanBeClassed(parId);
            }
            if (parId.ToString().Equals(id.ToString())) {
                throw new Exception("被搬移商品与目标商品为同一商品！");
            }

            string chType = chdt.Rows[0]["typeid"].ToString();
            // The target's typeid starting with the moved node's typeid means the target is the
            // node itself or one of its descendants. For example, chType "0000100002" and target
            // "000010000200003" would create a cycle, so the move is refused.
            if (parTypeId.IndexOf(chType) == 0) {
                throw new Exception("不能将高层商品搬移至低层商品下！");
            }
            if (Convert.ToDouble(chdt.Rows[0]["deleted"]) == 1) {
                throw new Exception("被搬移商品已被删除，不允许搬移！");
            }
            if (Convert.ToDouble(parentdt.Rows[0]["deleted"]) == 1) {
                throw new Exception("搬移目标已被删除，不允许搬移！");
            }
            // The node is already a direct child of the target, so moving it would only renumber
            // it.
            if (Convert.ToUInt64(chdt.Rows[0]["parid"]) == parId) {
                throw new Exception("所搬移的商品已在目标商品类中！");
            }
            // New level is the target's level plus one, and the tree allows at most 5 levels. A
            // target at level 4 gives level 5 and passes; a target at level 5 gives 6 and throws.
            short leveal = (short)parentdt.Rows[0]["leveal"];
            leveal++;
            if (leveal>5)
                throw new Exception("目标商品类已达到最大分层数，不能继续分类！");
            
            //更新商品父类
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            ulong oldparid = (ulong)dbHelper.ExecuteScalerSQL("select parid from ptype where id=@id and profileid=@profileid");


            //父结点商品类数量-1
            dbHelper.AddParameter("@oldparid", oldparid);
            dbHelper.AddParameter("@profileid", profileId);
            // sonnum counts the current children, so the old parent loses one here; soncount is
            // left alone because it only ever grows and is used for numbering.
            dbHelper.ExecuteNonQuerySQL("update ptype set sonnum=sonnum-1 where id=@oldparid and profileid=@profileid");
            //判断最后一级的商品类是否有下级商品
            dbHelper.AddParameter("@oldParId", oldparid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var result = dbHelper.SelectSingleRow("select id, sonnum, typeid from ptype where id=@oldParId and profileid=@profileid");
            // If the old parent is left with no children and is not the root, it has become a leaf
            // again, so its SKU rows are rebuilt. This pairs with the delete of ptype_sku for the
            // new parent below, which has become or stays a non-leaf.
            if ((result.GetValue<int>("sonnum") == 0) && (result.GetValue<string>("typeid") != "00000")) {
                var skuSaver = new PTypeSkuSaver(dbHelper);
                skuSaver.RebuildPTypeSkus(oldparid);
            }
            //赋值父类
            dbHelper.AddParameter("@parid", parId);
            dbHelper.AddParameter("@profileid", profileId);
            // soncount is incremented together with sonnum so the number taken below is never
            // handed out twice, even after earlier children have moved away.
            dbHelper.ExecuteNonQuerySQL(@"update ptype set sonnum=sonnum+1,soncount=soncount+1 
                  where id=@parid and profileid=@profileid;
                  delete from ptype_sku where ptypeid=@parid");



            //赋值父类的值
            int soncount = (int)parentdt.Rows[0]["soncount"];
            soncount++;
            // The child number is the parent's soncount plus one, padded to five digits. With
            // soncount 6 the number is "00007"; under parent "00001" the typeid becomes
            // "0000100007", and under the root it stays "00007".
            string typeId = soncount.ToString("00000");
            if (parTypeId != "00000")
                typeId = parTypeId + typeId;

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@parid", parId);
            object pmrowindex = dbHelper.ExecuteScalerSQL("select max(rowindex) as rowidnex from ptype where profileid=@profileid and deleted=0 and parid=@parid");
            // max returns DBNull when the target has no non-deleted children, so the node then
            // gets rowindex 1; otherwise it is placed after the last sibling.
            pmrowindex = (pmrowindex == DBNull.Value) ? 0 : pmrowindex;

            dbHelper.AddParameter("@typeid", typeId);
            dbHelper.AddParameter("@partypeid", parTypeId);
            dbHelper.AddParameter("@leveal", leveal);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@parid", parId);
            dbHelper.AddParameter("@rowindex",(int)pmrowindex+1);
            dbHelper.ExecuteNonQuerySQL(@"update ptype set typeid=@typeid,partypeid=@partypeid,parid=@parid,leveal=@leveal,rowindex = @rowindex where id=@id and profileid=@profileid");
            //修改所有子结点
            short idleaveal = (short)chdt.Rows[0]["leveal"];
            // sum is how far every descendant's level shifts. A node at level 3 moved under a
            // level-1 target becomes level 2, giving sum -1.
            int sum = leveal - idleaveal;
            string oldParTypeId = chdt.Rows[0]["typeid"].ToString();
            // This runs after the node's own row is updated; ModifySubClass excludes that row by
            // id and rewrites only the rows that still carry the old typeid prefix.
            ModifySubClass(id, oldParTypeId, typeId, sum);
            return BuildStack(parTypeId);
        }

        /// <summary>
        /// 将此商品移至顶层
        /// </summary>
        public IHashObject MoveToTop(ulong id) {
            AppUtils.CheckProfileCanModify(dbHelper);

            ulong profileId = AppUtils.GetProfileId();
            DataTable chdt = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,typeid from ptype where id={0} and profileid={1} for update",
                id, profileId));

            if (Convert.ToDouble(chdt.Rows[0]["deleted"]) == 1) {
                throw new Exception("被搬移商品已被删除，不允许搬移！");
            }
            // A node directly under the root is at level 1, so that is the fixed new level here.
            short leveal = 1;

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            IHashObject ret = dbHelper.SelectSingleRow("select leveal,typeid from ptype where id=@id and profileid=@profileid");

            //更新商品父类
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            ulong oldParid = (ulong)dbHelper.ExecuteScalerSQL("select parid from ptype where id=@id and profileid=@profileid");
            //父结点商品类数量-1

            dbHelper.AddParameter("@parid", oldParid);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL("update ptype set sonnum=sonnum-1 where id=@parid and profileid=@profileid");

            dbHelper.AddParameter("@oldParId", oldParid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var result = dbHelper.SelectSingleRow("select id, sonnum, typeid from ptype where id=@oldParId and profileid=@profileid");
            if ((result.GetValue<int>("sonnum") == 0) && (result.GetValue<string>("typeid") != "00000")) {
                var skuSaver = new PTypeSkuSaver(dbHelper);
                skuSaver.RebuildPTypeSkus(oldParid);
            }

            //赋值父类
            dbHelper.AddParameter("@profileid", profileId);
            // The root is the row with typeid "00000"; it is locked so its soncount stays valid
            // until it is incremented below.
            DataTable spdt = dbHelper.ExecuteSQL(@"select id,soncount from ptype where typeid='00000' and profileid=@profileid for update");
            ulong parid;
            int soncount = (int)spdt.Rows[0]["soncount"];
            parid = (ulong)spdt.Rows[0]["id"];

            soncount++;
            // With no parent prefix, the root's soncount plus one alone forms the typeid. For
            // example, soncount 12 gives "00013".
            string typeId = soncount.ToString("00000");
          dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("rootid",parid);

            object pmrowindex = dbHelper.ExecuteScalerSQL("select max(rowindex) as rowidnex from ptype where profileid=@profileid and deleted=0 and parid=@rootid");
            pmrowindex = (pmrowindex == DBNull.Value) ? 0 : pmrowindex;

            dbHelper.AddParameter("@typeid", typeId);
            dbHelper.AddParameter("@rootid", parid);
            dbHelper.AddParameter("@leveal", leveal);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@rowindex",(int)pmrowindex+1);

            dbHelper.ExecuteNonQuerySQL(@"update ptype set typeid=@typeid,partypeid='00000',parid=@rootid,leveal=@leveal ,rowindex=@rowindex where id=@id");
            dbHelper.AddParameter("@profileid", profileId);

            dbHelper.ExecuteNonQuerySQL("update ptype set sonnum=sonnum+1,soncount=soncount+1 where typeid='00000' and profileid=@profileid");


            //修改所有子结点
            string oldParTypeId = ret["typeid"].ToString();
            // sum shifts descendants by the same amount as the node. A node moved from level 4 to
            // level 1 gives sum -3.
            int sum = leveal - (short)ret["leveal"];
            ModifySubClass(id, oldParTypeId, typeId, sum);

            return BuildStack("00000");

        }
        /// <summary>
        /// 修改所有子商品的位置
        /// </summary>
        /// <param name="parId">被修改节点的id</param>
        /// <param name="oldParTypeId">被修改节点的原typeid</param>
        /// <param name="parTypeId">被修改节点的最新typeid</param>
        public void ModifySubClass(ulong parId, string oldParTypeId, string parTypeId, int sum) {
            ulong profileId = AppUtils.GetProfileId();
            dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(oldParTypeId));
            dbHelper.AddParameter("@id", parId);
            dbHelper.AddParameter("@profileid", profileId);
            // Finds the deepest descendant of the moved node. NULL or DBNull means the node has no
            // descendants, and then nothing is changed.
            object leveal = dbHelper.ExecuteScalerSQL("select max(leveal) from ptype where typeid like @typeid and id!=@id and profileid=@profileid");
            if (leveal!=null && leveal != DBNull.Value)
            {
                // The deepest descendant's level after the shift must stay within 5. For example,
                // a descendant at level 4 with sum 2 would reach 6 and throws.
                if ((short)leveal + sum > 5)
                {
                    throw new Exception("搬移失败，搬移后目标商品超过最大分层数！");
                }
                dbHelper.AddParameter("@sum", sum);
                dbHelper.AddParameter("@oldParTypeId", oldParTypeId);
                dbHelper.AddParameter("@parTypeId", parTypeId);
                dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(oldParTypeId));
                dbHelper.AddParameter("@id", parId);
                dbHelper.AddParameter("@profileid", profileId);
                // Replaces the old typeid prefix with the new one in both typeid and partypeid and
                // shifts the level. With old "0000100002" and new "0000300004", a child
                // "000010000200001" becomes "000030000400001".
                dbHelper.ExecuteNonQuerySQL("update ptype set leveal=leveal+@sum,typeid=concat(@parTypeId,substring(typeid,length(@oldParTypeId)+1)),partypeid=concat(@parTypeId,substring(partypeid,length(@oldParTypeId)+1)) where typeid like @typeid and id!=@id and profileid=@profileid");
            }
        }
        /// <summary>
        /// Returns the chain for parTypeId as three lists: typeIds starts with "00000" followed by
        /// each part from AppUtils.SplitTypeId. ids holds the id of each matching row, and
        /// classNames holds the fullname of those rows whose parid is not 0.
        /// </summary>
        public IHashObject BuildStack(string parTypeId) {
            IHashObject data = new HashObject();
            ArrayList typeIds = new ArrayList();
            typeIds.Add("00000");
            ArrayList ids = new ArrayList();
            ArrayList classNames = new ArrayList();
            string typeIdParams = string.Empty;
            StringBuilder sb = new StringBuilder();
            string[] types = AppUtils.SplitTypeId(parTypeId);
            dbHelper.AddParameter("@t0", "00000");
            // For the root only "@t0" is queried; otherwise every part from SplitTypeId gets its
            // own @t1, @t2… parameter in the IN list.
            if (parTypeId != "00000") {
                sb.Append("@t0");
                int index = 1;
                foreach (string type in types) {
                    sb.Append(",@t" + index);
                    dbHelper.AddParameter("@t" + index, type);
                    index++;
                    typeIds.Add(type);
                }
                typeIdParams = sb.ToString();
            }
            else {
                typeIdParams = "@t0";
            }

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList objs = dbHelper.Select(string.Format("select id,fullname,parid from ptype where typeid in ({0}) and profileid=@profileid order by parid asc", typeIdParams));
            foreach (IHashObject ret in objs) {
                ids.Add(ret["id"]);
                // Rows with parid 0 add their id but no name, so ids can be longer than
                // classNames.
                if ((ulong)ret["parid"] != 0) {
                    classNames.Add(ret["fullname"]);
                }
            }
            data["typeIds"] = typeIds;
            data["ids"] = ids;
            data["classNames"] = classNames;
            return data;
        }
    }
}

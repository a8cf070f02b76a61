/*
 * Moves a product type node (ptype row) under a new parent, or under the root, within the
 * logged-in profile, and renumbers it and its whole subtree. Each node's typeid is its parent's
 * typeid followed by a five-digit sequence number, and the root is coded "00000". MoveTotarget and
 * MoveToTop validate the move, adjust both parents' child counters, and give the node a new
 * typeid, level and rowindex. They then call ModifySubClass to rewrite descendants' codes and
 * levels, and return BuildStack's path from the root to the new parent. All statements run on the
 * caller's DbHelper, so any transaction the caller opened covers the whole move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Carpa;


namespace Narnia.BaseInfo
{
    /// <summary>
    /// PTypeMoveToHelper 的摘要说明。
    /// </summary>
    public class PTypeMoveToHelper
    {
        /// <summary>
        /// Supplied by the caller, who creates and disposes it.
        /// </summary>
        private Carpa.Web.Script.DbHelper dbHelper;

        public PTypeMoveToHelper( Carpa.Web.Script.DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// 将商品搬移到目标商品类下
        /// </summary>
        /// <param name="id">被移动商品的ID</param>
        /// <param name="parId">目标商品的ID</param>
        /// <param name="parTypeId">目标商品类的商品号</param>
        /// <returns></returns>
        public Carpa.Web.Script.IHashObject MoveTotarget(ulong id, ulong parId, string parTypeId)
        {
            // The parTypeId argument is overwritten below with the target's stored typeid, so the
            // caller's value is not used.
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong profileid = AppUtils.GetProfileId(); //登陆帐套
            // Both rows are read with FOR UPDATE, so their counters and codes stay locked until
            // the surrounding transaction ends. An id with no row leaves Rows empty, and the
            // Rows[0] access throws.
            DataTable dt = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,typeid from ptype where id={0} and profileid={1} for update", id, profileid));
            DataTable dtPar = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,soncount,sonnum,typeid from ptype where id={0} and profileid={1} for update", parId, profileid));
            parTypeId = dtPar.Rows[0]["typeid"].ToString();
            // CheckCanBeClassed runs only when the target has no children yet, that is, when this
            // move would turn a leaf into a class.
            if ((int)dtPar.Rows[0]["sonnum"] == 0)
            {
                PTypeListHelper listHelper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                listHelper.CheckCanBeClassed(parId);
            }

            if (parId.ToString().Equals(id.ToString()))
            {
                throw new Exception("被搬移商品与目标商品为同一商品！");
            }

            string tid = dt.Rows[0]["typeid"].ToString();

            // A target whose code begins with the moved node's code is the node itself or one of
            // its descendants. Example: moving 00001 under 0000100002 is refused.
            if (parTypeId.IndexOf(tid) == 0)
            {
                throw new Exception("不能将高层商品搬移至低层商品下！");
            }

            if (Convert.ToDouble(dt.Rows[0]["deleted"]) == 1)
            {
                throw new Exception("被搬移商品已被删除，不允许搬移！");
            }

            if (Convert.ToDouble(dtPar.Rows[0]["deleted"]) == 1)
            {
                throw new Exception("搬移目标已被删除，不允许搬移！");
            }

            if (Convert.ToUInt64(dt.Rows[0]["parid"]) == parId)
            {
                throw new Exception("所搬移的商品已在目标商品类中！");
            }

            // Levels run 1 to 5, and the node would sit one level below the target, so a target at
            // level 5 is refused.
            short targetLeveal = (short)dtPar.Rows[0]["leveal"];
            targetLeveal++;
            if (targetLeveal > 5)
                throw new Exception("目标商品类已达到最大分层数，不能继续分类！");

            //先统计原有级下的商品数目
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            ulong oldParid = (ulong)dbHelper.ExecuteScalerSQL("select parid from ptype where id=@id and profileid=@profileid");

            dbHelper.AddParameter("@oldparid", oldParid);
            dbHelper.AddParameter("@profileid", profileid);
            // The old parent loses one child in sonnum only; its soncount is left as is, so
            // sequence numbers already used are not handed out again.
            dbHelper.ExecuteNonQuerySQL("update ptype set sonnum=sonnum-1 where id=@oldparid and profileid=@profileid");

            dbHelper.AddParameter("@parid", parId);
            dbHelper.AddParameter("@profileid", profileid);
            // The new parent gains one in both counters; the incremented soncount is the number
            // used for the node's new code.
            dbHelper.ExecuteNonQuerySQL("update ptype set sonnum=sonnum+1,soncount=soncount+1 where id=@parid and profileid=@profileid");

            int soncount = (int)dtPar.Rows[0]["soncount"];
            soncount++;

            // Example: a target coded 0000100002 with soncount 3 gives 00004 and the new code
            // 000010000200004. A target coded 00000 gives just 00004.
            string newTid = soncount.ToString("00000");
            if (parTypeId!="00000")
                newTid = parTypeId + newTid;

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@parid", parId);
            // The node is placed after its new siblings: the max rowindex of non-deleted children
            // plus 1, or 1 when there are none (DBNull becomes 0).
            object oIndex = dbHelper.ExecuteScalerSQL("select max(rowindex) as rowidnex from ptype where profileid=@profileid and deleted=0 and parid=@parid");
            oIndex = (oIndex == DBNull.Value) ? 0 : oIndex;

            dbHelper.AddParameter("@typeid", newTid);
            dbHelper.AddParameter("@partypeid", parTypeId); //将商品的父商品类商品号存储
            dbHelper.AddParameter("@leveal", targetLeveal);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@parid", parId);
            dbHelper.AddParameter("@rowindex", (int)oIndex + 1);
            dbHelper.ExecuteNonQuerySQL("update ptype set typeid=@typeid,partypeid=@partypeid,parid=@parid,leveal=@leveal,rowindex = @rowindex where id=@id and profileid=@profileid");


            short oLeveal = (short)dt.Rows[0]["leveal"];
            // This level change is applied to every descendant: moving a level-3 node under a
            // level-1 target gives 2 - 3 = -1.
            int leveSum = targetLeveal - oLeveal;
            string oTypeId = dt.Rows[0]["typeid"].ToString();
            // ModifySubClass excludes the node by id and rewrites only rows matched by the old
            // code, so the node's own update above is not touched.
            ModifySubClass(id, oTypeId, newTid, leveSum);

            // The returned stack describes the path to the new parent, not to the moved node.
            return this.BuildStack(parTypeId);
        }

        /// <summary>
        /// Moves the node directly under the root 00000 at level 1. Its new code is the root's
        /// incremented soncount as five digits, so soncount 7 gives 00008. The only check before
        /// moving is that the node is not deleted.
        /// </summary>
        public Carpa.Web.Script.IHashObject MoveToTop(ulong id)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong profileid = AppUtils.GetProfileId(); //登陆帐套
            DataTable dt = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,typeid from ptype where id={0} and profileid={1} for update", id, profileid));

            if (Convert.ToDouble(dt.Rows[0]["deleted"]) == 1)
            {
                throw new Exception("被搬移商品已被删除，不允许搬移！");
            }

            //先统计原有级下的商品数目
            short targetLeveal = 1;
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileid);
            Carpa.Web.Script.IHashObject oldInfo = dbHelper.SelectSingleRow("select leveal,typeid from ptype where id=@id and profileid=@profileid");

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileid);
            ulong oldParid = (ulong)dbHelper.ExecuteScalerSQL("select parid from ptype where id=@id and profileid=@profileid");

            dbHelper.AddParameter("@parid", oldParid);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL("update ptype set sonnum=sonnum-1 where id=@parid and profileid=@profileid");

            dbHelper.AddParameter("@profileid", profileid);
            // The root row is found by its fixed code 00000 and locked with FOR UPDATE before its
            // soncount is read and later incremented.
            DataTable rootDt = dbHelper.ExecuteSQL("select id,soncount from ptype where typeid='00000' and profileid=@profileid for update");

            ulong rootId;
            int soncount = (int)rootDt.Rows[0]["soncount"];
            rootId = (ulong)rootDt.Rows[0]["id"];
            soncount++;

            string newTid = soncount.ToString("00000");

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("rootid", rootId);
            object oIndex = dbHelper.ExecuteScalerSQL("select max(rowindex) as rowidnex from ptype where profileid=@profileid and deleted=0 and parid=@rootid");
            oIndex = (oIndex == DBNull.Value) ? 0 : oIndex;

            dbHelper.AddParameter("@typeid", newTid);
            dbHelper.AddParameter("@rootid", rootId);
            dbHelper.AddParameter("@leveal", targetLeveal);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@rowindex",(int)oIndex+1);
            dbHelper.ExecuteNonQuerySQL("update ptype set typeid=@typeid,partypeid='00000',parid=@rootid,leveal=@leveal ,rowindex=@rowindex where id=@id");

            dbHelper.AddParameter("@profileid", profileid);
            // The root counters are incremented after the node's update; the code was already
            // computed from the soncount read under the lock.
            dbHelper.ExecuteNonQuerySQL("update ptype set sonnum=sonnum+1,soncount=soncount+1 where typeid='00000' and profileid=@profileid");

            string oldTypeId = ((IDictionary<string, object>)oldInfo)["typeid"].ToString();

            // The level change is 1 minus the old level, so a node at level 3 gives -2 for all its
            // descendants.
            int leveSum = targetLeveal - (short)((IDictionary<string, object>)oldInfo)["leveal"];
            ModifySubClass(id, oldTypeId, newTid, leveSum);

            return this.BuildStack("00000");
        }

        /// <summary>
        /// 修改下级的编号和级别（通过数据库应用来实现）
        /// </summary>
        /// <param name="parId">被搬移商品的ID</param>
        /// <param name="oldParTypeId">原商品号</param>
        /// <param name="parTypeId">新商品号</param>
        /// <param name="sum">级别变化数</param>
        public void ModifySubClass(ulong parId, string oldParTypeId, string parTypeId, int sum)
        {
            // Rewrites every descendant of a moved node: its level gains sum, and the leading old
            // code in typeid and partypeid is replaced by the new code. Example: with old
            // 0000300001 and new 0000100004, child 000030000100002 becomes 000010000400002 and its
            // partypeid becomes 0000100004.
            ulong profileid = AppUtils.GetProfileId(); //登陆帐套

            dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(oldParTypeId));
            dbHelper.AddParameter("@id", parId);
            dbHelper.AddParameter("@profileid", profileid);
            // The deepest descendant's level plus sum must stay below 6, or the move fails before
            // this method changes anything. A node with no descendants gives NULL and skips the
            // update.
            object obj = dbHelper.ExecuteScalerSQL("select max(leveal) from ptype where typeid like @typeid and id!=@id and profileid=@profileid");

            if (obj != null && obj != DBNull.Value)
            {
                if ((short)(obj) + sum >= 6)
                {
                    throw new Exception("搬移失败，搬移后目标商品超过最大分层数！");
                }

                dbHelper.AddParameter("@sum", sum);
                dbHelper.AddParameter("@oldParTypeId", oldParTypeId);
                dbHelper.AddParameter("@parTypeId", parTypeId);
                dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(oldParTypeId));
                dbHelper.AddParameter("@id", parId);
                dbHelper.AddParameter("@profileid", profileid);

                // substring from length(old)+1 keeps everything after the old code, so each row
                // the LIKE pattern matches must begin with that code.
                dbHelper.ExecuteNonQuerySQL(
                    "update ptype set " +
                    "leveal=leveal+@sum," +
                    "typeid=concat(@parTypeId,substring(typeid,length(@oldParTypeId)+1))," +
                    "partypeid=concat(@parTypeId,substring(partypeid,length(@oldParTypeId)+1)) " +
                    "where typeid like @typeid and id!=@id and profileid=@profileid");
            }
        }

        public Carpa.Web.Script.IHashObject BuildStack(string parTypeId)
        {
            Carpa.Web.Script.IHashObject rst = new Carpa.Web.Script.HashObject();

            ArrayList typeIds = new ArrayList();
            typeIds.Add("00000");
            ArrayList ids = new ArrayList();
            ArrayList classNames = new ArrayList();

            StringBuilder paramBuilder = new StringBuilder();

            string[] tids = AppUtils.SplitTypeId(parTypeId);
            string strTypeIds = string.Empty;
            // For the root only @typeid0 (00000) is queried; otherwise @typeid1 to @typeidN
            // follow, one per code from SplitTypeId. Example: three codes give IN
            // (@typeid0,@typeid1,@typeid2,@typeid3).
            if (parTypeId != "00000")
            {
                paramBuilder.Append("@typeid0");

                foreach (string tid in tids)
                {
                    typeIds.Add(tid);
                    paramBuilder.Append(",@typeid" + (typeIds.Count - 1));
                }

                strTypeIds = paramBuilder.ToString();
            }
            else
            {
                strTypeIds = "@typeid0";
            }

            for (int index = 0; index < typeIds.Count; index++)
            {
                dbHelper.AddParameter("@typeid" + index, typeIds[index]);
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList rows = dbHelper.Select(string.Format("select id,fullname,parid from ptype where typeid in ({0}) and profileid=@profileid", strTypeIds));
            // ids and classNames follow the order in which rows come back, since the query has no
            // ORDER BY; this need not match the order of typeIds.
            foreach (Carpa.Web.Script.IHashObject row in rows)
            {
                ids.Add(((IDictionary<string, object>)row)["id"]);

                // Rows with parid 0 add an id but no name, so classNames can be shorter than ids.
                if ((ulong)((IDictionary<string, object>)row)["parid"] != 0)
                {
                    classNames.Add(((IDictionary<string, object>)row)["fullname"]);
                }
            }

            ((IDictionary<string, object>)rst)["typeIds"] = typeIds;
            ((IDictionary<string, object>)rst)["ids"] = ids;
            ((IDictionary<string, object>)rst)["classNames"] = classNames;

            return rst;
        }
    }
}

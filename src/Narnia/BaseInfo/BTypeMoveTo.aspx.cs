/*
 * Moves btype rows under a new parent or to the top level, keeping the hierarchy held in typeid. A
 * moved row's typeid is its parent's typeid plus a five-digit segment, and the root is "00000".
 * The page checks rights, then moves each selected id with BTypeMoveToHelper in its own
 * transaction on one shared DbHelper, collecting failures instead of stopping. A move locks rows,
 * validates, adjusts parent counters, gives the row a new typeid, level and rowindex, shifts rows
 * matched by the old typeid through ModifySubClass, and returns BuildStack path data to the
 * client.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using PowerLimit;
using Narnia.BaseInfo;
using System.Web;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class BTypeMoveTo :Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ViewOrExecute);
            // The modify right is only looked up here and stored in Context for the page; the web
            // methods enforce it again themselves.
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ModifyOrDelete);
            base.Initialize();
        }
        /// <summary>
        /// ids["items"] is an array of HashObjects, each with an "id". Each failed item gets a
        /// "msg" with the exception text and goes into err_list. The result is the BuildStack data
        /// of the last successful move. The parTypeId argument is not relied on, because the helper
        /// reads the target's typeid itself.
        /// </summary>
        [WebMethod]
        public IHashObject MoveTotarget(HashObject ids, ulong parId, string parTypeId)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ModifyOrDelete);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                object[] items = (object[])ids["items"];
                IHashObject param = null;
                HashObjectList list = new HashObjectList();
                Exception exception = null;
                foreach (object item in items)
                {
                    try
                    {
                        dbHelper.BeginTransaction();
                        BTypeMoveToHelper moveToHelper = new BTypeMoveToHelper(dbHelper);
                        // A new helper is made for each item, but all of them share this
                        // connection; the for update row locks last until this item's commit or
                        // rollback.
                        param = moveToHelper.MoveTotarget(ulong.Parse(((HashObject)item)["id"].ToString()), parId, parTypeId);
                        dbHelper.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes only this item's partial updates, such as an old
                        // parent's sonnum already decreased, and the loop goes on to the next
                        // item.
                        dbHelper.RollbackTransaction();
                        (item as HashObject).Add("msg",ex.Message);
                        list.Add(((HashObject)item));
                        exception = ex;
                        continue;
                    }
                }
                // param is still null only when no item succeeded; then the last caught exception
                // is thrown, e.g. with three failing items, the third one's.
                if (param == null)
                {
                    throw exception;
                }
                param.Add("err_list",list);
                return param;
            }
        }
        /// <summary>
        /// Same per-item transactions and err_list as MoveTotarget, but each item goes directly
        /// under the root; here BeginTransaction runs before try, so an error from it is not
        /// collected.
        /// </summary>
        [WebMethod]
        public IHashObject MoveToTop(HashObject ids)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ModifyOrDelete);
            object[] items = (object[])ids["items"];
            IHashObject param = null;
            HashObjectList list = new HashObjectList();
            Exception exception = null;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                foreach (object item in items)
                {
                    dbHelper.BeginTransaction();
                    try
                    {
                        BTypeMoveToHelper moveToHelper = new BTypeMoveToHelper(dbHelper);
                        param = moveToHelper.MoveToTop(ulong.Parse(((HashObject)item)["id"].ToString()));
                        dbHelper.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        dbHelper.RollbackTransaction();
                        (item as HashObject).Add("msg",ex.Message);
                        list.Add(((HashObject)item));
                        exception = ex;
                        continue;
                    }
                }
            }
            if (param == null)
            {
                throw exception;
            }
            param.Add("err_list",list);
            return param;
        }
    }
    /// <summary>
    /// Performs one move on the caller's DbHelper and never begins or commits a transaction itself,
    /// so the caller must wrap each move in one.
    /// </summary>
    public class BTypeMoveToHelper
    {
        private DbHelper dbHelper;

        public BTypeMoveToHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// Moves row id under parId. Checks in ModifySubClass run only after the row itself has
        /// been rewritten, so a failure there relies on the caller's rollback.
        /// </summary>
        public IHashObject MoveTotarget(ulong id, ulong parId, string parTypeId)
        {
 			AppUtils.CheckProfileCanModify(dbHelper);
            ulong profileId = AppUtils.GetProfileId();

            // The source row and then the target row are locked with for update, so a concurrent
            // move of either waits until this transaction ends.
            System.Data.DataTable table_source = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,typeid from btype where id={0} and profileid={1} for update", id, profileId));

            System.Data.DataTable table_target = dbHelper.ExecuteSQL(string.Format("select deleted,isstop,leveal,soncount,sonnum,typeid from btype where id={0} and profileid={1} for update",parId, profileId));
            // The target's stored typeid replaces the argument, so the prefix check and the new
            // code use the database value.
            parTypeId = table_target.Rows[0]["typeid"].ToString();

            //锁定被搬移单位的原上级单位
            dbHelper.ExecuteSQL(string.Format("select id from ptype where id={0} for update", table_source.Rows[0]["parid"]));

            // sonnum is the direct-child count, decreased and increased below. A target with
            // sonnum 0 is about to get its first child, so CheckCanBeClassed is called for it
            // first.
            if ((int)table_target.Rows[0]["sonnum"] == 0)
            {
                BTypePageHelper btypePageHelper = new BTypePageHelper(dbHelper);
                btypePageHelper.CheckCanBeClassed(parId);
            }

            if (parId.ToString().Equals(id.ToString()))
            {
                throw new Exception("被搬移单位与目标单位为同一单位！");
            }
            string typeId = table_source.Rows[0]["typeid"].ToString();
            // A target typeid that starts with the source typeid lies in the source's own branch,
            // e.g. source 00002 and target 0000200001, so the move is refused.
            if (parTypeId.IndexOf(typeId) == 0) {
                throw new Exception("不能将高层单位搬移至低层单位下！");
            }
            if (Convert.ToDouble(table_source.Rows[0]["deleted"]) == 1)
            {
                throw new Exception("被搬移单位已被删除，不允许搬移！");
            }
            if (Convert.ToDouble(table_target.Rows[0]["deleted"]) == 1)
            {
                throw new Exception("搬移目标已被删除，不允许搬移！");
            }
            if (Convert.ToUInt64(table_source.Rows[0]["parid"]) == parId)
            {
                throw new Exception("所搬移的单位已在目标单位下！");
            }

            // The new level is the target's level plus one; a target at level 5 would give 6 and
            // is refused.
            short leveal = (short)table_target.Rows[0]["leveal"];
            leveal++;

            if (leveal > 5) throw new Exception("目标单位已达到最大分层数，不能继续分类！");

            //减去被搬迁单位的原上级单位的部门数
            this.dbHelper.AddParameter("@id", id);
            ulong oldparid = (ulong)this.dbHelper.ExecuteScalerSQL("select parid from btype where id=@id");
            this.dbHelper.AddParameter("@oldparid", oldparid);
            this.dbHelper.AddParameter("@profileid",profileId);
            this.dbHelper.ExecuteNonQuerySQL("update btype set sonnum=sonnum-1 where id=@oldparid and profileid=@profileid");

            //增加搬移目表单位的部门数，以及累计部门数
            this.dbHelper.AddParameter("@parid", parId);
            this.dbHelper.AddParameter("@profileid",profileId);
            // Only the old parent's sonnum goes down, never its soncount, so soncount works as a
            // counter for issuing new codes rather than a live child count.
            this.dbHelper.ExecuteNonQuerySQL("update btype set sonnum=sonnum+1,soncount=soncount+1 where id=@parid and profileid=@profileid");

            // table_target was read before the increment, so soncount plus one equals the new
            // stored value: soncount 3 gives 00004, which becomes 0000100004 under target 00001
            // and stays 00004 under the root.
            int i = (int)table_target.Rows[0]["soncount"];
            i++;
            string typeid = Convert.ToString(i).PadLeft(5, '0');

            //添加至目标单位
            if (parTypeId != "00000")
                typeid = parTypeId + typeid;

            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@parid", parId);
            // The row goes after the last non-deleted sibling under the target: the maximum
            // rowindex plus one, or 1 when MAX returns NULL.
            object indexmax = this.dbHelper.ExecuteScalerSQL("select max(rowindex) as rowidnex from btype where profileid=@profileid and deleted=0 and parid=@parid");
            indexmax = indexmax == DBNull.Value ? 0 : indexmax;
            this.dbHelper.AddParameter("@typeid", typeid);
            this.dbHelper.AddParameter("@partypeid", parTypeId);
            this.dbHelper.AddParameter("@leveal", leveal);
            this.dbHelper.AddParameter("@profileid",profileId);
            this.dbHelper.AddParameter("@id",id);
            this.dbHelper.AddParameter("@parid", parId);
            this.dbHelper.AddParameter("@rowindex", (int)indexmax+1);
            this.dbHelper.ExecuteNonQuerySQL("update btype set typeid=@typeid,partypeid=@partypeid,parid=@parid,leveal=@leveal,rowindex = @rowindex where id=@id and profileid=@profileid");

            // sum is the level change for rows matched by the old typeid: a level-3 row moved
            // under a level-1 target becomes level 2, so sum is -1.
            short parLeveal = (short)table_source.Rows[0]["leveal"];
            int sum=leveal-parLeveal;
            string parTypeId_s = table_source.Rows[0]["typeid"].ToString();
            this.ModifySubClass(id, parTypeId_s, typeid, sum);

            return this.BuildStack(parTypeId);

        }
        /// <summary>
        /// Moves row id directly under the profile's "00000" root at level 1. Unlike MoveTotarget,
        /// it also refuses stopped rows.
        /// </summary>
        public IHashObject MoveToTop(ulong id)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong profileId = AppUtils.GetProfileId();

            System.Data.DataTable table_source = dbHelper.ExecuteSQL(string.Format("select deleted,isstop, parid,leveal,typeid from btype where id={0} and profileid={1} for update", id, profileId));
            if (Convert.ToDouble(table_source.Rows[0]["deleted"]) == 1)
            {
                throw new Exception("被搬移单位已被删除，不允许搬移！");
            }
            if (Convert.ToDouble(table_source.Rows[0]["isstop"]) == 1)
            {
                throw new Exception("被搬移单位已停用，不允许搬移！");
            }

            short leveal = 1;
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            // The old level and typeid are read before the update below overwrites them, because
            // ModifySubClass needs both.
            IHashObject btype = dbHelper.SelectSingleRow("select leveal,typeid from btype where id=@id and profileid=@profileid");

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            ulong parId = (ulong)dbHelper.ExecuteScalerSQL("select parid from btype where id=@id and profileid=@profileid");
            dbHelper.AddParameter("@parid", parId);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL("update btype set sonnum=sonnum-1 where id=@parid and profileid=@profileid");


            dbHelper.AddParameter("@profileid", profileId);
            // The root row is locked because its soncount is read here and increased afterwards;
            // soncount 7 gives the unprefixed code 00008.
            System.Data.DataTable table = dbHelper.ExecuteSQL("select id,soncount from btype where typeid='00000' and profileid=@profileid for update");
            ulong rootId;
            int i = (int)table.Rows[0]["soncount"];
            rootId = (ulong)table.Rows[0]["id"];
            i++;
            string typeid = Convert.ToString(i).PadLeft(5, '0');

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@parid", rootId);
            object indexmax = this.dbHelper.ExecuteScalerSQL("select max(rowindex) as rowidnex from btype where profileid=@profileid and deleted=0 and parid=@parid");
            indexmax = indexmax == DBNull.Value ? 0 : indexmax;
            dbHelper.AddParameter("@typeid", typeid);
            dbHelper.AddParameter("@rootid", rootId);
            dbHelper.AddParameter("@leveal", leveal);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@rowindex", (int)indexmax + 1);
            dbHelper.ExecuteNonQuerySQL("update btype set typeid=@typeid,partypeid='00000',parid=@rootid,leveal=@leveal,rowindex = @rowindex where id=@id");


            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL("update btype set sonnum=sonnum+1,soncount=soncount+1 where typeid='00000' and profileid=@profileid");

            string parTypeId = btype["typeid"].ToString();

            // For a level-4 row, sum is 1 - 4 = -3.
            int sum=leveal-(short)btype["leveal"];

            this.ModifySubClass(id, parTypeId, typeid, sum);

            return BuildStack("00000");
        }
        /// <summary>
        /// Takes rows matching the pattern AppUtils.GetLeftLikeStr builds from oldParTypeId, other
        /// than row parId. It shifts their level by sum and replaces the oldParTypeId prefix of
        /// their typeid and partypeid with parTypeId.
        /// </summary>
        public void ModifySubClass(ulong parId, string oldParTypeId, string parTypeId, int sum)
        {
            ulong profileId = AppUtils.GetProfileId();

            dbHelper.AddParameter("@typeid",AppUtils.GetLeftLikeStr(oldParTypeId));
            dbHelper.AddParameter("@id",parId);
            dbHelper.AddParameter("@profileid",profileId);
            object o = dbHelper.ExecuteScalerSQL("select max(leveal) from btype where typeid like @typeid and id!=@id and profileid=@profileid");

            // The deepest matched level plus sum must stay at most 5, e.g. 4 + 2 = 6 throws. When
            // nothing matches, MAX is NULL and no row changes.
            if (o != null && o != DBNull.Value)
            {
                if (!((short)o + sum < 6))
                {
                    throw new Exception("搬移失败，搬移后目标单位超过最大分层数！");
                }

                dbHelper.AddParameter("@sum", sum);
                dbHelper.AddParameter("@oldParTypeId", oldParTypeId);
                dbHelper.AddParameter("@parTypeId", parTypeId);

                dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(oldParTypeId));
                dbHelper.AddParameter("@id",parId);
                dbHelper.AddParameter("@profileid",profileId);
                // substring from length(old)+1 keeps what follows the old prefix: with old 00002
                // and new 0000100004, typeid 0000200003 becomes 000010000400003 and partypeid
                // 00002 becomes 0000100004.
                dbHelper.ExecuteNonQuerySQL("update btype set leveal=leveal+@sum,typeid=concat(@parTypeId,substring(typeid,length(@oldParTypeId)+1)),partypeid=concat(@parTypeId,substring(partypeid,length(@oldParTypeId)+1)) where typeid like @typeid and id!=@id and profileid=@profileid");
            }
        }

        /// <summary>
        /// typeIds holds "00000" followed by the parts AppUtils.SplitTypeId returns. ids holds the
        /// id of each of the profile's btype rows whose typeid is in that list, and classNames
        /// their fullnames, leaving out rows with parid 0.
        /// </summary>
        public IHashObject BuildStack(string parTypeId)
        {
            IHashObject param = new HashObject();
            System.Collections.ArrayList typeIdList = new System.Collections.ArrayList();
            typeIdList.Add("00000");
            System.Collections.ArrayList parIdList = new System.Collections.ArrayList();
            System.Collections.ArrayList classNameList = new System.Collections.ArrayList();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string[] typeids = AppUtils.SplitTypeId(parTypeId);

            string inTypeids=string.Empty;

            if (parTypeId != "00000")
            {
                sb.Append("00000");
                foreach (string id in typeids)
                {
                    sb.Append("," + id);
                    typeIdList.Add(id);
                }
                inTypeids = sb.ToString();
            }
            else 
            {
                inTypeids="00000";
            }

            string[] inValues = inTypeids.Split(',');
            string[] inNames = new string[inValues.Length];
            // Each typeid gets its own parameter, @intypeid0, @intypeid1 and so on, and only these
            // names go into the IN list.
            for (int k = 0; k < inValues.Length; k++)
            {
                inNames[k] = "@intypeid" + k;
                dbHelper.AddParameter(inNames[k], inValues[k]);
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(string.Format("select id,fullname,parid from btype where typeid in ({0}) and profileid=@profileid",
                    string.Join(",", inNames)
                ));

            // The query has no ORDER BY, so ids and classNames follow the database's return order,
            // which need not match typeIds.
            foreach (IHashObject item in list)
            {
                parIdList.Add(item["id"]);
                if ((ulong)item["parid"] != 0)
                {
                    classNameList.Add(item["fullname"]);
                }
            }
            param["typeIds"] = typeIdList;

            param["ids"] = parIdList;

            param["classNames"] = classNameList;

            return param;
        }
    }
}

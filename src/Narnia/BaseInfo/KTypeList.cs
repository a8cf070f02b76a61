/*
 * Backs a list page of stock records shown one parent level at a time, with web methods to stop or
 * restart a record, delete it, and check whether anything refers to it. Initialize checks rights
 * and reads optional width and height run parameters. It then registers a KTypeListPagerSource
 * whose parid 0 is replaced by the stock root id on the first query. Each web method opens its own
 * DbHelper, hands the work to KTypeListHelper and then updates the cached pager rows, so the grid
 * follows the database without a full reload. Deleting runs in a transaction: a leaf check,
 * reference checks against related tables, a soft delete and a decrement of the parent's child
 * count.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;
using System.Collections.Generic;

namespace Narnia.BaseInfo
{
    public class KTypeList : BaseInfoList
    {
        public override void Initialize()
        {
            // The view right is checked first, and the other three rights only become flags the
            // page uses to enable its actions.
            UserLimitPower.CheckLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.Print);
            // These inherited fields are assigned before base.Initialize runs near the end of this
            // method.
            baseInfoCaption = "存货仓库";
            initParId = 0;
            initParTypeId = "00000";
            string RunParams = (string)this.Context.RunParams;
            // Any non-empty run parameter text switches the page into navigation mode, which needs
            // the width and height values below.
            bool isNav = !string.IsNullOrEmpty(RunParams);
            Context["isNav"] = isNav;
            if (isNav)
            {
                // The text is split on commas, and "width" and "height" are read from the result;
                // Convert.ToInt32 turns a null value into 0.
                IDictionary<string, string> Params = AppUtils.ParseCustomParamsText(RunParams, ',');
                Context["clientWidth"] = Convert.ToInt32(Params["width"]);
                Context["clientHeight"] = Convert.ToInt32(Params["height"]);
            }

            KTypeListParams queryParams = new KTypeListParams();
            // A parid of 0 means "root" and is resolved by QueryKTypeList.
            queryParams.parid = 0;
            KTypeListPagerSource ds = new KTypeListPagerSource(AppUtils.ConnectionString, queryParams);
            Context["dataSource"] = ds;
            base.Initialize();
            Context["Op_IsT5"] = ProductController.SupportOp(ProductOp.EShopOp);
      }

        [WebMethod]
        public HashObject ModifyStatus(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                KTypeListHelper kTypeHelper = new KTypeListHelper(dbHelper, AppUtils.GetProfileId());
                HashObject ret = kTypeHelper.ModifyStatus(data);
                // The cached row is overwritten with the same object the helper returned,
                // including its recomputed state text.
                ModifyRowInPagerDataSourceCache(pagerId, "id", data);
                return ret;
            }
        }

        [WebMethod]
        public void DeleteType(string pagerId,ulong id, string typeId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The leaf check, reference checks, soft delete and parent count update all share
                // this transaction, so a failed check leaves nothing half done.
                dbHelper.BeginTransaction();
                try
                {
                    KTypeListHelper kTypeHelper = new KTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    kTypeHelper.DeleteKType(id, typeId);
                    dbHelper.CommitTransaction();
                    // The cached row is removed only after the commit succeeds, so a rejected
                    // delete keeps the row visible.
                    DeleteRowInPagerDataSourceCache(pagerId, "id", id);
                }
                catch 
                {
                    dbHelper.RollbackTransaction();
                    // The exception is rethrown after rollback so the caller receives the reason,
                    // such as the "still referenced" message.
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns normally when no listed table refers to the record and throws on the first table
        /// that does.
        /// </summary>
        [WebMethod]
        public void CheckCanBeClassed(ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                KTypeListHelper ktypeHelper = new KTypeListHelper(dbHelper, AppUtils.GetProfileId());
                ktypeHelper.CheckCanBeClassed(id);
            }
        }

    }
    [Serializable]
    public class KTypeListParams
    {
        public ulong parid;     //父Id
    }
    [Serializable]
    public class KTypeListPagerSource : DbPagerDataSource<KTypeListParams>
    {
        public KTypeListPagerSource(string connectionString, KTypeListParams currParams)
            : base(connectionString)
        {
            queryParams = currParams;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // The profile id is read at query time here, whereas the query pagers in this
            // namespace take it once when they are constructed.
            KTypeListHelper helper = new KTypeListHelper(dbHelper, AppUtils.GetProfileId());
            return helper.QueryKTypeList(queryParams);
        }
  }

    public class KTypeListHelper
    {
        private DbHelper dbHelper;
        private ulong profileId;
        public KTypeListHelper(DbHelper dbHelper, ulong profileId)
        {
            this.dbHelper = dbHelper;
            this.profileId = profileId;
        }

        public HashObject ModifyStatus(HashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong id = data.GetValue<ulong>("id");
            bool isstop = data.GetValue<bool>("isstop");
            // Only stopping goes through KTypeCheck, which rejects a missing record or one with
            // children; restarting skips it.
            if (isstop) KTypeCheck(id);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@isstop", isstop);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL("update stock set isstop = @isstop where id= @id and profileid = @profileid");
            // The text matches the state column built in QueryKTypeList, so the cached row reads
            // the same as a refreshed one.
            data["state"] = Convert.ToBoolean(data["isstop"]) ? "停用" : "";
            return data;
        }

        public void CheckCanBeClassed(ulong id)
        {
            // The eshop table is matched on shopktypeid, and every other table on ktypeid through
            // the two-argument overload.
            DeleteKTypeCheckRef(id, "eshop", "shopktypeid");
            DeleteKTypeCheckRef(id, "dlyndx");
            DeleteKTypeCheckRef(id, "dlybuy");
            DeleteKTypeCheckRef(id, "dlysale");
            DeleteKTypeCheckRef(id, "dlyother");
            DeleteKTypeCheckRef(id, "goodsstocks");
            DeleteKTypeCheckRef(id, "bakdly");
            DeleteKTypeCheckRef(id, "inigoodsstocks");
            DeleteKTypeCheckRef(id, "promondx");
            DeleteKTypeCheckRef(id, "promoplan");
        }

        public DataTable QueryKTypeList(KTypeListParams queryParams)
        {
            string sqlText=
                "select s.*,(case s.isstop when 0 then '' else '停用' end) as state from stock s where deleted=0  and parid = @parId and profileid=@profileid order by rowindex";
            if (queryParams.parid == 0)
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "stock");
            dbHelper.AddParameter("@parId", queryParams.parid);
            dbHelper.AddParameter("@profileid", profileId);
            return dbHelper.ExecuteSQL(sqlText);
        }
        private void DeleteKTypeCheckRef(ulong id, string tableName)
        {
            // ktypeid is the default reference column for most tables.
            DeleteKTypeCheckRef(id, tableName, "ktypeid");
        }
        private void DeleteKTypeCheckRef(ulong id, string tableName, string ktypeIdName)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Table and column names are formatted into the text; limit 1 caps the result, so a
            // count of 1 means at least one reference exists.
            DataTable dt = dbHelper.ExecuteSQL(string.Format("select * from {0} where {1}=@id and profileid=@profileid limit 1", tableName,ktypeIdName));
            if (dt.Rows.Count == 1) throw new Exception("此记录还有相关数据，不能删除！");
        }

        private void KTypeCheck(ulong id)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            // With "for update" the row stays locked for the rest of the transaction when this
            // runs inside DeleteKType.
            IHashObject ret = dbHelper.SelectFirstRow("select sonnum from Stock where id=@id and profileid=@profileid and deleted=0 for update ");
            // A missing or deleted record is reported here, before sonnum is read from ret.
            AppUtils.CheckError(ret == null, "该仓库已经被删除，操作失败，请刷新数据后再操作！");
            // sonnum counts child records; for example, a value of 2 marks a group with two
            // children and the operation is refused.
            if (ret.GetValue<int>("sonnum") > 0)
            {
                throw new Exception("此记录为一个类信息，不能进行此操作！");
            }
        }
        public void DeleteKType(ulong id, string typeId)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            // The leaf check comes first, so a group record is refused before any reference table
            // is read.
            KTypeCheck(id);

            DeleteKTypeCheckRef(id, "eshop", "shopktypeid");
            DeleteKTypeCheckRef(id, "dlyndx");
            DeleteKTypeCheckRef(id, "dlybuy");
            DeleteKTypeCheckRef(id, "dlysale");
            DeleteKTypeCheckRef(id, "dlyother");
            DeleteKTypeCheckRef(id, "goodsstocks");
            DeleteKTypeCheckRef(id, "inigoodsstocks");
            DeleteKTypeCheckRef(id, "bakdly");
            DeleteKTypeCheckRef(id, "bakdlyorder");
            DeleteKTypeCheckRef(id, "dlyndx_eshoporder_send","ktypeid");
            DeleteKTypeCheckRef(id, "promondx");
            DeleteKTypeCheckRef(id, "promoplan");

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // One batch soft-deletes the stock row, removes its goodswar rows by ktypeid alone,
            // and removes its baseinfo_forbid rows with xtype 0 for this profile.
            dbHelper.ExecuteNonQuerySQL(@"
                    update Stock set deleted=1 where id=@id and profileid=@profileid;
                    delete from goodswar where ktypeid=@id;
                    DELETE FROM `baseinfo_forbid` WHERE  xtype = 0 AND xtypeid = @id AND profileid = @profileid");
            // The parent's type id is derived from the child's typeId, and the parent's sonnum
            // drops by one. A parent going from 1 to 0 becomes a leaf, so KTypeCheck will then let
            // it be stopped or deleted.
            dbHelper.AddParameter("@partypeid", AppUtils.GetParTypeId(typeId));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL("update Stock set sonnum=sonnum-1 where typeid=@partypeid and profileid=@profileid");
            
         }

    }
}

/*
 * Lists business units one parent level at a time, in two modes chosen by the InfoType request
 * value. "freight" shows logistics companies under the node whose typeid is 00001 and uses the
 * freight permissions. Any other value lists general units under the requested parent or the root.
 * Initialize fills the Context flags and builds a BTypePagerSource, whose DoQuery calls
 * BTypePageHelper.QueryBTypeInfos. The web methods each open their own DbHelper, work through
 * BTypePageHelper or ctl_BaseInfo, and then change, remove or invalidate the cached pager rows for
 * the given pagerId.
 */
namespace Narnia.BaseInfo
{
using System;
using System.Web;
using System.Web.SessionState;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web;
using Narnia.Common;

    public class BTypeList : BaseInfoList
    {
        public override void Initialize()
        {
            // 0 means no parent was chosen. QueryBTypeInfos later replaces 0 with the btype root
            // id.
            ulong parId = 0;
            if (this.Request["InfoType"] == "freight")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.ViewOrExecute);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.InsertOrCopy);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.Print);

                this.baseInfoCaption = "物流公司";
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    BTypePageHelper helper = new BTypePageHelper(dbHelper);
                    // In freight mode the list always starts at the unit whose typeid is 00001,
                    // whatever parid page state holds.
                    this.initParId = helper.GetId("00001");
                    parId = this.initParId;
                }
                this.initParTypeId = "00001";
                Context["columnname"] = "公司";
                Context["pagetitle"] = "物流公司";
                Context["title"] = "物流公司";
                Context["visible"] = false;
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ViewOrExecute);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.InsertOrCopy);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.Print);

                this.baseInfoCaption = "往来单位";
                this.initParId = 0;
                this.initParTypeId = "00000";
                // The parid page value is stored by SetParTypeID, so a later load opens the
                // category the user chose.
                if (this["parid"] != null)
                    parId = ulong.Parse(this["parid"].ToString());

                Context["columnname"] = "单位";
                Context["pagetitle"] = "往来单位";
                Context["title"] = "基本信息--往来单位";
                Context["visible"] = true;
            }

            Context["infotype"] = this.Request["infotype"];
            // The raw infotype value goes to the query parameters. Only a null value makes the
            // query hide freight units.
            Context["dataSource"] = new BTypePagerSource(AppUtils.ConnectionString, parId, this.Request["infotype"]);
            
            Context["Op_IsShowOwnArea"] = ProductController.SupportOp(ProductOp.AreaInfo);
            Context["isG3"] = ProductController.Product == Product.G3;

            base.Initialize();
        }
            #region Ajax 调用
        /// <summary>
        /// 提供给页面调用，用于让数据要求获取新类别下的子数据
        /// </summary>
        [WebMethod]
        public void SetParTypeID(ulong parid)
        {
            this["parid"] = parid;
        }

        [WebMethod]
        public bool DeleteType(string pagerId, ulong id, string typeid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ctl_BaseInfo<BTypeFields> ctl = new ctl_BaseInfo<BTypeFields>(dbHelper);
                BTypeFields data = new BTypeFields();
                data.id = id;
                data.typeid = typeid;
                // The cached row is removed only when DeleteBaseinfo reports success. A false
                // result leaves the grid unchanged.
                bool re = ctl.DeleteBaseinfo(data);
                if (re)
                {
                    this.DeleteRowInPagerDataSourceCache(pagerId, "id", id);
                }
                return re;
            }
        }

        /// <summary>
        /// 修改停用状态
        /// </summary>
        /// <param name="data"></param>
        [WebMethod]
        public HashObject ModifyStatus(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BaseInfoChecker baseInfoChecker = new BaseInfoChecker(dbHelper);
                // The usage check runs before helper.ModifyStatus, so a unit that fails it keeps
                // its stop state.
                baseInfoChecker.CheckBTypeCanUsed(data.GetValue<ulong>("id"), "");
                BTypePageHelper helper = new BTypePageHelper(dbHelper);
                HashObject obj = helper.ModifyStatus(data);
                // The posted data object is the one ModifyStatus filled with the new "state" text,
                // so the cached row shows the updated status label.
                this.ModifyRowInPagerDataSourceCache(pagerId, "id", data);
                return obj;
            }
        }

        [WebMethod]
        public void SaveOrders(string pagerId, int startRowIndex, ulong[] ids)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The row-index updates run in one transaction, so either every index is written
                // or none. The cache is invalidated only after the commit.
                dbHelper.BeginTransaction();
                try
                {
                    BTypePageHelper helper = new BTypePageHelper(dbHelper);
                    helper.SaveOrders(startRowIndex, ids);
                    dbHelper.CommitTransaction();
                    this.InvalidatePagerDataSourceCache(pagerId);
                }
                catch
                {
                    // The rollback undoes any indexes already written in the loop, and the rethrow
                    // sends the original error back to the caller.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// 根据往来单位判断能否被分类
        /// </summary>
        /// <param name="id"></param>
        [WebMethod]
        public void CheckCanBeClassed(ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BaseInfoChecker baseInfoChecker = new BaseInfoChecker(dbHelper);
                baseInfoChecker.CheckBTypeCanUsed(id, "");
                BTypePageHelper helper = new BTypePageHelper(dbHelper);
                helper.CheckCanBeClassed(id);
            }
        }
        #endregion
    }
    [Serializable]
    public class BTypeQueryParams
    {
        /// <summary>
        /// 0 stands for no parent chosen, and the query resolves it to the root.
        /// </summary>
        public ulong parid = 0;
        public object infotype;
    }

    [Serializable]
    public class BTypePagerSource : DbPagerDataSource<BTypeQueryParams>
    {
        public BTypePagerSource(string connectionString, ulong parId, object infotype) : base(connectionString)
        {
            this.queryParams = new BTypeQueryParams();
            this.queryParams.parid = parId;
            this.queryParams.infotype = infotype;
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            BTypePageHelper helper = new BTypePageHelper(dbHelper);
            return helper.QueryBTypeInfos(this.queryParams);
        }
    }

    public class BTypePageHelper
    {
        /// <summary>
        /// Shared with the caller, which owns and disposes the connection. Each method adds its
        /// parameters just before its own statement runs.
        /// </summary>
        DbHelper dbHelper;

        public BTypePageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public ulong GetId(string typeid)
        {
            dbHelper.AddParameter("@typeid", typeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string query = "select id from btype where typeid = @typeid and profileid=@profileid";
            // The scalar result is cast straight to ulong, so the typeid is expected to match
            // exactly one btype row.
            return (ulong)dbHelper.ExecuteScalerSQL(query);
        }

        public DataTable QueryBTypeInfos(BTypeQueryParams queryParams)
        {
            // Both btype and areatype are narrowed to the current profile before the join. The
            // left join keeps units with no area, giving them a null areaname. The case expression
            // produces the "state" column that ModifyStatus also writes to.
            string query = @"select b.*,(case b.isstop when 0 then '' else '停用' end) as state,a.fullname as areaname from (select * from btype where profileid=@profileid) b left join (select * from areatype where profileid=@profileid
                                )a on b.areatypeid=a.id where b.deleted=0  and b.parid = @parId";
            if (queryParams.infotype == null)
                query = query + " and isfreight=0 ";
            // This writes back into the shared query params object, so later page queries from the
            // same pager source use the resolved root id directly.
            if (queryParams.parid == 0)
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "btype");
            dbHelper.AddParameter("@parid", queryParams.parid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Rows come back sorted by rowIndex, the column SaveOrders writes.
            return dbHelper.ExecuteSQL(query + " order by rowIndex");
        }

        public HashObject ModifyStatus(HashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong id = data.GetValue<ulong>("id");
            bool isStop = data.GetValue<bool>("isstop");
            // The BTypeCheck validation runs only when stopping a unit. Re-enabling one skips it,
            // and the out parid is not used.
            if (isStop)
            {
                ctl_BaseInfo<BTypeFields> ctl_bt = new ctl_BaseInfo<BTypeFields>(dbHelper);
                ulong parid;
                ctl_bt.BTypeCheck(id, false, "停用", out parid);
            }

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@isstop", isStop);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"update btype set isstop = @isstop where id= @id and profileid = @profileid");
            // The label is worked out from the posted isstop value, giving "停用" when stopped and
            // an empty string when active, to match the query's state column.
            data["state"] = Convert.ToBoolean(data["isstop"]) ? "停用" : "";
            return data;
        }
        public void SaveOrders(int startRowIndex, ulong[] ids)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            for (int i = 0; i < ids.Length; i++)
            {
                // Each position gets a 1-based index after startRowIndex. For example,
                // startRowIndex 20 with ids [7, 3] gives id 7 rowIndex 21 and id 3 rowIndex 22.
                dbHelper.AddParameter("@rowIndex", startRowIndex + i + 1);
                dbHelper.AddParameter("@id", ids[i]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("UPDATE btype SET RowIndex = @rowIndex WHERE id = @id and profileid = @profileid");
            }
        }

        public void CheckCanBeClassed(ulong id)
        {
            ctl_BaseInfo<BTypeFields> ctl_bt = new ctl_BaseInfo<BTypeFields>(dbHelper);
            // Throws when ctl_BaseInfo reports the unit as used, which blocks the web method that
            // called it.
            if (ctl_bt.BTypeUsed(id))
            {
                throw new Exception("此往来单位已经使用，不能被分类！");
            }
        }
    }
}

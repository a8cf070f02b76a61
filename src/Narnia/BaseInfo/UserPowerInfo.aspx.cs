/*
 * Operator management page for administrators. It lists the profile's login users through a pager
 * data source and exposes web methods to add, delete, re-password, mark the Taobao login user,
 * refresh and charge the expiry of operators. Write methods delegate to UserPowerPageHelper and
 * then patch the pager's cached rows by id, so the grid changes without a full requery. Initialize
 * puts product flags and numbered help texts into the context for the template.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;
using System.Collections;
using System.Data.Common;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class UserPowerInfo : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            #region 设置是不是T5购买的标识
            // Non-administrators are stopped here, before any context value is set.
            AppUtils.CheckLoginUserIsAdmin();
            Context["datasource"] = new UserPowerDataSource();
            Context["productversion"] = ProductController.GetProductEnumName();
            Context["Op_eshopadmin"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["IsT5Own"] = ProductController.IsT5Own;
            Context["ChargeInfo"] = "";
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                Context["op_type"] = "网店管理员";
            }
            else
            {
                Context["op_type"] = "管理员";
            }


            // Both flags depend only on product features: operator types show when e-shop
            // operation is supported, and login-time settings show when department info is
            // supported.
            bool isShowOperatorType = ProductController.SupportOp(ProductOp.EShopOp);
            Context["OP_IsShowOperatorType"] = isShowOperatorType;

            bool isShowTime = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_IsShowTime"] = isShowTime;
            #endregion
            // The first argument is the e-shop flag, which the method receives as isT5.
            DescriptionControl(isShowOperatorType, isShowTime);
        }
        /// <summary>
        /// Chooses the numbered help lines. With e-shop support but no T5 ownership, all three stay
        /// empty. Without e-shop but with time settings, there are three lines numbered 1 to 3.
        /// Without either, the copy-power line is empty and the charge line becomes number 2.
        /// </summary>
        private void DescriptionControl(bool isT5, bool isShowTime)
        {
            Context["OP_SupperDesc"] = "";
            Context["CopyPowerDesc"] = "";
            Context["ChargeInfo"] = "";
            if (isT5)
            {
                if (ProductController.IsT5Own)
                {
                    Context["OP_SupperDesc"] = "1.超级用户：拥有配置帐套和操作员权限的最高权力。";
                    Context["CopyPowerDesc"] = "2.复制权限时间：本操作将复制选择操作员的软件操作权限、仓库操作权限和登录时间配置。";
                }
            }
            else
            {
                if (isShowTime)
                {
                    Context["OP_SupperDesc"] = "1.超级用户：拥有配置系统和操作员权限的最高权力。";
                    Context["CopyPowerDesc"] = "2.复制权限时间：本操作将复制选择操作员的软件操作权限、仓库操作权限和登录时间配置。";
                    Context["ChargeInfo"] = "3.订购充值后，系统会先增加超级用户的使用期限，由超级用户对操作员进行使用期限设置。";
                }
                else
                {
                    Context["OP_SupperDesc"] = "1.超级用户：拥有配置系统和操作员权限的最高权力。";
                    Context["CopyPowerDesc"] = "";
                    Context["ChargeInfo"] = "2.订购充值后，系统会先增加超级用户的使用期限，由超级用户对操作员进行使用期限设置。";
                }
            }
        }

        #region control
        /// <summary>
        /// 增加操作员
        /// </summary>
        /// <param name="user"></param>
        [WebMethod]
        public object AddUser(HashObject user, string pagerId)
        {
            AppUtils.CheckProfileCanModify();

            // The helper inserts the login row and returns the same HashObject, now filled with
            // the default type, expiry and login-time text; that object is what enters the cache.
            object ret = UserPowerPageHelper.AddUser(user);

            AddRowToPagerDataSourceCache(pagerId, ret as HashObject);

            return ret;
        }
        /// <summary>
        /// T5删除操作员
        /// </summary>
        /// <param name="user"></param>
        [WebMethod]
        public object DeleteUser(IDictionary<string, object> user, string pagerId)
        {
            AppUtils.CheckProfileCanModify();
            object ret = UserPowerPageHelper.DeleteUser(user);

            // The cached row is found by the numeric id parsed from the posted value, the same way
            // the helper identifies the user.
            DeleteRowInPagerDataSourceCache(pagerId, "id", DbHelper.ParseCuid(user["id"]));

            return ret;
        }

        [WebMethod]
        public void SetPassword(string id, string password)
        {
            AppUtils.CheckProfileCanModify();
            UserPowerPageHelper.SetPassword(id, password);
        }
        [WebMethod]
        public IHashObject SetTaobaoLogin(string id)
        {
            // There is no page-level modifiability check here; the helper runs it inside its
            // transaction.
            return UserPowerPageHelper.SetTaobaoLogin(id);
        }
        /// <summary>
        /// 更新操作员行
        /// </summary>
        /// <param name="user"></param>
        /// <param name="pagerId"></param>
        [WebMethod]
        public void UpdatePagerRowData(HashObject user, string pagerId)
        {
            // Replaces the cached row whose id equals the user's id; the database is not touched.
            ModifyRowInPagerDataSourceCache(pagerId, "id", user);
        }

        /// <summary>
        /// 查询用户表，刷新操作员表展示
        /// </summary>
        [WebMethod]
        public void Refresh(string pagerid)
        {
            // Re-reads every non-deleted login user of the profile with the data source's column
            // list, except that l.taobaologin is always selected. It then overwrites the cached
            // row for each id.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DataTable dataTable = dbHelper.ExecuteSQL(
                    @"select id,name,fullname,usercode,l.taobaologin,l.sysid,l.expiredate,l.type,
                         l.login_starttime, l.login_endtime, l.loginx_startdate, l.loginx_enddate,
                         l.loginx_monday, l.loginx_tuesday, l.loginx_wednesday, l.loginx_thursday, 
                         l.loginx_friday, l.loginx_saturday, l.loginx_sunday
                  from loginuser l 
                  inner join employee e on l.etypeid = e.id
                  where l.profileid=@profileid and e.profileid=@profileid and l.deleted<>1 ");                

                // The display column is computed in code because it combines the time, weekday and
                // date-range fields.
                dataTable.Columns.Add("logintimetext", typeof(string));
                foreach (DataRow row in dataTable.Rows)
                {
                    row["logintimetext"] = UserPowerPageHelper.BuildLoginTimeText(row);
                }
                IHashObjectList list = DbHelper.DataTableToObjectList(dataTable);
                foreach (HashObject o in list)
                {
                    ModifyRowInPagerDataSourceCache(pagerid, "id", o);
                }
            }
        }

        /// <summary>
        /// 充值
        /// </summary>
        /// <param name="etypeid"></param>
        /// <param name="cardno"></param>
        /// <param name="cardpass"></param>
        /// <returns></returns>
        [WebMethod]
        public DateTime Charge(string etypeid, string cardno, string cardpass)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The profile check and the charge share one transaction; any exception rolls both
                // back and is rethrown.
                dbHelper.BeginTransaction();

                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);

                    ChargePageHelper pageHelper = new ChargePageHelper(dbHelper);
                    ulong etypeIdValue = DbHelper.ParseCuid(etypeid);
                    DateTime afterCharge = pageHelper.Charge(etypeIdValue, cardno, cardpass);
                    // When operators charge their own account, the session's ExpireDate value is
                    // also replaced with the new date.
                    if (etypeIdValue == AppUtils.GetLoginUserId()) Session["ExpireDate"] = afterCharge;

                    dbHelper.CommitTransaction();
                    return afterCharge;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Feeds the operator grid. Each query lists the profile's non-deleted login users joined to
    /// their employees and adds the computed logintimetext column.
    /// </summary>
    [Serializable]
    public class UserPowerDataSource : DbPagerDataSource
    {
        public UserPowerDataSource() : base(AppUtils.ConnectionString)
        {
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            
            // On T5-owned installs the Taobao flag becomes a constant 0, so every row reads as not
            // being the Taobao login user.
            string selectField = ",l.taobaologin";
            if (ProductController.IsT5Own)
            {
                selectField = ",0 taobaologin";
            }

            DataTable dataTable = dbHelper.ExecuteSQL(
                @"select id,name,fullname,usercode" + selectField + @",l.sysid,l.expiredate,l.type,
                         l.login_starttime, l.login_endtime, l.loginx_startdate, l.loginx_enddate,
                         l.loginx_monday, l.loginx_tuesday, l.loginx_wednesday, l.loginx_thursday, 
                         l.loginx_friday, l.loginx_saturday, l.loginx_sunday
                  from loginuser l 
                  inner join employee e on l.etypeid = e.id
                  where l.profileid=@profileid and e.profileid=@profileid and l.deleted<>1 ");

            dataTable.Columns.Add("logintimetext", typeof(string));
            foreach (DataRow row in dataTable.Rows)
            {
                row["logintimetext"] = UserPowerPageHelper.BuildLoginTimeText(row);
            }

            return dataTable;
        }
    }
}

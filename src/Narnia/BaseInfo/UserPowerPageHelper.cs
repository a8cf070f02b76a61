/*
 * Static database routines behind the operator page: building a readable login-restriction text
 * from a loginuser row, and adding, soft-deleting, re-passwording and marking the Taobao login
 * operator. Each write routine opens its own DbHelper, first runs AppUtils.CheckProfileCanModify
 * on it, scopes every statement to the current profile and filters out deleted rows. AddUser and
 * SetTaobaoLogin wrap their statements in a transaction that is rolled back and rethrown on any
 * failure.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;
using Carpa.Common;
using Narnia.Common;

namespace Narnia.BaseInfo
{
    public class UserPowerPageHelper
    {
        /// <summary>
        /// Converts the row to an IHashObject, so that grid rows and hash objects share one
        /// formatter.
        /// </summary>
        public static string BuildLoginTimeText(DataRow row)
        {
            return BuildLoginTimeText(DbHelper.DataRowToObject(row));
        }
        
        /// <summary>
        /// Joins three parts: the daily time window, the limited weekdays and an optional date
        /// range. Example: 08:00 and 18:00 with only Monday and Friday set and no end date give
        /// "08:00 到 18:00  限制【周一、五】登陆".
        /// </summary>
        public static string BuildLoginTimeText(IHashObject data)
        {
            string todayLimit = string.Format("{0} 到 {1}",
                        data["login_starttime"], data["login_endtime"]);

            string weekStr = string.Empty;
            weekStr += GetWeekStr(data, "loginx_monday", "一");
            weekStr += GetWeekStr(data, "loginx_tuesday", "二");
            weekStr += GetWeekStr(data, "loginx_wednesday", "三");
            weekStr += GetWeekStr(data, "loginx_thursday", "四");
            weekStr += GetWeekStr(data, "loginx_friday", "五");
            weekStr += GetWeekStr(data, "loginx_saturday", "六");
            weekStr += GetWeekStr(data, "loginx_sunday", "日");
            // With no weekday flag set, the weekday part is left out entirely.
            if (!string.IsNullOrEmpty(weekStr))
            {
                weekStr = string.Format("  限制【周{0}】登陆", weekStr.TrimEnd('、'));
            }

            string dateLimit = string.Empty;
            // The range is shown only when an end date exists; a missing start date prints as ～.
            if (data["loginx_enddate"] != DBNull.Value && data["loginx_enddate"] != null)
            {
                string start = "～";
                if (data["loginx_startdate"] != DBNull.Value && data["loginx_startdate"] != null)
                {
                    start = ((DateTime)data["loginx_startdate"]).ToShortDateString();
                }

                string end = ((DateTime)data["loginx_enddate"]).ToShortDateString();

                dateLimit = string.Format("  限制【时间段：{0}到{1}】登陆", start, end);
            }

            return todayLimit + weekStr + dateLimit;
        }

        private static string GetWeekStr(IHashObject data, string fieldName, string name)
        {
            // The field is cast straight to bool, so each weekday flag must be present and
            // non-null in data.
            if ((bool)data[fieldName])
                return name + "、";
            else
                return string.Empty;
        }


        /// <summary>
        /// T5增加操作员
        /// </summary>
        /// <param name="user"></param>
        public static object AddUser(HashObject user)
        {

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);

                    ulong profileId = AppUtils.GetProfileId();
                    ulong etypeid = DbHelper.ParseCuid(user["id"]);//empid

                    #region 旗舰版操作员数量限制
                    // Example: with a maximum of 5 and 5 active login users in this profile, the
                    // check throws. Deleted rows are not counted.
                    string sqlUserCount = @"select count(1) from loginuser where deleted = 0 and profileid = @profileid";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    int OperatorCount = dbHelper.ExecuteIntSQL(sqlUserCount);//正在使用
                    int OperatorMaxCount = AppUtils.GetMaxUserCount();
                    if (OperatorCount >= OperatorMaxCount)
                    {
                        throw new Exception(string.Format("操作员数量不能大于{0}！", OperatorMaxCount));
                    }
                    #endregion

                    BaseInfoUseChecker baseInfoChecker = new BaseInfoUseChecker(dbHelper);
                    // BaseInfoUseChecker may reject the employee before anything is written.
                    baseInfoChecker.ETypeCheckUsed(etypeid, "不能添加");

                    dbHelper.AddParameter("@etypeid", etypeid);
                    dbHelper.AddParameter("@profileid", profileId);
                    // Any non-deleted row for the same employee and profile means the operator
                    // already exists.
                    object exist = dbHelper.ExecuteScalerSQL(
                       @"select etypeid from loginuser where etypeid=@etypeid and  profileid=@profileid and deleted<>1");
                    if (exist != null)
                    {
                        throw new Exception("该用户己经被添加了！");
                    }

                    // A new operator gets type 0, limit "0", deleted 0 and the MD5 of an empty
                    // string as its password. Only the T5 product gets an expiry date, taken from
                    // AppUtils.GetInvalidateDate.
                    dbHelper.AddParameter("@type", 0);
                    dbHelper.AddParameter("@etypeid", etypeid);
                    dbHelper.AddParameter("@profileid", profileId);
                    dbHelper.AddParameter("@password", StringUtils.MD5(""));
                    dbHelper.AddParameter("@limit", "0");

                    if (ProductController.Product == Product.T5)
                    {
                        dbHelper.AddParameter("@expiredate", AppUtils.GetInvalidateDate());
                    }
                    else
                    {
                        dbHelper.AddParameter("@expiredate", null);
                    }

                    dbHelper.ExecuteNonQuerySQL("insert into loginuser (etypeid, profileid,password,`limit`,type,deleted,expiredate) values(@etypeid, @profileid,@password,@limit, @type,0,@expiredate)");

                    // The posted object is completed with the stored values plus a full-day login
                    // window, so the caller can show it as a grid row without reading it back.
                    user["type"] = 0;
                    user["sysid"] = false;
                    if (ProductController.Product != Product.T5)
                    {
                        user["expiredate"] = null;
                    }
                    else
                    {
                        user["expiredate"] = AppUtils.GetInvalidateDate();
                    }

                    user["taobaologin"] = false;

                    user["login_starttimetext"] = "00:00";
                    user["login_endtimetext"] = "24:00";
                    user["logintimetext"] = "00:00 到 24:00";

                    dbHelper.CommitTransaction();
                    return user;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// T5删除操作员
        /// </summary>
        /// <param name="user"></param>
        public static object DeleteUser(IDictionary<string, object> user)
        {
            // Soft-deletes one operator by setting deleted = 1. It refuses the logged-in user, a
            // missing row, a user whose expiry has not passed (unless e-shop operation is
            // supported), a super user and the Taobao login user. No transaction is used.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AppUtils.CheckProfileCanModify(dbHelper);

                ulong etypeid = DbHelper.ParseCuid(user["id"]);
                string fullname = (string)user["fullname"];

                if (etypeid == AppUtils.GetLoginUserId())
                    throw new Exception("不能删除当前登录的用户！");

                dbHelper.AddParameter("@etypeid", etypeid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DataRow row = dbHelper.ExecuteFirstRowSQL(
                    "select sysid,type,expiredate,taobaologin from loginuser  where etypeid=@etypeid and deleted<>1 and profileid=@profileid");
                if (row == null)
                    throw new Exception(string.Format("用户【{0}】不存在！", fullname));
                // A null expiry counts as DateTime.MinValue, so it is always past. The comparison
                // is with midnight today, so an expiry of today still counts as valid and blocks
                // the deletion.
                if ((DateTime)(row["expiredate"] == DBNull.Value ? DateTime.MinValue : row["expiredate"]) >= DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")))
                {
                    if (!ProductController.SupportOp(ProductOp.EShopOp))//网店管理员
                    {
                        throw new Exception(string.Format("用户【{0}】未过期，不能被删除！", fullname));
                    }
                }

                if ((bool)row["sysid"])
                    throw new Exception(string.Format("用户【{0}】为超级用户，不能被删除！", fullname));

                if ((bool)row["taobaologin"])
                    throw new Exception(string.Format("用户【{0}】为淘宝登陆用户，不能被删除！", fullname));


                dbHelper.AddParameter("@etypeid", user["id"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(
                    @"update loginuser set deleted=1 where deleted<>1 and etypeid=@etypeid and profileid=@profileid"
                    );
            }
            return user;
        }

        public static void SetPassword(string id, string password)
        {
            DbHelper dbHelper = AppUtils.CreateDbHelper();
            using (dbHelper)
            {
                AppUtils.CheckProfileCanModify(dbHelper);

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@etypeid", id);
                // Only the MD5 hash of the new password is stored, on the non-deleted row of this
                // employee in the current profile.
                dbHelper.AddParameter("password", StringUtils.MD5(password));
                dbHelper.ExecuteNonQuerySQL(
                    "update loginuser set password=@password where deleted<>1 and etypeid=@etypeid and profileid=@profileid");
            }
        }

        /// <summary>
        /// Moves the Taobao login flag to the given employee: first every non-deleted row of the
        /// profile loses it, then that employee's row gets it.
        /// </summary>
        public static IHashObject SetTaobaoLogin(string id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                IHashObject oldVal = null;
                dbHelper.BeginTransaction();

                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);

                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // This read runs before the flags are cleared, so it returns the previous
                    // holder. Only a super user with an empty password qualifies, and the result
                    // is null when no row matches.
                    oldVal = dbHelper.SelectFirstRow(
                        @"select e.id,e.fullname from loginuser l 
                          left join employee e on e.id=l.etypeid 
                          where l.profileid=@profileid and 
                            l.deleted=0 and l.taobaologin=1 and l.sysid=1 and char_length(l.password)=0");

                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.ExecuteNonQuerySQL(
                        "update loginuser set taobaologin=0 where deleted<>1 and taobaologin=1 and profileid=@profileid");

                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@etypeid", id);
                    dbHelper.ExecuteNonQuerySQL(
                        "update loginuser set taobaologin=1 where deleted<>1 and etypeid=@etypeid and profileid=@profileid");

                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }

                return oldVal;
            }
        }
    }
}

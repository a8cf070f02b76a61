/*
 * Switches the current web session to another profile for a given login user. It reads the
 * employee and login rights through dbHelper, then loads the profile from the master database to
 * get its connection string and to require that it belongs to the session's company. Only then is
 * the session cleared and refilled with the login keys. The three validity dates are read before
 * the clear and written back afterwards, so they survive the switch.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using System.Web;

namespace Narnia.Assistant
{
    public class ProfileSwitchHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// dbHelper serves the employee and loginuser lookup; masterDbHelper is handed to
        /// ProfileHelper for the profile lookup.
        /// </summary>
        private DbHelper masterDbHelper;

        public ProfileSwitchHelper(DbHelper dbHelper, DbHelper masterDbHelper)
        {
            this.dbHelper = dbHelper;
            this.masterDbHelper = masterDbHelper;
        }


        /// <summary>
        /// 加载账套用户的信息
        /// </summary>
        public void SwitchTo(ulong profileId, ulong loginUserId)
        {
            dbHelper.AddParameter("@id", loginUserId);
            dbHelper.AddParameter("@profileid", profileId);
            // When sysid is true, userpowers becomes a 2000-character run of '1' in place of the
            // stored limit column. Both rows must belong to the target profile, and the employee
            // must not be deleted.
            IHashObject user = dbHelper.SelectFirstRow(@"select a.fullname,b.sysid,
                (case when b.sysid then repeat('1', 2000) else b.`limit` end) userpowers from employee a 
                left join loginuser b on a.id=b.etypeid where id=@id and a.deleted=0 and a.profileid=@profileid && b.profileid=@profileid");

            if (user == null)
            {
                throw new Exception("找不切换的目标用户！");
            }

            ProfileHelper profileHelper = new ProfileHelper(masterDbHelper); 
            IHashObject profile = profileHelper.QueryProfile(profileId);
            if (profile == null) throw new Exception("找不到切换的目标账套！");
            // The unboxing cast requires companyid to be stored as ulong.
            if (!((ulong)profile["companyid"]==AppUtils.GetCompanyId()))
            {
                throw new Exception("只能连接自已公司的账套！");
            }

            // These values are read before Session.Clear. Convert.ToDateTime turns a missing
            // (null) value into DateTime.MinValue.
            DateTime validateDate = Convert.ToDateTime(HttpContext.Current.Session["ValidateDate"]);
            DateTime invalidateDate = Convert.ToDateTime(HttpContext.Current.Session["InvalidateDate"]);
            DateTime expireDate = Convert.ToDateTime(HttpContext.Current.Session["ExpireDate"]);


            // Clearing drops every session key, including any that are not rewritten below.
            HttpContext.Current.Session.Clear();
            AppUtils.CurrentSession["connectionString"] = profileHelper.GetConnectionString(profile);
            AppUtils.CurrentSession["IsAdmin"] = (bool)user["sysid"];
            AppUtils.CurrentSession["LoginUserName"] = user["fullname"];
            AppUtils.CurrentSession["ProfileId"] = profileId;
            AppUtils.CurrentSession["LoginUserId"] = loginUserId;
            AppUtils.CurrentSession["CompanyId"] = profile["companyid"];
            AppUtils.CurrentSession["UserPowers"] = user["userpowers"];

            AppUtils.CurrentSession["ValidateDate"] = validateDate;
            AppUtils.CurrentSession["InvalidateDate"] = invalidateDate;
            AppUtils.CurrentSession["ExpireDate"] = expireDate; 
        }
    }
}

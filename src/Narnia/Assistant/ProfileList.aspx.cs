/*
 * Lists the current company's account profiles from the master database, lets the user switch the
 * session to one of them, and lets an administrator rename one. Page initialisation fills the
 * template context with the list and permission flags. SwitchProfile and ChangeProfileName are
 * called from page script.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;
using System.Data.Common;
using System.Web.Security;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class ProfileList : DbPage
    {
        public override void Initialize()
        {
            // The year-profile view power is checked before base initialisation runs.
            UserLimitPower.CheckLoginUserPower(LimitName.YearProcInfo, LimitAction.ViewOrExecute);

            base.Initialize();
            using (DbHelper masterDbHelper = AppUtils.CreateMasterDbHelper())
            {
                masterDbHelper.AddParameter("@companyid", AppUtils.GetCompanyId());
                IHashObjectList profileList = masterDbHelper.Select(
                    "select id,name,startdate,enddate from profile where companyid=@companyid");
                foreach (IHashObject profile in profileList)
                {
                    // The stored name in each row is overwritten with its display form before the
                    // list reaches the page.
                    profile["name"] = ProfileUtils.GetProfileDisplayName(profile);
                }
                Context["list"] = profileList;
                Context["canModify"] = AppUtils.ProfileCanModify();
            }

            Context["IsAdmin"] = AppUtils.LoginUserIsAdmin();

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(
                LimitName.YearProcInfo, LimitAction.Print);
        }

        [WebMethod]
        public IHashObject SwitchProfile(ulong profileId)
        {
            IHashObject result = new HashObject();

            UnyearProcHelper unyearChecker = new UnyearProcHelper(DbHelper);
            // NeedReLogin is given the target and the still-current profile, so it must run before
            // SwitchToProfile changes the session. needrefresh is only present in the result when
            // it returns true.
            if (unyearChecker.NeedReLogin(profileId, AppUtils.GetProfileId()))
                result["needrefresh"] = true;

            new ProfileListHelper().SwitchToProfile(profileId);

            // Both values are read after the switch.
            result["profileName"] = ProfileUtils.QueryProfileDisplayName(AppUtils.GetProfileId());
            result["loginUserName"] = AppUtils.GetLoginUserName();
            return result;
        }

        [WebMethod]
        public void ChangeProfileName(ulong profileId, string newName)
        {
            // Checks run in order: administrator, non-blank trimmed name, existing profile, same
            // company as the login, and not the profile with the fixed default name. The first
            // check that fails throws.
            if (!AppUtils.LoginUserIsAdmin())
            {
                throw new Exception("只有管理员可以修改账套名称！");
            }

            newName = newName.Trim();

            if (string.IsNullOrEmpty(newName))
            {
                throw new Exception("账套名称不能为空！");
            }

            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                ProfileHelper profileHelper = new ProfileHelper(dbHelper);
                IHashObject profileInfo = profileHelper.QueryProfile(profileId);
                if (profileInfo == null)
                {
                    throw new Exception("找不到账套！");
                }

                if ((ulong)profileInfo["companyid"] != AppUtils.GetCompanyId())
                {
                    throw new Exception("只能修改自已公司的账套名称！");
                }

                if ((profileInfo["name"] as string) == "默认帐套")
                {
                    throw new Exception("不能修改本年账套的名称！");
                }

                profileHelper.SetProfileName(profileId, newName);
            }
        }
    }
}

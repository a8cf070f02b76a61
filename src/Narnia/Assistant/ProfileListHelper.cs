/*
 * Switches the session to another profile owned by the same company. It rejects the current
 * profile, looks the target up through the master database, and checks the target's companyid
 * against the session's. Then it stores the target's connection string and id in the session.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    public class ProfileListHelper
    {
        /// <summary>
        /// 切换账套
        /// </summary>
        public void SwitchToProfile(ulong profileId)
        {
            if (profileId == AppUtils.GetProfileId())
            {
                throw new Exception("当前账套不用切换！");
            }

            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                ProfileHelper profileHelper = new ProfileHelper(dbHelper);
                IHashObject profile = profileHelper.QueryProfile(profileId);

                if (profile == null) throw new Exception("找不到切换的目标账套！");

                if ((ulong)profile["companyid"] != AppUtils.GetCompanyId())
                {
                    throw new Exception("只能连接自已公司的账套！");
                }

                // Both session keys are written only after every check has passed, so a rejected
                // switch leaves the session as it was.
                AppUtils.CurrentSession["connectionString"] = profileHelper.GetConnectionString(profile);
                AppUtils.CurrentSession["ProfileId"] = profileId;
            }
        }
    }
}

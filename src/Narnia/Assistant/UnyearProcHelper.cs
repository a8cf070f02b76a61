/*
 * Reverses a year-end close. It checks that the current profile may be reverted, deletes the
 * current profile, reopens the previous year's profile and switches the user to it. Execute opens
 * transactions on the profile database and the master database, then runs CheckCanExecute and
 * UnyearProc. UnyearProc finds the previous profile and decides whether it shares the current
 * database; InternalExecute then checks renewal records, deletes the current profile, clears the
 * previous profile's end date and switches to it. The private methods depend on fields that
 * earlier steps set, so they only work when called through Execute.
 */
using System;
using Carpa.Web.Script;
namespace Narnia.Assistant
{
    /// <summary>
    /// 反年结工具
    /// </summary>
    public class UnyearProcHelper
    {
        /// <summary>
        /// The current profile's database, supplied by the caller; Execute begins, commits or rolls
        /// back its transaction.
        /// </summary>
        private DbHelper dbHelper;
        //账套库DbHelper
        private DbHelper prevProfileDbHelper;
        //主数据库DbHelper
        private DbHelper masterDbHelper;
        //是否需要重新登录
        private bool needLogin;
        //当前帐套id
        private ulong profileId;
        //已年结存的帐套
        private IHashObject prevProfile;
        //当前帐套
        private IHashObject currentProfile;
        /// <summary>
        /// 检查是否能反年结存
        /// </summary>
        private void CheckCanExecute()
        {
            //检测权限
            AppUtils.CheckProfileCanModify(this.dbHelper);
            // 只有正常状态才可以反年结存
            if (AppUtils.GetProfileState(this.dbHelper) != ProfileState.Normal)
            {
                // Any state other than Normal, including an unfinished reversal, blocks the
                // operation.
                throw new Exception("本账套不能做反年结存！");
            }
            dbHelper.AddParameter("@profileid", profileId);
            //如果还有过账单据，则不能反年结存
            IHashObject vch = dbHelper.SelectFirstRow("select vchcode from dlyndx where draft=0 and profileid=@profileid limit 1");
            // A returned row means at least one posted document (draft=0) exists for this profile;
            // limit 1 stops at the first.
            if (vch != null)
                throw new Exception("已经有过账单据，不能反年结存！");
        }
        public UnyearProcHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            // The profile id is read from the active context at construction, so the helper acts
            // on the profile that is active when it is created.
            this.profileId = AppUtils.GetProfileId();
        }
        /// <summary>
        /// 检测续费记录
        /// </summary>
        private void CheckChargeChang()
        {
            dbHelper.AddParameter("@profileid", this.profileId);
            // Each type=1 login user of the current profile must still match a record in the
            // previous profile.
            IHashObjectList currentLoginusers = dbHelper.Select("select * from loginuser where type=1 and profileid=@profileid");
            foreach (IHashObject loginuser in currentLoginusers)
            {
                // Parameters are added again on every pass because each pass runs a new query
                // against the previous profile's database.
                prevProfileDbHelper.AddParameter("@profileid", prevProfile["id"]);
                prevProfileDbHelper.AddParameter("@etypeid", loginuser["prevetypeid"]);
                IHashObject prevLoginuser = prevProfileDbHelper.SelectFirstRow("select * from loginuser where deleted=0 and profileid=@profileid and type=1 and etypeid=@etypeid");
                // Throws when the user has no undeleted record in the previous profile, or when
                // the current expiry date is later, e.g. one month later than the previous
                // profile's date.
                if (prevLoginuser == null || ((DateTime)loginuser["expiredate"]).CompareTo((DateTime)prevLoginuser["expiredate"]) > 0)
                {
                    throw new Exception("您的充值记录有变化，不能做反年结存！");
                }
            }
        }
        /// <summary>
        /// 在年结存账套中执行反年结存
        /// </summary>
        private void InternalExecute(ProfileHelper profileHelper)
        {
            //检测续费记录
            CheckChargeChang();

            dbHelper.AddParameter("@profileid", this.profileId);
            // 查询当前登录用户
            dbHelper.AddParameter("etypeid", AppUtils.GetLoginUserId());
            // The row is read before the profile is deleted, because its prevetypeid is needed for
            // the switch below.
            IHashObject currentLoginuser = dbHelper.SelectSingleRow("select * from loginuser where deleted=0 and etypeid=@etypeid and profileid=@profileid");
            // 检查重新登录
            needLogin = this.NeedReLogin((ulong)prevProfile["id"], profileId);
            // 删除此账套
            ProfileUtils.DeleteProfile(this.dbHelper, masterDbHelper, profileId);
            // 将账套设为未封存
            masterDbHelper.AddParameter("@id", prevProfile["id"]);
            // Clearing enddate reopens the previous profile; its name is also reset.
            masterDbHelper.ExecuteNonQuerySQL("update profile set enddate=null,name='默认帐套' where id=@id");

            // The switch runs on prevProfileDbHelper and masterDbHelper, so it stays inside their
            // open transactions.
            ProfileSwitchHelper helper = new ProfileSwitchHelper(prevProfileDbHelper, masterDbHelper);
            helper.SwitchTo((ulong)prevProfile["id"], (ulong)currentLoginuser["prevetypeid"]);
            //修改账套状态为正常
            AppUtils.SetProfileState(prevProfileDbHelper, ProfileState.Normal);
        }
        /// <summary>
        /// Compares the xcoderelationmode setting of the two profiles, with "0" as the default. If
        /// prevProfileDbHelper is not set yet, it opens temporary master and profile helpers and
        /// disposes them after reading. For example, 0 against 1 returns true.
        /// </summary>
        public bool NeedReLogin(ulong prevProfileid, ulong curProfileid)
        {
            int curRelationMode = AppUtils.GetSysData<int>(dbHelper, "xcoderelationmode", "0", curProfileid);
            int prevRelationMode;
            if (prevProfileDbHelper != null)
                prevRelationMode = AppUtils.GetSysData<int>(prevProfileDbHelper, "xcoderelationmode", "0", prevProfileid);
            else
                using (DbHelper master = AppUtils.CreateMasterDbHelper())
                using (DbHelper prevDb = new ProfileHelper(master).CreateProfileDbHelper(prevProfileid))
                    prevRelationMode = AppUtils.GetSysData<int>(prevDb, "xcoderelationmode", "0", prevProfileid);
            if (curRelationMode != prevRelationMode)
                return true;
            return false;
        }
        /// <summary>
        /// 执行反年结存
        /// </summary>
        private void UnyearProc()
        {
            // masterDbHelper must already have been created by Execute.
            ProfileHelper profileHelper = new ProfileHelper(masterDbHelper);
            // 查找已年结存账套
            prevProfile = profileHelper.GetPrevProfile(profileId);
            currentProfile = profileHelper.QueryProfile(profileId);
            // prevProfile is null when no previous closed profile exists for profileId.
            if (prevProfile == null)
            {
                throw new Exception("找不到已年结存的账套，请确认账套未被删除！");
            }
            // 账套库重用
            if (ProfileUtils.ProfileDbEqual(prevProfile, currentProfile))
            {
                // When both profiles share one database, prevProfileDbHelper aliases dbHelper, so
                // all the work runs in Execute's transaction with no separate one.
                prevProfileDbHelper = this.dbHelper;
                this.InternalExecute(profileHelper);
            }
            else
            {
                //账套库不重用
                using (prevProfileDbHelper = profileHelper.CreateProfileDbHelper(prevProfile))
                {
                    // A separate database gets its own transaction, which is committed here,
                    // before Execute commits the master and current databases.
                    prevProfileDbHelper.BeginTransaction();
                    try
                    {
                        InternalExecute(profileHelper);
                        //提交入账套库事务
                        prevProfileDbHelper.CommitTransaction();
                    }
                    catch
                    {
                        //回滚账套库事务
                        prevProfileDbHelper.RollbackTransaction();
                        // Rethrowing lets Execute roll back the master and current transactions as
                        // well.
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// 执行反年结存
        /// </summary>
        /// <returns>是否要求用户重新登录</returns>
        public bool Execute()
        {
            // 开始账目库事务
            this.dbHelper.BeginTransaction();
            // 存在session当前信息
            IHashObject profileSession;

            // The session is saved before the master transaction begins, as the existing comment
            // requires.
            using (masterDbHelper = AppUtils.CreateMasterDbHelper())
            {
                // 保存当前账套登录信息
                // 必须在主数据库事务外
                profileSession = ProfileUtils.SaveCurrentProfileSession();
                //开始总数据库
                masterDbHelper.BeginTransaction();
                //检查是否能反年结存
                this.CheckCanExecute();
                try
                {
                    // The profile is marked as in progress before the work starts; the catch below
                    // sets it back to Normal.
                    AppUtils.SetProfileState(ProfileState.UnyearProcing);
                    //执行反年结存
                    UnyearProc();
                    //提交总数据库
                    masterDbHelper.CommitTransaction();
                    //提交账套库
                    this.dbHelper.CommitTransaction();
                }
                catch
                {
                    // 回滚总数据库
                    masterDbHelper.RollbackTransaction();
                    // 回滚账套库
                    this.dbHelper.RollbackTransaction();
                    // Any failure while restoring the session or state replaces the original
                    // exception with the fatal message below.
                    try
                    {
                        //修改账套状态
                        // 必须在总库外
                        ProfileUtils.RestoreCurrentProfileSession(profileSession);
                        AppUtils.SetProfileState(ProfileState.Normal);
                    }
                    catch
                    {
                        throw new Exception("反年结存过程中发生严重的不可恢复错误，可能导致账套不能使用，请联系示例软件公司为您修复数据！");
                    }
                    //重新抛出异常
                    throw;
                }
            }
            // needLogin is set in InternalExecute and is only returned after both commits succeed.
            return needLogin;
        }
    }
}

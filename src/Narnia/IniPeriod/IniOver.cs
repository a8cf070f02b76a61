/*
 * Lets a user holding the IniOver power close or reopen the opening period of the current profile.
 * Initialize only fills the page context for display. SetIniOver runs IniOverHelper inside a
 * transaction on a new DbHelper, rolling back and rethrowing on any failure. Closing copies
 * opening balances, stocks and commissions from their initial columns and tables into the live
 * ones, then writes the period and iniover system data. Reopening is refused once any non-draft
 * voucher exists; otherwise it zeroes or deletes that live data and resets the same system data.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;
using Narnia.BaseInfo;

namespace Narnia.IniPeriod
{
    [NeedLogin]
    public class IniOver : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.IniOver, LimitAction.ViewOrExecute);
            this.Context["iniover"] = AppUtils.Iniover();
            this.Context["today"] = DateTime.Today;
            #region 权限控制
            string runParams = (string)this.Context.RunParams;
            // Any occurrence of "nav" in the run parameters sets show to false; for example,
            // "nav=1" gives false, while a null value gives true.
            if (runParams != null && runParams.IndexOf("nav") >= 0)
                this.Context["show"] = false;
            else
                this.Context["show"] = true;
            #endregion
        }

        [WebMethod]
        public void SetIniOver(bool over, DateTime iniDate)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.IniOver, LimitAction.ViewOrExecute);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    IniOverHelper inioverHelper = new IniOverHelper(dbHelper);
                    inioverHelper.SetIniOver(over, iniDate);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    // Rolling back before rethrowing undoes the changes made on this connection,
                    // and the original exception still reaches the caller.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Performs the close and reopen work on a DbHelper supplied by the caller, which owns the
    /// transaction.
    /// </summary>
    public class IniOverHelper
    {
        private DbHelper dbHelper;
        public IniOverHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        internal void SetIniOver(bool over, DateTime iniDate)
        {
            this.SetIniOver(over, iniDate, false);
        }
        /// <summary>
        /// The profile must be modifiable before either direction runs. isYearProc is passed on as
        /// the flag that skips the master database update.
        /// </summary>
        internal void SetIniOver(bool over, DateTime iniDate, bool isYearProc)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            if (over)
                IniOver(iniDate, isYearProc);   //结束初始化
            else
                ReverseIniOver();               //反开账
        }

        private void IniOver(DateTime iniDate)
        {
            IniOver(iniDate, false);
        }
        /// <summary>
        /// Throws if the profile is already closed; CalculateAtype.CalByIni runs before any table
        /// is copied.
        /// </summary>
        private void IniOver(DateTime iniDate, bool istransactionLock)
        {
            //判断是否已开账;
            if (AppUtils.Iniover(dbHelper))
                throw new Exception("系统已经开账，可以作账了，不能再开账！");

            ulong profileid = AppUtils.GetProfileId();
            CalculateAtype ca = new CalculateAtype(dbHelper);
            ca.CalByIni();

            // This single @profileid parameter serves every statement in the batch below.
            dbHelper.AddParameter("@profileid", profileid);

            //生成初始数据
            dbHelper.ExecuteNonQuerySQL(@"update atype set total=total00 where profileid=@profileid;
                                                          update btype set artotal=artotal00,aptotal=aptotal00 where profileid=@profileid;
                                                          delete from goodsstocks where profileid=@profileid;
                                                          delete from goodsstocks_detail where profileid=@profileid; 
                                                          insert into commission select * from inicommission where profileid=@profileid;
                                                          insert into commission_detail select * from inicommission_detail where profileid=@profileid;
                                                          insert into goodsstocks select * from inigoodsstocks where profileid=@profileid;
                                                          insert into goodsstocks_detail select * from inigoodsstocks_detail where profileid=@profileid;");            
            //设置启初初始账期;
            string dateStr = iniDate.ToShortDateString();
            // Period 1 starts and ends on the opening date. That date is formatted by
            // ToShortDateString, so the stored text follows the current culture's date format.
            AppUtils.SetSysData(dbHelper, "period", "1");
            AppUtils.SetSysData(dbHelper, "period_startdate", dateStr);
            AppUtils.SetSysData(dbHelper, "period_enddate", dateStr);
            // The profile start date is written through a separate master DbHelper with its own
            // transaction, committed independently of the caller's transaction. This step is
            // skipped when the caller passes true.
            if (!istransactionLock)
            {
                //更新startdate
                using (DbHelper helper = AppUtils.CreateMasterDbHelper())
                {
                    helper.BeginTransaction();
                    helper.AddParameter("@startdate", dateStr);
                    helper.AddParameter("@id", AppUtils.GetProfileId());
                    helper.ExecuteNonQuerySQL("update profile set startdate=@startdate where id=@id");
                    helper.CommitTransaction();
                }
            }

            //设置开账标志;
            AppUtils.SetSysData(dbHelper, "iniover", "1");
            AppUtils.SetSysData(dbHelper, "inioverdate", dateStr);
            AppUtils.SetSysData(dbHelper, "fresherguide_finished", "1");//导入向导标识
        }

        private void ReverseIniOver()
        {
            //判断是否已开账;
            if (!AppUtils.Iniover(dbHelper))
                throw new Exception("此帐套是未开账帐套，无需进行反开账！");
            ulong profileid = AppUtils.GetProfileId();
            dbHelper.AddParameter("@profileid", profileid);
            // A single non-draft row in dlyndx for this profile is enough to block reopening; only
            // one row is fetched.
            IHashObject hash = dbHelper.SelectFirstRow("select vchcode from dlyndx where draft=0 and profileid=@profileid limit 1");
            if (hash != null)
                throw new Exception("已经有过账单据，不能回到期初！");
            dbHelper.AddParameter("@profileid", profileid);
            //清除初始数据
            dbHelper.ExecuteNonQuerySQL(
                            @"update atype set total=0 where profileid=@profileid;
                              update btype set artotal=0,aptotal=0 where profileid=@profileid;
                              delete from goodsstocks where profileid=@profileid; 
                              delete from goodsstocks_detail where profileid=@profileid; 
                              delete from commission where profileid=@profileid; 
                              delete from commission_detail where profileid=@profileid; ");
            //设置启初初始账期;
            string dateStr = DateTime.Today.ToShortDateString();
            // After reopening, the period is reset to 1 spanning today's date, and inioverdate is
            // emptied below.
            AppUtils.SetSysData(dbHelper, "period", "1");
            AppUtils.SetSysData(dbHelper, "period_startdate", dateStr);
            AppUtils.SetSysData(dbHelper, "period_enddate", dateStr);

            //设置开账标志;
            AppUtils.SetSysData(dbHelper, "iniover", "0");
            AppUtils.SetSysData(dbHelper, "inioverdate", "");
        }
    }
}

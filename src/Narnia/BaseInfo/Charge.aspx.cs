/*
 * Recharges the account with a card number and password. The page picks its title from the Expired
 * query flag, and DoCharge calls ChargePageHelper.Charge inside a transaction on the profile
 * database. Charge opens a second master-database DbHelper with its own transaction and passes
 * both helpers to Home.ChargeHelper. The master transaction commits inside Charge, before the
 * outer one does, and the returned expiry date goes into Session.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using PowerLimit;
using System.Data.Common;
using System.Data.SqlClient;
using Narnia;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class Charge : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // Convert.ToBoolean gives false for a missing value, accepts "true" or "false" in any
            // letter case, and throws FormatException for any other text.
            bool expired = Convert.ToBoolean(Request.QueryString["Expired"]);
            if (expired)
                Context["title"] = "您的使用费已经到期，请充值！";
            else
                Context["title"] = "请输入充值卡卡号和密码：";
        }
        [WebMethod(NeedLogin = true)]
        public void DoCharge(string cardno,string cardpass)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    ChargePageHelper chargePageHelper = new ChargePageHelper(dbHelper);
                    DateTime expireDate= chargePageHelper.Charge(AppUtils.GetLoginUserId(), cardno, cardpass);
                    // Session is set before the commit; if the commit throws, the catch rolls back
                    // and rethrows.
                    Session["ExpireDate"] = expireDate;
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }
    public class ChargePageHelper
    {
        private DbHelper dbHelper;
        private ulong profileId;
        public ChargePageHelper(DbHelper dbHelper):this(dbHelper,AppUtils.GetProfileId())
        {
        }
        public ChargePageHelper(DbHelper dbHelper,ulong profileId)
        {
            this.dbHelper = dbHelper;
            this.profileId = profileId;
        }
        public DateTime Charge(ulong etypeid, string cardno, string cardpass)
        {
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    Narnia.Home.ChargeHelper chargeHelper = new Narnia.Home.ChargeHelper(dbHelper,this.dbHelper);
                    DateTime expireDate=chargeHelper.Charge(profileId, etypeid, cardno, cardpass);
                    dbHelper.CommitTransaction();
                    return expireDate;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
        public bool IsFormalCompany() {
            dbHelper.AddParameter("@profileid", profileId);
            System.Data.DataRow login = dbHelper.ExecuteSingleRowSQL("select max(type) as type from loginuser where profileid=@profileid and deleted=0");
            // True only when the highest type among the profile's non-deleted login users is 1:
            // types 0 and 1 give true, types 1 and 2 give false.
            return Convert.ToInt32(login["type"]) == 1;
        }

    }
}

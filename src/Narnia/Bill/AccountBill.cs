/*
 * Abstract page base for account bills. On load it takes a bill helper from the subclass and
 * checks view permission. It then either builds a fresh bill, forcing mode "New" and checking
 * input permission, or loads the bill named by the Vchcode query value. Assistant settings and UI
 * flags are added to the page context. Each web method asks GetHelper for a new helper on the
 * page's DbHelper. The two save methods wrap the helper call in a transaction on that DbHelper,
 * and on any exception they roll back and rethrow.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Web.SessionState;
using Narnia.Selector;
using Narnia.Common;

namespace Narnia.Bill
{
	[NeedLogin]
    public abstract class AccountBill : DbPage
    {
		private	SysData	sysData;
		protected SysData SysData
		{
			get { return this.sysData ; }
		}

        public override void Initialize()
        {
            this.sysData = new SysData(this.DbHelper);

            string vchcode = this.Request.QueryString["Vchcode"];
            string mode = this.Request.QueryString["Mode"];
            AccountBillHelper helper = this.GetHelper(this.DbHelper);
            LimitName limitName = helper.BillLimitName;
            UserLimitPower.CheckLoginUserPower(limitName, LimitAction.View);

            IHashObject bill;
            if (string.IsNullOrEmpty(vchcode))
            {
                bill = helper.New();
                // Without a vchcode the page is always in "New" mode, whatever the Mode query
                // value was.
                mode = "New";
                UserLimitPower.CheckLoginUserPower(limitName, LimitAction.Input);
            }
            else
            {
                bill = helper.Load(DbHelper.ParseCuid(vchcode));
            }

            HashObject assistant = new HashObject();
            assistant["checkEtype"] = AppUtils.GetUserConfig(UserConfigTypes.MustInputEType);
            string inioverdate = AppUtils.GetSysData(this.DbHelper, "inioverdate", "1900-01-01");
            // The default only covers a missing key. A stored empty string is replaced here so
            // that DateTime.Parse does not receive "".
            if (inioverdate == "") inioverdate = "1900-01-01";
            assistant["inioverdate"] = System.DateTime.Parse(inioverdate).ToString("yyyy-MM-dd");
            assistant["serverdate"] = System.DateTime.Now.ToShortDateString();

            bill["Assistant"] = assistant;

            this.Context["bill"] = bill;
            this.Context["MaxRowCount"] = 200;
            this.Context["DefaultRowCount"] = 20;
            this.Context["mode"] = mode;
            // Only a non-draft bill opened in "Read" mode is read-only, so a draft opened for
            // reading stays editable.
            this.Context["isReadOnly"] = mode == "Read" && !(bool)bill["draft"];
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(limitName, LimitAction.Print);
            this.Context["modfyBillDate"] = UserLimitPower.GetLoginUserPower(LimitName.ModfyBillDate, LimitAction.ModifyOrDelete);
            this.Context["mustSaveDataBeforePrintBill"] = AppUtils.GetUserConfig(UserConfigTypes.MustSaveDataBeforePrintBill);
        }

        /// <summary>
        /// Hook that supplies the bill-specific helper. The base returns null, so every method here
        /// relies on a subclass override.
        /// </summary>
        protected virtual AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return null;
        }

        [WebMethod]
        public string GetNumber(int vchtype)
        {
            return BillUtils.GetAutoVchNumber(vchtype);
        }

        [WebMethod]
        public string LoadDlyaString(ulong vchcode)
        {
            return BillUtils.LoadDlyaString(this.DbHelper, vchcode);
        }

        [WebMethod]
        public void SaveDraftBill(HashObject bill)
        {
            // The transaction starts before the helper is created, so every write the helper makes
            // falls inside it. The bare throw keeps the original exception and stack.
            this.DbHelper.BeginTransaction();
            try
            {
                AccountBillHelper helper = this.GetHelper(this.DbHelper);
                helper.SaveDraft(bill);
                this.DbHelper.CommitTransaction();
            }
            catch
            {
                this.DbHelper.RollbackTransaction();
                throw;
            }
        }

        [WebMethod]
        public void SaveBill(HashObject bill)
        {
            // Same transaction pattern as SaveDraftBill; the helper's Save performs the checks and
            // posting.
            this.DbHelper.BeginTransaction();
            try
            {
                AccountBillHelper helper = this.GetHelper(this.DbHelper);
                helper.Save(bill);
                this.DbHelper.CommitTransaction();
            }
            catch
            {
                this.DbHelper.RollbackTransaction();
                throw;
            }
        }

        [WebMethod]
        public IHashObject ExactSearchBaseInfo(string baseInfoType, string filterstr, HashObject info)
        {
            AccountBillHelper helper = this.GetHelper(this.DbHelper);
            return helper.ExactSearchBaseInfo(baseInfoType, filterstr, info);
        }
    }
}

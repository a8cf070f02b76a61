/*
 * SMS pages. Send forwards a number list and message text to SmsUtils and reports the remaining
 * SMS count. ContactorList lists the current profile's contacts through a pager source and deletes
 * one on request. Both the list query and its count query come from ContactorListHelper, which
 * scopes every statement to the logged-in profile.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System;

namespace Narnia.Sms
{
    [NeedLogin]
    public class Send : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        [WebMethod]
        public void SendSms(string[] mobiles, string content)
        {
            SmsUtils sms = new SmsUtils();
            sms.SendSms(mobiles, content);
        }

        [WebMethod]
        public int GetSmsRemain()
        {
            SmsUtils sms = new SmsUtils();
            return sms.GetSmsRemain();
        }
    }

    [NeedLogin]
    public class ContactorList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // The data source is built on each page load. Print, add and modify-or-delete rights
            // are exposed for the page to use.
            Context["dataSource"] = new ContactorListPagerSource(AppUtils.ConnectionString);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SmsContactor, LimitAction.Print);

            Context["canAdd"] = UserLimitPower.GetLoginUserPower(LimitName.SmsContactor, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.SmsContactor, LimitAction.ModifyOrDelete);

        }

        /// <summary>
        /// Checks the modify-or-delete right before opening a connection, then lets the helper
        /// delete.
        /// </summary>
        [WebMethod]
        public void DeleteContactor(ulong id)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.SmsContactor, LimitAction.ModifyOrDelete);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ContactorListHelper helper = new ContactorListHelper(dbHelper);
                helper.DeleteContactor(id);
            }
        }



    }
    [Serializable]
    public class ContactorListPagerSource : SqlPagerDataSource
    {
        public ContactorListPagerSource(string connStr)
            : base(connStr)
        {
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            ContactorListHelper helper = new ContactorListHelper(dbHelper);
            pagerParams.SelectClause = helper.PrepareContactorListSQL();
        }

        /// <summary>
        /// The count query carries the same profile filter as the list, so paging totals agree with
        /// the rows.
        /// </summary>
        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            ContactorListHelper helper = new ContactorListHelper(dbHelper);
            pagerParams.SelectClause = helper.PrepareContactorListCountSQL();
        }
    }

    public class ContactorListHelper
    {
        DbHelper dbHelper;

        public ContactorListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public string PrepareContactorListSQL()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return "select id,fullname,mobile,remark,namepy from contactor where profileid=@profileid";
        }

        public string PrepareContactorListCountSQL()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return "select count(*) from contactor where profileid=@profileid";
        }

        /// <summary>
        /// Checks that the profile may be changed, then deletes by id within the current profile
        /// only. An id from another profile, or a missing id, deletes nothing.
        /// </summary>
        public void DeleteContactor(ulong id)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL("delete from contactor where id=@id and profileid=@profileid");
        }
    }
}

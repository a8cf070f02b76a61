/*
 * Lets a logged-in user check the current password and set a new one. CheckOldPassword hashes the
 * typed text with MD5 and compares it with the stored hash of the session user's non-deleted login
 * in the current profile. SetPassword passes the session user id and the new password to
 * UserPowerPageHelper.
 */
using System;
using Carpa.Common;
using Carpa.Web.Ajax;
using Carpa.Web.Script;



namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ChangePassword:Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }

       

        //修改密码
        [WebMethod]
        public void SetPassword(string  password)
        {
            UserPowerPageHelper.SetPassword(Session["LoginUserId"].ToString(), password);          
        }

        //检查旧密码
        [WebMethod]
        public bool CheckOldPassword(string password)
        {
            DbHelper dbHelper=AppUtils.CreateDbHelper();
            try
            {
                // Demo profiles throw here, before any query runs; the finally block still
                // disposes the helper.
                if (AppUtils.ProfileIsDemo(dbHelper)) throw new Exception("演示账套不允许修改密码!");
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@etypeid", Session["LoginUserId"]);
                IHashObject user = dbHelper.SelectFirstRow("select password from loginuser where  deleted<>1 and etypeid=@etypeid and profileid=@profileid");
                // A missing row also gives false.
                if (user != null && user["password"].ToString() == StringUtils.MD5(password))
                    return true;
                else
                    return false;
            }
            finally
            {
                if (dbHelper != null) dbHelper.Dispose();
            }
        }
    }
}

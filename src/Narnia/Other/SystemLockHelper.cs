/*
 * Verifies the logged-in user's password against loginuser so the locked screen can be released.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Other
{
    public class SystemLockHelper 
    {
        private DbHelper dbHelper;
        public SystemLockHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// 解锁系统
        /// </summary>
        /// <param name="password"></param>
        public void UnLock(string password)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@etypeid", AppUtils.GetLoginUserId());
            // The password is compared as its MD5 text from StringUtils.MD5, so the column must
            // hold the same hash form.
            dbHelper.AddParameter("@password", Carpa.Common.StringUtils.MD5(password));
            IHashObject rowData=dbHelper.SelectFirstRow(
                   @"select * from loginuser where profileid=@profileid and 
                  etypeid=@etypeid and password=@password and deleted=0");
            // No non-deleted row for this profile, user and hash means the password is wrong; a
            // found row goes on to CheckUserLoginTime.
            if (rowData==null)
                throw new Exception("密码错误！");
            AppUtils.CheckUserLoginTime(rowData);
        }
    }
}

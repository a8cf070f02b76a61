/*
 * Side panel page that loads two lists for the current profile into Context: the login users with
 * their expiry dates, and the five newest login and logout log entries. Both queries run on one
 * DbHelper that is disposed once they finish.
 */
using System.Data;
using System.Web;

using Carpa.Common;
using Carpa.Web.Script;
using Top4Net.API;

namespace Narnia.adminNavigator
{
    [NeedLogin]
    public class leftSysinfo : Page
    {
        public override void Initialize()
        {
           base.Initialize();
           using(DbHelper dbHelper = AppUtils.CreateDbHelper())
           {
               leftSysinfoHelper helper = new leftSysinfoHelper(dbHelper);    

               Context["list"] = helper.QueryUserList();
               Context["userLoginLog"] = helper.QueryLoginList();
               
           }
       }
    }

    public class leftSysinfoHelper
    {
        Carpa.Web.Script.DbHelper dbHelper;
        
        public leftSysinfoHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }


        public IHashObjectList QueryUserList()
        { 
            // Only login users that are not deleted and whose employee row is in the same profile
            // are listed; the expiry date is returned under the alias date.
            string sql = @"select employee.FullName,loginuser.expiredate date from employee  join loginuser on employee.id=loginuser.etypeid where loginuser.deleted=0 and employee.profileid=@profileid and loginuser.profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(sql);
        }

        /// <summary>
        /// 用户登录日志
        /// </summary>
        /// <returns>最近的用户登录日志列表</returns>
        public IHashObjectList QueryLoginList()
        {
            // Although log is left-joined, the WHERE test on employee.profileid drops entries
            // without a matching employee. Type 0 is shown with the login label and every other
            // value with the logout label.
            string sql = @"select fullname,if(log.type=0,'登陆','退出') type, datetime from log left join employee on log.etypeid=employee.id 
                                  where  log.profileid=@profileid and employee.profileid=@profileid order by datetime desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(sql);
        }
    }
}

/*
 * Stores login-time limits for one user record: a start and end time, a flag for each weekday, and
 * a date range. Initialize copies the request's FullName into the page context as efullname. Save,
 * a web method, runs two AppUtils checks, binds each submitted field as a SQL parameter, updates
 * the matching loginuser row, and returns text built from the same submitted data.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;


namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class UserLoginTime : DbPage
    {

        public override void Initialize()
        {
            base.Initialize();
            Context["efullname"] = Request["FullName"];
        }


        [WebMethod]
        public string Save(HashObject data)
        {
            // Both checks run before any parameter is bound.
            AppUtils.CheckLoginUserIsAdmin();
            AppUtils.CheckProfileCanModify(DbHelper);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The client's "id" value is matched against the etypeid column.
            DbHelper.AddParameter("@etypeid", data["id"]);


            DbHelper.AddParameter("@login_starttime", data["login_starttime"]);
            DbHelper.AddParameter("@login_endtime", data["login_endtime"]);
            DbHelper.AddParameter("@loginx_monday", data["loginx_monday"]);
            DbHelper.AddParameter("@loginx_tuesday", data["loginx_tuesday"]);
            DbHelper.AddParameter("@loginx_wednesday", data["loginx_wednesday"]);
            DbHelper.AddParameter("@loginx_thursday", data["loginx_thursday"]);
            DbHelper.AddParameter("@loginx_friday", data["loginx_friday"]);
            DbHelper.AddParameter("@loginx_saturday", data["loginx_saturday"]);
            DbHelper.AddParameter("@loginx_sunday", data["loginx_sunday"]);
            DbHelper.AddParameter("@loginx_startdate", data["loginx_startdate"]);
            DbHelper.AddParameter("@loginx_enddate", data["loginx_enddate"]);

            // If no undeleted row matches this profile and id, nothing changes, yet the text is
            // still returned.
            DbHelper.ExecuteNonQuerySQL(@"update loginuser set login_starttime=@login_starttime, login_endtime=@login_endtime,
                    loginx_monday=@loginx_monday, loginx_tuesday=@loginx_tuesday, loginx_wednesday=@loginx_wednesday,
                    loginx_thursday=@loginx_thursday, loginx_friday=@loginx_friday, loginx_saturday=@loginx_saturday,
                    loginx_sunday=@loginx_sunday, loginx_startdate=@loginx_startdate, loginx_enddate=@loginx_enddate
                  where
                    profileid=@profileid and etypeid=@etypeid and deleted=0 ");

            // The text comes from the submitted data, not from the stored row.
            return UserPowerPageHelper.BuildLoginTimeText(data);
        }


    }
}

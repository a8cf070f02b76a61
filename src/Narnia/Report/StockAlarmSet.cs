/*
 * Loads and saves one stock alarm record scoped to the current profile. Initialize fills
 * Context["datasrc"] with the row matching pageParams["id"] for this profile, or with null when no
 * id is given. SaveData updates when the incoming data has a non-empty id and inserts otherwise,
 * writing only the listed fields. It returns an empty string on success and a message string on
 * failure.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    public class StockAlarmSet : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            if (pageParams != null && pageParams["id"] != null)
            {
                using (DbHelper helper = AppUtils.CreateDbHelper())
                {
                    helper.AddParameter("@profileid", AppUtils.GetProfileId());
                    helper.AddParameter("@id", pageParams["id"].ToString());
                    // The LEFT JOIN keeps alarms whose Ktypeid matches no stock, and IFNULL then
                    // gives kfullname the all-warehouses label.
                    Context["datasrc"] = helper.Select("SELECT a.*,IFNULL(k.FullName,'全部仓库') as kfullname FROM stockAlarm a LEFT JOIN stock k ON a.Ktypeid=k.id WHERE a.profileid=@profileid AND a.id=@id")[0];
                }
            }
            else
            {
                Context["datasrc"] = null;
            }
        }

        [WebMethod]
        public string SaveData(Carpa.Web.Script.IHashObject data)
        {
            using (DbHelper helper = new DbHelper(AppUtils.ConnectionString))
            {
                // Only these columns are written by Update and Insert; profileid is included so
                // that the session's profile, set below, is what gets stored.
                string[] fields = new string[] { "id", "ptypeid", "ktypeid", "name", "memo", "ruletype"
                    , "a_maxqty", "a_minqty", "r_maxday", "r_minday", "r_maxtype", "r_mintype", "enabled"
                    , "profileid",};
                // A non-empty id means edit; a null or empty id means a new record.
                if(!string.IsNullOrEmpty(data.GetValue<string>("id")))
                {
                    try
                    {
                        string profileId = AppUtils.GetProfileId().ToString();
                        using (DbHelper check = AppUtils.CreateDbHelper())
                        {
                            check.AddParameter("@profileid", AppUtils.GetProfileId());
                            check.AddParameter("@id", data.GetValue<string>("id"));
                            // The id must belong to the current profile before any update, so an
                            // unknown or foreign id returns the not-found message without writing.
                            System.Data.DataTable owned = check.ExecuteSQL("SELECT id FROM stockalarm WHERE profileid=@profileid AND id=@id");
                            if (owned == null || owned.Rows.Count == 0)
                            {
                                return "记录不存在";
                            }
                        }
                        // profileid comes from the session, overriding any value the client sent.
                        data["profileid"] = AppUtils.GetProfileId();
                        helper.Update("stockalarm", fields, data);
                    }
                    catch (Exception err)
                    {
                        // Any exception, including one from the ownership check, is returned as
                        // its message.
                        return err.Message;
                    }
                }
                else
                {
                    // New records get a fresh cuid, start disabled and with ptypeid 0, whatever
                    // the client sent for these.
                    data["id"] = DbHelper.NewCuid().ToString();
                    data["enabled"] = 0;
                    data["ptypeid"] = 0;
                    data["profileid"] = AppUtils.GetProfileId();
                    try
                    {
                        helper.Insert("stockalarm", fields, data);
                    }
                    catch (Exception err)
                    {
                        return err.Message;
                    }
                }
            }
            // An empty string tells the caller the save succeeded.
            return string.Empty;
        }
    }

}

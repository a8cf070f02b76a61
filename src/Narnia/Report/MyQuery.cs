/*
 * Keeps per-user groups of leaf atype rows under typeid prefixes 0000100003 and 0000100004, stored
 * as groupmain headers plus groupdetail rows that carry a checked flag. Initialize lists the
 * user's groups of one kind, creating a first group when there is none, and shows the details of
 * the first listed group. The web methods delete an owned group, set one detail's checked flag,
 * and split all matching atype rows into new groups of 18. MyQueryGroupHelper passes the chosen
 * group id to the page through its groupid field, and each of its queries adds its parameters
 * right before it runs.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;
using Carpa.Sql.Parser;
using Carpa.Sql.Parser.Components;
using Carpa.Web;

namespace Narnia.Report
{
    [NeedLogin]
    public class MyQuery : Page
    {       
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                MyQueryGroupHelper groupHelper = new MyQueryGroupHelper(helper);
                this.Context["grouplist"] = groupHelper.QueryList(this.Request["kind"].ToString());
                // groupHelper.groupid is filled by QueryList on the line above, so this must
                // follow that call.
                this.Context["groupdetails"] = new MyQueryGroupDetailsDataSource(groupHelper.groupid);
            }
        }

        [WebMethod]
        public void Delete(IHashObject data)
        {
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                helper.BeginTransaction();
                try
                {
                    helper.AddParameter("@id", data["id"]);
                    helper.AddParameter("@etypeid", AppUtils.CurrentSession["LoginUserId"]);
                    helper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // Only a header owned by the current user and profile is deleted. For any
                    // other id count is 0 and the details stay untouched.
                    int count = helper.ExecuteNonQuerySQL("delete from groupmain where id=@id and etypeid=@etypeid and profileid=@profileid");
                    if (count > 0)
                    {
                        helper.Delete("groupdetail", "groupid", data["id"]);
                    }
                    helper.CommitTransaction();
                }
                catch
                {
                    // Any failure rolls back both deletes and is swallowed, so the caller gets no
                    // error.
                    helper.RollbackTransaction();
                }
            }
        }

        [WebMethod]
        public void ChangeChecked(string gid, string typeid, string value)
        {
            // The update runs first and an insert follows only when no row matched, so the first
            // toggle of an atype in a group creates its detail row.
            string strSQL = "update groupdetail set checked=@checked where groupid=@gid and typeid=@typeid";
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                // value is compared to "true" ignoring case; any other text, including "1", is
                // stored as "0".
                helper.AddParameter("@checked", value.ToLower() == "true" ? "1" : "0");
                helper.AddParameter("@gid", gid);
                helper.AddParameter("@typeid", typeid);
                int i = helper.ExecuteNonQuerySQL(strSQL);
                if (i == 0)
                {
                    HashObject group1 = new HashObject();
                    group1["groupid"] = gid;
                    group1["typeid"] = typeid;
                    group1["checked"] = value.ToLower() == "true" ? "1" : "0";
                    group1["etypeid"] = AppUtils.CurrentSession["LoginUserId"];
                    group1["profileid"] = AppUtils.GetProfileId();
                    helper.Insert("groupdetail", group1);
                }

            }
        }

        [WebMethod]
        public IHashObjectList AutoGroup(string kind)
        {
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                MyQueryGroupHelper groupHelper = new MyQueryGroupHelper(helper);
                return groupHelper.QueryAutoList(kind);
            }
        }
        
    } 

    [Serializable]
    public class MyQueryGroupDetailsParam
    {
        public string groupid;
    }

    public class MyQueryGroupHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// Empty until QueryList runs, then holds the id of the first group it returned.
        /// </summary>
        public string groupid = string.Empty;
        public MyQueryGroupHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObjectList QueryList(string kind)
        {
            string strSQL = "select * from groupmain where etypeid=@id and profileid=@profileid and kind=@kind";
            dbHelper.AddParameter("@kind", kind);
            dbHelper.AddParameter("@id", AppUtils.CurrentSession["LoginUserId"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList ret = dbHelper.Select(strSQL);
            // If the user has no groups for this profile and kind, a group named 自动分组1 is
            // inserted. For kind A it is filled with details before the list is read again.
            if (ret.Count == 0)
            {
                IHashObject group = new HashObject();
                group["id"] = DbHelper.NewCuid();
                group["name"] = "自动分组1";
                group["kind"] = kind;
                group["etypeid"] = AppUtils.CurrentSession["LoginUserId"];
                group["profileid"] = AppUtils.GetProfileId();
                dbHelper.Insert("groupmain",group);
                CreateDetails(kind, group);
            }
            dbHelper.AddParameter("@kind", kind);
            dbHelper.AddParameter("@id", AppUtils.CurrentSession["LoginUserId"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList li =  dbHelper.Select(strSQL);
            // The select has no ORDER BY, so the database decides which group comes first.
            this.groupid = li[0]["id"].ToString();
            return li;
        }

        /// <summary>
        /// Only a kind of exactly "A" gets rows: one unchecked groupdetail per leaf atype. Other
        /// kinds leave the group empty.
        /// </summary>
        public void CreateDetails(string kind, IHashObject group)
        {
            string strSQL = "";
            if (kind == "A")
            {
              // typeid != '0000100004' drops that parent node itself, and sonnum=0 keeps only
              // leaves.
              strSQL = @"select fullname,id,id as typeid  from atype
                                where (atype.typeId like '0000100004%' or atype.typeId like '0000100003%' ) 
                                            and profileid=@profileid and typeid !='0000100004' and deleted=0 and sonnum=0";            
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DataTable dt = dbHelper.ExecuteSQL(strSQL);
                HashObject group1 = new HashObject();
                // group1 is reused across rows; every field is overwritten before each insert.
                foreach (DataRow row in dt.Rows)
                {
                    group1["groupid"] = group["id"];
                    group1["typeid"] = row["typeid"];
                    group1["checked"] = "0";
                    group1["etypeid"] = AppUtils.CurrentSession["LoginUserId"];
                    group1["profileid"] = AppUtils.GetProfileId();
                    dbHelper.Insert("groupdetail", group1);
                }
            }
        }

        /// <summary>
        /// Inserts batch number count of list: rows from count*18 up to, but not including, the
        /// lesser of (count+1)*18 and list.Count. With 40 rows, count 2 inserts rows 36 to 39.
        /// </summary>
        public void CreateDetails(IHashObject group, IHashObjectList list,int count)
        {
            int intCount = 0;
            if (group["kind"].ToString() == "A")
            {
                HashObject group1 = new HashObject();
                intCount = ((count + 1) * 18 > list.Count) ? list.Count : (count + 1) * 18;
                for (int i = count * 18; i < intCount; i++)
                {
                    group1["groupid"] = group["id"];
                    group1["typeid"] = list[i]["typeid"];
                    group1["checked"] = "0";
                    group1["etypeid"] = group["etypeid"];
                    group1["profileid"] = group["profileid"];
                    dbHelper.Insert("groupdetail", group1);
                }
            }
        }

        public IHashObjectList QueryAutoList(string kind)
        {
            string strSQL = "";
            if (kind.ToUpper() == "A")
            {
                // The newest group, by id descending, supplies the name pattern for the new ones.
                string strN = "SELECT  * FROM groupmain WHERE etypeid=@id AND profileid=@profileid AND kind=@kind ORDER BY id DESC LIMIT 1";
                dbHelper.AddParameter("@kind", kind);
                dbHelper.AddParameter("@id", AppUtils.CurrentSession["LoginUserId"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                int i = 0;
                string s = "自动分配";
                // A failure while reading the last name is ignored, and the defaults 自动分配 and 0
                // are kept.
                try
                {
                    DataRow mainRow = dbHelper.ExecuteSingleRowSQL(strN);
                    if (mainRow != null)
                    {
                        string name = mainRow["name"].ToString();
                        name = string.IsNullOrEmpty(name) ? "自动分配" : name;
                        // The pattern splits the name into a leading non-digit part and the digits
                        // right after it. 自动分组3 gives prefix 自动分组 and 3, so new groups are
                        // numbered from 4. A name without digits leaves i at 0.
                        System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"([^\d]*)(\d*)");
                        System.Text.RegularExpressions.Match m = reg.Match(name);
                        if (m.Success)
                        {
                            //字符串
                            s = m.Result("$1");
                            int.TryParse(m.Result("$2"), out i);
                        }
                    }
                }
                catch
                {
                }
                dbHelper.BeginTransaction();
                strSQL = @"select fullname,id,id as typeid  from atype
                                where (atype.typeId like '0000100004%' or atype.typeId like '0000100003%'  ) 
                                            and profileid=@profileid and typeid !='0000100004' and deleted=0 and sonnum=0";
                try
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    IHashObjectList dt = dbHelper.Select(strSQL);
                    //分配组的总数
                    int n = 0;
                    // n is the number of groups, rounded up: 40 rows give 3, 36 give 2, and none
                    // give 0, so no group is made.
                    if (dt.Count % 18 == 0)
                        n = dt.Count / 18;
                    else
                        n = dt.Count / 18 + 1;
                    //循环建组
                    for (int j = 0; j < n; j++)
                    {
                        IHashObject group1 = new HashObject();
                        group1["id"] = DbHelper.NewCuid();
                        // ++i numbers the new groups consecutively after the last number found.
                        group1["name"] = s + (++i).ToString();
                        group1["kind"] = kind;
                        group1["etypeid"] = AppUtils.CurrentSession["LoginUserId"];
                        group1["profileid"] = AppUtils.GetProfileId();
                        dbHelper.Insert("groupmain", group1);
                        // j selects the 18-row slice of dt that this group receives.
                        CreateDetails(group1, dt, j);

                    }
                    dbHelper.CommitTransaction();
                }
                catch (Exception)
                {
                    // All new groups are committed together or none are. The error is swallowed
                    // and the current list is still returned.
                    dbHelper.RollbackTransaction();
                }
                // Existing groups are kept, so the result holds both the earlier and the new
                // groups of this kind.
                strSQL = "select * from groupmain where etypeid=@id and profileid=@profileid and kind=@kind";
                dbHelper.AddParameter("@kind", kind);
                dbHelper.AddParameter("@id", AppUtils.CurrentSession["LoginUserId"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                return dbHelper.Select(strSQL);
            }
            else
            {
                // Only kind A, in either letter case, is auto-grouped; other kinds get null.
                return null;
            }
        }

    }

    [Serializable]
    public class MyQueryGroupDetailsDataSource : DbPagerDataSource<MyQueryGroupDetailsParam>
    {
        public MyQueryGroupDetailsDataSource(string groupid)
            : base(AppUtils.ConnectionString)
        {
            queryParams.groupid = groupid;
        }

        /// <summary>
        /// Starts from every leaf atype row marked unchecked, then overlays the checked flag stored
        /// for this group, so atype rows without a detail row still appear.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // The 0 and empty groupid columns are placeholders filled in by the loop below.
            string strSQL = @"select id as  typeid,  fullname ,0 checked,'' groupid  from atype
                                where (atype.typeId like '0000100004%' or atype.typeId like '0000100003%'  ) 
                                            and profileid=@profileid and typeid !='0000100004' and deleted=0 and sonnum=0";


            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt = dbHelper.ExecuteSQL(strSQL);            
            strSQL = @"select atype.id as typeid,atype.fullname,groupdetail.checked,groupdetail.groupid from 
                            groupdetail left join atype on groupdetail.typeid=atype.id where groupdetail.etypeid=@id
                                    and groupdetail.profileid=@profileid and groupid=@gid and atype.profileid=@profileid ";
            dbHelper.AddParameter("@gid", queryParams.groupid);
            dbHelper.AddParameter("@id", AppUtils.CurrentSession["LoginUserId"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt1 = dbHelper.ExecuteSQL(strSQL);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow[] dr = dt1.Select("typeid='" + dt.Rows[i]["typeid"].ToString() + "'");
                if (dr.Length > 0)
                {
                    // The checked flag of the first matching detail is copied. Every row, matched
                    // or not, is stamped with this group id.
                    dt.Rows[i]["checked"] = dr[0]["checked"];
                    dt.Rows[i]["groupid"] = queryParams.groupid;
                }
                else
                {
                    dt.Rows[i]["groupid"] = queryParams.groupid;
                }
            }
                return dt;
        }

     }
}

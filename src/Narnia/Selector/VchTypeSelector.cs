/*
 * Selector page for vchtype rows. Initialize chooses between a name search, used when the
 * FilterStr query string is set, and browsing under the last parent saved under the page's keys.
 * It hands the resulting params to a pager source, which builds its SQL through
 * VchTypeSelectorPageHelper. That helper also offers an exact-name lookup and pads parent ids to
 * typeid level widths.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Selector
{
    [NeedLogin]
    public class VchTypeSelector : FilterSupportedSelector
    {

        public override void Initialize()
        {
            base.Initialize();
            //加载之前选择的类别

            string strPId = "00000";
            string typeid = string.Empty;
            string strFilterstr = Request.QueryString["FilterStr"];
            string filtermode = "numberhead";
            bool isfilter = false;
            // A search string switches to name matching and ignores any saved parent. Without one,
            // the listing filters by numberhead with an empty string.
            if (!string.IsNullOrEmpty(strFilterstr))
            {
                filtermode = "name";
                isfilter = true;
            }
            else
            {
                if (base[LastSelectedParId_Key] != null)
                {
                    // The saved parent id is padded to a level width before use.
                    strPId = VchTypeSelectorPageHelper.getParid(base[LastSelectedParId_Key].ToString());
                    typeid = (string)base[LastSelectedParTypeId_Key];
                }
                strFilterstr = string.Empty;
            }

            Context["filterMode"] = filtermode;
            Context["filterStr"] = strFilterstr;

            VchTypeSelectorParams v = new VchTypeSelectorParams();
            v.parid = strPId;
            v.filtermode = filtermode;
            v.filterstr = strFilterstr;
            v.isfilter = isfilter;
            v.partypeid = typeid;
            VchTypeSelectorPagerSource pageSource = new VchTypeSelectorPagerSource();
            pageSource.setQueryParams = v;
            Context["dataSource"] = pageSource;
        }

        protected override string LastSelectedParId_Key
        {
            get { return "LastSelectedVchTypeParId"; }
        }

        protected override string LastSelectedParTypeId_Key
        {
            get { return "LastSelectedVchTypeParTypeId"; }
        }
    }

    [Serializable]
    public class VchTypeSelectorParams
    {
        public string filtermode;
        public string filterstr = string.Empty;
        public string parid = "00000";
        public string partypeid = "";
        public bool isfilter = false;
    }


    [Serializable]
    public class VchTypeSelectorPagerSource : SqlPagerDataSource < VchTypeSelectorParams>
    {
        /// <summary>
        /// Read once when the source is built, so queries use the profile current at that time.
        /// </summary>
        ulong profileId = 0;
        public VchTypeSelectorPagerSource()
            : base(AppUtils.ConnectionString)
        {
            profileId = AppUtils.GetProfileId();
        }


        public VchTypeSelectorParams setQueryParams
        {
            set { this.queryParams = value; }
        }


        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            VchTypeSelectorPageHelper helper = new VchTypeSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = helper.QueryVchTypeInfos(queryParams, profileId);
        }
    }
    public class VchTypeSelectorPageHelper
    {
        DbHelper dbHelper;

        public VchTypeSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Fetches at most two leaf rows with exactly this fullname, so a unique match can be told
        /// apart. One row is returned; none or two give null.
        /// </summary>
        public IHashObject QueryVchTypeInfos(string filterstr)
        {
            string sql = @"select a.typeid as vchtype,a.fullname
                   from vchtype a 
                   where a.profileid=@profileid and a.sonnum = 0 and 
                         a.deleted=0 and a.fullname=@filterstr 
                   limit 2";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@filterstr", filterstr);
            IHashObjectList vchTypeList = dbHelper.Select(sql);
            if (vchTypeList.Count == 1) return vchTypeList[0];
            else return null;
        }
        /// <summary>
        /// Left-pads with zeros to the next multiple of five for lengths below 25. For example,
        /// "123" becomes "00123" and a 7-character key becomes 10 characters. Lengths that are
        /// multiples of five, and lengths of 25 or more, return unchanged.
        /// </summary>
        public static string getParid(string key)
        {
            if (key.Length < 5) return new string('0', 5 - key.Length) + key;
            else if (key.Length > 5 && key.Length < 10) return new string('0', 10 - key.Length) + key;
            else if (key.Length > 10 && key.Length < 15) return new string('0', 15 - key.Length) + key;
            else if (key.Length > 15 && key.Length < 20) return new string('0', 20 - key.Length) + key;
            else if (key.Length > 20 && key.Length < 25) return new string('0', 25 - key.Length) + key;
            else return key;
        }

        /// <summary>
        /// Builds the select text and adds its parameters to dbHelper; the caller uses the returned
        /// string as the select clause. The vchtype list is fixed, and a second list is appended
        /// when commission or consign is supported.
        /// </summary>
        public string QueryVchTypeInfos(VchTypeSelectorParams queryParams, ulong profileId)
        {
            string strSql = string.Empty;
            string types = "4,6,9,11,14,16,34,36,41,45,66,84,85,93,112,115,116,128,129,142,143,25,78,130,131,77,21,57";
            string commission = ",18,25,26,27,28,30,31,50,51";
            if (ProductController.SupportOp(ProductOp.Commission) || ProductController.SupportOp(ProductOp.Consign))
            {
                types += commission;
            }
            strSql = @"  select  typeid  id, name as fullname,numberhead as usercode,sonnum,typeid,vchtype from vchtype where vchtype in(" + types + ")";
            // Matching is a contains match on name or numberhead. An empty filter becomes "%%",
            // which matches every non-null value.
            strSql += string.Format(" and {0} like @filterstr", queryParams.filtermode == "name" ? "name" : "numberhead");
            dbHelper.AddParameter("@filterstr", "%" + queryParams.filterstr + "%");
            strSql += "  and parid=@parid and  profileId=@profileid ";
            // The parent id is normalized here, writing back into queryParams.
            if (queryParams.parid == "0") queryParams.parid = "00000";
            queryParams.parid = getParid(queryParams.parid);


            // At the top level with no search, rows are limited to those whose leveal exceeds the
            // parent typeid's level. Under any other parent, a parent typeid other than "00000"
            // adds a like pattern built from that typeid.
            if (queryParams.parid == "00000" || queryParams.parid == "0")
            {
                if (string.IsNullOrEmpty(queryParams.partypeid))
                {
                    queryParams.partypeid = "00000";

                }
                if (string.IsNullOrEmpty(queryParams.filterstr))
                {
                    int level = 0;
                    level = AppUtils.GetTypeIdLevel(queryParams.partypeid);
                    strSql += " and leveal>@level ";
                    dbHelper.AddParameter("@level", level);
                }
            }
            else
            {
                if (queryParams.partypeid != "00000")
                {
                    strSql += " and TypeId like @TypeId ";
                    dbHelper.AddParameter("@TypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

            }
            // A search drops the parent condition so that matches come from the whole tree. The
            // text removed must exactly match the clause appended above.
            if (!string.IsNullOrEmpty(queryParams.filterstr))
            {
                strSql = strSql.Replace("and parid=@parid", "");
            }

            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@parid", queryParams.parid);
            return strSql;
        }
    }
}

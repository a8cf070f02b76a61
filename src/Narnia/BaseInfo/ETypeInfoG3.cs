/*
 * Serves a page that adds or edits an ETypeInfo record, plus a helper that works out which stock
 * or department rows the logged-in user may use. Initialize reads Mode and stores the parent id
 * and parent type id in page state. SaveETypeInfo reads them back, checks the insert or modify
 * right, and passes everything to ETypeInfoHelper.Save. BaseInfoLimitPower takes the leaf,
 * non-deleted rows of the mapped table and removes the ids listed in baseinfo_forbid for the user.
 * It caches that id list, the first allowed id and a forbid flag in the session, under keys built
 * from the enum name.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using System.Data;
using Carpa.Web;
using Carpa.Web.Extensions;
using Carpa.Web.Ajax;
using Narnia.Common;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ETypeInfoG3 : Page
    {
        /// <summary>
        /// Parent id parsed from the ParId query value in Add mode; otherwise it keeps its default
        /// of 0.
        /// </summary>
        private ulong lparid = 0;

        private string mode = "";

        private string parTypeid = "";

        public override void Initialize()
        {
            // The view right is checked before any page state is set, so a refused user never
            // reaches the mode handling.
            UserLimitPower.CheckLoginUserPower(LimitName.ETypeBaseInfo,LimitAction.ViewOrExecute);

            // 初始化变量
            mode = this.Request["Mode"];
            Context["mode"] = mode;
            // Mode is written twice: into Context for rendering and into page state, which is
            // where SaveETypeInfo reads it back in a later request.
            base["mode"] = this.Request["Mode"];

            if (mode == "Add")
            {              
                this.parTypeid = this.Request["parTypeId"];
                // ParId is taken from the query string only, while Mode and parTypeId use the
                // Request indexer, which also searches form values and cookies.
                this.lparid = DbHelper.ParseCuid(this.Request.QueryString["ParId"]);
                base["ParId"] = lparid;
                base["ParTypeId"] = parTypeid;

            }
            else if (mode == "Modify")
            {            
                // Modify mode stores 0 and an empty string, so the helper's Save receives no
                // parent for an edit.
                base["ParId"] = 0;
                base["ParTypeId"] = "";
            }
          
            // The base class is initialised only after the page-state values above exist.
            base.Initialize();
        }

        [WebMethod()]
        public string SaveETypeInfo(HashObject hashValue, string selectedTypeId)
        {
            ETypeInfoHelper helper = new ETypeInfoHelper();
            // This read depends on Initialize having stored ParId; Add stores the parsed ulong and
            // Modify stores 0, so both parse.
            ulong parid = ulong.Parse(base["ParId"].ToString());

            string parTypeId = base["ParTypeId"].ToString();
            string modetype = base["mode"].ToString();

            bool canExec = false;
            // Only the exact string "Add" needs the insert right; every other mode value is
            // checked against the modify/delete right.
            if (modetype == "Add")
            {
                canExec = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.InsertOrCopy);

                if (!canExec)
                {
                    throw new Exception("您没有新增的权限！");
                }
            }
            else
            {
                canExec = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.ModifyOrDelete);

                if (!canExec)
                {
                    throw new Exception("您没有修改的权限！");
                }
            }

            if (hashValue["deptid"] != null)
            {
                // When a deptid is supplied, the department goes through DeptCheckUsed on its own
                // connection, which is disposed before the save runs; a missing or unreadable
                // value becomes 0.
                using (DbHelper db = AppUtils.CreateDbHelper())
                {
                    BaseInfoUseChecker checker = new BaseInfoUseChecker(db);
                    checker.DeptCheckUsed(hashValue.GetValue<ulong>("deptid", 0), "");
                }
            }

            // The helper's returned string goes straight back to the client.
            return helper.Save(hashValue, modetype, selectedTypeId, parid, parTypeId);
        }
    }

    public class BaseInfoLimitPower
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        private ulong _userId = 0;

        /// <summary>
        /// 帐套ID
        /// </summary>
        private ulong _profileId = 0;

        /// <summary>
        /// Sentinel returned by GetAllowIds when the user has no allowed ids; GetAllowFirstId and
        /// CheckLimit compare against it, and GetStockNameByID tests the same literal, spaces
        /// included.
        /// </summary>
        private string defaultNoneID = " null ";

        public BaseInfoLimitPower()
        {
            _userId = AppUtils.GetLoginUserId();
            _profileId = AppUtils.GetProfileId();
        }

        /// <summary>
        /// Key example: for BaseInfoType.Stock this clears "StockLimitAllowId", "StockAllowFirstId"
        /// and "StockHaveLimitForbid", so the next call to each getter queries the database again.
        /// </summary>
        public void ClearLimitSession(BaseInfoType xtype)
        {
            string name = Enum.GetName(typeof(BaseInfoType), xtype);

            string keyName = name + "LimitAllowId";

            string allowFirstId = name + "AllowFirstId";

            string haveLimitForbid = name + "HaveLimitForbid";

            AppUtils.CurrentSession[keyName] = null;
            AppUtils.CurrentSession[allowFirstId] = null;
            AppUtils.CurrentSession[haveLimitForbid] = null;
        }

        /// <summary>
        /// Looks up a non-stopped employee row with this full name in the profile; with duplicate
        /// names the first returned row wins, and with no match the result is 0.
        /// </summary>
        protected ulong GetUserId(ulong profileId, string userName)
        {
            ulong id = 0;
            string sql = @" SELECT id FROM employee WHERE profileid = @profileId AND isstop = 0 AND fullname = @userName Limit 1";
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                db.AddParameter("@profileId", profileId);
                db.AddParameter("@userName", userName);
                object idValue = db.ExecuteScalerSQL(sql);

                if (idValue != null)
                {
                    id = ulong.Parse(idValue.ToString());
                }
            }
            
            return id;
        }

        public string GetForbidIds(BaseInfoType xtype)
        {
            string ids = string.Empty;            

            using (DbHelper db=AppUtils.CreateDbHelper())
            {
                string sql = @" SELECT xtypeid FROM baseinfo_forbid WHERE 
                etypeid = @etypeId AND xtype = @xtype AND  profileid = @profileId";


                // Overwrites the id captured by the constructor, so later calls on this instance,
                // such as HaveLimitForbidden, use this looked-up id.
                _userId = GetUserId(_profileId, AppUtils.GetLoginUserName());
                db.AddParameter("@etypeId", _userId);
                db.AddParameter("@xtype", (int)xtype);
                db.AddParameter("@profileId", _profileId);

                DataTable dt = db.ExecuteSQL(sql);
                foreach (DataRow row in dt.Rows)
                {
                    // Builds a comma list with a trailing comma that the next step trims, e.g.
                    // rows 5 and 9 give "5,9," and then "5,9".
                    ids = ids + row["xtypeid"] + ",";
                }

                if (ids.Length > 0)
                {
                    ids = ids.Substring(0, ids.Length - 1);
                }
            }
            
            return ids;
        }

        public string GetAllowIds(BaseInfoType xtype)
        {
            string name = Enum.GetName(typeof(BaseInfoType), xtype);
            name += "LimitAllowId";

            string ids = string.Empty;

            // A cached list is reused without checking the forbid table again; only
            // ClearLimitSession forces a fresh query.
            if (AppUtils.CurrentSession[name] != null)
            {
                ids = AppUtils.CurrentSession[name].ToString();
            }
            else
            {
                using (DbHelper db = AppUtils.CreateDbHelper())
                {

                    // Only Stock and Department map to a table name.
                    string tableName = GetBaseInfoRelationTable(xtype);

                    // Only leaf rows (sonnum 0) count; the '00000' type and deleted rows are
                    // excluded. The rowindex ordering makes the first id the one GetAllowFirstId
                    // returns.
                    string sql = "SELECT d.id FROM `" + tableName + @"` d WHERE profileid = @profileId
                        AND sonnum = 0 AND typeId != '00000' AND deleted = 0 ";

                    string forbidIds = GetForbidIds(xtype);
                    if (!string.IsNullOrEmpty(forbidIds))
                    {
                        sql += " AND id NOT IN(" + forbidIds + ")";
                    }

                    sql += " order by rowindex";
                    db.AddParameter("@profileId", _profileId);


                    DataTable dt = db.ExecuteSQL(sql);
                    foreach (DataRow row in dt.Rows)
                    {
                        ids = ids + row["id"] + ",";
                    }

                    if (ids.Length > 0)
                    {
                        ids = ids.Substring(0, ids.Length - 1);
                    }

                    // The raw list is cached, which is an empty string when nothing is allowed;
                    // the sentinel is applied below on every call.
                    AppUtils.CurrentSession[name] = ids;
                }

            }

            if (string.IsNullOrEmpty(ids))
            {
                ids = defaultNoneID;
            }

            return ids;
        }



        public ulong GetAllowFirstId(BaseInfoType xtype)
        {
            ulong id = 0;
            string name = Enum.GetName(typeof(BaseInfoType), xtype);
            name += "AllowFirstId";

            if (AppUtils.CurrentSession[name] != null)
            {
                // The cast works because the value was stored as a ulong a few lines below.
                id = (ulong)AppUtils.CurrentSession[name];
            }
            else
            {
                string ids = GetAllowIds(xtype);

                // When nothing is allowed, the id stays 0 and nothing is cached under this key.
                if (ids != defaultNoneID)
                {
                    string[] arrId = ids.Split(',');
                    if (arrId.Length > 0)
                    {
                        id = ulong.Parse(arrId[0]);
                        AppUtils.CurrentSession[name] = id;
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// True when the user has at least one baseinfo_forbid row for this type; the result is
        /// cached in the session as a bool.
        /// </summary>
        public bool HaveLimitForbidden(BaseInfoType xtype)
        {           
            bool haveLimitForbid = false;
            string name = Enum.GetName(typeof(BaseInfoType), xtype);
            name += "HaveLimitForbid";

            if (AppUtils.CurrentSession[name] != null)
            {
                haveLimitForbid =Convert.ToBoolean(AppUtils.CurrentSession[name]);
            }
            else
            {
                using(DbHelper db=AppUtils.CreateDbHelper())
                {
                    string sql = @"SELECT * FROM baseinfo_forbid WHERE profileid = @profileId 
                             AND etypeid = @etypeId AND xtype = @type";

                    
                    db.AddParameter("@profileId", _profileId);
                    db.AddParameter("@etypeId", _userId);
                    db.AddParameter("@type", xtype);

                    haveLimitForbid = db.ExecuteSQL(sql).Rows.Count > 0;

                    AppUtils.CurrentSession[name] = haveLimitForbid;
                }                
            }

            return haveLimitForbid;
        }

        /// <summary>
        /// Scans the cached list and parses each entry. Example: allowIds "5,9" with xtypeid 9
        /// gives true, and the sentinel always gives false.
        /// </summary>
        public bool CheckLimit(BaseInfoType xtype, ulong xtypeid)
        {
            bool canAccess = false;

            string allowIds = GetAllowIds(xtype);

            if (allowIds != defaultNoneID)
            {

                string[] arrIds = allowIds.Split(',');
                foreach (string id in arrIds)
                {
                    if (ulong.Parse(id) == xtypeid)
                    {
                        canAccess = true;
                        break;
                    }
                }
            }
            return canAccess;
        }

        /// <summary>
        /// Any other enum value returns an empty string.
        /// </summary>
        public static string GetBaseInfoRelationTable(BaseInfoType xtype)
        {
            string table = string.Empty;
            switch (xtype)
            {
                case BaseInfoType.Stock:
                    table = "stock";
                    break;
                case BaseInfoType.Department:
                    table = "department";
                    break;
            }

            return table;
        }

        /// <summary>
        /// Only "0" maps to Stock; every other value, null included, maps to Department.
        /// </summary>
        public static BaseInfoType ConvertToBaseInfoType(string xtype)
        {
            BaseInfoType type = BaseInfoType.Stock;
            if (xtype == "0")
            {
                type = BaseInfoType.Stock;
            }
            else
            {
                type = BaseInfoType.Department;
            }
            return type;
        }

        public static string GetStockNameByID(string id)
        {
            string name = string.Empty;

            // Returns an empty name without querying for "0" or the sentinel; any other value must
            // parse as a ulong.
            if (id != "0" && id != " null ")
            {
                using (DbHelper db = AppUtils.CreateDbHelper())
                {
                    db.AddParameter("@id", ulong.Parse(id));
                    db.AddParameter("@profileId", AppUtils.GetProfileId());

                    string sql = @"SELECT fullname FROM `stock` WHERE id = @id and profileid = @profileId";

                    object val = db.ExecuteScalerSQL(sql);
                    if (val != null)
                    {
                        name = val.ToString();
                    }
                }
            }

            return name;
        }
    }
}

/*
 * Lets an administrator choose which lower-level base-info records a given user is barred from,
 * per profile and base-info type. The page's Initialize reads userid, xtype and fullname from the
 * request, and the helper puts a list of ForbidLimit entries into the page context. The list holds
 * each undeleted leaf record of the type's relation table, flagged when a matching baseinfo_forbid
 * row exists. SaveForbidList receives the edited list and checks the caller's rights. The helper
 * then reconciles the list against baseinfo_forbid in one transaction, inserting rows for newly
 * forbidden items and deleting rows for items cleared; a row is keyed by etypeid, xtype, xtypeid
 * and profileid.
 */
namespace Narnia.BaseInfo
{
    #region 空间引用
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;

    using Carpa.Web.Script;
    using Carpa.Web.Ajax;
    #endregion

    // 资料禁用权限
    public class ForbidLimit
    {
        public string id;       //下级Id
        public string name;     //下级名称
        /// <summary>
        /// Defaults to false, so a record with no forbid row reads as allowed; on save, true adds a
        /// row and false removes any existing one.
        /// </summary>
        public bool forbid = false;      //禁用
    }

    public class SetBaseInfoForbidPageHelper
    {
        /// <summary>
        /// These three values are fixed by the constructor and used as the etypeid, profileid and
        /// xtype keys by every query and insert below.
        /// </summary>
        private ulong _profileId = 0;
        private BaseInfoType _type = BaseInfoType.Stock;  // 仓库
        private string _userId = string.Empty;          // 权限管理者id

        // 限制类型仓库或店铺
        public SetBaseInfoForbidPageHelper(string userId, ulong profileId, BaseInfoType type)
        {
            _userId = userId;
            _profileId = profileId;
            _type = type;
        }

        public object GetBaseInfoLimitCollection()
        {
            // A null or empty table name means the type has no list of lower-level records, so the
            // page receives null and no query runs.
            string relationTable = BaseInfoLimitPower.GetBaseInfoRelationTable(_type);
            if (string.IsNullOrEmpty(relationTable))
            {
                return null;
            }

            // 得到禁用的下级资料列表
            string sql = "SELECT * FROM `baseinfo_forbid` WHERE \r\n                        etypeid = @etypeId AND xtype = @xtype AND profileid = @profileId";

            // Holds this user's forbid rows for the type and profile; it is kept in memory and
            // searched once per candidate record below.
            DataTable dt = null;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@etypeId", _userId);
                dbHelper.AddParameter("@xtype", (int)_type);
                dbHelper.AddParameter("@profileId", _profileId);
                dt = dbHelper.ExecuteSQL(sql);
            }
            // 得到下级资料列表
            sql = "SELECT id,fullname FROM `" + relationTable + "` WHERE profileid = @profileId AND sonnum = 0 AND typeId != '00000' AND deleted = 0 ";
            // Candidates are leaf records (sonnum = 0) of this profile that are not deleted,
            // excluding typeId '00000'.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileId", _profileId);
                DataTable allDt = dbHelper.ExecuteSQL(sql);
                
                ArrayList results = new ArrayList();
                ForbidLimit limit = null;
                foreach (System.Data.DataRow dr in allDt.Rows)
                {
                    limit = new ForbidLimit();
                    limit.name = dr["fullname"].ToString();
                    limit.id = dr["id"].ToString();
                    // For an id of A01 the filter is xtypeid='A01'; any matching forbid row marks
                    // the entry forbidden.
                    if (dt.Select(string.Format("xtypeid='{0}'", limit.id)).Length > 0)
                    {
                        limit.forbid = true;
                    }

                    results.Add(limit);
                }
                // Entries keep the row order returned by the candidate query.
                return results;
            }
        }

        /// <summary>
        /// 判断此用户的下级资料是否已被禁用
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="xtypeid"></param>
        /// <param name="profileid"></param>
        /// <param name="curID"></param>
        /// <returns></returns>
        public bool HasForbiddenBaseInfo(string userId, string xtypeid,ulong profileid,ref string curID)
        {
            bool result = false; 
            try
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                dbHelper.AddParameter("@etypeId", userId);
                dbHelper.AddParameter("@xtype", (int)_type);
                dbHelper.AddParameter("@xtypeId",xtypeid);
                dbHelper.AddParameter("@profileId", profileid);

                // Matching on all four keys finds at most the pair's existing row; its id is
                // handed back through curID so the caller can delete it by primary key, and curID
                // is left untouched when there is no match.
                string sql = "SELECT * FROM baseinfo_forbid WHERE \r\n                        etypeid = @etypeId AND xtype = @xtype AND \r\n                        xtypeid = @xtypeid AND profileid = @profileid";
                DataTable dt = dbHelper.ExecuteSQL(sql);
                result = dt.Rows.Count > 0;
                if (result)
                {
                    curID = dt.Rows[0]["id"].ToString();
                }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 保存资料权限
        /// </summary>
        /// <param name="forbidLimits"></param>
        /// <returns></returns>
        public bool SaveBaseInfoLimit(IList<ForbidLimit> forbidLimits)
        {
            bool result = false;
            try
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    // All inserts and deletes for the list share this transaction; if anything
                    // throws first, CommitTransaction is not reached and the exception reaches the
                    // caller.
                    dbHelper.BeginTransaction();
                    foreach (ForbidLimit limit in forbidLimits)
                    {
                        string curID = string.Empty;
                        // The lookup uses the helper's own user and profile, so every entry is
                        // checked against the same owner.
                        bool curHas = HasForbiddenBaseInfo(_userId, limit.id, _profileId,ref curID);
                        if (limit.forbid)
                        {
                            if (curHas)
                            {
                                // Already forbidden: inserting again would create a duplicate row
                                // for the same key.
                                continue;
                            }

                            HashObject obj = new HashObject();
                            // The type is stored as its integer value, the same form the lookups
                            // compare against.
                            obj["id"] = DbHelper.NewCuid();
                            obj["etypeid"] = this._userId;
                            obj["xtype"] = (int)this._type;
                            obj["xtypeid"] = limit.id;
                            obj["profileid"] = this._profileId;
                            dbHelper.Insert("baseinfo_forbid", obj);
                        }
                        else
                        {
                            // An entry cleared with no existing row needs no change.
                            if (curHas)
                            {
                                dbHelper.Delete("baseinfo_forbid", "id", curID);
                            }
                        }
                    }
                    dbHelper.CommitTransaction();
                    result = true;
                }
            }
            catch
            {
                throw;
            }
            return result;
        }
    }

    [NeedLogin]
    public class SetBaseInfoForbid : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // The request must carry userid and fullname; calling ToString on a missing value
            // throws.
            this.Context["userid"] = Request.Params["userid"];
            string userid = this.Context["userid"].ToString();
            
            this.Context["userid"] = userid;
            
            string type = base.Request.Params["xtype"];
            this.Context["xtype"] = type;

            BaseInfoType baseType = BaseInfoLimitPower.ConvertToBaseInfoType(type);

            this.Context["pagecaption"] = string.Format("用户【{0}】的仓库权限控制", Request.Params["fullname"].ToString());
            // The datasource is null when the type has no relation table.
            this.Context["datasource"] = new SetBaseInfoForbidPageHelper(userid, AppUtils.GetProfileId(), baseType).GetBaseInfoLimitCollection();
        }

        /// <summary>
        /// 保存资料权限
        /// </summary>
        /// <param name="xtype"></param>
        /// <param name="userId"></param>
        /// <param name="forbidLimits"></param>
        /// <returns></returns>
        [WebMethod]
        public bool SaveForbidList(string xtype, string userId,IList<ForbidLimit> forbidLimits)
        {
            // Both checks run before any database write is attempted.
            AppUtils.CheckLoginUserIsAdmin();
            AppUtils.CheckProfileCanModify();
            BaseInfoType baseType = BaseInfoLimitPower.ConvertToBaseInfoType(xtype);
            return new SetBaseInfoForbidPageHelper(userId, AppUtils.GetProfileId(), baseType).SaveBaseInfoLimit(forbidLimits);
        }
    }
}

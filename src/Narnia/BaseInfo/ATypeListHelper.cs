/*
 * Validates, lists and soft-deletes rows of the AType table for a profile. QueryATypeList returns
 * the undeleted children of one parent in rowindex order. CheckCanBeClassed and DeleteAType share
 * the same guards: DeleteATypeCheck on the row itself, then probes of tables that may reference
 * it, each throwing an Exception whose message ends with the passed action word. DeleteAType then
 * marks the row deleted, decrements the parent's sonnum and strips the row from kind "A" groups.
 * Every query adds its parameters to dbHelper just before it runs.
 */
using System;
using System.Data;
using System.Linq;
using Carpa.Web.Script;
using Carpa.Web;

namespace Narnia.BaseInfo {
    public class ATypeListHelper {
        private DbHelper dbHelper;
        /// <summary>
        /// Used only by QueryATypeList; the check and delete methods take the profile from
        /// AppUtils.GetProfileId() instead.
        /// </summary>
        private UInt64 profileId;

        public ATypeListHelper(DbHelper dbHelper, UInt64 profileId) {
            this.dbHelper = dbHelper;
            this.profileId = profileId;
        }

        /// <summary>
        /// Throws on the first blocking reason and returns normally when none applies; the eshop
        /// probe matches on the shopATypeId column rather than atypeid.
        /// </summary>
        public void CheckCanBeClassed(UInt64 id) {
            DeleteATypeCheck(id, "分类");
            DeleteATypeCheckRef(id, "dlya", "分类");
            DeleteATypeCheckRef(id, "bakdly", "分类");
            DeleteATypeCheckRef(id, "bakdlyorder", "分类");
            DeleteATypeCheckRef(id, "dlybuy", "分类");
            DeleteATypeCheckRef(id, "dlyother", "分类");
            DeleteATypeCheckRef(id, "dlysale", "分类");
            DeleteATypeCheckRef(id, "eshop", "shopATypeId", "分类");
        }

        public DataTable QueryATypeList(ATypeListParams queryParams) {
            string sql = " select * from AType where deleted=0  and parid = @parId and profileid=@profileid order by rowindex";
            // A parid of 0 is replaced with the root id, and the replacement is written back into
            // the caller's queryParams object.
            if (queryParams.parid == 0) {
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "atype");
            }
            dbHelper.AddParameter("@parId", queryParams.parid);
            dbHelper.AddParameter("@profileid", profileId);
            return dbHelper.ExecuteSQL(sql);
        }

        /// <summary>
        /// Shorthand for tables whose reference column is named atypeid.
        /// </summary>
        private void DeleteATypeCheckRef(UInt64 id, string tableName, string ActionName) {
            DeleteATypeCheckRef(id, tableName, "atypeid", ActionName);
        }
        private void DeleteATypeCheckRef(UInt64 id, string tableName, string atypeIdName, string ActionName) {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Table and column names are formatted into the SQL text while only the id and profile
            // are bound, so with limit 1 the row count is 0 or 1.
            DataTable result = dbHelper.ExecuteSQL(string.Format("select * from {0} where {1}=@id and profileid=@profileid limit 1", tableName, atypeIdName));
            if (result.Rows.Count == 1) {
                throw new Exception("此记录还有相关数据，不能" + ActionName + "！");
            }
        }
        private void DeleteATypeCheckBaseInfoRef(UInt64 id, string tableName, string atypeIdName, string ActionName) {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Unlike DeleteATypeCheckRef, this adds deleted=0, so referencing rows that are
            // already soft-deleted do not block the action.
            DataTable result = dbHelper.ExecuteSQL(string.Format("select * from {0} where {1}=@id and profileid=@profileid and deleted=0 limit 1", tableName, atypeIdName));
            if (result.Rows.Count == 1) {
                throw new Exception("此记录还有相关数据，不能" + ActionName + "！");
            }
        }

        private void DeleteATypeCheck(UInt64 id, string ActionName) {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // ifnull turns a null total00 into 0, so a missing opening balance passes the total00
            // check.
            IHashObject result = dbHelper.SelectFirstRow("select ifnull(total00,0) total00, sysrow, sonnum from AType where id=@id and profileid=@profileid and deleted=0");
            // A null row means the id is absent, deleted, or belongs to another profile.
            AppUtils.CheckError(result == null, "操作失败，当前记录已经被删除，请刷新数据后再操作！");
            Int32 sonNum = result.GetValue<Int32>("sonnum");
            // Checks run in order: child count, then opening balance, then system row; the first
            // that fails decides the message.
            if (sonNum > 0) {
                throw new Exception("此记录为一个类信息，不能" + ActionName + "！");
            }
            Decimal total00 = result.GetValue<Decimal>("total00");
            if (total00 != 0) {
                throw new Exception("此记录有期初账务信息，不能" + ActionName + "！");
            }
            bool sysrow = result.GetValue<bool>("sysrow");
            if (sysrow) {
                throw new Exception("此记录为系统内置，不能" + ActionName + "！");
            }
        }

        public void DeleteAType(UInt64 id, string typeId) {
            AppUtils.CheckProfileCanModify(dbHelper);
            DeleteATypeCheck(id, "删除");
            DeleteATypeCheckRef(id, "dlya", "删除");
            DeleteATypeCheckRef(id, "bakdly", "删除");
            // The eshop probe ignores soft-deleted shops, whereas CheckCanBeClassed counts them.
            DeleteATypeCheckBaseInfoRef(id, "eshop", "shopATypeId", "删除");
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Soft delete: the row stays in the table with deleted=1, which the queries here
            // filter out.
            dbHelper.ExecuteNonQuerySQL("update AType set deleted=1 where id=@id and profileid=@profileid");
            dbHelper.AddParameter("@partypeid", AppUtils.GetParTypeId(typeId));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The parent is located by the type id that AppUtils.GetParTypeId derives from typeId,
            // not by the row's id.
            dbHelper.ExecuteNonQuerySQL("update AType set sonnum=sonnum-1 where typeid=@partypeid and profileid=@profileid");

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            //删除群组中指定的类
            IHashObjectList mainList = dbHelper.Select("select distinct main.kind,main.id from groupmain main inner join groupdetail detail on main.id=detail.groupid and main.profileid=@profileid and detail.profileid=@profileid and detail.typeid=@id") ;
            foreach (IHashObject row in mainList) {
                // Only groups of kind "A" lose their detail rows; groups of other kinds that list
                // this id keep them.
                if (row["kind"].ToString().Equals("A")) {
                    // Parameters are added again for each row before the delete runs.
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@id", id);
                    dbHelper.AddParameter("@groupid", row["id"]);
                    dbHelper.ExecuteNonQuerySQL("delete from groupdetail where typeid=@id and profileid=@profileid and groupid =@groupid");
                }
            }
        }
    }
}

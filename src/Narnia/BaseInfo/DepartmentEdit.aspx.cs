/*
 * Serves the department add and edit screen and the Insert and Modify web methods behind it.
 * Initialize checks the view right, treats a missing Mode as Add, and in Add mode keeps the parent
 * id and parent type id in page state for the later Insert call. Each web method checks its own
 * right, opens a transaction, delegates to DepartmentEditHelper and either commits or rolls back
 * and rethrows. The helper's Insert locks the parent row, derives the new level, type id and row
 * index, shifts later siblings, inserts the row and bumps the parent's child counters. Every SQL
 * statement here gets its parameters added just before it runs.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Top4Net;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class DepartmentEdit : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.ViewOrExecute);
            base.Initialize();
            string mode = this.Request.QueryString["Mode"];
            if (string.IsNullOrEmpty(mode))
            {
                mode = "Add";
            }
            if (mode == "Add")
            {
                // Page state keeps these values across calls; Insert reads them back, so it
                // depends on the page having been opened in Add mode.
                this["ParId"] = DbHelper.ParseCuid(this.Request.QueryString["ParId"]);
                this["ParTypeId"] = this.Request.QueryString["ParTypeId"];
            }

            this.Context["mode"] = mode;
        }

        [WebMethod]
        public string Insert(HashObject department, string selectedTypeId)
        {
            bool result = UserLimitPower.GetLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.InsertOrCopy);
            if (!result)
                throw new Exception("您没有新增的权限！");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    DepartmentEditHelper helper = new DepartmentEditHelper(dbHelper);
                    // The casts need ParId as a ulong and ParTypeId as a string, as stored by
                    // Initialize in Add mode.
                    string typeId = helper.Insert(department, selectedTypeId, (ulong)this["ParId"], (string)this["ParTypeId"]);
                    dbHelper.CommitTransaction();
                    return typeId;
                }
                catch
                {
                    // Rolling back before rethrowing undoes a partly done insert, such as shifted
                    // row indexes, and the caller still gets the original exception.
                    dbHelper.RollbackTransaction();
                    throw;
                }

            }
        }

        [WebMethod]
        public void Modify(HashObject department)
        {
            bool result = UserLimitPower.GetLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.ModifyOrDelete);
            if (!result)
                throw new Exception("您没有修改的权限！");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    DepartmentEditHelper helper = new DepartmentEditHelper(dbHelper);
                    helper.Modify(department);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }

    public class DepartmentEditHelper
    {
        DbHelper dbHelper;
        public DepartmentEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// The parent is looked up by id when parId is nonzero and by parTypeId otherwise. Its row
        /// is read with FOR UPDATE so that, inside the caller's transaction, concurrent inserts
        /// under the same parent wait on it and do not reuse a soncount.
        /// </summary>
        public string Insert(HashObject department, string selectedTypeId, ulong parId, string parTypeId)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            this.CheckSepartmnetName(0, (string)department["fullname"]);
            AreaEditHelper.CheckUsercode(this.dbHelper, 0, (string)department["usercode"], "department");
            DataTable dt;
            if (parId != 0)
            {
                dbHelper.AddParameter("@id", parId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dt = dbHelper.ExecuteSQL(@"select id,soncount, leveal from department where profileid=@profileid and 
                        id=@id and deleted=0 for update");
            }
            else
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", parTypeId);
                dt = dbHelper.ExecuteSQL(@"select id,soncount, leveal from department where profileid=@profileid and 
                        typeid=@typeid and deleted=0 for update");
            }
            AppUtils.CheckError(dt.Rows.Count == 0, "不能添加部门，父类已经被删除，请刷新数据后再操作！");
            // parId is replaced with the id read from the row, so the later shift and counter
            // updates use the real parent id even when the parent was found by type id.
            parId = (ulong)dt.Rows[0]["id"];
            short leveal = (short)dt.Rows[0]["leveal"];
            leveal++;
            // Depth is capped at 5: a parent at level 5 would give a child at level 6, which is
            // rejected.
            if (leveal > 5)
            {
                throw new Exception("已达到最大分层数，不能继续分层！");
            }
            int sonCount;
            sonCount = (int)dt.Rows[0]["soncount"];
            sonCount++;
            // The child number is padded to five digits and appended to the parent's type id. For
            // example, soncount 3 gives "00004", so parent "00002" yields "0000200004". A parent
            // of "00000" is treated as the root and gets no prefix, giving "00004".
            string typeId = sonCount.ToString("00000");
            if (parTypeId != "00000")
            {
                typeId = parTypeId + typeId;
            }
            department["id"] = DbHelper.NewCuid();
            department["typeid"] = typeId;
            department["leveal"] = leveal;
            department["partypeid"] = parTypeId;
            department["parid"] = parId;
            department["sonnum"] = 0;
            department["soncount"] = 0;
            department["deleted"] = 0;
            department["profileid"] = AppUtils.GetProfileId();
            // By default the new row goes after the existing children: soncount 3 gives toRowIndex
            // 3 and rowindex 4. With a selected row at rowindex 7, the new row gets 8.
            int toRowIndex = sonCount - 1;
            if (!string.IsNullOrEmpty(selectedTypeId))
            {
                dbHelper.AddParameter("@typeid", selectedTypeId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                toRowIndex = dbHelper.ExecuteIntSQL(@"select rowindex
                      from department 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");
            }
            department["rowindex"] = toRowIndex + 1;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@rowindex", toRowIndex);
            dbHelper.AddParameter("@parid", parId);
            // Siblings under the same parent with a row index above the insertion point move down
            // by one to free the slot taken by the new row.
            dbHelper.ExecuteNonQuerySQL(@"update department set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");
            // Only these columns are written; any other keys in the hash are ignored.
            string[] keys = { "id", "typeid", "partypeid", "fullname", "name", "usercode", "sonnum", "soncount", "deleted", "comment", "leveal", "parid", "profileid", "namepy", "rowindex" };
            this.dbHelper.Insert("department", keys, department);
            this.dbHelper.AddParameter("@id", parId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Both counters rise by one; soncount feeds the next type id number.
            this.dbHelper.ExecuteNonQuerySQL(" update department set sonnum=sonnum+1, soncount=soncount+1 where id=@id and profileid=@profileid");
            return typeId;
        }

        public void Modify(HashObject department)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            // The record's own id is passed so it does not clash with itself in the duplicate name
            // and code checks.
            this.CheckSepartmnetName(DbHelper.ParseCuid((string)department["id"]), (string)department["fullname"]);
            AreaEditHelper.CheckUsercode(this.dbHelper, DbHelper.ParseCuid((string)department["id"]), (string)department["usercode"], "department");
            // Only these fields are updated, so the type id, parent, level and row index stay as
            // they are.
            string[] keys = { "id", "fullname", "name", "usercode", "comment", "namepy" };
            this.dbHelper.Update("department", keys, department);
        }

        /// <summary>
        /// Throws if another department in the profile has the same full name and deleted is not 1.
        /// Insert passes id 0, so any match counts.
        /// </summary>
        private void CheckSepartmnetName(ulong id, string fullname)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@fullname", fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var dt =
                this.dbHelper.ExecuteSQL(
                    "select id from department where id<>@id  and profileid=@profileid and fullname=@fullname and deleted<>1 limit 1");
            if (dt.Rows.Count == 1)
            {
                throw new Exception("部门全名不能重复！");
            }
        }
    }
}

/*
 * Holds department list operations over one shared DbHelper; each method adds its parameters right
 * before the statement that uses them. DoQuery lists the children of a parent, using the root when
 * parid is 0, ordered by rowindex. Delete first checks that the profile may be modified. CheckId
 * then locks and reads the row, a department with children is refused, and DepartmentUsed throws
 * when other tables reference the id. After that the row is soft-deleted, its baseinfo_forbid
 * entries with xtype 1 are removed, and the parent's sonnum is decremented. CheckCanBeClassed
 * repeats the refusal checks without deleting.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.BaseInfo
{
    public class DepartmentListHelper 
    {
        private DbHelper dbHelper;

        public DepartmentListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        
        public DataTable DoQuery(DepartmentListParams queryParams) 
        {
            string sql = "select * from department where deleted=0  and parid = @parId and profileid=@profileid order by rowindex";
            // A parid of 0 is replaced by the root id, and the change is written back into the
            // caller's queryParams.
            if (queryParams.parid == 0) queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "department");
            dbHelper.AddParameter("@parId", queryParams.parid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL(sql);
        }

        private void DepartmentUsed(ulong id)
        {
            // An id of 0 skips the usage check entirely.
            if (id == 0) return;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
			// Each part probes one table for at most one row, and UNION merges them, so any
			// reference anywhere yields a row. Employees count only when they are not deleted.
			string sql = "select   1 from dlybuy    where deptid = @id and profileid=@profileid limit 1 ";
			sql+=" union select 1 from dlyother  where deptid = @id and profileid=@profileid limit 1 ";
			sql+=" union select 1 from dlysale      where deptid = @id and profileid=@profileid limit 1 ";
            sql += " union select 1 from bakdly    where deptid = @id and profileid=@profileid limit 1 ";
            sql += " union select 1 from dlyndx    where deptid = @id and profileid=@profileid limit 1 ";
            sql += " union select 1 from dlya   where deptid = @id and profileid=@profileid limit 1 ";
            sql += " union select 1 from employee where deptid=@id and deleted=0 and profileid=@profileid limit 1";

            DataTable data = dbHelper.ExecuteSQL(sql);
            if (data.Rows.Count >= 1) throw new Exception("此记录还有相关数据，不能删除！");
        }

        public HashObject CheckId(ulong id)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // FOR UPDATE takes a row lock when run inside a transaction. A missing or already
            // deleted row is reported through CheckError.
            DataTable dt = dbHelper.ExecuteSQL("select parid,sonnum from department where id=@id and profileid=@profileid and deleted=0 for update ");
            AppUtils.CheckError(dt.Rows.Count == 0, "该部门已经被删除，不能重复删除，请刷新数据后再操作！");
            int sonNum = int.Parse(dt.Rows[0]["sonnum"].ToString());
            ulong parid = ulong.Parse(dt.Rows[0]["parid"].ToString());
            HashObject ho = new HashObject();
            ho["sonnum"] = sonNum;
            ho["parid"] = parid;
            return ho;
        }
        internal void Delete(ulong id, string typeId)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            HashObject ho = CheckId(id);
            // A sonnum above 0 means the department still has child departments.
            if (int.Parse(ho["sonnum"].ToString()) > 0) throw new Exception("此记录为一个类信息，不能删除！");
            DepartmentUsed(id);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The department is flagged as deleted rather than removed, and its forbid entries are
            // cleared.
            dbHelper.ExecuteNonQuerySQL(
            @"
               update department set deleted=1 where id=@id and profileid=@profileid;
               DELETE FROM `baseinfo_forbid` WHERE  xtype = 1 AND xtypeid = @id AND profileid = @profileid");
            dbHelper.AddParameter("@parid", ho["parid"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The parid was read by CheckId before the update, so the parent's child count stays
            // in step with the soft delete.
            dbHelper.ExecuteNonQuerySQL("update department set sonnum=sonnum-1 where id=@parid and profileid=@profileid");
        }

        public void SaveOrders(int startRowIndex, ulong[] ids)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            // Row indexes continue from startRowIndex: with 10 and three ids, they get 11, 12 and
            // 13, one UPDATE each.
            for (var i = 0; i < ids.Length; ++i)
            {
                dbHelper.AddParameter("@rowIndex", startRowIndex + i + 1);
                dbHelper.AddParameter("@id", ids[i]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                string sql = "UPDATE department SET RowIndex = @rowIndex WHERE id = @id and profileid=@profileid";
                dbHelper.ExecuteNonQuerySQL(sql);
            }
        }

        /// <summary>
        /// Runs the same checks as Delete without CheckProfileCanModify, so its exceptions still
        /// use the deletion messages.
        /// </summary>
        internal void CheckCanBeClassed(ulong id)
        {
            HashObject ho = CheckId(id);
            if (int.Parse(ho["sonnum"].ToString()) > 0) throw new Exception("此记录为一个类信息，不能删除！");
            DepartmentUsed(id);
        }
    }
}

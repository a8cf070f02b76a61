/*
 * Runs the area queries and changes for the area list, each filtered to the current profile and
 * all sent through one shared DbHelper. Delete locks the row through CheckId and refuses if the
 * area has children or is referenced by a live btype row. Otherwise it soft-deletes the row and
 * decrements its parent's child count. CheckCanBeClassed runs the same checks on their own.
 */
using System;
using System.Data;
using System.Data.Common;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    public class AreaListHelper
    {
        private DbHelper dbHelper;

        public AreaListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(AreaListParams queryParams)
        {
            string strSQL = "select * from areatype where deleted=0  and parid = @parId and profileid=@profileid order by rowindex";
            // A parid of 0 is replaced by the root id and stored back into the parameters, so
            // later queries with the same object skip the lookup.
            if (queryParams.parid == 0)
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "areatype");
            dbHelper.AddParameter("@parId", queryParams.parid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL(strSQL);
        }
        private void DeleteCheckRef(ulong id, string tableName)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The table name is formatted into the SQL. A single non-deleted row with this
            // areatypeid is enough to block the delete.
            DataTable data = dbHelper.ExecuteSQL(string.Format("select * from {0} where  profileid=@profileid and areatypeid=@id and deleted=0 limit 1", tableName));
            if (data.Rows.Count == 1)  throw new Exception("此记录还有相关数据，不能删除！");

        }
        public HashObject CheckId(ulong id)
        {
            //锁定表，防止在操作过程中指标上下级关系被破坏造成数据混乱
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // for update keeps the row locked for the rest of the caller's transaction, so the
            // sonnum and parid read here stay valid for the updates that use them.
            DataTable data = dbHelper.ExecuteSQL("select parid,sonnum from areatype where id=@id and profileid=@profileid and deleted=0 for update ");
            AppUtils.CheckError(data.Rows.Count == 0, "该地区已经被删除，不能重复删除，请刷新数据后再操作！");

            int sonNum = int.Parse(data.Rows[0]["sonnum"].ToString());
            ulong parId = ulong.Parse(data.Rows[0]["parid"].ToString());
            HashObject results = new HashObject();
            results["sonnum"] = sonNum;
            results["parid"] = parId;
            return results;
        }
        internal void Delete(ulong id,string typeId)
        {
            AppUtils.CheckProfileCanModify(dbHelper);

            HashObject ids = CheckId(id);
            // sonnum counts children, and an area with any children cannot be deleted.
            if (int.Parse(ids["sonnum"].ToString()) > 0)
            {
                throw new Exception("此记录为一个类信息，不能删除！");
            }
            DeleteCheckRef(id, "btype");
            //删除该地区
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Rows are marked deleted rather than removed, which is why every query here filters
            // on deleted=0.
            dbHelper.ExecuteNonQuerySQL("update areatype set deleted=1 where id=@id and profileid=@profileid");

            dbHelper.AddParameter("@parid", ids["parid"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Keeps the parent's sonnum in step with its remaining children.
            dbHelper.ExecuteNonQuerySQL("update areatype set sonnum=sonnum-1 where id=@parid and profileid=@profileid");

        }
        public void SaveOrders(int startRowIndex, ulong[] ids)
        {
            AppUtils.CheckProfileCanModify(dbHelper);

            for (int i = 0; i < ids.Length; i++)
            {
                
                // Indexes start one past startRowIndex. With startRowIndex 20 and ids [7, 9], id 7
                // gets 21 and id 9 gets 22.
                dbHelper.AddParameter("@rowIndex", startRowIndex + i + 1);
                dbHelper.AddParameter("@id", ids[i]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

                dbHelper.ExecuteNonQuerySQL("UPDATE areatype SET RowIndex = @rowIndex WHERE id = @id and profileid=@profileid");
            }

        }
        internal void CheckCanBeClassed(ulong id)
        {
            HashObject ids = CheckId(id);
            if (int.Parse(ids["sonnum"].ToString()) > 0)
            {
                throw new Exception("此记录为一个类信息，不能删除！");
            }

            DeleteCheckRef(id, "btype");

        }

    }
}

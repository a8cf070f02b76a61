/*
 * Lists the values of one product property and supports in-place edits, deletion and reordering.
 * The page builds a pager data source for the requested propid, whose DoQuery runs the helper's
 * query ordered by RowIndex. Deletion is refused when any product links to the value, and
 * otherwise removes both the database row and the cached grid row. SaveOrders writes consecutive
 * row indexes inside a transaction, then invalidates the pager cache so the next fetch shows the
 * new order.
 */
using System;
using System.Data;
using Top4Net;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.BaseInfo2
{
    [NeedLogin]
    public class PTypePropValueList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            // int.Parse throws when propid is missing or not numeric.
            int propid = int.Parse(this.Request["propid"]);
            this.Context["title"] = this.Request["title"];
            this.Context["dataSource"] = new PTypePropValueListPagerSource(AppUtils.ConnectionString, propid);


        }

        [WebMethod]
        public void ModifyRowData(string pagerId, HashObject data)
        {
            // Changes only the pager's cached row matched on id; this method issues no SQL.
            this.ModifyRowInPagerDataSourceCache(pagerId, "id", data);
        }

        [WebMethod]
        public void DeleteProp(string pagerId, ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@id", id);
                    // Counts product links to this value through ptype_ptypepropvalues.value; any
                    // nonzero count blocks the delete.
                    string sql = "SELECT count(*) FROM ptype_propvalue p JOIN ptype_ptypepropvalues v ON p.id = v.value WHERE p.profileid = @profileid AND p.id = @id";
                    int opcount = Convert.ToInt16(dbHelper.ExecuteFirstRowSQL(sql)[0]);
                    if (opcount > 0)
                    {
                        throw new Exception("此属性已经被商品使用，不能删除！");
                    }
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@id", id);
                    dbHelper.ExecuteNonQuerySQL("DELETE FROM ptype_propvalue WHERE profileid = @profileid AND id = @id");


                    // Removing the cached row keeps the grid in step with the delete without
                    // querying again.
                    this.DeleteRowInPagerDataSourceCache(pagerId, "id", id);
                }
                catch
                {
                    throw;
                }
            }
        }

        [WebMethod]
        public void SaveOrders(string pagerId, int startRowIndex, ulong[] ids)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    PTypePropValueListHelper helper = new PTypePropValueListHelper(dbHelper);
                    helper.SaveOrders(startRowIndex, ids);
                    dbHelper.CommitTransaction();
                    // The cache is invalidated only after the commit, so the next load reads the
                    // committed order.
                    this.InvalidatePagerDataSourceCache(pagerId);
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }

    [Serializable]
    public class PTypePropValueListPagerSource : DbPagerDataSource
    {
        /// <summary>
        /// Property whose values this source lists.
        /// </summary>
        private int propid;
        public PTypePropValueListPagerSource(string connectionString, int propid)
            : base(connectionString)
        {
            this.propid = propid;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            PTypePropValueListHelper helper = new PTypePropValueListHelper(dbHelper);
            return helper.QueryPTypePropValueList(propid);
        }
    }

    public class PTypePropValueListHelper
    {
        DbHelper dbHelper;
        public PTypePropValueListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public DataTable QueryPTypePropValueList(int propid)
        {
            // Rows are ordered by RowIndex, so the order saved by SaveOrders is applied.
            string sql = "select id,name,barcode,remark from ptype_propvalue where profileid=@profileid and propid=@propid order by RowIndex";
            dbHelper.AddParameter("@propid", propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL(sql);
        }

        /// <summary>
        /// The ids come in display order and receive row indexes startRowIndex+1 onward. For
        /// example, start 20 with ids a, b, c gives 21, 22 and 23. Rows not in the array keep their
        /// old index, and an empty array writes nothing after the profile check.
        /// </summary>
        public void SaveOrders(int startRowIndex, ulong[] ids)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            for (int i = 0; i < ids.Length; i++)
            {
                dbHelper.AddParameter("@rowIndex", startRowIndex + i + 1);
                dbHelper.AddParameter("@id", ids[i]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(@"UPDATE ptype_propvalue SET RowIndex = @rowIndex WHERE id = @id AND profileid = @profileid");
            }
        }
    }
}

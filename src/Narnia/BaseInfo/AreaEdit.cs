/*
 * Adds and edits area records in the areatype table, a tree of at most five levels scoped by
 * profile. The page's web methods check the login user's permission, open a transaction and hand
 * the work to AreaEditHelper, committing on success and rolling back and rethrowing on any
 * exception. Initialize keeps the parent id and parent type id from the query string in page state
 * for Insert to read later. The helper adds parameters to the shared DbHelper just before each
 * query that uses them.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo
{
	[NeedLogin()]
    public class AreaEdit : Page
    {
		public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.AreaBaseInfo, LimitAction.ViewOrExecute);

			base.Initialize();
			string mode = Request.QueryString["Mode"];
			if (string.IsNullOrEmpty(mode))
			{
				// A missing Mode counts as Add, so only the add path reads the parent keys.
				mode = "Add";
			}
			if (mode == "Add")
			{
				// Insert casts these back to ulong and string, so the values stored here must have
				// those types.
				this["ParId"] = DbHelper.ParseCuid(Request.QueryString["ParId"]);
				this["ParTypeId"] = Request.QueryString["ParTypeId"];
			}
			Context["mode"] = mode;
        }

		#region insert
		[WebMethod()]
		public string Insert(HashObject areatype, string selectedTypeId)
		{
            bool newPower = UserLimitPower.GetLoginUserPower(LimitName.AreaBaseInfo, LimitAction.InsertOrCopy);
            if (!newPower) { throw new Exception("您没有新增权限！"); }


			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				dbHelper.BeginTransaction();
				try
				{
					AppUtils.CheckProfileCanModify(dbHelper);
					AreaEditHelper editHelper = new AreaEditHelper(dbHelper);
					// The parent keys come from the page state set in Initialize, not from the
					// client call.
					string typeId = editHelper.Insert(areatype, selectedTypeId, (ulong)this["ParId"], (string)this["ParTypeId"]);
					dbHelper.CommitTransaction();

					return typeId;
				}
				catch
				{
					dbHelper.RollbackTransaction();
					throw;
				}
			}
		}
		#endregion

		#region Modify

		[WebMethod()]
		public void Modify(HashObject areatype)
		{
            bool modPower = UserLimitPower.GetLoginUserPower(LimitName.AreaBaseInfo, LimitAction.ModifyOrDelete);
            if (!modPower) { throw new Exception("您没有修改权限！"); }

			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				dbHelper.BeginTransaction();
				try
				{
					AppUtils.CheckProfileCanModify(dbHelper);
					AreaEditHelper editHelper = new AreaEditHelper(dbHelper);
					editHelper.Modify(areatype);
					dbHelper.CommitTransaction();
				}
				catch
				{
					dbHelper.RollbackTransaction();
					throw;
				}
			}
		}

		#endregion

    }

	public class AreaEditHelper
	{
		/// <summary>
		/// Supplied by the caller, which also owns the transaction and disposal.
		/// </summary>
		private DbHelper dbHelper;

		public AreaEditHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}
		#region Owned Method

		/// <summary>
		/// The new typeid is the parent's typeid followed by the parent's next five-digit son
		/// number, e.g. parent "00001" with soncount 2 gives "0000100003", while a top-level parent
		/// "00000" gives just "00003".
		/// </summary>
		public string Insert(HashObject areatype, string selectedTypeId, ulong parId, string parTypeId)
		{
			AppUtils.CheckProfileCanModify(dbHelper);
			//检查地区名称规则
			CheckSepartmnetName(0, (string)areatype["fullname"]);

			//检查地区编码
			CheckUsercode(dbHelper, 0, (string)areatype["usercode"], "areatype");

            DataTable dataTable;
            // The parent is found by id when one is given, otherwise by typeid; "for update" locks
            // its row for the rest of the transaction, so concurrent inserts under it wait before
            // reading soncount.
            if (parId != 0)
            {
                dbHelper.AddParameter("@id", parId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dataTable = dbHelper.ExecuteSQL("select id,soncount, leveal from areatype where id=@id and profileid=@profileid and deleted=0 for update");
            }
            else
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", parTypeId);
                dataTable = dbHelper.ExecuteSQL("select id,soncount, leveal from areatype where profileid=@profileid and typeid=@typeid and deleted=0 for update");
            }

			AppUtils.CheckError(dataTable.Rows.Count == 0, "不能添加地区，父类已经被删除，请刷新数据后再操作！");

			parId = (ulong)dataTable.Rows[0]["id"];
			short leveal = (short)dataTable.Rows[0]["leveal"];
			// A parent at level 5 would yield level 6, which is refused, so the tree never exceeds
			// five levels.
			leveal++;
			if (leveal > 5)
			{
				throw new Exception("已达到最大分层数，不能继续分层！");
			}
			int soncount = (int)dataTable.Rows[0]["soncount"];
			soncount++;
			string typeId = soncount.ToString("00000");
			if (parTypeId != "00000")
			{
				typeId = parTypeId + typeId;
			}

			areatype["id"] = DbHelper.NewCuid();
			areatype["typeid"] = typeId;
			areatype["leveal"] = leveal;
			areatype["partypeid"] = parTypeId;
			areatype["parid"] = parId;
			areatype["sonnum"] = 0;
			areatype["soncount"] = 0;
			areatype["deleted"] = 0;
			areatype["profileid"] = AppUtils.GetProfileId();

			// With no selected sibling the position defaults to soncount - 1, so the new row's
			// rowindex equals its son number.
			int selectedRowIndex = soncount - 1;

			//如果选择了已经存在的地区，则以选择的为基础，在其之后添加该地区，并重新计算之后的地区的RowIndex
			if (!string.IsNullOrEmpty(selectedTypeId))
			{
                dbHelper.AddParameter("@typeid", selectedTypeId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                selectedRowIndex = dbHelper.ExecuteIntSQL(@"select rowindex
                      from areatype 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");
			}

			areatype["rowindex"] = selectedRowIndex + 1;

			//重新计算比该节点RowIndex大的行。加1操作
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Siblings under the same parent that sit after the chosen position move down by one,
            // e.g. selected rowindex 2 turns rows 3 and 4 into 4 and 5, and the new row takes 3.
            dbHelper.AddParameter("@rowindex", selectedRowIndex);
            dbHelper.AddParameter("@parid", parId);
            dbHelper.ExecuteNonQuerySQL(@"update areatype set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");

			string[] columns =
                new string[] { 
				"id", "typeid", "partypeid", "fullname", "name", "usercode", "sonnum", "soncount", "deleted"
                , "comment", "leveal", "parid", "profileid", "namepy", "rowindex" };
			dbHelper.Insert("areatype", columns, areatype);

            dbHelper.AddParameter("@id", parId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The parent's counters are raised only after the child row is in place.
            dbHelper.ExecuteNonQuerySQL(@" update areatype set sonnum=sonnum+1, soncount=soncount+1 where id=@id and profileid=@profileid");
			return typeId;
		}


		/// <summary>
		/// Locks the row, checks that the full name and user code stay unique apart from the row
		/// itself, then updates only the editable text columns; typeid, level, parent and rowindex
		/// keep their values.
		/// </summary>
		public void Modify(HashObject areatype )
		{
			AppUtils.CheckProfileCanModify(dbHelper);

			dbHelper.AddParameter("@id", DbHelper.ParseCuid((string)areatype["id"]));
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			DataTable dataTable = dbHelper.ExecuteSQL("select id from areatype where id=@id and profileid=@profileid for update");
			AppUtils.CheckError(dataTable.Rows.Count == 0, "地区不存在，请刷新数据后再操作！");
			//检查地区名称规则
			CheckSepartmnetName(DbHelper.ParseCuid((string)areatype["id"]), (string)areatype["fullname"]);

			//检查地区编码
            CheckUsercode(dbHelper, DbHelper.ParseCuid((string)areatype["id"]), (string)areatype["usercode"], "areatype");

			string[] columns = 
                new string[] { 
						"id", "fullname", "name", "usercode", "comment", "namepy" };
			dbHelper.Update("areatype", columns, areatype);
		}

		//检查地区全名，不能重复
		private void CheckSepartmnetName(ulong id, string fullname)
		{
            // Insert passes 0 as id; Modify passes the record's own id so the record is not
            // counted as a duplicate of itself. Rows with deleted=1 are ignored.
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@fullname", fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dataTable = dbHelper.ExecuteSQL("select id from areatype where id<>@id  and profileid=@profileid and fullname=@fullname and deleted<>1 limit 1");
			if (dataTable.Rows.Count == 1)
			{
				throw new Exception("地区全名不能重复！");
			}
		}

		public static void CheckUsercode(DbHelper dbHelper, ulong id, string usercode, string tableName)
        {
            // The table name is formatted into the SQL while the values travel as parameters, so
            // other tables can reuse this check with the caller's DbHelper.
            string sql = string.Format("select 1 from {0} where id<>@id and profileid=@profileid and usercode=@usercode and deleted<>1 limit 1", tableName);
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@usercode", usercode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dataTable = dbHelper.ExecuteSQL(sql);
            // With "limit 1" the query returns at most one row, so a count of 1 means some other
            // record already uses the code.
            if (dataTable.Rows.Count == 1)
            {
                throw new Exception("编号不能重复，请修改！");
            }
        }
		#endregion
	}
}

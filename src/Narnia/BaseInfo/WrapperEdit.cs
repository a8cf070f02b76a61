/*
 * Backs the add and edit form for packaging rows in the wrapper table, scoped to the current
 * profile. Initialize passes the Mode query value to the page, defaulting to Add. InsertWrapper
 * checks that the profile can be modified, rejects a name already used in the profile, then
 * assigns a new id and the profile id before inserting. UpdateWrapper instead confirms that the
 * row exists in this profile before updating it.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Extensions;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.BaseInfo
{
	[NeedLogin]
	public class WrapperEdit : DbPage
	{
		public override void Initialize()
		{
			base.Initialize();
			string mode = this.Request.QueryString["Mode"];
			if (string.IsNullOrEmpty(mode))
			{
				mode = "Add";
			}
			Context["mode"] = mode;

		}


		#region WebMethod

		[WebMethod]
		public void InsertWrapper(HashObject Wrapper)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				AppUtils.CheckProfileCanModify(dbHelper);
				CheckName(Wrapper, dbHelper);
				Wrapper["id"] = DbHelper.NewCuid();
				Wrapper["profileid"] = AppUtils.GetProfileId();
				string[] fields = new string[] { "id", "name", "weight", "remark", "profileid" };
				dbHelper.Insert("wrapper", fields, Wrapper);
			}
		}

		[WebMethod]
		public void UpdateWrapper(HashObject Wrapper)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
                AppUtils.CheckProfileCanModify(dbHelper);
				Wrapper["profileid"] = AppUtils.GetProfileId();
				dbHelper.AddParameter("@id", Wrapper.GetValue<string>("id"));
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				// An id from another profile finds no row here, so the update throws before
				// anything is written.
				IHashObject existing = dbHelper.SelectFirstRow("select 1 from wrapper where id = @id and profileid = @profileid limit 1");
				if (existing == null) { throw new Exception("包装不存在！"); }
				string[] fields = new string[] { "id", "name", "weight", "remark" };
				dbHelper.Update("wrapper", fields, Wrapper);
			}
		}

		/// <summary>
		/// Only InsertWrapper calls this; UpdateWrapper does not re-check names, so renaming to an
		/// existing name is not blocked here.
		/// </summary>
		private void CheckName(HashObject Wrapper, DbHelper dbHelper)
		{
			dbHelper.AddParameter("@name", Wrapper["name"].ToString());
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObject spec = dbHelper.SelectFirstRow("select 1 from wrapper where name = @name and profileid = @profileid limit 1");
			if (spec != null) { throw new Exception("包装名称不能重复！"); }
		}

		#endregion
	}
}

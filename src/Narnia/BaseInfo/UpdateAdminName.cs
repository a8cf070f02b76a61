/*
 * Lets a logged-in administrator rename their own employee record. Initialize puts the session's
 * user name into the page context and checks admin rights. UpdateName rejects a full name already
 * used by any employee in the same profile, then rewrites fullname and a four-character name for
 * the session's user, and updates the session name.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
	[NeedLogin]
	public class UpdateAdminName : Carpa.Web.Script.Page
	{
		public override void Initialize()
		{
			base.Initialize();
			Context["name"] = Session["LoginUserName"];
			AppUtils.CheckLoginUserIsAdmin();
		}


		[WebMethod]
		public void UpdateName(string name)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
                AppUtils.CheckProfileCanModify(dbHelper);
				

				dbHelper.AddParameter("@name", name);
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				// The duplicate check also matches the current user's own row, so submitting the
				// unchanged name also throws.
				IHashObjectList list = dbHelper.Select("select id from employee  where fullname=@name and profileid=@profileid");
				if (list.Count > 0)
					throw new Exception("此用户已存在!");			

				dbHelper.AddParameter("@name", name);
				dbHelper.AddParameter("@id", Session["LoginUserId"].ToString());
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				dbHelper.ExecuteNonQuerySQL("update  employee set  fullname=@name, name=left(@name,4) where id=@id and profileid=@profileid");
				AppUtils.CurrentSession["LoginUserName"] = name;
			}

		}



	}
}

/*
 * Backs a page that requires login, showing a list queried for the request's id, and a web method
 * that copies permission settings and basic-info permissions between two ids.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
	[NeedLogin]
	public class UserInfoCopy : Carpa.Web.Script.Page
	{
		public override void Initialize()
		{
			base.Initialize();
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				UserInfoCopyHelper helper = new UserInfoCopyHelper(dbHelper);
				Context["id"] = Request["id"];
				Context["list"] = helper.QuertUser(Request["id"].ToString());
			}
		}
		[WebMethod]
		public void Save(string id, string copyid)
		{
			// Both checks run before either copy, so nothing is copied unless they pass.
			AppUtils.CheckLoginUserIsAdmin();
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				AppUtils.CheckProfileCanModify(dbHelper);
				UserInfoCopyHelper helper = new UserInfoCopyHelper(dbHelper);
				//复制权限设置
				helper.CopyLimit(id, copyid);
				//复制基础权限
				helper.CopyLimitBaseInfo(id, copyid);
			}
		}


	}
}

/*
 * Shows and saves the forum account bound to the logged-in user. Initialize reads the stored
 * account and password through BBSBindingHelper and marks the page as bound when the account is
 * non-empty. SaveBBSAccountInfo checks a non-empty account against the remote service before
 * storing it.
 */
using Carpa;
using Carpa.Common;
using Carpa.Web;
using Carpa.Web.Script;
using Narnia.Common;
using Carpa.Web.Ajax;
using Narnia.RalrarixHome;


namespace Narnia.Other
{
	[NeedLogin]
	public class BBSBinding : Page
	{
		public override void Initialize()
		{
			base.Initialize();

			IHashObject info;
			BBSBindingHelper helper;
			using(var dbHelper = AppUtils.CreateDbHelper())
			{
				helper = new BBSBindingHelper(dbHelper);
				info = helper.LoadBBSAccountInfo();
			}

			var bbsAccount = (string)info["bbsaccount"];
			Context["bbsaccount"] = bbsAccount;
			Context["bbspassword"] = (string)info["bbspassword"];
			Context["bind"] = !string.IsNullOrEmpty(bbsAccount);
			Context["bbsRegisterUrl"] = AppUtils.RalrarixHomeWebSite + "Member/RegisterAgreement.gspx?DisagreeMode=Main";
			Context["productname"] = ProductController.GetProductName();


		}
		
		[WebMethod]
		public void SaveBBSAccountInfo(string bbsAccount, string bbsPassword)
		{
			using(var dbHelper = AppUtils.CreateDbHelper())
			{
				var helper = new BBSBindingHelper(dbHelper);
				// An empty account skips the remote check and is saved as it is, which clears the
				// binding.
				if(!string.IsNullOrEmpty(bbsAccount))
					helper.CheckBBSAccountInfo(bbsAccount, bbsPassword);
				helper.SaveBBSAccountInfo(bbsAccount, bbsPassword);
			}
		}
	}
}

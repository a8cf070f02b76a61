/*
 * Reads, writes and remotely checks the forum account columns of the current user's loginuser row.
 * The caller supplies and disposes the DbHelper, and each method adds its own parameters before it
 * runs its statement.
 */
using System;
using Carpa;
using Carpa.Common;
using Carpa.Web.Script;
using Narnia.Common;
using Narnia.NarniaHome;


namespace Narnia.Other
{
	public class BBSBindingHelper
	{
		private const string ralrarixHomeSignKey = "YOUR_SIGN_KEY";
		private DbHelper dbHelper;
		
		public BBSBindingHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}
		
		public IHashObject LoadBBSAccountInfo()
		{
			dbHelper.AddParameter("@etypeid", AppUtils.GetLoginUserId());
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			// Nulls come back as empty strings, which lets BBSBinding test the account with
			// IsNullOrEmpty.
			return dbHelper.SelectFirstRow(
				@"select ifnull(bbsaccount, '') as bbsaccount, 
                        ifnull(bbspassword, '') as bbspassword 
                 from loginuser 
                 where profileid=@profileid and etypeid=@etypeid and deleted=0");
		}
		
		public void SaveBBSAccountInfo(string bbsAccount, string bbsPassword)
		{
			dbHelper.AddParameter("@etypeid", AppUtils.GetLoginUserId());
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@bbsaccount", bbsAccount);
			dbHelper.AddParameter("@bbspassword", bbsPassword);
			// Only an existing, non-deleted row is updated; no row is inserted when none matches.
			dbHelper.ExecuteNonQuerySQL(
				@"update loginuser set bbsaccount=@bbsaccount, bbspassword=@bbspassword 
                  where profileid=@profileid and etypeid=@etypeid and deleted=0");
		}
		
		public void CheckBBSAccountInfo(string bbsAccount, string bbsPassword)
		{
			try
			{
				var service = new NarniaHomeService();
				service.Url = AppUtils.RalrarixHomeWebSite + "RalrarixHomeService.asmx";

				// The signature is the MD5 of the account, the password and the class's sign key,
				// joined in that order, and it is sent along with the credentials.
				var sign = StringUtils.MD5(bbsAccount + bbsPassword + ralrarixHomeSignKey);
				service.CheckUser(bbsAccount, bbsPassword, sign);
			}
			catch(Exception e)
			{
				// Any exception from the remote check is rethrown through
				// AppUtils.HandleSoapException, so a failed check stops the save that follows it
				// in BBSBinding.
				throw AppUtils.HandleSoapException(e);
			}
		}
	}
}

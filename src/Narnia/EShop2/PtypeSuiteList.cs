/*
 * Shows the current profile's product bundles and deletes one on request. Initialize checks the
 * view right and puts the other rights, an EShopOp-dependent label and height, and a pager source
 * into the page context. The pager source and DeleteSuite both go through PtypeSuiteListHelper,
 * whose queries are filtered by AppUtils.GetProfileId().
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;

namespace Narnia.EShop2
{
	/// <summary>
	/// 套餐列表
	/// </summary>
	[NeedLogin]
	public class PtypeSuiteList : Page
	{
		public override void Initialize()
		{
			base.Initialize();

			UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ViewOrExecute);
			Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.InsertOrCopy);
			Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.Print);

			Context["dataSource"] = new PtypeSuiteListPagerSource(AppUtils.ConnectionString);

			// With EShopOp the code column is titled as a mapping code, and the child area is 180
			// high instead of 100.
			bool isEOp = ProductController.SupportOp(ProductOp.EShopOp);
			Context["Op_Eshop"] = isEOp;
			Context["xcodeName"] = isEOp ? "套餐对照码" : "套餐编码";
			Context["childHeight"] = (isEOp? 180:100);
		}
		
		[WebMethod]
		public void DeleteSuite(UInt64 suiteid)
		{
			UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ModifyOrDelete, "您没有修改权限!");
			PtypeSuiteListHelper helper = new PtypeSuiteListHelper();
			helper.DeleteSuite(suiteid);
		}
		
	}
	
	[Serializable]
	public class PtypeSuiteListPagerSource : DbPagerDataSource
	{
		public PtypeSuiteListPagerSource(string connectionString)
			: base(connectionString)
		{

		}

		/// <summary>
		/// The dbHelper passed in is not used; the helper opens its own connection and returns
		/// every bundle row of the current profile.
		/// </summary>
		protected override DataTable DoQuery(DbHelper dbHelper)
		{
			PtypeSuiteListHelper helper = new PtypeSuiteListHelper();
			return helper.QuerySuiteList();
		}

	}
    
	public class PtypeSuiteListHelper
	{
		public DataTable QuerySuiteList()
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				string sql = @"select * from ptype_suite where profileid=@profileid";
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

				return dbHelper.ExecuteSQL(sql);
			}
		}
		public void DeleteSuite(UInt64 suiteid)
		{
			// A suite id that does not exist, or that belongs to another profile, makes the method
			// return without deleting or reporting anything.
			using (DbHelper checkHelper = AppUtils.CreateDbHelper())
			{
				string sql = @"select id from ptype_suite where id=@id and profileid=@profileid";
				checkHelper.AddParameter("@id", suiteid);
				checkHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				if (checkHelper.ExecuteSQL(sql).Rows.Count == 0) return;
			}
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				try
				{
					// The header row and its detail rows are removed in one transaction, so a
					// failure in either delete rolls back both and is rethrown to the caller.
					dbHelper.BeginTransaction();
					dbHelper.Delete("ptype_suite", "id", suiteid);
					dbHelper.Delete("ptype_suitedetail", "suiteid", suiteid);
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
}

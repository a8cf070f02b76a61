/*
 * Provides the shared base page for goods bills. Each subclass supplies a bill helper through
 * CreateBillHelper. Initialize loads system data and publishes row limits, permission flags,
 * property info and bill settings to the client context. The web methods build a new helper on
 * each call and delegate to it, with SaveDraft wrapping the draft write in a transaction on the
 * page's DbHelper.
 */
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
	[NeedLogin]
	public abstract class GoodsBill : DbPage
	{
		protected abstract IGoodsBillHelper CreateBillHelper(DbHelper dbHelper);

		/// <summary>
		/// Assigned in Initialize, so SysData is null until Initialize has run.
		/// </summary>
		private Common.SysData sysData;

		protected Common.SysData SysData
		{
			get { return sysData; }
		}

		public override void Initialize()
		{
			base.Initialize();

			sysData = new Narnia.Common.SysData(DbHelper);
			
			// These row counts are only handed to the client, and nothing here enforces them on
			// the server.
			Context["MaxRowCount"] = 200;
			Context["DefaultRowCount"] = 20;

            //查看成本价的权限
            Context["powerLookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

			//修改优惠价的权限
            Context["discountmodify"] = UserLimitPower.GetLoginUserPower(LimitName.DiscountModify, LimitAction.ModifyOrDelete);

			//属性
			AppUtils.PreparePTypePropInfosContext(Context);
			

			Context["mustSaveDataBeforePrintBill"] = AppUtils.GetUserConfig(UserConfigTypes.MustSaveDataBeforePrintBill);

			//单据日期
			Context["modfyBillDate"] = UserLimitPower.GetLoginUserPower(LimitName.ModfyBillDate, LimitAction.ModifyOrDelete);
		}


		[WebMethod]
		public IHashObjectList Save(HashObject bill)
		{
			IGoodsBillHelper helper = CreateBillHelper(DbHelper);
			return helper.Save(bill);
		}

		[WebMethod]
		public void SaveDraft(HashObject bill)
		{
			// On any exception the transaction is rolled back and the exception is rethrown, so a
			// partly written draft is not committed.
			DbHelper.BeginTransaction();
			try
			{
				CreateBillHelper(DbHelper).SaveDraft(bill);
				DbHelper.CommitTransaction();
			}
			catch
			{
				DbHelper.RollbackTransaction();
				throw;
			}
		}

		[WebMethod]
		public string LoadDlyaString(ulong vchcode)
		{
			return BillUtils.LoadDlyaString(DbHelper, vchcode);
		}

		[WebMethod]
		public string GetNumber()
		{
			IGoodsBillHelper helper = CreateBillHelper(DbHelper);
			return helper.GetNumber();
		}

		[WebMethod]
		public IHashObject New()
		{
			IGoodsBillHelper helper = CreateBillHelper(DbHelper);
			return helper.New();
		}

		[WebMethod]
		public IHashObject ExactSearchBaseInfo(string baseInfoType, string filterstr, HashObject info)
		{
			IGoodsBillHelper helper = CreateBillHelper(DbHelper);
			return helper.ExactSearchBaseInfo(baseInfoType, filterstr, info);
		}

		[WebMethod]
		public IHashObject GetBaseInfo(string baseInfoType, HashObject info)
		{
			IGoodsBillHelper helper = CreateBillHelper(DbHelper);
			return helper.GetBaseInfo(baseInfoType, info);
		}

		/// <summary>
		/// Returns whether the given property is enabled for the product.
		/// </summary>
		[WebMethod]
		public bool GetPropEnabled(string propid, string ptypeid)
		{
			uint propIndex;
			// A propid that is not an unsigned number returns false without querying.
			if (!uint.TryParse(propid, out propIndex))
				return false;
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				dbHelper.AddParameter("@ptypeid", ptypeid);
				// The column name comes from the parsed number, for example "2" gives
				// prop2_enabled, so only numeric text reaches the SQL string while ptypeid goes in
				// as a parameter.
				string propName = string.Format("prop{0}_enabled", propIndex);
				IHashObject row = dbHelper.SelectSingleRow(string.Format("select {0} from ptype where id=@ptypeid", propName));
				return row.GetValue<bool>(propName);
			}
		}

	}
}

/*
 * Saves, reposts and reverses posted goods bills. Saving a draft inserts it as a new posting, and
 * saving a non-draft reverses the existing posting and inserts it again. Every insert sets the
 * period, checks the dates and may add a summary before the subclass's DoInsert writes the bill.
 */
using System;

using Carpa.Web.Script;
using ExpressPrint;

namespace Narnia.Bill
{
	public abstract class PostGoodsBillHelper : GoodsBillHelper
	{
		public PostGoodsBillHelper(DbHelper dbHelper, int vchtype) : base(dbHelper, vchtype) {}

		public override void Save(IHashObject bill) {
			// The flag is read before the next line clears it, so the branch below still knows
			// whether the bill arrived as a draft.
			bool wasDraft = (bool) bill["draft"];
			bill["draft"] = false; // 先重置为false
			if (wasDraft) {
				ulong vchcode = BillUtils.FetchCuid(bill, "vchcode");
				// A zero vchcode means the draft has no stored id, so the status check and the
				// bakdly cleanup are skipped.
				if (vchcode != 0) {
					BillUtils.CheckStatusOnBillDraftSave(dbHelper, vchcode);
					BillUtils.DeleteBakdly(dbHelper, vchcode);
				}
				Insert(bill);
			}
			else {
				Update(bill);
			}
		}
		
		public override void Delete(ulong vchcode) {
			AppUtils.CheckProfileCanModify(dbHelper);
			Redword(vchcode, false);
		}

		public override void SaveDraft(IHashObject bill) {
			AppUtils.CheckProfileCanModify(dbHelper);
			DoSaveDraft(bill);
		}

		protected override void DoValidate(IHashObject bill) {
			base.DoValidate(bill);
			DateTime ioDate = Convert.ToDateTime(AppUtils.GetSysData(dbHelper, "inioverdate", ""));
			DateTime billDate = Convert.ToDateTime(bill["date"]);
			// Bills dated before the inioverdate system value are rejected, and a bill on that
			// same date passes.
			if (billDate < ioDate) {
				throw new Exception(string.Format("录单日期不能小于开账日期：{0}！", ioDate.ToShortDateString()));
			}
		}

		protected void Insert(IHashObject bill) {
			bill["period"] = Convert.ToInt32(AppUtils.GetSysData("period", "1"));
			// period_enddate is written before the start-date check, so it is updated even when
			// the bill is then rejected.
			AppUtils.SetSysData(dbHelper, "period_enddate", bill["date"].ToString());
			DateTime startDate = Convert.ToDateTime(AppUtils.GetSysData("period_startdate", ""));
			if (Convert.ToDateTime(bill["date"]) < startDate) throw new Exception("单据日期在本月开始日期之前，不能过账！");
			if (AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AutoCreateSummary)) {
				string summary = DoGetSummaryTemplate(bill);
				DoAutoCreateSummary_PTypeBill(bill, summary);
			}
			DoInsert(bill);
		}

		protected abstract void DoInsert(IHashObject bill);

		private void Update(IHashObject bill) {
			ulong vchcode = DbHelper.ParseCuid(bill["vchcode"]);
			DoUpdate(bill);
		}

		protected virtual void DoUpdate(IHashObject bill) {
			ulong vchcode = DbHelper.ParseCuid(bill["vchcode"]);
			// Reposting reverses the old posting without forcing negative stock, then goes through
			// Insert so the period and summary are applied again.
			Redword(vchcode, false);
			Insert(bill);
		}

		protected virtual void Redword(ulong vchcode, bool forceAllowNegStock) {
			AppUtils.CheckLoginUserPower(UserPowers.ModifyBill);
			BillUtils.CheckCanRedword(dbHelper, vchcode);
			DoRedword(vchcode, forceAllowNegStock);
		}

		protected void DoRedword(ulong vchcode, bool forceAllowNegStock) {
			if (forceAllowNegStock) DoCreateStockPoster().Redword(vchcode, true);
			else DoCreateStockPoster().Redword(vchcode);
			AccountPoster accPoster = new AccountPoster(dbHelper);
			accPoster.Redword(vchcode);
			// The dlyndx row is deleted only after the bill's stock and account postings have been
			// reversed.
			dbHelper.Delete("dlyndx", "vchcode", vchcode);
		}
	}
}

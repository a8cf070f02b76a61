/*
 * Sends an incoming bill link to the page that handles that bill's type. It first checks that the
 * voucher still exists. The check uses the order index table when an Ordercode is given and the
 * main index table otherwise, in both cases limited to the current profile. If the voucher is gone
 * or Vchtype is missing, a hint is put in the context and no redirect happens.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Carpa.Web;
using Carpa.Web.Script;
using System.Web;

namespace Narnia.Bill
{
	[NeedLogin]
	public class BillGateway : Page
	{
		public override void Initialize()
		{
			base.Initialize();

			string vchtype = Request.QueryString["Vchtype"];
			string vchcode = Request.QueryString["Vchcode"];
			ulong orderCode = DbHelper.ParseCuid(Request["Ordercode"]);
			string hint = "";
			string sql=string.Empty;
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				// ParseCuid yields 0 when no Ordercode is given, and that value selects the plain
				// voucher lookup.
				if (orderCode == 0)
				{
					sql = "select vchcode from dlyndx where vchcode=@vchcode and profileid = @profileid";
					dbHelper.AddParameter("@vchcode", vchcode);
					dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				}
				else
				{
					sql = "select vchcode from dlyndxorder where vchcode=@vchcode and profileid = @profileid";
					dbHelper.AddParameter("@vchcode", orderCode);
					dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				}

				if (dbHelper.ExecuteSQL(sql).Rows.Count == 0)
				{
					hint = "此单据已经被删除！";
				}
			}

			// This is assigned after the lookup, so a missing Vchtype replaces any deleted-bill
			// hint.
			if (string.IsNullOrEmpty(vchtype))
				hint = "必须传入Vchtype页面参数！";

			Context["hint"] = hint;
			if (hint!= "")
				return;

			int type = Convert.ToInt32(vchtype);
			IDictionary<int, string> vchtypeAndpages = BillTypeHelper.GetVchtypeAndPages();
			// Keeps the full original query string so the target page sees the same Vchtype,
			// Vchcode and Mode parameters.
			string url = "~/Bill/" + vchtypeAndpages[type] + ".gspx?" + Request.QueryString.ToString();
			Redirect(url, false);
			return;
		}

	}
}

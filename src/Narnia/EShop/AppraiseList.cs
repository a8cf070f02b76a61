/*
 * Manages appraisal templates in the appraise table for the current profile. The page lists them
 * through AppraiseListPagerSource and offers save, set-default and delete calls. save updates a
 * row that already exists in this profile, or inserts a new one with a fresh id. When the template
 * is marked default, save then calls SetDefault, which clears the flag on every template in the
 * profile before setting it on the one id. Default templates sort first in the list.
 */
using System;
using System.Web;
using System.Web.UI;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Extensions;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.EShop
{
	[NeedLogin]
	public class AppraiseList : DbPage
	{
		public override void Initialize()
		{
			base.Initialize();

			int gridHeight = Context.GetClientHeight(555);
			// Example: a client height of 555 gives a grid height of 425.
			Context["gridHeight"] = gridHeight - 130;

			int clientWidth = Context.GetClientWidth(984);
			Context["clientWidth"] = clientWidth;

			Context["canAppraiseEdit"] = UserLimitPower.GetLoginUserPower(LimitName.EshopAppraiseEdit, LimitAction.Input);
			Context["orderList"] = new AppraiseListPagerSource();
		}

		[WebMethod]
		public void save(HashObject data)
		{
			string[] fields = new string[] { "id", "content", "sellerappraise", "memo", "ifdefault", "profileid" };
			data["profileid"] = AppUtils.GetProfileId();
			// ifdefault becomes 0 when absent, so the check after saving can always read a number.
			data["ifdefault"] = data.GetValue<Int32>("ifdefault", 0);

			using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
			{
				// A present id means update, and the update is refused unless that id belongs to
				// this profile.
				if (data.GetValue<ulong?>("id") != null)//update
				{
					dbHelper.AddParameter("@id", data.GetValue<string>("id"));
					dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
					IHashObject existing = dbHelper.SelectFirstRow("select 1 from appraise where id=@id and profileid=@profileid limit 1");
					if (existing == null) { throw new Exception("评价模板不存在！"); }
					dbHelper.Update("appraise", fields, data);
				}
				else//insert 
				{
					data.Add("id", DbHelper.NewCuid());
					dbHelper.Insert("appraise", fields, data);
				}
			}

			// Runs after the save's connection is closed and opens its own connection, so the new
			// or updated row already exists when it is flagged.
			if (Convert.ToInt32(data["ifdefault"]) == 1)
				SetDefault(data);
		}

		[WebMethod]
		public void SetDefault(HashObject data)
		{
			string id = data.GetValue<string>("id");
			using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
			{
				// Both statements run in one call; clearing first leaves at most one default per
				// profile.
				String sql = "UPDATE appraise SET ifdefault=0 WHERE profileid=@profileid;" +
					"UPDATE appraise SET ifdefault=1 WHERE id=@id and profileid=@profileid";
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				dbHelper.AddParameter("@id", id);
				dbHelper.ExecuteNonQuerySQL(sql);
			}
		}


		[WebMethod]
		public void Del(HashObject data)
		{
			string id = data.GetValue<string>("id");
			// An empty id makes the call do nothing.
			if (!String.IsNullOrEmpty(id))
			{
				using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
				{
					dbHelper.AddParameter("@id", id);
					dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
					dbHelper.ExecuteNonQuerySQL("DELETE FROM appraise WHERE id=@id and profileid=@profileid");
				}
			}
		}

	}

	[Serializable]
	public class AppraiseListPagerSource : DbPagerDataSource
	{
		public AppraiseListPagerSource()
			: base(AppUtils.ConnectionString)
		{

		}

		protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
		{
			// Maps sellerAppraise 1 to 3 and the ifdefault flag to display labels; any other
			// rating value gets the not-rated label.
			string s = @"
                    SELECT content,
                        CASE sellerAppraise WHEN 1 THEN '好评' WHEN 2 THEN '中评'  WHEN 3 THEN '差评' ELSE '未评价' END AS sellerAppraisename,
                        CASE WHEN ifdefault THEN '是' ELSE '否' END AS ifdefaultname,
                        sellerAppraise,ifdefault,
                        memo,id 
                    FROM appraise 
                    WHERE profileid=@profileid
                    ORDER BY ifdefault desc,sellerAppraise";
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			return dbHelper.ExecuteSQL(s);

		}
	}
}

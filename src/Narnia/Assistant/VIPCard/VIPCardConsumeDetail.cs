/*
 * Builds the view context for a card consumption-detail page. The permission check runs before
 * base initialization, and print permission is stored as a flag. The card number, holder name and
 * date range are copied from page parameters. The card state is resolved through a helper on a
 * short-lived database connection, and a pager source receives the connection string, card id and
 * range.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant.VIPCard
{
	[Serializable]
	public class VIPCardConsumeDetailParams
	{
		public object cardid;
		public object begin;
		public object end;
	}

	[NeedLogin]
	public class VIPCardConsumeDetail : Carpa.Web.Script.Page
	{
		public override void Initialize()
		{
			UserLimitPower.CheckLoginUserPower(LimitName.VIPCardConsumeQuery, LimitAction.ViewOrExecute);
			this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardConsumeQuery, LimitAction.Print);

			base.Initialize();

			this.Context["startTime"] = this.pageParams["begin"];
			this.Context["endTime"] = this.pageParams["end"];
			this.Context["cardno"] = this.pageParams["cardno"];
            // The helper's connection is disposed as soon as the state text is read. The pager
            // source opens its own connection from the connection string.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPCardConsumeDetailHelper helper = new VIPCardConsumeDetailHelper(dbHelper);
                this.Context["cardstate"] = helper.GetCardState(Convert.ToInt32(this.pageParams["cardstate"]));
            }
			this.Context["holdername"] = this.pageParams["holdername"];
			this.Context["datasource"] = new VIPCardConsumeDetailPagerSource(AppUtils.ConnectionString,
			this.pageParams["cardid"], this.pageParams["begin"], this.pageParams["end"]);
		}
	}
}

/*
 * Provides a membership card consumption page. Initialize checks the consumption query right and
 * stores the print permission. It then sets a pager source whose DoQuery passes the grid's order
 * clause to VIPCardConsumeHelper, which builds and runs the SQL.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPCardConsume : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardConsumeQuery, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardConsumeQuery, LimitAction.Print);
            
            base.Initialize();

            Context["datasource"] = new VIPCardConsumePagerSource(AppUtils.ConnectionString);
        }
    }

    /// <summary>
    /// 会员消费统计的分页数据源
    /// </summary>
    [Serializable]
    public class VIPCardConsumePagerSource : DbPagerDataSource
    {
        public VIPCardConsumePagerSource(string connectionString)
            :base(connectionString)
        {
        }

        protected override DataTable DoQuery(Carpa.Web.Script.DbHelper dbHelper)
        {
            VIPCardConsumeHelper helper = new VIPCardConsumeHelper(dbHelper);
            // If this clause is empty, the helper replaces it with ordering by card number.
            string orderStr = GetOrderClause();

            return helper.DoQuery(orderStr);
        }
    }
}

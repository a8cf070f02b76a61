/*
 * Shows one membership card's consumption per goods line between two dates. Initialize checks the
 * consumption query right and copies the date range, card number, holder and a card state text
 * into Context for the page header. It then creates a pager source that holds the card id and
 * dates. The pager source's DoQuery stores the grid's order clause and passes everything to
 * VIPCardProductConsumeDetailHelper.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPCardProductConsumeDetail : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardConsumeQuery, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardConsumeQuery, LimitAction.Print);

            base.Initialize();

            #region 对查询的数据的赋值
            Context["startTime"] = pageParams["begin"];
            Context["endTime"] = pageParams["end"];
            Context["cardno"] = pageParams["cardno"];
            // The connection is needed only to turn the state code into text, and the using block
            // disposes of it before the pager source is built; a missing cardstate converts to 0.
            using (DbHelper db = AppUtils.CreateDbHelper())//创建数据库对象
            {
                VIPCardConsumeDetailHelper helper = new VIPCardConsumeDetailHelper(db);
                Context["cardstate"] = helper.GetCardState(Convert.ToInt32(pageParams["cardstate"]));
            }
            Context["holdername"] = pageParams["holdername"];

            #endregion

            // begin and end stay as raw page values and are bound as SQL parameters unchanged.
            Context["datasource"] = new VIPCardProductConsumeDetailPagerSource(AppUtils.ConnectionString, pageParams["cardid"], pageParams["begin"], pageParams["end"]);
        }
    }

    /// <summary>
    /// 商品消费明细参数
    /// </summary>
    [Serializable]
    public class VIPCardProductConsumeDetailParams
    {
        public object cardid;
        public object begin;
        public object end;
        public string orderStr;
    }
    [Serializable]
    public class VIPCardProductConsumeDetailPagerSource : DbPagerDataSource<VIPCardProductConsumeDetailParams>
    {
        public VIPCardProductConsumeDetailPagerSource(string connectionString, object cardid, object begin, object end)
            :base(connectionString)
        {
            queryParams = new VIPCardProductConsumeDetailParams();
            queryParams.cardid = cardid;
            queryParams.begin = begin;
            queryParams.end = end;
        }
        /// <summary>
        /// qty, dptotal and total are added before the base items and match the column aliases of
        /// the detail query.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("qty");
            items.Add("dptotal");
            items.Add("total");

            base.AddSummaryItems(items);
        }

        protected override DataTable DoQuery(Carpa.Web.Script.DbHelper dbHelper)
        {
            VIPCardProductConsumeDetailHelper helper = new VIPCardProductConsumeDetailHelper(dbHelper);
            queryParams.orderStr = GetOrderClause();
            return helper.DoQuery(queryParams);
        }
    }
}

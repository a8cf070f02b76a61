/*
 * Supplies a pager with business records between two dates, leaving the SQL for rows and for the
 * count to BusinessPageHelper and post-processing each fetched page. After selection, every row
 * gets a display label derived from its dlytype. When the user lacks the cost-price viewing right,
 * the totals of a fixed set of voucher types are masked.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    [Serializable]
    //分页控件对应的数据类
    public class BusinessPagerSource : SqlPagerDataSource<BusinessQueryParams>, ISqlPagerDataAfterSelect
    {
        public BusinessPagerSource(string connectionString, DateTime beginDate, DateTime endDate)
            : base(connectionString)
        {
            // The date range is kept in queryParams, which both the row query and the count query
            // read.
            queryParams.beginDate = beginDate;
            queryParams.endDate = endDate;
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            BusinessPageHelper helper = new BusinessPageHelper(dbHelper);
            pagerParams.SelectClause = helper.QueryBusinessInfos(queryParams);
        }

        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            BusinessPageHelper helper = new BusinessPageHelper(dbHelper);
            pagerParams.SelectClause = helper.QueryBusinessInfosCount(queryParams);
        }

        System.Data.DataTable WriteBillCanModify(DbHelper dbHelper, System.Data.DataTable table)
        {
            return table;

        }

        public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
        {
            SetDlyTypeName(list);
            // Users with the cost-price right see all totals, so processing stops here; the labels
            // have already been set above.
            if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute)) return;
            HashObject NotLookVchType = new HashObject();
            // Only the keys matter. ContainsKey below tests each row's vchtypeid, as a string,
            // against these ten ids.
            NotLookVchType.Add(new string[] { "34", "6", "28", "143", "27", "31", "51", "9", "14", "16" }, new object[10]);
            foreach (HashObject item in list)
            {
                if (NotLookVchType.ContainsKey(item["vchtypeid"].ToString()))
                    item["total"] = "***";
            }
        }

        private void SetDlyTypeName(IHashObjectList list)
        {
            foreach (IHashObject item in list)
            {
                // A dlytype of zero maps to one label, and any other value gets the second.
                if (item.GetValue<int>("dlytype") == 0)
                    item["dlytypename"] = "普通";
                else
                    item["dlytypename"] = "网店";
            }
        }
    }
}

/*
 * Opens a fee-layout report for staff, business units or departments, chosen by the "Mode" request
 * value. For that mode it checks view rights, records print rights, sets a caption and a numeric
 * type, then parses the date range into an AccountLayoutQueryParam. The page hands that parameter
 * to a paged data source. On each DoQuery the data source runs AccountLayoutQueryHelper and keeps
 * the extra columns the helper reports. ExpandColumn publishes those columns, so it only sees
 * columns from a query that has already run.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    [NeedLogin]
    public class AccountLayoutQuery :Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The match is exact and case-sensitive; a missing or differently cased Mode falls
            // through to the exception below.
            string mode = this.RequestParams["Mode"];
            if (mode == "etype")
            {
                this.Context["caption"] = "职员";
                // These numbers match the values offered by AccountLayoutTypeSelector: 1 for
                // staff, 2 for units, 3 for departments.
                this.Context["currentType"] = 1;
                UserLimitPower.CheckLoginUserPower(LimitName.ETypeFeeLayoutQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeFeeLayoutQuery, LimitAction.Print);
            }
            else if (mode == "btype")
            {
                this.Context["caption"] = "单位";
                this.Context["currentType"] = 2;
                UserLimitPower.CheckLoginUserPower(LimitName.BTypeFeeLayoutQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeFeeLayoutQuery, LimitAction.Print);
            }
            else if (mode == "dept")
            {
                this.Context["caption"] = "部门";
                this.Context["currentType"] = 3;
                UserLimitPower.CheckLoginUserPower(LimitName.DepartmentFeeLayQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DepartmentFeeLayQuery, LimitAction.Print);
            }
            else
            {
                throw new Exception("未知的查询类型！");
            }

            // DateTime.Parse reads the text in the server's current culture; a missing value or
            // unreadable text throws before any query runs.
            DateTime startdate = DateTime.Parse(RequestParams["BeginDate"]);
            DateTime enddate = DateTime.Parse(RequestParams["EndDate"]);
            this.Context["begindate"] = startdate.ToShortDateString();
            this.Context["enddate"] = enddate.ToShortDateString();
            AccountLayoutQueryParam qparams = new AccountLayoutQueryParam();
            qparams.mode = mode;
            qparams.beginDate = startdate;
            qparams.endDate = enddate;
            // Nothing is queried here; the data source keeps the parameters and runs the query
            // later, when it pages.
            this.Context["list"] = new AccountLayoutDataSource(qparams);
        }
    }

    [Serializable]
    public class AccountLayoutQueryParam
    {
        public string mode;
        public DateTime beginDate;
        public DateTime endDate;
    }

    [Serializable]
    public class ColumnInfo
    {
        public string fieldName;
        public string caption;
    }

    [Serializable]
    class AccountLayoutDataSource : DbPagerDataSource<AccountLayoutQueryParam>,IPagerDataColumnExpand
    {
        /// <summary>
        /// Holds the extra per-account columns found by the latest DoQuery and is read back by
        /// ExpandColumn.
        /// </summary>
        List<ColumnInfo> expandColumns = new List<ColumnInfo>();
        public AccountLayoutDataSource(AccountLayoutQueryParam queryParams)
            : base(AppUtils.ConnectionString)
        {
            this.queryParams = queryParams;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // The list is emptied before each query so that repeated paging calls replace the
            // columns instead of appending duplicates.
            expandColumns.Clear();
            AccountLayoutQueryHelper helper = new AccountLayoutQueryHelper(dbHelper);
            DataTable temps = helper.Query(queryParams);
            // Inserting at index 0 into the just-cleared list gives the same order as the helper's
            // own list.
            expandColumns.InsertRange(0, helper.ExpandColumns);
            return temps;
        }

        #region IPagerDataColumnExpand 成员
        /// <summary>
        /// Captions and DataFields are added in pairs, so entry i of one list matches entry i of
        /// the other under the group name "layoutColumns".
        /// </summary>
        public void ExpandColumn(ColumnExpandInfo info)
        {
            info.Name = "layoutColumns";
            for (int i = 0; i < expandColumns.Count; i++)
            {
                info.Captions.Add(expandColumns[i].caption);
                info.DataFields.Add(expandColumns[i].fieldName);
            }
        }
        #endregion
    }
}

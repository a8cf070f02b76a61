/*
 * Lists sale vouchers with their preferential amounts for one btypeid, deptid or etypeid over a
 * date range. Initialize reads the page number and range from pageParams, sets a matching caption
 * and gives the page a SalePreferentialDetailQueryPagerSource, whose DoQuery delegates to
 * SalePreferentialDetailQueryHelper. The helper runs two queries that share the filters built by
 * GetdetailSql. The first gives one row per sale voucher; the second adds rows for gathering
 * vouchers linked to those sales, each with a total of 0.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using Narnia;

namespace Narnia.Report
{
    [NeedLogin]
    public class SalePreferentialDetailQuery : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);

            short page = AppUtils.FetchValue<short>(pageParams, "page");

            // page picks the column that id is matched against: 0 filters on btypeid, 1 on deptid
            // and 2 on etypeid, as in GetdetailSql. Any other value sets no caption.
            switch (page)
            {
                case 0:
                    Context["caption"] = "单位优惠明细账本";
                    break;
                case 1:
                    Context["caption"] = "部门优惠明细账本";
                    break;
                case 2:
                    Context["caption"] = "职员优惠明细账本";
                    break;
            }

            DateTime begin = AppUtils.FetchValue<DateTime>(pageParams, "begin");
            DateTime end = AppUtils.FetchValue<DateTime>(pageParams, "end");
            UInt64 id = AppUtils.FetchValue<UInt64>(pageParams, "id");
            object btypeid = AppUtils.FetchValue<object>(pageParams, "btypeid");
            object etypeid = AppUtils.FetchValue<object>(pageParams, "etypeid");
            Context["begin"] = begin.ToShortDateString();
            Context["end"] = end.ToShortDateString();
            Context["id"] = id;
            Context["page"] = page;

            Context["btypeid"] = btypeid;
            Context["etypeid"] = etypeid;

            // filter is always 0 from here, so the helper's redold condition is not applied for
            // this page.
            Context["datasource"] = new SalePreferentialDetailQueryPagerSource(AppUtils.ConnectionString, 0, page, begin, end, id, btypeid, etypeid);

            base.Initialize();
        }
    }

    [Serializable]
    public class SalePreferentialDetailQueryQueryParam
    {
        public DateTime begin;
        public DateTime end;
        public UInt64 id;
        public Int16 filter;
        public Int16 page;
        public object btypeid;
        public object etypeid;
    }

    [Serializable]
    public class SalePreferentialDetailQueryPagerSource : DbPagerDataSource<SalePreferentialDetailQueryQueryParam>
    {
        public SalePreferentialDetailQueryPagerSource(String connectionString, Int16 filter, Int16 page, DateTime begin, DateTime end, UInt64 id, object btypeid, object etypeid)
            : base(connectionString)
        {
            queryParams = new SalePreferentialDetailQueryQueryParam();
            queryParams.filter = filter;
            queryParams.page = page;
            queryParams.begin = begin;
            queryParams.end = end;
            queryParams.id = id;
            queryParams.btypeid = btypeid;
            queryParams.etypeid = etypeid;
        }

        /// <summary>
        /// All three summed columns are filled in both result sets, so the sums include the
        /// appended rows, whose total is 0.
        /// </summary>
        public override void AddSummaryItems(Carpa.Web.Script.SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("preferentialtotal");
            items.Add("afterpreferentialtotal");
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            SalePreferentialDetailQueryHelper pageHelper = new SalePreferentialDetailQueryHelper(dbHelper);
            return pageHelper.DoQuery(queryParams);
        }
    }

    public class SalePreferentialDetailQueryHelper
    {
        private DbHelper dbHelper;

        public SalePreferentialDetailQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Uses the caller's DbHelper: both statements and GetdetailSql add their parameters to it,
        /// and nothing is disposed here.
        /// </summary>
        public System.Data.DataTable DoQuery(SalePreferentialDetailQueryQueryParam queryParams)
        {
            string whereSql = string.Empty;
            string detailSql = string.Empty;

            if (queryParams.filter == 1)
            {
                whereSql += " and ndx.redold=0 ";
            }
            // This is built before the statement because it also adds @id and any class-filter
            // parameters; the unqualified column names in it resolve against dlysale.
            detailSql = GetdetailSql(queryParams);
            // For each sale voucher, total is the negated sum of its dlysale lines and
            // preferentialtotal is its dlya amount on the account with the fixed typeid;
            // afterpreferentialtotal is their difference. For example, lines summing to -1000 with
            // a dlya amount of 50 give 1000, 50 and 950. The outer joins add header fields from
            // dlyndx and the name from btype.
            string selectSql = @"select ndx.date,ndx.number,ndx.redold,ndx.summary,ndx.vchcode,ndx.vchtype,btype.fullname,
                                     ndx.etypeid,ndx.btypeid,ndx.deptid,
                                     a.total,a.preferentialtotal,a.afterpreferentialtotal
                                from dlyndx ndx inner join 
                                (
	                                select sale.vchcode,sale.btypeid,sum(-sale.total)as total, ifnull(a.total,0)  as preferentialtotal,sum(-sale.total)-ifnull(a.total,0) as afterpreferentialtotal from
	                                (select  * from dlysale where date BETWEEN @begin and @end and profileid=@profileid " + detailSql + @") sale 
	                                left join 
	                                (
	                                select dlya.vchcode,ifnull(dlya.total,0) as total from 
	                                (select id from atype where profileid=@profileid and typeid='000040000300003') atype 
	                                inner join (select vchcode,total,atypeid from dlya where profileid=@profileid and
	                                date BETWEEN @begin and @end)dlya
	                                 on dlya.atypeid=atype.id) a 
	                                 on a.vchcode=sale.vchcode
	                                 where  sale.date BETWEEN @begin and @end and sale.profileid=@profileid
	                                group by sale.vchcode
                                ) a
                                on ndx.vchcode=a.vchcode
                                inner join btype on ndx.btypeid=btype.id
                                where ndx.date BETWEEN @begin and @end and ndx.profileid=@profileid and  btype.profileid=@profileid " + whereSql;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            DataTable saleTable = dbHelper.ExecuteSQL(selectSql);
            whereSql = string.Empty;
            if (queryParams.filter == 1)
            {
                whereSql += " and dlyndx.redold=0 ";
            }

            // The second set takes dlyndx headers of gathering vouchers whose gatheringdly rows
            // point at in-range sale vouchers that pass the same detail filter. They are paired
            // with their dlya rows of vchtype 4 on the same account; preferentialtotal is that
            // amount and afterpreferentialtotal is its negation.
            selectSql = string.Format(@"select n.*,dlya.total as preferentialtotal ,-dlya.total as afterpreferentialtotal,btype.fullname from (
                        select dlyndx.* from dlyndx where profileid=@profileid {0} and  
                             vchcode in (
                                     select gatheringVchcode from gatheringdly 
                                         where  profileid=@profileid and 
                                               vchcode in (select vchcode from dlysale where profileid=@profileid {1} and date BETWEEN @begin and @end ) )
                        ) n
                        left join dlya on n.vchcode=dlya.vchcode and dlya.profileid=@profileid
                        left join btype on n.btypeid=btype.id and btype.profileid=@profileid
                        where dlya.atypeid=@atypeid and dlya.vchtype = 4 ", whereSql, GetdetailSql(queryParams));
            // The same account is found by typeid through AppUtils here, while the first query
            // found it with a subquery on atype.
            dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(dbHelper, "000040000300003"));
            // The shared parameters are supplied again for the second statement, after
            // GetdetailSql has run a second time inside the string.Format above.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            DataTable dlynTable = dbHelper.ExecuteSQL(selectSql);
            // Copies each gathering row into saleTable's schema column by column. total is 0, so
            // only the preferential columns carry its amount; a dlya amount of 30 adds a row of 0,
            // 30 and -30.
            for (int i = 0; i < dlynTable.Rows.Count; i++)
            {
                DataRow row = saleTable.NewRow();
                row["date"] = dlynTable.Rows[i]["date"];
                row["number"] = dlynTable.Rows[i]["number"];
                row["redold"] = dlynTable.Rows[i]["redold"];
                row["summary"] = dlynTable.Rows[i]["summary"];
                row["vchcode"] = dlynTable.Rows[i]["vchcode"];
                row["vchtype"] = dlynTable.Rows[i]["vchtype"];
                row["fullname"] = dlynTable.Rows[i]["fullname"];
                row["etypeid"] = dlynTable.Rows[i]["etypeid"];
                row["btypeid"] = dlynTable.Rows[i]["btypeid"];
                row["deptid"] = dlynTable.Rows[i]["deptid"];
                row["total"] = 0;
                row["preferentialtotal"] = dlynTable.Rows[i]["preferentialtotal"];
                row["afterpreferentialtotal"] = dlynTable.Rows[i]["afterpreferentialtotal"];
                saleTable.Rows.Add(row);
            }
            return saleTable;
        }

        private string GetdetailSql(SalePreferentialDetailQueryQueryParam queryParams)
        {
            string detailSql = string.Empty;
            dbHelper.AddParameter("@id", queryParams.id);
            if (queryParams.page == 0)
            {
                detailSql += " and btypeid=@id ";
            }
            if (queryParams.page == 1)
            {
                if (queryParams.id == 0)
                    detailSql += "and deptid=0 ";
                else
                    detailSql += " and deptid=@id ";
            }
            if (queryParams.page == 2)
            {
                if (queryParams.id == 0)
                    detailSql += "and etypeid=0 ";
                else
                    detailSql += " and etypeid=@id ";
            }
            // The optional class filters keep rows whose btype or employee has a typeid matching
            // the LIKE pattern from AppUtils.GetLeftLikeStr.
            if (queryParams.btypeid != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.btypeid.ToString()));
                detailSql += " and btypeid in (select id from btype where profileid=@profileid and typeid like @btypeid) ";
            }
            if (queryParams.etypeid != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.etypeid.ToString()));
                detailSql += " and etypeid in (select id from employee where profileid=@profileid and typeid like @etypeid) ";
            }
            return detailSql;
        }
    }
}

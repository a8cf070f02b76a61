/*
 * Lists promotion bills with filters and lets the user audit, stop, delete and refresh them in a
 * paged grid. Initialize turns the page parameters into a filter echo for the script and builds a
 * PromotionBillManagePagerSource. That source rebuilds its SQL through the nested helper on every
 * query. Each web method hands the bill change to PromotionBillUtils and then patches the grid's
 * cached rows by bill name. The grid therefore shows the new state without a full requery.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionBillManage : DbPage
    {
        public override void Initialize()
        {
            // The view permission is checked before base.Initialize. The other flags only tell the
            // script which actions to offer; canDel and canModify both come from the same
            // ModifyOrDelete right.
            UserLimitPower.CheckLoginUserPower(LimitName.PromotionBillManage, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillManage, LimitAction.Print);
            Context["canDel"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillManage, LimitAction.ModifyOrDelete);
            Context["canModify"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillManage, LimitAction.ModifyOrDelete);
            Context["canNew"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillManage, LimitAction.InsertOrCopy);
            Context["canAudit"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillAudit, LimitAction.ViewOrExecute);
            Context["canStop"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillStop, LimitAction.ViewOrExecute);
            
            base.Initialize();

            //组织参数集合传回js
            DateTime billStartDate = Convert.ToDateTime(pageParams["billStartDate"]).Date;
            // Taking .Date drops the time of day, so every range covers whole days.
            // Convert.ToDateTime on a null parameter gives DateTime.MinValue.
            DateTime billEndDate = Convert.ToDateTime(pageParams["billEndDate"]).Date;

            DateTime promoStartDate = Convert.ToDateTime(pageParams["promoStartDate"]).Date;
            DateTime promoEndDate = Convert.ToDateTime(pageParams["promoEndDate"]).Date;

            
            // ps echoes the filters back to the script, with the dates as yyyy-MM-dd strings.
            IHashObject ps = new HashObject();
            ps.Add("billStartDate",billStartDate.ToString("yyyy-MM-dd"));
            ps.Add("billEndDate", billEndDate.ToString("yyyy-MM-dd"));
            
            ps.Add("bTypeid", pageParams["bTypeid"]);
            ps.Add("kTypeid", pageParams["kTypeid"]);
            ps.Add("pTypeid",pageParams["pTypeid"]);
            ps.Add("promostatus", pageParams["promostatus"]);

            ps.Add("promoStartDate", promoStartDate.ToString("yyyy-MM-dd"));
            ps.Add("promoEndDate", promoEndDate.ToString("yyyy-MM-dd"));

            // A null id means no filter on that dimension, so the display name falls back to a
            // fixed "all" label instead of the passed name.
            if (pageParams["bTypeid"] == null)
                ps.Add("bfullname", "全部单位");
            else
                ps.Add("bfullname", pageParams["bfullname"]);

            if (pageParams["kTypeid"] == null)
                ps.Add("kfullname", "全部仓库");
            else
                ps.Add("kfullname", pageParams["kfullname"]);

            if (pageParams["pTypeid"] == null)
                ps.Add("pfullname", "全部商品");
            else
                ps.Add("pfullname", pageParams["pfullname"]);

            Context["params"] = ps;
            // The (int) cast unboxes promostatus, so the parameter must arrive as a boxed int. A
            // null throws NullReferenceException, and any other boxed numeric type throws
            // InvalidCastException.
            Context["datasource"] = new PromotionBillManagePagerSource(AppUtils.ConnectionString, pageParams["bTypeid"], pageParams["kTypeid"], pageParams["pTypeid"], (int)pageParams["promostatus"], billStartDate, billEndDate, promoStartDate, promoEndDate);
        }

        [WebMethod]
        //审核和取消审核,返回当前促销单状态
        public IHashObject AuditOrUnAudit(HashObject bill, int auditType, string pagerId)
        {
            // The returned hash is the bill's new state. It replaces the cached grid row whose
            // billname matches, and it is also returned to the script.
            IHashObject r = PromotionBillUtils.AuditOrUnAudit(bill, auditType);

            this.ModifyRowInPagerDataSourceCache(pagerId, "billname", (HashObject)r);

            return r;
        }
        [WebMethod]
        //终止和取消终止,返回当前促销单状态
        public IHashObject StopOrUnStop(HashObject bill, int stopType, string pagerId)
        {
            PromotionBillHelper helper = new PromotionBillHelper();
            // promomode is copied to a promoMode key. The switch then adds schedule fields derived
            // from daypromo and weekspromo. Mode 2 adds the weeks array. Mode 3 sets someday to
            // daypromo, some to 1 and someweek to 0. Mode 4 sets some to daypromo, someweek to the
            // first weeks entry and someday to 0. Other modes add nothing.
            bill["promoMode"] = bill["promomode"];
            // Dictionary.Add throws ArgumentException when the key already exists, so the incoming
            // bill must not already carry weeks, some, someweek or someday.
            switch (Convert.ToInt16(bill["promomode"]))
            {

                case 2:
                    ((Dictionary<string, object>)(bill)).Add("weeks", helper.GetWeeksArray(bill["weekspromo"].ToString()));
                    break;
                case 3:
                    ((Dictionary<string, object>)(bill)).Add("someday", Convert.ToInt16(bill["daypromo"]));
                    ((Dictionary<string, object>)(bill)).Add("some", 1);
                    ((Dictionary<string, object>)(bill)).Add("someweek", 0);

                    break;
                case 4:
                    ((Dictionary<string, object>)(bill)).Add("some", Convert.ToInt16(bill["daypromo"]));
                    ((Dictionary<string, object>)(bill)).Add("someweek", helper.GetWeeksArray(bill["weekspromo"].ToString())[0]);
                    ((Dictionary<string, object>)(bill)).Add("someday", 0);

                    break;
            }
            IHashObject r = PromotionBillUtils.StopOrUnStop(bill, stopType);

            this.ModifyRowInPagerDataSourceCache(pagerId, "billname", (HashObject)r);

            return r;
        }
        [WebMethod]
        //删除,返回影响行数
        public int DelPromoBill(string billName, string pagerId)
        {
            // After the delete, the cached row keyed by billName is removed so the grid stays
            // consistent. The count is returned exactly as PromotionBillUtils gives it.
            int r = PromotionBillUtils.DelPromoBill(billName);

            this.DeleteRowInPagerDataSourceCache(pagerId, "billname", billName);

            return r;
        }
        [WebMethod]
        //返回当前单状态，用于判断是否可以修改和删除
        public int ReturnBillStatus(HashObject bill)
        {
            // Opens its own DbHelper for this check. The using block disposes it even when
            // CurrentBillStatus throws.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                return PromotionBillUtils.CurrentBillStatus(dbHelper, bill);
            }
        }
        [WebMethod]
        public IHashObject RefreshGridRow(string billName, string pagerId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // This overload of CurrentBillStatus takes the bill name and returns the full row,
                // which is appended to the cached grid data.
                IHashObject r = PromotionBillUtils.CurrentBillStatus(dbHelper, billName);

                this.AddRowToPagerDataSourceCache(pagerId, r as HashObject);

                return r;
            }
        }
        [WebMethod]
        public IHashObject ModifyGridRow(string modifyBillName, string billName, string pagerId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The current row is fetched first. Then the row under the old name is removed and
                // the fresh row is added, so a renamed bill appears once, under its current name.
                IHashObject r = PromotionBillUtils.CurrentBillStatus(dbHelper, billName);

                this.DeleteRowInPagerDataSourceCache(pagerId, "billname", modifyBillName);
                this.AddRowToPagerDataSourceCache(pagerId, r as HashObject);

                return r;
            }
        }

    }

    /// <summary>
    /// Query state carried by the pager source. It is marked Serializable so that the Serializable
    /// source holding it can be serialized too.
    /// </summary>
    [Serializable]
    public class PromotionBillManageParams
    {
        public object bTypeid;
        public object pTypeid;
        public object kTypeid;
        public string sql;
        public int promoStatus;
        public DateTime billStartDate;
        public DateTime billEndDate;
        public DateTime promoStartDate;
        public DateTime promoEndDate;
        /// <summary>
        /// Sort clause taken from the grid before each query and appended after the WHERE
        /// conditions.
        /// </summary>
        public string orderStr;
    }

    /// <summary>
    /// Paged source for the promotion bill grid. The constructor stores the filters, and DoQuery
    /// runs the helper again each time the grid needs data.
    /// </summary>
    [Serializable]
    public class PromotionBillManagePagerSource : DbPagerDataSource<PromotionBillManageParams>
    {
        public PromotionBillManagePagerSource(string connectionString, object bTypeid, object kTypeid, object pTypeid, int promoStatus, DateTime billStartDate, DateTime billEndDate, DateTime promoStartDate, DateTime promoEndDate)
            : base(connectionString)
        {
            this.queryParams = new PromotionBillManageParams();
            this.queryParams.bTypeid = bTypeid;
            this.queryParams.pTypeid = pTypeid;
            this.queryParams.kTypeid = kTypeid;
            this.queryParams.promoStatus = promoStatus;
            this.queryParams.billStartDate = billStartDate;
            this.queryParams.billEndDate = billEndDate;
            this.queryParams.promoStartDate = promoStartDate;
            this.queryParams.promoEndDate = promoEndDate;

        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            PromotionBillManageHelper helper = new PromotionBillManageHelper(dbHelper);
            // The order clause is refreshed on every call, so a sort change in the grid takes
            // effect on the next query.
            queryParams.orderStr = this.GetOrderClause();
            return helper.Query(queryParams);
        }

        public class PromotionBillManageHelper
        {
            private DbHelper dbHelper;
            public PromotionBillManageHelper(DbHelper dbHelper)
            {
                this.dbHelper = dbHelper;
            }
            /// <summary>
            /// Builds the WHERE clause from four parts: fixed date conditions, optional unit, stock
            /// and product filters, and a status filter. It binds every parameter on the shared
            /// dbHelper before executing the base SELECT with these parts and the order clause
            /// appended.
            /// </summary>
            public DataTable Query(PromotionBillManageParams queryParams)
            {
                string wherestr = string.Empty;
                string filter = string.Empty;
                dbHelper.AddParameter("@billstartdate", queryParams.billStartDate);
                dbHelper.AddParameter("@billenddate", queryParams.billEndDate);
                dbHelper.AddParameter("@promostartdate", queryParams.promoStartDate);
                dbHelper.AddParameter("@promoenddate", queryParams.promoEndDate);
                // A bill matches when its billdate is inside the bill range and its promotion
                // period overlaps the promotion range, meaning it starts inside, ends inside, or
                // covers the whole range. Example: for a range of the 5th to the 10th, a bill
                // running from the 1st to the 20th matches through the third branch.
                string wheredate = string.Format("  and billdate between @billstartdate and @billenddate and (promostartdate between @promostartdate and @promoenddate or promoenddate between @promostartdate and @promoenddate or (promostartdate < @promostartdate and promoenddate > @promoenddate)) ");

                if (queryParams.bTypeid != null)
                {
                    int lBtypeID = 0;
                    // The code 00000 becomes an empty string, which makes lBtypeID 0 and both
                    // sides of the comparison empty, so every row matches. The new value is
                    // written back into queryParams and stays on the source for later queries.
                    if (queryParams.bTypeid.ToString() == "00000") queryParams.bTypeid = "";
                    lBtypeID = queryParams.bTypeid.ToString().Length;
                    dbHelper.AddParameter("@btypeid", queryParams.bTypeid);
                    dbHelper.AddParameter("@lBtypeID", lBtypeID);
                    // Compares the first min(length of b.typeid, lBtypeID) characters of both
                    // codes, so a row matches when either code is a prefix of the other. Example:
                    // with @btypeid 00001, both typeid 0000100002 and typeid 000 match. Rows whose
                    // btypeid is 0 always pass.
                    wherestr += " and (left(b.typeid,(case when length(b.typeid) >= @lBtypeID then @lBtypeID else length(b.typeid) end)) = left(@btypeid,(case when length(b.typeid) >= @lBtypeID then @lBtypeID else length(b.typeid) end)) or a.btypeid = 0) ";
                }

                if (queryParams.kTypeid != null)
                {
                    int lKtypeID = 0;
                    if (queryParams.kTypeid.ToString() == "00000") queryParams.kTypeid = "";
                    lKtypeID = queryParams.kTypeid.ToString().Length;
                    dbHelper.AddParameter("@ktypeid", queryParams.kTypeid);
                    dbHelper.AddParameter("@lKtypeID", lKtypeID);
                    // Applies the same prefix rule to the stock code; rows whose ktypeid is 0
                    // always pass.
                    wherestr += " and (left(k.typeid,(case when length(k.typeid) >= @lKtypeID then @lKtypeID else length(k.typeid) end)) = left(@ktypeid,(case when length(k.typeid) >= @lKtypeID then @lKtypeID else length(k.typeid) end)) or a.ktypeid = 0) ";
                }

                if (queryParams.pTypeid != null)
                {
                    // The product filter is a LIKE pattern built from the product type code by
                    // AppUtils.GetLeftLikeStr.
                    dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeid.ToString()));
                    wherestr += string.Format(" and p.typeid like @ptypeid");
                }

                // Case 1 selects status 0. Cases 2, 3 and 4 split status 1 by whether today is
                // before, within or after the promotion period. Case 5 selects status 2. Any other
                // value adds no status filter. These conditions match the statusname CASE in the
                // base SELECT.
                switch (queryParams.promoStatus)
                {
                    case 1:
                        filter = " and status = 0 ";
                        break;
                    case 2:
                        filter = " and status = 1 and promostartdate > curdate() ";
                        break;
                    case 3:
                        filter = " and status = 1 and curdate() between promostartdate and promoenddate";
                        break;
                    case 4:
                        filter = " and status = 1 and promoenddate < curdate()";
                        break;
                    case 5:
                        filter = " and status = 2";
                        break;
                }


                // The base SELECT ends with a profileid condition, so each appended part starts
                // with " and" to extend that WHERE.
                string sql = GetSqlAllBillList() + wheredate + wherestr + filter;

                return dbHelper.ExecuteSQL(sql + queryParams.orderStr);

            }

            /// <summary>
            /// Base query scoped to the current profile; every join also matches on profileid.
            /// </summary>
            private string GetSqlAllBillList()
            {

                // distinct collapses the repeated bill rows that the promodly join produces, one
                // per promoted product. The product columns are not selected and serve only the
                // pTypeid filter.
                return string.Format(@"select distinct a.billdate,a.number,e.fullname as efullname,a.billname,k.fullname as kfullname,b.fullname as bfullname,
	                                        concat(cast(a.promostartdate as Char),'至',cast(a.promoenddate as char)) as promodate ,a.promoStartDate,a.promoEndDate,
                                            concat(cast(a.promostarttime as Char),'至',cast(a.promoendtime as char)) as promotime,a.promostarttime , a.promoendtime,
	                                        a.promocyc,promocount,a.audittime,a.unaudittime,a.stoptime,unstoptime,summary,a.btypeid,a.ktypeid,    
	                                        a.etypeid,a.AuditNo,a.inputno,a.StopNo,a.UnAuditNo,a.UnStopNo, 
                                            e1.fullname as inputname,e2.fullname as auditname,e3.fullname as stopname,e4.fullname as unauditname,e5.fullname as unstopname, 	                                     
                                            (case when (status = 1 and promostartdate > curdate()) then '审核未执行' 
                                            when (status = 0) then '未审核' 
                                            when (status = 1 and curdate() between promostartdate and promoenddate) then '执行中'
                                            when (status = 1 and promoenddate < curdate()) then '完成'		
                                            when status=2 then '终止' end) 
                                            as statusname,status,promomode,daypromo,weekspromo     
                                            from promondx a 
	                                        left join  employee e on a.etypeid = e.id and a.profileid = e.profileid 
	                                        left join btype b on a.btypeid = b.id and a.profileid = b.profileid  
	                                        left join stock k on a.ktypeid = k.id and a.profileid = k.profileid 
                                            left join (select promodly.vchcode,p.typeid,p.id from promodly inner join ptype p on promodly.ptypeid = p.id and promodly.profileid = p.profileid and p.profileid = {0}) p
                                            on a.vchcode = p.vchcode
	                                        left join  employee e1 on a.inputno = e1.id and a.profileid = e1.profileid 
                                            left join employee e2 on a.AuditNo = e2.id and a.profileid = e2.profileid 
                                            left join employee e3 on a.StopNo = e3.id and a.profileid = e3.profileid 
                                            left join employee e4 on a.UnAuditNo = e4.id and a.profileid = e4.profileid 
                                            left join employee e5 on a.UnStopNo = e5.id and a.profileid = e5.profileid 
                                            where a.profileid = {0}", AppUtils.GetProfileId());
            }



            
        }

    }

   
}

/*
 * Holds the server-side rules for time-slot promotion bills, which live in three tables linked by
 * vchcode and scoped by profile id: promondx for the header, promodly for product lines and
 * promoplan for the run plan. Audit, unaudit, stop, resume and delete each open their own DbHelper
 * and transaction. Each derives the bill's effective state with GetCurrentBillStatus from its
 * stored status and today's date, and throws a message exception when that state forbids the
 * action. Otherwise it updates or deletes rows and commits, rolling back on any exception.
 * Save-time checks reject a duplicate bill name and overlapping product, unit, date, time,
 * customer and stock combinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Runtime.Remoting;
using Carpa.Web.Script;
using Carpa.Web.Script.CallForm;

namespace Narnia.Assistant.Promotion
{
    public static class PromotionBillUtils
    {
        /// <summary>
        /// The object array carries no names of its own, so it is matched with promoplan_fieldNames
        /// by position.
        /// </summary>
        public static void WritePromonPlan(DbHelper dbHelper, object[] fieldValues)
        {
            dbHelper.Insert("promoplan", promoplan_fieldNames, fieldValues);
        }

        /// <summary>
        /// detail supplies the values for the columns named in promodly_fieldNames.
        /// </summary>
        public static void WritePromonDly(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            dbHelper.Insert("promodly", promodly_fieldNames, detail);
        }

        /// <summary>
        /// bill supplies the header values for the columns named in promondx_fieldNames.
        /// </summary>
        public static void WritePromonNDX(DbHelper dbHelper, HashObject bill)
        {
            dbHelper.Insert("promondx", promondx_fieldNames, bill);
        }

        /// <summary>
        /// Codes 0 to 2 match what DoAudit and DoStop write to the status column: 0 unaudited, 1
        /// audited, 2 stopped. Codes 3 to 7 exist only as results of GetCurrentBillStatus, which
        /// combines the stored code with today's date.
        /// </summary>
        private enum PromoStatus
        {
            UnAudit = 0,
            AuditAndRun = 1,
            Stopped = 2,
            AuditAndNoRun = 3,
            Completed = 4,
            Expired = 5,
            NoExist = 6,
            StopExpired = 7
        }

        /// <summary>
        /// auditType 0 unaudits and records the user and time in UnAuditNo/UnAuditTime; 1 audits
        /// into AuditNo/AuditTime. The same number is written as the new status, so unaudit stores
        /// 0 and audit stores 1. Any other value returns null without opening a connection.
        /// </summary>
        public static IHashObject AuditOrUnAudit(HashObject bill, int auditType)
        {
            if (auditType == 0)
                return DoAudit(bill, "UnAuditNo", "UnAuditTime", auditType);
            else if (auditType == 1)
                return DoAudit(bill, "AuditNo", "AuditTime", auditType);
            return null;
        }

        /// <summary>
        /// stopType 1 stops and 0 resumes. DoStop writes stopType + 1 as the status, so stop stores
        /// 2 and resume stores 1, back to audited. Any other value returns null without touching
        /// the database.
        /// </summary>
        public static IHashObject StopOrUnStop(HashObject bill, int stopType)
        {
            if (stopType == 0)
                return DoStop(bill, "UnStopNo", "UnStopTime", stopType);
            else if (stopType == 1)
                return DoStop(bill, "StopNo", "StopTime", stopType);
            return null;
        }

        /// <summary>
        /// On success, returns the state DoCheckDel found just before the rows were removed.
        /// </summary>
        public static int DelPromoBill(string billName)
        {
            return DoDelPromoBill(billName);
        }

        /// <summary>
        /// Throws when the bill name is already taken in this profile; see DoCheckSave.
        /// </summary>
        public static void CheckSaveStatus(DbHelper dbHelper, HashObject bill)
        {
            DoCheckSave(dbHelper, bill);
        }

        /// <summary>
        /// Throws on the first product line that clashes with another bill; see DoCheckGoodsStatus.
        /// </summary>
        public static void CheckGoodsStatus(DbHelper dbHelper, HashObject bill)
        {
            DoCheckGoodsStatus(dbHelper, bill);
        }

        /// <summary>
        /// Returns a PromoStatus code as an int, derived from the stored status and today's date.
        /// </summary>
        public static int CurrentBillStatus(DbHelper dbHelper, HashObject bill)
        {
            return GetCurrentBillStatus(dbHelper, bill);
        }

        /// <summary>
        /// Returns the full list row built by GetSqlAllBillList for the name, including the
        /// statusname text, or null when no row matches.
        /// </summary>
        public static HashObject CurrentBillStatus(DbHelper dbHelper, string billName)
        {
            return GetCurrentBillStatus(dbHelper, billName);
        }

        /// <summary>
        /// Skips the state checks and opens no transaction of its own, so it runs in whatever the
        /// caller's DbHelper already has open.
        /// </summary>
        public static int DelNoCheckPromoBill(DbHelper dbHelper, string modifyBillName)
        {
            return DoNoCheckDelPromoBill(dbHelper, modifyBillName);
        }

        /// <summary>
        /// The check applies only when bill["audit"] is true, and that entry must hold a bool or
        /// the cast throws. An end date of today still passes because the comparison is strictly
        /// greater; an end date of yesterday throws.
        /// </summary>
        public static void CheckSaveBill(HashObject bill)
        {
            DateTime endDate = Convert.ToDateTime(bill["promoEndDate"]);
            if ((bool)bill["audit"] && DateTime.Today > endDate)
            {
                throw new Exception("单据已经过了执行时间，不能进行审核、反审核、终止、恢复等操作");
            }
        }

        /// <summary>
        /// Opens its own DbHelper, so when CheckStop calls it the read happens outside that
        /// caller's transaction.
        /// </summary>
        public static IHashObjectList DoLoadPromoPtype(string billName)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@billname", billName);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // The u subquery lists every unit of a product: the base unit from ptype as ucode
                // 1 (unit1, rate 1), plus the extra units in unitprice. Joining on ptypeid and
                // ucode picks the unit the line used, so a line with ucode 2 gets the name and
                // prices of that unitprice row. ifnull turns a missing preprice into an oriprice
                // of 0. The bill itself is found by name through the vchcode subquery.
                string sql = string.Format(
                                            @"select p.id as ptypeid,p.usercode as ptypecode, p.FullName as pfullname,p.Standard as pstandard,a.ucode,
                                            p.Type as ptype,p.Area as parea,u.uname as ptypeunit, ifnull(u.preprice,0) as oriprice ,u.recprice, a.promoprice, a.comment 
                                            from promodly a
                                            left join ptype p on a.ptypeid = p.id   
                                            left join (select id as ptypeid, 1 ucode,unit1 as uname, 1 as urate,recprice,preprice
                                                    from ptype where  profileid=@profileid AND deleted=0 AND typeid<>'00000'
                                              union all
                                              select ptypeid, ucode,uname,urate,recprice ,preprice
                                                    from unitprice where  profileid=@profileid 
                                                    order by ucode) u on (a.ptypeid = u.ptypeid AND a.ucode=u.ucode) 
                                            where a.vchcode = (select vchcode from promondx where billname = @billname and profileid = @profileid) and a.profileid = p.profileid and 
                                            a.profileid = @profileid");
                return dbHelper.Select(sql);
            }
        }

        /// <summary>
        /// Finds a promotion price for one product unit that applies at this moment to the given
        /// customer and stock; returns null when none does.
        /// </summary>
        public static IHashObject GetPromoSaleInfo(DbHelper dbHelper, ulong ptypeid, int ucode, ulong btypeid, ulong ktypeid)
        {
            IHashObject result = new HashObject();
            string sql = string.Empty;
            // Date and time are passed separately because the query tests them against separate
            // ranges: today must fall in the plan's date span, and the time of day in its daily
            // time span.
            string curDateStr = DateTime.Now.ToString("yyyy-MM-dd");
            string curTimeStr = DateTime.Now.ToString("HH:mm:ss");
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@ucode", ucode);
            dbHelper.AddParameter("@btypeid", btypeid);
            dbHelper.AddParameter("@ktypeid", ktypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@curdatestr", curDateStr);
            dbHelper.AddParameter("@curtimestr", curTimeStr);
            // Only plans with status 1 count. A plan's btypeid is widened to every btype whose
            // typeid starts with that btype's typeid. For example, a plan on a class with typeid
            // 0001 covers a customer whose typeid is 000100002. The where clause keeps the row if
            // the requested btypeid is among them, or if nothing matched at all; the latter
            // happens when the plan's btypeid names no btype row, since the pattern then becomes
            // null. Stock works the same way. Only the first row is used, and the query has no
            // order by.
            sql = @"select ifnull(b.id,0) as btypeid,ifnull(k.id,0) as ktypeid,a.profileid, a.vchcode, promoprice 
                                           from (
                                                    select a.profileid, a.vchcode, promoprice, btypeid, ktypeid 
                                                    from promodly a 
                                                    inner join promoplan b on a.vchcode = b.vchcode 
                                                    where @curdatestr between promostartdate and promoenddate and b.status = 1 
                                                    and @curtimestr BETWEEN promostarttime and promoendtime 
                                                    and a.ptypeid = @ptypeid and ucode = @ucode and a.profileid= @profileid
                                                   ) a
                                            left join btype b on  b.profileid = @profileid 
                                            and b.typeId like concat((select typeid from btype where id = a.btypeid),'%') 
                                            left join stock k on k.profileid = @profileid 
                                            and k.typeId like concat((select typeid from stock  where id = a.ktypeid),'%') 
                                            where (b.id =@btypeid or b.id is null) and (k.id = @ktypeid or k.id is null) ";
            result = dbHelper.SelectFirstRow(sql);
            if(result == null)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Columns written by WritePromonDly for one product line of a bill.
        /// </summary>
        static string[] promodly_fieldNames = 
        { 
            "dlyorder", "vchcode", "ptypeid", "ucode", "promoprice", "comment", "profileid" };

        /// <summary>
        /// Columns written by WritePromonNDX for a bill header, including all five who/when pairs
        /// and the period, cycle and mode fields.
        /// </summary>
        static string[] promondx_fieldNames = { 
            "vchcode", 
            "billname", 
            "billdate" ,
            "number" ,
            "btypeid" , 
            "ktypeid" ,
            "summary",
            "etypeid" , 
            "inputno" ,
            "auditno" ,
            "audittime" ,
            "unauditno" ,
            "unaudittime" ,
            "stopno" ,
            "stoptime" , 
            "unstopno" ,
            "unstoptime" ,
            "promoStartDate" , 
            "promoEndDate" ,
            "promoStartTime" , 
            "promoEndTime" , 
            "promocyc" ,
            "promoMode" , 
            "weekspromo" , 
            "daypromo", 
            "status" ,
            "promocount",
            "profileid"             
        };

        /// <summary>
        /// WritePromonPlan pairs these names with a plain object array, so that array has to follow
        /// this order; note that ktypeid comes before btypeid here.
        /// </summary>
        static string[] promoplan_fieldNames = { 
            "promoPlanID" , 
            "vchcode" ,
            "ktypeid" ,
            "btypeid" , 
            "promoStartDate" ,
            "promoEndDate" ,
            "promoStartTime" ,
            "promoEndTime" , 
            "Status", 
            "profileid"             
        };

        /// <summary>
        /// 检查保存的时候时段促销名称是否已存在，如果有则提示
        /// </summary>
        private static void DoCheckSave(DbHelper dbHelper, HashObject bill)
        {
            // Any existing row with the same name in this profile fails the save, whatever its
            // status or dates, so stopped and expired bills also block the name.
            string billName = bill["billname"].ToString();
            dbHelper.AddParameter("@billname", billName);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = string.Format(
                                        @"select status,promostartdate,promoenddate 
                                                  from promondx where billname = @billname and profileid = @profileid "
                                      );
            if(dbHelper.SelectFirstRow(sql) != null)
            {
                throw new Exception("时段促销名称已存在，请修改！");
            }
        }

        /// <summary>
        /// 获取当前单据的状态。
        /// </summary>
        private static int GetCurrentBillStatus(DbHelper dbHelper, HashObject bill)
        {
            // bill only needs a billname entry; DoCheckDel builds such a one-key bill.
            string billName = bill["billname"].ToString();
            dbHelper.AddParameter("@billname", billName);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = string.Format(@"select status,promostartdate,promoenddate from promondx where billname = @billname and profileid = @profileid");
            IHashObject row = dbHelper.SelectFirstRow(sql);
            // NoExist (6) is turned by each caller into its own message.
            if (row == null)
                return (int)PromoStatus.NoExist; //删除；
            int status = Convert.ToInt16(row["status"]);
            DateTime startDate = Convert.ToDateTime(row["promostartdate"]);
            DateTime endDate = Convert.ToDateTime(row["promoenddate"]);
            // Days are compared against DateTime.Today, so the start and end days count as inside
            // the period. For example, a stored status of 1 with a start date of tomorrow gives
            // AuditAndNoRun (3). The same bill gives AuditAndRun (1) on its end day and Completed
            // (4) the day after.
            DateTime curDate = DateTime.Today;
            if (status == 0 && curDate <= endDate)
                return (int)PromoStatus.UnAudit;//未审核
            else if (status == 1 && curDate >= startDate && curDate <= endDate)
                return (int)PromoStatus.AuditAndRun;//审核并执行
            else if (status == 1 && curDate < startDate)
                return (int)PromoStatus.AuditAndNoRun;//审核未执行
            else if (status == 1 && curDate > endDate)
                return (int)PromoStatus.Completed;//完成
            else if (status == 2 && curDate <= endDate)
                return (int)PromoStatus.Stopped;//已终止
            else if (status == 0 && curDate > endDate)
                return (int)PromoStatus.Expired;//已过期
            else if (status == 2 && curDate > endDate)
                return (int)PromoStatus.StopExpired; //已终止过期；
            // Stored codes other than 0, 1 and 2 match none of the branches and are returned
            // unchanged.
            return status;
        }

        /// <summary>
        /// 根据单据名称获取单据的状态。提供给明细单使用请不要删除！
        /// </summary>
        private static HashObject GetCurrentBillStatus(DbHelper dbHelper, string billName)
        {
            // GetSqlAllBillList's query and each of its subqueries filter on both of these
            // parameters.
            dbHelper.AddParameter("@billname", billName);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return (HashObject)dbHelper.SelectFirstRow(GetSqlAllBillList());
        }

        /// <summary>
        /// 检查当前单据的商品信息是否在促销结束时间内在别的时段单据中重叠。
        /// </summary>
        private static HashObject DoCheckBillInfo(DbHelper dbHelper, HashObject bill, IDictionary<string, object> detail)
        {
            // Uses promondx dates rather than promoplan, and ignores status and unit. Only the
            // first overlapping row is returned, with null btypeid and ktypeid mapped to 0;
            // DoCheckGoodsStatus uses them to decide whether to add customer and stock filters.
            string ptypeid = detail["ptypeid"].ToString();
            dbHelper.AddParameter("@promostartdate", Convert.ToDateTime(bill["promoStartDate"]));
            dbHelper.AddParameter("@promoenddate", Convert.ToDateTime(bill["promoEndDate"]));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            // This is a three-way overlap test. With a new period from day 10 to day 20, a bill
            // running 12 to 15 matches the first clause, 5 to 12 matches the second and 5 to 25
            // matches the third; 21 to 30 matches none.
            string sql = string.Format(@"  select ifnull(btypeid,0) as btypeid, ifnull(ktypeid,0) as ktypeid from promodly a inner join promondx b on a.vchcode = b.vchcode and a.profileid = b.profileid
                                                     inner join ptype p on a.ptypeid=p.id and a.profileid = p.profileid  where a.ptypeid = @ptypeid  
                                                      and (promostartdate between @promostartdate and @promoenddate or promoenddate between @promostartdate and @promoenddate
                                                      or (promostartdate < @promostartdate and promoenddate > @promoenddate)) and a.profileid = @profileid "
                                     );
            return (HashObject)dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// 检查当前单据的商品信息是否在促销结束时间内在别的时段单据中重叠。防止促销单执行结束时间以后，修改当前时段单据的商品信息，
        /// 造成促销时间和其它促销时间发生冲突。提示
        /// </summary>
        private static void DoCheckGoodsStatus(DbHelper dbHelper, HashObject bill)
        {
            // Runs one conflict query per detail line and throws on the first conflict found, so
            // the remaining lines are not checked.
            HashObject bllInfo = null;
            HashObject saleInfo;
            // bill["details"] must be a list of dictionaries, each carrying ptypeid and ucode.
            foreach (IDictionary<string, object> detail in (System.Collections.IList)bill["details"])
            {
                // sql starts empty for each line and collects the optional filters that are
                // appended to the fixed query.
                string sql = string.Empty;                
                saleInfo = DoCheckBillInfo(dbHelper, bill, detail);
                ulong btypeId = 0;
                ulong ktypeId = 0;
                ulong curBtypeId = 0;
                ulong curKtypeId = 0;
                if (saleInfo != null)
                {
                    btypeId = AppUtils.FetchValue<ulong>(saleInfo, "btypeid");
                    ktypeId = AppUtils.FetchValue<ulong>(saleInfo, "ktypeid");
                }
                curBtypeId = AppUtils.FetchValue<ulong>(bill, "btypeid");
                curKtypeId = AppUtils.FetchValue<ulong>(bill, "ktypeid");
                // The customer filter is added only when both the bill being checked and the
                // overlapping bill from DoCheckBillInfo name a customer. The two customers then
                // clash if one's typeid is a prefix of the other's, meaning they are the same or
                // one lies in the other's class. When either side has no customer, every customer
                // clashes.
                if (curBtypeId != 0 && saleInfo != null && btypeId != 0)
                {
                    dbHelper.AddParameter("@btypeid", bill["btypeid"]);
                    sql += " and (@btypeid in (select id from btype where typeid like\r\n                                                          concat((select typeid from btype where id = b.btypeid and profileid = @profileid),'%')\r\n                                                          and profileid = @profileid )\r\n                                            or b.btypeid in (select id from btype where typeid like\r\n                                                          concat((select typeid from btype where id = @btypeid and profileid = @profileid),'%')\r\n                                                          and profileid = @profileid ) )";
                }
                // The stock filter follows the same rule, using the stock table and ktypeid.
                if (curKtypeId != 0 && saleInfo != null && ktypeId != 0)
                {
                    dbHelper.AddParameter("@ktypeid", bill["ktypeid"]);
                    sql += " and (@ktypeid in (select id from stock where typeid like\r\n                                                          concat((select typeid from stock where id = b.ktypeid and profileid = @profileid),'%')\r\n                                                          and profileid = @profileid )\r\n                                          or b.ktypeid in (select id from stock where typeid like\r\n                                                          concat((select typeid from stock where id = @ktypeid and profileid = @profileid),'%')\r\n                                                          and profileid = @profileid ))";
                }

                // When bill["save"] is false, rows of a bill with this same name are left out, so
                // an existing bill is not reported as clashing with itself.
                if(!Convert.ToBoolean(bill["save"]))
                {
                    sql += " and b.billname<>@billname";
                }

                string ptypeid = detail["ptypeid"].ToString();
                dbHelper.AddParameter("@promostartdate", Convert.ToDateTime(bill["promoStartDate"]));
                dbHelper.AddParameter("@promoenddate", Convert.ToDateTime(bill["promoEndDate"]));
                dbHelper.AddParameter("@promostarttime", Convert.ToDateTime(bill["promoStartTime"]));
                dbHelper.AddParameter("@promoendtime", Convert.ToDateTime(bill["promoEndTime"]));
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@billname", bill["billname"]);
                // A clash means the same product and unit, overlapping promoplan dates,
                // overlapping daily times (the same three-way test as DoCheckBillInfo) and a
                // header whose status is not 2. Stopped bills therefore never block.
                string ssql = string.Format(
                                             @"select  b.billname,p.fullname,a.ucode from promodly a
                                                      inner join promondx b on a.vchcode = b.vchcode and a.profileid = b.profileid
                                                      inner join ptype  p on a.ptypeid=p.id  and a.profileid = p.profileid  
                                                      inner join promoplan plan on a.vchcode = plan.vchcode and a.profileid = plan.profileid 
                                                      where a.ptypeid = @ptypeid and (plan.promostartdate between @promostartdate and @promoenddate or plan.promoenddate between @promostartdate and @promoenddate
                                                      or (plan.promostartdate < @promostartdate and plan.promoenddate > @promoenddate)) 
                                                      and (plan.promostarttime between @promostarttime and @promoendtime or plan.promoendtime between @promostarttime and @promoendtime
                                                      or (plan.promostarttime < @promostarttime and plan.promoendtime > @promoendtime))
                                                      and a.profileid = @profileid  and b.status <>2 and a.ucode =@ucode   " + sql
                                           );
                dbHelper.AddParameter("@ucode", detail["ucode"]);
                bllInfo = (HashObject)dbHelper.SelectFirstRow(ssql);
                if (bllInfo != null)
                {
                    // The message names the product and the bill it clashes with.
                    throw new Exception(bllInfo["fullname"].ToString() + "商品促销价格已经在" + bllInfo["billname"].ToString() + "时段促销单中存在，请修改！");
                }
            }
        }
        
        /// <summary>
        /// Used for both audit and unaudit, so either action is allowed only while the bill is
        /// UnAudit or AuditAndNoRun, or holds an unlisted stored code. Once a bill is running,
        /// completed, expired or stopped, this check refuses it.
        /// </summary>
        private static void CheckAudit(DbHelper dbHelper, HashObject bill)
        {
            int curBillStatus = GetCurrentBillStatus(dbHelper, bill);
          
            if (curBillStatus == (int)PromoStatus.AuditAndRun)
            {
                throw new Exception("单据正在执行中，不能进行当前操作");
            }
            if (curBillStatus == (int)PromoStatus.Stopped)
            {
                throw new Exception("单据已终止，不能进行当前操作");
            }
            if (curBillStatus == (int)PromoStatus.Completed)
            {
                throw new Exception("单据已经完成，不能进行当前操作");
            }
            if (curBillStatus == (int)PromoStatus.Expired)
            {
                throw new Exception("单据已经过了执行时间，不能进行审核、反审核、终止、恢复等操作");
            }
            if (curBillStatus == (int)PromoStatus.StopExpired)
            {
                throw new Exception("单据已终止，不能进行当前操作");
            }
            if (curBillStatus == (int)PromoStatus.NoExist)
            {
                throw new Exception("单据不存在！");
            }
        }
      
        /// <summary>
        /// Stop and resume get past these checks only while the bill is AuditAndRun or Stopped, or
        /// holds an unlisted stored code.
        /// </summary>
        private static void CheckStop(DbHelper dbHelper, HashObject bill)
        {
            int curBillStatus = GetCurrentBillStatus(dbHelper, bill);
            // Fills details from the database when the caller gave none, so the bill passed to the
            // goods check below carries its product lines.
            if (bill["details"] == null)
                bill["details"] = DoLoadPromoPtype(bill["billname"].ToString());
            if (curBillStatus == (int)PromoStatus.UnAudit)
            {
                throw new Exception("单据还没审核或已被反审核，不能终止！");
            }
            if (curBillStatus == (int)PromoStatus.AuditAndNoRun)
            {
                throw new Exception("单据还没到执行时间，不能终止");
            }
            if (curBillStatus == (int)PromoStatus.Completed)
            {
                throw new Exception("单据已经过了执行时间，不能进行审核、反审核、终止、恢复等操作");
            }
            if (curBillStatus == (int)PromoStatus.Expired)
            {
                throw new Exception("单据已经过了执行时间，不能进行审核、反审核、终止、恢复等操作");
            }
            if (curBillStatus == (int)PromoStatus.StopExpired)
            {
                throw new Exception("单据已经过了执行时间，不能进行审核、反审核、终止、恢复等操作");
            }
            if (curBillStatus == (int)PromoStatus.NoExist)
            {
                throw new Exception("单据还没审核或已被反审核，不能终止！");
            }
            // Only a resume (stoptype 0, set by DoStop) re-checks product overlaps. Resuming
            // stores status 1 again, and the conflict query only ignores bills with status 2. This
            // check goes through PromotionBillHelper, not this class's CheckGoodsStatus.
            if(Convert.ToInt16(bill["stoptype"]) == 0)
            {
                PromotionBillHelper helper = new PromotionBillHelper();
                helper.CheckGoodsStatus(dbHelper, bill);
            }
        }

        /// <summary>
        /// The state check and both updates share one transaction, so a failure in the second
        /// update also undoes the first.
        /// </summary>
        private static IHashObject DoAudit(HashObject bill, string auditNo, string aduitTime, int auditType)
        {
            IHashObject result = new HashObject();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                AppUtils.CheckProfileCanModify(dbHelper);
                string billName = AppUtils.FetchValue<string>(bill, "billname");
                string sql = string.Empty;
                try
                {
                    CheckAudit(dbHelper, bill);
                    dbHelper.AddParameter("@audittype", auditType);
                    dbHelper.AddParameter("@auditno", AppUtils.GetLoginUserId());
                    dbHelper.AddParameter("@audittime", DateTime.Now);
                    dbHelper.AddParameter("@billname", billName);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // auditNo and aduitTime are column names spliced into the SQL text, taken from
                    // AuditOrUnAudit's fixed literals; the values themselves go through
                    // parameters.
                    sql = string.Format(
                                         @"update promondx set status = @audittype," + auditNo + " = @auditno," + aduitTime + @" =@audittime where billname = @billname    
                                    and profileid = @profileid "
                                       );
                    dbHelper.ExecuteNonQuerySQL(sql);
                    dbHelper.AddParameter("@audittype", auditType);
                    dbHelper.AddParameter("@billname", billName);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // The promoplan rows are found through the header's vchcode and get the same
                    // status. GetPromoSaleInfo filters on promoplan.status = 1, so auditing makes
                    // the plan usable there and unauditing removes it.
                    sql = string.Format(
                                         @"update promoplan set status = @audittype where vchcode = (select distinct vchcode from promondx where billname =  @billname
                                    and profileid = @profileid) and profileid = @profileid"
                                       );
                    dbHelper.ExecuteNonQuerySQL(sql);
                    // The returned row is read inside the transaction before commit, so it already
                    // shows the new status and the recorded user.
                    result = GetCurrentBillStatus(dbHelper, billName);
                    dbHelper.CommitTransaction();
                }
                catch 
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Works like DoAudit, but with CheckStop and a status of stopType + 1.
        /// </summary>
        private static IHashObject DoStop(HashObject bill, string stopNo, string stopTime, int stopType)
        {
            IHashObject result = new HashObject();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    string billName = AppUtils.FetchValue<string>(bill, "billname");
                    string sql = string.Empty;
                    // stoptype on the bill tells CheckStop whether this is a resume, and so
                    // whether to run the goods overlap check.
                    bill["stoptype"] = stopType;
                    CheckStop(dbHelper, bill);
                    // The status written is stopType + 1: stop (1) writes 2 and resume (0) writes
                    // 1.
                    dbHelper.AddParameter("@stoptype", (stopType + 1));
                    dbHelper.AddParameter("@stopno", AppUtils.GetLoginUserId());
                    dbHelper.AddParameter("@stoptime", DateTime.Now);
                    dbHelper.AddParameter("@billname", billName);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    sql = string.Format(
                                         @"update promondx set status = @stoptype," + stopNo + " = @stopno," + stopTime + @" = @stoptime where billname = @billname
                                  and profileid =@profileid  "
                                       );
                    dbHelper.ExecuteNonQuerySQL(sql);
                    dbHelper.AddParameter("@stoptype", (stopType + 1));
                    dbHelper.AddParameter("@billname", billName);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // promoplan takes the same status, so a stopped plan drops out of
                    // GetPromoSaleInfo's status = 1 filter and a resumed one comes back.
                    sql = string.Format(
                                         @"update promoplan set status = @stoptype where vchcode = (select vchcode from promondx where billname =  @billname 
                                  and profileid = @profileid) and profileid = @profileid ", stopType + 1, billName, AppUtils.GetProfileId()
                                       );
                    dbHelper.ExecuteNonQuerySQL(sql);
                    result = GetCurrentBillStatus(dbHelper, billName);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Only UnAudit (0), Expired (5) or an unlisted stored code get through. Every state
        /// reached by auditing is refused with the same message, and a missing bill is reported as
        /// already deleted. The state found is returned.
        /// </summary>
        private static int DoCheckDel(DbHelper dbHelper, string billName)
        {
            HashObject bill = new HashObject();
            bill.Add("billname", billName);
            int curBillStatus = GetCurrentBillStatus(dbHelper, bill);
            if (curBillStatus == (int)PromoStatus.AuditAndRun)
            {
                throw new Exception("已经审核的单据不能删除！");
            }
            else if (curBillStatus == (int)PromoStatus.Stopped)
            {
                throw new Exception("已经审核的单据不能删除！");
            }
            else if (curBillStatus == (int)PromoStatus.AuditAndNoRun)
            {
                throw new Exception("已经审核的单据不能删除！");
            }
            else if (curBillStatus == (int)PromoStatus.Completed)
            {
                throw new Exception("已经审核的单据不能删除！");
            }
            else if (curBillStatus == (int)PromoStatus.StopExpired)
            {
                throw new Exception("已经审核的单据不能删除！");
            }
            else if (curBillStatus == (int)PromoStatus.NoExist)
            {
                throw new Exception("促销单已经被删除！");
            }
            return curBillStatus;
        }

        /// <summary>
        /// The state check and the three deletes share one transaction. On success the value from
        /// DoCheckDel is returned, such as 0 for an unaudited bill or 5 for an expired one.
        /// </summary>
        private static int DoDelPromoBill(string billName)
        {
            int result = 0;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    result = DoCheckDel(dbHelper, billName);
                    DoNoCheckDelPromoBill(dbHelper, billName);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    result = -1;
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// vchcode is looked up once by name and then used to delete the header, its lines and its
        /// plan rows in one batch. The return value is whatever ExecuteNonQuerySQL reports for that
        /// batch.
        /// </summary>
        private static int DoNoCheckDelPromoBill(DbHelper dbHelper, string billName)
        {
            int result = 0;
            dbHelper.AddParameter("@billname", billName);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // A missing bill gives a null scalar here, and vchcode.ToString() then throws.
            object vchcode = dbHelper.ExecuteScalerSQL(string.Format(@"select vchcode from promondx where billname = @billname and profileid = @profileid"));
            dbHelper.AddParameter("@vchcode", vchcode.ToString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            result = dbHelper.ExecuteNonQuerySQL(string.Format(
                                                                @"delete from promondx where vchcode = @vchcode and profileid =@profileid;
                                                                                 delete from promodly  where vchcode = @vchcode  and profileid = @profileid;
                                                                                 delete from promoplan where vchcode =@vchcode  and profileid = @profileid;"
                                                                             ));
            return result;
        }

        private static string GetSqlAllBillList()
        {
            // promodate and promotime join start and end with 至 for display. statusname is text:
            // status 0 reads as unaudited whatever the date, and 2 as stopped. Status 1 splits by
            // today's date into not yet running, running or completed, and other codes give null,
            // so there is no expired label. Each role's employee name comes from its own subquery
            // for this bill. The promodly/ptype join repeats the header once per line, which
            // distinct folds back.
            return string.Format(@"select distinct a.billdate,a.number,e.fullname as efullname,a.billname,k.fullname as kfullname,b.fullname as bfullname,
                                                  concat(cast(a.promostartdate as Char),'至',cast(a.promoenddate as char)) as promodate ,a.promostartdate,a.promoenddate,
                                                  concat(cast(a.promostarttime as Char),'至',cast(a.promoendtime as char)) as promotime,a.promostarttime,a.promoendtime,
                                                 a.promocyc,promocount,a.audittime,a.unaudittime,a.stoptime,unstoptime,summary,a.btypeid,a.ktypeid,       
                                                 a.etypeid,a.AuditNo,a.inputno,a.StopNo,a.UnAuditNo,a.UnStopNo, inputname,auditname,stopname,unauditname,unstopname, 	                                     
                                                 (case when (status = 1 and promostartdate > curdate()) then '审核未执行' 
                                                 when (status = 0) then '未审核' 
                                                 when (status = 1 and curdate() between promostartdate and promoenddate) then '执行中'
                                                 when (status = 1 and promoenddate < curdate()) then '完成'		
                                                 when status=2 then '终止' end) 
                                                 as statusname,ifnull(promomode,0) as promomode,daypromo,weekspromo,status   
                                                 from promondx a 
                                                 left join  employee e on a.etypeid = e.id and a.profileid = e.profileid 
                                                 left join btype b on a.btypeid = b.id and a.profileid = b.profileid 
                                                 left join stock k on a.ktypeid = k.id and a.profileid = k.profileid 
                                                 left join (select promodly.vchcode,p.typeid,p.id from promodly inner join ptype p on promodly.ptypeid = p.id and promodly.profileid = p.profileid and p.profileid = @profileid) p
                                                 on a.vchcode = p.vchcode
                                                 left join (
                                                           select distinct a.inputno,e.FullName as inputname   from promondx a inner join employee e on a.inputno = e.id 
                                                            where a.profileid = e.profileid and  e.profileid = @profileid and billname = @billname 
                                                           ) ip on a.inputno = ip.inputno 
                                                 left join (
                                                            select distinct a.AuditNo,e.FullName as auditname   from promondx a inner join employee e on a.Auditno = e.id
                                                              where a.profileid = e.profileid and  e.profileid = @profileid  and billname = @billname                         
                                                            ) ad on a.AuditNo = ad.AuditNo 
                                                 left join  (
                                                            select distinct a.StopNo,e.FullName as stopname   from promondx a inner join employee e on a.StopNo = e.id
                                                             where a.profileid = e.profileid and  e.profileid = @profileid and billname = @billname                                                  
                                                            ) sp on a.StopNo = sp.StopNo 
                                                 left join (
                                                            select distinct a.UnAuditNo,e.FullName as unauditname   from promondx a inner join employee e on a.UnAuditNo    = e.id
                                                              where a.profileid = e.profileid and  e.profileid = @profileid and billname = @billname                                
                                                             ) uad on a.UnAuditNo = uad.UnAuditNo
                                                left join (
                                                            select distinct a.UnStopNo,e.FullName as unstopname   from promondx a inner join employee e on a.unstopno    = e.id
                                                            where a.profileid = e.profileid and  e.profileid = @profileid  and billname = @billname                                           
                                                            ) usp on a.UnStopNo = usp.UnStopNo where a.profileid = @profileid and billname = @billname");
        }
    }
}

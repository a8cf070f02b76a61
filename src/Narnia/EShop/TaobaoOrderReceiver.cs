/*
 * Polls the Taobao subscription service every five minutes and turns each returned order into a
 * subscribe record plus a new or extended company in the master database. The static constructor
 * builds the single instance. Start sets the interval and enables the timer, and Stop clears isRun
 * before disabling it. Each tick reads the newest stored gmtCreateDate and fetches orders from
 * then until an hour ahead. Every order is handled in its own transaction through
 * WriteSubscribeInfo, FindComanyInfo and then either registration or ModifyCompanyInfo.
 */
using System;
using System.Linq;
using Carpa.Logging;
using Carpa.Web.Script;
using System.Timers;
using Narnia.Home;

namespace Narnia.EShop
{
    /// <summary>
    /// 线程定时监听淘宝定购记录
    /// </summary>
    public class TaobaoOrderReceiver
    {
        /// <summary>
        /// Raises timer_Elapsed. It is disabled for the length of each run and turned back on
        /// afterwards only while isRun is set.
        /// </summary>
        Timer timer;

        //定时器是否运行
        bool isRun;

        //数据库连接字符串
        string connStr;

        /// <summary>
        /// The sole instance, created by the static constructor; Start and Stop act on it, so
        /// callers never hold an object of this class.
        /// </summary>
        private static TaobaoOrderReceiver instance;

        private TaobaoOrderReceiver()
        {
            this.connStr = AppUtils.MasterConnectionString;
            this.timer = new Timer();
            this.timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
        }

        static TaobaoOrderReceiver()
        {
            instance = new TaobaoOrderReceiver();
        }

        public static void Start()
        {
            // 5 * 60 * 1000 = 300000 ms, five minutes between polls. Start must run before any
            // tick can happen, because a new System.Timers.Timer is created disabled.
            instance.timer.Interval = 5 * 60 * 1000; //毫秒
            instance.timer.Enabled = true;
            instance.isRun = true;
        }

        public static void Stop()
        {
            // isRun is cleared first so that a tick already running sees it in its finally block
            // and does not re-enable the timer.
            instance.isRun = false;
            instance.timer.Enabled = false;
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            using (DbHelper dbHelper = new DbHelper(this.connStr, true))
            {
                // System.Timers.Timer raises Elapsed on pool threads, so the timer is stopped for
                // the whole run to keep two polls from working on the same subscribe data at once.
                timer.Enabled = false;
                try
                {
                    // The window defaults to yesterday 00:00 through one hour past now; e.g. at
                    // 2:30 pm on day D with an empty subscribe table it covers D-1 00:00 to D 3:30
                    // pm.
                    DateTime startTime = DateTime.Today.AddDays(-1);
                    DateTime endTime = DateTime.Now.AddHours(1);
                    IHashObject row = dbHelper.SelectFirstRow("select * from subscribe order by gmtCreateDate desc limit 1");
                    // When subscriptions exist, the window starts at the newest stored
                    // gmtCreateDate instead, so orders from that instant can come back again; the
                    // duplicate lookup in WriteSubscribeInfo skips them.
                    if (row != null) startTime = row.GetValue<DateTime>("gmtcreatedate");
                    //取最后一次以后的订购记录
                    string taobaoArticleCode = System.Configuration.ConfigurationManager.AppSettings["taobaoArticleCode"];
                    TaobaoGateway taobaoService = new TaobaoGateway();
                    IHashObjectList orders = taobaoService.QueryTaobaoOrderInfo(taobaoArticleCode, startTime, endTime);
                    foreach (IHashObject order in orders)
                    {
                        // A failing order rolls back only its own writes and is logged, and the
                        // loop goes on with the next order.
                        dbHelper.BeginTransaction();//每个订购单独一个事务
                        try
                        {
                            string taobaoAccount = order.GetValue<string>("nick");
                            DateTime validateDate = order.GetValue<DateTime>("ordercyclestart");
                            DateTime invalidateDate = order.GetValue<DateTime>("ordercycleend");
                            // totalpayfee is divided by 100 into the stored total; e.g. 9900
                            // becomes 99, and any result above zero marks the company as charged.
                            decimal total = order.GetValue<decimal>("totalpayfee") / 100;
                            DateTime gmtCreateDate = order.GetValue<DateTime>("create");
                            //新增或续费写日志
                            int versionNo = 1;
                            // Version, old version and status are fixed for every order, so the
                            // duplicate check in WriteSubscribeInfo in practice tells orders apart
                            // by account, cycle start and biztype.
                            int oldversionNo = 1;
                            int status = 2;
                            int subscType = order.GetValue<int>("biztype");
                            WriteSubscribeInfo(dbHelper, taobaoAccount, validateDate, invalidateDate, total,
                                subscType, versionNo, oldversionNo, status, gmtCreateDate);
                            //检查是否有该公司
                            bool isCharged = total > 0;
                            // The lookup ends in FOR UPDATE and runs inside this order's
                            // transaction, so the matching company rows stay locked until commit
                            // or rollback.
                            IHashObject company = FindComanyInfo(dbHelper, taobaoAccount);
                            if (company == null)//新增时注册信息
                            {
                                RegsiterHelper helper = new RegsiterHelper(dbHelper);
                                helper.Register(taobaoAccount, validateDate, invalidateDate, versionNo, isCharged);
                            }
                            else
                            {
                                //修改公司的过期时间，不产生修改日志，
                                ulong companyId = (ulong)company["companyid"];
                                // The new expiry is the later of AppUtils.GetInvalidateDate() and
                                // the order's cycle end; when the former is later, the order's end
                                // date is not used.
                                DateTime invalidate = AppUtils.GetInvalidateDate();
                                if (invalidateDate > invalidate) invalidate = invalidateDate;
                                ModifyCompanyInfo(dbHelper, companyId, validateDate, invalidate, versionNo, isCharged);
                            }
                            dbHelper.CommitTransaction();
                        }
                        catch (Exception exception)
                        {
                            dbHelper.RollbackTransaction();
                            Log.Info(exception);
                        }
                    }
                }
                finally//如果错误继续
                {
                    // Reached on success and on error alike, so one failing poll does not stop
                    // later ones unless Stop was called.
                    if (isRun)
                        timer.Enabled = true;
                }
            }
        }
        /// <summary>
        /// 查找公司
        /// </summary>
        /// <param name="masterDbHelper"></param>
        /// <param name="taobaoAccount"></param>
        /// <returns></returns>
        public IHashObject FindComanyInfo(DbHelper masterDbHelper, string taobaoAccount)
        {
            // Matches the company whose name equals the Taobao nick and joins its profile with no
            // enddate and that profile's server. A company with no profile row also passes, since
            // p.enddate is then null. The row lock only lasts if the caller holds a transaction.
            masterDbHelper.AddParameter("@taobaoAccount", taobaoAccount);
            return masterDbHelper.SelectFirstRow(@"select c.id as companyid, c.name as companyname, c.contactor,c.phone,
                          p.id as profileid, p.databasename,
                          s.hostaddress,s.username,s.password,s.port, 
                          ifnull(c.smsaccount, '') as smsaccount,
                          c.validateDate, c.invalidateDate, c.versionNo
                        from company c 
                           left join profile p on c.id=p.companyid
                           left join server s on p.serverid=s.id                           
                        where c.name=@taobaoAccount and p.enddate is null
                        for update");
        }

        internal void ModifyCompanyInfo(DbHelper masterDbHelper, ulong companyId, DateTime validateDate,
            DateTime invalidateDate, int versinNo, bool isCharged)
        {
            // Update is given only id, invalidatedate, versionno and, for a paid order, ischarged.
            // A free renewal therefore never sets ischarged back to false.
            IHashObject newCompany = new HashObject();
            newCompany["id"] = companyId;
            newCompany["invalidatedate"] = invalidateDate;
            if (isCharged)
                newCompany["ischarged"] = true;
            newCompany["versionno"] = versinNo;
            masterDbHelper.Update("company", "id", newCompany);
        }

        public void WriteSubscribeInfo(DbHelper masterDbHelper, string taobaoAccount, DateTime validateDate,
            DateTime invalidateDate, decimal total, decimal subscType, int versionNo, int oldVersionNo,
            int status, DateTime gmtCreateDate)
        {
            // Looks for an existing subscribe row with the same account, cycle start, type,
            // version, old version and status before anything is written.
            masterDbHelper.AddParameter("@taobaoAccount", taobaoAccount);
            masterDbHelper.AddParameter("@validateDate", validateDate);
            masterDbHelper.AddParameter("@invalidateDate", invalidateDate);
            masterDbHelper.AddParameter("@subscType", subscType);
            masterDbHelper.AddParameter("@versionNo", versionNo);
            masterDbHelper.AddParameter("@oldVersionNo", oldVersionNo);
            masterDbHelper.AddParameter("@status", status);
            IHashObject row = masterDbHelper.SelectFirstRow(@"select id from subscribe where 
                         taobaoAccount=@taobaoAccount and 
                         validateDate=@validateDate and 
                         subscType=@subscType and
                         versionNo=@versionNo and 
                         oldVersionNo = @oldVersionNo and 
                         status = @status
                  limit 1");
            // A match means the order is already stored, so nothing is written. Otherwise the row
            // is inserted with a new id and the local time as addtime.
            if (row != null) return;
            IHashObject subscribe = new HashObject();
            subscribe["id"] = DbHelper.NewCuid();
            subscribe["addtime"] = DateTime.Now;
            subscribe["taobaoAccount"] = taobaoAccount;
            subscribe["validateDate"] = validateDate;
            subscribe["invalidateDate"] = invalidateDate;
            subscribe["total"] = total;
            subscribe["subscType"] = subscType;
            subscribe["versionNo"] = versionNo;
            subscribe["oldVersionNo"] = oldVersionNo;
            subscribe["status"] = status;
            subscribe["gmtCreateDate"] = gmtCreateDate;
            masterDbHelper.Insert("subscribe", subscribe);
        }

        public static void Test()
        {
        }
    }
}

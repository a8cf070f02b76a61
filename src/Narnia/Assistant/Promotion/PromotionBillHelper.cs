/*
 * Builds the field sets that a promotion bill screen loads for a new, modified, read-only or
 * history bill, and saves or replaces a bill inside one database transaction. Loading reads the
 * stored header through PromotionBillUtils.CurrentBillStatus and maps its status and promotion
 * mode (1 one-off, 2 weekly, 3 day of month, 4 nth weekday of month) to values and control flags.
 * Saving validates first, then SavePromonDly writes the detail rows, expands the recurrence into
 * dated plan rows and writes the header last. The bill HashObject is changed in place along the
 * way: ids, status, cycle text and count are added, and promoStartDate/promoEndDate are
 * overwritten for each plan date, then restored before the header is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa;

namespace Narnia.Assistant.Promotion
{
    /// <summary> 
    /// PromotionBillHelper的摘要说明。
    /// </summary>
    public class PromotionBillHelper
    {
        public PromotionBillHelper()
        {
        }

        /// <summary>
        /// 促销单，根据模式分发到不同的处理模块
        /// </summary>
        /// <param name="mode">模式，new表示新建，modify表示修改，read表示只读，historybill表示历史</param>
        /// <param name="billName">单据的cuid</param>
        /// <param name="modifyBillName">反写各种单据时使用</param>
        /// <returns></returns>
        public HashObject PromoBill(string mode, object billName, object modifyBillName)
        {
            HashObject ret = new HashObject();
            // Only the exact string "new" gets fresh defaults; every other mode loads the stored
            // bill named by billName, and that mode string is passed through as "billmode". The
            // empty HashObject created above is always replaced.
            if (mode == "new")
                ret = DoNewPromoBill();
            else
                ret = DoPrevPromoBill(mode, billName, modifyBillName);
            return ret;
        }

        /// <summary>
        /// 为促销单初始化而需要提供的参数
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="billName"></param>
        /// <returns></returns>
        public HashObject InitPromoParamsData(string mode, object billName)
        {
            // Both permission flags are read for the logged-in user once, before dispatch, so each
            // Init method receives them ready-made; the helper is disposed by the using block even
            // when a branch returns from inside it.
            using (DbHelper dbhelper = AppUtils.CreateDbHelper())
            {
                //记载后台是否可以执行某一个动作
                bool canaudit = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillAudit, LimitAction.ViewOrExecute);
                bool canstop = UserLimitPower.GetLoginUserPower (LimitName.PromotionBillStop, LimitAction.ViewOrExecute);

                // "modify" and "read" share InitModifyBillParams and differ only in the onlyRead
                // flag, which switches every editing flag off.
                if (mode=="new")
                    return InitNewBillParams(dbhelper, canaudit, canstop);
                if (mode == "modify")
                    return InitModifyBillParams(dbhelper, billName, canaudit, canstop, false);
                if (mode == "read")
                    return InitModifyBillParams(dbhelper, billName, canaudit, canstop, true);
                if (mode == "historybill")
                    return InitHistoryBillParams(dbhelper, billName, canaudit, canstop);

                // Any mode other than the four listed returns null, so callers must check for it.
                return null;
            }
        }

        /// <summary>
        /// 处理新建单据
        /// </summary>
        /// <returns></returns>
        private HashObject DoNewPromoBill()
        {
            // Dates for a new bill are all today, formatted with ToShortDateString and so
            // following the current culture, while loaded bills use "yyyy-MM-dd".
            HashObject ret = new HashObject();
            ret.Add("days", LoadMonthDays());
            ret.Add("loginUserName", AppUtils.GetLoginUserName());
            ret.Add("billmode", "new");
            ret.Add("billdate", DateTime.Now.ToShortDateString());
            ret.Add("promoStartDate", DateTime.Now.ToShortDateString());
            ret.Add("promoEndDate", DateTime.Now.ToShortDateString());
            ret.Add("summary", null);
            ret.Add("number", null);

            //默认为一次性
            ret.Add("promode", 1);

            return ret;
        }

        /// <summary>
        /// 处理修改、浏览、历史单据
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="billName"></param>
        /// <param name="modifyBillName"></param>
        /// <returns></returns>
        private HashObject DoPrevPromoBill(string mode, object billName, object modifyBillName)
        {
            using (DbHelper dbhelper = AppUtils.CreateDbHelper())
            {
                HashObject ret = new HashObject();
                //得到指定单据的所有单头信息
                HashObject rec = PromotionBillUtils.CurrentBillStatus(dbhelper, billName.ToString());

                // This check also covers read and history modes, which reach this method through
                // PromoBill the same way.
                if (rec == null)
                    throw new Exception("促销单已经被删除，不能修改！");

                ret.Add("days", LoadMonthDays());
                ret.Add("loginUserName", AppUtils.GetLoginUserName());
                ret.Add("billmode", mode);

                //获取促销模式
                int promomode = Convert.ToInt16(rec["promomode"]);

                ret.Add("billname", billName.ToString());

                ret.Add("promoStartDate", Convert.ToDateTime(rec["promostartdate"]).ToString("yyyy-MM-dd"));
                ret.Add("promoEndDate", Convert.ToDateTime(rec["promoenddate"]).ToString("yyyy-MM-dd"));
                ret.Add("bfullname", Convert.ToString(rec["bfullname"]));
                ret.Add("kfullname", Convert.ToString(rec["kfullname"]));
                ret.Add("btypeid", rec["btypeid"]);
                ret.Add("ktypeid", rec["ktypeid"]);
                ret.Add("summary", Convert.ToString(rec["summary"]));
                ret.Add("pcount", Convert.ToString(rec["promocount"]));
                // Detail lines are loaded separately by bill id rather than taken from the header
                // record.
                ret.Add("details", PromotionBillUtils.DoLoadPromoPtype(billName.ToString()));

                ret.Add("modifybillname", modifyBillName);

                // A history bill works as a template for a new one: it gets today's bill date and
                // none of the number, input, audit or stop fields of the stored bill.
                if (mode == "historybill")
                {
                    ret.Add("billdate", DateTime.Now.ToShortDateString());
                    ret.Add("efullname", Convert.ToString(rec["efullname"]));
                    ret.Add("etypeid", rec["etypeid"]);
                }
                else
                {
                    ret.Add("inputno", rec["inputno"]);
                    ret.Add("auditno", rec["auditno"]);
                    ret.Add("audittime", rec["audittime"]);
                    ret.Add("unauditno", rec["unauditno"]);
                    ret.Add("unaudittime", rec["unaudittime"]);
                    ret.Add("stopno", rec["stopno"]);
                    ret.Add("stoptime", rec["stoptime"]);
                    ret.Add("unstopno", rec["unstopno"]);
                    ret.Add("unstoptime", rec["unstoptime"]);
                    ret.Add("billdate", Convert.ToDateTime(rec["billdate"]).ToString("yyyy-MM-dd"));
                    ret.Add("efullname", Convert.ToString(rec["efullname"]));
                    ret.Add("etypeid", rec["etypeid"]);
                    ret.Add("number", Convert.ToString(rec["number"]));
                    ret.Add("daypromo", rec["daypromo"]);
                }

                //处理特殊的控件
                switch (promomode)
                {
                    case 1: ret.Add("promode", promomode); //promomode是促销单里存储的促销模式
                        break;
                    case 2: ret.Add("promode", promomode);
                        // weekspromo is a seven-character flag string indexed by day of week from
                        // Sunday; for example "0101000" becomes the day list [1, 3].
                        ret.Add("weeks", GetWeeksArray(rec["weekspromo"].ToString()));
                        break;
                    case 3: ret.Add("promode", promomode);
                        ret.Add("someday", Convert.ToInt16(rec["daypromo"])); //第几天
                        ret.Add("some", 1);
                        ret.Add("someweek", 0);
                        break;
                    case 4: ret.Add("promode", 3);
                        ret.Add("some", Convert.ToInt16(rec["daypromo"]));  //第几个
                        // A mode 4 bill stores a single weekday flag, so the first index is taken;
                        // for "0010000" someweek becomes 2. The stored string must hold at least
                        // one character other than '0', or indexing [0] throws.
                        ret.Add("someweek", GetWeeksArray(rec["weekspromo"].ToString())[0]);
                        ret.Add("someday", 0);
                        break;
                }

                return ret;
            }
        }

        /// <summary>
        /// 产生月份中所对应的30天
        /// </summary>
        /// <returns></returns>
        private string[] LoadMonthDays()
        {
            // Index i stands for day i+1 of the month and index 30 for the last day, the same
            // encoding that "someday" uses in GetEveryMonthSomeDay and GetPromoCyc.
            string[] days = new string[31];
            for (int i = 0; i < 30; i++)
                days[i] = "第" + (i + 1).ToString() + "天";
            days[30] = "最后一天";
            return days;
        }

        /// <summary>
        /// 初始化新建单据该提供的数据
        /// </summary>
        /// <param name="dbhelper"></param>
        /// <returns></returns>
        private HashObject InitNewBillParams(DbHelper dbhelper, bool canAudit, bool canStop)
        {
            // A new bill starts editable, with the one-off mode's controls (no week or month
            // panels) and a whole-day time window.
            HashObject ret = new HashObject();

            //针对控件需要的数据
            ret.Add("mustInputEType", AppUtils.GetUserConfig(dbhelper, UserConfigTypes.MustInputEType));
            ret.Add("promoStartTime", string.Format("00:00:00"));
            ret.Add("promoEndTime", string.Format("23:59:59"));

            ret.Add("callbillandprice", true);
            ret.Add("weeksvisible", false);
            ret.Add("monthvisible", false);
            ret.Add("datasource", null);
            ret.Add("enabledvalue", true);

            // The permission flags are passed through unchanged, so audit and stop buttons depend
            // only on the user's rights here.
            ret.Add("canaudit", canAudit);
            ret.Add("canstop", canStop);
            ret.Add("readmode", false);
            ret.Add("rbtnmonth1", false);
            ret.Add("rbtnmonth2", false);

            ret.Add("auditname", "审核人");
            ret.Add("stopname", "终止人");
            ret.Add("btnauditname", "审核");
            ret.Add("btnstopname", "终止");

            return ret;
        }

        /// <summary>
        /// 初始化修改单据该提供的数据
        /// </summary>
        /// <param name="dbhelper"></param>
        /// <param name="canAudit"></param>
        /// <param name="canStop"></param>
        /// <returns></returns>
        private HashObject InitModifyBillParams(DbHelper dbhelper, object billName, bool canAudit, bool canStop, bool onlyRead)
        {
            // These three flags default to locked, so a status outside 0 to 2 leaves the bill
            // non-editable and adds no button captions.
            bool callbillandprice = false;
            bool enabledvalue = false;
            bool readmode = false;

            HashObject ret = new HashObject();
            ret.Add("mustInputEType", AppUtils.GetUserConfig(dbhelper, UserConfigTypes.MustInputEType));

            // Unlike DoPrevPromoBill, the record is not tested for null here, so a deleted bill
            // ends in an exception on the next line.
            HashObject rec = PromotionBillUtils.CurrentBillStatus(dbhelper, billName.ToString());
            int promomode = Convert.ToInt16(rec["promomode"]);

            //针对控件需要的数据
            ret.Add("promoStartTime", Convert.ToString(rec["promostarttime"]));
            ret.Add("promoEndTime", Convert.ToString(rec["promoendtime"]));
            int status = Convert.ToInt16(rec["status"]);
            // Status 0 is an editable, unaudited bill; 1 (audited) and 2 (stopped) lock editing
            // and change the button captions to their undo actions.
            switch (status)
            {
                //正常单据
                case 0: ret.Add("btnauditname", "审核");
                    ret.Add("btnstopname", "终止");
                    callbillandprice = true;
                    enabledvalue = true;
                    readmode = false;
                    break;
                //如果是已经审核的单据
                case 1: ret.Add("btnauditname", "反审核");
                    ret.Add("btnstopname", "终止");
                    callbillandprice = false;
                    enabledvalue = false;
                    readmode = true;
                    break;
                //已经终止的单据
                case 2: ret.Add("btnauditname", "反审核");
                    ret.Add("btnstopname", "恢复");
                    callbillandprice = false;
                    enabledvalue = false;
                    readmode = true;
                    break;
            }

            // Applied after the status switch so that read mode overrides whatever the status
            // allowed, including the user's audit and stop rights.
            if (onlyRead)
            {
                canAudit = false;
                canStop = false;
                callbillandprice = false;
                enabledvalue = false;
                readmode = true;
            }

            ret.Add("callbillandprice", callbillandprice);
            ret.Add("enabledvalue", enabledvalue);
            ret.Add("readmode", readmode);

            // The returned array is ordered [audit person, stop person, audit label, stop label],
            // which is why indices 0 and 1 go to the name keys and 2 and 3 to the label keys.
            string[] auditcaption = DisplayAuditName(rec["auditname"],
                rec["unauditname"], 
                rec["stopname"], 
                rec["unstopname"], 
                status);
            ret.Add("auditname", auditcaption[0]);
            ret.Add("stopname", auditcaption[1]);
            ret.Add("lblauditname", auditcaption[2]);
            ret.Add("lblstopname", auditcaption[3]);

            // Mode 3 selects the first month radio button (day of month) and mode 4 the second
            // (nth weekday), matching the monthMode choice that SavePromonDly reads back on save.
            switch (promomode)
            {
                case 1:
                    ret.Add("weeksvisible", false);
                    ret.Add("monthvisible", false);
                    ret.Add("rbtnmonth1", false);
                    ret.Add("rbtnmonth2", false);
                    break;
                case 2:
                    ret.Add("weeksvisible", true);
                    ret.Add("monthvisible", false);
                    ret.Add("rbtnmonth1", false);
                    ret.Add("rbtnmonth2", false);
                    break;
                case 3: 
                    ret.Add("weeksvisible", false);
                    ret.Add("monthvisible", true);
                    ret.Add("rbtnmonth1", true);
                    ret.Add("rbtnmonth2", false);
                    break;
                case 4:
                    ret.Add("weeksvisible", false);
                    ret.Add("monthvisible", true);
                    ret.Add("rbtnmonth1", false);
                    ret.Add("rbtnmonth2", true);
                    break;
            }

            ret.Add("canaudit", canAudit);
            ret.Add("canstop", canStop);

            return ret;
        }

        /// <summary>
        /// 初始化查看历史单据该提供的数据。
        /// </summary>
        /// <param name="dbhelper"></param>
        /// <param name="billName"></param>
        /// <param name="canAudit"></param>
        /// <param name="canStop"></param>
        /// <returns></returns>
        private HashObject InitHistoryBillParams(DbHelper dbhelper, object billName, bool canAudit, bool canStop)
        {
            // A history bill reopens in editable form like a new bill, but keeps the stored time
            // window and recurrence panels; its status is not read.
            HashObject ret = new HashObject();

            ret.Add("mustInputEType", AppUtils.GetUserConfig(dbhelper, UserConfigTypes.MustInputEType));
            HashObject rec = PromotionBillUtils.CurrentBillStatus(dbhelper, billName.ToString());

            int promomode = Convert.ToInt16(rec["promomode"]);

            //针对控件需要的数据
            ret.Add("promoStartTime", Convert.ToString(rec["promostarttime"]));
            ret.Add("promoEndTime", Convert.ToString(rec["promoendtime"]));
            ret.Add("btnauditname", "审核");
            ret.Add("btnstopname", "终止");


            // Editing, audit and stop are governed only by the user's rights, as for a new bill.
            ret.Add("callbillandprice", true);
            ret.Add("auditname", "审核人：");
            ret.Add("stopname", "终止人");

            switch (promomode)
            {
                case 1:
                    ret.Add("weeksvisible", false);
                    ret.Add("monthvisible", false);
                    ret.Add("rbtnmonth1", false);
                    ret.Add("rbtnmonth2", false);
                    break;
                case 2:
                    ret.Add("weeksvisible", true);
                    ret.Add("monthvisible", false);
                    ret.Add("rbtnmonth1", false);
                    ret.Add("rbtnmonth2", false);
                    break;
                case 3: 
                    ret.Add("weeksvisible", false);
                    ret.Add("monthvisible", true);
                    ret.Add("rbtnmonth1", true);
                    ret.Add("rbtnmonth2", false);
                    break;
                case 4:
                    ret.Add("weeksvisible", false);
                    ret.Add("monthvisible", true);
                    ret.Add("rbtnmonth1", false);
                    ret.Add("rbtnmonth2", true);
                    break;
            }

            ret.Add("enabledvalue", true);
            ret.Add("readmode", false);
            ret.Add("canaudit", canAudit);
            ret.Add("canstop", canStop);

            return ret;
        }

        /// <summary>
        /// 根据不同的单据状态，返回显示在Label上的人名
        /// </summary>
        /// <returns></returns>
        public string[] DisplayAuditName(object auditName, 
            object unAuditName, 
            object stopName, 
            object unStopName, 
            int status)
        {
            // Slots 0 and 1 start with label text and slots 2 and 3 empty; a status outside 0 to 3
            // returns these defaults unchanged.
            string[] ret = new string[] { "审核人", "终止人", "", "" };

            switch (status)
            {
                //正常单据
                case 0:
                    // A DBNull from a record turns into an empty string through ToString and so
                    // counts as "not set"; a null argument would throw instead. A non-empty
                    // un-audit name on a normal bill means it was audited and then reverted, so
                    // that person is shown as 反审核人.
                    if (!string.IsNullOrEmpty(unAuditName.ToString()))
                    {
                        ret[0] = unAuditName.ToString();
                        ret[2] = "反审核人";
                    }
                    else
                    {
                        ret[0] = "";
                        ret[2] = "审核人";
                    }
                    break;
                //已审核
                case 1:
                    ret[0] = auditName.ToString();
                    ret[2] = "审核人";

                    // On an audited bill the stop slot shows who restored it, if anyone; otherwise
                    // the stop person is blank.
                    if (!string.IsNullOrEmpty(unStopName.ToString()))
                    {
                        ret[1] = unStopName.ToString();
                        ret[3] = "恢复人";
                    }
                    else
                    {
                        ret[1] = "";
                        ret[3] = "终止人";
                    }
                    break;
                //已终止
                case 2:
                    ret[0] = auditName.ToString();
                    ret[2] = "审核人";

                    ret[1] = stopName.ToString();
                    ret[3] = "终止人";
                    break;

                case 3:
                    ret[0] = "";
                    ret[2] = "审核人";

                    ret[1] = "";
                    ret[3] = "终止人";
                    break;
            }

            return ret;
        }


        #region 促销单的保存、修改处理
        /// <summary>
        /// 保存促销单
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        public int DoSave(HashObject bill)
        {
            // ret only ever leaves as 1; every failure is reported by an exception instead.
            int ret = 0;

            //检测单据的信息是否合法
            PromotionBillUtils.CheckSaveBill(bill);
            CheckPromoPlan(bill);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    // Everything from here on shares one transaction, so a failed check or write
                    // rolls back the detail, plan and header rows together.
                    AppUtils.CheckProfileCanModify(dbHelper);

                    //检查相关基本信息是否可用
                    Narnia.Common.BaseInfoUseChecker checker = new Narnia.Common.BaseInfoUseChecker(dbHelper);
                    // An id of "0" means the field was left empty and skips the usage check; any
                    // other value must parse as ulong or Parse throws.
                    if (bill["btypeid"].ToString() != "0")
                        checker.BTypeCheckUsed(ulong.Parse(bill["btypeid"].ToString()), "");
                    if (bill["etypeid"].ToString() != "0")
                        checker.ETypeCheckUsed(ulong.Parse(bill["etypeid"].ToString()), "");
                    if (bill["ktypeid"].ToString() != "0")
                        checker.KTypeCheckUsed(ulong.Parse(bill["ktypeid"].ToString()), "");
                    PromotionBillUtils.CheckSaveStatus(dbHelper, bill);

                    // A fresh cuid becomes the bill's vchcode and is stamped on every detail and
                    // plan row written for it.
                    ulong vchcode = DbHelper.NewCuid();

                    //获取当前用户的流水号
                    ulong profileid = AppUtils.GetProfileId();

                    //获取登陆的用户代码
                    ulong userid = AppUtils.GetLoginUserId();

                    // A new bill records the current login user as its input user.
                    SavePromonDly(dbHelper, bill, vchcode, profileid, userid);

                    ret = 1;

                    dbHelper.CommitTransaction();
                }
                catch
                {
                    // Rolls back and rethrows, so the caller sees the original exception and
                    // nothing is left half written.
                    dbHelper.RollbackTransaction();
                    throw;
                }

                return ret;
            }
        }

        /// <summary>
        /// 修改单据
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        public int DoUpdate(HashObject bill)
        {
            int ret = 0;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();

                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);

                    //先检测这张单据是否存在、是否已审核
                    HashObject rec = PromotionBillUtils.CurrentBillStatus(dbHelper, bill["billname"].ToString());
                    // The existence and audit checks run inside the transaction; a stopped bill
                    // (status 2) is not blocked here.
                    if (rec == null)
                        throw new Exception("促销单已经被删除，不能修改！");
                    if (Convert.ToInt16(rec["status"]) == 1)
                        throw new Exception("促销单已经被审核，不能修改！");

                    //检查相关基本信息是否可用
                    Narnia.Common.BaseInfoUseChecker checker = new Narnia.Common.BaseInfoUseChecker(dbHelper);
                    if (bill["btypeid"].ToString() != "0")
                        checker.BTypeCheckUsed(ulong.Parse(bill["btypeid"].ToString()), "");
                    if (bill["etypeid"].ToString() != "0")
                        checker.ETypeCheckUsed(ulong.Parse(bill["etypeid"].ToString()), "");
                    if (bill["ktypeid"].ToString() != "0")
                        checker.KTypeCheckUsed(ulong.Parse(bill["ktypeid"].ToString()), "");
                    // The old rows are removed by bill["modifybillname"], while the checks above
                    // used bill["billname"]. Because this runs inside the transaction, a failure
                    // in the validation below also restores the deleted bill.
                    PromotionBillUtils.DelNoCheckPromoBill(dbHelper, bill["modifybillname"].ToString());

                    //检测单据的时间区域是否合法
                    PromotionBillUtils.CheckSaveBill(bill);
                    CheckPromoPlan(bill);
                    PromotionBillUtils.CheckSaveStatus(dbHelper, bill);

                    // The replacement gets a new vchcode rather than the old id.
                    ulong vchcode = DbHelper.NewCuid();
                    ulong profileid = AppUtils.GetProfileId();
                    ulong inputno = 0;
                    //沿用单据原有的录入人，如果没有记录inputno，那么就用当前登录人去更新
                    if (rec["inputno"] != null && !(rec["inputno"] is DBNull))
                        inputno = DbHelper.ParseCuid(rec["inputno"]);
                    else
                        inputno = AppUtils.GetLoginUserId();

                    SavePromonDly(dbHelper, bill, vchcode, profileid, inputno);

                    ret = 1;

                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }

                return ret;
            }
        }

        /// <summary>
        /// 保存促销单
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="bill"></param>
        /// <param name="Vchcode"></param>
        /// <param name="Profileid"></param>
        /// <param name="InputNo"></param>
        public void SavePromonDly(DbHelper dbHelper, HashObject bill, ulong Vchcode, ulong Profileid, ulong InputNo)
        {
            // This unboxing cast needs bill["promoMode"] to hold an int, and the same applies to
            // every (int) and (bool) cast on bill values in this method.
            int promomode = (int)bill["promoMode"];

            bill["vchcode"] = Vchcode;
            bill["profileid"] = Profileid;
            bill["inputno"] = InputNo;

            //处理促销周期
            bill["promocyc"] = GetPromoCyc(bill);

            //处理促销单的状态
            if ((bool)bill["audit"])
            {
                bill["auditno"] = InputNo;
                bill["audittime"] = DateTime.Now;
                bill["status"] = 1;
            }
            else
                bill["status"] = 0;

            //处理促销模式
            if (promomode == 1) //只促销一次
            {
                bill["daypromo"] = 0;
                bill["weekspromo"] = "0000000";
            }

            if (promomode == 2) //每周
            {
                bill["daypromo"] = 0;
                // Example: weeks [1, 3] becomes the flag string "0101000".
                bill["weekspromo"] = string.Concat(GetWeeksPromo((object[])bill["weeks"]));
            }

            // Modes 3 and 4 are told apart by monthMode, not by the mode number the client sent.
            if (promomode == 3 || promomode == 4)  //每月
            {
                if ((bool)bill["monthMode"])  //第几天 
                {
                    // daypromo keeps the zero-based day index, with 30 meaning the last day of the
                    // month.
                    bill["daypromo"] = bill["someday"];
                    bill["weekspromo"] = "0000000";
                }
                else //第几周
                {
                    // For the nth-weekday option daypromo keeps the ordinal and promoMode is
                    // rewritten to 4; SavePromonPlan reads this new value, which is why this step
                    // must come before the plan is saved.
                    bill["daypromo"] = bill["some"];
                    bill["promoMode"] = 4;
                    // The single weekday is wrapped in an array so GetWeeksPromo can build a
                    // one-flag string, e.g. someweek 5 gives "0000010".
                    object[] week = { bill["someweek"] };
                    bill["weekspromo"] = string.Concat(GetWeeksPromo(week));
                }
            }

            HashObject newdly = new HashObject();
            int promocount = 0;
            // Each detail line gets its own new cuid as dlyorder and is written at once; a failure
            // later in the save relies on the caller's transaction to undo these rows.
            foreach (IDictionary<string, object> dly in (IList)bill["details"])
            {
                ulong dlyorder = DbHelper.NewCuid();
                dly["dlyorder"] = dlyorder;
                dly["vchcode"] = Vchcode;
                dly["profileid"] = Profileid;

                //保存促销单从表
                PromotionBillUtils.WritePromonDly(dbHelper, dly);

                // promocount counts distinct products, not lines: details with ptypeids A, B, A
                // write three rows and give a count of 2.
                if (!newdly.ContainsKey(dly["ptypeid"].ToString()))
                {
                    promocount++;
                    newdly.Add(dly["ptypeid"].ToString(), 0);
                }
            }

            bill["promocount"] = promocount;

            //暂时保存一下
            string promoStartDate = bill["promoStartDate"].ToString();
            string promoEndDate = bill["promoEndDate"].ToString();

            SavePromonPlan(dbHelper, bill, Vchcode, Profileid, InputNo);

            bill["promoStartDate"] = promoStartDate;
            bill["promoEndDate"] = promoEndDate;

            //保存促销单主表
            PromotionBillUtils.WritePromonNDX(dbHelper, bill);
        }

        /// <summary>
        /// Expands the bill's recurrence into a list of dates without writing anything; promoMode
        /// is parsed from its text, so any value whose ToString is a number works. Mode 3 always
        /// means day of month here, so an nth-weekday bill must already carry mode 4; any other
        /// mode gives an empty list.
        /// </summary>
        public ArrayList GetPromoPlanDate(HashObject bill)
        {
            ArrayList planList = new ArrayList();
            int promoMode = int.Parse(bill["promoMode"].ToString());

            //只促销一次
            if (promoMode == 1)
            {
                // A one-off bill yields its start value as stored, not converted to DateTime.
                planList.Add(bill["promoStartDate"]);
            }
            //每周促销
            if (promoMode == 2)
            {
                planList = GetEveryWeekSomeDay(bill);
            }
            //每月某天
            if (promoMode == 3)
            {
                planList = GetEveryMonthSomeDay(bill);
            }
            //每个月第几周某日
            if (promoMode == 4)
            {
                planList = GetEveryMonthSomeWeek(bill);
            }
            return planList;
        }

        /// <summary>
        /// For a one-off bill the whole range is checked in one call; otherwise each plan date is
        /// checked alone by narrowing the bill's range to that single day.
        /// </summary>
        public void CheckGoodsStatus(DbHelper dbHelper, HashObject bill)
        {
            ArrayList dateList = GetPromoPlanDate(bill);
            if (int.Parse(bill["promoMode"].ToString()) == 1)
            {
                PromotionBillUtils.CheckGoodsStatus(dbHelper, bill);
            }
            else
            {
                for (int i = 0; i < dateList.Count; i++)
                {
                    // These fields are not restored, so after the call the bill holds the last
                    // plan date as both start and end.
                    bill["promoStartDate"] = dateList[i];
                    bill["promoEndDate"] = dateList[i];
                    PromotionBillUtils.CheckGoodsStatus(dbHelper, bill);
                }
            }
        }

        /// <summary>
        /// Rejects a recurring bill whose date range contains no matching day; a one-off bill is
        /// never rejected here.
        /// </summary>
        public void CheckPromoPlan(HashObject bill)
        {
            int promomode = (int)bill["promoMode"];
            if (promomode == 2 && GetEveryWeekSomeDay(bill).Count == 0)
                throw new Exception("该促销单在设定的促销规则下，无具体可促销的时间存在，请修改促销日期或促销时间！");

            // The monthly helpers throw this same message themselves when their list is empty, so
            // for modes 3 and 4 the error can come from inside the call.
            if (promomode == 3 && (bool)bill["monthMode"] && GetEveryMonthSomeDay(bill).Count == 0)
                throw new Exception("该促销单在设定的促销规则下，无具体可促销的时间存在，请修改促销日期或促销时间！");

            // Mode 3 with monthMode false is checked as an nth-weekday bill, matching how
            // SavePromonDly converts it to mode 4; for mode 4 the || short-circuits and monthMode
            // is not read.
            if ((promomode == 4 || (promomode == 3 && !(bool)bill["monthMode"])) && GetEveryMonthSomeWeek(bill).Count == 0)
                throw new Exception("该促销单在设定的促销规则下，无具体可促销的时间存在，请修改促销日期或促销时间！");
        }

        public void SavePromonPlan(DbHelper dbHelper,
            HashObject bill,
            ulong Vchcode,
            ulong Profileid,
            ulong InputNo)
        {
            // Reads the mode after SavePromonDly may have set it to 4, so an nth-weekday bill sent
            // as mode 3 is expanded by GetEveryMonthSomeWeek.
            int promomode = (int)bill["promoMode"];
            int status = 0;
            if ((bool)bill["audit"])
                status = 1;

            ArrayList planList = new ArrayList();
            //只促销一次
            if (promomode == 1)
            {
                planList.Add(bill["promoStartDate"]);
            }
            //每周促销
            if (promomode == 2)
            {
                planList = GetEveryWeekSomeDay(bill);
            }
            //每月某天
            if (promomode == 3)
            {
                planList = GetEveryMonthSomeDay(bill);
            }
            //每个月第几周某日
            if (promomode == 4)
            {
                planList = GetEveryMonthSomeWeek(bill);
            }

            // Each plan row holds, in order: new cuid, vchcode, ktypeid, btypeid, start date, end
            // date, start time, end time, status, profileid. An unknown mode gives an empty list
            // and no plan rows.
            object[][] pplan = new object[planList.Count][];
            if (promomode == 1)
            {
                // A one-off bill becomes a single row spanning the whole date range.
                pplan[0] = new object[]{DbHelper.NewCuid(),
                                Vchcode,
                                bill["ktypeid"],
                                bill["btypeid"],
                                bill["promoStartDate"],
                                bill["promoEndDate"],
                                bill["promoStartTime"],
                                bill["promoEndTime"],
                                status,
                                Profileid
                };
                PromotionBillUtils.CheckGoodsStatus(dbHelper, bill);
            }
            else
            {
                for (int i = 0; i < planList.Count; i++)
                {
                    // A recurring bill becomes one row per matching date, each starting and ending
                    // on that day with the bill's daily time window.
                    pplan[i] = new object[]{DbHelper.NewCuid(), 
                                             Vchcode,
                                             bill["ktypeid"],
                                             bill["btypeid"],
                                             planList[i],
                                             planList[i],
                                             bill["promoStartTime"],
                                             bill["promoEndTime"], 
                                             status,
                                             Profileid
                    };
                    // The goods check reads its range from the bill, so the range is narrowed to
                    // this date first; SavePromonDly restores the full range afterwards.
                    bill["promoStartDate"] = planList[i];
                    bill["promoEndDate"] = planList[i];
                    PromotionBillUtils.CheckGoodsStatus(dbHelper, bill);
                }
            }

            // All rows are built and checked before any is written, so a failing goods check
            // leaves no plan rows.
            foreach (object[] rec in pplan)
            {
                PromotionBillUtils.WritePromonPlan(dbHelper, rec);
            }

        }

        public ArrayList GetEveryWeekSomeDay(HashObject bill)
        {
            int days = 0;
            int week = 0;

            // Time of day is dropped so the day count and the comparisons work on whole dates.
            DateTime BeginDate = Convert.ToDateTime(bill["promoStartDate"]).Date;
            DateTime EndDate = Convert.ToDateTime(bill["promoEndDate"]).Date;
            object[] weeks = (object[])bill["weeks"];

            TimeSpan ts = EndDate.Subtract(BeginDate);
            // The loop below is inclusive of both ends; an end date before the start gives a
            // negative count and an empty list.
            days = (int)ts.TotalDays;

            ArrayList ret = new ArrayList();
            for (int i = 0; i <= days; i++)
            {
                // DayOfWeek numbers Sunday as 0, the same numbering as the "weeks" values, which
                // must be boxed ints for the cast below. Example: a range from a Monday to the
                // next Sunday with weeks [1, 3] yields that Monday and that Wednesday.
                week = (int)BeginDate.AddDays(i).DayOfWeek;
                for (int j = 0; j < weeks.Length; j++)
                {
                    if (week == (int)weeks[j])
                    {
                        ret.Add(BeginDate.AddDays(i));
                        continue;
                    }
                }
            }

            return ret;
        }

        public ArrayList GetEveryMonthSomeDay(HashObject bill)
        {
            int months = 0;

            DateTime BeginDate = Convert.ToDateTime(bill["promoStartDate"]).Date;
            DateTime EndDate = Convert.ToDateTime(bill["promoEndDate"]).Date;
            
            // someday is a zero-based day index: 0 is the 1st and 30 means the last day of the
            // month.
            int someday = Convert.ToInt16(bill["someday"]);

            // Counts calendar month steps, not elapsed time: a range from March to May of one year
            // gives 2, so the loop below visits three months.
            months = ((EndDate.Year - BeginDate.Year) * 12) + (EndDate.Month - BeginDate.Month);

            DateTime startdate;
            try
            {
                // Fails when the start month is too short for the requested day, for example day
                // 31 in April or day 30 in February.
                startdate = new DateTime(BeginDate.Year, BeginDate.Month, someday + 1);
            }
            catch
            {
                if (someday != 30)
                    startdate = new DateTime(BeginDate.Year, BeginDate.Month + 1, someday + 1);
                else
                {
                    // For the last-day option, starting from the previous month (which always has
                    // 31 days, so the constructor succeeds) and adding one to months keeps the end
                    // month in reach; that first date is then dropped by the range check. Example:
                    // someday 30 from mid-April to mid-June starts at March 31 with months 3,
                    // visits the ends of March, April, May and June, and keeps April 30 and May
                    // 31.
                    months++;
                    startdate = new DateTime(BeginDate.Year, BeginDate.Month - 1, someday + 1);
                }
            }

            DateTime tempdate = startdate;

            ArrayList ret = new ArrayList();
            for (int i = 0; i <= months; i++)
            {
                // AddMonths clamps to the end of a shorter month, which the checks below correct
                // or skip.
                tempdate = startdate.AddMonths(i);
                if (someday == 30)
                {
                    // The last day is found as the day before the first of the next month, with
                    // December rolling over into January of the next year.
                    if (tempdate.Month == 12)
                    {
                        tempdate = tempdate.AddYears(1);
                        tempdate = new DateTime(tempdate.Year, 1, 1);
                        tempdate = tempdate.AddDays(-1);
                    }
                    else
                    {
                        tempdate = new DateTime(tempdate.Year, tempdate.Month + 1, 1);
                        tempdate = tempdate.AddDays(-1);
                    }
                }
                else
                {
                    // February has no 30th, and a 29th only in leap years, so clamped February
                    // dates are skipped rather than moved.
                    if (tempdate.Month == 2 && someday == 29)
                    {
                        continue;
                    }
                    if (tempdate.Month == 2 && someday == 28)
                    {
                        if (!DateTime.IsLeapYear(tempdate.Year))
                            continue;
                    }
                }
                // Months at either end may produce dates outside the range; only dates within it,
                // ends included, are kept.
                if (tempdate >= BeginDate && tempdate <= EndDate)
                {
                    ret.Add(tempdate);
                }
            }

            if (ret.Count == 0)
                throw new Exception("该促销单在设定的促销规则下，无具体可促销的时间存在，请修改促销日期或促销时间！");
            
            return ret;
        }

        public ArrayList GetEveryMonthSomeWeek(HashObject bill)
        {
            int months = 0;

            DateTime BeginDate = Convert.ToDateTime(bill["promoStartDate"]).Date;
            DateTime EndDate = Convert.ToDateTime(bill["promoEndDate"]).Date;

            // some is the ordinal of the weekday in the month, with 6 meaning the last one;
            // someweek uses DayOfWeek numbering from Sunday as 0.
            int some = Convert.ToInt16(bill["some"]);
            int someweek = Convert.ToInt16(bill["someweek"]);

            // Same month count as GetEveryMonthSomeDay; firstdate starts on the 1st of the start
            // month and advances one month per pass.
            months = ((EndDate.Year - BeginDate.Year) * 12) + (EndDate.Month - BeginDate.Month);

            ArrayList ret = new ArrayList();
            DateTime firstdate = new DateTime(BeginDate.Year, BeginDate.Month, 1);
            DateTime tempdate = firstdate;
            for (int i = 0; i <= months; i++)
            {
                if (some == 6)
                {
                   // Steps back from the month's last day to the wanted weekday. Example: a month
                   // ending on a Wednesday (3) with someweek 5 goes back (7 + 3 - 5) % 7 = 5 days
                   // to the last Friday.
                   tempdate = firstdate.AddMonths(1).AddDays(-1);
                   int day = (int)tempdate.DayOfWeek;
                   tempdate = tempdate.AddDays(-((7 + day - someweek) % 7));
                }

                if (some != 6)
                {
                    int weeksToAdd = some;
                    int day = (int)firstdate.DayOfWeek;
                    // When the 1st falls on or before the wanted weekday, the first match lies in
                    // week one, so one week fewer is added. Example: the 1st is a Thursday (4),
                    // second Tuesday (2): 4 > 2 keeps weeksToAdd at 2 and adds 14 + 2 - 4 = 12
                    // days, giving the 13th.
                    if (day <= someweek)
                        weeksToAdd--;
                    tempdate = firstdate.AddDays((7 * weeksToAdd) + someweek - day);
                }

                // A high N can run past the month end into the next month. Such a date is not
                // kept, even if it falls within the range.
                if (tempdate <= EndDate && tempdate >= BeginDate && tempdate.Month == firstdate.Month)
                    ret.Add(tempdate);

                firstdate = firstdate.AddMonths(1);
            }

            // An empty result throws here, so callers never receive an empty list from this
            // method.
            if (ret.Count == 0)
                throw new Exception("该促销单在设定的促销规则下，无具体可促销的时间存在，请修改促销日期或促销时间！");

            return ret;
        }

        public string GetPromoCyc(HashObject bill)
        {
            string ret = string.Empty;
            // The unboxing casts need int and bool values; for the monthly case someday and some
            // are both read as ints whichever option is chosen, so both keys must be present.
            int promoMode = (int)bill["promoMode"];
            if (promoMode == 4)
                promoMode = 3;
            switch (promoMode)
            {
                //只促销一次
                case 1: ret = "每天";
                    break;

                //每周
                case 2: ret = "每周" + GetPromoWeekCys((object[])bill["weeks"]);
                    break;
                //每月,按第几天或第几个
                case 3: bool monthMode = (bool)bill["monthMode"];
                    int someday = (int)bill["someday"];
                    int some = (int)bill["some"];
                    if (monthMode)
                    {
                        // someday is zero-based, so 4 gives "每月第5天" and 30 gives the last-day
                        // text.
                        if (someday != 30)
                            ret = "每月第" + (someday + 1).ToString() + "天";
                        else
                            ret = "每月最后一天";
                    }
                    else
                    {
                        // Example: some 2 and someweek 1 give "每月的第2个周一"; some 6 uses the
                        // last-weekday wording.
                        if (some != 6)
                            ret = "每月的第" + some.ToString() + "个" + ConvertToWeek((int)bill["someweek"]);
                        else
                            ret = "每月的最后一个" + ConvertToWeek((int)bill["someweek"]);
                    }
                    break;

            }
            return ret;
        }

        public string GetPromoWeekCys(object[] weeks)
        {
            string cyc = string.Empty;
            // Names are joined with "、" and no trailing separator: [1, 3] gives "周一、周三", and an
            // empty array gives an empty string.
            for (int i = 0; i < weeks.Length; i++)
            {
                if (i == weeks.Length - 1)
                    cyc = cyc + ConvertToWeek((int)weeks[i]);
                else
                    cyc = cyc + ConvertToWeek((int)weeks[i]) + "、";
            }
            return cyc;
        }

        public string ConvertToWeek(int i)
        {
            string ret = string.Empty;
            // Uses DayOfWeek numbering with Sunday as 0; any value outside 0 to 6 maps to an empty
            // string.
            switch (i)
            {
                case 0: ret = "周日";
                    break;
                case 1: ret = "周一";
                    break;
                case 2: ret = "周二";
                    break;
                case 3: ret = "周三";
                    break;
                case 4: ret = "周四";
                    break;
                case 5: ret = "周五";
                    break;
                case 6: ret = "周六";
                    break;
                default: ret = "";
                    break;
            }
            return ret;
        }

        public string[] GetWeeksPromo(object[] weeks)
        {
            // One flag per day from Sunday (index 0) to Saturday (index 6); each value must be a
            // boxed int from 0 to 6, or the cast or the index throws.
            string[] val = new string[]{"0", "0", "0", "0", "0", "0", "0"};
            for (int i = 0; i < weeks.Length; i++)
                val[(int)weeks[i]] = "1";

            return val;
        }

        public object[] GetWeeksArray(string weeksPromo)
        {
            ArrayList weeks = new ArrayList();
            // Reverses GetWeeksPromo: every position holding something other than '0' becomes a
            // day number, so "0101000" gives [1, 3]. The string's length is not checked, so a
            // longer string can yield indexes past 6.
            for (int i = 0; i < weeksPromo.Length; i++)
            {
                if (weeksPromo[i] != '0')
                    weeks.Add(i);
            }

            object[] ret = new object[weeks.Count];
            for (int i = 0; i < weeks.Count; i++)
            {
                ret[i] = weeks[i];
            }

            return ret;
        }
        #endregion

        public HashObjectList GetPrepriceValue(HashObject bill)
        {
            string sql = "";
            HashObjectList ret = new HashObjectList();

            // bill["details"] must be an object array of HashObjects; the result keeps the same
            // order, one row per detail.
            object[] details = (object[])bill["details"];

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                for (int i = 0; i < details.Length; i++)
                {
                    HashObject detail = (HashObject)details[i];
                    // Every query is scoped to the current profile; missing prices come back as 0
                    // through ifnull.
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@id", detail["ptypeid"]);
                    // A unit code above 1 reads the four preset prices for that unit from
                    // unitprice; otherwise they come from the product row itself, limited to
                    // non-deleted products with sonnum 0.
                    if (int.Parse(detail["ucode"].ToString()) > 1)
                    {
                        dbHelper.AddParameter("@ucode", detail["ucode"]);
                        sql = "select ifnull(preprice,0) preprice,ifnull(preprice2,0) preprice2,ifnull(preprice3,0) preprice3,ifnull(preprice4,0) preprice4 from unitprice where ptypeid = @id and ucode = @ucode and profileid = @profileid";
                    }
                    else
                    {
                        sql = "select ifnull(preprice,0) preprice,ifnull(preprice2,0) preprice2,ifnull(preprice3,0) preprice3,ifnull(preprice4,0) preprice4 from ptype where deleted=0 and sonnum=0 and id = @id and profileid = @profileid";
                    }
                    ret.Add(dbHelper.SelectSingleRow(sql));
                }
            }

            return ret;
        }
    }
}

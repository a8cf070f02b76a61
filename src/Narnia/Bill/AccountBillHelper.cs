/*
 * Base logic for account bills. Subclasses set VCHTYPE and override the limit name, the summary
 * format and the WriteBakdly/WriteDlya hooks. SaveDraft replaces any earlier draft with the same
 * vchcode, then writes the header to dlyndx and lets the subclass write bakdly rows. Save acts
 * only on a bill flagged as draft: it deletes the draft rows, and DoSave checks period and data,
 * fills the summary, writes header and journal, and lets the subclass queue dlya rows on the
 * shared AccountPoster before Post writes them. Load reads detail rows from bakdly or dlya,
 * depending on the draft flag.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Selector;
using Narnia.Common;

namespace Narnia.Bill
{
    public class AccountBillHelper:IBillHelper
    {
        protected DbHelper dbHelper;
		/// <summary>
		/// Shared with subclasses: WriteDlya overrides queue rows on it with PrepareDlya, and
		/// DoSave calls Post afterwards. A row prepared after Post is not part of that posting.
		/// </summary>
		protected AccountPoster accountPoster ; //收发存
		private		SysData	sysData;
		protected SysData SysData
		{
			get { return this.sysData ; }
		}
        /// <summary>
        /// Stays -1 unless the two-argument constructor sets it. It is passed to number generation,
        /// New and the header writes.
        /// </summary>
        protected int VCHTYPE = -1;
        readonly string[] dlyndx_fieldNames =  { "vchcode", "date", "number", 
            "vchtype", "summary", "comment", "draft", "btypeid", "etypeid", "ktypeid", "inputno", "total",
            "profileid", "period", "deptid", "fromordercode" };
        /// <summary>
        /// Set by Load from the stored header, true only when redword equals 1.
        /// </summary>
        protected bool redword = false;
        /// <summary>
        /// Column list for InsertBakDly; it matches the keys that method fills.
        /// </summary>
        readonly string[] bakdlya_fieldNames = { "vchcode", "btypeid", "etypeid", "ktypeid",
            "atypeid", "total", "date", "vchtype", "dlyorder", "comment", "profileid", "usedtype", "eshoporderno" };

        public AccountBillHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            this.accountPoster = new AccountPoster(dbHelper);   //收发存
			this.sysData = new SysData(dbHelper);
        }
        public AccountBillHelper(DbHelper dbHelper, int vchtype)
            : this(dbHelper)
        {
            this.VCHTYPE = vchtype;
        }

        public virtual LimitName BillLimitName
        {
            get { return LimitName.StockBill; }
        }

        /// <summary>
        /// Picks a selector helper by type key. Only the atype and ptype lookups receive info, and
        /// an unknown key returns null.
        /// </summary>
        public IHashObject ExactSearchBaseInfo(string baseInfoType, string filterstr,IHashObject info)
        {
            switch (baseInfoType)
            {
                case "btype":
                    BTypeSelectorPageHelper btypeHelp = new BTypeSelectorPageHelper(this.dbHelper);
                    return btypeHelp.QueryBTypeInfo(filterstr);
                case "etype":
                    ETypeSelectorPageHelper etypeHelp = new ETypeSelectorPageHelper(this.dbHelper);
                    return etypeHelp.QueryEmployeeInfo(filterstr);
                case "ktype":
                    KTypeSelectorPageHelper ktypeHelp = new KTypeSelectorPageHelper(this.dbHelper);
                    return ktypeHelp.QueryKTypeInfo(filterstr);
                case "atype":
                    ATypeSelectorPageHelper atypeHelp = new ATypeSelectorPageHelper(this.dbHelper);
                    return atypeHelp.QueryATypeInfo(filterstr, info);
                case "ptype":
                    PTypeSelectorPageHelper ptypeHelp = new PTypeSelectorPageHelper(this.dbHelper);
                    return ptypeHelp.QueryPTypeInfo(filterstr, info);
                case "dept":
                    DepartmentSelectorPageHelper deptHelp = new DepartmentSelectorPageHelper(this.dbHelper);
                    return deptHelp.QueryDepartmentInfo(filterstr);
            }
            return null;
        }

        /// <summary>
        /// 根据Js客户端的单据的hash表格形式，保存单据为草稿
        /// </summary>
        /// <param name="bill">单据的hash表格式，包括草稿字段。如果草稿字段为空则表示为新录入草稿，否则视为已保存的草稿</param>
        public virtual void SaveDraft(HashObject bill)
        {
            // Convert.ToBoolean turns a null draft value into false, so a bill without a draft
            // value is rejected too.
            AppUtils.CheckProfileCanModify(this.dbHelper);
            if (!Convert.ToBoolean(bill["draft"])) throw new Exception("该单据不是草稿！");

            // An already-stored draft first passes DeleteDraft's status check and is deleted, so
            // its earlier rows are removed before header and bakdly rows are written again.
            if (bill.ContainsKey("vchcode"))
            {
                ulong vchcode = DbHelper.ParseCuid(bill["vchcode"]);
                DeleteDraft(vchcode);
            }
            BillUtils.WriteDlyndx(this.dbHelper, bill, VCHTYPE);
            WriteBakdly(bill);
        }

        /// <summary>
        /// Requires Post permission. The draft value must be a bool, otherwise the cast throws.
        /// </summary>
        public void Save(HashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(this.BillLimitName, LimitAction.Post);
            AppUtils.CheckProfileCanModify(this.dbHelper);
            bool currentIsDraft = (bool)bill["draft"];
            // The flag is cleared on the caller's hash before anything is written. For a bill that
            // was not a draft, this is the only effect, and nothing is saved.
            bill["draft"] = false;
            if (currentIsDraft)
            {
                BillUtils.CheckInioverOnBillSave(this.dbHelper);
                if (bill.ContainsKey("vchcode"))
                {
                    ulong vchcode = DbHelper.ParseCuid(bill["vchcode"]);
                    DeleteDraft(vchcode);
                }
                DoSave(bill);
            }
        }

        /// <summary>
        /// Details are non-money rows with usedtype 1. The payment account comes from the first
        /// money row with usedtype 0. Both sets are read from bakdly for drafts and from dlya
        /// otherwise, with totals made positive.
        /// </summary>
        public virtual IHashObject Load(ulong vchcode)
        {
            IHashObject bill = BillUtils.LoadDlyndx(this.dbHelper, vchcode);
            redword = AppUtils.FetchValue<int>(bill, "redword") == 1;

            //单据的明细统一获取为正值，当日后掌柜中需要特别的反映内容时，再实现单据的特定实现中
            bool draft = (bool)bill["draft"];
            bill["details"] = this.LoadDlya(this.dbHelper, vchcode, 1, draft, false);
            IHashObjectList moneyDlya = this.LoadDlya(this.dbHelper, vchcode, 0, draft, true);
            if (moneyDlya.Count != 0)
            {
                IHashObject moneyDlyaItem = moneyDlya[0];
                bill["atypeid"] = moneyDlyaItem["atypeid"];
                bill["afullname"] = moneyDlyaItem["fullname"];
                bill["atypetypeid"] = moneyDlyaItem["atypetypeid"];
                bill["paytotal"] = moneyDlyaItem["total"];
            }
            else
            {
                // With no money row, the payment fields get neutral defaults; atypetypeid is left
                // unset here.
                bill["atypeid"] = 0;
                bill["afullname"] = "";
                bill["paytotal"] = 0;
            }
            return bill;
        }

        /// <summary>
        /// A new bill has today's date, an auto number for VCHTYPE, the draft flag, total 0 and the
        /// login user as inputter. It has no vchcode, so its first SaveDraft deletes nothing.
        /// </summary>
        public IHashObject New()
        {
            IHashObject bill = new HashObject();
            bill["date"] = System.DateTime.Now.ToString("yyyy-MM-dd");
            bill["number"] = BillUtils.GetAutoVchNumber(VCHTYPE);
            bill["draft"] = true;
            bill["total"] = 0;
            bill["inputno"] = AppUtils.GetLoginUserId();
            bill["inputfullname"] = AppUtils.GetLoginUserName();
            bill["vchtype"] = VCHTYPE;
            return bill;
        }

        /// <summary>
        /// Order: checks, then the original header is marked redold, then it is reloaded, so the
        /// copy carries redold. The copy gets a new cuid, redword and a summary suffix, is written
        /// as a header, and the poster reverses the rows from the old vchcode onto the new one.
        /// </summary>
        public virtual void Redword(ulong vchcode)
        {
            AppUtils.CheckProfileCanModify(this.dbHelper);
            BillUtils.CheckCanRedword(this.dbHelper, vchcode);
            //写入redold=1
            IHashObject original = new HashObject();
            original["vchcode"] = vchcode;
            original["redold"] = true;
            this.dbHelper.Update("dlyndx", "vchcode", original);

            ulong newVchcode = DbHelper.NewCuid();
            IHashObject bill = BillUtils.LoadDlyndx(this.dbHelper, vchcode);
            bill["vchcode"] = newVchcode;
            bill["redword"] = true;
            bill["redold"] = true;
            // A null summary concatenates as empty, leaving only the suffix.
            bill["summary"] = (string)bill["summary"] + "(红字反冲)";

            BillUtils.WriteDlyndx(this.dbHelper, bill);
            this.accountPoster.Redword(vchcode, newVchcode);
        }

        /// <summary>
        /// Status check first, then deletion; subclasses may override both.
        /// </summary>
        protected virtual void DeleteDraft(ulong vchcode)
        {
            BillUtils.CheckStatusOnBillSaveDraft(this.dbHelper, vchcode);
            BillUtils.DeleteDraft(this.dbHelper, vchcode);
        }

        /// <summary>
        /// With the empty base format, string.Format returns "", so the auto summary stays empty.
        /// </summary>
        protected virtual string AutoSummaryFormat()
        {
            return string.Empty;
        }

        /// <summary>
        /// No-op in the base. Subclasses queue posted rows here on accountPoster before DoSave
        /// calls Post.
        /// </summary>
        protected virtual void WriteDlya(HashObject bill)
        {
        }

        /// <summary>
        /// No-op in the base. Subclasses write draft rows here, usually through InsertBakDly.
        /// </summary>
        protected virtual void WriteBakdly(HashObject bill)
        {
        }

        /// <summary>
        /// Resolves an account typeid to its id in the current profile. At least one row must
        /// match; only the first is used.
        /// </summary>
        protected void InsertBakDly(IHashObject bill, string aTypeTypeId, decimal total)
        {
            string sql = "select id from atype where typeid = @typeid and profileid=@profileid";
            this.dbHelper.AddParameter("@typeid", aTypeTypeId);
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            ulong aTypeId = ulong.Parse(this.dbHelper.ExecuteSQL(sql).Rows[0]["id"].ToString());
            InsertBakDly(bill, aTypeId, total);
        }

        protected void InsertBakDly(IHashObject bill, ulong aTypeId, decimal total)
        {
            // Defaults: empty comment, usedtype 0 and empty eshoporderno.
            InsertBakDly(bill, aTypeId, total, "", 0);
        }

        protected void InsertBakDly(IHashObject bill, ulong aTypeId, decimal total, string comment, int usedType)
        {
            InsertBakDly(bill, aTypeId, total, comment, usedType, "");
        }

        /// <summary>
        /// Header fields are copied from the bill, and profileid comes from the login. Each row
        /// gets a new cuid as dlyorder, so repeated rows for one account stay distinct.
        /// </summary>
        protected void InsertBakDly(IHashObject bill, ulong aTypeId, decimal total, string comment, int usedType,string eshopOrderNo)
        {
            HashObject currentDlya = new HashObject();
            currentDlya["vchcode"] = bill["vchcode"];
            currentDlya["btypeid"] = bill["btypeid"];
            currentDlya["etypeid"] = bill["etypeid"];
            currentDlya["ktypeid"] = bill["ktypeid"];
            currentDlya["date"] = bill["date"];
            currentDlya["profileid"] = AppUtils.GetProfileId();
            currentDlya["vchtype"] = bill["vchtype"];
            currentDlya["comment"] = comment;
            currentDlya["usedtype"] = usedType;
            currentDlya["dlyorder"] = DbHelper.NewCuid();

            currentDlya["atypeid"] = aTypeId;
            currentDlya["total"] = total;
            currentDlya["eshoporderno"] = eshopOrderNo;
            this.dbHelper.Insert("bakdly", bakdlya_fieldNames, currentDlya);
        }

        protected virtual IHashObjectList LoadDlya(DbHelper dbHelper, ulong vchcode, int usedtype, bool draft, bool money)
        {
            return this.LoadDlya(dbHelper, vchcode, usedtype, draft, money, true);
        }

        /// <summary>
        /// Drafts are read from bakdly, posted bills from dlya. Because the WHERE clause tests
        /// a.profileid, rows whose account has no atype match are dropped despite the left join.
        /// </summary>
        protected virtual IHashObjectList LoadDlya(DbHelper dbHelper, ulong vchcode, int usedtype, bool draft, bool money, bool absTotal)
        {
            dbHelper.AddParameter("@vchcode", vchcode);

            string tableName = "";
            if (draft) tableName = "bakdly"; else tableName = "dlya";

            string sql = " select a.typeid atypetypeid,d.atypeid, d.total total,d.comment, a.usercode,a.fullname,d.vchcode from " + tableName + " d left join atype a on d.atypeid=a.id ";
            sql += " where d.vchcode=@vchcode and d.profileid=@profileid and a.profileid = @profileid";
            // usedtype -1 turns the usedtype filter off.
            if (usedtype != -1) sql += " and usedtype =" + usedtype.ToString();

            // money keeps only accounts whose typeid starts with one of the two listed prefixes.
            if (money) sql += " and (a.typeId like '0000100003%' or a.typeId like '0000100004%')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dlya = dbHelper.Select(sql);
            // Example: a stored total of -150.00 is returned as 150.00.
            if (absTotal)
            {
                //以绝对值为正值返回
                foreach (IHashObject current in dlya)
                {
                    current["total"] = Math.Abs(AppUtils.FetchValue<decimal>(current, "total"));
                }
            }
            return dlya;
        }

        /// <summary>
        /// Runs only when the user option is on and the summary is missing or empty. Placeholders:
        /// {0} name of the first detail row's account, {1} bill total, {2} efullname, {3}
        /// afullname, {4} paytotal, {5} bfullname. Missing names become "".
        /// </summary>
        private void AutoCreateSummary(HashObject bill)
        {
            if (!AppUtils.GetUserConfig(UserConfigTypes.AutoCreateSummary))
                return;

            if (!bill.ContainsKey("summary") || string.IsNullOrEmpty((string)bill["summary"]))
            {
                string format = this.AutoSummaryFormat();
                // Needs at least one detail row carrying a string fullname.
                string atypeFullname = (string)((IDictionary<string, object>)((IList)bill["details"])[0])["fullname"];

                string afullname = "";
                string paytotal = "";
                if (bill.ContainsKey("afullname") && !String.IsNullOrEmpty((string)bill["afullname"]))
                {
                    afullname = bill["afullname"].ToString();
                }

                if (bill.ContainsKey("paytotal") && bill["paytotal"] != null)
                {
                    paytotal = bill["paytotal"].ToString();
                }

                string bfullname = "";
                if (bill.ContainsKey("bfullname") && !string.IsNullOrEmpty((string)bill["bfullname"]))
                {
                    bfullname = bill["bfullname"].ToString();
                }

                string billTotal = bill["total"].ToString();

                string efullname = "";
                if (bill.ContainsKey("efullname") && !string.IsNullOrEmpty((string)bill["efullname"]))
                {
                    efullname = bill["efullname"].ToString();
                }

                format = string.Format(format, atypeFullname, billTotal, efullname, afullname, paytotal, bfullname);
                bill["summary"] = format;
            }
        }

        /// <summary>
        /// Order matters: validation and period updates come before any write. The summary must
        /// exist before the header is written, and WriteDlya must queue rows before Post.
        /// </summary>
        private void DoSave(HashObject bill)
        {
            this.CheckAndWritePeriodInfo(bill);
            this.CheckData(bill);
            this.AutoCreateSummary(bill);
            bill["postno"] = AppUtils.GetLoginUserId();
            BillUtils.WriteDlyndx(this.dbHelper, bill, VCHTYPE);
            BillUtils.WriteDlyndxJ(this.dbHelper, bill);    //现金银行工作,@创建现金银行日记账记录
            this.WriteDlya(bill);
            this.accountPoster.Post();
        }

        private void CheckAndWritePeriodInfo(HashObject bill)
        {
            // The period falls back to 1 when no value is stored.
            bill["period"] = Convert.ToInt32(AppUtils.GetSysData("period", "1"));

            // The stored period end is moved forward when the bill date is later. This happens
            // before the start-date check, so when that check throws, the caller's transaction
            // rollback undoes it.
            DateTime periodEndDate = Convert.ToDateTime(AppUtils.GetSysData(this.dbHelper, "period_enddate", "2000-01-01"));
            if (periodEndDate < Convert.ToDateTime(bill["date"]))
                AppUtils.SetSysData(this.dbHelper, "period_enddate", bill["date"].ToString());

			DateTime periodStartDate = Convert.ToDateTime(AppUtils.GetSysData("period_startdate", ""));
            if (Convert.ToDateTime(bill["date"]) < periodStartDate)
                throw new Exception("单据日期在本月开始日期之前，不能过账！");
        }

        /// <summary>
        /// When the user option requires it, a zero etypeid is rejected. Each detail account is
        /// checked, and each header reference that is set is checked against its stored name. A
        /// non-admin operator must also pass the employee check.
        /// </summary>
        private void CheckData(HashObject bill)
        {
            if (AppUtils.GetUserConfig(this.dbHelper, UserConfigTypes.MustInputEType))
            {
                ulong etypeid = DbHelper.ParseCuid(bill["etypeid"]);
                if (etypeid == 0ul)
                    throw new Exception("必须输入经手人！");
            }

            AppUtils.CheckExpireDate(this.dbHelper);

            foreach (IDictionary<string, object> current in ((IList)bill["details"]))
            {
                BillUtils.CheckAType(this.dbHelper, DbHelper.ParseCuid(current["atypeid"]), (string)current["fullname"]);
            } 
            
            if (BillUtils.FetchCuid(bill, "btypeid") != 0ul)
                BillUtils.CheckBType(this.dbHelper, DbHelper.ParseCuid(bill["btypeid"]), (string)bill["bfullname"]);
            if (BillUtils.FetchCuid(bill, "etypeid") != 0ul)
                BillUtils.CheckEType(this.dbHelper, DbHelper.ParseCuid(bill["etypeid"]), (string)bill["efullname"]);
            if (BillUtils.FetchCuid(bill, "atypeid") != 0ul)
                BillUtils.CheckAType(this.dbHelper, DbHelper.ParseCuid(bill["atypeid"]), (string)bill["afullname"]);
            if (BillUtils.FetchCuid(bill, "deptid") != 0ul)
                BillUtils.CheckDept(this.dbHelper, DbHelper.ParseCuid(bill["deptid"]), (string)bill["dfullname"]);
            if (!AppUtils.LoginUserIsAdmin())
                BillUtils.CheckEType(this.dbHelper, AppUtils.GetLoginUserId(), "当前操作员");
        }
    }
}

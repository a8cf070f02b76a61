/*
 * Shared base for goods bills that validates, saves, drafts, loads and red-reverses bills held as
 * IHashObject maps, with subclasses supplying loading, saving, stock posting and summary
 * templates. Save runs one fixed pipeline inside an optional transaction: snapshot the bill,
 * validate it, drop any draft, check and stamp period data, record last-used units, flatten the
 * detail rows, then call the subclass DoSave and write the index. Drafts take a shorter path
 * through SaveDraft and DoSaveDraft, which write the index, detail and other-item rows directly.
 * Red reversal flags the original index row, writes a reversed copy under a new vchcode, and hands
 * both codes to the stock and account posters. All database work goes through the single dbHelper
 * given at construction, and VCHTYPE tags numbers and unit records with the bill type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    /// <summary>
    /// Subclasses must implement the four abstract hooks at the bottom, and may override Save,
    /// DoSaveDraft, DoValidate, DoNew, SupportPropDetails and the summary step.
    /// </summary>
    public abstract class GoodsBillHelper : AbstactGoodsBillHelper, IGoodsBillHelper, IBillHelper
    {
        protected DbHelper dbHelper;
        /// <summary>
        /// Bill type code used for numbering and for the vchlastunit rows; GetNumber refuses
        /// VchType.None.
        /// </summary>
        protected int VCHTYPE = 0;
        /// <summary>
        /// When true, DoNew fills ktypeid and kfullname from BillUtils.GetDefaultKType; a subclass
        /// can clear it to leave the warehouse empty.
        /// </summary>
        protected bool readDefaultKType = true;
        /// <summary>
        /// Controls whether CheckPTypes also validates the three property ids and names of each
        /// detail.
        /// </summary>
        protected bool checkPTypeProps = true;
        /// <summary>
        /// Replaced by a clone of the incoming bill at the start of each Save, so it holds the
        /// values as they were before any pipeline step changed them.
        /// </summary>
        protected IHashObject Check_bill = new HashObject(); //用于检测Bill的修改情况

        public GoodsBillHelper(DbHelper dbHelper, int vchtype)
        {
            this.dbHelper = dbHelper;
            VCHTYPE = vchtype;
        }

        /// <summary>
        /// Convenience overload that always opens and owns its own transaction.
        /// </summary>
        public IHashObjectList Save(IHashObject bill)
        {
            return Save(bill, true);
        }

        /// <summary>
        /// Step order matters: the clone is taken before anything mutates the bill, validation runs
        /// before any write, DeleteDraft clears the draft flag before DoSave, and
        /// ConvertDetailToLevel numbers and flattens the details just before DoSave. With
        /// newTransaction false the caller owns commit and rollback. A GoodsBillPostCheckException
        /// becomes an ordinary result list carrying its Result; every other exception is rethrown
        /// unchanged.
        /// </summary>
        public virtual IHashObjectList Save(IHashObject bill, bool newTransaction)
        {
            //在这里标记， 获取 __checkIndex 指的是快捷键F3保存草稿则为1 ， 而F4为0 
            checkIndex = AppUtils.FetchValue<int>(bill, "__checkIndex");
            if (newTransaction) dbHelper.BeginTransaction();
            try
            {
                Check_bill = bill.Clone();
                this.Validate(bill);
                DeleteDraft(bill);
                CheckPeriodStartDate(bill);
                AutoCreateSummary(bill);
                WriteCommonData(bill);
                WritePriodEndDate(bill);
                WriteVchLastUnit(bill);
                ConvertDetailToLevel(bill);
                DoSave(bill);
                // Runs after DoSave inside the same transaction, so when newTransaction is true a
                // failure here also rolls back the subclass writes.
                BillUtils.WriteDlyndxJ(dbHelper, bill);
                if (newTransaction) dbHelper.CommitTransaction();
                return CreateResultList(CreateOkResult(bill));
            }
            catch (Exception err)
            {
                if (newTransaction) dbHelper.RollbackTransaction();
                //草稿过账检查失败的话返回一个对象过去。走到这里的时候，事务已经回滚。
                if (err is GoodsBillPostCheckException)
                {
                    IHashObject result = ((GoodsBillPostCheckException)err).Result;
                    return CreateResultList(result);
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Opens no transaction of its own and does not call Validate; it only checks that the
        /// profile may be modified, numbers and flattens the detail rows, then hands off to
        /// DoSaveDraft.
        /// </summary>
        public void SaveDraft(IHashObject bill)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            ConvertDetailToLevel(bill);
            DoSaveDraft(bill);
        }

        public string GetNumber()
        {
            // Throws for a helper built with VchType.None instead of asking BillUtils for a
            // number.
            if (VCHTYPE == (int)VchType.None) throw new Exception("请指定单据类型号！");
            return BillUtils.GetAutoVchNumber(VCHTYPE);
        }

        public IHashObject New()
        {
            return DoNew();
        }

        public IHashObject Load(ulong vchcode)
        {
            return DoLoad(vchcode);
        }

        /// <summary>
        /// Unlike Load(vchcode), this can flatten the loaded details; the one-argument
        /// ConvertDetailToLevel also refills the helper fields and renumbers dlyorder in list
        /// order.
        /// </summary>
        public IHashObject Load(ulong vchcode, bool convertToLevel)
        {
            IHashObject bill = DoLoad(vchcode);
            if (convertToLevel) ConvertDetailToLevel(bill);
            return bill;
        }

        /// <summary>
        /// Runs the overridable DoValidate first, then checks stock permission for the main and the
        /// optional second warehouse. Each check needs both the id and name keys present and
        /// non-null, and the id must parse as an unsigned integer, or ulong.Parse throws.
        /// </summary>
        protected void Validate(IHashObject bill)
        {
            DoValidate(bill);
            //制单、草稿保存、单据一审的时候，判断仓位权限
            if (bill.Keys.Contains("ktypeid") && bill.Keys.Contains("kfullname"))
            {
                if (bill["ktypeid"] != null && bill["kfullname"] != null)
                {
                    JudgeHasLimitStock(ulong.Parse(bill["ktypeid"].ToString()), bill["kfullname"].ToString());
                }
            }

            //制单、草稿保存、单据一审的时候，判断仓位权限
            if (bill.Keys.Contains("ktypeid2") && bill.Keys.Contains("kfullname2"))
            {
                if (bill["ktypeid2"] != null && bill["kfullname2"] != null)
                {
                    JudgeHasLimitStock(ulong.Parse(bill["ktypeid2"].ToString()), bill["kfullname2"].ToString());
                }
            }
        }

        /// <summary>
        /// 制单、草稿保存、单据一审的时候，判断仓位权限
        /// </summary>
        protected void JudgeHasLimitStock(ulong stockId, string stockName)
        {
            Narnia.BaseInfo.BaseInfoLimitPower bip = new Narnia.BaseInfo.BaseInfoLimitPower();
            bool isOK = false;
            try
            {
                // Any exception from CheckLimit surfaces as a generic permission message without
                // the warehouse name; a plain false result produces the message that does name it.
                isOK = bip.CheckLimit(Narnia.BaseInfo.BaseInfoType.Stock, stockId);
            }
            catch
            {
                throw new Exception(string.Format("当前仓库不在你的权限范围内"));
            }
            if (!isOK)
            {
                throw new Exception(string.Format("您没有对仓库【{0}】的访问权限!", stockName));
            }
        }

        /// <summary>
        /// 左下角通过点击按钮进行一对一查询触发
        /// </summary>
        public IHashObject ExactSearchBaseInfo(string baseInfoType, string filterstr, IHashObject info)
        {
            // Each known type creates its selector helper on the shared dbHelper; only atype and
            // ptype receive the info map, and an unknown type returns null rather than throwing.
            switch (baseInfoType)
            {
                case "btype":
                    Narnia.Selector.BTypeSelectorPageHelper bs = new Narnia.Selector.BTypeSelectorPageHelper(dbHelper);
                    return bs.QueryBTypeInfo(filterstr);
                case "etype":
                    Narnia.Selector.ETypeSelectorPageHelper es = new Narnia.Selector.ETypeSelectorPageHelper(dbHelper);
                    return es.QueryEmployeeInfo(filterstr);
                case "ktype":
                    Narnia.Selector.KTypeSelectorPageHelper ks = new Narnia.Selector.KTypeSelectorPageHelper(dbHelper);
                    return ks.QueryKTypeInfo(filterstr);
                case "atype":
                    Narnia.Selector.ATypeSelectorPageHelper ats = new Narnia.Selector.ATypeSelectorPageHelper(dbHelper);
                    return ats.QueryATypeInfo(filterstr, info);

                case "ptype":
                    Narnia.Selector.PTypeSelectorPageHelper ps = new Narnia.Selector.PTypeSelectorPageHelper(dbHelper);
                    return ps.QueryPTypeInfo(filterstr, info);
                case "dept":
                    Narnia.Selector.DepartmentSelectorPageHelper ds = new Narnia.Selector.DepartmentSelectorPageHelper(dbHelper);
                    return ds.QueryDepartmentInfo(filterstr);
                default: return null;
            }
        }

        public IHashObject GetBaseInfo(string baseInfoType, IHashObject info)
        {
            // Only ptype is handled; every other type returns null.
            switch (baseInfoType)
            {
                case "ptype":
                    Narnia.Selector.PTypeSelectorPageHelper ps = new Narnia.Selector.PTypeSelectorPageHelper(dbHelper);
                    return ps.GetPTypeInfo(info);
                default: return null;
            }
        }

        /// <summary>
        /// The permission and state checks run before the try, so their exceptions keep their own
        /// messages; any failure inside DoRedword is rethrown as a new Exception whose message is
        /// prefixed with 红冲失败！, which drops the original exception type. No transaction is opened
        /// here.
        /// </summary>
        public void Redword(ulong vchcode)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            BillUtils.CheckCanRedword(dbHelper, vchcode);
            try
            {
                DoRedword(vchcode);
            }
            catch (Exception err)
            {
                throw new Exception("红冲失败！" + err.Message);
            }
        }

        /// <summary>
        /// Returning false turns off property rows: ConvertDetailToLevel does nothing and
        /// WriteBakdly skips propdetails.
        /// </summary>
        protected virtual bool SupportPropDetails()
        {
            return true;
        }

        /// <summary>
        /// The draft flag is checked first, then an earlier copy of the draft is removed or a new
        /// vchcode is assigned, and only after that are the index, detail rows and other-item total
        /// written under that vchcode.
        /// </summary>
        protected virtual void DoSaveDraft(IHashObject bill)
        {
            CheckDraftStatus(bill);
            DeleteSavedDraft(bill);
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            WriteBakdly(bill, "details");
            WriteATypeTotal(bill);
        }

        /// <summary>
        /// Runs the profile and expiry checks, the BillUtils opening-state check, the opening-date
        /// check, the required-handler rule and the base-info references, in that order.
        /// </summary>
        protected virtual void DoValidate(IHashObject bill)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            AppUtils.CheckExpireDate(dbHelper);
            BillUtils.CheckInioverOnBillSave(dbHelper);
            CheckInioverDate(bill);
            CheckInputEType(bill);
            CheckBaseInfos(bill);
        }

        /// <summary>
        /// Builds a blank draft dated today, numbered through GetNumber, with inputno set to the
        /// logged-in user and no warehouse unless readDefaultKType picks the default one.
        /// </summary>
        protected virtual IHashObject DoNew()
        {
            IHashObject bill = new HashObject();
            bill["date"] = DateTime.Now.Date;
            bill["draft"] = true;
            bill["number"] = GetNumber();
            bill["inputno"] = AppUtils.GetLoginUserId();
            bill["inputfullname"] = AppUtils.GetLoginUserName();
            bill["redword"] = false;
            bill["redold"] = false;
            bill["billtype"] = 0;
            bill["ktypeid"] = null;
            bill["kfullname"] = null;
            if (readDefaultKType)
            {//读取默认仓位
                IHashObject ktype = BillUtils.GetDefaultKType(dbHelper);
                // A null default leaves ktypeid and kfullname as null.
                if (ktype != null)
                {
                    bill["ktypeid"] = ktype["id"];
                    bill["kfullname"] = ktype["fullname"];
                }
            }
            return bill;
        }

        protected virtual void DoAutoCreateSummary_PTypeBill(IHashObject bill, string template)
        {
            BillUtils.AutoCreateSummary_PTypeBill(bill, template);
        }

        protected void WriteATypeTotal(IHashObject bill)
        {
            WriteATypeTotal(bill, (int)BakDlyaUsedType.Total);
        }

        /// <summary>
        /// 写入其他项目汇总金额
        /// </summary>
        /// <param name="bill">单据内容</param>
        /// <param name="usedtype">汇总类型，0 = 优惠方式，1 = 其他项目</param>
        protected void WriteATypeTotal(IHashObject bill, int usedtype)
        {
            // Nothing is written when atypetotal is zero, so a bill without an other-item amount
            // produces no bakdlya row; the one-argument overload passes BakDlyaUsedType.Total as
            // usedtype.
            decimal total = bill.GetValue<decimal>("atypetotal");
            if (total != 0L)
            {
                HashObject bakdlya = new HashObject();
                bakdlya["atypeid"] = bill["atypeid"];
                bakdlya["total"] = bill["atypetotal"];
                bakdlya["usedtype"] = usedtype;
                BillUtils.FillDetailInfo(bill, bakdlya);
                BillUtils.WriteBakdlya(dbHelper, bakdlya);
            }
        }

        protected void DeleteSavedDraft(IHashObject bill)
        {
            // A non-zero vchcode means the draft was saved before: its status is checked and the
            // old draft rows are deleted so the rewrite replaces them. A zero vchcode gets a fresh
            // cuid written back into the bill, and the writes that follow in DoSaveDraft use it.
            ulong vchcode = bill.GetValue<ulong>("vchcode");
            if (vchcode != 0L)
            {
                BillUtils.CheckStatusOnBillSaveDraft(dbHelper, vchcode);
                BillUtils.DeleteDraft(dbHelper, vchcode);
            }
            else
            {
                bill["vchcode"] = DbHelper.NewCuid();
            }
        }

        protected void CheckDraftStatus(IHashObject bill)
        {
            // A null draft value converts to false and is rejected as well.
            if (!Convert.ToBoolean(bill["draft"])) throw new Exception("该单据不是草稿！");
        }

        /// <summary>
        /// 将明细记录写入Bakdly
        /// </summary>
        /// <param name="bill">单据内容</param>
        /// <param name="detailsName">明细名称</param>
        protected void WriteBakdly(IHashObject bill, string detailsName)
        {
            // The overload chain defaults to usedtype 0, unchanged quantities and the ktypeid
            // field for the warehouse.
            WriteBakdly(bill, detailsName, 0);
        }

        /// <summary>
        /// 将明细记录写入Bakdly
        /// </summary>
        /// <param name="bill">单据内容</param>
        /// <param name="detailsName">明细名称</param>
        /// <param name="usedtype">明细类型</param>
        protected void WriteBakdly(IHashObject bill, string detailsName, int usedtype)
        {
            WriteBakdly(bill, detailsName, usedtype, false);
        }

        /// <summary>
        /// 将明细记录写入Bakdly
        /// </summary>
        /// <param name="bill">单据内容</param>
        /// <param name="detailsName">明细名称</param>
        /// <param name="usedtype">明细类型</param>
        /// <param name="negQty">是否将数量反向</param>
        protected void WriteBakdly(IHashObject bill, string detailsName, int usedtype, bool negQty)
        {
            WriteBakdly(bill, detailsName, usedtype, negQty, "ktypeid");
        }


        /// <summary>
        /// Mutates each detail in place: with negQty the qty sign is flipped, so running this twice
        /// on the same bill restores the original sign. Each detail is filled with bill-level data
        /// and then written.
        /// </summary>
        protected void WriteBakdly(IHashObject bill, string detailsName, int usedtype, bool negQty, string ktypeField)
        {
            foreach (IDictionary<string, object> detail in (IList)bill[detailsName])
            {
                if (negQty) detail["qty"] = -Convert.ToDecimal(detail["qty"]);
                detail["usedtype"] = usedtype;
                BillUtils.FillDetailInfo(bill, detail, ktypeField);
                BillUtils.WriteBakdly(dbHelper, detail);
                if (SupportPropDetails())
                {
                    // Each property row gets its parent's dlyorder, so it can be matched to that
                    // detail; propdetails must be a list whenever SupportPropDetails is true.
                    foreach (IHashObject propdetail in (IList)detail["propdetails"])
                    {
                        propdetail["dlyorder"] = detail["dlyorder"];
                        BillUtils.WriteBakdlyDetail(dbHelper, propdetail);
                    }
                }
            }
        }

        /// <summary>
        /// The default overload also refills the helper fields and order numbers before flattening.
        /// </summary>
        protected void ConvertDetailToLevel(IHashObject bill)
        {
            ConvertDetailToLevel(bill, true);
        }

        /// <summary>
        /// 将明细区的多级展开的数据转换为单级展开数据存储到数据库
        /// </summary>
        protected void ConvertDetailToLevel(IHashObject bill, bool buildDetailData)
        {
            // Transfer-style bills carry outDetails and inDetails and are converted as a pair; all
            // others use details. The presence of outDetails alone chooses the branch, so
            // inDetails must exist alongside it.
            if (!SupportPropDetails()) return;
            if (buildDetailData) BuildBillDetailData(bill);
            if (bill.ContainsKey("outDetails"))
            {
                bill["outDetails"] = BillDataConvertor.DetailToLevel((IList)bill["outDetails"]);
                bill["inDetails"] = BillDataConvertor.DetailToLevel((IList)bill["inDetails"]);
            }
            else
            {
                bill["details"] = BillDataConvertor.DetailToLevel((IList)bill["details"]);
            }
        }

        private void BuildBillDetailData(IHashObject bill)
        {
            if (bill.ContainsKey("outDetails"))
            {
                BuildDetialData(bill, "outDetails");
                BuildDetialData(bill, "inDetails");
            }
            else
            {
                BuildDetialData(bill, "details");
            }
        }

        /// <summary>
        /// 处理一些诸如 d_assqty,d_qty等辅助性字段
        /// </summary>
        /// <param name="bill">单据内容</param>
        /// <param name="detailsName">明细名称</param>
        private void BuildDetialData(IHashObject bill, string detailsName)
        {
            // Rows are numbered in list order, so a three-line bill gets dlyorder 0, 1 and 2;
            // WriteBakdly later copies this value onto each row's property details.
            int dlyOrder = 0; //设置序号
            foreach (IHashObject detail in (IList)bill[detailsName])
            {
                //d_assqty、d_qty这两个字段是用来在明细变化汇总到vchData时作为汇总标记存在的，不存储到数据库
                detail["d_assqty"] = detail["assqty"];
                detail["d_qty"] = detail["qty"];
                detail["dlyorder"] = dlyOrder++;
            }
        }

        protected void WriteCommonData(IHashObject bill)
        {
            // Stamps the posting user and the current period, which falls back to 1 when no period
            // value is set.
            bill["postno"] = AppUtils.GetLoginUserId();
            bill["period"] = Convert.ToInt32(AppUtils.GetSysData("period", "1"));
        }

        protected void WritePriodEndDate(IHashObject bill)
        {
            // Moves the stored period end date forward only when this bill is dated later; an
            // earlier or equal bill date leaves it as it is. The fallback string applies only when
            // the setting is missing.
            DateTime endDate = Convert.ToDateTime(AppUtils.GetSysData(dbHelper, "period_enddate", "2000-01-01"));
            if (endDate < Convert.ToDateTime(bill["date"]))
                AppUtils.SetSysData(dbHelper, "period_enddate", bill["date"].ToString());
        }

        protected void CheckPeriodStartDate(IHashObject bill)
        {
            // The setting must hold a parseable date, since Convert.ToDateTime cannot turn the
            // empty fallback into one. A bill dated exactly on the start date passes.
            DateTime startDate = Convert.ToDateTime(AppUtils.GetSysData(dbHelper, "period_startdate", ""));
            if (Convert.ToDateTime(bill["date"]) < startDate)
                throw new Exception("单据日期在本月开始日期之前，不能过账！");
        }

        protected void DeleteDraft(IHashObject bill)
        {
            // The flag is cleared before the branch, so the bill leaves here as posted even when
            // it was never a draft; draft must hold a boxed bool, because the direct cast fails on
            // null or any other type. Only a former draft with a stored vchcode has its draft rows
            // checked and deleted.
            bool draft = (bool)bill["draft"];
            bill["draft"] = false;
            if (draft)
            {
                ulong vchcode = BillUtils.FetchCuid(bill, "vchcode");
                if (vchcode != 0L)
                {
                    BillUtils.CheckStatusOnBillDraftSave(dbHelper, vchcode);
                    BillUtils.DeleteDraft(dbHelper, vchcode);
                }
            }
        }

        /// <summary>
        /// 自动生成摘要
        /// </summary>
        protected void AutoCreateSummary(IHashObject bill)
        {
            //check auto create summary
            bool canAutoCreateSummary = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AutoCreateSummary);
            // The subclass template is requested and applied only when this user setting is on.
            if (canAutoCreateSummary)
            {
                string template = DoGetSummaryTemplate(bill);
                DoAutoCreateSummary_PTypeBill(bill, template);
            }
        }

        /// <summary>
        /// 判断单据日期
        /// 将期初单据和常规单据区分开来
        /// </summary>
        protected void CheckInioverDate(IHashObject bill)
        {
            // A bill dated before the opening date is rejected, and one dated on it is accepted.
            // As with the period start, the setting must parse as a date.
            DateTime inioverdate = Convert.ToDateTime(AppUtils.GetSysData(dbHelper, "inioverdate", ""));
            DateTime billdate = Convert.ToDateTime(bill["date"]);
            if (billdate < inioverdate)
            {
                throw new Exception(String.Format("录单日期不能小于开账日期：{0}！", inioverdate.ToShortDateString()));
            }
        }

        protected void CheckInputEType(IHashObject bill)
        {
            // Enforced only when the user config demands it; a handler id that ParseCuid yields as
            // 0 counts as missing.
            if (AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType))
            {
                ulong cuid = DbHelper.ParseCuid(bill["etypeid"]);
                if (cuid == 0L) throw new Exception("必须输入经手人！");
            }
        }

        /// <summary>
        /// Tries all three detail list names; the one-list overload skips any list the bill lacks
        /// or holds as null.
        /// </summary>
        protected void WriteVchLastUnit(IHashObject bill)
        {
            WriteVchLastUnit(bill, "details");
            WriteVchLastUnit(bill, "inDetails");
            WriteVchLastUnit(bill, "outDetails");
        }

        /// <summary>
        /// Binds the four parameters shared by every vchlastunit statement; it is called again
        /// before each statement below.
        /// </summary>
        private void AddVchLastUnitParameters(ulong ptypeid, int ucode)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@vchtype", VCHTYPE);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ucode", ucode);
        }

        /// <summary>
        /// Keeps one row per profile, product and bill type holding the last non-standard unit
        /// used. A detail with no product or no unit is skipped, a standard unit deletes the row,
        /// and any other unit inserts the row or updates it only when it differs. For example, a
        /// stored ucode of 2 with a new unit of 2 is left alone, while a new unit of 3 updates the
        /// row to 3.
        /// </summary>
        protected void WriteVchLastUnit(IHashObject bill, string detailsName)
        {
            if (!bill.ContainsKey(detailsName)) return;
            if (bill[detailsName] == null) return;
            ulong profileid = AppUtils.GetProfileId();
            foreach (IDictionary<string, object> detail in (IList)bill[detailsName])
            {
                ulong ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
                int ucode = AppUtils.FetchValue<int>(detail, "unit");
                if (ptypeid == 0L) continue;
                if (ucode == (int)BillUnitType.None) continue;
                if (ucode == (int)BillUnitType.Standard)
                {
                    //标准单位的时候
                    AddVchLastUnitParameters(ptypeid, ucode);
                    dbHelper.ExecuteNonQuerySQL(@"delete from vchlastunit 
                         where profileid=@profileid and ptypeid=@ptypeid and vchtype=@vchtype ");
                }
                else
                {   //非标准单位的时候
                    AddVchLastUnitParameters(ptypeid, ucode);
                    //首先取出之前保存的值，取之前先锁表
                    IHashObject dbbill = dbHelper.SelectFirstRow(@"select ucode from vchlastunit where profileid=@profileid and ptypeid=@ptypeid and 
                       vchtype=@vchtype");
                    if (dbbill == null)
                    {//表示数据库之前并没有写入该商品的最后一次单位类型记录
                        AddVchLastUnitParameters(ptypeid, ucode);
                        // The second lookup adds for update, so an absent row is checked again
                        // under a lock before the insert, and the insert path moves straight on to
                        // the next detail.
                        dbbill = dbHelper.SelectFirstRow(@"select ucode from vchlastunit where profileid=@profileid and ptypeid=@ptypeid and 
                          vchtype=@vchtype limit 1 for update");
                        if (dbbill == null)  //数据库不存在该商品的最后一次单位记录， 执行插入操作
                        {
                            AddVchLastUnitParameters(ptypeid, ucode);
                            dbHelper.ExecuteNonQuerySQL(@"insert into vchlastunit (vchtype, ptypeid,ucode, profileid) values (@vchtype, @ptypeid, @ucode, @profileid) ");
                            continue;
                        }
                    }
                    // The stored ucode is unboxed directly to int, so the column must come back as
                    // Int32.
                    if ((int)dbbill["ucode"] == ucode) continue; //单位相同，不用重新记录
                    AddVchLastUnitParameters(ptypeid, ucode);
                    dbHelper.ExecuteNonQuerySQL(@"update vchlastunit set ucode=@ucode 
                   where profileid=@profileid and ptypeid=@ptypeid and 
                         vchtype=@vchtype");
                }
            }
        }

        //首先设定原单据的为红冲状态，然后反转一份数据写入新的单据，记录为红冲单据，并且原单据标记为red
        //然后红冲过账，将原单据设置为已过帐状态。
        protected virtual ulong DoRedword(ulong vchcode)
        {
            // Loads the original index row, refuses it if it is already a reversal, flags the
            // original as redold, writes the reversed index, then lets the stock poster and
            // AccountPoster reverse against the old and new codes. No transaction is opened here.
            IHashObject bill = BillUtils.LoadDlyndx(dbHelper, vchcode);
            CheckBillIsRedold(bill);
            WriteRedoldFlag(vchcode);
            ulong newvchcode = CreateRedwordDlyndx(bill);
            DoCreateStockPoster().Redword(vchcode, newvchcode);
            AccountPoster account = new AccountPoster(dbHelper);
            account.Redword(vchcode, newvchcode);
            return newvchcode;
        }

        /// <summary>
        /// 红冲单据，记录dlyndx
        /// </summary>
        /// <param name="bill">dlyndx数据</param>
        protected virtual ulong CreateRedwordDlyndx(IHashObject bill)
        {
            // Reuses the loaded map, so every other index field is copied as it is; only the code,
            // both flags and the summary suffix change. A null summary ends up as just the suffix.
            ulong newvchcode = DbHelper.NewCuid();
            bill["vchcode"] = newvchcode;
            bill["redword"] = true;
            bill["redold"] = true;
            bill["summary"] = (string)bill["summary"] + "(红字反冲)";
            BillUtils.WriteDlyndx(dbHelper, bill);
            return newvchcode;
        }

        protected void WriteRedoldFlag(ulong vchcode)
        {
            // Updates only redold on the original dlyndx row, keyed by vchcode.
            IHashObject bill = new HashObject();
            bill["vchcode"] = vchcode;
            bill["redold"] = true;
            dbHelper.Update("dlyndx", "vchcode", bill);
        }

        protected void CheckBillIsRedold(IHashObject bill)
        {
            // Rejects both originals that were already reversed and the reversal rows themselves,
            // because WriteRedoldFlag and CreateRedwordDlyndx set redold on both.
            if (AppUtils.FetchValue<bool>(bill, "redold"))
                throw new Exception("对不起，这张单据已经是红冲单据，不能再反冲！");
        }

        protected void CheckQtyPriceTotal(IHashObject bill, string detailName)
        {
        }

        /// <summary>
        /// For each detail this checks that the product exists, that the unit matches, that the
        /// properties fit when checkPTypeProps is on, and that the quantity is not negative; a
        /// quantity of zero passes. pfullname must be a string or null, because it is cast
        /// directly.
        /// </summary>
        protected void CheckPTypes(IHashObject bill, string detailName)
        {
            foreach (IHashObject detail in (IList)bill[detailName])
            {
                ulong ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
                string ptypename = (string)detail["pfullname"];
                int unit = AppUtils.FetchValue<int>(detail, "unit");
                string unitName = AppUtils.FetchValue<string>(detail, "ptypeunit");
                BillUtils.CheckPType(dbHelper, ptypeid, ptypename);
                BillUtils.CheckPTypeUnit(dbHelper, ptypeid, ptypename, unit, unitName);
                if (checkPTypeProps)
                {
                    BillUtils.CheckPTypeProps(dbHelper, ptypeid, ptypename,
                        detail.GetValue<ulong>("prop1"),
                        detail.GetValue<ulong>("prop2"),
                        detail.GetValue<ulong>("prop3"),
                        detail.GetValue<string>("prop1name"),
                        detail.GetValue<string>("prop2name"),
                        detail.GetValue<string>("prop3name"));
                }
                AppUtils.CheckError(Convert.ToDecimal(detail["qty"]) < 0, "商品数量不能小于0！");
            }
        }

        private void CheckBaseInfo(IHashObject bill, string fieldId, string fieldName)
        {
            ulong cuid = BillUtils.FetchCuid(bill, fieldId);
            if (cuid != 0L)
                BillUtils.CheckBType(dbHelper, cuid, (string)bill[fieldName]);
        }

        /// <summary>
        /// 检查各种基础信息
        /// </summary>
        protected void CheckBaseInfos(IHashObject bill)
        {
            // Each reference is checked only when its id is non-zero, and its matching name field
            // is passed along with it. A non-admin operator is also checked as an employee under
            // the label 当前操作员, whatever the bill holds.
            ulong cuid = BillUtils.FetchCuid(bill, "btypeid");
            if (cuid != 0L) BillUtils.CheckBType(dbHelper, cuid, (string)bill["bfullname"]);
            //检查仓位
            cuid = BillUtils.FetchCuid(bill, "ktypeid");
            if (cuid != 0L)
                BillUtils.CheckKType(dbHelper, cuid, (string)bill["kfullname"]);
            //检查仓位2
            cuid = BillUtils.FetchCuid(bill, "ktypeid2");
            if (cuid != 0L)
                BillUtils.CheckKType(dbHelper, cuid, (string)bill["kfullname2"]);
            //检查经手人
            cuid = BillUtils.FetchCuid(bill, "etypeid");
            if (cuid != 0L) BillUtils.CheckEType(dbHelper, cuid, (string)bill["efullname"]);
            //检查部门
            cuid = BillUtils.FetchCuid(bill, "deptid");
            if (cuid != 0L) BillUtils.CheckDept(dbHelper, cuid, (string)bill["dfullname"]);
            //检查其他项目
            cuid = BillUtils.FetchCuid(bill, "atypeid");
            if (cuid != 0L) BillUtils.CheckAType(dbHelper, cuid, (string)bill["afullname"]);
            if (!AppUtils.LoginUserIsAdmin())
                BillUtils.CheckEType(dbHelper, AppUtils.GetLoginUserId(), "当前操作员");
            //检查渠道商
            cuid = BillUtils.FetchCuid(bill, "eshopid");
            if (cuid != 0L) BillUtils.CheckEShop(dbHelper, cuid, (string)bill["eshopname"]);
        }

        /// <summary>
        /// DoLoad is used by both Load overloads, DoSave is called by Save at the end of the
        /// pipeline, DoCreateStockPoster supplies the poster that DoRedword uses, and
        /// DoGetSummaryTemplate feeds AutoCreateSummary.
        /// </summary>
        protected abstract IHashObject DoLoad(ulong vchcode);
        //(**)草稿编辑时，保存操作，严禁出现草稿单据不为草稿的情况
        protected abstract void DoSave(IHashObject bill);
        protected abstract GoodsStocksPoster DoCreateStockPoster();
        protected abstract string DoGetSummaryTemplate(IHashObject bill);
    }
}

/*
 * Backs the edit page for suites of the current profile. Initialize loads an existing suite in
 * modify mode, and the web methods search products and save a new or changed suite after a
 * permission check. PtypeSuiteEditHelper does the data work. A save runs in one transaction: the
 * profile is checked as modifiable, CheckSuite rejects a duplicate name or code, then detail rows
 * go to ptype_suitedetail and the header to ptype_suite. Loading joins the details with products
 * and replaces the unit name for units 2 and 3 from unitprice.
 */
using System;
using System.Data;
using Narnia.Selector;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    [NeedLogin]
    public class PtypeSuiteEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ViewOrExecute);
            PtypeSuiteEditHelper helper = new PtypeSuiteEditHelper();
            // The empty category defaults are always sent. Any mode other than new or modify
            // leaves title and suiteinfo unset.
            this.Context["taobao_cid"] = "";
            this.Context["taobao_cname"] = "";
            string mode = AppUtils.FetchValue<string>(this.pageParams, "mode");
            if (mode == "new")
            {
                this.Context["title"] = "网店套餐";
                this.Context["suiteinfo"] = null;
            }
            else if (mode == "modify")
            {
                this.Context["title"] = string.Format("网店套餐:【{0}】",
                    AppUtils.FetchValue<string>(this.pageParams, "name"));
                // Loading throws if the suite no longer exists. hasrelation is added so the client
                // knows whether ptype_relation rows point at this suite.
                ulong suiteid = AppUtils.FetchValue<ulong>(this.pageParams, "suiteid");
                IHashObject suite = helper.PTypeSuite(suiteid);
                suite["hasrelation"] = helper.HasRelationCid(suiteid);
                this.Context["suiteinfo"] = suite;
            }
            this.Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
            this.Context["mode"] = mode;
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.Print);
        }

        [WebMethod]
        public IHashObject ExactSearchBaseInfo(string filterstr, HashObject info) 
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeSelectorPageHelper pageHelper = new PTypeSelectorPageHelper(dbHelper);
                return pageHelper.QueryPTypeInfo(filterstr, info);
            }
        }

        [WebMethod]
        public void AddSuite(IHashObject suite, ulong exceptSuiteId)
        {
            // Rights are checked before the helper opens its own connection and transaction.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.InsertOrCopy, "您没有新增的权限!");
            PtypeSuiteEditHelper helper = new PtypeSuiteEditHelper();
            helper.AddSuite(suite, exceptSuiteId);
        }

        [WebMethod]
        public void ModifySuite(IHashObject suite, ulong exceptSuiteId)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ModifyOrDelete, "您没有修改的权限!");
            PtypeSuiteEditHelper helper = new PtypeSuiteEditHelper();
            helper.ModifySuite(suite, exceptSuiteId);
        }
    }

    [Serializable]
    public class PtypeSuiteEditParams
    {
    }

    [Serializable]
    public class PtypeSuiteEditPagerSource : DbPagerDataSource<PtypeSuiteEditParams>
    {
        public PtypeSuiteEditPagerSource(string connectionString) : base(connectionString) { }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            PtypeSuiteEditHelper helper = new PtypeSuiteEditHelper();
            // Lists every suite of the current profile; PtypeSuiteEditParams carries no fields.
            return helper.QueryPTypeSuite(dbHelper, queryParams);
        }
    }

    public class PtypeSuiteEditHelper{
        public DataTable QueryPTypeSuite(DbHelper dbHelper, PtypeSuiteEditParams queryParams){
            string sql = "select * from ptype_suite where profileid = @profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL(sql);
        }

        public IHashObject PTypeSuite(ulong suiteid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Both queries filter on the current profile id as well as on the suite id.
                string sql = @"select a.id,a.usercode,a.name,a.remark,a.taobao_cid,b.taobao_cname 
                     from ptype_suite a left join ptype_taobaoclass b 
                     on a.taobao_cid=b.taobao_cid and a.profileid=b.profileid 
                     where a.id = @suiteid and a.profileid = @profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@suiteid", suiteid);
                IHashObject suite = dbHelper.SelectFirstRow(sql);
                if (suite == null) throw new Exception("套餐已经被删除！");
                // Details are inner-joined to ptype, so a detail whose product row is gone is not
                // returned. total is qty*price rounded to two places, e.g. 2 × 12.345 = 24.69, and
                // ptypeunit starts as the product's unit1.
                sql = @"select a.id,a.ptypeid,a.ucode as unit,a.qty,a.price,
                               round(a.qty*a.price,2) as total,a.pstatus, ismain,
                               b.taobao_cid as taobao_cid,b.fullname as pfullname,
                               b.usercode as ptypecode,1 as unitrate,b.unit1 as ptypeunit 
                    from ptype_suitedetail a,ptype b
                    where a.ptypeid = b.id and a.profileid = b.profileid and suiteid = @suiteid and 
                          a.profileid = @profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@suiteid", suiteid);
                IHashObjectList details = dbHelper.Select(sql);
                // Must run after the select, because it overwrites ptypeunit for details on unit 2
                // or 3.
                FillPTypeUnitInfo(dbHelper, details);
                suite["details"] = details;
                return suite;
            }
        }

        public bool HasRelationCid(ulong suiteid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string sql = @"select taobao_cid from ptype_relation where suiteid = @suiteid and profileid = @profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@suiteid", suiteid);
                // Returns true when the query's integer result is nonzero.
                return Convert.ToBoolean(dbHelper.ExecuteIntSQL(sql));
            }
        }

        public void AddSuite(IHashObject suite, ulong exceptSuiteId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    // The profile check and the uniqueness checks run inside the transaction
                    // before any insert, so a rejected suite writes nothing.
                    dbHelper.BeginTransaction();
                    AppUtils.CheckProfileCanModify(dbHelper);
                    CheckSuite(suite, exceptSuiteId, dbHelper);
                    HashObject newSuite = new HashObject();
                    // The suite id is created first so that each detail row can reference it; the
                    // header itself is inserted after the details.
                    newSuite["id"] = DbHelper.NewCuid();
                    // One HashObject is reused for every detail. Each pass sets every key again,
                    // and pstatus is reset to 0 before the optional override, so no value carries
                    // over from the previous row.
                    HashObject suitedetail = new HashObject();
                    object[] details = (object[])suite["details"];
                    for (int i = 0; i < details.Length; i++)
                    {
                        HashObject detail = (HashObject)details[i];//新增套餐的明细
                        suitedetail["id"] = DbHelper.NewCuid();
                        suitedetail["suiteid"] = newSuite["id"];
                        suitedetail["ptypeid"] = detail["ptypeid"];
                        suitedetail["ucode"] = detail["unit"];
                        suitedetail["qty"] = detail["qty"];
                        suitedetail["price"] = detail["price"];
                        suitedetail["pstatus"] = 0;
                        // If several details are flagged main, the last one's taobao_cid wins; if
                        // none is, the new suite gets no taobao_cid.
                        bool ismain = Convert.ToBoolean(detail["ismain"]);
                        suitedetail["ismain"] = ismain;
                        if (ismain)  //如果是主商品，那么将主商品对应的类别作为套餐的类别
                            newSuite["taobao_cid"] = detail["taobao_cid"];
                        if (detail.ContainsKey("pstatus")) suitedetail["pstatus"] = detail["pstatus"];
                        suitedetail["profileid"] = AppUtils.GetProfileId();
                        dbHelper.Insert("ptype_suitedetail", suitedetail);
                    }
                    newSuite["usercode"] = suite["usercode"];
                    newSuite["name"] = suite["name"];
                    newSuite["remark"] = suite["remark"];
                    newSuite["profileid"] = AppUtils.GetProfileId();
                    dbHelper.Insert("ptype_suite", newSuite);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        public void ModifySuite(IHashObject suite, ulong exceptSuiteId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    dbHelper.BeginTransaction();
                    AppUtils.CheckProfileCanModify(dbHelper);
                    CheckSuite(suite, exceptSuiteId, dbHelper);
                    dbHelper.AddParameter("@suiteid", suite["id"]);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // Every existing detail of the suite is deleted and the submitted list
                    // inserted again, so any detail the client leaves out is removed.
                    dbHelper.ExecuteNonQuerySQL("delete from ptype_suitedetail where suiteid = @suiteid and profileid = @profileid");
                    HashObject ssuite = new HashObject();
                    object[] details = (object[])suite["details"];
                    for (int i = 0; i < details.Length; i++)
                    {
                        HashObject detail = (HashObject)details[i];
                        ssuite["id"] = DbHelper.NewCuid();
                        ssuite["suiteid"] = suite["id"];
                        ssuite["ptypeid"] = detail["ptypeid"];
                        ssuite["ucode"] = detail["unit"];
                        ssuite["qty"] = detail["qty"];
                        ssuite["price"] = detail["price"];
                        ssuite["pstatus"] = 0;
                        ssuite["ismain"] = detail["ismain"];
                        // A main detail replaces the taobao_cid in the submitted suite; without
                        // one, the value sent by the client is written.
                        if (Convert.ToBoolean(detail["ismain"]))
                            suite["taobao_cid"] = detail["taobao_cid"];
                        if (detail.ContainsKey("pstatus")) ssuite["pstatus"] = detail["pstatus"];
                        ssuite["profileid"] = AppUtils.GetProfileId();
                        dbHelper.Insert("ptype_suitedetail", ssuite);
                    }
                    dbHelper.AddParameter("@name", suite["name"]);
                    dbHelper.AddParameter("@taobao_cid", suite["taobao_cid"]);
                    dbHelper.AddParameter("@usercode", suite["usercode"]);
                    dbHelper.AddParameter("@remark", suite["remark"]);
                    dbHelper.AddParameter("@id", suite["id"]);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    string sql = "update ptype_suite set name = @name,taobao_cid=@taobao_cid,usercode = @usercode,remark = @remark where id = @id and profileid = @profileid";
                    dbHelper.ExecuteNonQuerySQL(sql);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        public void CheckSuite(IHashObject suite, ulong exceptSuiteId, DbHelper dbHelper)
        {
            // An exceptSuiteId of 0 checks against all suites of the profile. A nonzero id leaves
            // that suite out, e.g. re-saving suite 42 under its own name does not match itself.
            dbHelper.AddParameter("@name", suite["name"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = string.Empty;
            if (exceptSuiteId == 0)
            {
                sql = "select 1 from ptype_suite where name = @name and profileid = @profileid";
            }
            else
            {
                dbHelper.AddParameter("@id", exceptSuiteId);
                sql = "select 1 from ptype_suite where name = @name and profileid = @profileid and id <> @id"; //过滤掉修改的套餐
            }
            IHashObject row = dbHelper.SelectFirstRow(sql);
            if (row != null) throw new Exception("套餐名重复，请输入其他套餐名！");

            // The second check applies the same rule to usercode. Name is checked first, so a
            // suite with both values duplicated reports the name error.
            dbHelper.AddParameter("@usercode", suite["usercode"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            sql = string.Empty;
            if (exceptSuiteId == 0)
            {
                sql = "select 1 from ptype_suite where usercode = @usercode and profileid = @profileid";
            }
            else
            {
                dbHelper.AddParameter("@id", exceptSuiteId);
                sql = "select 1 from ptype_suite where usercode = @usercode and profileid = @profileid and id <> @id"; //过滤掉修改的套餐
            }
            row = dbHelper.SelectFirstRow(sql);
            if (row != null) throw new Exception("套餐编号重复，请输入其他套餐编号！");
        }

        static void FillPTypeUnitInfo(DbHelper dbHelper, IHashObjectList details)
        {
            foreach (IHashObject detail in details)
            {
                // Unit codes outside 1..3 raise an error. Code 1 keeps unit1 from the query, while
                // 2 or 3 takes uname from unitprice for that product and code, and a missing
                // unitprice row is also an error.
                int ucode = AppUtils.FetchValue<int>(detail, "unit");
                AppUtils.CheckError(ucode < 1 || ucode > 3, "错误的商品单位数据，商品可能已经被删除！");
                if (ucode == 1) continue;
                dbHelper.AddParameter("@ptypeid", detail["ptypeid"]);
                dbHelper.AddParameter("@ucode", ucode);
                IHashObject row = dbHelper.SelectFirstRow("select uname from unitprice where ptypeid=@ptypeid and ucode=@ucode");
                AppUtils.CheckError(row == null, "错误的商品单位数据！");
                detail["ptypeunit"] = row["uname"];
            }
        }
    }
}

/*
 * Loads and saves product suites, which are a master row in ptype_suite plus detail lines in
 * ptype_suitedetail. LoadPTypeSuite reads the master for the current profile and its lines, and
 * replaces the unit name for lines in a second or third unit. SaveSuite checks rights and the
 * uniqueness of name and code. Inside one transaction it then writes the master and replaces every
 * detail line, rolling back on any exception.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.EShop2
{
    public class PtypeSuiteEditHelper
    {
        public IHashObject LoadPTypeSuite(ulong suiteid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string sql = @"select a.id,a.xcode,a.name,a.remark 
                     from ptype_suite a 
                     where a.id = @suiteid and a.profileid = @profileid";
                dbHelper.AddParameter("@suiteid", suiteid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // A missing suite, such as one removed since the list was shown, stops the load
                // with an error.
                IHashObject suiteInfo = dbHelper.SelectFirstRow(sql);
                if (suiteInfo == null)
                    throw new Exception("套餐已经被删除！");

                // total is qty times price rounded to two places, so 2 at 9.99 gives 19.98.
                // unitrate is always 1 here, and ptypeunit starts as the base unit until
                // FillPTypeUnitInfo adjusts it.
                sql = @"select a.id,a.ptypeid,a.ucode as unit,a.qty,a.price,
                               round(a.qty*a.price,2) as total,a.pstatus, a.ismain,
                               b.fullname as pfullname,
                               b.usercode as ptypecode,1 as unitrate,b.unit1 as ptypeunit,
                               b.prop1_enabled, b.prop2_enabled, b.prop3_enabled,                                 
                               a.prop1, v1.name as prop1name,
                               a.prop2, v2.name as prop2name,
                               a.prop3, v3.name as prop3name
                    from ptype_suitedetail a
                    left join ptype b on a.ptypeid = b.id 
                    left join ptype_propvalue v1 on a.prop1=v1.id
                    left join ptype_propvalue v2 on a.prop2=v2.id
                    left join ptype_propvalue v3 on a.prop3=v3.id
                    where suiteid = @suiteid";

                dbHelper.AddParameter("@suiteid", suiteid);
                IHashObjectList details = dbHelper.Select(sql);
                FillPTypeUnitInfo(dbHelper, details);
                suiteInfo["details"] = details;
                return suiteInfo;
            }
        }

        public void SaveSuite(IHashObject suite)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    // The rights check and the uniqueness checks run inside the try, so their
                    // failures also roll back the opened transaction before rethrowing.
                    dbHelper.BeginTransaction();
                    ulong suiteId = suite.GetValue<ulong>("id");
                    CheckUserPower(suiteId);
                    CheckSuite(suite, suiteId, dbHelper);
                    // An id of 0 marks a new suite, which gets a fresh id. An existing suite must
                    // still be present, and all its old lines are deleted so the loop below can
                    // insert the posted set.
                    if (suiteId == 0)
                    {
                        suiteId = DbHelper.NewCuid();
                    }
                    else
                    {
                        dbHelper.AddParameter("@id", suiteId);
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        IHashObject suiteInfo = dbHelper.SelectFirstRow("select * from ptype_suite where id = @id and profileid = @profileid");
                        if (suiteInfo == null)
                            throw new Exception("此套餐已经被删除，不能修改！");
                        dbHelper.Delete("ptype_suitedetail", "suiteid", suiteId);
                    }
                    HashObject master = new HashObject();
                    master["id"] = suiteId;

                    master["xcode"] = suite["xcode"];
                    master["name"] = suite["name"];
                    master["remark"] = suite["remark"];
                    master["profileid"] = AppUtils.GetProfileId();
                    dbHelper.Update("", "id", master);

                    // One HashObject is reused for every line, but each pass sets every key again,
                    // so no value from an earlier line remains.
                    HashObject detail = new HashObject();
                    object[] ptypeinfos = (object[])suite["details"];
                    for (int i = 0; i < ptypeinfos.Length; i++)
                    {
                        HashObject item = (HashObject)ptypeinfos[i];
                        detail["id"] = DbHelper.NewCuid();
                        detail["suiteid"] = master["id"];
                        detail["ptypeid"] = item["ptypeid"];
                        // unit uses 1 as its fallback when the item gives none, and pstatus stays
                        // 0 unless the item has that key.
                        detail["ucode"] = item.GetValue<int>("unit", 1);
                        detail["qty"] = item["qty"];
                        detail["price"] = item["price"];
                        detail["pstatus"] = 0;
                        if (item.ContainsKey("pstatus"))
                            detail["pstatus"] = item["pstatus"];
                        detail["ismain"] = Convert.ToBoolean(item["ismain"]);
                        detail["prop1"] = item.GetValue<ulong>("prop1");
                        detail["prop2"] = item.GetValue<ulong>("prop2");
                        detail["prop3"] = item.GetValue<ulong>("prop3");
                        detail["profileid"] = AppUtils.GetProfileId();
                        dbHelper.Insert("ptype_suitedetail", detail);
                    }

                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// An id of 0 requires the insert right and any other id requires the modify right, each
        /// with its own message.
        /// </summary>
        private void CheckUserPower(ulong id)
        {
            if (id == 0)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.InsertOrCopy, "您没有新增的权限!");
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ModifyOrDelete, "您没有修改的权限!");
            }
        }

        private void CheckSuite(IHashObject suite, ulong exceptSuiteId,DbHelper dbHelper)
        {
            CheckSuiteFieldUnique(suite, exceptSuiteId, dbHelper, "name", "套餐名");
            CheckSuiteFieldUnique(suite, exceptSuiteId, dbHelper, "xcode", ProductController.SupportOp(ProductOp.EShopOp) ? "套餐对照码" : "套餐编码");
        }

        /// <summary>
        /// fieldName is formatted into the SQL and is only name or xcode here. The row with the
        /// suite's own id is skipped, so saving unchanged values is not a clash. For a new suite,
        /// exceptSuiteId is 0 and every other row of the profile is checked.
        /// </summary>
        private void CheckSuiteFieldUnique(IHashObject suite, ulong exceptSuiteId,DbHelper dbHelper, string fieldName, string fieldCaption)
        {
            string sql = @"select 1 from ptype_suite where {0} = @value and id <> @id and profileid=@profileid limit 1";
            sql = string.Format(sql, fieldName);
            dbHelper.AddParameter("@id", exceptSuiteId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@value",suite[fieldName]);
            IHashObject result = dbHelper.SelectFirstRow(sql);
            if (result != null)
                throw new Exception(string.Format("{0}重复，请输入其他{0}！", fieldCaption));
        }

        /// <summary>
        /// unit must be 1, 2 or 3, else an error is raised. Unit 1 keeps the base unit from the
        /// query. Units 2 and 3 take uname from the unitprice row for that product and unit code,
        /// and a missing row is an error.
        /// </summary>
        private void FillPTypeUnitInfo(DbHelper dbHelper, IHashObjectList details)
        {
            int unit;
            IHashObject row;
            foreach (IHashObject item in details)
            {
                unit = AppUtils.FetchValue<int>(item, "unit");
                AppUtils.CheckError(unit < 1 || unit > 3, "错误的商品单位数据，商品可能已经被删除！");
                if (unit == 1) continue;
                dbHelper.AddParameter("@ptypeid", item["ptypeid"]);
                dbHelper.AddParameter("@ucode", unit);
                row = dbHelper.SelectFirstRow("select uname from unitprice where ptypeid=@ptypeid and ucode=@ucode");
                AppUtils.CheckError(row == null,"错误的商品单位数据！");
                item["ptypeunit"] = row["uname"];
            }
        }
    }
}

/*
 * Backs the product-type edit page. Initialize reads the query string to pick Add mode (the
 * default) or Modify mode, loads the product record and its unit prices through PTypeEditHelper,
 * and puts them into the page Context along with display flags. Each web method opens its own
 * DbHelper. InsertPType and UpdatePType first check the login user's permission, then run the
 * helper call in a transaction that commits on success and rolls back and rethrows on any
 * exception. InsertPType casts ParId and ParTypeId, which Initialize sets only in Add mode.
 */
namespace Narnia.BaseInfo
{
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;
    using System;

    [NeedLogin]
    public class PTypeEdit : DbPage
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);
            string mode = base.Request.QueryString["Mode"];
            string type = base.Request.QueryString["type"];
            if (string.IsNullOrEmpty(mode))
            {
                mode = "Add";
            }
            base.Context["mode"] = mode;
            // The id stays 0 for a plain Add and for type "class", so GetPtype and ReadUnitPrices
            // below are called with 0.
            ulong id = 0L;
            bool taobaoClassEnabled = true;
            string taobaoClassHint = string.Empty;
            PTypeEditHelper helper = new PTypeEditHelper(base.DbHelper);
            if (mode == "Add")
            {
                base["ParId"] = DbHelper.ParseCuid(base.Request.QueryString["ParId"]);
                base["ParTypeId"] = base.Request.QueryString["ParTypeId"];
                if (type == "copyadd")
                {
                    // For a copy, the id names the source record; ulong.Parse throws if the
                    // parameter is missing or not numeric.
                    id = ulong.Parse(base.Request.QueryString["id"]);
                }
                else if (type == "class")
                {
                    id = 0L;
                }
            }
            if (mode == "Modify")
            {
                id = ulong.Parse(base.Request.QueryString["id"]);
                // The Taobao category can be edited only if the record has no relation and is
                // unused; when HaveRelation is true, the short-circuit skips PTypeIsUsed.
                taobaoClassEnabled = !helper.HaveRelation(id) && !helper.PTypeIsUsed(id);
                if (!taobaoClassEnabled)
                {
                    taobaoClassHint = "已经建立和网上商品的对应关系或已经被使用，不能修改对应淘宝类目！";
                }
            }
            base.Context["taobaoClassEnabled"] = taobaoClassEnabled;
            base.Context["taobaoClassHint"] = taobaoClassHint;
            // The second argument is false only for copyadd.
            IHashObject ptype = helper.GetPtype(id, type != "copyadd");
            ptype["units"] = helper.ReadUnitPrices(id, type);
            if (type == "copyadd")
            {
                // The copy keeps the source record's fields but its id is reset to 0, so it
                // carries no existing id back to the client.
                ptype["id"] = 0;
            }
            base.Context["ptypeinfo"] = ptype;
            AppUtils.PreparePTypePropInfosContext(base.Context);
            base.Context["isShowTaobaoClassSet"] = ProductController.SupportOp(ProductOp.EShopOp);
            // The flag is true when the product does not support multiple units.
            base.Context["isVersionG3"] = !ProductController.SupportOp(ProductOp.MultUnits);
        }

        [WebMethod]
        public IHashObjectList GetUnits(ulong ptypeid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                // Passing an empty type means the copyadd branch in ReadUnitPrices never applies
                // here.
                return helper.ReadUnitPrices(ptypeid, "");
            }
        }

        [WebMethod]
        public string InsertPType(HashObject ptype, string selectedTypeId)
        {
            bool canInsert = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);
            if (!canInsert)
            {
                throw new Exception("您没有新增的权限！");
            }
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                    // The unboxing cast requires base["ParId"] to hold a ulong, otherwise it
                    // throws, and that throw also triggers the rollback.
                    string typeid = helper.InsertPType(ptype, selectedTypeId, (ulong) base["ParId"], (string) base["ParTypeId"]);
                    dbHelper.CommitTransaction();
                    return typeid;
                }
                catch
                {
                    // Rolling back before rethrowing keeps the helper's partial writes out of the
                    // database while the caller still sees the original exception.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void UpdatePType(HashObject ptype)
        {
            bool canModify = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            if (!canModify)
            {
                throw new Exception("您没有修改的权限！");
            }
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                    helper.UpdatePType(ptype);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    // This follows the same rollback-and-rethrow rule as InsertPType, so a failed
                    // update leaves no partial changes.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public bool CheckCanModify(ulong ptypeid, int ucode)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                // This runs without a transaction because it only asks the helper whether the unit
                // code may be changed.
                return helper.CheckCanModify(ptypeid, ucode);
            }
        }

        [WebMethod]
        public HashObjectList CheckPropCanModify(ulong ptypeid, ulong propid, HashObjectList values)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                return helper.CheckPropCanModify(ptypeid, propid, values);
            }
        }
    }
}

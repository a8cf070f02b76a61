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
            string str = base.Request.QueryString["Mode"];
            string str2 = base.Request.QueryString["type"];
            // A missing Mode is treated as Add, so opening the page without parameters creates a
            // new product.
            if (string.IsNullOrEmpty(str))
            {
                str = "Add";
            }
            base.Context["mode"] = str;
            ulong num = 0L;
            bool flag = true;
            string str3 = string.Empty;
            PTypeEditHelper paramHelper = new PTypeEditHelper(base.DbHelper);
            if (str == "Add")
            {
                base["ParId"] = DbHelper.ParseCuid(base.Request.QueryString["ParId"]);
                base["ParTypeId"] = base.Request.QueryString["ParTypeId"];
                if (str2 == "copyadd")
                {
                    // Copying needs an id; a missing or non-numeric value makes ulong.Parse throw,
                    // so the page fails to load.
                    num = ulong.Parse(base.Request.QueryString["id"]);
                }
                else if (str2 == "class")
                {
                    // A class entry starts from id 0, the same as a plain add, so no existing
                    // product is read.
                    num = 0L;
                }
            }
            if (str == "Modify")
            {
                num = ulong.Parse(base.Request.QueryString["id"]);
                // The marketplace category stays editable only while the product has no
                // online-item mapping and has not been used; either one locks it.
                flag = !paramHelper.HaveRelation(num) && !paramHelper.PTypeIsUsed(num);
                if (!flag)
                {
                    str3 = "已经建立和网上商品的对应关系或已经被使用，不能修改对应淘宝类目！";
                }
            }
            base.Context["taobaoClassEnabled"] = flag;
            base.Context["taobaoClassHint"] = str3;
            // Passing false for copyadd makes GetPtype read the source product's row as-is; the id
            // is cleared afterwards so the copy saves as a new record.
            IHashObject ptype = paramHelper.GetPtype(num, str2 != "copyadd");
            ptype["units"] = paramHelper.ReadUnitPrices(num, str2);
            if (str2 == "copyadd")
            {
                ptype["id"] = 0;
            }
            base.Context["ptypeinfo"] = ptype;
            AppUtils.PreparePTypePropInfosContext(base.Context);
            base.Context["isShowTaobaoClassSet"] = ProductController.SupportOp(ProductOp.EShopOp);
            // G3 here means the product lacks multi-unit support; the flag is the inverse of
            // MultUnits.
            base.Context["isVersionG3"] = !ProductController.SupportOp(ProductOp.MultUnits);
        }

        [WebMethod]
        public IHashObjectList GetUnits(ulong ptypeid)
        {
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper2 = new PTypeEditHelper(helper);
                // An empty type string reads the units of an existing product, not those of a
                // copy.
                return helper2.ReadUnitPrices(ptypeid, "");
            }
        }

        [WebMethod]
        public string InsertPType(HashObject ptype, string selectedTypeId)
        {
            bool loginUserPower = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);
            if (!loginUserPower)
            {
                throw new Exception("您没有新增的权限！");
            }
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                // Insert and update each run in one transaction, so a failure in any step rolls
                // back every row written by the helper before the exception is rethrown to the
                // caller.
                helper.BeginTransaction();
                try
                {
                    PTypeEditHelper helper2 = new PTypeEditHelper(helper);
                    // ParId and ParTypeId come from page state set by Initialize in Add mode; in
                    // Modify mode they are never set, so the casts depend on the page having been
                    // opened for adding.
                    string str = helper2.InsertPType(ptype, selectedTypeId, (ulong) base["ParId"], (string) base["ParTypeId"]);
                    helper.CommitTransaction();
                    return str;
                }
                catch
                {
                    helper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void UpdatePType(HashObject ptype)
        {
            bool loginUserPower = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            if (!loginUserPower)
            {
                throw new Exception("您没有修改的权限！");
            }
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                helper.BeginTransaction();
                try
                {
                    PTypeEditHelper helper2 = new PTypeEditHelper(helper);
                    helper2.UpdatePType(ptype);
                    helper.CommitTransaction();
                }
                catch
                {
                    helper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public bool CheckCanModify(ulong ptypeid, int ucode)
        {
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper2 = new PTypeEditHelper(helper);
                return helper2.CheckCanModify(ptypeid, ucode);
            }
        }

        [WebMethod]
        public HashObjectList CheckPropCanModify(ulong ptypeid, ulong propid, HashObjectList values)
        {
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper2 = new PTypeEditHelper(helper);
                return helper2.CheckPropCanModify(ptypeid, propid, values);
            }
        }
    }
}

/*
 * Serves the product edit page. Initialize reads Mode, type, id, ParId and ParTypeId from the
 * query string, puts the product and its unit prices into Context, and stores ParId and ParTypeId
 * through the page indexer. InsertPType later reads those two values back, so an insert relies on
 * an earlier Add-mode Initialize. Insert and update each check the user's power first. They then
 * run the helper inside a transaction that rolls back and rethrows on any exception. The check and
 * unit methods each use a short-lived DbHelper.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo2
{
    [NeedLogin]
    public class PTypeEdit : DbPage
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);
            string mode = base.Request.QueryString["Mode"];
            string type = base.Request.QueryString["type"];
            if (string.IsNullOrEmpty(mode)) mode = "Add";

            base.Context["mode"] = mode;
            // The id stays 0 for a plain Add or a class add, so GetPtype and ReadUnitPrices are
            // asked for id 0.
            ulong id = 0;

            PTypeEditHelper helper = new PTypeEditHelper(base.DbHelper);
            if (mode == "Add")
            {
                // These values are kept through the page indexer, where InsertPType casts them
                // back to ulong and string.
                base["ParId"] = DbHelper.ParseCuid(base.Request.QueryString["ParId"]);
                base["ParTypeId"] = base.Request.QueryString["ParTypeId"];
                if (type == "copyadd")
                {
                    // ulong.Parse throws when id is missing or is not a number.
                    id = ulong.Parse(base.Request.QueryString["id"]);
                }
                else if (type == "class")
                {
                    id = 0;
                }
            }
           
            if (mode == "Modify")
            {
                id = ulong.Parse(base.Request.QueryString["id"]);
            }

            // The second argument is false only when type is exactly "add"; copyadd, class, a
            // missing type and Modify all pass true.
            IHashObject ptype = helper.GetPtype(id, type!="add");
           
            ptype["units"] = helper.ReadUnitPrices(id,type);
            // For copyadd with id=15, product 15 and its units are loaded first. The id is then
            // reset to 0, so the edited copy no longer carries the source id.
            if (type == "copyadd") ptype["id"] = 0;
            base.Context["ptypeinfo"] = ptype;
            base.Context["isParent"] = ptype.GetValue<int>("sonnum") > 0;
            
            AppUtils.PreparePTypePropInfosContext(base.Context);

            // This flag is true when the product does not support multiple units.
            base.Context["isVersionG3"] = !ProductController.SupportOp(ProductOp.MultUnits);
            base.Context["isT5"] = ProductController.SupportOp(ProductOp.EShopOp);//是否网购;
            GetFeatureCaption();
        }

        private void GetFeatureCaption()
        {
            base.Context["customfeature1"] = AppUtils.GetSysData("customfeature1", "颜色");
            base.Context["customfeature2"] = AppUtils.GetSysData("customfeature2", "尺码");
        }

        [WebMethod]
        public IHashObjectList GetUnits(ulong ptypeid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                // An empty type string is passed here, unlike Initialize, which passes the query's
                // type.
                return helper.ReadUnitPrices(ptypeid,"");
            }

        }

        [WebMethod]
        public string InsertPType(HashObject ptype, string selectedTypeId)
        {
            //权限检查
            bool canInsert = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);
            if (!canInsert) throw new Exception("您没有新增的权限！");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {                
                dbHelper.BeginTransaction();
                try
                {
                    PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                    // The casts need ParId and ParTypeId as they were stored by an Add-mode
                    // Initialize.
                    string id=helper.InsertPType(ptype, selectedTypeId, (ulong)this["ParId"], (string)this["ParTypeId"], true);
                    dbHelper.CommitTransaction();
                    return id;
                }
                catch
                {
                    // Any failure in the insert or the commit undoes the whole transaction before
                    // the exception reaches the caller.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void UpdatePType(HashObject ptype)
        {
            //权限检查
            bool canModify = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            if (!canModify) throw new Exception("您没有修改的权限！");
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
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public bool CheckCanModify(ulong ptypeid,int ucode)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                return helper.CheckCanModify(ptypeid, ucode);
            }
        }

        [WebMethod]
        public HashObjectList CheckPropCanModify(ulong ptypeid, ulong propid, HashObjectList values)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
                return helper.CheckPropCanModify(ptypeid, propid,values);
            }
        }

       
    }
}

/*
 * Employee list page. Initialize checks the view right, publishes the insert, modify and print
 * flags, sets the root parent values used by BaseInfoList, and binds an EmployeePagerSource for
 * the requested parid before calling base.Initialize. The web methods delete an employee, check
 * whether one may be classed, report whether the profile is a demo, and toggle the stopped state.
 * Delete and status change also patch the pager's cached rows by id.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo
{
    public class ETypeList : BaseInfoList
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.Print);
            baseInfoCaption = "往来单位";
            initParId = 0;
            initParTypeId = "00000";
            // A parid of 0 means no parent was chosen; EmployeePagerSource resolves it to the
            // employee root id when it queries. UInt64.Parse throws on a non-numeric or negative
            // value.
            UInt64 parid = 0;
            if (this["parid"] != null)
                parid = UInt64.Parse(this["parid"].ToString());
            Context["dataSource"] = new EmployeePagerSource(AppUtils.ConnectionString, parid);
            base.Initialize();

            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["isG3"] = ProductController.Product == Product.G3;
        }



        [WebMethod]
        public bool DeleteType(string pagerId,UInt64 id,string typeid)
        {
            EtypeListHelper helper = new EtypeListHelper();
            bool result=helper.DeleteType(id,typeid);
            // The cached row is removed only when the delete reports success; a false result
            // leaves the cache as it was.
            if (result)
            {
                base.DeleteRowInPagerDataSourceCache(pagerId, "id", id);
            }
            return result;
        }
        [WebMethod]
        public void CheckCanBeClassed(UInt64 id)
        {
            EtypeListHelper helper = new EtypeListHelper();
            helper.CheckCanBeClassed(id);
        }
        [WebMethod]
        public bool CheckIsDemo()
        {
            // This DbHelper is opened only for the demo check and is disposed when the using block
            // ends.
            using (DbHelper dbHelper=AppUtils.CreateDbHelper())
            {
                return AppUtils.ProfileIsDemo(dbHelper);
            }
        }
        [WebMethod]
        public HashObject ModifyStatus(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                EtypeListHelper helper = new EtypeListHelper(dbHelper);
                HashObject result = helper.ModifyStatus(data);
                // The data object, now carrying the state label written by ModifyStatus, replaces
                // the cached row whose id matches.
                base.ModifyRowInPagerDataSourceCache(pagerId,"id",data);
                return result;
            }
        }
    }
}

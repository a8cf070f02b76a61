/*
 * Serves the employee edit page and its save call. Initialize reads the Mode query value and
 * stores it in page state. In Add mode it also stores the parent id and parent type code.
 * SaveETypeInfo reads those stored values back, so the parent comes from the page request and not
 * from the save call's arguments. It then checks the insert or modify right and passes the
 * submitted fields to ETypeInfoHelper.Save, which adds or modifies the record through
 * ctl_BaseInfo.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;
using Narnia.Models;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ETypeInfo : Page
    {
        /// <summary>
        /// 上级Type的Id
        /// </summary>
        private ulong lparid=0; 

        /// <summary>
        /// 当前是什么模式（Add、Modify）
        /// </summary>
        private string mode = "";

        /// <summary>
        /// 父类编号，在新增模式中会用到
        /// </summary>
        private string parTypeid = "";
        public override void Initialize()
        {

            UserLimitPower.CheckLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.ViewOrExecute);
            mode = this.Request["Mode"];
            Context["mode"] = mode;
            // Mode goes into both Context and page state; SaveETypeInfo later reads this["mode"]
            // to choose between adding and modifying.
            this["mode"] = this.Request["Mode"];
            if (mode == "Add")
            {
                parTypeid = this.Request["parTypeId"];
                lparid = DbHelper.ParseCuid(this.Request.QueryString["ParId"]);
                this["ParId"] = lparid;
                this["ParTypeId"] = parTypeid;
            }
            else if (mode == "Modify")
            {
                // Modify pages store a zero parent and an empty parent code so SaveETypeInfo can
                // still read and parse both keys; Save uses them only in Add mode.
                this["ParId"] = 0;
                this["ParTypeId"] = "";
            }
            base.Initialize();
        }

        [WebMethod]
        public string SaveETypeInfo(HashObject hashValue, string selectedTypeId)
        {
            var helper = new ETypeInfoHelper();           
            // ParId is parsed from page state, so an Add page must have had a parseable ParId
            // query value when it was initialized.
            ulong parid = ulong.Parse(this["ParId"].ToString());
            string parTypeid = this["ParTypeId"].ToString();
            var sKindOfRight = this["mode"].ToString();
            bool canRight;
            // Any mode other than Add, Modify included, needs the modify-or-delete right.
            if (sKindOfRight == "Add")
            {
                canRight = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.InsertOrCopy);
                if (canRight == false) throw new Exception("您没有新增的权限！");
            }
            else
            {
                canRight = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.ModifyOrDelete);
                if (canRight == false) throw new Exception("您没有修改的权限！");
            }
            // The department check runs only when a deptid was submitted; a missing deptid skips
            // it, and Save then stores 0.
            if (hashValue["deptid"] != null)
            {
                using (var db = AppUtils.CreateDbHelper())
                {
                    var checker = new BaseInfoUseChecker(db);
                    checker.DeptCheckUsed(hashValue.GetValue<ulong>("deptid", 0), "");
                }
            }
            return helper.Save(hashValue, sKindOfRight, selectedTypeId, parid, parTypeid);
        }
    }

    public class ETypeInfoHelper
    {
        /// <summary>
        /// Builds an EmployeeFields record from the submitted hash and either adds it under the
        /// given parent or modifies the record named by hashValue["id"]. For Add it returns the
        /// string from AddBaseinfo; for Modify it returns an empty string.
        /// </summary>
        public string Save(HashObject hashValue, string mode, string selectedTypeId, ulong parid, string parTypeid)
        {
            string strTypeid = string.Empty;
            var etypeinfo = new EmployeeFields();
            etypeinfo.fullname = hashValue["fullname"].ToString();
            etypeinfo.name = hashValue["name"].ToString();
            etypeinfo.usercode = hashValue["usercode"].ToString();
            etypeinfo.comment = hashValue["comment"].ToString();
            etypeinfo.tel = hashValue["tel"].ToString();
            etypeinfo.namepy = (string)hashValue["namepy"];
            etypeinfo.deptid = hashValue["deptid"] == null ? 0 : hashValue["deptid"];//这两个字段直接使用提交的值，不从上级获取，
            etypeinfo.deptname = hashValue["deptname"].ToString();//所以直接用哈希表获取。
            etypeinfo.selectedTypeid = selectedTypeId;
            if (mode == "Add")//新增
            {
                etypeinfo.parid = parid;
                etypeinfo.partypeid = parTypeid;
            }
            else //否则是修改
            {
                // Modify needs an id in the hash, and the parent fields are left unset in this
                // branch.
                etypeinfo.id = ulong.Parse(hashValue["id"].ToString());
            }
            etypeinfo.profileid = AppUtils.GetProfileId();            
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                var baseinfo = new ctl_BaseInfo<EmployeeFields>(dbHelper);
                if (mode == "Add")//新增
                {
                    strTypeid = baseinfo.AddBaseinfo(etypeinfo);
                    hashValue["id"] = etypeinfo.id;//将新增时自动产生的编号返回给客户端
                    // typeid is read back from the record after AddBaseinfo, like id, so the
                    // caller's hash carries both.
                    hashValue["typeid"] = etypeinfo.typeid;
                }
                else //否则是修改
                {
                    baseinfo.ModifyBaseinfo(etypeinfo);
                }
            }
            return strTypeid;
        }
    }
}

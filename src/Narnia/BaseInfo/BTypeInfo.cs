/*
 * Drives the edit page for business partners or freight companies. Initialize decides the freight
 * kind from IsFreight or InfoType and checks view permission. Depending on Mode (Add, Modify or
 * Read), it fills the context with the record and edit flags and stores mode and parent ids in
 * page state. SaveBTypeInfo reads that page state back, checks insert or modify permission, checks
 * the area type and hands the record to BTypeInfoHelper.Save. It therefore depends on Initialize
 * having run for the same page.
 */
using Carpa.Web.Script;
using System;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;
using Narnia.Common;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class BTypeInfo:Page
    {
        /// <summary>
        /// Set only in the Add branch; the values travel to SaveBTypeInfo through this["ParId"] and
        /// this["ParTypeId"], not through these fields.
        /// </summary>
        private ulong lparid = 0;
        private string mode="";
        private string parTypeid = "";

        public override void Initialize()
        {
            bool isfreight;
            // IsFreight wins when present; Convert.ToBoolean accepts "true" or "false" in any case
            // and throws FormatException otherwise.
            if (Request["IsFreight"] != null)
                isfreight = Convert.ToBoolean(Request["IsFreight"]);
            else
                isfreight = Request["InfoType"] == "freight";
            Context["isfreight"] = isfreight;
            if (isfreight)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.ViewOrExecute);
                Context["pagetitle"] = "物流公司";
                Context["columnname"] = "公司";
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ViewOrExecute);
                Context["pagetitle"] = "往来单位";
                Context["columnname"] = "单位";
            }

            mode = this.Request["Mode"];
            Context["mode"] = mode;
            Context["btypeinfo"] = null;

            // Page state read back by SaveBTypeInfo to choose the Add or Modify path.
            this["mode"] = this.Request["Mode"];
            if (mode == "Add")
            {
                //添加新客户
                parTypeid = Request["parTypeId"];
                // ParId comes from the query string only, while parTypeId is taken from any
                // request collection.
                lparid = DbHelper.ParseCuid(Request.QueryString["ParId"]);
                this["ParId"] = lparid;
                this["ParTypeId"] = parTypeid;
                IHashObject hashObject = new HashObject();
                // New records start with changeday 0 and changerate 100.
                hashObject["changeday"] = 0;
                hashObject["changerate"] = 100;
                Context["btypeinfo"] = hashObject;
                Context["canmodify"] = true;
                Context["freightcanmodify"] = true;
                Context["usercodecanmodify"] = true;
                
            }

            else if (mode == "Modify")
            {
                // Modify stores no parent because BTypeInfoHelper.Save uses parent values only for
                // Add.
                this["ParId"] = 0;
                this["ParTypeId"] = "";
                Context["canmodify"] = true;


                ulong Id = DbHelper.ParseCuid(Request["Id"]);

                BTypeInfoHelper helper = new BTypeInfoHelper();
                IHashObject btypeInfo = helper.GetBTypeInfo(Id);
                Context["btypeinfo"] = btypeInfo;
                // A system freight record locks both the freight flag and usercode; a system
                // non-freight record locks only the freight flag; any other record locks neither.
                if (Convert.ToBoolean(btypeInfo["issys"]) && Convert.ToBoolean(btypeInfo["isfreight"]))
                {
                    Context["freightcanmodify"] = false;
                    Context["usercodecanmodify"] = false;
                }
                else if (Convert.ToBoolean(btypeInfo["issys"]) && !Convert.ToBoolean(btypeInfo["isfreight"]))
                {
                    Context["freightcanmodify"] = false;
                    Context["usercodecanmodify"] = true;
                }
                else
                {
                    Context["freightcanmodify"] = true;
                    Context["usercodecanmodify"] = true;
                }
            }
            else if (mode == "Read")//从详细界面跳转
            {
                ulong Id = DbHelper.ParseCuid(Request["Id"]);

                BTypeInfoHelper helper = new BTypeInfoHelper();
                IHashObject hashObject = helper.GetBTypeInfo(Id);
                Context["canmodify"] = false;
                Context["freightcanmodify"] = false;
                Context["usercodecanmodify"] = false;
                Context["btypeinfo"] = hashObject;
            }

            // One product op controls both the own-area and change-info sections.
            bool isShow = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_IsShowOwnArea"] = isShow;
            Context["Op_IsShowChangeInfo"] = isShow;
            
            // The base initialization runs after all context entries are set.
            base.Initialize();
        }



        /// <summary>
        /// 保存往来单位
        /// </summary>
        /// <param name="hashValue"></param>
        /// <param name="selectedTypeId"></param>
        /// <returns></returns>
        [WebMethod]
        public string SaveBTypeInfo(HashObject hashValue, String selectedTypeId)
        {
            BTypeInfoHelper helper = new BTypeInfoHelper();
            string Mode = this["mode"].ToString();
            // ParId was stored as a number in Initialize and is parsed back through its text.
            ulong parid = ulong.Parse(this["ParId"].ToString());
            string parTypeid = this["ParTypeId"].ToString();
            // The permission kind comes from the submitted record's isfreight value, not from the
            // request flag used in Initialize.
            bool isfreight = hashValue.GetValue<bool>("isfreight");
            bool b;
            if (Mode == "Add")
            {
                if (isfreight)
                    b = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.InsertOrCopy);
                else
                    b = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.InsertOrCopy);
                if (!b)
                    throw new Exception("您没有新增权限！");
            }
            else
            {
                if (isfreight)
                    b = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.ModifyOrDelete);
                else
                    b = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ModifyOrDelete);
                if (!b)
                    throw new Exception("您没有修改权限！");
            }

            // A given areatypeid is checked with BaseInfoUseChecker on its own DbHelper, which is
            // disposed before the save opens another.
            if (hashValue["areatypeid"] != null)
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    var checker = new BaseInfoUseChecker(dbHelper);
                    checker.AreaTypeCheckUsed(hashValue.GetValue<ulong>("areatypeid"), "");
                }
            }

            // The helper returns the new typeid for Add and an empty string for Modify.
            return helper.Save(hashValue, Mode, selectedTypeId, parid, parTypeid);
        }

        /// <summary>
        /// 按照ds的精度截取结果（后台值的精度描述错误导致的舍取）
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        [WebMethod]
        public double GetRoundData(double number)
        {
            // Math.Round defaults to banker's rounding, so 0.125 becomes 0.12, not 0.13.
            return Math.Round(number, 2);
        }
    }
}

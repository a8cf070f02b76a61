/*
 * Prepares the order statistics condition dialog. It asks the system date helper whether dates are
 * remembered, then stores default begin and end dates plus that flag in Context["params"]. The
 * title is chosen from the vchtype query value. saveStatus writes the remembered-date choice back
 * through the same helper, each call opening its own DbHelper.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class OrderStatisticCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            //赋予上下文默认值
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                Assistant.DateSysDataHelper sysDateHelper = new Assistant.DateSysDataHelper(helper);
                Context["checked"] = sysDateHelper.ifAutoSaveDate(); //可选中重置时间为默认
                HashObject parms = new HashObject();
                // With remembering on, the stored dates are parsed and reformatted to yyyy-MM-dd,
                // so they must parse as dates.
                if ((Boolean)Context["checked"] == true)//如果勾选自动记忆的话，则使用自定义的时间
                {
                    parms.Add("beginDate", DateTime.Parse(sysDateHelper.getBeginDate()).ToString("yyyy-MM-dd"));
                    parms.Add("endDate", DateTime.Parse(sysDateHelper.getEndDate()).ToString("yyyy-MM-dd"));
                }
                else//未勾选自动记忆的话，则使用当前时段
                {
                    // Otherwise the range spans seven calendar days that end today: AddDays(-6)
                    // through today.
                    parms.Add("beginDate", DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd"));
                    parms.Add("endDate", DateTime.Now.ToString("yyyy-MM-dd"));
                }
                //是否自动保存时间
                parms.Add("saveDate", Context["checked"]);
                Context["params"] = parms;
                // Only vchtype=stockorder gives the purchase order title; any other value, or
                // none, gives the sales order title.
                Context["title"] = Request.QueryString["vchtype"] == "stockorder" ? "进货订单统计条件" : "销售订单统计条件";
            }
        }

        /// <summary>
        /// 保存是否自动保存选中状态
        /// </summary>
        /// <param name="hashValue"></param>
        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                Assistant.DateSysDataHelper sysDateHelper = new Assistant.DateSysDataHelper(helper);
                sysDateHelper.saveStatus(hashValue);//保存是否自动保存的字段
            }
        }
    }
}

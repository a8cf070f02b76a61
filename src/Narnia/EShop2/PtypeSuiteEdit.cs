/*
 * Sets up the page for creating or editing a product suite. It checks the user's right to view
 * suites, records the print and F9 gift rights, loads the suite when mode is modify, and prepares
 * property info for the page. Saving and product lookup go through web methods that use their own
 * helper and DbHelper instances.
 */
using System;
using Carpa.Web.Script;
using Narnia.Selector;
using Carpa.Web.Ajax;

namespace Narnia.EShop2
{
    [NeedLogin]
    public class PtypeSuiteEdit : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ViewOrExecute);//检查用户权限
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.Print);

            Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift,LimitAction.ViewOrExecute);//是否可以F9赠送

            PtypeSuiteEditHelper helper = new PtypeSuiteEditHelper();

            string mode = AppUtils.FetchValue<string>(pageParams, "mode");
            // Only new and modify are handled; any other mode leaves title and suiteinfo unset,
            // but the mode is still stored in Context.
            if (mode == "new")
            {
                Context["title"] = "商品套餐";
                Context["suiteinfo"] = null;
            }
            else if (mode == "modify")
            {
                Context["title"] = String.Format("商品套餐:【{0}】", AppUtils.FetchValue<string>(pageParams, "name"));
                ulong id = AppUtils.FetchValue<ulong>(pageParams, "suiteid");
                IHashObject suiteInfo = helper.LoadPTypeSuite(id);
                Context["suiteinfo"] = suiteInfo;
            }
            Context["mode"] = mode;
            // When the shop option is on, the code field is captioned as a matching code,
            // otherwise as a suite code; PtypeSuiteEditHelper uses the same captions in its
            // duplicate message.
            Context["xcodeName"] = ProductController.SupportOp(ProductOp.EShopOp) ? "套餐对照码" : "套餐编码";
            Context["Op_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);//对照指的是电商对照

            AppUtils.PreparePTypePropInfosContext(Context);
        }

        [WebMethod]
        public IHashObject ExactSearchBaseInfo(string filterstr, HashObject info)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeSelectorPageHelper helper = new PTypeSelectorPageHelper(dbHelper); ;
                return helper.QueryPTypeInfo(filterstr, info);
            }
        }

        [WebMethod]
        public void SaveSuite(IHashObject suite)
        {
            PtypeSuiteEditHelper helper = new PtypeSuiteEditHelper();
            helper.SaveSuite(suite);
        }
    }
}

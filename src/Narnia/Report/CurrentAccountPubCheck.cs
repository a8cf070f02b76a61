/*
 * Serves a page for checking a currentaccountpub bill by password. Initialize fills Context with
 * site URLs, the referrer, a parsed recommender id, the year, the company abbreviation when a
 * profileid is given, and a product logo. CheckCode compares a supplied key with the bill's stored
 * password.
 */
using System;

using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    public class CurrentAccountPubCheck : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["narniaHome"] = AppUtils.NarniaHomeWebSite;
            // Without a referrer, the back link falls back to Main.gspx on the home site.
            if (Request.UrlReferrer != null)
                Context["urlReferrer"] = Request.UrlReferrer.ToString();
            else
                Context["urlReferrer"] = AppUtils.NarniaHomeWebSite + "Main.gspx";
            Context["recommenderId"] = DbHelper.ParseCuid(Request["RecommenderId"]);
            Context["homeUrl"] = AppUtils.NarniaHomeWebSite;
            Context["demoUrl"] = "Demo.gspx";
            Context["year"] = DateTime.Now.Year;
            Context["x51laScript"] = string.Empty;

            if (Request["profileid"] != null)
            {
                // profileid must parse as an unsigned 64-bit number, or Convert.ToUInt64 throws;
                // the helper is disposed after the lookup.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper(Convert.ToUInt64(Request["profileid"].ToString())))
                {
                    CurrentAccountPubCheckHelper helper = new CurrentAccountPubCheckHelper(dbHelper);
                    IHashObject data = helper.QueryCompany(Request["profileid"].ToString());
                    if (data != null)
                        Context["company"] = data["subvalue"].ToString();
                    else
                        Context["company"] = string.Empty;
                }
            }

            //版本信息
            Context["Op_Version"] = ProductController.GetProductName();
            // G3 and G5 get fixed logos; T5 and any other product share one branch that chooses
            // between two logos by IsT5Own.
            switch (ProductController.Product)
            {
                case Product.G3:
                    Context["Op_LogoURL"] = "Images/logoG3.gif";
                    break;
                case Product.G5:
                    Context["Op_LogoURL"] = "Images/logoG5.gif";
                    break;
                case Product.T5:
                default:
                    if (ProductController.IsT5Own)
                    {
                        Context["Op_LogoURL"] = "Images/logoG7.gif";
                    }
                    else
                    {
                        Context["Op_LogoURL"] = "Images/logo.gif";
                    }
                    break;
            }
        }
        #region Ajax方法
        /// <summary>
        /// 校验密码
        /// </summary>
        [WebMethod]
        public bool CheckCode(string key, string id, string profileid)
        {
            // Returns true only when the bill row exists and its password, as text, equals key
            // exactly; a missing bill gives false.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper(Convert.ToUInt64(profileid)))
            {
                CurrentAccountPubCheckHelper helper = new CurrentAccountPubCheckHelper(dbHelper);
                IHashObject data = helper.QueryBill(id);
                if (data != null && data["password"].ToString() == key)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion
    }
}

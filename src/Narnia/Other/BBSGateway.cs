/*
 * Sends the browser to the forum board list. When the loaded forum account has a name, it also
 * passes the account name and password to the forum as one query string, encrypted with
 * StringUtils.Encrypt and sent in the P parameter.
 */
using System;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Common;

namespace Narnia.Other
{
    [NeedLogin]
    public class BBSGateway : Page
    {
        public override void Initialize()
        {
            IHashObject accountInfo;
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                BBSBindingHelper bindingHelper = new BBSBindingHelper(helper);
                accountInfo = bindingHelper.LoadBBSAccountInfo();
            }
            string bbsaccount = (string)accountInfo["bbsaccount"];
            string bbspassword = (string)accountInfo["bbspassword"];

            string url = AppUtils.NarniaHomeWebSite + "Forum/BoardList.gspx";

            // With a null or empty account name the plain board-list URL is used, so no
            // credentials are sent.
            if (!String.IsNullOrEmpty(bbsaccount))
            {
                string s = String.Format("UserName={0}&Password={1}", bbsaccount, bbspassword);
                url = String.Format("{0}?P={1}", url, StringUtils.Encrypt(s));                
            }

            Redirect(url);
        }

    }
}

/*
 * Serves a welcome page whose max choice is remembered in a cookie. Initialize reads that cookie
 * into data.max and flags IE8 or IE9 browsers for a hint. The Login web method promotes the
 * pending session user id to the logged-in one and rewrites the cookie.
 */
using System;
using Carpa.Web.Script;
using System.Web;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    public class WelcomePage : Page
    {
        public override void Initialize()
        {
 	         base.Initialize();

             IHashObject data = new HashObject();
             data["max"] = false;

             HttpCookie cookie = Request.Cookies["TaobaoLogin"];
             if (cookie != null)
             {
                 // A cookie without max decodes to null, which Convert.ToBoolean turns into false;
                 // any text other than True or False throws.
                 data["max"] = Convert.ToBoolean(HttpUtility.UrlDecode(cookie["max"]));
             }
             Context["data"] = data;

             Context["showBrowerHint"] = Request.Browser.Type == "IE8" || Request.Browser.Type == "IE9";
        }

        [WebMethod]
        public void Login(bool max)
        {
            AppUtils.CurrentSession["LoginUserId"] = AppUtils.CurrentSession["__LoginUserId"];

            //记住选中
            HttpCookie cookie = new HttpCookie("TaobaoLogin");
            cookie["max"] = max.ToString();
            // No expiry is set, so the browser keeps this cookie only for its current session.
            HttpContext.Current.Response.Cookies.Add(cookie);
        }
    }
}

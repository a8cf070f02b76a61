/*
 * Links the logged-in user to a customer record on the VelmeLix web service and returns that
 * customer's id. RegisterLive reads the stored velmeLixId for the user. If the id is empty or "0",
 * it creates a remote customer and writes the returned id back to loginuser. Otherwise it sends an
 * update for the existing id. In both cases the id is cached in the session, and any exception
 * turns the result into an empty string.
 */
using Carpa.Common;
using Carpa.Data;
using Carpa.Data.Query;
using Carpa.Data.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Other
{
    [NeedLogin]
    public class VelmeLixService : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            Context["ProductName"] = ProductController.GetProductName();
            Context["ProductSubName"] = ProductController.GetProductSubName();
        }

        [WebMethod]
        public string RegisterLive()//顾客注册
        {
            try
            {
                using (DbHelper db = AppUtils.CreateDbHelper())
                {
                    string sql = "select velmeLixId from loginuser where etypeid=@eid";
                    db.AddParameter("@eid", DbHelper.ParseCuid(Session["LoginUserId"]));
                    IHashObject managerinfo = db.SelectFirstRow(sql);
                    string NEW_ID = string.Empty;
                    Narnia.VelmeLix.VelmeLixServicers registerVelmeLix = new VelmeLix.VelmeLixServicers();
                    // If no site is configured, the method returns an empty string before any
                    // remote call. The loginuser select has already run by this point.
                    if (string.IsNullOrEmpty(AppUtils.VelmeLixWebSite))
                        return "";
                    // The endpoint is the configured site with the path appended directly, so the
                    // site value must end with a separator.
                    registerVelmeLix.Url = AppUtils.VelmeLixWebSite + "WebServices/VelmeLixServicers.asmx";
                    // A stored id that is empty or "0" both count as not yet registered.
                    if (managerinfo["velmelixid"].ToString() == "" || managerinfo["velmelixid"].ToString() == "0")
                    {
                        // The last argument is an MD5 of the login name and corp name joined with
                        // a fixed string, sent with the create request.
                        NEW_ID = registerVelmeLix.CreateNewCustoemr(Session["LoginUserName"].ToString(), Session["corpname"].ToString(),ProductController.GetProductName(), StringUtils.MD5(Session["LoginUserName"].ToString() + Session["corpname"].ToString() + "REGISTER_SIGN_SECRET_PLACEHOLDER"));
                        sql = "update loginuser set velmeLixId=@cusid where etypeid=@eid";//将云平台id绑定到ERP中去
                        db.AddParameter("@cusid", DbHelper.ParseCuid(NEW_ID));
                        db.AddParameter("@eid", DbHelper.ParseCuid(Session["LoginUserId"]));
                        db.ExecuteNonQuerySQL(sql);
                        // Caches the new id in the session so later code in the session can read
                        // it without querying loginuser again.
                        AppUtils.CurrentSession["velmelixid"] = NEW_ID;
                    }
                    else 
                    {
                        // The update request is signed the same way, but it uses the stored id in
                        // place of the corp name and a different fixed string.
                        registerVelmeLix.UpdateCustomer(Session["LoginUserName"].ToString(), managerinfo["velmelixid"].ToString(), StringUtils.MD5(Session["LoginUserName"].ToString() + managerinfo["velmelixid"].ToString() + "UPDATE_SIGN_SECRET_PLACEHOLDER"));
                        NEW_ID = managerinfo["velmelixid"].ToString();
                        AppUtils.CurrentSession["velmelixid"] = NEW_ID;
                    }
                    return NEW_ID;
                }
            }
            catch
            {
                // Any failure, whether from the database or the remote call, gives the same empty
                // string as an unconfigured site, so callers cannot tell the two apart.
                return "";
            }

        }
    }
}

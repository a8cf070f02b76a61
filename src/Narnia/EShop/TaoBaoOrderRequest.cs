/*
 * Handles a logged-in request that carries Taobao top_parameters and top_session. It decodes
 * visitor_nick from top_parameters and looks up a non-deleted shop of type 0 with that account in
 * the current profile, joined to its warehouse. It then sets the message and button text the view
 * shows. On a match the shop row, the nick and top_session go into the session; otherwise
 * taoBaoKey is cleared.
 */
using System;
using System.Web;
using System.Text;
using Carpa.Web.Script;
using System.Data;
using Carpa.Utility;

///打开本页面时，传入的参数中get到top_session
///此时意味着卖家需要：先安装淘管家，再在淘销客中添加淘宝店，以便把订单接进来。  

namespace Narnia.EShop
{
    [NeedLogin()]
    public class TaoBaoOrderRequest : Page
    {
        public override void Initialize()
        {

            this.Context["ProductName"] = ProductController.GetProductName();
            this.Context["ProductSubName"] = ProductController.GetProductSubName();


            base.Initialize();



            string top_parameters = base.Request["top_parameters"];
            string visitor_nick = string.Empty;
            if (!string.IsNullOrEmpty(top_parameters))
            {
                // top_parameters is URL-unescaped, Base64-decoded and read as GBK text, then split
                // into key=value pairs on '&' and '='. Any piece that does not split into exactly
                // two parts is skipped, so a value containing '=' is dropped.
                var bytes = System.Convert.FromBase64String(Uri.UnescapeDataString(top_parameters));
                HashObject requestParams = new HashObject();
                top_parameters = System.Text.Encoding.GetEncoding("GBK").GetString(bytes);
                var strArray = top_parameters.Split('&');
                foreach (var item in strArray)
                {
                    //格式："visitor_id=...&sid=...&item_id=...&visitor_nick=..."
                    var conditions = item.Split('=');
                    if (conditions == null || conditions.Length != 2) continue;

                    requestParams.Add(conditions[0], conditions[1]);
                }

                visitor_nick = requestParams["visitor_nick"].ToString();
            }     
            
            #region 验证网店账号信息，并显示提示信息用于操作
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@account", visitor_nick);

                // stock.profileid is tested in the WHERE clause, so a shop whose warehouse row is
                // missing from this profile is reported as not registered.
                var mapperInfo =
                    dbHelper.SelectFirstRow(@"select eshop.*,stock.fullname as kfullname from eshop left join stock on eshop.shopKTypeId=stock.id 
                                                                                                 where eshop.profileid=@profileid and stock.profileid=@profileid and shopAccount=@account and shoptype=0 and eshop.deleted=0");

                if (mapperInfo == null)
                {
                    Context["info"] = "您还未在系统中注册此网店，请先注册后再使用此功能！";
                    Context["btnText"] = "关闭";
                    Session["taoBaoKey"] = "";
                }
                else
                {
                    Context["info"] = "淘宝订购成功，您可以进行相关的操作了！";
                    Context["btnText"] = "继续刚才的操作";

                    AppUtils.CurrentSession["currentEshopInfo"] = mapperInfo;
                    // taoBaoKey is set on every successful match: to top_session when present,
                    // else to "", so a key from an earlier visit does not carry over.
                    if (base.Request["top_session"] != null)
                        Session["taoBaoKey"] = base.Request["top_session"];
                    else
                        Session["taoBaoKey"] = "";

                    AppUtils.CurrentSession["visitorNnick"] = visitor_nick;
                }
            }
            #endregion          
        }
    }
}

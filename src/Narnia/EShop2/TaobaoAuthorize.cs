/*
 * Exchanges a Taobao authorization code for a session key and stores it on a shop record. The web
 * method first enforces the shop limit in AuthorizeCheck. It then POSTs the code to the Taobao
 * container URL, pulls top_session out of the reply with ParseSessionKey and writes it through
 * SaveTaobaoSessionKey. Failures come back as message strings, except for the limit check, which
 * throws.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using Narnia;
using Narnia.EShop;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Net;
using System.Security.Cryptography;
using System.Web.Configuration;
using Carpa.Web.Extensions;
using System.Net.Security;

namespace Narnia.EShop2
{
    public class TaobaoAuthorize : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        [WebMethod]
        public string GetTaobaoSessionKey(string eshopid, string authcode)
        {
            AuthorizeCheck(eshopid);
            string url = string.Format("http://container.open.taobao.com/container?authcode={0}",
                                                                authcode);
	        Stream stream = null;
	        StreamReader reader = null;
	        string result= string.Empty;
            try
            {
		        HttpWebRequest client = (HttpWebRequest)WebRequest.Create(url);
		        client.Method = "POST";
		        HttpWebResponse response = (HttpWebResponse)client.GetResponse();
		        stream = response.GetResponseStream();
		        reader = new System.IO.StreamReader(stream, Encoding.UTF8);
		        result =reader.ReadToEnd();
            }
            catch
            {
                // Any failure while building, sending or reading the request ends here, so the
                // caller gets a message instead of an exception.
                return "获取授权码失败！";
            }
	        finally
	        {
		        if (reader != null)
			        reader.Close();
		        if (stream != null)
			        stream.Close();
	        }

	        string sessionKey = ParseSessionKey(result);
            // ParseSessionKey signals failure by returning this exact message, so both literals
            // must stay identical or an invalid code would be saved as a key.
            if (sessionKey == "授权码无效,有可能是这个授权码已经被使用过了!")
            {
                return sessionKey;
            }
	        return SaveTaobaoSessionKey(eshopid, sessionKey);
        }

        private string SaveTaobaoSessionKey(string eshopid, string sessionKey)
        {
            string idsql = "select 1 from eshop where id=@eshopid and profileid=@profileid";
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                db.AddParameter("@eshopid", eshopid);
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                // Confirms the shop belongs to the current profile; a result of 0 returns the
                // failure message before any update runs.
                int rv = db.ExecuteIntSQL(idsql);
                if (rv == 0) return "保存网店授权信息失败，请重新授权！";

                db.AddParameter("@eshopid", eshopid);
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                db.AddParameter("@sessionkey", sessionKey);
                int cnt= db.ExecuteNonQuerySQL("update eshop set taobao_sessionkey=@sessionkey where id=@eshopid and profileid=@profileid");
                if (cnt == 0) return "保存网店授权信息失败，请重新授权！";
                return "授权成功！";
            }
        }
        private string ParseSessionKey(string result)
        {
            int idx = result.IndexOf("top_session=");
            if (idx == -1) return "授权码无效,有可能是这个授权码已经被使用过了!";
            // For a reply such as top_appkey=1&top_session=abc&top_sign=x, the pair
            // top_session=abc is found and abc is returned.
            foreach (string item in result.Split('&'))
            {
                if (item.Contains("top_session="))
                {
                    return item.Split('=')[1];
                }
            }
            return "授权码无效,有可能是这个授权码已经被使用过了!";
        }

        private void AuthorizeCheck(string shopid)
        {
            IHashObject vn= GetProductVersionInfo();
            int count = EShop.EShopUtils.GetEShopCountAuthorized(shopid);
            // The limit falls back to 1 when shopmaxcount has no value; with a limit of 3 and 3
            // shops already authorized, the check throws.
            int maxcount = AppUtils.FetchValue<int>(vn, "shopmaxcount", 1);
            if (count >= maxcount)
            {
                throw new Exception(string.Format("重要提示：您使用的是{0}，已经授权了{1}个网店，如果想添加新的网店，请升级到高版本，联系电话：000-00000000-0000/0001", vn["vname"], count));
            }
	    }
	
	    private IHashObject GetProductVersionInfo()
	    {
            IHashObject iObj = new HashObject();
            // Holds the edition name from the session and the allowed shop count, which
            // AuthorizeCheck uses for the limit and for its error text.
            iObj["vname"] = Session["VName"];
            iObj["shopmaxcount"] = AppUtils.GetMaxEshopCount();
		    return iObj;
	    }
    }
}

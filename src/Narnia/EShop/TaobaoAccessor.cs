/*
 * Base holder for Taobao TOP API access. The constructor keeps the shop account nick, session key,
 * gateway, app key and secret, and builds one TopJsonRestClient from the gateway, key and secret.
 * The protected collections are synchronized wrappers, so several worker threads can add results
 * and errors to them. TaskParam bundles a client with request and data objects for handing to such
 * a thread.
 */
using System.Collections;

using Taobao.Top.Api;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Response;
using Taobao.Top.Api.Domain;

namespace Narnia.EShop
{
    public class TaobaoAccessor
    {
        protected string VisitorNick, SessionKey;

        protected TopJsonRestClient topClient;
        protected string taobaoGetway;
        protected string taobaoAppKey;
        protected string taobaoAppSecret;
        protected Hashtable tempTaoBaoData = Hashtable.Synchronized(new Hashtable());
        protected Hashtable tempTaobaoRate = Hashtable.Synchronized(new Hashtable());
        protected ArrayList errors = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// 开启线程用
        /// </summary>
        public struct TaskParam
        {
            // 请求的主数据
            public TopJsonRestClient topClient;
            public object requestParam;
            public object tempData;
            public object tempData2;
        }


        public TaobaoAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret, string eshopAccount, string sessionKey)
        {
            this.VisitorNick = eshopAccount;
            this.SessionKey = sessionKey;
            
            this.taobaoAppKey = taobaoAppKey;
            this.taobaoAppSecret = taobaoAppSecret;
            this.taobaoGetway = taobaoGetway;
            this.topClient = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
        }

    }
}

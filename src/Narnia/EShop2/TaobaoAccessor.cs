/*
 * Holds the state an accessor needs to call Taobao: the shop nick, the session key, and a TOP REST
 * client the constructor builds from the gateway, app key and secret. tempTaoBaoData and errors
 * are wrapped with Synchronized, which serializes their access across concurrently running tasks.
 * TaskParam carries a request and scratch objects into such a task.
 */
using System;
using System.Collections;
using Taobao.Top.Api;
using Taobao.Top.Api.Domain;
using Narnia.Common;
using Narnia.EShop;
using Carpa.Logging;

namespace Narnia.EShop2
{
    public class TaobaoAccessor
    {
        protected string VisitorNick;
        protected string SessionKey;
        protected TopJsonRestClient topClient;
        protected Hashtable tempTaoBaoData = Hashtable.Synchronized(new Hashtable());
        protected ArrayList errors = ArrayList.Synchronized(new ArrayList());
        //构造函数
        public TaobaoAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret, string eshopAccount, string sessionKey)
        {
            VisitorNick = eshopAccount;
            SessionKey = sessionKey; 
            topClient = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
        }

        public struct TaskParam
        {
            public TopJsonRestClient topClient;
            public Object requestParam;
            public Object tempData;
            public Object tempData2;
        }
    }
}

/*
 * Two mutable holder classes that each bundle a TaobaoGateway, a TopJsonRestClient, an update
 * request from Taobao.Top.Api and a title string, so they can travel together as one object.
 * Neither class sends any request itself, and each property is a plain get/set over its field with
 * no checks, so any value, null included, is stored as given.
 */
using System.Web;

namespace Narnia.EShop2
{
    /// <summary>
    /// Holds an ItemSkuUpdateRequest with its gateway and client. All fields start null, so the
    /// caller must set each property it needs.
    /// </summary>
    public class ObjSku_OuterId
    {
        TaobaoGateway gateway;
        global::Taobao.Top.Api.TopJsonRestClient client;
        
        global::Taobao.Top.Api.Request.ItemSkuUpdateRequest itemSkuUpdateRequest;
        private string title;
       
        public TaobaoGateway Gateway
        {
            get { return gateway; }
            set { gateway = value; }
        }

        public global::Taobao.Top.Api.TopJsonRestClient Client
        {
            get { return client; }
            set { client = value; }
        }

        public global::Taobao.Top.Api.Request.ItemSkuUpdateRequest ItemSkuUpdateRequest
        {
            get { return itemSkuUpdateRequest; }
            set { itemSkuUpdateRequest = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }
    }


    /// <summary>
    /// Same shape as ObjSku_OuterId, but it holds an ItemUpdateRequest in place of an
    /// ItemSkuUpdateRequest.
    /// </summary>
    public class ObjPtype_OuterId
    {
        TaobaoGateway gateway;
          global::Taobao.Top.Api.Request.ItemUpdateRequest itemUpdateRequest;
        global::Taobao.Top.Api.TopJsonRestClient client;
   
        private string title;
        public TaobaoGateway Gateway
        {
            get { return gateway; }
            set { gateway = value; }
        }
        public global::Taobao.Top.Api.Request.ItemUpdateRequest ItemUpdateRequest
        {
            get { return itemUpdateRequest; }
            set { itemUpdateRequest = value; }
        }
        public global::Taobao.Top.Api.TopJsonRestClient Client
        {
            get { return client; }
            set { client = value; }
        }
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
    
    }



}

/*
 * Wraps two Taobao TOP calls on top of TaobaoAccessor, using its client and session key. One
 * fetches the seller's address records of a given type; the other checks whether a nick is known
 * to Taobao.
 */
using System;
using System.Collections.Generic;
using Taobao.Top.Api.Domain;
using Taobao;
using Taobao.Top.Api;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Parser;
using Carpa.Logging;
using Taobao.Top.Api.Response;

namespace Narnia.EShop2
{
    public class TaobaoOthersAccessor : TaobaoAccessor
    {
        public TaobaoOthersAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret,
               string eshopAccount, string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey)
        {
        }

        /// <summary>
        /// 获取指定卖家的地址库信息
        /// </summary>
        /// <returns></returns>
        public List<Address> GetSellerAddress(global::Taobao.Top.Api.Domain.AddressType type)
        {
            AddressRequst request = new AddressRequst();
            request.Type = type;
            PageList<Address> resp = topClient.GetSellerAddress(request, SessionKey);
            List<Address> addressList = new List<Address>();
            // When the response has no content, an empty list is returned instead of null.
            if (resp.Content == null) return addressList;
            foreach (Address iData in resp.Content)
            {
                addressList.Add(iData);
            }
            return addressList;
        }

        /// <summary>
        /// 获取淘宝用户信息
        /// </summary>
        /// <returns></returns>
        public bool IsTaobaoUser(string shopAccount)
        {
            UserGetRequest request = new UserGetRequest();
            // Only uid and nick are requested. The result is not inspected: the call returning
            // without an exception is what counts as success.
            request.Fields = "uid,nick";
            request.Nick = shopAccount;

            try
            {
                global::Taobao.Top.Api.Domain.User resp = topClient.UserGet(request);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, whether an unknown user or a network error, is logged and reported
                // as false.
                Log.Info("GetTaobaoUser:" + ex.Message);
                return false;
            }
        }
    }
}

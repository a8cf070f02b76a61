/*
 * Handles batch shipping. SendBills marks each submitted bill as sent and, when the auto-balance
 * user setting is on, also posts the bills, all inside the page transaction, which commits only if
 * every post result is ok. ModifyTaobaoOrderSendStatus reports shipment to the platform through
 * SendGoodsHelper and keeps any errors in the session.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Narnia.Warehouse;
using System.Transactions;
using Carpa.Utils;

namespace Narnia.EShop2
{
    [NeedLogin]
    public class SendGoods : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// 批量发货提交保存
        /// 可能需要先修改卖家已发货，若修改失败则不保存批量发货先
        /// 不修改卖家发货状态则直接进行批量发货
        /// </summary>
        /// <param name="data">
        /// "data":[{
        /// vchcode,freightbtypeid,freightbillno,payment,txtmemo,iscod，freighttype
        /// }]
        /// </param>
        [WebMethod]
        public IHashObjectList SendBills(HashObject data)
        {
            DbHelper.BeginTransaction();
            try
            {
                SendGoodsHelper sendGoodsHelper = new SendGoodsHelper(DbHelper);
                // Runs first so that every bill is marked as sent, or refused, before any posting;
                // a refusal raises, and the catch rolls back the whole batch.
                sendGoodsHelper.ModifyStatus(data);

                bool autoPostBankRoll = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.autoBalance);

                IHashObjectList result = new HashObjectList();
                if (autoPostBankRoll)
                {
                    // Posting needs its own permission, checked only when automatic posting is on.
                    if (!UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_PackWeigh, LimitAction.Post))
                        throw new Exception("您没有批量发货的过账权限！");
                    EShopOrderPostHelper postHelper = new EShopOrderPostHelper(DbHelper, true);
                    //各种审单方式和过帐
                    result = postHelper.Post(data);

                    foreach (IHashObject obj in result)
                    {
                        // One non-ok entry rolls back every status change and post in the batch,
                        // and the post results go back to the caller without the extra ok entry.
                        if (((IDictionary<string, object>)obj)["type"].ToString() != "ok")
                        {
                            DbHelper.RollbackTransaction();
                            return result;
                        }
                    }
                }

                DbHelper.CommitTransaction();
                HashObject ok = new HashObject();
                ok["type"] = "ok";
                result.Add(ok);
                return result;
            }
            catch (Exception)
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        private static Hashtable BuildEShopAndVchcode(IHashObject data)
        {
            Hashtable idTable = new Hashtable();
            object[] bills = ((IHashObject)((IDictionary<string, object>)data)["bills"]).GetValue<object[]>("bills");
            foreach (object obj in bills)
            {
                IHashObject bill = (IHashObject)obj;
                if (idTable.ContainsKey(bill.GetValue<ulong>("eshopid")))
                {
                    string vchcodes = idTable[bill.GetValue<ulong>("eshopid")].ToString();
                    // For bills (eshop 5, vchcode 10) and (eshop 5, vchcode 11), the first adds 10
                    // and the second turns the entry into the string 10,11; a shop with a single
                    // bill keeps a ulong value.
                    vchcodes = vchcodes + "," + bill.GetValue<ulong>("vchcode");
                    idTable[bill.GetValue<ulong>("eshopid")] = vchcodes;
                }
                else
                {
                    idTable.Add(bill.GetValue<ulong>("eshopid"), bill.GetValue<ulong>("vchcode"));
                }
            }
            return idTable;
        }

        /// <summary>
        /// 修改淘宝的单据发货状态
        /// </summary>
        /// <param name="data"></param>
        [WebMethod]
        public bool ModifyTaobaoOrderSendStatus(IHashObject data)
        {
            SendGoodsHelper sendGoodsHelper = new SendGoodsHelper(DbHelper);
            ArrayList errors = sendGoodsHelper.ModifyTaobaoOrderSendStatus((IList)((IDictionary<string, object>)data)["bills"]);
            if (errors.Count > 0)
            {
                // The errors stay in the session under deliverySendErrors, so a later request can
                // read them; false signals that they are there.
                Session["deliverySendErrors"] = errors;
                return false;
            }
            return true;
        }
    }
}

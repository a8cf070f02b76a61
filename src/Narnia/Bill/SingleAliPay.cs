/*
 * Two web methods on a page handle a single Alipay payment. DoPay checks the merchant settings,
 * takes a new number for voucher type 66 and returns it with the result of the Alipay client's
 * request. CreateBill saves a draft payment bill of that same voucher type from data the caller
 * supplies. Initialize only publishes one user setting to the page context. The methods share no
 * state, so DoPay's number is not passed into CreateBill by this code.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using CommonAliPay;
using Page = Carpa.Web.Script.Page;


namespace Narnia.Bill
{
    public class SingleAliPay : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Exposes the MustInputEType user setting to the page under the key "allownull",
                // read on a connection opened and disposed within this call.
                this.Context["allownull"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
            }
        }

        [WebMethod]
        public HashObject DoPay(string receivedId, decimal money)
        {
            #region 支付宝参数校验
            string partner = AppUtils.GetSysData("alipaypartner", "");
            string key = AppUtils.GetSysData("alipaykey", "");
            HashObject hs = new HashObject();
            // Both settings are checked before GetAutoVchNumber is called, so with either one
            // empty no number is requested.
            AppUtils.CheckError(string.IsNullOrEmpty(partner), "支付宝商户ID未填写");
            AppUtils.CheckError(string.IsNullOrEmpty(key), "支付宝商户公钥未填写");
            AliPay aliPayClient = new AliPay();
            hs["number"] = BillUtils.GetAutoVchNumber(66);//付款单号开单
            DirectPayByUser directPayByUser = new DirectPayByUser("create_direct_pay_by_user", partner, "", key, "MD5", "付款", hs["number"].ToString(), money, 1, receivedId, receivedId);
            #endregion
            #region 生成支付宝订单
            // The value stored under "url" comes from the Alipay client for the configured
            // gateway; the caller gets this and the voucher number back together.
            hs["url"] = aliPayClient.CreateDirectPayByUser(AppUtils.AliPayGateWay, directPayByUser);
            #endregion
            return hs;
        }

        [WebMethod]
        public bool CreateBill(HashObject data)
        {
            PaymentBill bill = new PaymentBill();
            data["date"] = DateTime.Now.ToShortDateString();
            data["draft"] = true;
            // This method itself reads only "moneys" from the caller's data: the header total and
            // the single detail line's total both copy it, and the other header fields are set to
            // fixed values or to the logged-in user.
            data["total"] = data["moneys"];
            data["inputno"] = AppUtils.GetLoginUserId();
            data["inputfullname"] = AppUtils.GetLoginUserName();
            data["summary"] = "";
            data["comment"] = "";
            data["vchtype"] = 66;
            data["paytotal"] = "";//实付金额
            data["atypeid"] = "";//分单账号
            data["atypetypeid"] = "";
            #region 支出类别为销售支出
            HashObjectList hol = new HashObjectList();
            HashObject item = new HashObject();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // The one detail line is booked against the account whose typeid is
                // 000010000400001 in the current profile, copying its code, name, id and typeid
                // into the line.
                IHashObject incomeType = dbHelper.SelectFirstRow("select typeid,fullname,usercode,id from atype where profileid=@profileid and typeid='000010000400001' ");
                item["usercode"] = incomeType["usercode"];
                item["fullname"] = incomeType["fullname"];
                item["atypeid"] = incomeType["id"];
                item["atypetypeid"] = incomeType["typeid"];
                item["comment"] = "";
                item["total"] = data["moneys"];
            }
            hol.Add(item);
            data["details"] = hol;
            #endregion

            bill.SaveBill(data);
            // Returns true whenever SaveBill returns without throwing.
            return true;
        }

    }
}

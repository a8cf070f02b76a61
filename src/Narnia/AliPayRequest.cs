/*
 * Fills the page context after an Alipay payment returns: on failure it echoes the out_trade_no
 * bill id and maps the returned error code to a message through a fixed table; otherwise it clears
 * the bill id and shows a success message.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia
{
    public class AliPayRequest : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            string is_success = Request["is_success"];
            HashObject hash = new HashObject();
            hash.Add("ILLEGAL_ARGUMENT", "参数不正确");
            hash.Add("HASH_NO_PRIVILEGE", "你的支付还没有开通此功能，请先在支付开通再使用。");
            hash.Add("ILLEGAL_PARTNER", "商户ID不正确");
            hash.Add("HAS_NO_PUBLICKEY", "没有上传公钥");
            hash.Add("BUYER_NOT_EXIST", "付款支付宝帐户不存在");
            hash.Add("SELLER_NOT_EXIST", "收款支付宝帐户不存在");
            hash.Add("TOTAL_FEE_LESSEQUAL_ZERO", "交易总金额小于等亍0");


            // Only the value "f", in any letter case, counts as failure; every other value takes
            // the success branch.
            if (is_success.ToLower() == "f")
            {
                Context["billId"] = Request["out_trade_no"];
                Context["info"] = hash[Request["error"].ToString()];
                Context["btnText"] = "关闭";
            }
            else
            {
                Context["billId"] = "";
                Context["info"] = "支付宝交易处理成功！"; ;
                Context["btnText"] = "继续刚才的操作";
            }
        }
    }
}

/*
 * Records a use of a card's points. It checks that the profile may be modified and validates the
 * amount against the card type's integralaworke. It then inserts a t_dealintegral row, raises
 * usedintegral in vipcards, and returns the caller's data with its balance fields adjusted. All
 * work runs through the DbHelper passed in, so the caller owns the transaction.
 */
using System;

using Carpa.Web.Script;
namespace Narnia.Assistant.VIPCard
{
    public class UseIntegralHelper
    {
        #region 私有成员
        private DbHelper dbHelper;
        #endregion

        public UseIntegralHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 使用积分
        /// </summary>
        public HashObject DealIntegral(HashObject data)
        {
            //是否允许保存
            AppUtils.CheckProfileCanModify(dbHelper);
            //取得积分规则
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardtypeid", data["cardtypeid"]);
            string strSql = string.Empty;
            strSql="select integralaworke from vipcardtypes where profileid=@profileid and cardtypeid=@cardtypeid";
            IHashObject cardInfo = dbHelper.SelectFirstRow(strSql);
            // A zero amount is rejected outright. When the card type's integralaworke is non-zero,
            // the amount must also be an exact multiple of it: with 50, an amount of 150 passes
            // and 120 throws. When integralaworke is zero, the multiple check is skipped.
            if (Convert.ToDecimal(data["dealintegral"]) == 0)
            {
                 throw new Exception("积分必须是基数的倍数，且不能为0！"); 
            }
            if (Convert.ToDecimal(cardInfo["integralaworke"]) != 0)
            {
                if (Convert.ToDecimal(data["dealintegral"]) % Convert.ToDecimal(cardInfo["integralaworke"]) != 0)
                {
                    throw new Exception("积分必须是基数的倍数，且不能为0！"); 
                }
            }
            //插入积分处理表的记录ID
            HashObject val = new HashObject();
            val["cardid"] = data["cardid"];
            val["dealintegral"] = data["dealintegral"];
            val["dealid"] = Cuid.NewCuid(); 
            val["profileid"] = AppUtils.GetProfileId();
            // dealdate is stored as today's date text in the server culture's short date format,
            // with no time part.
            val["dealdate"] = DateTime.Now.Date.ToShortDateString();
            val["inputno"] = AppUtils.GetLoginUserId();
            val["dealwhat"] = data["dealwhat"];
            dbHelper.Insert("t_dealintegral", val);
            //更新会员卡的积分数据
            strSql = "update vipcards set usedintegral=usedintegral+@dealintegral where profileid=@profileid and cardid=@cardid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid",data["cardid"]);
            dbHelper.AddParameter("@dealintegral",data["dealintegral"]);
            dbHelper.ExecuteNonQuerySQL(strSql);
            //修改对应的值
            data["usedintegral"] = Convert.ToDecimal(data["usedintegral"]) + Convert.ToDecimal(data["dealintegral"]);
            data["notusedqty"] = Convert.ToDecimal(data["notusedqty"]) - Convert.ToDecimal(data["dealintegral"]);
            return data;
        }

    }
}

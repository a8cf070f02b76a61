/*
 * Login-only page that prepares the promotion bill query form. Initialize maps the request's mode
 * to three display flags and builds the default filter set. The two web methods let the client
 * store its date settings and ask whether stock access is forbidden. When DateSysDataHelper
 * reports auto-save on, the promotion dates come from the saved range; otherwise they cover the
 * last 30 days. The bill dates are always the last 30 days. The finished hash goes into
 * Context["params"] along with the mode and the auto-save flag.
 */
using System;
using Carpa;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionBillQueryCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize(); 
            // Each known mode sets bState, bBillPanel and bSaveDate in its own way; any other
            // value turns all three on.
            string pageMode = Request["mode"].ToString();
            switch (pageMode)
            {
                case "manage":
                    Context["bState"] = false;
                    Context["bBillPanel"] = true;
                    Context["bSaveDate"] = false;
                    break;
                case "detail":
                    Context["bState"] = true;
                    Context["bBillPanel"] = false;
                    Context["bSaveDate"] = true;
                    break;
                case "goods":
                    Context["bState"] = false;
                    Context["bBillPanel"] = false;
                    Context["bSaveDate"] = true;
                    break;
                default:
                    Context["bState"] = true;
                    Context["bBillPanel"] = true;
                    Context["bSaveDate"] = true;
                    break;
            }

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            { 
                DateSysDataHelper helper = new DateSysDataHelper(dbHelper);
                Context["checked"] = helper.ifAutoSaveDate();

                IHashObject hashValue = new HashObject();
                // The cast relies on ifAutoSaveDate returning a bool. The saved begin and end
                // strings are parsed and reformatted so both ranges share the yyyy-MM-dd format.
                if ((bool)Context["checked"])
                {
                    hashValue.Add("promoStartDate", DateTime.Parse(helper.getBeginDate()).ToString("yyyy-MM-dd"));
                    hashValue.Add("promoEndDate", DateTime.Parse(helper.getEndDate()).ToString("yyyy-MM-dd"));
                }
                else
                {
                    hashValue.Add("promoStartDate", DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd")); 
                    hashValue.Add("promoEndDate", DateTime.Now.ToString("yyyy-MM-dd"));                  
                }
                
                // Bill dates ignore the saved setting: the end is today and the start is 30 days
                // earlier.
                hashValue.Add("billStartDate", DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd"));      
                hashValue.Add("billEndDate", DateTime.Now.ToString("yyyy-MM-dd")); 
                hashValue.Add("eTypeid", null);
                hashValue.Add("kTypeid", null);
                hashValue.Add("bTypeid", null);
                hashValue.Add("pTypeid", null);
                hashValue.Add("filter", 0);
                hashValue.Add("promostatus", 0);
                hashValue.Add("leveal", 1);
                hashValue.Add("pageMode", pageMode);
                hashValue.Add("saveDate", Context["checked"]);

                Context["params"] = hashValue;
           }
        }

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper dateHelper = new DateSysDataHelper(dbHelper);
                // Passes the client's hash to the same DateSysDataHelper that Initialize reads the
                // auto-save flag and dates from.
                dateHelper.saveStatus(hashValue);
            }
        }

        [WebMethod]
        public bool JudgeStockIsForbid()
        {
            var baseInfoLimit = new BaseInfo.BaseInfoLimitPower();
            return baseInfoLimit.HaveLimitForbidden(BaseInfo.BaseInfoType.Stock);
        }
    }
}

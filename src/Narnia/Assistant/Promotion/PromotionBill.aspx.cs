/*
 * Serves the promotion bill page and its AJAX calls. Initialize checks permissions, then puts the
 * bill and its display settings into Context for the page. The web methods audit, stop, delete,
 * save, update and price bills by handing off to PromotionBillHelper or PromotionBillUtils, and
 * query child product rows directly. Save, UpdatePromoBill and GetPrepriceValue each create their
 * own helper instead of reusing the one made in Initialize.
 */
using System.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;

namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionBill : Page
    {
        private PromotionBillHelper promotionBillHelper;
        public override void Initialize()
        {
            // Only modify mode requires the view-or-execute permission; any other mode skips this
            // check.
            if (pageParams["mode"].ToString() == "modify")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.PromotionBill, LimitAction.ViewOrExecute);
            }
            // The print flag is stored in every mode, so the page can read it whether or not the
            // check above ran.
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBill, LimitAction.Print);
            base.Initialize();
            promotionBillHelper = new PromotionBillHelper();
            // The mode decides how the helper builds the bill: billname and modifybillname are
            // both passed, so the helper chooses which one applies.
            Context["bill"] = promotionBillHelper.PromoBill(pageParams["mode"].ToString()
                                                                , pageParams["billname"]
                                                                , pageParams["modifybillname"]);
            Context["display"] = promotionBillHelper.InitPromoParamsData(pageParams["mode"].ToString()
                                                                        , pageParams["billname"]);
        }

        [WebMethod]
        public IHashObject AuditOrUnAudit(HashObject bill, int auditType)
        {
            return PromotionBillUtils.AuditOrUnAudit(bill, auditType);
        }

        [WebMethod]
        public IHashObject StopOrUnStop(HashObject bill, int stopType)
        {
            return PromotionBillUtils.StopOrUnStop(bill, stopType);
        }

        [WebMethod]
        public IHashObjectList GetChildPtypeInfo(string pTypeid)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                db.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(pTypeid));
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                // Returns only leaf rows (sonnum = 0) that are not stopped and belong to the
                // current profile, each with constant ucode and urate columns of 1.
                return db.Select("select *,1 as ucode,1 as urate from ptype where profileid = @profileid and typeid like @ptypeid and sonnum = 0 and isstop = 0");
            }
        }

        [WebMethod]
        public int Save(HashObject bill)
        { 
           // The three type ids go through ParseCuid before DoSave; UpdatePromoBill converts the
           // same fields before DoUpdate.
           bill["btypeid"] = DbHelper.ParseCuid(bill["btypeid"]);
           bill["ktypeid"] = DbHelper.ParseCuid(bill["ktypeid"]);
           bill["etypeid"] = DbHelper.ParseCuid(bill["etypeid"]);
            promotionBillHelper = new PromotionBillHelper();
            return promotionBillHelper.DoSave(bill);
        }

        [WebMethod]
        public int DelPromoBill(string billName)
        {
            return PromotionBillUtils.DelPromoBill(billName);
        }

        [WebMethod]
        public int UpdatePromoBill( HashObject bill)
        {
           bill["btypeid"] = DbHelper.ParseCuid(bill["btypeid"]);
           bill["ktypeid"] = DbHelper.ParseCuid(bill["ktypeid"]);
           bill["etypeid"] = DbHelper.ParseCuid(bill["etypeid"]);
            promotionBillHelper = new PromotionBillHelper();
           return promotionBillHelper.DoUpdate(bill);
        }

        [WebMethod]
        public HashObjectList GetPrepriceValue(HashObject bill)
        {
            promotionBillHelper = new PromotionBillHelper();
            return promotionBillHelper.GetPrepriceValue(bill);
        }
    }
}

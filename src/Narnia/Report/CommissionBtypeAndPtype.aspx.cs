/*
 * Prepares a report page listing stock per business unit and product for a date range. Initialize
 * first gates access on one of two view limits, chosen by the type request value. It then fills
 * Context with permission flags, a title, column captions, filter labels and a
 * CommissionBtypeAndPtypeDataSource built from the same request values, which loads the rows. Here
 * type is tested only against "1", while the data source and the isNotFilter flag test it against
 * "5". CheckUserPower is an Ajax entry point that checks the detail-report view limit again.
 */
using Carpa.Web;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionBtypeAndPtype : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The result is only stored for the template here; CheckUserPower enforces the same
            // limit and action when it is called.
            Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);

            // Every request value in this method is read with ToString, so the page expects type,
            // beginDate, endDate, btypename, ptypename, btypeid and ptypeid to be present.
            string type = Request["type"].ToString();
            // Only "1" selects the consign limits; any other value, including "5", falls to the
            // commission limits.
            if (type == "1")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.ConsignBTypeAndPTypeQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBTypeAndPTypeQuery, LimitAction.Print);
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.CommissionBTypeAndPTypeQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBTypeAndPTypeQuery, LimitAction.Print);
            }
            Context["initype"] = type;


            // The captions label the four columns that the data source sums, so they must follow
            // the same type split as the title.
            Context["title"] = type == "1" ? "委托客户商品查询" : "受托供应商商品查询";
            if (type == "1")
            {
                Context["nowqty"] = "本期委托库存数";
                Context["nowtotal"] = "本期委托库金额";
                Context["endqty"] = "期末委托库存数";
                Context["endtotal"] = "期末委托库金额";
                Context["name"] = "委托库存商品明细";
            }
            else
            {
                Context["nowqty"] = "本期受托库存数";
                Context["nowtotal"] = "本期受托库金额";
                Context["endqty"] = "期末受托库存数";
                Context["endtotal"] = "期末受托库金额";
                Context["name"] = "受托库存商品明细";
            }

            Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            Context["begindate"] = Request["beginDate"].ToString();
            Context["enddate"] = Request["endDate"].ToString();

            // An empty name falls back to a catch-all label. The name is used only for display;
            // rows are filtered by the ids passed at the data source.
            string btypename = Request["btypename"].ToString() == "" ? "全部单位" : Request["btypename"].ToString();
            Context["btypefullname"] = "客户名称:" + btypename;

            // The btypename variable is reused here to hold the product label.
            btypename = Request["ptypename"].ToString() == "" ? "全部商品" : Request["ptypename"].ToString();
            Context["ptypefullname"] = "商品名称:" + btypename;


            Context["list"] =
                new CommissionBtypeAndPtypeDataSource(Request["btypeid"].ToString(),
                                                      Request["ptypeid"].ToString(),
                                                      Request["beginDate"].ToString(),
                                                      Request["endDate"].ToString(),
                                                      type);
            Context["propEnabled"] = AppUtils.PTypePropInfos.GetPropEnabled();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // The flag is false only for type "5", the value the data source also branches on.
            if (type == "5")
            {
                Context["isNotFilter"] = false;
            }
            else
            {
                Context["isNotFilter"] = true;
            }

        }

        [Carpa.Web.Ajax.WebMethod()]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }
    }
}

/*
 * Shows the receipt or payment history for one source bill. Initialize maps the VchType request
 * value to display labels, and the receipt/payment label sets the sign that LoadGatheringProcess
 * applies. The helper then loads the bill header, derives display totals, and attaches each linked
 * gatheringdly record with its settling bill's date, number and amount, plus their sum.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Bill {
    /// <summary>
    /// GatheringProcess 的摘要说明
    /// </summary>
    [Carpa.Web.Script.NeedLogin]
    public class GatheringProcess : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // A missing VchType converts to 0 and a non-numeric one throws; any type not listed
            // leaves all three labels empty.
            int vchtype = Convert.ToInt32(Request["VchType"]);
            string typeName = string.Empty;
            string vchtypeName = string.Empty;
            string gatheringVchTypeName = string.Empty;
            switch(vchtype)
            {
                case 11:
                    typeName = "收";
                    vchtypeName = "销售单";
                    gatheringVchTypeName = "收款单";
                    break;
                case 6:
                    typeName = "收";
                    vchtypeName = "进货退货单";
                    gatheringVchTypeName = "付款单";
                    break;
                case 45:
                    typeName = "付";
                    vchtypeName = "销售退货单";
                    gatheringVchTypeName = "收款单";
                    break;
                case 34:
                    typeName = "付";
                    vchtypeName = "进货单";
                    gatheringVchTypeName = "付款单";
                    break;
                case 142:
                    typeName = "收";
                    vchtypeName = "销售换货单";
                    gatheringVchTypeName = "收款单";
                    break;
                case 143:
                    typeName = "付";
                    vchtypeName = "进货换货单";
                    gatheringVchTypeName = "付款单";
                    break;
                default:
                    break;
            }
            Context["fromVchType"] = vchtype;
            Context["typeName"] = typeName;
            Context["vchtypeName"] = vchtypeName;
            Context["gatheringVchTypeName"] = gatheringVchTypeName;
            ulong vchcode = DbHelper.ParseCuid(Request["Vchcode"]);

            using(var dbHelper = AppUtils.CreateDbHelper())
            {
                GatheringProcessHelper helper = new GatheringProcessHelper(dbHelper);
                Context["data"] = helper.LoadGatheringProcess(vchcode, typeName);
            }
        }
    }

    #region class GatheringProcessHelper

    /// <summary>
    /// Reads through the DbHelper supplied by the caller, which owns and disposes it.
    /// </summary>
    public class GatheringProcessHelper
    {
        DbHelper dbHelper;

        public GatheringProcessHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject LoadGatheringProcess(ulong vchcode, string typeName)
        {
            // Only "收" gives +1; "付" and the empty label of an unlisted type give -1, e.g. a
            // preference total of 50 becomes -50.
            decimal factor = typeName == "收" ? 1 : -1;
            var bill = BillUtils.LoadDlyndx(dbHelper, vchcode);
            // A bill whose redold flag is set yields null instead of data.
            if(AppUtils.FetchValue<bool>(bill, "redold"))
                return null;
            var premium = BillUtils.LoadDlyaPreference(dbHelper, vchcode);
            if(premium != null)
                bill["preferencetotal"] = factor * premium.GetValue<decimal>("total");
            else
                bill["preferencetotal"] = 0;
            bill["datetext"] = AppUtils.FetchValue<DateTime>(bill, "date").ToShortDateString();
            // The displayed total adds customerfreightfee and subtracts mallfee, e.g. 100 + 10 - 5
            // = 105.
            bill["total"] = bill.GetValue<decimal>("total") + bill.GetValue<decimal>("customerfreightfee") - bill.GetValue<decimal>("mallfee");
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@factor", factor);
            // The left join keeps gatheringdly rows with no matching dlyndx row, with null bill
            // columns; billtotal is never negative while total carries the same sign factor as
            // preferencetotal.
            string sql = @"select g.gatheringVchcode as billvchcode, 
                         n.date as billdate, n.number as billnumber,
                         n.vchtype, abs(n.total) as billtotal, g.total*@factor total
                  from gatheringdly g
                  left join dlyndx n on g.gatheringVchcode=n.vchcode
                  where g.vchcode=@vchcode and g.profileid=@profileid ";
            var list = dbHelper.Select(sql);
            bill["processes"] = list;
            // Sums the signed totals, e.g. rows of 30 and 20 under a "付" label arrive as -30 and
            // -20 and give -50.
            decimal gatheringTotal = 0;
            foreach(var e in list) {
                gatheringTotal += AppUtils.FetchValue<decimal>(e, "total");
            }
            bill["gatheringtotal"] = gatheringTotal;
            return bill;
        }
    }

    #endregion
}

/*
 * Builds the settlement history of one bill for a detail page. Initialize maps the VchType request
 * value to a receive or pay direction and display labels. LoadBalanceByBillDetails then loads the
 * bill header and the gatheringdly rows posted against it. For types 1 and 2 the header is built
 * from request values, and rows are chosen by type, btypeid and vchcode 0 instead of by vchcode.
 * Each row carries a running remaining balance worked out from the header total, the preference
 * amount and the signed row totals, and the header receives the sum of the rows.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class BalanceByBillDetails:Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // A missing VchType becomes 0, which matches no case, so all labels stay empty and the
            // helper treats the empty typeName as the pay direction.
            int fromVchType = Convert.ToInt32(Request["VchType"]);
            string typeName = string.Empty;
            string vchtypeName = string.Empty;
            string gatheringVchTypeName = string.Empty;
            string bfullname = string.Empty;
            string billtotal = string.Empty;
            string summary = string.Empty;
            string btypeid = string.Empty;
            // Each case sets typeName to 收 or 付; this later decides the sign of every amount.
            switch (fromVchType)
            {
                case 1:
                    typeName = "收";
                    vchtypeName = "期初应收";
                    gatheringVchTypeName = "期初应收";
                    // Only types 1 and 2 take the counterpart name, total, summary and btypeid
                    // from the request; the other types read their header from the database.
                    bfullname = Request["bfullname"];
                    billtotal = Request["billtotal"];
                    summary = Request["summary"];
                    btypeid = Request["btypeid"];
                    break;
                case 2:
                    typeName = "付";
                    vchtypeName = "期初应付";
                    gatheringVchTypeName = "期初应付";
                    bfullname = Request["bfullname"];
                    billtotal = Request["billtotal"];
                    summary = Request["summary"];
                    btypeid = Request["btypeid"];
                    break;
                case 11:
                    typeName = "收";
                    vchtypeName = "销售单";
                    gatheringVchTypeName = "收款单";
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
                case 6:
                    typeName = "收";
                    vchtypeName = "进货退货单";
                    gatheringVchTypeName = "付款单";
                    break;
                case 36:
                    typeName = "付";
                    vchtypeName = "一般费用";
                    gatheringVchTypeName = "付款单";
                    break;
                case 93:
                    typeName = "收";
                    vchtypeName = "其它收入";
                    gatheringVchTypeName = "收款单";
                    break;
                case 84:
                    typeName = "付";
                    vchtypeName = "购置固资";
                    gatheringVchTypeName = "付款单";
                    break;
                case 85:
                    typeName = "收";
                    vchtypeName = "变卖固资";
                    gatheringVchTypeName = "收款单";
                    break;
                case 28:
                    typeName = "付";
                    vchtypeName = "受托结算";
                    gatheringVchTypeName = "付款单";
                    break;
                case 26:
                    typeName = "收";
                    vchtypeName = "委托结算";
                    gatheringVchTypeName = "收款单";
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
                case 115:
                    typeName = "付";
                    vchtypeName = "应收减少";
                    gatheringVchTypeName = "付款单";
                    break;
                case 116:
                    typeName = "收";
                    vchtypeName = "应收增加";
                    gatheringVchTypeName = "收款单";
                    break;
                case 128:
                    typeName = "付";
                    vchtypeName = "应付增加";
                    gatheringVchTypeName = "付款单";
                    break;
                case 129:
                    typeName = "收";
                    vchtypeName = "应付减少";
                    gatheringVchTypeName = "收款单";
                    break;
            }
            Context["fromVchType"] = fromVchType;
            Context["typeName"] = typeName;
            Context["vchtypeName"] = vchtypeName;
            Context["gatheringVchTypeName"] = gatheringVchTypeName;
            ulong vchcode = DbHelper.ParseCuid(Request["Vchcode"]);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BalanceByBillDetailsHelper helper = new BalanceByBillDetailsHelper(dbHelper);
                // The result is null when the bill is a reversed one, and that null is what the
                // page receives.
                Context["data"] = helper.LoadBalanceByBillDetails(vchcode, typeName, fromVchType, bfullname, billtotal, summary, btypeid,vchtypeName);
            }
        }
    }

    public class BalanceByBillDetailsHelper
    {
        private DbHelper dbHelper;
        public BalanceByBillDetailsHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject LoadBalanceByBillDetails(ulong vchcode, string typeName, int vchtype, string bfullname, string billtotal, string summary, string btypeid,string vchtypeName)
        {
            IHashObject check = new HashObject();
            // Only 收 gives +1; 付 and an empty name both give -1.
            decimal factor = typeName == "收" ? 1 : -1;
            decimal preferenceTotal = 0;
                
            if (vchtype != 1 && vchtype != 2)
            {
                check = Narnia.Bill.BillUtils.LoadDlyndx(dbHelper, vchcode);
                // A bill flagged redold stops here with null, before any preference or rows are
                // loaded.
                if (AppUtils.FetchValue<Boolean>(check, "redold")) return null;
                IHashObject preference = Narnia.Bill.BillUtils.LoadDlyaPreference(dbHelper, vchcode);
                if (preference!=null)
                {
                    // For types 36, 115 and 128 the preference is forced to 0, but the key is
                    // still set and the running balance starts at 0.
                    preferenceTotal = factor * preference.GetValue<decimal>("total");
                    if ((vchtype==36) || (vchtype==115) || (vchtype==128)) preferenceTotal =0 ;
                    check["preferencetotal"] = preferenceTotal;
                } else
                {
                    // Without a preference record, only the listed types get an explicit 0; for
                    // the others the key is left out of the header.
                    switch (vchtype)
                    {
                        case 11:
                        case 45:
                        case 34:
                        case 6:
                        case 4:
                        case 5:
                        case 66:
                        case 143: 
                        case 142: 
                            check["preferencetotal"] = 0;
                            break;
                    }
                }
                check["datetext"] = AppUtils.FetchValue<DateTime>(check, "date").ToShortDateString();
                // Header total = total + customerfreightfee - mallfee; for example, 100 + 10 - 5
                // gives 105, and that figure is what balances are measured against.
                check["total"] = check.GetValue<decimal>("total") 
                                    + check.GetValue<decimal>("customerfreightfee")
                                    - check.GetValue<decimal>("mallfee");
            }
            else
            {
                check["bfullname"] = bfullname;
                // The request text is stored as it came; the balance loop below reads it back as a
                // decimal.
                check["total"] = billtotal;
                check["datetext"] = "";
                check["number"] = vchtypeName;
                check["summary"] = summary;
            }

            // All five parameters are added every time, though each branch below uses only some of
            // them.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@factor", factor);
            dbHelper.AddParameter("@vchtype", vchtype);
            dbHelper.AddParameter("@btypeid", btypeid);
            // Each row's total is multiplied by @factor, so for both directions payments reduce
            // the balance with the same sign. Rows with paymentType 2 are left out, and
            // balancetotal is a placeholder filled in below.
            string sqlText = @"select g.gatheringVchcode as billvchcode, 
                         n.date as billdate, n.number as billnumber,n.summary,
                         n.vchtype, n.total as billtotal, g.total*@factor total,v.name as vchname, 0.00 as balancetotal
                  from gatheringdly g
                  left join dlyndx n on g.gatheringVchcode=n.vchcode 
                  left join vchtype v on n.vchtype = v.vchtype  
                  where g.profileid=@profileid  and v.profileid=@profileid and g.paymentType <> 2
                  {0} ";
            switch (vchtype) {
                case 1:
                case 2:
                    // Opening balances have no bill, so their rows are the ones with vchcode 0 and
                    // the same type and counterpart.
                    sqlText = string.Format(sqlText, " and g.vchcode=0 and g.type=@vchtype and g.btypeid=@btypeid"); break;
                default:
                    sqlText = string.Format(sqlText, " and g.vchcode=@vchcode"); break;
            }

            IHashObjectList processes = dbHelper.Select(sqlText);

            // Example: header total 1000, preference 50, rows 300 and 200 give balances of
            // 1000-350=650 and 1000-550=450.
            decimal balanceTotal = preferenceTotal;  //初始余额设为优惠金额
            foreach (HashObject item in processes)
            {
                balanceTotal += item.GetValue<decimal>("total");
                item["balancetotal"] = check.GetValue<decimal>("total") - balanceTotal;
            }
            
            check["processes"] = processes;

            // gatheringtotal sums only the row totals, without the preference; in the example
            // above it is 500.
            decimal gatheringTotal = 0;
            foreach (IHashObject item in processes)
            {
                gatheringTotal += AppUtils.FetchValue<decimal>(item, "total");
            }
            check["gatheringtotal"] = gatheringTotal;

            
            return check;
        }
    }
}

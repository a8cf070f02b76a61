/*
 * Settles freight fees. Settle checks the post right for expense bills, saves one draft
 * direct-expense bill for the whole settlement total through Expense_AccountBillHelper, then
 * stamps each chosen send record with that bill's vchcode and today's date. Both steps use the
 * DbHelper passed in, so the caller's transaction covers them. A record that is no longer
 * unsettled throws, and the caller then undoes the bill.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Narnia.Bill;

namespace Narnia.EShop
{
    public class FreightFeeSettleHelper
    {
        private DbHelper dbHelper;
        public FreightFeeSettleHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public void Settle(DataRow[] rows,IHashObject data)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ExpenseBill, LimitAction.Post, "运费结算要生成费用单，请确保你有【财务类业务-一般费用单】过账的权限。");

            // The bill is created first because its vchcode is written onto every settled record.
            ulong vchcode = CreateExpenseBill(data);
            UpdateSaleBillData(rows, data, vchcode);           
        }

        private void UpdateSaleBillData(DataRow[] rows,IHashObject data,ulong vchcode)
        {
            // The freightfeesettled=0 and discarded=0 guard lets each record be stamped once;
            // settling the same order again updates nothing.
            string sql = @"update dlyndx_eshoporder_send set freightfeesettled=1,freightfeevchcode=@expenseBillVchcode,
                                  freightfeesettledate=@today
                           where profileid=@profileid and vchcode=@vchcode and freightfeesettled=0 and discarded=0";

            ulong profileid = AppUtils.GetProfileId();

            string freightBTypeReceiver = data.GetValue<string>("freightbtypereceiver", string.Empty);
            DateTime today = DateTime.Today;
            foreach (DataRow row in rows)
            {
                dbHelper.AddParameter("@expenseBillVchcode", vchcode);
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@today", today);
                dbHelper.AddParameter("@vchcode", row["vchcode"]);
                // Zero affected rows means the record was settled or discarded after the page
                // loaded. The exception names that order's number.
                int recordCount= dbHelper.ExecuteNonQuerySQL(sql);
                if (recordCount == 0)
                    throw new Exception(string.Format("网店订单【{0}】已经被结算，运费结算失败！",row["number"]));
            }

        }

        /// <summary>
        /// Builds a draft bill with one detail line. The header total and the freight detail both
        /// take settletotal, while paytotal comes from atypetotal together with the chosen atypeid.
        /// </summary>
        private ulong CreateExpenseBill(IHashObject data)
        {
            HashObject expenseBill = new HashObject();
            expenseBill["date"] = DateTime.Today;
            expenseBill["draft"] = true;
            expenseBill["total"] = data["settletotal"];
            expenseBill["inputno"] = AppUtils.GetLoginUserId();

            //购物单位
            expenseBill["btypeid"] = data["btypeid"];
            expenseBill["bfullname"] = data["bfullname"];
            expenseBill["etypeid"] = data["etypeid"];
            expenseBill["efullname"] = data["efullname"];

            
            expenseBill["atypeid"] = data.GetValue<ulong>("atypeid");
            expenseBill["atypetypeid"] = data.GetValue<string>("atypetypeid","");
            expenseBill["afullname"] = data.GetValue<string>("afullname");
            expenseBill["paytotal"] = data.GetValue<decimal>("atypetotal");

            expenseBill["comment"] = string.Empty;
            expenseBill["deptid"] = data.GetValue<ulong>("deptid");
            expenseBill["dfullname"] = data.GetValue<string>("dfullname");
            expenseBill["dlytype"] = (int)DlyType.DirectExpense;
            expenseBill["createtype"] = (int)ExpenseCreateType.WithPanle;

            IHashObjectList details = new HashObjectList();
            IHashObject detail = new HashObject();
            detail["fullname"] = "运费";
            // The same account code fills the detail's atypetypeid and, through GetATypeId, its
            // atypeid.
            detail["atypetypeid"] = "000040000300004";//费用
            detail["atypeid"] = AppUtils.GetATypeId(dbHelper, "000040000300004");
            detail["total"] = data["settletotal"];
            detail["comment"] = string.Empty;
            details.Add(detail);
            expenseBill["details"] = details;

            Expense_AccountBillHelper helper = new Expense_AccountBillHelper(dbHelper);
            helper.Save(expenseBill);

            // Relies on Save having put the new bill's vchcode into the same hash.
            return expenseBill.GetValue<ulong>("vchcode");
        }


    }
}

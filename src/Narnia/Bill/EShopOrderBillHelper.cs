/*
 * Creates, checks, saves and deletes hand-entered marketplace orders, and expands a kit into
 * ready-made detail lines. DoNew fills in the defaults for a blank order. DoValidate runs the
 * profile and goods checks before a save. DoSave first removes any earlier copy through Delete. It
 * then checks that the trade id is unique, gathers the detail memos and mall fee into the master,
 * and writes the master, the buyer when freighttype is 0, and each detail with its prop rows.
 * Every statement runs on the inherited dbHelper, with its parameters added just before the call
 * that uses them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Narnia.Common;
namespace Narnia.Bill
{
    public class EShopOrderBillHelper : OrderBillHelper
    {
        /// <summary>
        /// BillType.DLYORDER is passed to the base as this bill's type.
        /// </summary>
        public EShopOrderBillHelper(DbHelper dbHelper) : base(dbHelper, BillType.DLYORDER)
        {
        }
        /// <summary>
        /// Loading is not supported, which fits the page only opening new bills.
        /// </summary>
        protected override IHashObject DoLoad(ulong vchcode)
        {
            return null;
        }
        /// <summary>
        /// The profile and expiry checks run first. Then come the bill's base info, its goods
        /// lines, and their quantity, price and total checks, all read from the "details" list.
        /// </summary>
        protected override void DoValidate(IHashObject bill)
        {
            AppUtils.CheckProfileCanModify(dbHelper);//检查系统日期是否过期
            AppUtils.CheckExpireDate(dbHelper);//检查系统是否过期
            CheckBaseInfos(bill);
            CheckPTypes(bill, "details");
            CheckQtyPriceTotal(bill, "details");
        }
        /// <summary>
        /// Unit 1 uses rate 1. Other units use the rate in unitprice. Example: qty 2 at rate 12
        /// with price 24 gives base qty 24, base price 2 and total 48.
        /// </summary>
        public IHashObjectList GetSuitePtype(ulong suiteId)
        {
            // Both values are added to the shared helper right before the query that uses them.
            // The kit lines are limited to the login profile.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@suiteid", suiteId);
            // LEFT JOINs keep kit lines whose goods, unit or prop rows are missing. A missing prop
            // comes back as id 0 with an empty name. When ucode is not 1 and no unitprice row
            // matches, urate is NULL, so the unit name, rate, base qty and per-base prices come
            // back NULL. Discount is fixed at 1, tax and mall fee at 0, and the prop flags at 0.
            return dbHelper.Select(@"SELECT 
                                         IFNULL(pv1.id,0) AS prop1,
                                        IFNULL(pv1.name,'') AS prop1name,
                                        IFNULL(pv2.id,0) AS prop2,
                                        IFNULL(pv2.name,'') AS prop2name,
                                        IFNULL(pv3.id,0) AS prop3,
                                        IFNULL(pv3.name,'') AS prop3name,
                                        p.id AS ptypeid,
                                        p.fullname AS  pfullname,p.usercode AS  ptypecode,
                                        CASE WHEN suite.ucode=1 THEN p.Unit1 ELSE u.uname END AS  ptypeunit,suite.ucode AS  unit,
                                        CASE WHEN suite.ucode=1 THEN 1 ELSE u.urate END AS  unitrate,p. Standard AS  ptypestandard, 
                                        p.type AS  ptypetype,p.area AS ptypearea,suite.pstatus,'' AS COMMENT,0 AS prop1_enabled,0 AS prop2_enabled,
                                        0 AS prop3_enabled,suite.price AS assdpprice,1 AS discount,
                                        (suite.qty*(CASE WHEN suite.ucode=1 THEN 1 ELSE u.urate END)) AS qty,
                                        suite.qty AS assqty,0 AS tax,
                                        (suite.price/(CASE WHEN suite.ucode=1 THEN 1 ELSE u.urate END)) AS price,
                                        (suite.qty*suite.price) AS dptotal,
                                        suite.price AS asstpprice,(suite.price/(CASE WHEN suite.ucode=1 THEN 1 ELSE u.urate END)) AS tpprice,(suite.qty*suite.price) AS tptotal,0 AS taxtotal,suite.price AS assprice,
                                        (suite.qty*suite.price) AS total,0.00 AS mallfee,0 AS ordercode,0 AS orderdlycode,
                                        (suite.price/(CASE WHEN suite.ucode=1 THEN 1 ELSE u.urate END)) AS dpprice 
                                        FROM ptype_suitedetail suite
                                        LEFT JOIN ptype p ON p.profileid=suite.profileid AND p.id=suite.ptypeid
                                        LEFT JOIN unitprice u ON u.ptypeid=p.id AND u.profileid=p.profileid  AND u.ucode=suite.ucode
                                        LEFT JOIN ptype_propvalue pv1 ON suite.prop1 = pv1.id 
                                        LEFT JOIN ptype_propvalue pv2 ON suite.prop2 = pv2.id 
                                        LEFT JOIN ptype_propvalue pv3 ON suite.prop3 = pv3.id 
                                        WHERE suite.profileid=@profileid AND suite.suiteid=@suiteid");
        }
        /// <summary>
        /// A nonzero vchcode deletes the old bill first, which fails if it has already been sent.
        /// </summary>
        protected override void DoSave(IHashObject bill)
        {
            ulong vchCode = bill.GetValue<ulong>("vchcode");
            if (vchCode != 0)
                Delete(vchCode);
            // A missing tradeid becomes an empty string, which skips the uniqueness check below.
            string tradeid = bill.GetValue<string>("tradeid", "");
            // These fields overwrite whatever the client sent. tradestatus becomes 0 and etypeid
            // 0, createtime is taken from the bill date, and customershippingtype becomes 2.
            bill["createtype"] = 1;
            bill["tradestatus"] = 0;
            bill["etypeid"] = 0;
            bill["createtime"] = bill.GetValue<DateTime>("date");
            bill["customershippingtype"] = 2;
            // A trade id may appear on only one order that is not discarded.
            if (!string.IsNullOrEmpty(tradeid))
            {
                // This runs after Delete, so on an edit the bill's own old master row is already
                // gone and its earlier trade id no longer counts as a duplicate.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@tradeid", tradeid);
                string command = @"select tradeid from dlyndx_eshoporder_send where profileid=@profileid and tradeid=@tradeid and discarded=0";
                IHashObjectList list = dbHelper.Select(command);
                if (list.Count > 0)
                {
                    throw new Exception("录入的网店订单号已经存在，不能保存！");
                }
            }
            // These accumulators collect values from every detail line before the master row is
            // written.
            decimal mallfee = 0;
            bool hasmemo = false;
            string buyermessage = "";
            string sellermemo = "";
            
            // The template is used only when no summary was typed. It can itself be empty when
            // auto summary is off.
            if (string.IsNullOrEmpty(bill.GetValue<string>("summary")))
            {
                bill["summary"] = DoGetSummaryTemplate(bill);
            }

            // Non-empty messages and memos are joined, each ending in ";". The mall fee is summed
            // and rounded to 2 places.
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                // The ContainsKey checks let a detail leave out either field. Example: buyer
                // messages "a", "" and "b" give "a;b;", and hasmemo becomes true.
                if (detail.ContainsKey("buyermessage"))
                {
                    if (!string.IsNullOrEmpty(detail["buyermessage"].ToString()))
                    {
                        buyermessage += detail["buyermessage"].ToString() + ";";
                        hasmemo = true;
                    }
                }
                if (detail.ContainsKey("sellermemo"))
                {
                    if (!string.IsNullOrEmpty(detail["sellermemo"].ToString()))
                    {
                        sellermemo += detail["sellermemo"].ToString() + ";";
                        hasmemo = true;
                    }
                }
                // Every detail must carry a mallfee that Convert.ToDecimal accepts.
                mallfee += Convert.ToDecimal(detail["mallfee"]);
            }
            // Math.Round on a decimal rounds half to even. Example: fees 1.005 and 2.1 sum to
            // 3.105, which is stored as 3.10.
            bill["mallfee"] = Math.Round(mallfee, 2);
            bill["hasmemo"] = hasmemo;
            bill["buyermessage"] = buyermessage;
            bill["sellermemo"] = sellermemo;
            // Weight is always saved as 0 on this bill.
            bill["weight"] = 0;
            //save master.
            BillUtils.WriteDlyndx_eshoporder(dbHelper, bill, (ushort)VCHTYPE);
            // The buyer is saved only when freighttype is 0.
            if (bill.GetValue<int>("freighttype", 0) == 0)
            SaveBuyer(bill, dbHelper);
            //save details.
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                // Detail info is filled from the bill before each line is written, and the prop
                // rows take their dlyorder from the written line.
                BillUtils.FillDetailInfo(bill, detail);
                BillUtils.WriteBlkdly_eshoporder(dbHelper, detail);
                // Prop rows get the dlyorder of their parent detail, so the detail must be written
                // first.
                foreach (IHashObject propdetail in (IHashObjectList)detail["propdetails"])
                {
                    propdetail["dlyorder"] = detail["dlyorder"];
                    BillUtils.WriteBakdlyEshopOrderDetail(dbHelper, propdetail);
                }
            }
           //校验商品是否都已导入。
            CheckPTypes(Check_bill, "details");
        }

        //保存客户信息
        private void SaveBuyer(IHashObject buyerInfo, DbHelper DbHelper)
        {
            // The buyer is looked up by the shop account and the login profile.
            DbHelper.AddParameter("@account", buyerInfo["customershopaccount"]);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The share lock holds the buyer row until the transaction ends, so the buy count read
            // here stays current for the update.
            IHashObject buyer = DbHelper.SelectFirstRow("select * from buyer where account = @account and profileid = @profileid lock in share mode");
            // The buyer row is built from the bill's receiver fields. The shop account is used as
            // both account and payaccount.
            IHashObject salebuyer = new HashObject();
            salebuyer["account"] = buyerInfo["customershopaccount"];
            salebuyer["contactor"] = buyerInfo["receiver"];
            salebuyer["phone"] = buyerInfo["receiverphone"];
            salebuyer["mobile"] = buyerInfo["receivermobile"];
            salebuyer["province"] = buyerInfo["receiverprovince"];
            salebuyer["city"] = buyerInfo["receivercity"];
            salebuyer["district"] = buyerInfo["receiverdistrict"];
            salebuyer["address"] = buyerInfo["receiveraddress"];
            salebuyer["credit"] = 0;
            salebuyer["reputablycount"] = 0;
            salebuyer["reputablypercent"] = 0;
            salebuyer["zipcode"] = buyerInfo["receiverzipcode"];
            salebuyer["payaccount"] = buyerInfo["customershopaccount"];
            salebuyer["profileid"] = AppUtils.GetProfileId();
            // A new buyer starts at one purchase. An existing buyer's count goes up by one, and
            // its credit and reputation are reset to 0.
            if (buyer == null)
            {
                // Only a new buyer gets these defaults. An update leaves buypower, pricesense,
                // isblack, comment, email, zipcode and payaccount as they were stored.
                salebuyer["buypower"] = 0;
                salebuyer["pricesense"] = 0;
                salebuyer["communicatelevel"] = 0;
                salebuyer["isblack"] = 0;
                salebuyer["comment"] = "";
                salebuyer["email"] = "";
                salebuyer["buytimes"] = 1;
                DbHelper.Insert("buyer", salebuyer);
            }
            else
            {
                // The update is keyed by account and profile, the same keys the share-locked
                // select used.
                String command = @"update buyer set 
                                    contactor = @contactor, phone = @phone, mobile=@mobile,
                                    province=@province,city=@city,district=@district,
                                    address=@address,credit=@credit,reputablycount=@reputablycount,
                                    reputablypercent=@reputablypercent,buytimes = @buytimes 
                               where account = @account and profileid = @profileid ";
                DbHelper.AddParameter("@contactor", salebuyer["contactor"]);
                DbHelper.AddParameter("@phone", salebuyer["phone"]);
                DbHelper.AddParameter("@mobile", salebuyer["mobile"]);
                DbHelper.AddParameter("@province", salebuyer["province"]);
                DbHelper.AddParameter("@city", salebuyer["city"]);
                DbHelper.AddParameter("@district", salebuyer["district"]);
                DbHelper.AddParameter("@address", salebuyer["address"]);
                DbHelper.AddParameter("@credit", 0);
                DbHelper.AddParameter("@reputablycount", 0);
                DbHelper.AddParameter("@reputablypercent", 0);
                DbHelper.AddParameter("@account", salebuyer["account"]);
                DbHelper.AddParameter("@profileid", salebuyer["profileid"]);
                // The new count is read from the locked row. Example: a stored buytimes of 4 is
                // saved as 5.
                DbHelper.AddParameter("@buytimes", Convert.ToInt32(buyer["buytimes"]) + 1);
                DbHelper.ExecuteNonQuerySQL(command);
            }
        }

        /// <summary>
        /// DoSave also goes through here when vchcode is nonzero, so re-saving a bill whose send
        /// status is not 0 stops before anything is written.
        /// </summary>
        public void Delete(ulong vchcode)
        {
            AppUtils.CheckProfileCanModify(dbHelper);//检查系统日期是否过期
            DoDelete(vchcode);
        }

        private void DoDelete(ulong vchcode)
        {
            // @ordercode and @vchcode both carry the same vchcode: one is for the status check,
            // the other for the delete.
            dbHelper.AddParameter("@ordercode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // A bill whose sendStatus is not 0 cannot be changed.
            IHashObject billHash = dbHelper.SelectFirstRow("SELECT vchcode FROM dlyndx_eshoporder_send WHERE vchcode = @ordercode AND sendStatus<>0  AND profileid=@profileid");
            AppUtils.CheckError(billHash != null, "该订单已经被审核，不允许修改！");
            dbHelper.AddParameter("@vchcode", vchcode);         
            // Prop detail rows are deleted before the lines they point to, because the subquery
            // needs those lines to still exist.
            dbHelper.ExecuteNonQuerySQL(@"DELETE FROM bakdly_eshoporder_send_detail WHERE dlyorder IN (SELECT dlyorder FROM bakdly_eshoporder_send WHERE vchcode=@vchcode)");
            // The master row and then the detail lines are removed by vchcode once their prop rows
            // are gone.
            dbHelper.Delete("dlyndx_eshoporder_send", "vchcode", vchcode);
            dbHelper.Delete("bakdly_eshoporder_send", "vchcode", vchcode);
        }
        //为扫码录入并且未使用条码规则的情况下查询出的net商品信息原文发送回去准备做原文匹配。
        private void PrepareEShopPfullnames(IHashObject bill)
        {
            // eshoppfullname is copied from pfullname only while createtype is still "0".
            if (bill["createtype"].ToString() == "0")
            {
                foreach (IDictionary<string, object> detail in (IList)bill["details"])
                {
                    detail["eshoppfullname"] = detail["pfullname"];
                }
            }
        }
        //附言模板
        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            // The summary starts empty, so the method returns an empty string when auto summary is
            // off.
            string summary=string.Empty;
            // Returns an empty string unless auto summary is turned on. The count is the number of
            // detail lines.
            if (AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AutoCreateSummary))
            {
                // Only {0} is filled here. @pfullname and @customershopaccount are left as text in
                // the template. Example: three details give
                // 销售【@pfullname】等【3】种给【@customershopaccount】.
                summary = String.Format(
                             "销售【@pfullname】等【{0}】种给【@customershopaccount】",
                             bill.GetValue<Object[]>("details").Length.ToString());
            }
            return summary;
        }
        
        /// <summary>
        /// createtype 0 marks a new, typed-in order. DoSave changes it to 1.
        /// </summary>
        protected override IHashObject DoNew()
        {
            // The base order is filled in first, and these fields then override it.
            IHashObject order = base.DoNew();
            // createtime is set to now here, but DoSave replaces it with the bill date.
            order["createtime"] = DateTime.Now;
            order["dlytype"] = 0;
            // freighttype 0 is the value that makes DoSave save the buyer.
            order["freighttype"] = 0;
            order["deliverytype"] = 0;
            order["customerfreightfee"] = 0;
            order["freightfeesettled"] = 0;
            order["freightfee"] = 0;
            order["createtype"] = 0;
            order["etypeid"] = 0;
            // A new order starts as a non-draft, with zero freight fees and
            // modifyeshopordersendstatus at 0.
            order["draft"] = false;
            order["modifyeshopordersendstatus"] = 0;
            return order;
        }
    }
}

/*
 * Turns one pending online order into a sale bill inside a single database transaction.
 * CreateSaleBill checks the employee and fills in the department, rewrites the order into bill
 * fields and per-line quantities and prices, and saves it through SaleBillHelper. It then removes
 * the order from the page's cached list and inserts or updates the buyer record before committing.
 * Any exception rolls back, and a bill-date error is rewrapped with a clearer message. The lookups
 * for the shop, customer unit and department share the one DbHelper, each adding its parameters
 * right before its query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.EShop;
using Narnia.Common;
using Carpa.Data;

namespace Narnia.EShop
{
    public class SaleDesktopSaleBillCreator
    {
        /// <summary>
        /// Exception messages are searched for this substring to spot the bill-date rule.
        /// </summary>
        private const string msgBillDate = "单据日期在本月开始日期之前";
        private DbHelper dbHelper;
        public SaleDesktopSaleBillCreator(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Validation, building and saving must all succeed before the cached row is removed and
        /// the buyer is saved. Commit comes last, so a throw anywhere before it rolls back the bill
        /// and buyer writes.
        /// </summary>
        public void CreateSaleBill(IHashObjectList cacheOrders, IHashObject order)
        {            
            dbHelper.BeginTransaction();
            try
            {
                CheckEmployeeAndFillDeptData(order);
                BuildSaleOrderData(order);

                Narnia.Bill.SaleBillHelper saleBillHelper = new Narnia.Bill.SaleBillHelper(dbHelper);
                IHashObjectList checkResult = saleBillHelper.Save(order, false);

                // Save must return one result. More than one is a generic error, type "error"
                // surfaces its own message, and any other type that is not "ok" is a generic
                // error.
                AppUtils.CheckError(checkResult.Count > 1, "过账错误！请与开发人员联系！");
                IHashObject result = checkResult[0];
                string type = result.GetValue<string>("type");
                string msg = result.GetValue<string>("message");
                AppUtils.CheckError(type == "error", msg);
                AppUtils.CheckError(type != "ok", "过账错误！请与开发人员联系！");

                RemoveSameOrderFromCache(cacheOrders, order);                                        
                SaveBuyer(order, dbHelper);
                dbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                dbHelper.RollbackTransaction();
                // The original exception is kept as the inner exception.
                if (ex.Message.Contains(msgBillDate)) throw new Exception("单据日期在本月开始日期之前，不能生成销售单！", ex);
                throw ex;
            }
        }

        private void BuildSaleOrderData(IHashObject order)
        {            
            // The shop row is found by the current shop API's VisitorNick.
            IHashObject shopInfo = GetEShopInfo(dbHelper);
            IHashObject bTypeInfo = new HashObject();
            HashObject existBills = EShopUtils.GetExistsSaleBills(dbHelper);

            string customerShopAccount = (string)order["customershopaccount"];
            // The customer unit is a btype whose fullname equals the buyer account. If none
            // matches, the shop row serves as the fallback, because it carries its own shopbtypeid
            // and shopbfullname under the same key names.
            bTypeInfo = GetBTypeInfo(customerShopAccount, shopInfo);
            
            #region 基本数据部分（是BillEdit相应表中存储的字段）
            // The original order date is kept in eshoporderdate before date becomes today.
            order["eshoporderdate"] = order["date"];   // 订单日期
            order["date"] = DateTime.Today;

            order["btypeid"] = bTypeInfo["shopbtypeid"];
            order["bfullname"] = bTypeInfo["shopbfullname"];
            order["eshopid"] = shopInfo["id"];            
            order["postno"] = AppUtils.GetLoginUserId();                                            // 操作人
            order["todate"] = DateTime.Today;                                                       // 交货日期
            order["dlytype"] = 1;
            order["draft"] = true;
            order["summary"] = "";
            order["comment"] = "";

            // Example: "快递" maps to 2 and gives deliverytype 0, while "虚拟物品" maps to 4 and gives
            // deliverytype 1.
            int type = GetShippingType(order["freighttype"].ToString());
            order["freighttype"] = type;
            order["createtype"] = 1; // value=1表示“订单管理系统生成销售单”
            if (type == 4) order["deliverytype"] = 1;
            else order["deliverytype"] = 0;
            order["atypetotal"] = 0;
            // Empty tradetype text becomes 0 and any other text becomes 1.
            if (order["tradetype"].ToString().Equals("")) order["tradetype"] = 0;
            else order["tradetype"] = 1;
            #endregion

            #region 明细
            foreach (IHashObject dtl in (IList)order["details"])
            {
                // Any line whose order number already has a sale bill aborts the whole bill, and
                // the transaction rolls back.
                if (existBills.ContainsKey(dtl.FetchValue<string>("eshoporderno")))
                {
                    throw new Exception("订单已生成过销售单");
                }

                // Example: assqty 3 with unitrate 12 gives qty 36. A missing unitrate counts as 1,
                // so qty is assqty rounded, and a missing unit becomes 1.
                decimal unitrate = dtl.GetValue<decimal>("unitrate", 1);
                decimal unitqty = dtl.GetValue<decimal>("assqty");
                dtl["unit"] = dtl.GetValue<int>("unit", 1);
                dtl["unitrate"] = unitrate;
                dtl["qty"] = AppUtils.Round(unitqty * unitrate);
                           
                //折前含税单价
                dtl["assdpprice"] = dtl["assdpprice"];
                //折前单价
                dtl["dpprice"] = dtl["assdpprice"];
                // Every price field, before and after discount, with and without tax, is set to
                // assdpprice, with discount 1 and zero tax. As a result the dp, tp and line totals
                // all equal the incoming total.
                dtl["dptotal"] = dtl["total"];

                dtl["discount"] = 1;            
                
                //折扣后含税单价
                dtl["asstpprice"] = dtl["assdpprice"];
                //折扣后单价
                dtl["tpprice"] = dtl["assdpprice"];
                dtl["tptotal"] = dtl["total"];

                //税率0
                dtl["tax"] = 0;
                //税额0
                dtl["taxtotal"] = 0;
                //含税单价
                dtl["assprice"] = dtl["assdpprice"];
                //单价
                dtl["price"] = dtl["assdpprice"];
                //金额
                dtl["total"] = dtl["total"];  
               
                // eshoporderno and pstatus are rewritten through FetchValue, pstatus as a bool.
                dtl["eshoporderno"] = dtl.FetchValue<string>("eshoporderno");
                dtl["pstatus"] = dtl.FetchValue<bool>("pstatus");
                dtl["createtype"] = 1; // value=1表示“订单管理系统生成销售单”

            }
            #endregion

            // The {0} slot takes the buyer account, and the @pfullname and @efullname tokens stay
            // in the text for AutoCreateSummary_PTypeBill.
            string summary4Ptype = string.Format("销售【@pfullname】等给【{0}】:@efullname", customerShopAccount);
            Narnia.Bill.BillUtils.AutoCreateSummary_PTypeBill(order, summary4Ptype);

        }

        /// <summary>
        /// An employee is required only when the MustInputEType config is on. A non-zero employee
        /// is checked as usable, and when deptid is 0 the department id and name are filled from
        /// that employee's department, if one is found.
        /// </summary>
        private void CheckEmployeeAndFillDeptData(IHashObject order)
        {                     
            ulong etypeid = order.GetValue<ulong>("etypeid");
            if (AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType))
            {
                if (etypeid == 0) throw new Exception("请录入经手人！");
            }

            if (etypeid != 0)
            {
                 Narnia.Common.BaseInfoChecker checker = new Narnia.Common.BaseInfoChecker(dbHelper);
                 checker.CheckETypeCanUsed(etypeid, "");

                 if (order.GetValue<ulong>("deptid") == 0)
                 {
                     IHashObject depart = GetEmployeeDeptInfo(etypeid, dbHelper);
                     if (depart != null)
                     {
                         order["deptid"] = depart["id"];
                         order["dfullname"] = depart["fullname"];
                     }
                 }
            }                       
        }

        private IHashObject GetEmployeeDeptInfo(ulong etypeid, DbHelper dbHelper)
        {            
            // The employee and department must belong to the current profile.
            string selectSql = @"select d.id,d.fullname from department d 
                    left join employee e on d.id = e.deptid where 
                    d.profileid = e.profileid and d.profileid = @profileid 
                    and e.id = @etypeid";

            dbHelper.AddParameter("@etypeid", etypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectFirstRow(selectSql);
        }

        private IHashObject GetEShopInfo(DbHelper dbHelper)
        {           
            dbHelper.AddParameter("@shopAccount", AppUtils.CurrentEShopApi.VisitorNick);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Only non-deleted shops with shopType 0 that match VisitorNick in the current profile
            // qualify, and none found is an error.
            IHashObject shopInfo = dbHelper.SelectFirstRow(@"select es.*,b.fullname as shopbfullname,k.fullname as shopkfullname 
                  from eshop es
                  left join btype b on es.shopbtypeid=b.id
                  left join stock k on es.shopktypeid=k.id
                  where es.shopAccount=@shopAccount and es.profileid=@profileid and es.shopType= 0 and es.deleted=0");
            AppUtils.CheckError(shopInfo == null, "找不到网店相关数据");
            return shopInfo;
        }

        private IHashObject GetBTypeInfo(string name, IHashObject defaultBType)
        {          
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@name", name);
            // Needs an exact fullname match on a non-deleted btype whose sonnum is 0.
            IHashObject bTypeInfo = dbHelper.SelectFirstRow(@"select id as shopbtypeid,fullname as shopbfullname from btype where profileid=@profileid and 
                  fullname=@name and deleted=0 and sonnum=0");
            if (bTypeInfo == null) return defaultBType;
            else return bTypeInfo;
        }

        private int GetShippingType(string type)
        {
            // Text that matches no case falls through to 0, the same value as the first case.
            switch (type)
            {
                case "卖家承担运费": return 0;
                case "平邮": return 1;
                case "快递": return 2;
                case "EMS": return 3;
                case "虚拟物品": return 4;          
            }
            return 0;
        }

        private void RemoveSameOrderFromCache(IHashObjectList caches, IHashObject order)
        {
            // Order numbers are compared as strings, and only the first matching row is removed.
            string eshoporderno = order.FetchValue<string>("eshoporderno");
            for (int i = 0; i < caches.Count; i++)
            {
                if (caches[i].FetchValue<string>("eshoporderno") == eshoporderno)
                {
                    caches.RemoveAt(i);
                    break;
                }
            }
        }

        // 保存买家信息到系统
        private void SaveBuyer(IHashObject buyerInfo, DbHelper DbHelper)
        {
            // Upsert keyed by account and profile: a select 1 checks whether the buyer exists,
            // then the record is inserted or updated. The values are taken from the order's
            // customer* and buyer fields.
            DbHelper.AddParameter("@account", buyerInfo["customershopaccount"]);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject buyerItem = DbHelper.SelectFirstRow(@"select 1 from buyer where account = @account and profileid = @profileid");

            IHashObject addItem = new HashObject();
            // prop names the columns to insert, and each is read from addItem by that name.
            string[] prop = { "account", "contactor", "phone", "email", "province", "city", "district",
                                "address", "buypower", "pricesense", "communicatelevel","isblack","profileid", "comment"};
            addItem["account"] = buyerInfo["customershopaccount"];
            addItem["contactor"] = buyerInfo["customerreceiver"];
            addItem["phone"] = buyerInfo["customerphone"];
            addItem["email"] = buyerInfo["customeremail"];
            addItem["province"] = buyerInfo["customerprovince"];
            addItem["city"] = buyerInfo["customercity"];
            addItem["district"] = buyerInfo["customerdistrict"];
            addItem["address"] = buyerInfo["customeraddress"];
            addItem["buypower"] = buyerInfo["buypower"];
            addItem["pricesense"] = buyerInfo["pricesense"];
            addItem["communicatelevel"] = buyerInfo["communicatelevel"];
            addItem["isblack"] = buyerInfo["isblack"];
            addItem["comment"] = buyerInfo["buyercomment"];
            addItem["profileid"] = AppUtils.GetProfileId();

            if (buyerItem == null)
                DbHelper.Insert("buyer", prop, addItem);
            else
            {
                // The update sets every column except account and profileid, which serve as the
                // key.
                string sql = @"update buyer set contactor = @contactor,phone = @phone,email=@email,province=@province,city=@city,district=@district,address=@address,
                              buypower = @buypower,pricesense=@pricesense,communicatelevel=@communicatelevel,isblack=@isblack,
                              comment=@comment where account = @account and profileid = @profileid";

                DbHelper.AddParameter("contactor", addItem["contactor"]);
                DbHelper.AddParameter("phone", addItem["phone"]);
                DbHelper.AddParameter("email", addItem["email"]);
                DbHelper.AddParameter("province", addItem["province"]);
                DbHelper.AddParameter("city", addItem["city"]);
                DbHelper.AddParameter("district", addItem["district"]);
                DbHelper.AddParameter("address", addItem["address"]);
                DbHelper.AddParameter("buypower", addItem["buypower"]);
                DbHelper.AddParameter("pricesense", addItem["pricesense"]);
                DbHelper.AddParameter("communicatelevel", addItem["communicatelevel"]);
                DbHelper.AddParameter("isblack", addItem["isblack"]);
                DbHelper.AddParameter("comment", addItem["comment"]);
                DbHelper.AddParameter("account", addItem["account"]);
                DbHelper.AddParameter("profileid", addItem["profileid"]);
                DbHelper.ExecuteNonQuerySQL(sql);
            }

        }
    }
}

/*
 * Merges web shop orders on the sale desktop and validates a selection before merging.
 * AutoUniteOrder removes the checked rows (or all rows) from the grid list and refuses to go on if
 * a paid order already has a sale bill. It then groups the rows by a key built in UniteOrder and
 * inserts the merged rows at the top of the list. When it refuses, RestoreDataSource puts back
 * clones taken before removal, so the grid list is rebuilt. CheckMergeOrder enforces one buyer
 * account, one trade type and no existing sale bill, and collects one sample row per distinct
 * freight type and per distinct address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Bill;
using Acme.Office.NExcel;

namespace Narnia.EShop
{
    /// <summary>
    /// 网店销售订单台合并分离辅助类
    /// </summary>
    public class SaleDesktopUniteHelper
    {
        /// <summary>
        /// Only shared state; used to look up order numbers that already have sale bills.
        /// </summary>
        private DbHelper dbHelper;

        /// <summary>
        /// The caller owns dbHelper; this class only reads through it.
        /// </summary>
        public SaleDesktopUniteHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 自动合单
        /// </summary>
        /// <param name="dataSource"></param>
        public void AutoUniteOrder(IHashObjectList dataSource, bool checkAll,string shippingtype,string customerAddress)
        {
            // Receives the rows removed for merging, in reverse grid order.
            IHashObjectList checkedData = new HashObjectList();//合单数据
            // Clones of the removed rows, kept so a refused merge can rebuild the grid list.
            IHashObjectList aimdata = new HashObjectList();//记录dataSource的拷贝数据
            // Walks backwards so RemoveAt never shifts an index that has not been visited yet.
            for (int index = dataSource.Count - 1; index >= 0; index--)
            {
                // The checked flag is unboxed even when checkAll is true, so every row needs a
                // bool there.
                if ((bool)dataSource[index]["checked"] || checkAll)
                {
                    checkedData.Add(dataSource[index]);
                    aimdata.Add(dataSource[index].Clone());
                    dataSource.RemoveAt(index);
                }
            }
            // Keyed by eshoporderno for orders that already produced sale bills.
            HashObject billexistsOrder = EShopUtils.GetExistsSaleBills(dbHelper);//找出单据已已生成的订单
            foreach (IHashObject item in checkedData)
            {
                HashObject obj = (HashObject)item;
                // Only rows in the state "买家已付款" are tested against existing sale bills; other
                // states pass.
                if ((string)obj["state"] == "买家已付款")
                {
                    if (billexistsOrder.ContainsKey(obj["eshoporderno"].ToString()))
                    {
                        // Example: rows A, B, C all checked give aimdata C', B', A'; inserting
                        // each at 0 yields A', B', C' at the top, restoring the original order.
                        this.RestoreDataSource(dataSource, aimdata);
                        throw new Exception("部份订单已生成过销售订单，不能进行合并");
                    }
                }
            }
            // Groups the removed rows; shippingtype and customerAddress choose which fields form
            // the grouping key.
            IHashObjectList modifiedDates =  UniteOrder(checkedData,checkAll,shippingtype,customerAddress);
            // A manual merge must collapse to exactly one group; two buyers give two groups and an
            // empty selection gives zero, and both are restored and refused. With checkAll, any
            // count is accepted.
            if (modifiedDates.Count != 1 && !checkAll)
            {
                this.RestoreDataSource(dataSource, aimdata);
                throw new Exception("合单操作只能合并同一买家,相同收货地址的单据!");
            }
            // Each merged row goes to index 0, so later groups end up above earlier ones.
            foreach (IHashObject item in modifiedDates)
            {
                HashObject obj = (HashObject)item;
                dataSource.Insert(0, obj);
            }
        }
        /// <summary>
        /// 检查合单时用得着数据的合法性
        /// </summary>
        /// <param name="dataSource"></param>
        /// <returns></returns>
        public MergeOrderData CheckMergeOrder(IList dataSource)
        {
            // Validates a selection for merging and returns the distinct freight types and
            // addresses among the rows; it throws on the first rule a row breaks.
            MergeOrderData returnValue = new MergeOrderData();
            HashObject freightTypeHash = new HashObject();//  物流方式
            HashObject customerAddressHash = new HashObject();//客户收货信息
            HashObject shopHash = new HashObject();//客户网店
            HashObject tradeTypeHash = new HashObject();
            returnValue.shippingAddressList = new HashObjectList();
            returnValue.shippingTypeList = new HashObjectList();
            // Keyed by eshoporderno; any selected order found here blocks the merge.
            HashObject billexistsOrder = EShopUtils.GetExistsSaleBills(dbHelper);//找出单据已生成的订单

            // An empty selection is reported through CheckError before any row is read.
            AppUtils.CheckError(dataSource.Count == 0, "必须选择要合并的单据！");
            // Rows must be Dictionary<string, object>, and they are later cast to HashObject when
            // added to the result lists.
            foreach (Dictionary<string, object> item in dataSource)
            {
                string shopName = item["customershopaccount"].ToString();
                // The first account is remembered, and any later row with a different account
                // throws.
                if (!shopHash.ContainsKey(shopName))
                {
                    if (shopHash.Count != 0)
                        throw new Exception("合单操作只能合并同一买家!");
                    shopHash.Add(shopName,shopName);
                }
                string eshoporderno = item["eshoporderno"].ToString();
                if (billexistsOrder.ContainsKey(eshoporderno))
                    throw new Exception("部份订单已生成过销售单，不能进行合并");
                // Trade type follows the same first-seen rule as the buyer account.
                if (!tradeTypeHash.ContainsKey(item["tradetype"].ToString()))//支付方式
                {
                    AppUtils.CheckError(tradeTypeHash.Count !=0 , "支付方式不同的订单不能进行合并！");
                    tradeTypeHash.Add(item["tradetype"].ToString(),null);
                }
                string freighttype = item["freighttype"].ToString();
                // Keeps the first row seen for each freight type as that type's sample.
                if (!freightTypeHash.ContainsKey(freighttype))//物流方式
                {
                    freightTypeHash.Add(freighttype, item);
                    returnValue.shippingTypeList.Add((HashObject)item);
                }
                   
                // The address key joins the location and contact fields and upper-cases them, so
                // values that differ only in letter case count as one address.
                string address = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}", (string)item["customerprovince"], (string)item["customercity"],
                   (string)item["customerdistrict"], (string)item["customeraddress"], (string)item["customerreceiver"],(string)item["customerphone"],(string)item["customermobile"],(string)item["customerzipcode"]).ToUpper();
                if(!customerAddressHash.ContainsKey(address))
                {
                    customerAddressHash.Add(address, null);
                    returnValue.shippingAddressList.Add((HashObject)item);
                }
                // Runs after each row against the freight types gathered so far, pruning special
                // types from the list once another type is present.
                GetShippingType(freightTypeHash, returnValue.shippingTypeList,dataSource);
            }
            return returnValue;
        }
        /// <summary>
        /// 通过物流方式和交易id查收货人信息
        /// </summary>
        /// <param name="shippingType"></param>
        /// <param name="eshopOrderNo"></param>
        /// <returns></returns>
        HashObject GetPartMergeShippingInfo(IHashObjectList data, string shippingType, string eshopOrderNo)
        {
            HashObject returnValue = new HashObject();
            if (eshopOrderNo == "") return returnValue;
            foreach (HashObject obj in data)
            {
                if (obj["eshoporderno"].ToString() == eshopOrderNo)
                {
                    returnValue["customerprovince"] = obj["customerprovince"];
                    returnValue["customercity"] = obj["customercity"];
                    returnValue["customerdistrict"] = obj["customerdistrict"];
                    returnValue["customeraddress"] = obj["customeraddress"];
                    returnValue["customerreceiver"] = obj["customerreceiver"];
                    returnValue["customerphone"] = obj["customerphone"];
                    returnValue["customermobile"] = obj["customermobile"];
                    returnValue["customerzipcode"] = obj["customerzipcode"];
                    returnValue["customeremail"] = obj["customeremail"];
                    returnValue["buyercomment"] = obj["buyercomment"];
                    returnValue["buypower"] = obj["buypower"];
                    returnValue["pricesense"] = obj["pricesense"];
                    returnValue["communicatelevel"] = obj["communicatelevel"];
                    returnValue["isblack"] = obj["isblack"];
                    // The freight type comes from the argument, not from the matched row.
                    returnValue["freighttype"] = shippingType;
                    return returnValue;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// 合单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        IHashObjectList UniteOrder(IHashObjectList data, bool checkall, string shippingType, string shippingAddress)
        {
            IHashObjectList returnValue = new HashObjectList();
            //合并订单需要以合并的订单都放在定单信息里
            HashObject saveBill = new HashObject();
            //          保单key对应的价写值:物流方式，交易方式,客户账号，已付细节等任何二个不同的字段串组成的容一致的才能合在一起
            //          value:合单了的订单信息HashObject
            string key = string.Empty;
            decimal total = decimal.Zero;//总价
            decimal customerfreightfee = decimal.Zero;
            IHashObject selectShippingInfo =  GetPartMergeShippingInfo(data, shippingType, shippingAddress);
            foreach (HashObject item in data)
            {
                HashObject new_item = new HashObject();
                List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
                total = decimal.Zero;
                // With neither choice made, account, address, contacts, state, freight type, trade
                // type and zip code must all match. With only an address chosen, address fields
                // drop out. With only a freight type chosen, freight type drops out. With both
                // chosen, only account, state and trade type remain.
                if(string.IsNullOrEmpty(shippingType) && string.IsNullOrEmpty(shippingAddress))
                    key = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}", (string)item["customershopaccount"], (string)item["customerprovince"], (string)item["customercity"],
                   (string)item["customerdistrict"], (string)item["customeraddress"], (string)item["customerreceiver"],(string)item["customerphone"],(string)item["state"],
                    (string)item["customermobile"],(string)item["freighttype"],(string)item["tradetype"],(string)item["customerzipcode"]).ToUpper();//key值所有不合并的字段
                else if (string.IsNullOrEmpty(shippingType) && !string.IsNullOrEmpty(shippingAddress))
                    key = string.Format("{0}{1}{2}{3}", item["customershopaccount"],item["state"],item["freighttype"], item["tradetype"]);
                else if(string.IsNullOrEmpty(shippingAddress) && !string.IsNullOrEmpty(shippingType))
                    key = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}", (string)item["customershopaccount"], (string)item["customerprovince"], (string)item["customercity"],
                  (string)item["customerdistrict"], (string)item["customeraddress"], (string)item["customerreceiver"], (string)item["customerphone"], (string)item["state"],
                   (string)item["customermobile"],  (string)item["tradetype"], (string)item["customerzipcode"]).ToUpper();//key值所有不合并的字段
                else
                    key = string.Format("{0}{1}{2}", (string)item["customershopaccount"], (string)item["state"], (string)item["tradetype"]);
                // Values of the current row only; they are added into the group below or become
                // the new group's starting values.
                total = Convert.ToDecimal(item["total"]);
                customerfreightfee = Convert.ToDecimal(item["customerfreightfee"]);
  
                // Copies the detail references into a fresh list; the detail objects themselves
                // are shared with the input row.
                foreach (Dictionary<string, object> detailItem in (IList)item["details"])
                {
                    details.Add(detailItem);
                }

                // A later row with the same key joins the group created by the first such row.
                if (saveBill.ContainsKey(key))
                {
                    HashObject modifiedHashObject = (HashObject)(saveBill[key]);
                    modifiedHashObject["modified"] = true;
                    //全部合到同一单中
                    foreach (Dictionary<string, object> detailItem in details)
                    {
                        HashObject hashObject = (HashObject)detailItem;
                        ((IList)modifiedHashObject["details"]).Add(hashObject);
                        // qty counts only details that carry a non-empty eshoporderno.
                        if (hashObject.ContainsKey("eshoporderno") && hashObject["eshoporderno"].ToString() != "")
                            modifiedHashObject["qty"] = Convert.ToInt32(modifiedHashObject["qty"]) + 1;
                    }
                    // The group's total was stored as decimal when the group was created, so the
                    // unbox succeeds.
                    modifiedHashObject["total"] = total + (decimal)modifiedHashObject["total"];
                    modifiedHashObject["customerfreightfee"] = customerfreightfee + AppUtils.FetchValue<decimal>(modifiedHashObject,"customerfreightfee");
                    // The merged row keeps the latest date; for example, dates of the 1st and the
                    // 3rd leave the 3rd.
                    if (DateTime.Parse(modifiedHashObject["date"].ToString()) < DateTime.Parse(item["date"].ToString()))
                        modifiedHashObject["date"] = item["date"];
                }
                else
                {
                    // Rows from a manual merge come back checked; rows from a merge-all come back
                    // unchecked.
                    new_item["checked"] = !checkall;
                    //物流方式
                    new_item["freighttype"] = shippingType == ""?item["freighttype"]:shippingType;
                    new_item["total"] = total;//总价
                    new_item["customershopaccount"] = item["customershopaccount"];//客户网店账号
                    new_item["customerpayaccount"] = item["customerpayaccount"];//客户支付宝
                    // When an address order is chosen, the receiver and contact fields come from
                    // that order instead of this row.
                    new_item["customerreceiver"] = (shippingAddress == "")?item["customerreceiver"]:selectShippingInfo["customerreceiver"];
                    new_item["customerprovince"] = (shippingAddress == "") ? item["customerprovince"] : selectShippingInfo["customerprovince"];
                    new_item["customercity"] = (shippingAddress == "") ? item["customercity"] : selectShippingInfo["customercity"];
                    new_item["customerdistrict"] = (shippingAddress == "") ? item["customerdistrict"] : selectShippingInfo["customerdistrict"];
                    // Built from the values chosen above, so it follows the selected address when
                    // there is one.
                    new_item["customerarea"] = new_item["customerprovince"].ToString() + new_item["customercity"].ToString() + new_item["customerdistrict"].ToString();
                    new_item["customeraddress"] = (shippingAddress == "") ? item["customeraddress"] : selectShippingInfo["customeraddress"];
                    new_item["customerphone"] = (shippingAddress == "") ? item["customerphone"] : selectShippingInfo["customerphone"];
                    new_item["customermobile"] = (shippingAddress == "") ? item["customermobile"] : selectShippingInfo["customermobile"];
                    new_item["customeremail"] = (shippingAddress == "") ? item["customeremail"] : selectShippingInfo["customeremail"];
                    new_item["customerfreightfee"] = item["customerfreightfee"];
                    new_item["date"] = item["date"];//时间
                    new_item["state"] = item["state"];//付款情况
                    // Starts at 0 and counts this row's details that have an order number; merges
                    // in the branch above keep adding to it.
                    new_item["qty"] = 0;//品种数
                    foreach (Dictionary<string, object> detailItem in details)
                    {
                        HashObject hashObject = (HashObject)detailItem;
                        if (hashObject.ContainsKey("eshoporderno") && hashObject["eshoporderno"].ToString() != "")
                            new_item["qty"] = Convert.ToInt32(new_item["qty"]) + 1;
                    }
                    new_item["eshoporderno"] = item["eshoporderno"];//交易号
                    // This list is the one later rows with the same key append to.
                    new_item["details"] = details; //明细记录
                    new_item["modified"] = false;//是否修改数据
                    new_item["eshopname"] = item["eshopname"]; //网店名
                    new_item["tradetype"] = item["tradetype"];//支付类型
                    new_item["customerzipcode"] = (shippingAddress == "") ? item["customerzipcode"] : selectShippingInfo["customerzipcode"];//邮编
                    new_item["buypower"] = (shippingAddress == "") ? item["buypower"] : selectShippingInfo["buypower"] ;
                    new_item["pricesense"] = (shippingAddress == "") ? item["pricesense"]:selectShippingInfo["pricesense"];
                    new_item["communicatelevel"] = (shippingAddress == "") ? item["communicatelevel"]:selectShippingInfo["communicatelevel"];
                    new_item["isblack"] = (shippingAddress == "") ? item["isblack"]:selectShippingInfo["isblack"];
                    new_item["buyercomment"] = (shippingAddress == "") ? item["buyercomment"] : selectShippingInfo["buyercomment"];
                    returnValue.Add(new_item);
                    // Registering the row under its key lets later matching rows find it, while
                    // returnValue keeps the first-seen order.
                    saveBill.Add(key, new_item);
                }
            }
            return returnValue;
        }
        /// <summary>
        /// 合单后再恢复原有的dataSource数据
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="aimdata"></param>
        void RestoreDataSource(IHashObjectList dataSource, IHashObjectList aimdata)
        {
            // Clones go back to the top of the list; see the order example in AutoUniteOrder.
            foreach (HashObject item in aimdata)
            {
                dataSource.Insert(0, item);
            }
        }
        /// <summary>
        /// When the freight types include "卖家承担运费" or "虚拟物品" together with some other type, that
        /// type's sample row is removed from the list. Example: types {卖家承担运费, EMS} leave only EMS.
        /// If both of these types are present, neither is removed.
        /// </summary>
        void GetShippingType(HashObject obj, IHashObjectList list,IList datasource)
        {
            if (obj.ContainsKey("卖家承担运费") && !obj.ContainsKey("虚拟物品") && obj.Count > 1)
                list.Remove((IHashObject)obj["卖家承担运费"]);
            if (obj.ContainsKey("虚拟物品") && !obj.ContainsKey("卖家承担运费") && obj.Count > 1)
                list.Remove((IHashObject)obj["虚拟物品"]);
        }
    }
}

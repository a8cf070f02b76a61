/*
 * Turns downloaded web-shop orders, held as hash objects, into local bills. CreateSalseOrder saves
 * one sales order per order, and CreateGatheringBill saves receipt bills that GatheringUnion
 * builds by grouping orders per customer. Both look up the shop row for the current API visitor
 * nick and skip any order whose tid is already on file. Rejected orders come back with a msg field
 * rather than stopping the batch. Each order or bill is saved in its own transaction on the
 * caller's DbHelper, so one failure leaves the others committed. AutoUniteOrder and
 * CheckShippingType work in place on a UI data source, merging checked orders with the same buyer,
 * address, state and freight type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Carpa.Extension;
using Narnia.Bill;
using Narnia;
using Carpa.Web.Extensions;
using Narnia.Store;
using System.Data;

namespace Narnia.EShop
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls; every method works through
    /// the DbHelper it is given or creates.
    /// </summary>
    public class DownLoadTaoBaoOrderHelper
    {
        public DownLoadTaoBaoOrderHelper()
        {
        }

        /// <summary>
        /// 创建销售订单
        /// </summary>
        /// <param name="data"></param>
        /// <param name="etypeId"></param>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public IHashObjectList CreateSalseOrder(IHashObjectList data, string etypeId, DbHelper dbHelper)
        {
            // Returns only the orders that were not saved, each a clone carrying a msg field; an
            // empty list means every order was saved. Errors in the setup steps before the loop,
            // such as no matching shop row, are rethrown as a new Exception with the same message.
            try
            {
                IHashObjectList errorLst = new HashObjectList();
                IHashObject eshop = GetEShopInfo(dbHelper);
                IHashObject ptypeInfo = new HashObject();
                // The set of existing eshoporderno values is read once, before the loop, and is
                // not updated as orders in this batch are saved.
                HashObject exist = getExistOrderTable(dbHelper);
                bool flag = false;
                foreach (IHashObject order in data)
                {
                    // A transaction is opened per order, and every exit path below ends it exactly
                    // once: rollback on a duplicate or on any failure, commit after a successful
                    // Save.
                    dbHelper.BeginTransaction();
                    // Header fields are written to a clone, so the caller's order keeps its own
                    // keys and the returned error entries carry the mapped fields.
                    IHashObject orderObj = order.Clone();
                    if (exist.ContainsKey(AppUtils.FetchValue<string>(orderObj, "tid")))
                    {
                        dbHelper.RollbackTransaction();
                        orderObj["msg"] = "订单已生成过销售订单";
                        errorLst.Add(orderObj);
                        continue;
                    }
                    IHashObject btypeInfo = null;
                    try
                    {
                        orderObj["date"] = orderObj["datetime"];
                        // If no btype has the buyer's name as fullname, the shop's default
                        // customer (shopbtypeid) is used instead.
                        btypeInfo = getBtypeId(dbHelper, (string)orderObj["buyer"], eshop["shopbtypeid"].ToString());
                        orderObj["btypeid"] = btypeInfo["id"].ToString();
                        orderObj["ktypeid"] = eshop["shopktypeid"];
                        orderObj["eshopid"] = eshop["id"];
                        orderObj["etypeid"] = etypeId;
                        orderObj["todate"] = DateTime.Today;
                        orderObj["dlytype"] = 1;
                        orderObj["draft"] = false;
                        orderObj["summary"] = "";
                        orderObj["comment"] = "";
                        orderObj["eshoporderno"] = orderObj["tid"];
                        orderObj["customeraddress"] = orderObj["address"];
                        orderObj["customershopaccount"] = orderObj["buyer"];
                        // The freight type text is replaced by its number from GetShippingType;
                        // text that does not match a listed case maps to 0.
                        orderObj["freighttype"] = GetShippingType(orderObj["freighttype"].ToString());
                        orderObj["isover"] = false;
                        orderObj["createtype"] = 1;
                    }
                    catch (Exception ex)
                    {
                        dbHelper.RollbackTransaction();
                        orderObj["msg"] = ex.Message;
                        errorLst.Add(orderObj);
                        continue;
                    }
                    // flag is reset for each order and marks a detail lookup failure, so the outer
                    // loop can skip Save after the inner loop has already rolled back.
                    flag = false;
                    // Each detail is a Dictionary, and the sales-order fields are added to it in
                    // place: qty and toqty come from num, the prices from price and total, and
                    // discount is fixed at 1.
                    foreach (Dictionary<string, object> item in orderObj["details"] as IList)
                    {
                        try
                        {
                            // Throws when the product can be found neither by name nor by
                            // outer_id; the whole order is then rolled back and reported.
                            ptypeInfo = GetPtypeInfo(dbHelper, (string)item["name"], (string)item["outer_id"]);
                            item["ptypecode"] = ptypeInfo["usercode"];
                            item["pfullname"] = ptypeInfo["fullname"];
                            item["ptypeid"] = ptypeInfo["id"];
                            item["ptypeunit"] = ptypeInfo["unit1"];
                            item["qty"] = item["num"];
                            item["dpprice"] = item["price"];
                            item["dptotal"] = item["total"];
                            item["discount"] = 1;
                            item["toqty"] = item["num"];
                            item["eshoporderno"] = item["oid"];
                            item["pstatus"] = 0;
                            item["comment"] = item["buyer_memo"];
                            item["createtype"] = 1;
                            item["propdetails"] = new HashObjectList();
                        }
                        catch (Exception ex)
                        {
                            dbHelper.RollbackTransaction();
                            orderObj["msg"] = ex.Message;
                            errorLst.Add(orderObj);
                            flag = true;
                            break;
                        }
                    }
                    if (flag) continue;
                    try
                    {
                        // Save is given the enriched clone; only if it returns without throwing is
                        // the order's transaction committed.
                        new SaleOrderBillHelper(dbHelper).Save(orderObj, false);
                        dbHelper.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        dbHelper.RollbackTransaction();
                        orderObj["msg"] = ex.Message;
                        errorLst.Add(orderObj);
                    }
                }
                return errorLst;
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is kept in the rethrown one.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 创建网店收款单(只针对当前订单数据)
        /// </summary>
        /// <param name="data"></param>
        /// <param name="etypeId"></param>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public IHashObjectList CreateGatheringBill(IHashObjectList data, string etypeId, DbHelper dbHelper)
        {
            // billTLst[0] holds the merged receipt bills to save, and billTLst[1] already holds
            // orders skipped for an existing receipt; save failures are added to the second list.
            IHashObjectList[] billTLst = null;
            try
            {
                GatheringBill_AccountBillHelper DlyAHelper = new GatheringBill_AccountBillHelper(dbHelper);
                billTLst = GatheringUnion(data, etypeId, dbHelper);
                // Each bill covers every order of one customer in the batch, so a failure rolls
                // back that customer's whole receipt.
                foreach (IHashObject bill in billTLst[0])
                {
                    dbHelper.BeginTransaction();
                    try
                    {
                        DlyAHelper.Save((HashObject)bill);
                        dbHelper.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        dbHelper.RollbackTransaction();
                        bill["msg"] = ex.Message;
                        billTLst[1].Add(bill);
                    }
                }
                // An empty list means every bill was saved and no order was skipped.
                return billTLst[1];
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 创建网店收款单(相同客户合并，但不包括相同客户下订单内容完全相同的)返回包括对应成功订单的生成的收款单对象数组
        /// </summary>
        /// <param name="data"></param>
        /// <param name="etypeId"></param>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public IHashObjectList[] GatheringUnion(IHashObjectList data, string etypeId, DbHelper dbHelper)
        {
            // Slot 0 gets one receipt bill per btypeid, and slot 1 gets orders whose tid already
            // appears on a receipt.
            IHashObjectList[] returnLst = new HashObjectList[2];
            // tmpObj maps a btypeid to the first bill built for it, so later orders of the same
            // customer are folded into that bill.
            HashObject tmpObj = new HashObject();
            IHashObject eshop = GetEShopInfo(dbHelper);
            IHashObject atypeInfo = getAtypeId(dbHelper, eshop["shopatypeid"].ToString());
            // Existing receipts are found by eshoporderno among dlya rows with vchtype 4, the same
            // vchtype given to new bills below, so a saved bill is seen as existing on the next
            // run.
            HashObject exist = getExistGatheringTable(dbHelper);
            returnLst[0] = new HashObjectList();
            returnLst[1] = new HashObjectList();
            foreach (IHashObject order in data)
            {
                HashObject bill = (HashObject)order.Clone();
                HashObjectList details = new HashObjectList();
                if (exist.ContainsKey(AppUtils.FetchValue<string>(bill, "tid")))
                {
                    bill["msg"] = "订单已生成过收款单";
                    returnLst[1].Add(bill);
                    continue;
                }
                // The receipt date is always today, not the order's datetime as in
                // CreateSalseOrder, and the bill is saved as a draft.
                bill["date"] = DateTime.Today;
                bill["vchtype"] = 4;
                IHashObject btypeobj = getBtypeId(dbHelper, (string)bill["buyer"], eshop["shopbtypeid"].ToString());
                bill["btypeid"] = btypeobj["id"].ToString();
                bill["bfullname"] = btypeobj["fullname"];
                // An etypeId of "0" leaves efullname empty without querying; any other id is
                // looked up by getEtype.
                bill["efullname"] = etypeId == "0" ? "" : getEtype(dbHelper, etypeId);
                bill["eshopid"] = eshop["id"];
                bill["etypeid"] = etypeId;
                bill["dlytype"] = 1;
                bill["draft"] = true;
                bill["summary"] = "";
                bill["comment"] = "";
                bill["createtype"] = 1;
                // Each order detail yields a receipt entry for its goods total, and the order's
                // freight yields one entry with usedtype 2.
                bill["total"] = AppUtils.FetchValue<decimal>(bill, "customerfreightfee") + AppUtils.FetchValue<decimal>(bill, "total");
                // The freight entry is added only on the first detail, so an order with no details
                // contributes goods total to the header but no entries at all.
                bool postageAdded = false;
                foreach (HashObject subdetail in (IList)bill["details"])
                {
                    // Each goods entry is cloned from its detail, so it keeps the detail's own
                    // keys and gets the shop's atype fields on top.
                    HashObject atypedetail = (HashObject)subdetail.Clone();
                    atypedetail["atypetypeid"] = atypeInfo["typeid"].ToString();
                    atypedetail["fullname"] = atypeInfo["fullname"].ToString();
                    atypedetail["atypeid"] = eshop["shopatypeid"];
                    // The comment text combines buyer, product name and the detail's total as
                    // text.
                    atypedetail["comment"] = string.Format("{0}购买:{1},金额:{2}", bill["buyer"], subdetail["name"], AppUtils.FetchValue<string>(subdetail, "total"));
                    atypedetail["total"] = AppUtils.FetchValue<decimal>(subdetail, "total");
                    atypedetail["eshoporderno"] = subdetail["oid"];
                    details.Add(atypedetail);
                    // The freight entry is also a clone of the detail, so it takes that first
                    // detail's oid and other fields.
                    HashObject postageEntry = (HashObject)subdetail.Clone();
                    postageEntry["atypetypeid"] = atypeInfo["typeid"].ToString();
                    postageEntry["fullname"] = atypeInfo["fullname"].ToString();
                    postageEntry["usedtype"] = 2;
                    postageEntry["atypeid"] = eshop["shopatypeid"];
                    postageEntry["comment"] = string.Format("运费{0}", AppUtils.FetchValue<decimal>(bill, "customerfreightfee").ToString());
                    postageEntry["total"] = AppUtils.FetchValue<decimal>(bill, "customerfreightfee");
                    postageEntry["eshoporderno"] = subdetail["oid"];
                    if (!postageAdded)
                    {
                        details.Add(postageEntry);
                        postageAdded = true;
                    }
                }
                // Example: two orders from one buyer, goods 100 with freight 10, then goods 50
                // with no freight; the first bill gets total 110, the second adds its entries and
                // brings it to 160.
                if (tmpObj.ContainsKey((bill["btypeid"] as string)))
                {
                    HashObject rightitem = tmpObj[bill["btypeid"] as string] as HashObject;
                    (rightitem["details"] as HashObjectList).AddRange(details);
                    // Only details and total are merged; the header fields, including tid, stay
                    // those of the first order for this customer.
                    rightitem["total"] = Convert.ToDecimal(rightitem["total"]) + Convert.ToDecimal(bill["total"]);
                }
                else
                {
                    // The bill's own details list replaces the order's detail list here, so the
                    // stored bill keeps entries, not raw order lines.
                    bill["details"] = details;
                    returnLst[0].Add(bill);
                    tmpObj.Add(bill["btypeid"] as string, bill);
                }
            }
            return returnLst;
        }

        #region 辅助方法
        /// <summary>
        /// 得到客户信息
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public IHashObject getBtypeId(DbHelper dbHelper, string name, string defaultId)
        {
            // Every query in this class adds all of its parameters just before it runs, which is
            // why @profileid is added again for the fallback query.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@name", name);
            IHashObject btypeInfo = dbHelper.SelectFirstRow("select id,fullname from btype where profileid=@profileid and fullname=@name");
            // Falls back to the btype with defaultId; if that row is also absent, null is
            // returned.
            if (btypeInfo == null)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@id", defaultId);
                btypeInfo = dbHelper.SelectFirstRow("select id,fullname from btype where profileid=@profileid and id=@id");
            }
            return btypeInfo;
        }

        /// <summary>
        /// 得到所有订单表中的订单号
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public HashObject getExistOrderTable(DbHelper dbHelper)
        {
            // Returns a HashObject used as a set: each distinct eshoporderno of the profile is a
            // key with an empty-string value, and duplicates are skipped.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList existLst = dbHelper.Select("select eshoporderno from bakdlyorder where profileid=@profileid  ");
            HashObject returnObj = new HashObject();
            if (existLst.Count == 0) return returnObj;
            foreach (HashObject exist in existLst)
            {
                if (returnObj.ContainsKey(AppUtils.FetchValue<string>(exist, "eshoporderno"))) continue;
                returnObj.Add(AppUtils.FetchValue<string>(exist, "eshoporderno"), "");
            }
            return returnObj;
        }

        /// <summary>
        /// 返回收款单表中的订单号
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public HashObject getExistGatheringTable(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Same set shape as getExistOrderTable, but read from dlya rows with vchtype 4.
            IHashObjectList existLst = dbHelper.Select("select eshoporderno from dlya where profileid=@profileid and vchtype=4  ");
            HashObject returnObj = new HashObject();
            foreach (HashObject exist in existLst)
            {
                if (returnObj.ContainsKey(AppUtils.FetchValue<string>(exist, "eshoporderno"))) continue;
                returnObj.Add(AppUtils.FetchValue<string>(exist, "eshoporderno"), "");
            }
            return returnObj;
        }

        /// <summary>
        /// Returns the employee's fullname; unlike the other lookups this query is not filtered by
        /// profileid.
        /// </summary>
        public string getEtype(DbHelper dbHelper, string id)
        {
            dbHelper.AddParameter("@id", id);
            IHashObject etype = dbHelper.SelectFirstRow("select fullname from employee where id=@id");
            return etype["fullname"].ToString();
        }

        /// <summary>
        /// Returns the typeid and fullname columns of the atype row, or whatever SelectFirstRow
        /// gives when no row matches.
        /// </summary>
        public IHashObject getAtypeId(DbHelper dbHelper, string id)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            return dbHelper.SelectFirstRow("select typeid,fullname from atype where profileid=@profileid and id=@id");
        }

        /// <summary>
        /// 得到配送方式
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private int GetShippingType(string type)
        {
            // Matches the exact shipping text from the order; the first case and the default both
            // give 0.
            switch (type)
            {
                case "卖家承担运费":
                    return 0;
                case "平邮":
                    return 1;
                case "快递":
                    return 2;
                case "EMS":
                    return 3;
                case "虚拟物品":
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// 获取淘宝网店信息
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        private IHashObject GetEShopInfo(DbHelper dbHelper)
        {
            // The shop row is chosen by matching shopAccount to the current API visitor nick
            // within the current profile, ignoring deleted rows.
            dbHelper.AddParameter("@id", AppUtils.CurrentEShopApi.VisitorNick);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject eshop = dbHelper.SelectFirstRow("select * from eshop where shopAccount=@id and profileid=@profileid and deleted=0");
            // All shop-based methods throw this when no shop row exists, before any order is
            // handled.
            if (eshop == null) throw new Exception("找不到网店相关数据!");
            return eshop;
        }

        /// <summary>
        /// Looks up a non-deleted ptype by fullname first and, only when that fails, by usercode
        /// equal to outer_id.
        /// </summary>
        private IHashObject GetPtypeInfo(DbHelper dbHelper, string name, string outer_id)
        {
            dbHelper.AddParameter("@name", name);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject ptypeInfo = dbHelper.SelectFirstRow("select * from ptype where fullname=@name and profileid=@profileid and deleted=0");
            // With no name match and no outer_id there is nothing else to try, so the product is
            // reported as not downloaded.
            if (ptypeInfo == null && string.IsNullOrEmpty(outer_id)) throw new Exception(string.Format("淘宝商品【{0}】未下载，请先下载后再操作", name));
            // The same message is thrown when the usercode lookup also finds nothing.
            if (ptypeInfo == null && !string.IsNullOrEmpty(outer_id))
            {
                dbHelper.AddParameter("@usercode", outer_id);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                ptypeInfo = dbHelper.SelectFirstRow("select * from ptype where usercode=@usercode and profileid=@profileid and deleted=0");
                if (ptypeInfo == null) throw new Exception(string.Format("淘宝商品【{0}】未下载，请先下载后再操作", name));
            }
            return ptypeInfo;
        }
        #endregion

        #region 自动合并订单、修改、检查配送方式
        /// <summary>
        /// 合单操作，和并数据相同的单据，
        /// </summary>
        /// <param name="data">用于合单操作的数据源，不相同的实体单据部份</param>
        /// <param name="checkall">是否将合并的单据设为默认选中，默认：否</param>
        /// <param name="shippingtype">选中的配送方式：默认为null，取第一条合单数据的配送方式，后台用于确定合并的相同单据数据相同，前台UI为选定的配送方式，将只对选定的配送方式进行操作</param>
        /// <returns></returns>
        private IHashObjectList UniteOrder(IHashObjectList data, bool checkall, string shippingtype)
        {
            // Builds new header objects, one per distinct merge key, in the order each key is
            // first seen; the input items are left unchanged.
            IHashObjectList returnlst = new HashObjectList();
            // existLst maps a merge key to the bill already added to returnlst, so later matching
            // items are folded into that same object.
            HashObject existLst = new HashObject();
            string uniteKey = string.Empty;
            decimal total = 0;
            decimal freightfee = 0;
            foreach (HashObject item in data)
            {
                HashObject bill = new HashObject();
                List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
                // total and freightfee are overwritten for each item, so the reset here has no
                // effect on the result.
                total = 0;
                //未指定配送方式时按买家+详细地址+状态+配送方式合并订单
                if (string.IsNullOrEmpty(shippingtype))
                    uniteKey = (item["buyer"] as string) + (item["address"] as string) + (item["state"] as string) + item["freighttype"].ToString();
                else
                    uniteKey = (item["buyer"] as string) + (item["address"] as string) + (item["state"] as string);
                total = Convert.ToDecimal(item["total"]);
                freightfee = Convert.ToDecimal(item["customerfreightfee"]);
                foreach (HashObject subItem in item["details"] as IList)
                {
                    // The new bill reuses the item's detail objects rather than copies.
                    details.Add(subItem as Dictionary<string, object>);
                }
                // When a shipping type is given, freight type is left out of the key, so orders
                // differing only in freight type merge into one bill.
                if (existLst.ContainsKey(uniteKey))
                {
                    HashObject dbItem = existLst[uniteKey] as HashObject;
                    foreach (HashObject subData in details)
                    {
                        (dbItem["details"] as IList).Add(subData);
                    }
                    // Totals add up; for example, items with totals 80 and 20 and freight 5 and 0
                    // give one bill with total 100 and freight 5.
                    dbItem["total"] = total + (decimal)dbItem["total"];
                    dbItem["customerfreightfee"] = freightfee + AppUtils.FetchValue<decimal>(dbItem, "customerfreightfee");
                    // ordernum grows by the merged item's detail count; the first item contributes
                    // its own ordernum field.
                    dbItem["ordernum"] = Convert.ToInt32(dbItem["ordernum"]) + details.Count;
                }
                else
                {
                    // checked is the inverse of checkall, so merged bills stay unchecked when
                    // everything was merged.
                    bill["checked"] = !checkall;
                    // A given shipping type overrides each bill's freight type.
                    bill["freighttype"] = string.IsNullOrEmpty(shippingtype) ? item["freighttype"] : shippingtype;//跟据订单级状态修改订单级配送方式
                    bill["total"] = total;
                    bill["buyer"] = item["buyer"];
                    bill["customerpayaccount"] = item["customerpayaccount"];
                    bill["customerreceiver"] = item["customerreceiver"];
                    bill["address"] = item["address"];
                    bill["customerphone"] = item["customerphone"];
                    bill["customermobile"] = item["customermobile"];
                    bill["customerfreightfee"] = item["customerfreightfee"];
                    bill["datetime"] = item["datetime"];
                    bill["state"] = item["state"];
                    bill["ordernum"] = item["ordernum"];
                    bill["tid"] = item["tid"];
                    bill["details"] = details;
                    returnlst.Add(bill);
                    // The key is stored after the bill is added, so a later item with the same key
                    // updates the bill already in returnlst.
                    existLst.Add(uniteKey, bill);
                }
            }
            return returnlst;
        }

        /// <summary>
        /// 根据数据源自动合单
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="checkAll"></param>
        /// <param name="shippingtype"></param>
        public void AutoUniteOrder(IHashObjectList dataSource, bool checkAll, string shippingtype)
        {
            // clearData takes the original checked rows and data takes their clones; the clones
            // are what BackDataSource puts back if the merge is refused.
            IHashObjectList clearData = new HashObjectList();
            IHashObjectList data = new HashObjectList();
            // Walks backwards so RemoveAt does not shift rows still to be visited; clearData and
            // data therefore end up in reverse order.
            for (int i = dataSource.Count - 1; i >= 0; i--)
            {
                // checkAll takes every row regardless of its checked flag.
                if (((bool)dataSource[i]["checked"]) || checkAll)
                {
                    clearData.Add(dataSource[i]);
                    data.Add(dataSource[i].Clone());
                    dataSource.RemoveAt(i);
                }
            }
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // A separate DbHelper is opened here and disposed before the merge, since only the
                // existing order numbers are needed.
                HashObject exist = getExistOrderTable(dbHelper);
                foreach (HashObject item in clearData)
                {
                    // Only rows in the buyer-has-paid state are checked against existing sales
                    // orders; the rows are restored before throwing.
                    if ((string)item["state"] == "买家已付款" && exist.ContainsKey(item["tid"].ToString()))
                    {
                        // Inserting each clone at index 0 reverses the reversed list, so the
                        // removed rows return to the top in their original order.
                        BackDataSource(dataSource, data);
                        throw new Exception("部份订单已生成过销售订单，不能进行合并");
                    }
                }
            }
            // The merged bills are new objects built from clearData, not from the clones.
            IHashObjectList returnLst = UniteOrder(clearData, checkAll, shippingtype);
            // Without checkAll, the checked rows must form exactly one merge group; two buyers or
            // two addresses give two bills and the merge is refused.
            if (returnLst.Count != 1 && !checkAll)
            {
                BackDataSource(dataSource, data);
                throw new Exception("合单操作只能合并同一买家,相同收货地址的单据!");
            }
            // Each merged bill is inserted at the top of the data source, in place of the rows
            // removed above.
            foreach (HashObject item in returnLst)
            {
                dataSource.Insert(0, item);
            }
        }

        /// <summary>
        /// Puts rows back at the front of the data source, one at a time at index 0, so aimdata's
        /// order is reversed.
        /// </summary>
        private void BackDataSource(IHashObjectList dataSource, IHashObjectList aimdata)
        {
            foreach (HashObject item in aimdata)
            {
                dataSource.Insert(0, item);
            }
        }

        /// <summary>
        /// 检查需要合并的单据是否有不同的配送方式
        /// </summary>
        /// <param name="dataSource"></param>
        /// <returns></returns>
        public IHashObjectList CheckShippingType(IHashObjectList dataSource)
        {
            // checkedIndex is a set of freight types already seen; checkLst keeps the first
            // checked row found for each.
            IHashObjectList checkLst = new HashObjectList();
            HashObject checkedIndex = new HashObject();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                HashObject exist = getExistOrderTable(dbHelper);
                // Rows are scanned from last to first, so the row kept for each freight type is
                // the last checked one with that type.
                for (int i = dataSource.Count - 1; i >= 0; i--)
                {
                    if ((bool)dataSource[i]["checked"])
                    {
                        // Throws on the first paid checked row that already has a sales order, as
                        // AutoUniteOrder does.
                        if ((string)dataSource[i]["state"] == "买家已付款" && exist.ContainsKey(dataSource[i]["tid"].ToString())) throw new Exception("部份订单已生成过销售订单，不能进行合并");
                        if (!checkedIndex.ContainsKey(dataSource[i]["freighttype"].ToString()))
                        {
                            checkedIndex.Add(dataSource[i]["freighttype"].ToString(), "");
                            checkLst.Add(dataSource[i]);
                        }
                    }
                }
            }
            // Returns null when the checked rows share one freight type or none are checked;
            // otherwise one row per freight type, for the user to choose from.
            return (checkLst.Count > 1) ? checkLst : null;
        }
        #endregion
    }

    /// <summary>
    /// Carries the filters for a download; it is serializable so it can be passed or stored whole.
    /// </summary>
    [Serializable]
    public class OrderParams
    {
        /// <summary>
        /// 开始日期
        /// </summary>
        public DateTime begin;

        /// <summary>
        /// 结束日期
        /// </summary>
        public DateTime end;

        /// <summary>
        /// The string filters default to empty and notexist to false.
        /// </summary>
        public bool notexist = false;//是否下载未生成销售订单的单据
        public string ptypename = string.Empty;//商品编码
        public string buyer = string.Empty;//客户名
        public string state = string.Empty;//订单状态
    }
}

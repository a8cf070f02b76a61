/*
 * Runs pre-posting checks on goods bills for negative stock and for missing input cost prices.
 * Each public check first compares billHelper.CheckIndex with expectedCheckIndex, returns at once
 * when the index is already past it, and otherwise calls billHelper.AddCheckIndex, so the counter
 * held by billHelper decides which call site does the work. Negative-stock checks merge detail
 * lines into PropDetailDigest entries with signed quantities, fill in each entry's stock for the
 * warehouse, and collect entries whose quantity exceeds stock; any such entry ends in an exception
 * built by billHelper. Cost-price checks load stock per goods, look up a reference price where
 * stock has neither a positive price nor a positive quantity, and throw the collected items
 * through billHelper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    /// <summary>
    /// 进销存核心单据过账前检测负库存辅助类
    /// </summary>
    public class GoodsBillPostChecker
    {
        #region  定义变量。

        /// <summary>
        /// 数据访问连接对象。
        /// </summary>
        private DbHelper dbHelper;

        /// <summary>
        /// 从进销存核心单据数据访问助手类
        /// </summary>
        private AbstactGoodsBillHelper billHelper;

        /// <summary>
        /// 是否检查明细列表中的商品数量小于0
        /// </summary>
        private bool checkNegQty;
        #endregion

        #region  设置类的构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbHelper">数据库访问订单帮助类对象</param>
        /// <param name="billHelper">从进销存核心单据数据访问助手类对象。</param>
        public GoodsBillPostChecker(DbHelper dbHelper, AbstactGoodsBillHelper billHelper)
            : this(dbHelper, billHelper, true)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbHelper">数据库访问订单帮助类对象</param>
        /// <param name="billHelper">从进销存核心单据数据访问助手类对象。</param>
        /// <param name="checkNegQty">是否检查小于0的数量</param>
        public GoodsBillPostChecker(DbHelper dbHelper, AbstactGoodsBillHelper billHelper, bool checkNegQty)
        {
            // The two-argument constructor sets checkNegQty to true, so DoCheckNegStock rejects
            // merged quantities of zero or below; with false it only compares positive quantities
            // with stock.
            this.dbHelper = dbHelper;
            this.billHelper = billHelper;
            this.checkNegQty = checkNegQty;
        }
        #endregion

        #region  实现类的的公共方法。

        /// <summary>
        /// 检查分布式负库存
        /// </summary>
        /// <param name="bill">单据信息</param>
        /// <param name="expectedCheckIndex">指示只在哪个相应的语句地方进行检测。</param>
        public void CheckNegStock(IHashObject bill, int expectedCheckIndex)
        {
            // Uses the "details" list and the "ktypeid" field, lets the AllowNegativeStock user
            // config choose between confirm and error, and matches stock per property combination.
            CheckNegStock(bill, "details", "ktypeid", false, expectedCheckIndex, false);

        }

        /// <summary>
        /// 检查分布式负库存
        /// </summary>
        /// <param name="bill">单据信息。</param>
        /// <param name="detailsName">明细名称</param>
        /// <param name="ktypeidName">要负库存检测的仓库cuid</param>
        /// <param name="expectedCheckIndex">指示只在哪个相应的语句地方进行检测。</param>
        public void CheckNegStock(IHashObject bill, string detailsName, string ktypeidName, int expectedCheckIndex)
        {
            // Same as the full overload with forbidNegStock and ignoreProp both false.
            CheckNegStock(bill, detailsName, ktypeidName, false, expectedCheckIndex, false);
        }

        /// <summary>
        /// 检查负库存
        /// </summary> 
        /// <param name="bill">单据信息</param>
        /// <param name="detailsName">明细名称</param>
        /// <param name="ktypeidName">要负库存检测的仓库cuid</param>
        /// <param name="forbidNegStock">
        /// 对于负库存处理是否不允许负库存（覆盖掉系统配置）。
        /// </param>
        /// <param name="expectedCheckIndex">指示只在哪个相应的语句地方进行检测。</param>
        /// <param name="ignoreProp">检测时是否忽略属性</param>
        public void CheckNegStock(IHashObject bill, string detailsName, string ktypeidName, bool forbidNegStock, int expectedCheckIndex, bool ignoreProp)
        {
            // The check runs while CheckIndex is at most expectedCheckIndex: with CheckIndex 1, an
            // expected index of 1 runs the check and 0 returns without checking.
            if (billHelper.CheckIndex > expectedCheckIndex)
                return;

            // AddCheckIndex is called before any detail is read, so it has been called even when
            // the check below throws.
            this.billHelper.AddCheckIndex();

            //合并数量。。
            IList<PropDetailDigest> details_digest = MergeBillDetail((IList)bill[detailsName]);

            // 1 做检测准备
            if (ignoreProp)
                DoPrepareGoodsStocks_IgnoreProp(bill.GetValue<ulong>(ktypeidName), details_digest);
            else
                DoPrepareGoodsStocks(bill.GetValue<ulong>(ktypeidName), details_digest);

            // A warehouse field ending in "2", such as "ktypeid2" on a transfer bill, takes its
            // name from "kfullname2"; any other field reads "kfullname". The name is only copied
            // into the result entries.
            string fullnamename = "kfullname";
            if (ktypeidName.EndsWith("2")) //处理调拨单据
                fullnamename = "kfullname2";
            string ktypeFullName = (string)bill[fullnamename];

            // 2 做检测
            IHashObjectList neg_details = DoCheckNegStock(details_digest, ktypeFullName);

            // 3 处理检测结果
            if (neg_details.Count > 0)
            {
                // forbidNegStock skips the user config and always raises the error, passing true
                // on to CreateNegError.
                if (forbidNegStock)
                    throw this.billHelper.CreateNegError(neg_details, forbidNegStock);
                else
                {
                    bool allowNegativeStock = false;
                    // The config value is assigned and tested in one step: when negative stock is
                    // allowed the exception asks for confirmation, otherwise it is an error, so
                    // the method throws whenever any entry is short.
                    if (allowNegativeStock = AppUtils.GetUserConfig(this.dbHelper, UserConfigTypes.AllowNegativeStock))
                        throw this.billHelper.CreateNegConfirm(neg_details);
                    else
                        throw this.billHelper.CreateNegError(neg_details);
                }
            }
        }

        /// <summary>
        /// 分布式负库存检测
        /// </summary>
        /// <param name="billList">要检测的单据列表。</param>
        /// <param name="expectedCheckIndex">指示只在哪个相应的语句地方进行检测。</param>
        public void CheckNegStock(IList billList, int expectedCheckIndex)
        {
            // Same gate as the single-bill check; this path has no forbidNegStock or ignoreProp
            // option, so it always matches stock per property combination and consults the user
            // config.
            if (this.billHelper.CheckIndex > expectedCheckIndex)
                return;

            this.billHelper.AddCheckIndex();

            //合并单据，同一仓库的单据明细要合并。
            IHashObjectList bills = MergeBills(billList);

            // 分单据逐单检测。
            HashObjectList neg_details = new HashObjectList();
            // Because bills are merged by warehouse first, quantities from different bills are
            // checked together: two bills each taking 6 of a goods from one warehouse holding 10
            // merge to 12 and are reported, though each alone would pass.
            foreach (IHashObject bill in bills)
            {
                // 1 准备。目前将detail_name 固定为 details，将 ktypeid_name 固定为 ktypeid
                IList<PropDetailDigest> details_digest = MergeBillDetail((IList)bill["details"]);
                DoPrepareGoodsStocks(bill.GetValue<ulong>("ktypeid"), details_digest);

                // 2 检测
                string ktype_fullname = (string)(bill["kfullname"]);
                IHashObjectList neg_details_tmp = DoCheckNegStock(details_digest, ktype_fullname);
                neg_details.AddRange(neg_details_tmp);
            }

            // Entries from all warehouses are sorted by pfullname, so the same goods from
            // different warehouses end up next to each other in the message.
            neg_details.Sort(new PfullnameSorter());

            // A single exception is thrown after every warehouse has been checked, listing all
            // short entries at once.
            if (neg_details.Count > 0)
            {
                bool allowNegativeStock = false;
                if (allowNegativeStock = AppUtils.GetUserConfig(this.dbHelper, UserConfigTypes.AllowNegativeStock))
                    throw this.billHelper.CreateNegConfirm(neg_details);
                else
                    throw this.billHelper.CreateNegError(neg_details);
            }
        }
        #endregion
        /// <summary>
        /// 合并单据，同一仓库的单据明细要合并。
        /// </summary>
        /// <param name="billList"></param>
        /// <returns></returns>
        private IHashObjectList MergeBills(IList billList)
        {
            // Keyed by warehouse id; each merged bill carries only ktypeid, kfullname and details,
            // which are all the multi-bill check reads afterwards.
            Dictionary<ulong, HashObject> dict = new Dictionary<ulong, HashObject>();

            // The first bill seen for a warehouse supplies the warehouse fields of a new merged
            // bill whose details are copied into a new ArrayList, so later bills can append
            // without changing the caller's objects.
            foreach (HashObject bill in billList)
            {
                ulong ktypeid = bill.GetValue<ulong>("ktypeid");

                if (!dict.ContainsKey(ktypeid))
                {
                    HashObject merged = new HashObject();
                    merged["ktypeid"] = bill["ktypeid"];
                    merged["kfullname"] = bill["kfullname"];
                    ArrayList al_details = new ArrayList();
                    al_details.AddRange((IList)bill["details"]);
                    merged["details"] = al_details;
                    dict.Add(ktypeid, merged);
                }
                else
                {
                    // A later bill for a warehouse already seen appends its lines to the merged
                    // copy; its own kfullname is not read.
                    IHashObject bill_added = dict[ktypeid];
                    ArrayList al_details = (ArrayList)bill_added["details"];
                    al_details.AddRange((IList)bill["details"]);
                }
            }

            IHashObjectList mergedBills = new HashObjectList();
            foreach (IHashObject bill in dict.Values)
            {
                mergedBills.Add(bill);
            }
            return mergedBills;
        }

        /// <summary>
        /// 检查进价－分布式进价检验。
        /// </summary>
        /// <param name="bill">要检测的单据。</param>
        /// <param name="expectedCheckIndex">指示只在哪个相应的语句地方进行检测。</param>
        public void CheckInputCostPrice(IHashObject bill, int expectedCheckIndex)
        {
            // Defaults to the "details" list and the "ktypeid" warehouse field.
            CheckInputCostPrice(bill, "details", "ktypeid", expectedCheckIndex);
        }

        /// <summary>
        /// 检查进价－分布式进价检验。
        /// </summary>
        /// <param name="bill">要检测的单据。</param>
        /// <param name="detailsName">单据中明细的字段名。</param>
        /// <param name="ktypeidName">单据中仓库字段名。</param>
        /// <param name="expectedCheckIndex">指示只在哪个相应的语句地方进行检测。</param>
        public void CheckInputCostPrice(IHashObject bill, string detailsName, string ktypeidName, int expectedCheckIndex)
        {
            if (this.billHelper.CheckIndex > expectedCheckIndex)
                return;

            this.billHelper.AddCheckIndex();
            // DoCheckInputCostPrice may itself throw for a negative reference price, or a zero one
            // when the user may not view cost prices; otherwise the collected items go to
            // CreateInputCostPrice with the same detailsName.
            IHashObjectList err_items = DoCheckInputCostPrice(bill, detailsName, ktypeidName);
            if (err_items.Count > 0)
                throw billHelper.CreateInputCostPrice(err_items, detailsName);
        }

        /// <summary>
        /// 检查进价－分布式进价检验。
        /// </summary>
        /// <param name="bills">要检测的单据列表。</param>
        /// <param name="expectedCheckIndex">指示只在哪个相应的语句地方进行检测。</param>
        public void CheckInputCostPrice(IList bills, int expectedCheckIndex)
        {
            // Same gate as above; every bill is read with the fixed "details" and "ktypeid" names.
            if (this.billHelper.CheckIndex > expectedCheckIndex)
                return;

            this.billHelper.AddCheckIndex();

            //所有验证不合法的值。
            HashObjectList allErrItems = new HashObjectList();
            foreach (IHashObject bill in bills)
            {
                // 默认明细里的字段名都是固定的：details，ktypeid
                IHashObjectList errItems = DoCheckInputCostPrice(bill, "details", "ktypeid");
                allErrItems.AddRange(errItems);
            }

            // 去掉重复的商品。
            HashObjectList resultErrItems = new HashObjectList();
            // Only the first error item of each goods is kept: a goods flagged in two bills
            // appears once, carrying the ktypeid of the bill checked first.
            Dictionary<ulong, object> existedItems = new Dictionary<ulong, object>();
            foreach (IHashObject item in (List<IHashObject>)allErrItems)
            {
                ulong ptypeid = item.GetValue<ulong>("ptypeid");
                if (existedItems.ContainsKey(ptypeid))
                    continue;

                resultErrItems.Add(item);
                existedItems.Add(ptypeid, null);
            }

            if (resultErrItems.Count > 0)
                throw this.billHelper.CreateInputCostPrice(resultErrItems, "details");

        }

        /// <summary>
        /// 检测负库存。
        /// </summary>
        /// <param name="details">要检测的明细列表。</param>
        /// <param name="kfullname">仓库全路径。</param>
        /// <returns>负库存列表。</returns>
        private IHashObjectList DoCheckNegStock(IList<PropDetailDigest> details, string kfullname)
        {
            IHashObjectList neg_details = new HashObjectList();

            //查得负库存的明细项。
            foreach (PropDetailDigest detail in details)
            {
                // With checkNegQty on, a merged quantity of zero or below throws before any stock
                // comparison, including a key whose stock-out 5 and stock-in 5 cancel to 0; with
                // it off, such entries are skipped.
                if (detail.qty <= 0 && this.checkNegQty)
                    throw new Exception("数据错误");

                //检测比较数量时只要判断当前库存是否小于要操作的量即可。
                if (detail.qty > 0 && detail.qtystock < detail.qty)
                {
                    //大于0时才需要检查负库存。
                    IHashObject neg_detail = new HashObject();
                    // These fields, together with kfullname, make up each entry passed to
                    // CreateNegError or CreateNegConfirm.
                    neg_detail["ptypeid"] = detail.ptypeid;
                    neg_detail["pfullname"] = detail.pfullname;
                    neg_detail["prop1name"] = detail.prop1name;
                    neg_detail["prop2name"] = detail.prop2name;
                    neg_detail["prop3name"] = detail.prop3name;
                    neg_detail["qty"] = detail.qty;
                    neg_detail["qtystock"] = detail.qtystock;
                    neg_detail["kfullname"] = kfullname;
                    neg_details.Add(neg_detail);
                }
            }

            return neg_details;
        }

        /// <summary>
        /// 分组明细
        /// </summary>
        /// <returns>合并好的明细项。</returns>
        private IList<PropDetailDigest> MergeBillDetail(IList billDetails)
        {
            // Keys are "ptypeid_prop1_prop2_prop3" for property lines and just "ptypeid"
            // otherwise, so goods 12 with properties 3, 0, 0 becomes "12_3_0_0" and never merges
            // with a line of goods 12 that has no property list.
            Dictionary<string, PropDetailDigest> details_merged = new Dictionary<string, PropDetailDigest>();

            foreach (IHashObject detail in billDetails)
            {
                // stockout defaults to true when absent; false makes the line count negative, so
                // stock-out 8 and stock-in 3 of one key merge to 5.
                int direction = 1;
                if (!(detail.GetValue<bool>("stockout", true)))
                    direction = -1;

                ulong ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
                string pfullname = (string)detail["pfullname"];

                if (detail.ContainsKey("propdetails"))
                {
                    foreach (IHashObject propdetail in (IHashObjectList)detail["propdetails"])
                    {
                        ulong prop1 = propdetail.GetValue<ulong>("prop1");
                        ulong prop2 = propdetail.GetValue<ulong>("prop2");
                        ulong prop3 = propdetail.GetValue<ulong>("prop3");
                        // Each property detail carries its own qty; the parent line's qty is not
                        // read on this path.
                        Decimal qty = Convert.ToDecimal(propdetail["qty"]);

                        string key = string.Format("{0}_{1}_{2}_{3}",
                            ptypeid, prop1, prop2, prop3);
                        PropDetailDigest pdd;
                        if (details_merged.ContainsKey(key))
                        {
                            pdd = details_merged[key];
                            pdd.qty += qty * direction;
                        }
                        else
                        {
                            pdd = new PropDetailDigest();
                            pdd.ptypeid = ptypeid;
                            pdd.pfullname = pfullname;
                            pdd.prop1 = prop1;
                            pdd.prop2 = prop2;
                            pdd.prop3 = prop3;

                            // Names and pfullname come from the first line seen for a key; later
                            // lines with that key only add quantity.
                            pdd.prop1name = propdetail.GetValue<string>("prop1name");
                            pdd.prop2name = propdetail.GetValue<string>("prop2name");
                            pdd.prop3name = propdetail.GetValue<string>("prop3name");
                            pdd.qty = propdetail.GetValue<decimal>("qty") * direction;
                            details_merged.Add(key, pdd);
                        }
                    }

                }
                else
                {
                    Decimal qty = Convert.ToDecimal(detail["qty"]);

                    string key = ptypeid.ToString();
                    PropDetailDigest pdd;
                    if (details_merged.ContainsKey(key))
                    {
                        pdd = details_merged[key];
                        pdd.qty += qty * direction;
                    }
                    else
                    {
                        pdd = new PropDetailDigest();
                        pdd.ptypeid = ptypeid;
                        pdd.pfullname = pfullname;
                        pdd.qty = qty * direction;
                        details_merged.Add(key, pdd);
                    }
                }
            }

            //索引字典变成列表返回
            List<PropDetailDigest> details = new List<PropDetailDigest>();
            // The returned list holds the same digest objects as the dictionary, and the
            // preparation methods fill in their qtystock in place.
            details.AddRange(details_merged.Values);
            return details;
        }

        /// <summary>
        /// 做检测准备。
        /// </summary>
        /// <param name="bill">单据信息</param>
        /// <param name="detailName">商品明细名称。</param>
        /// <param name="kTypeIdName">仓库信息的名称</param>
        /// <returns>库存字段</returns>
        private Dictionary<ulong, IHashObject> DoPrepareGoodsStocks(IHashObject bill, string detailName, string kTypeIdName)
        {
            // Used only by the cost-price check; stock is loaded per goods for the warehouse, not
            // per property combination.
            ulong ktypeid = BillUtils.FetchCuid(bill, kTypeIdName);
            IDictionary<ulong, string> ptypeinfos = GetAllPTypeInfos((IList)bill[detailName]);
            return LoadAllGoodsStocks(ktypeid, ptypeinfos);
        }

        /// <summary>
        /// 读取明细中各商品属性在指定仓库上的库存数量。
        /// </summary>
        /// <param name="ktypeid">仓库cuid。</param>
        /// <param name="details">所有要检测的明细</param>
        private void DoPrepareGoodsStocks(ulong ktypeid, IList<PropDetailDigest> details)
        {
            // When no stock record is found, qtystock stays at its default 0, so any positive
            // quantity for that key is reported as short.
            foreach (PropDetailDigest detail in details)
            {
                IHashObject goods_stock = BillUtils.LoadGoodsStocksDetail(dbHelper, detail.ptypeid, ktypeid, detail.prop1, detail.prop2, detail.prop3,false);
                if (goods_stock != null)
                   detail.qtystock = goods_stock.GetValue<decimal>("qty");
            }
        }

        /// <summary>
        /// Collapses entries of the same goods into the first one seen, summing quantity and
        /// clearing property names, then reads stock for the goods as a whole. It removes entries
        /// from the list it is given: [A red 3, B 2, A blue 4] becomes [A 7, B 2].
        /// </summary>
        private void DoPrepareGoodsStocks_IgnoreProp(ulong ktypeid, IList<PropDetailDigest> details)
        {
            Dictionary<ulong, PropDetailDigest> goods = new Dictionary<ulong, PropDetailDigest>();
            // i is not advanced after RemoveAt, because the next entry has moved into position i.
            for (int i = 0; i < details.Count; )
            {
                PropDetailDigest first;
                // TryGetValue returns the first entry for the goods, which stays in the list and
                // absorbs later quantities.
                if (goods.TryGetValue(details[i].ptypeid, out first))
                {
                    first.qty += details[i].qty;
                    first.prop1name = first.prop2name = first.prop3name = null;
                    details.RemoveAt(i);
                }
                else
                {
                    goods.Add(details[i].ptypeid, details[i]);
                    i++;
                }
            }

            foreach (PropDetailDigest detail in details)
            {
                // Stock is read without property ids, matching the summed quantity across all
                // properties.
                IHashObject goods_stock = BillUtils.LoadGoodsStocks(dbHelper, detail.ptypeid, ktypeid);
                if (goods_stock != null)
                    detail.qtystock = goods_stock.GetValue<decimal>("qty");
            }
        }

        /// <summary>
        /// 获取更全面的ptypeinfos
        /// </summary>
        /// <param name="details">要检测的明细。</param>
        /// <returns>更全面的ptypeinfos</returns>
        private IDictionary<ulong, string> GetAllPTypeInfos(IList details)
        {
            // A null detail list yields an empty dictionary, so no stock is loaded and no
            // cost-price item is reported.
            Dictionary<ulong, string> resultInfos = new Dictionary<ulong, string>();
            if (details == null)
                return resultInfos;


            // A goods id enters when its line has at least one property detail or no property
            // list at all; lines with an empty property list are skipped.
            foreach (IDictionary<string, object> detail in details)
            {
                ulong ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);

                IHashObjectList pdetails = detail.ContainsKey("propdetails") ? (IHashObjectList)detail["propdetails"] : null;
                if (pdetails == null)
                {
                    if (!resultInfos.ContainsKey(ptypeid))
                        resultInfos.Add(ptypeid, (string)detail["pfullname"]);
                    continue;
                }

                foreach (IHashObject pdetail in pdetails)
                {
                    if (!resultInfos.ContainsKey(ptypeid))
                        resultInfos.Add(ptypeid, (string)detail["pfullname"]);
                }
            }

            return resultInfos;
        }

        /// <summary>
        /// 加载所有指定仓库上的所有货品的库存
        /// </summary>
        /// <param name="ktypeid">仓库cuid。</param>
        /// <param name="ptypeinfos">商品类型信息。</param>
        /// <returns>全部库存列表</returns>
        private Dictionary<ulong, IHashObject> LoadAllGoodsStocks(ulong ktypeid, IDictionary<ulong, string> ptypeinfos)
        {
            Dictionary<ulong, IHashObject> all_stocks = new Dictionary<ulong, IHashObject>();
            IHashObject stocks;
            foreach (ulong ptypeid in ptypeinfos.Keys)
            {
                if (!all_stocks.ContainsKey(ptypeid))
                {
                    // Stock is read once per goods id for the given warehouse.
                    stocks = BillUtils.LoadGoodsStocks(this.dbHelper, ptypeid, ktypeid);

                    // A missing stock record is replaced by zero qty, price and total, so the
                    // cost-price check can read these keys and treats the goods as having neither
                    // price nor quantity.
                    if (stocks == null)
                    {
                        stocks = new HashObject();
                        stocks["qty"] = 0M;
                        stocks["price"] = 0M;
                        stocks["total"] = 0M;
                    }

                    //用明细中的商品全名覆盖一下。
                    stocks["pfullname"] = ptypeinfos[ptypeid];

                    all_stocks.Add(ptypeid, stocks);
                }
            }
            return all_stocks;
        }

        /// <summary>
        /// 分布式进价检验。
        /// </summary>
        /// <param name="bill">要检测的单据。</param>
        /// <param name="detailsName">明细词条名称。</param>
        /// <param name="ktypeidName">仓库词条名称。</param>
        /// <returns>不合法的项的列表，每个单项包括ptypeid，pfullname，ktypeid等信息。供界面显示用。</returns>
        private IHashObjectList DoCheckInputCostPrice(IHashObject bill, string detailsName, string ktypeidName)
        {
            //是否可以查看成本价。
            bool canViewCostPrice = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            HashObjectList errItems = new HashObjectList();

            //获得所有商品的库存，如果没有进价将通过最近进价替代，并标注上替代的进价。
            IDictionary<ulong, IHashObject> goodsStocks = this.DoPrepareGoodsStocks(bill, detailsName, ktypeidName);
            // Each goods appears once per bill, with its stock in the bill's warehouse.
            foreach (KeyValuePair<ulong, IHashObject> pair in goodsStocks)
            {
                IHashObject stock = pair.Value;
                ulong ptype = pair.Key;
                Decimal qty = Convert.ToDecimal(stock["qty"]);
                Decimal bqty = stock == null ? 0 : (Decimal)stock["qty"];
                Decimal bprice = stock == null ? 0 : (Decimal)stock["price"];
                Decimal btotal = stock == null ? 0 : (Decimal)stock["total"];

                //只检测进价小于等于0的项。
                if (bprice <= 0 && bqty <= 0)
                {
                    // A reference price is read only when neither price nor quantity is positive:
                    // 12.5 yields an item with inputcostprice 12.5 and needinputcostprice false,
                    // while 0 yields needinputcostprice true if the user may view cost prices and
                    // an exception otherwise.
                    bprice = BillUtils.ReadPTypeRecpriceBase(dbHelper, ptype);
                    string ptypefullname = (string)(stock["pfullname"]);

                    // A negative reference price stops the whole check with an exception instead
                    // of adding an item.
                    if (bprice < 0)
                    {
                        throw new Exception(string.Format("商品【{0}】的最近进价【{1}】小于0，请与任我行公司联系！", ptypefullname, bprice));
                    }
                    else if (bprice == 0 && !canViewCostPrice)
                    {
                        //如果用户没有权限查看成本价，就无法换取进价，就报错吧。
                        throw new Exception(string.Format("找不到商品【{0}】的成本且你没有成本权限，不能过账！", ptypefullname));
                    }

                    //构建返回错误信息对象
                    IHashObject errItem = new HashObject();
                    errItem["ptypeid"] = ptype;
                    errItem["pfullname"] = stock["pfullname"];
                    // ktypeid copies the bill's warehouse field value as stored in the bill.
                    errItem["ktypeid"] = bill[ktypeidName];
                    errItem["needinputcostprice"] = (bprice == 0);
                    errItem["inputcostprice"] = bprice;
                    errItems.Add(errItem);
                }
            }

            // An empty list means no goods needed a cost price.
            return errItems;

        }

        #region  定义局部类。


        /// <summary>
        /// 单据明细汇总。
        /// </summary>
        private class BillDetailDigest
        {
            #region  定义类的成员变量

            /// <summary>
            /// 商品类型的cuid
            /// </summary>
            public ulong ptypeid;

            ///<summary>
            /// 商品的类型的全名。
            /// </summary>
            public string pfullname;

            ///<summary>
            /// 数量。
            /// </summary>
            public Decimal qty;

            ///<summary>
            /// 商品的属性明细。
            /// </summary>
            public IList<PropDetailDigest> propdetails = new List<PropDetailDigest>();

            /// <summary>
            /// 属性明细的索引字典，用于快速查找。
            /// </summary>
            private Dictionary<string, PropDetailDigest> propdetails_index = new Dictionary<string, PropDetailDigest>();
            #endregion

            /// <summary>
            /// 类的构造函数。
            /// </summary>
            /// <param name="ptypeid">商品类型的cuid</param>
            /// <param name="pfullname">商品的类型的全名。</param>
            /// <param name="qty">数量。</param>
            /// <param name="xpropdetails">属性明细列表。为了初始化属性明细用。</param>
            public BillDetailDigest(ulong ptypeid, string pfullname, Decimal qty, IHashObjectList xpropdetails)
            {
                // Property details are merged by "prop1_prop2_prop3" alone, since one instance
                // holds a single goods; xpropdetails must not be null because AddPropDetails
                // enumerates it.
                this.ptypeid = ptypeid;
                this.pfullname = pfullname;
                this.qty = qty;

                AddPropDetails(xpropdetails);
            }


            /// <summary>
            /// 往明细中添加属性明细。
            /// </summary>
            /// <param name="xpropdetails">属性明细列表。为了初始化属性明细用。</param>
            public void AddPropDetails(IHashObjectList xpropdetails)
            {
                // Can be called again to add more lines; an existing key only gains quantity and
                // keeps its first-seen names.
                foreach (IHashObject pd in xpropdetails)
                {
                    //基础属性，用于组合字典的key
                    ulong prop1 = pd.GetValue<ulong>("prop1");
                    ulong prop2 = pd.GetValue<ulong>("prop2");
                    ulong prop3 = pd.GetValue<ulong>("prop3");

                    string key = string.Format("{0}_{1}_{2}",
                        prop1, prop2, prop3);
                    PropDetailDigest pdd;
                    if (propdetails_index.ContainsKey(key))
                    {
                        pdd = propdetails_index[key];
                        pdd.qty += pd.GetValue<decimal>("qty");
                    }
                    else
                    {
                        pdd = new PropDetailDigest();
                        pdd.ptypeid = ptypeid;
                        pdd.pfullname = pfullname;
                        pdd.prop1 = prop1;
                        pdd.prop2 = prop2;
                        pdd.prop3 = prop3;
                        pdd.prop1name = pd.GetValue<string>("prop1name");
                        pdd.prop2name = pd.GetValue<string>("prop2name");
                        pdd.prop3name = pd.GetValue<string>("prop3name");
                        pdd.qty = pd.GetValue<decimal>("qty");
                        // The same object goes into the list and the index, so quantity added
                        // later through the index shows in propdetails.
                        propdetails.Add(pdd);
                        propdetails_index.Add(key, pdd);
                    }
                }
            }

        }

        /// <summary>
        /// 属性明细汇总
        /// </summary>
        private class PropDetailDigest
        {
            #region  定义类的成员变量。

            /// <summary>
            /// 商品类型的cuid
            /// </summary>
            public ulong ptypeid;

            /// <summary>
            /// 商品的类型的全名。
            /// </summary>
            public string pfullname;

            /// <summary>
            /// 基础属性一cuid
            /// </summary>
            public ulong prop1;

            /// <summary>
            /// 基础属性二cuid
            /// </summary>
            public ulong prop2;

            /// <summary>
            /// 基础属性三cuid
            /// </summary>
            public ulong prop3;


            /// <summary>
            /// 基础属性一名称
            /// </summary>
            public string prop1name;

            /// <summary>
            /// 基础属性二名称
            /// </summary>
            public string prop2name;

            /// <summary>
            /// 基础属性三名称
            /// </summary>
            public string prop3name;

            /// <summary>
            /// 数量。
            /// </summary>
            public Decimal qty = 0;

            /// <summary>
            /// 仓库库存
            /// </summary>
            public Decimal qtystock = 0;
            #endregion

        }

        /// <summary>
        /// 按商品全路径排序的排序器
        /// </summary>
        private class PfullnameSorter : System.Collections.Generic.Comparer<IHashObject>
        {
            #region IComparer<IHashObject> 成员

            public override int Compare(IHashObject x, IHashObject y)
            {
                // String.Compare uses the current culture and places a null pfullname before any
                // non-null name.
                return String.Compare((string)x["pfullname"], (string)y["pfullname"]);
            }

            #endregion

        }

        #endregion
    }
}

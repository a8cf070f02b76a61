/*
 * Maps Taobao order items to local product lines through stored relations keyed by item id,
 * property ids and value ids. The single-item overload looks up one relation, from the cache if
 * loaded and otherwise by query, while the list overload loads every relation once into the cached
 * relations list with a composite key. HandleRelation then passes unmatched items through as one
 * unmapped line, maps linktype 1 to one product line, and expands linktype 2 into one line per
 * bundle component with the order total split across them.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.EShop {
    /// <summary>
    /// 关系对应的辅助类
    /// </summary>
    public class RelationHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// Cache of all relations, each with a taobao_item_key added; null until the list overload
        /// loads it, not reloaded afterwards, and also used by the single-item overload once
        /// present.
        /// </summary>
        private IHashObjectList relations;
        public RelationHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Missing pids or vids default to empty strings before the lookup; the result holds one
        /// line, several for a bundle, or is null for an unknown linktype.
        /// </summary>
        public IHashObjectList ConvertToLocalData(IHashObject data) {
            string iid = data.GetValue<string>("num_iid");
            string pids = data.GetValue<string>("taobao_pids", string.Empty);
            string vids = data.GetValue<string>("taobao_vids", string.Empty);
            var relation = LoadRelation(iid, pids, vids);
            return HandleRelation(relation, data);
        }

        /// <summary>
        /// Items must be HashObject; each may expand to several lines, appended in input order.
        /// </summary>
        public HashObjectList ConvertToLocalData(System.Collections.IList dataList)
        {
            LoadRelations();
            HashObjectList resultList = new HashObjectList();
            foreach(HashObject e in dataList)
            {
                string taobao_item_key = GetTaobaoItemKey(
                    e.GetValue<string>("num_iid"), 
                    e.GetValue<string>("taobao_pids"), 
                    e.GetValue<string>("taobao_vids")
                );
                IHashObject relation = relations.Find("taobao_item_key", taobao_item_key);
                IHashObjectList list = HandleRelation(relation, e);
                resultList.AddRange(list);
            }
            return resultList;
        }

        private IHashObjectList HandleRelation(IHashObject relation, IHashObject data)
        {
            IHashObjectList resultList = new HashObjectList();
            if (null == relation)
                return BuildDefaultResultList(data);
            int linktype = relation.GetValue<int>("linktype");
            if(linktype == 1)
                return BuildPTypeResultList(relation, data); //商品关联
            else if(linktype == 2)
                return BuildSuiteResultList(relation, data); //商品套餐关联
            // A linktype other than 1 or 2 returns null rather than a list.
            return null;
        }

        private IHashObjectList BuildSuiteResultList(IHashObject relation, IHashObject data)
        {
            IHashObjectList resultList = new HashObjectList();
            decimal assqty_factor = data.GetValue<decimal>("assqty"); //关联数量系数
            decimal totalNeedSplit = data.GetValue<decimal>("total");
            decimal originTotal = totalNeedSplit;
            ulong suiteid = relation.GetValue<ulong>("suiteid");
            IHashObjectList suiteDetails = LoadSuiteDetails(suiteid);
            decimal suiteTotal = BuildSuiteTotal(suiteDetails);
            IHashObject lastPType = null;
            // Every bundle component becomes its own line carrying the order's identity fields;
            // only the component flagged ismain also takes the order's three properties and their
            // names.
            foreach(IHashObject suiteDetail in suiteDetails) {
                HashObject eshopPType = new HashObject();
                resultList.Add(eshopPType);
                eshopPType["eshoppfullname"] = data["pfullname"];
                eshopPType["pfullname"] = suiteDetail["pfullname"];
                eshopPType["ptypeid"] = suiteDetail["ptypeid"];
                eshopPType["ptypeunit"] = suiteDetail["ptypeunit"];
                eshopPType["unit"] = suiteDetail["ucode"];
                eshopPType["unitrate"] = suiteDetail["urate"];
                eshopPType["prop1_enabled"] = suiteDetail["prop1_enabled"];
                eshopPType["prop2_enabled"] = suiteDetail["prop2_enabled"];
                eshopPType["prop3_enabled"] = suiteDetail["prop3_enabled"];
                eshopPType["eshoporderno"] = data["eshoporderno"];
                eshopPType["url"] = data.GetValue<string>("url");
                eshopPType["buyermessage"] = data["buyermessage"];
                eshopPType["sellermemo"] = data["sellermemo"];
                eshopPType["sellerflagimage"] = data.GetValue<string>("sellerflagimage");
                if(suiteDetail.GetValue<bool>("ismain")) {
                    eshopPType["prop1"] = data["prop1"];
                    eshopPType["prop2"] = data["prop2"];
                    eshopPType["prop3"] = data["prop3"];
                    eshopPType["prop1name"] = data["prop1name"];
                    eshopPType["prop2name"] = data["prop2name"];
                    eshopPType["prop3name"] = data["prop3name"];
                }
                decimal suiteQty = suiteDetail.GetValue<decimal>("qty");
                decimal pTotal = suiteDetail.GetValue<decimal>("total");
                bool pStatus = suiteDetail.GetValue<int>("pstatus") == 1;
                // Component quantity scales with the ordered quantity, e.g. 2 ordered bundles with
                // 3 of this component give 6.
                decimal assqty = assqty_factor * suiteQty;
                eshopPType["pstatus"] = pStatus;
                eshopPType["assqty"] = assqty;
                // Gift components (pstatus 1) get zero total and price and never become lastPType,
                // so they never absorb the rounding remainder.
                if(pStatus) {
                    eshopPType["total"] = 0;
                    eshopPType["assdpprice"] = 0;
                    eshopPType["pstatustext"] = "赠品";
                }
                else {
                    lastPType = eshopPType;
                    // Example: bundle lines worth 60 and 40, order total 99.99: 60/100*99.99 =
                    // 59.99, 40/100*99.99 = 40.00, remainder 0.00. A zero suiteTotal gives every
                    // line 0, so the whole total goes to the last non-gift line; a zero assqty throws
                    // DivideByZeroException.
                    decimal splitTotal = suiteTotal == 0 ? 0 : AppUtils.Round(pTotal / suiteTotal * originTotal, 2);
                    decimal assprice = AppUtils.Round(splitTotal / assqty);
                    eshopPType["total"] = splitTotal;
                    eshopPType["assdpprice"] = assprice;
                    totalNeedSplit -= splitTotal;
                }
            }
            // Rounding leftovers go to the last non-gift line with its price recomputed, e.g.
            // three components worth 10 each split 100 as 33.33 apiece, leaving 0.01, so the last
            // becomes 33.34; if every component is a gift and the total is non-zero, the check
            // raises an error.
            if(totalNeedSplit != 0) {
                AppUtils.CheckError(lastPType == null, "商品套餐不能全部是商品！");
                decimal subTotal = lastPType.GetValue<decimal>("total") + totalNeedSplit;
                var assprice = AppUtils.Round(subTotal / lastPType.GetValue<decimal>("assqty"));
                lastPType["total"] = subTotal;
                // The adjusted price is written to "assdpprice", the same key the split loop
                // writes.
                lastPType["assdpprice"] = assprice;
            }
            return resultList;
        }

        /// <summary>
        /// Clones the order item, keeping its quantities and prices, and overwrites only name,
        /// product id, unit and property-enabled fields from the relation; the product id comes
        /// from ptype_suiter_id.
        /// </summary>
        private static IHashObjectList BuildPTypeResultList(IHashObject relation, IHashObject data)
        {
            IHashObjectList resultList = new HashObjectList();
            IHashObject eshopPType = data.Clone();
            eshopPType["eshoppfullname"] = data["pfullname"]; //淘宝商品全称
            eshopPType["pfullname"] = relation["pname"];
            eshopPType["ptypeid"] = relation["ptype_suiter_id"];
            eshopPType["ptypeunit"] = relation["ptypeunit"];
            eshopPType["unit"] = relation["ucode"];
            eshopPType["unitrate"] = relation["urate"];
            eshopPType["prop1_enabled"] = relation["prop1_enabled"];
            eshopPType["prop2_enabled"] = relation["prop2_enabled"];
            eshopPType["prop3_enabled"] = relation["prop3_enabled"];
            resultList.Add(eshopPType);
            return resultList;
        }

        /// <summary>
        /// Writes eshoppfullname and blank ptypeid and ptypeunit into the caller's item itself,
        /// then returns a clone of it as the only line.
        /// </summary>
        private IHashObjectList BuildDefaultResultList(IHashObject data)
        {
            IHashObjectList resultList = new HashObjectList();
            data["eshoppfullname"] = data["pfullname"];
            data["ptypeid"] = "";
            data["ptypeunit"] = "";
            resultList.Add(data.Clone());
            return resultList;
        }

        /// <summary>
        /// Rounds each component's qty × price to 4 places, stores it back as that component's
        /// total and sums them, e.g. 2 × 12.5 gives 25; BuildSuiteResultList calls this before its
        /// loop because the split reads that stored total.
        /// </summary>
        private decimal BuildSuiteTotal(IHashObjectList suiteDetails)
        {
            decimal total = 0;
            foreach(IHashObject item in suiteDetails) {
                decimal itemTotal = item.GetValue<decimal>("qty") * item.GetValue<decimal>("price");
                itemTotal = AppUtils.Round(itemTotal, 4);
                total += itemTotal;
                item["total"] = itemTotal;
            }
            return total;
        }

        /// <summary>
        /// A component in unit code 1 takes the product's Unit1 and rate 1, and any other code
        /// looks both up in unitprice; the left join leaves product fields null when the product
        /// row is missing.
        /// </summary>
        private IHashObjectList LoadSuiteDetails(ulong suiteid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@suiteid", suiteid);
            string sql = @"select sd.*,p.FullName as pfullname,
                        p.prop1_enabled, p.prop2_enabled, p.prop3_enabled,
                        if(sd.ucode = 1, p.Unit1, 
                           (select uname from unitprice where profileid=@profileid and 
                              ptypeid=sd.ptypeid and ucode=sd.ucode)
                        ) as ptypeunit,
                        if(sd.ucode = 1, 1, 
                           (select urate from unitprice where profileid=@profileid and 
                              ptypeid=sd.ptypeid and ucode=sd.ucode)
                        ) as urate 
                      from ptype_suitedetail sd
                      left join ptype p on sd.ptypeid=p.id
                      where sd.profileid=@profileid and suiteid=@suiteid;"; 
            return dbHelper.Select(sql);
        }

        /// <summary>
        /// Joins the three parts with underscores, e.g. "100", "20" and "30" give "100_20_30";
        /// LoadRelationsFromDb builds the cached keys in the same format, so the two must stay in
        /// step.
        /// </summary>
        private string GetTaobaoItemKey(string taobao_iid, string taobao_pids, string taobao_vids)
        {
            return string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
        }

        /// <summary>
        /// Without the cache, queries relations filtered by the three values and returns the first
        /// one, or null when none match.
        /// </summary>
        private IHashObject LoadRelation(string taobao_iid, string taobao_pids, string taobao_vids)
        {
            if(null != relations) {
                var taobao_item_key = GetTaobaoItemKey(taobao_iid, taobao_pids, taobao_vids);
                return relations.Find("taobao_item_key", taobao_item_key);
            }
            this.dbHelper.AddParameter("@taobao_iid", taobao_iid);
            this.dbHelper.AddParameter("@taobao_pids", taobao_pids);
            this.dbHelper.AddParameter("@taobao_vids", taobao_vids);
            string where = @" and taobao_iid=@taobao_iid and 
                   taobao_pids=@taobao_pids and taobao_vids=@taobao_vids ";
            PtypeRelationHelper helper = new PtypeRelationHelper(null);
            var list = helper.LoadPTypeRelations(this.dbHelper, where);
            if(list.Count == 0)
                return null;
            return list[0];
        }

        private void LoadRelations()
        {
            if(null != this.relations)
                return;
            LoadRelationsFromDb();
        }

        /// <summary>
        /// An empty filter loads every relation, and each row gets the composite key that Find
        /// matches against.
        /// </summary>
        private void LoadRelationsFromDb()
        {
            PtypeRelationHelper helper = new PtypeRelationHelper(this.dbHelper);
            string where = "";
            this.relations = helper.LoadPTypeRelations(this.dbHelper, where);
            foreach(var e in relations) {
                var taobao_iid = e.GetValue<string>("taobao_iid");
                var taobao_pids = e.GetValue<string>("taobao_pids");
                var taobao_vids = e.GetValue<string>("taobao_vids");
                e["taobao_item_key"] = string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
            }
        }
    }

    /// <summary>
    /// 标尺
    /// </summary>
	public class Ruler : Carpa.Web.Script.Page
    {
        #region Methods

        public override void Initialize()
        {
            base.Initialize();
        }

        #endregion
    }
}

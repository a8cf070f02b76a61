/*
 * Builds the paged, sortable product list for a stock count in one warehouse, where each product
 * row carries a details list of its property combinations with their stock quantities. The
 * constructor takes the warehouse and the product filter from the page parameters. GetItemCount
 * and GetItemList both read QueryData, which loads the list once through GetListData and keeps it
 * in queryCache until SetQueryParams clears it. GetListData runs two queries, attaches the details
 * to every product and then calls BuildProp to add property titles and names. QueryStock
 * separately returns the property rows of one product in one warehouse, with SQL built from
 * GetPropertysEnable and CreatDKR.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using Narnia.Assistant;
using Narnia.BaseInfo;
using Narnia.Common;
using Narnia.JavaScript;
using Narnia.Bank;
using Narnia.Report;
namespace Narnia.Report
{
    [Serializable]
    public class AutoCheckStockQtyPagerDataSource : PagerDataSource<Narnia.Assistant.PTypeBaseInfoQueryParams>
    {
          #region 字段
        /// <summary>
        /// Warehouse selection; its ktypeid filters every stock query in GetListData and is copied
        /// into each detail row.
        /// </summary>
        private StockParams _stockParams;
        /// <summary>
        /// Loaded result list, reused by every QueryData read until SetQueryParams sets it back to
        /// null.
        /// </summary>
        private IHashObjectList queryCache = null;
        public AutoCheckStockQtyPagerDataSource(AutoCheckStockPageParams pageParams)
        {   
            // The page parameters supply both the warehouse and the product filter; GetListData
            // turns queryParams into extra WHERE conditions.
            this._stockParams = pageParams.stock;
             this.queryParams= pageParams.queryCondition;

        }
        #endregion
        /// <summary>
        /// Returns the same cached list as QueryData, sorted if an order is set.
        /// </summary>
        public IHashObjectList GetDataSourece()
        {
            return this.QueryData;
        }
        

   #region 属性
        /// <summary>
        /// 上一次查询结果
        /// </summary>
        public IHashObjectList QueryCache
        {
            get { return queryCache; }
            set { queryCache = value; }
        }
        #endregion 
        public override void SetQueryParams(Carpa.Web.Script.IHashObject queryParams)
        {
            // Clearing the cache first makes the next QueryData read run the database queries
            // again with the new filter.
            this.queryCache = null;
            this.queryParams = ConvertToType<Narnia.Assistant.PTypeBaseInfoQueryParams>(queryParams);
        }
       private IHashObjectList GetQueryData()
        {
            // Only the first read after construction or SetQueryParams hits the database; later
            // reads reuse the stored list.
            if (queryCache == null)
            {
                queryCache = GetListData();
            }
            //排序
            if (this.Orders != null)
            {
                // The sorter is built over the cached list and that same list is returned, so
                // sorting is repeated on every read while an order is set.
                Narnia.Common.HashObjectListSorter sorter = new Narnia.Common.HashObjectListSorter((HashObjectList)queryCache);
                sorter.Sort(this.Order.DataField, this.Order.Ascending);
            }
            return queryCache;
        }
       public IHashObjectList QueryData
       {
           get
           {
              
             return  GetQueryData();
           }
       }
        public override int GetItemCount()
        {
            // Counting goes through QueryData, so the first count loads and caches the whole list.
            return QueryData.Count;
        }

        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList resultList = new HashObjectList();
            // The page is clipped at the end of the table: with 25 rows, first 20 and count 10
            // give last 25 and return rows 20 to 24; a first at or past the end returns an empty
            // list.
            int last = Math.Min(first + count, table.Count);
            for (int i = first; i < last; ++i)
            {
                resultList.Add(table[i]);
            }

            return resultList;
        }

        public override Object GetItemList(int first, int count)
        {
            // Pages are cut from the full cached list instead of being queried one by one.
            return GetResultList(QueryData, first, count);
        }
        /// <summary>
        /// 获取盘点显示数据
        /// </summary>
        /// <returns></returns>
        private IHashObjectList GetListData()
        {
            // Both queries and BuildProp share this one helper, which is disposed once the list is
            // built.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                //获取所有商品列表，并赋予默认的多尺码和多颜色。
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ktypeid", _stockParams.ktypeid);
                // Conditions from the product filter are appended to the WHERE clause of the first
                // query only.
                var queryCondition = Narnia.Assistant.PTypeBaseInfoQueryParams.GetQueryCondition(dbHelper, queryParams);
                // Product rows with deleted=0, leveal>0 and sonnum=0 in the profile, joined to the
                // warehouse stock so qty and checkqty both start at the stock quantity or 0, with
                // modified false and an empty state. The second part adds default property columns
                // ('' names, '0' ids) and realqty from the same warehouse stock row.
                var sqlGetProducts =
                    "select * from ( select a.id ptypeid,false modified, a.usercode, a.fullname, a.standard,a.type,a.area, a.unit1, " +
                    "ifnull(b.qty, 0) qty ,ifnull(b.qty, 0) checkqty ,'' as state  " +
                    "from ptype a left join  goodsstocks b on a.id = b.PtypeId and b.profileid=@profileid and b.ktypeid=@ktypeid " +
                    "where a.deleted=0 and a.leveal>0 and a.sonnum=0 and a.profileid=@profileid " + queryCondition +
                    " ) as temp1  left join ( select '' AS prop1name,'0' AS prop1,'' AS prop2name,  '0' as prop2,'' AS prop3name,'0' AS prop3," +
                    "IFNULL(g.qty,0)  AS realqty,IFNULL(g.qty,0)  AS qty,g.ptypeid as ptypeid2,g.ktypeid  " +
                    "FROM goodsstocks AS g LEFT JOIN ptype  AS p ON  g.PtypeId = p.id " +
                    "WHERE g.ktypeid = @ktypeid AND g.profileid = @profileid and p.profileid = @profileid  ) as temp2 ON temp1.ptypeid = temp2.ptypeid2 ";
                var ptypeTable = dbHelper.Select(sqlGetProducts);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ktypeid", _stockParams.ktypeid);
                // Property combinations for all products: values of propid 1 are joined with those
                // of propid 2 and 3 per product. The UNION adds products that have a value for
                // propid 2 but none for propid 1, moving the propid 2 value into the prop1
                // columns. Each combination is then joined to goodsstocks_detail for this
                // warehouse, with realqty and qty defaulting to 0.
                string sqlPropery =
                    @" SELECT  a.prop1name,a.prop1,b.ktypeid,a.prop2name,a.prop2,a.prop3name,a.prop3,IFNULL(b.qty,0) AS realqty,
                                    IFNULL(b.qty,0) AS qty,a.ptypeid FROM (
                                    /*这里选出有属性1的商品，包括有属性1和有属性2，和只有属性1的商品*/
                                    SELECT * FROM (
                                    SELECT IFNULL(tmp1.name,'') AS prop1name,IFNULL(tmp1.id,0) AS prop1,
                                    IFNULL(tmp2.name,'') AS prop2name,IFNULL(tmp2.id,0) AS prop2,IFNULL(tmp3.name,'') AS prop3name,IFNULL(tmp3.id,0) 
                                    AS prop3,tmp1.ptypeid FROM ( SELECT a.name,a.id,b.ptypeid FROM ptype_propvalue a,ptype_ptypepropvalues b
                                    WHERE a.profileid = b.profileid  AND a.id = b.value AND a.profileid = @profileid AND a.propid = 1) tmp1 
                                    LEFT JOIN (SELECT a.name, a.id,b.ptypeid FROM ptype_propvalue a,ptype_ptypepropvalues b WHERE a.profileid = b.profileid 
                                    AND a.id = b.value AND a.profileid = @profileid AND a.propid = 2) tmp2 ON tmp1.ptypeid = tmp2.ptypeid LEFT JOIN 
                                    (SELECT a.name,a.id,b.ptypeid FROM ptype_propvalue a,ptype_ptypepropvalues b WHERE a.profileid = b.profileid 
                                    AND a.id = b.value AND a.profileid = @profileid AND a.propid = 3) tmp3 ON tmp1.ptypeid = tmp3.ptypeid ORDER BY 
                                    tmp1.id,tmp2.id,tmp3.id
                                    ) ut1

                                    /*这里选出有属性2，没有属性1的商品属性*/
                                    UNION SELECT * FROM(
                                        SELECT IFNULL(tmp2.name,'') AS prop1name,IFNULL(tmp2.id,0) AS prop1,
                                        IFNULL(tmp1.name,'') AS prop2name,IFNULL(tmp1.id,0) AS prop2,
                                        IFNULL(tmp3.name,'') AS prop3name,IFNULL(tmp3.id,0) AS prop3,tmp1.ptypeid FROM ( 
	                                    SELECT a.name, a.id,b.ptypeid FROM ptype_propvalue a,ptype_ptypepropvalues b WHERE a.profileid = b.profileid 
                                        AND a.id = b.value AND a.profileid = @profileid AND a.propid = 2) tmp1 
                                        LEFT JOIN (SELECT a.name,a.id,b.ptypeid FROM ptype_propvalue a,ptype_ptypepropvalues b
                                        WHERE a.profileid = b.profileid  AND a.id = b.value AND a.profileid = @profileid AND a.propid = 1
		                                ) tmp2 ON tmp1.ptypeid = tmp2.ptypeid LEFT JOIN 
                                        (SELECT a.name,a.id,b.ptypeid FROM ptype_propvalue a,ptype_ptypepropvalues b WHERE a.profileid = b.profileid 
                                        AND a.id = b.value AND a.profileid = @profileid AND a.propid = 3) tmp3 ON tmp1.ptypeid = tmp3.ptypeid ORDER BY 
                                        tmp1.id,tmp2.id,tmp3.id
                                    
                                        ) t WHERE prop1name=''
                                    ) a LEFT JOIN goodsstocks_detail b ON a.prop1 = b.prop1 AND a.prop2 = b.prop2 AND a.prop3 = b.prop3 
                                    AND a.ptypeid=b.ptypeid AND b.ktypeid = @ktypeid AND b.profileid=@profileid ";
                // One result holds the property rows of all products; the loop below picks out
                // each product's rows by ptypeid.
                var ptyprows = dbHelper.Select(sqlPropery);

                foreach (var item in ptypeTable)
                {
                    // Ids from both queries are compared in their string form.
                    var ptypeid = item["ptypeid"].ToString() ?? string.Empty;
                  //如果有属性
                   
                    var detailItems = new HashObjectList();
                    // Every property row is scanned for every product, so the work grows with
                    // products times property rows.
                    foreach (var prop in ptyprows)
                    {
                        var propPtypeid = prop["ptypeid"].ToString() ?? string.Empty;
                        if (propPtypeid == ptypeid)
                        {
                            // Names fall back to empty strings and property ids are stored as
                            // strings; both quantities come from the same detail stock value.
                            var detailItem = new HashObject();

                            detailItem["prop1name"] = prop["prop1name"] ?? string.Empty;
                            detailItem["prop2name"] = prop["prop2name"] ?? string.Empty;
                            detailItem["prop3name"] = prop["prop3name"] ?? string.Empty;
                            detailItem["prop1"] = prop["prop1"].ToString();
                            detailItem["prop2"] = prop["prop2"].ToString();
                            detailItem["prop3"] = prop["prop3"].ToString();

                            detailItem["realqty"] = prop["realqty"];
                            detailItem["qty"] = prop["qty"];
                            detailItem["ptypeid"] = prop["ptypeid"];
                            // The warehouse id comes from the page rather than the query row, and
                            // the warehouse name is left empty.
                            detailItem["ktypeid"] = _stockParams.ktypeid;
                            detailItem["ktypename"] = "";

                            detailItems.Add(detailItem);
                        }
                    }

                                      
                    //没有属性或者商品属性没设置属性值
                    if (detailItems.Count < 1)
                    {

                        // Without property rows the product gets one detail built from its own
                        // row, with property ids defaulting to "0" and names to empty. This gives
                        // every product at least one detail, which BuildProp needs when it reads
                        // details[0].
                        var detailItem = new HashObject();

                        detailItem["prop1name"] = item["prop1name"] ?? string.Empty;
                        detailItem["prop2name"] = item["prop2name"] ?? string.Empty;
                        detailItem["prop3name"] = item["prop3name"] ?? string.Empty;
                        detailItem["prop1"] = (item["prop1"] ?? "0").ToString();
                        detailItem["prop2"] = (item["prop2"] ?? "0").ToString();
                        detailItem["prop3"] = (item["prop3"] ?? "0").ToString();

                        detailItem["realqty"] = item["realqty"];
                        detailItem["qty"] = item["qty"];
                        detailItem["ptypeid"] = item["ptypeid"];
                        detailItem["ktypeid"] = _stockParams.ktypeid;
                        detailItem["ktypename"] = "";
                        detailItems.Add(detailItem);
                    }

                    item["details"] = detailItems;
                }
                // Runs only after every product has its details list.
                BuildProp(dbHelper, ptypeTable);
 
                return ptypeTable;
            }
        }
        

        /// <summary>
        /// Adds the property titles to every product row. Each row also takes the property names of
        /// its first detail.
        /// </summary>
        private static void BuildProp(DbHelper dbHelper, IHashObjectList list)
        {
            //增加属性描述
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // At most the titles of properties 1 and 2, in id order, skipping any titled '未定义'.
            var propsTab = dbHelper.Select("SELECT id,title FROM ptype_prop WHERE profileid=@profileid  AND id IN (1,2) AND title<>'未定义' ORDER BY id limit 2");
            //默认第一个是属性1，第二个是属性2，这是属性设置里面的描述
            var prop1Title = "name";
            // Fallback titles, kept when a property has no defined title.
            var prop2Title = "name1";
            // With both titles defined, row 0 has id 1 and row 1 has id 2, so each property gets
            // its own title; with only property 1 defined, just prop1Title changes.
            if (propsTab.Count > 0)
            {
                if(propsTab[0].GetValue<int>("id", 0) == 1)
                    prop1Title = propsTab[0].GetValue<string>("title", "");
            }
            if (propsTab.Count > 1)
            {
                if (propsTab[1].GetValue<int>("id", 0) == 1)
                    prop1Title = propsTab[1].GetValue<string>("title", "");
                else
                    prop2Title = propsTab[1].GetValue<string>("title", "");
            }
            foreach (HashObject ptypeRow in list)
            {
                ptypeRow["prop1title"] = prop1Title;
                ptypeRow["prop2title"] = prop2Title;
                // A product with several combinations shows the names of its first combination
                // only.
                ptypeRow["prop1name"]=((HashObjectList)ptypeRow["details"])[0].GetValue<string>("prop1name");
                ptypeRow["prop2name"] = ((HashObjectList)ptypeRow["details"])[0].GetValue<string>("prop2name");
            }
        }

        /// <summary>
        /// Returns one row per property combination of the product, with its stock in the given
        /// warehouse, or a single row when the product uses no properties. If the query finds
        /// nothing, one row with empty names and zero quantities is returned.
        /// </summary>
        public IHashObjectList QueryStock(ulong ptypeid, ulong ktypeid)
        {
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                //判断商品是否存在属性
                var enableList = GetPropertysEnable(ptypeid);
                /*
                 * 情况1：如果enableList中的属性1、属性2、属性3都设置为不可用时，即商品无属性时查询只有一行数据，
                 */

                var sql = CreatDKR(enableList);
                // The flags are cast directly, so each of the three must be a bool in the row.
                bool isEnable = (bool)enableList["prop1_enabled"] || (bool)enableList["prop2_enabled"] || (bool)enableList["prop3_enabled"];

                if (!isEnable)
                {
                    // Without properties the stock comes straight from goodsstocks, with fixed ''
                    // names and '0' ids for all three properties.
                    sql = @"select '' as prop1name,'0' as prop1,'' as prop2name,'0' as prop2,'' as prop3name,'0' as prop3,ifnull(qty,0) as realqty,ifnull(qty,0) as qty ,ptypeid ,ktypeid
                        from goodsstocks where ptypeid =@ptypeid and ktypeid=@ktypeid and profileid = @profileid";
                }
                else
                {
                    // Each combination from CreatDKR is matched to its goodsstocks_detail row for
                    // this product and warehouse; combinations without stock get 0 for both
                    // quantities.
                    sql = @"select a.prop1name,a.prop1,b.ktypeid,a.prop2name,a.prop2,a.prop3name,a.prop3,ifnull(b.qty,0) as realqty,ifnull(b.qty,0) as qty,a.ptypeid from (" + sql + @") a
                        left join goodsstocks_detail b
                        on a.prop1 = b.prop1 and a.prop2 = b.prop2 and a.prop3 = b.prop3 and b.ptypeid =@ptypeid and b.ktypeid=@ktypeid and b.profileid = @profileid";
                }

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                var qtyDetails = dbHelper.Select(sql);
                // This keeps at least one row in the result even when the product has no stock
                // record in the warehouse.
                if (qtyDetails.Count == 0)
                {
                    HashObject qtyDetail = new HashObject();
                    qtyDetail["prop1name"] = "";
                    qtyDetail["prop2name"] = "";
                    qtyDetail["prop3name"] = "";
                    qtyDetail["realqty"] = 0;
                    qtyDetail["qty"] = 0;
                    qtyDetail["ptypeid"] = ptypeid;
                    qtyDetail["ktypeid"] = ktypeid;
                    qtyDetail["ktypename"] = "";
                    qtyDetails.Add(qtyDetail);
                }
                return qtyDetails;
            }
        }
        ///<summary>
        ///获取商品的属性状态 属性1，属性2，属性3
        ///</summary>
        ///<param name="ptypeid">商品编号</param>
        ///<returns>是否需要按属性进行统计</returns>
       private IHashObject GetPropertysEnable(ulong ptypeid)
        {
            // Reads the three enabled flags of one product; QueryStock uses them to choose between
            // the plain stock query and the property query.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                string sql = @"select prop1_enabled ,prop2_enabled,prop3_enabled from ptype where profileid = @profileid and id = @ptypeid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);
                return dbHelper.SelectFirstRow(sql);
            }
        }
       /// <summary>
       /// 创建查询SQL
       /// </summary>
       /// <param name="enableList">属性启用状态 属性1，属性2，属性3</param>
       /// <returns></returns>
       private string CreatDKR(IHashObject enableList)
       {
           // The property number is appended after "propid = " to select the values of property 1,
           // 2 or 3 for the product.
           string selectSql = @"select a.name,a.id,b.ptypeid from ptype_propvalue a,ptype_ptypepropvalues b where 
                a.profileid = b.profileid and a.id = b.value and a.profileid = @profileid and b.ptypeid = @ptypeid and a.propid = ";
           // A disabled property is replaced by this single empty row, so it neither adds rows to
           // the cross join nor removes any.
           string nullResult = "select '' as name,0 as id";
           //生成3个属性值的临时表用来查询
           var dkr1 = nullResult;
           var dkr2 = nullResult;
           var dkr3 = nullResult;
           // The empty row has no ptypeid column, so the product id is read from the first enabled
           // subquery: "a." for property 1, otherwise "b." or "c.".
           string ptypeidAlias = "";//里面包含来自哪个属性名称表
           if ((bool)enableList["prop1_enabled"])
           {
               ptypeidAlias = "a.";
               dkr1 = selectSql + "1";
           }
           if ((bool)enableList["prop2_enabled"])
           {
               if (ptypeidAlias == "")
                   ptypeidAlias = "b.";
               dkr2 = selectSql + "2";
           }
           if ((bool)enableList["prop3_enabled"])
           {
               if (ptypeidAlias == "")
                   ptypeidAlias = "c.";
               dkr3 = selectSql + "3";
           }
            // The three subqueries are cross joined, giving every combination of enabled values.
            // For example, 2 values of property 1, 3 of property 2 and property 3 disabled give 2
            // × 3 × 1 = 6 rows, ordered by the value ids.
            return string.Format(@"select a.name as prop1name,a.id as prop1,b.name as prop2name,b.id as prop2,c.name as prop3name,c.id as prop3," + ptypeidAlias +
                @"ptypeid from 
                        ({0}) a,
                        ({1}) b,
                        ({2}) c
                        order by a.id,b.id,c.id", dkr1, dkr2, dkr3);
       }
    }

}

/*
 * Builds and runs ptype lookups for a selector page through one DbHelper supplied at construction.
 * The single-item lookups register parameters, run SQL and return one row or null; these are
 * GetPTypeInfo, QueryPTypeInfo and its barcode path. QueryPTypeInfos and QueryPTypeInfosCount
 * instead register parameters and return SQL text for a listing and its row count. Every query is
 * scoped to the current profile id. ktypeid, btypeid and vchtype choose which stock totals, stored
 * prices and unit are joined in. Filter modes that become column names in the SQL pass through
 * CheckFilterMode first.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Script.Web;

namespace Narnia.Selector
{
    public class PTypeSelectorPageHelper
    {
        /// <summary>
        /// Every query and parameter registration of this class goes through this one helper.
        /// </summary>
        private DbHelper dbHelper;

        public PTypeSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Loads one ptype row for info's ptypeid in the unit given by ucode, then fills in the
        /// stored prices and discounts for btypeid and the stock quantity and unit cost for
        /// ktypeid; returns null unless the first query yields exactly one row.
        /// </summary>
        public IHashObject GetPTypeInfo(IHashObject info)
        {
            string sql = string.Empty;
            // ucode 1 is handled as the unit held on ptype itself; any other code is read from
            // unitprice.
            int ucode = info.GetValue<int>("ucode");
            if (ucode == 1)
            {
                // ucode-1 query: unit name, barcode and prices come from ptype, ucode and urate
                // are fixed to 1, and the price, discount, qty and costprice columns are zero
                // placeholders that the steps below may overwrite; only leaf (sonnum=0),
                // non-stopped, non-deleted rows qualify.
                sql = @"SELECT a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, IFNULL(a.preprice,0) preprice,
                                                           a.prop1_enabled,a.prop2_enabled,a.prop3_enabled, a.taobao_cid,
                                                           a.unit1 AS ptypeunit,a.recprice1 recprice,a.sonnum,a.barcode,1 as ucode,1 as urate,
                                                           0.0 AS lastbuyprice, 
                                                           0.0 AS lastsaleprice,
                                                          0.0 AS lastbuydiscount,
                                                           0.0 AS lastsalediscount,
                                                           0.0 qty,0.0 costprice FROM ptype a
                                       WHERE a.leveal<>0 AND a.deleted=0 AND a.profileid=@profileid  AND 
                                       a.sonnum=0 AND a.typeid<>'00000'AND a.isstop=0 and a.id=@ptypeid ";
            }
            else
            {
                // Other units: the row is driven from unitprice joined to ptype, so unit name,
                // barcode, preprice, recprice, ucode and urate belong to the requested unit, and
                // an item without that unit code yields no row.
                sql = @" SELECT a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(u.preprice,0) preprice,
                                                           a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,a.taobao_cid,
                                                           u.uname as ptypeunit,u.recprice1 recprice,a.sonnum,u.barcode,u.ucode,u.urate,
                                                           0.0 AS lastbuyprice, 
                                                           0.0 AS lastsaleprice,
                                                          0.0 AS lastbuydiscount,
                                                           0.0 AS lastsalediscount,
                                                           0.0 qty,0.0 costprice FROM unitprice u LEFT JOIN ptype a ON u.ptypeid = a.id 
                                    WHERE u.profileid=@profileid  AND a.profileid=@profileid  AND a.isstop=0 AND a.leveal<>0 
                                    AND a.deleted=0 and u.ptypeid=@ptypeid  and u.ucode=@ucode ";
           }
            dbHelper.AddParameter("@ptypeid", DbHelper.ParseCuid(info["ptypeid"]));
            dbHelper.AddParameter("@btypeid", DbHelper.ParseCuid(info["btypeid"]));
            dbHelper.AddParameter("@ucode", ucode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);
            // Zero rows (unknown, stopped or deleted item, or missing unit) end in null; a single
            // row is enriched and returned.
            if (list.Count == 1)
            {
                // Stored prices for this item, unit and btypeid; each follow-up query registers
                // its parameters again before it runs.
                sql = @"select costprice,saleprice,buydiscount,salediscount from  price c 
                             where c.ptypeid=@ptypeid AND c.ucode=@ucode  and c.btypeid=@btypeid and c.profileid=@profileid";
                dbHelper.AddParameter("@ptypeid", DbHelper.ParseCuid(info["ptypeid"]));
                dbHelper.AddParameter("@ucode", info["ucode"].ToString());
                dbHelper.AddParameter("@btypeid", DbHelper.ParseCuid(info["btypeid"]));
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject price = dbHelper.SelectFirstRow(sql);
                // Without a price row the zero placeholders from the first query stay in the
                // result.
                if (price != null)
                {
                    list[0]["lastbuyprice"] = price["costprice"];
                    list[0]["lastsaleprice"] = price["saleprice"];
                    list[0]["lastbuydiscount"] = price["buydiscount"];
                    list[0]["lastsalediscount"] = price["salediscount"];
                }


                // Stock of this item in warehouse ktypeid; costprice below treats total/qty as
                // cost per unit of urate 1.
                sql = @" select qty, total from goodsstocks g  where 
                              g.ptypeId=@ptypeid  and g.profileid=@profileid   and g.ktypeid = @ktypeid ";
                dbHelper.AddParameter("@ptypeid", DbHelper.ParseCuid(info["ptypeid"]));
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ktypeid", DbHelper.ParseCuid(info["ktypeid"]));
                IHashObject stock = dbHelper.SelectFirstRow(sql);
                if (stock != null)
                {
                    list[0]["qty"] = stock["qty"];
                    decimal stockQty = stock.GetValue<decimal>("qty");
                    // Average cost scaled to the chosen unit: total 500 over qty 100 is 5, and
                    // with urate 12 that gives 60; zero stock gives 0 instead of dividing by zero.
                    list[0]["costprice"] = stockQty == 0 ? 0m : stock.GetValue<decimal>("total") / stockQty * list[0].GetValue<decimal>("urate");
                }

                // The returned row keeps the first query's columns, with price and stock fields
                // replaced where rows were found.
                return list[0];
            }
            else
                return null;
        }

        /// <summary>
        /// Finds a single leaf ptype by exact fullname or namepy match, or by usercode, with stored
        /// prices for btypeid and stock summed for ktypeid; returns null unless exactly one item
        /// matches.
        /// </summary>
        public IHashObject QueryPTypeInfo(string filterstr,IHashObject info)
        {
            string sql = string.Empty;
            ulong ktypeid = DbHelper.ParseCuid(info["ktypeid"]);
            ulong btypeid = DbHelper.ParseCuid(info["btypeid"]);
            // vchtype stays 0 when info lacks it, which selects the ucode-1 query below; int.Parse
            // throws on a non-numeric value.
            int vchtype = 0;
            if (info.ContainsKey("vchtype"))
                vchtype = int.Parse(info["vchtype"].ToString());

            string mode = (string)info["mode"];
            string filterStr = "";
            if (mode == "fullname")
                filterStr = "(a.fullname=@filterstr or a.namepy=@filterstr)";
            else if (mode == "usercode")
            {
                filterStr = " a.usercode=@filterstr ";
                // In usercode mode an exact SKU full-barcode hit wins and is returned at once; the
                // usercode query runs only when that lookup gives null.
                IHashObject item = QueryPtypeByBarCode(filterstr, info);
                if (item != null)
                    return item;
            }
            string filter = "";
            dbHelper.AddParameter("@filterstr", filterstr);
            // Only leaf items (sonnum=0) that are not deleted or stopped, have non-zero leveal and
            // a typeid other than '00000' qualify; the mode's match is appended last.
            filter = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid 
                    and a.sonnum=0 and a.typeid<>'00000'and a.isstop=0 
                    and {0} ", filterStr);

            string g="";
            // A ktypeid of 0 leaves the stock subquery unfiltered, so qty and costprice cover
            // every warehouse.
            if (ktypeid != 0)
            {
                g = " and g.ktypeid = @ktypeid ";
                dbHelper.AddParameter("@ktypeid", ktypeid);
            }

            // @btypeid is registered even when it is 0; the price join then only finds price rows
            // stored with btypeid 0.
            dbHelper.AddParameter("@btypeid", btypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (vchtype!=0)
            {
                dbHelper.AddParameter("@vchtype", vchtype);
            }
            // vchtype 0 reports ptype's own unit with ucode and urate 1; otherwise the unit
            // subquery takes the unit recorded in vchlastunit for that vchtype, falls back to
            // ptype's unit1, and scales costprice by its urate. In both, stock subquery k joins
            // every stocked item whose typeid begins with the row's typeid, missing stored prices
            // read as 0 and missing discounts as 1.
            if (vchtype==0)
                sql = string.Format(@"select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(a.preprice,0) preprice,
                                                           a.unit1 as ptypeunit,a.recprice1 recprice,a.sonnum,a.barcode,
                                                           a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,a.taobao_cid,
                                                           ifnull(c.costprice, 0) as lastbuyprice, 
                                                           ifnull(c.saleprice, 0) lastsaleprice,
                                                           ifnull(c.buydiscount, 1) as lastbuydiscount,
                                                           ifnull(c.salediscount, 1) as lastsalediscount,
                                                           sum(k.qty) qty,round(ifnull(sum(k.total)/sum(k.qty),0), 4) costprice,
                                                            1 as ucode,1 as urate
                                                    from ptype a  
                                                    left join (  select sum(g.qty) qty,sum(g.total) total,g.ptypeid,p.typeid from goodsstocks g,ptype p 
                                                                      where g.ptypeId=p.id and p.profileid=@profileid and g.profileid=@profileid 
                                                                                {1}
                                                                 group by g.ptypeid,p.typeid  
                                                               ) k
                                                         on k.typeid like concat(a.typeid, '%') 
                                                    left join price c on a.id=c.ptypeid and c.btypeid=@btypeid and c.profileid=@profileid 
                                                    {0}
                                                    group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                 a.unit1,a.recprice,a.sonnum
                                                    limit 2 ",filter, g);
            else
                sql = string.Format(@"select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(unit.preprice,0) preprice,
                                                           unit.uname as ptypeunit,unit.recprice1 recprice,a.sonnum,
                                                           a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,a.taobao_cid,
                                                           ifnull(c.costprice, 0) as lastbuyprice, 
                                                           ifnull(c.saleprice, 0) as lastsaleprice,
                                                           ifnull(c.buydiscount, 1) as lastbuydiscount,
                                                           ifnull(c.salediscount, 1) as lastsalediscount,
                                                           unit.ucode, unit.urate, unit.barcode,
                                                           sum(k.qty) qty,round(ifnull(sum(k.total)/sum(k.qty),0)*unit.urate, 4) costprice,
                                                            SUM(ifnull(k.qty,0)) qtyshow,a.unit1
                                                    from ptype a  
                                                      LEFT JOIN ( 
                                                            SELECT  a.ptypeid,IFNULL(t.uname,a.uname) uname,IFNULL(t.ucode,1) ucode,IFNULL(t.urate,1) urate,ifnull(t.barcode,a.barcode) barcode,
                                                               ifnull(t.preprice,a.preprice) preprice,ifnull(t.recprice1,a.recPrice1) recprice1 FROM 
								                                 (SELECT id AS ptypeid,unit1 AS uname,1 AS ucode,1 AS urate,barcode,preprice,recprice1 FROM ptype WHERE profileid=@profileid AND typeid<>'00000') a 
								                                    LEFT JOIN 
                                                                 (SELECT unit.ptypeid ,unit.uname,unit.ucode,unit.urate,unit.barcode,unit.preprice ,unit.recprice1
                                                                 FROM vchlastunit u  LEFT JOIN unitprice unit ON u.ptypeid = unit.ptypeid AND u.ucode=unit.ucode AND u.vchtype=@vchtype
                                                                 WHERE u.profileid=@profileid AND unit.profileid=@profileid) t ON a. ptypeid=t.ptypeid     ) unit ON a.id=unit.ptypeid
                                                    left join (  select sum(g.qty) qty,sum(g.total) total,g.ptypeid,p.typeid from goodsstocks g,ptype p 
                                                                      where g.ptypeId=p.id and p.profileid=@profileid and g.profileid=@profileid 
                                                                                {1}
                                                                 group by g.ptypeid,p.typeid  
                                                               ) k
                                                         on k.typeid like concat(a.typeid, '%') 
                                                    left join price c ON (a.id=c.ptypeid AND c.ucode=unit.ucode ) and c.btypeid=@btypeid and c.profileid=@profileid 
                                                    
                                                    {0}
                                                    group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                 a.unit1,a.recprice,a.sonnum
                                                    limit 2 ",filter,g);
            // LIMIT 2 is enough to tell a unique match from an ambiguous one.
            IHashObjectList list = dbHelper.Select(sql);
          
            // Two rows mean the text matched several items, and null is returned just as for no
            // match.
            if (list.Count == 1)
                return list[0];
            else
                return null;
        }

        /// <summary>
        /// Builds, without running, the listing SQL: either a filtered search inside the partypeid
        /// branch or the direct children of parid, each row with stored prices for bTypeId and
        /// summed stock for kTypeId. The parameters the text needs are registered on dbHelper as it
        /// goes. A negative taobao_cid means no category filter.
        /// </summary>
        public string QueryPTypeInfos(PTypeSelectorParams queryParams, bool hideStoppedItem,ulong kTypeId,ulong bTypeId,int vchtype, long taobao_cid)
        {
            // Decides below how stock is joined: per item directly, or through a typeid-prefix
            // aggregate when the partypeid branch has grandchildren.
            bool bHasGrandchildren = AppUtils.BaseInfoHasGrandchildren(dbHelper, "ptype", queryParams.partypeid);

            // A non-negative taobao_cid turns on filter mode even for a plain browse, so parid is
            // then ignored.
            if (!(taobao_cid < 0))
                queryParams.isfilter = true;

            // condition is built in two passes: the first fixes the filter column, and the {0} and
            // {1} left in it are later filled with the stop and taobao filters.
            string condition = "";
            string orderBy = " order by a.rowindex ";

            if (queryParams.isfilter)
            {
                // Null filter text becomes empty so GetLikeStr always receives a string.
                if (string.IsNullOrEmpty(queryParams.filterstr))
                    queryParams.filterstr = "";

                // filtermode is pasted into the SQL as a column name below, so any value
                // CheckFilterMode does not accept throws here before any SQL is built.
                CheckFilterMode(queryParams.filtermode);

                // quickquery searches usercode, fullname and namepy together instead of one
                // column; its {0} {1} sit before that OR group.
                if (queryParams.filtermode == "quickquery")
                {
                    // @typeid_like confines results to the partypeid branch; both filter branches
                    // register the same two parameters.
                    dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    condition = @"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and 
                        a.typeid like @typeid_like and a.sonnum=0 and a.typeid<>'00000' {0} {1}
                        and (a.usercode like @filterstr or a.fullname like @filterstr or a.namepy like @filterstr)";
                }
                else
                {
                    dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    // barcode mode also matches items having a SKU whose full barcode fits the
                    // pattern, so a SKU barcode search finds its item.
                    if (queryParams.filtermode == "barcode")
                    {
                        condition =string.Format( @"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and a.typeid like @typeid_like and (a.{0} like @filterstr  OR a.id in(SELECT DISTINCT ptypeid FROM ptype_sku WHERE fullbarcode LIKE @filterstr AND profileid=@profileid)) and a.sonnum=0 and a.typeid<>'00000' ",queryParams.filtermode);
                    }
                    else
                    {
                        condition = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and a.typeid like @typeid_like and a.{0} like @filterstr and a.sonnum=0 and a.typeid<>'00000' ",queryParams.filtermode);
                    }
                    // Appended after the first Format so these placeholders survive it: filtermode
                    // "standard" first yields "a.standard like @filterstr ...", then " {0} {1} "
                    // later receives " and a.isstop=0 " and the taobao clause.
                    condition += " {0} {1} ";
                    
                }
            }
            else
            {
                // Browse mode: parid 0 means the root, and the listing holds that node's direct
                // children, leaf items and groups alike.
                if (queryParams.parid == 0)
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
                condition = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.parid = {0}  and a.profileid=@profileid ",queryParams.parid);
                condition += " {0} {1}";
            }
            string show_stop = string.Empty;
            if (hideStoppedItem)
            {
                show_stop = " and a.isstop=0 ";
            }
            string taobao_cid_condition = string.Empty;
            if (!(taobao_cid < 0))
            {
                dbHelper.AddParameter("@taobao_cid", taobao_cid);
                taobao_cid_condition = " and (a.taobao_cid=@taobao_cid) ";
            }
            // Second pass; an empty string for either filter just drops its placeholder, so
            // hideStoppedItem false with taobao_cid -1 leaves only spaces.
            condition = string.Format(condition, show_stop, taobao_cid_condition);
            string gsCondition = "";
            // kTypeId 0 leaves stock unfiltered by warehouse.
            if (kTypeId != 0)
            {
                gsCondition = " and g.ktypeid = @ktypeid ";
                dbHelper.AddParameter("@ktypeid", kTypeId);
            }
            // @vchtype is used only by the unit subquery chosen below when vchtype is non-zero.
            if (vchtype != 0)
            {
                dbHelper.AddParameter("@vchtype", vchtype);
            }
            dbHelper.AddParameter("@btypeid", bTypeId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string sql = string.Empty;
            // Default stock join: the item's own goodsstocks rows, which the outer GROUP BY sums
            // into qty.
            string str_goodsstocks = " goodsstocks g ON g.PtypeId=a.id AND g.profileid=@profileid {0} ";
            // With grandchildren, stock is pre-summed per item and joined to each listed row whose
            // typeid is a prefix of the stocked item's typeid, so a row totals the stock of every
            // item whose typeid begins with its own.
            if (bHasGrandchildren)
            {
                str_goodsstocks = @"(  select sum(ifnull(g.qty,0)) qty,sum(g.total) total,g.ptypeid,p.typeid from goodsstocks g,ptype p 
                                                                      where g.ptypeId=p.id and p.profileid=@profileid and g.profileid=@profileid 
                                                                                {0}
                                                                 group by g.ptypeid,p.typeid  
                                                               ) g
                                                         on g.typeid like concat(a.typeid, '%') ";
            }
            // gsCondition fills {0} of whichever join text was chosen.
            str_goodsstocks = string.Format(str_goodsstocks, gsCondition);
            // Same unit split as QueryPTypeInfo: ucode and urate 1 when vchtype is 0, else the
            // last-used unit for that vchtype with costprice scaled by urate; qtyshow repeats qty.
            if (vchtype == 0)
            {
                // {0} is the WHERE clause, {1} the ORDER BY on rowindex and {2} the stock join;
                // missing stored prices read as 0 and missing discounts as 1.
                sql = string.Format(@"select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(a.preprice,0) preprice,
                                                           a.unit1 as ptypeunit,a.recprice1 recprice,a.sonnum,a.barcode,
                                                           a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,a.taobao_cid,
                                                           ifnull(c.costprice, 0) as lastbuyprice, 
                                                           ifnull(c.saleprice, 0) as lastsaleprice,
                                                           ifnull(c.buydiscount, 1) as lastbuydiscount,
                                                           ifnull(c.salediscount, 1) as lastsalediscount,
                                                           1 as ucode, 1 as urate,
                                                           sum(ifnull(g.qty,0)) qty,round(ifnull(sum(g.total)/sum(g.qty),0), 4) costprice,
                                                            SUM(ifnull(g.qty,0)) qtyshow,a.unit1
                                                    from ptype a  
                                                    LEFT JOIN {2}
                                                    left join price c ON a.id=c.ptypeid  and c.btypeid=@btypeid and c.profileid=@profileid 
                                                    {0}
                                                    group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                 a.unit1,a.recprice,a.sonnum
                                                    {1} ", condition, orderBy, str_goodsstocks);
            }
            else
            {
                // The unit subquery starts from every ptype of the profile with ucode 1 and urate
                // 1 and overrides those fields where a vchlastunit/unitprice pair exists; the
                // price join then also requires that same ucode.
                sql = string.Format(@"select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(unit.preprice,0) preprice,
                                                                               unit.uname as ptypeunit,unit.recprice1 as  recprice,a.sonnum,unit.barcode,
                                                                               a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,a.taobao_cid,
                                                                               ifnull(c.costprice, 0) as lastbuyprice, 
                                                                               ifnull(c.saleprice, 0) as lastsaleprice,
                                                                               ifnull(c.buydiscount, 1) as lastbuydiscount,
                                                                               ifnull(c.salediscount, 1) as lastsalediscount,
                                                                               unit.ucode, unit.urate,
                                                                               sum(ifnull(g.qty,0)) qty,round(ifnull(sum(g.total)/sum(g.qty),0)*unit.urate, 4) costprice,
                                                                               SUM(ifnull(g.qty,0)) qtyshow,a.unit1
                                                                        from ptype a  
                                                                          LEFT JOIN ( 
                                                                               SELECT a.ptypeid,IFNULL(t.uname,a.uname) uname,IFNULL(t.ucode,1) ucode,IFNULL(t.urate,1) urate,ifnull(t.barcode,a.barcode) barcode,
                                                                                   ifnull(t.preprice,a.preprice) preprice,ifnull(t.recprice1,a.recPrice1) recprice1  FROM 
                    							                                 (SELECT id AS ptypeid,unit1 AS uname,1 AS ucode,1 AS urate,barcode,preprice,recprice1 FROM ptype WHERE profileid=@profileid AND typeid<>'00000') a 
                    							                                    LEFT JOIN 
                                                                                     (SELECT unit.ptypeid ,unit.uname,unit.ucode,unit.urate,unit.barcode,unit.preprice ,unit.recprice1 
                                                                                     FROM vchlastunit u  LEFT JOIN unitprice unit ON u.ptypeid = unit.ptypeid AND u.ucode=unit.ucode AND u.vchtype=@vchtype
                                                                                     WHERE u.profileid=@profileid AND unit.profileid=@profileid) t ON a. ptypeid=t.ptypeid   
                                                                               ) unit ON a.id=unit.ptypeid
                                                                        LEFT JOIN {2}
                                                                        left join price c ON (a.id=c.ptypeid AND c.ucode=unit.ucode ) and c.btypeid=@btypeid and c.profileid=@profileid 
                                                                        
                                                                        {0}
                                                                        group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                                     a.unit1,a.recprice,a.sonnum
                                                                        {1} ", condition, orderBy, str_goodsstocks);
            }

            // No LIMIT is applied here.
            return sql;
        }

        /// <summary>
        /// Returns the count SQL that matches QueryPTypeInfos' WHERE clause, for paging. As in the
        /// listing, barcode mode also matches SKU full barcodes.
        /// </summary>
        public string QueryPTypeInfosCount(PTypeSelectorParams queryParams, bool hideStoppedItem, ulong kTypeId, ulong bTypeId, long taobao_cid)
        {
            string cond = "";
            // Same taobao_cid rule as the listing, so both build the same filter mode.
            if (!(taobao_cid < 0))
                queryParams.isfilter = true;

            if (queryParams.isfilter)
            {
                if (string.IsNullOrEmpty(queryParams.filterstr))
                    queryParams.filterstr = "";

                CheckFilterMode(queryParams.filtermode);

                if (queryParams.filtermode == "quickquery")
                {
                    dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    // These WHERE texts must stay identical to QueryPTypeInfos' or the count
                    // disagrees with the listed rows.
                    cond = @"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and 
                        a.typeid like @typeid_like and a.sonnum=0 and a.typeid<>'00000' {0}{1}
                        and (a.usercode like @filterstr or a.fullname like @filterstr or a.namepy like @filterstr)";
                }
                else
                {
                    dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    if (queryParams.filtermode == "barcode")
                        cond = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and a.typeid like @typeid_like and (a.{0} like @filterstr  OR a.id in(SELECT DISTINCT ptypeid FROM ptype_sku WHERE fullbarcode LIKE @filterstr AND profileid=@profileid)) and a.sonnum=0 and a.typeid<>'00000' ", queryParams.filtermode);
                    else
                        cond = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and a.typeid like @typeid_like and a.{0} like @filterstr and a.sonnum=0 and a.typeid<>'00000' ", queryParams.filtermode);
                    cond += " {0} {1} ";
                }

            }
            else
            {
                if (queryParams.parid == 0)
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
                // Browse mode counts the direct children of parid, with parid 0 resolved to the
                // root as in the listing.
                cond = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.parid = {0}  and a.profileid=@profileid ", queryParams.parid);
                cond += " {0}  {1}";


            }

            string show_stop = string.Empty;
            if (hideStoppedItem)
            {
                show_stop = " and a.isstop=0 ";
            }
            string taobao_cid_condition = string.Empty;
            if (!(taobao_cid < 0))
            {
                dbHelper.AddParameter("@taobao_cid", taobao_cid);
                taobao_cid_condition = " and (a.taobao_cid=@taobao_cid) ";
            }
            cond = string.Format(cond, show_stop, taobao_cid_condition);
            
            // Counting ptype a alone matches the listing, whose stock and price joins are LEFT
            // JOINs grouped back to one row per item.
            string sql = "select count(*) from ptype a " + cond;
            // @typeid_like, @filterstr and @taobao_cid were registered above when their conditions
            // were used.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        
            return sql;
        }

        /// <summary>
        /// Accepts exactly eight filter mode names and throws a plain Exception for any other
        /// value, including null; callers splice the accepted name into SQL as a column after "a.".
        /// </summary>
        public static void CheckFilterMode(string filterMode)
        {
            if (filterMode == "fullname")
                return;
            if (filterMode == "usercode")
                return;
            if (filterMode == "standard")
                return;
            if (filterMode == "type")
                return;
            if (filterMode == "area")
                return;
            if (filterMode == "quickquery")
                return;
            if (filterMode == "namepy")
                return;
            if (filterMode == "barcode")
                return;

            throw new Exception("无效的过滤模式！");
        }

        /// <summary>
        /// Looks an item up by exact SKU full barcode, returning the SKU's unit and prices, stored
        /// prices for btypeid, prop names and stock, or null when nothing matches.
        /// </summary>
        private IHashObject QueryPtypeByBarCode(string filterstr, IHashObject info)
        {
            dbHelper.AddParameter("@barcode", filterstr);
            // ktypeid 0 leaves both stock subqueries summing every warehouse.
            ulong ktypeid = DbHelper.ParseCuid(info["ktypeid"]);
            string stockCondition = "";
            if (ktypeid != 0)
            {
                stockCondition = " AND ktypeid = @ktypeid ";
                dbHelper.AddParameter("@ktypeid", ktypeid);
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@btypeid", DbHelper.ParseCuid(info["btypeid"]));

            // SKU unit 1 takes preprice and recprice from ptype, other units from unitprice, and
            // ucode and urate default to 1. qty and qtyshow come from goodsstocks_detail for the
            // SKU's prop1/prop2 pair, while costprice is the item-wide goodsstocks average scaled
            // by urate: total 300 over qty 60 with urate 6 gives 30. Missing stored prices and
            // discounts read as 0.
            string sql = @"SELECT a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`,
                                                           IF(s.unit = 1,a.preprice,u.preprice)     preprice,
                                                             IFNULL(u.uname,a.Unit1)          AS ptypeunit,
                                                            IF(s.unit = 1,a.recprice1,u.recprice1) recprice,
                                                            a.sonnum,u.barcode,
                                                            IFNULL(u.ucode,1) AS ucode,
                                                            IFNULL(u.urate,1) AS urate,
                                                           a.taobao_cid,a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,
                                                           IFNULL(pc.costprice,0)              AS lastbuyprice,
                                                           IFNULL(pc.saleprice,0)               AS lastsaleprice,
                                                           IFNULL(pc.buydiscount,0)               AS lastbuydiscount,
                                                           IFNULL(pc.salediscount,0)               AS lastsalediscount,
                                                          SUM(IFNULL(gd.qty,0))    qty,
                                                          ROUND(IFNULL(SUM(g.total)/SUM(g.qty)* IFNULL(u.urate,1),0), 4)    costprice,
                                                          SUM(IFNULL(gd.qty,0))    qtyshow,
                                                            s.prop1, s.prop2,s.prop3,
                                                            IFNULL(v1.name, '')    AS prop1name,
                                                            IFNULL(v2.name, '')    AS prop2name,
                                                            IFNULL(v3.name, '')    AS prop3name
                                     FROM ptype_sku s
                                    LEFT JOIN unitprice u ON s.ptypeid = u.ptypeid AND u.ucode = s.unit  AND u.profileid = @profileid
                                    LEFT JOIN ptype a ON s.ptypeid = a.id 
                                    LEFT JOIN price pc ON pc.ptypeid = s.ptypeid AND pc.profileid = @profileid AND pc.ucode = s.unit  and pc.btypeid=@btypeid 
                                    LEFT JOIN (SELECT ptypeid, prop1, prop2, SUM(qty) qty FROM goodsstocks_detail WHERE profileid = @profileid " + stockCondition + @" GROUP BY ptypeid, prop1, prop2) gd ON gd.ptypeid = s.ptypeid AND s.prop1 = gd.prop1 AND s.prop2 = gd.prop2
                                     LEFT JOIN (SELECT ptypeid, SUM(qty) qty, SUM(total) total FROM goodsstocks WHERE profileid = @profileid " + stockCondition + @" GROUP BY ptypeid) g ON  g.ptypeid = s.ptypeid
                                    LEFT JOIN ptype_propvalue v1 ON s.prop1=v1.id
                                   LEFT JOIN ptype_propvalue v2 ON s.prop2=v2.id
                                   LEFT JOIN ptype_propvalue v3 ON s.prop3=v3.id
                                    WHERE s.profileid=@profileid  AND a.profileid=@profileid  AND a.isstop=0 AND a.leveal<>0 
                                    AND a.deleted=0 and s.fullbarcode=@barcode";
            IHashObjectList list = dbHelper.Select(sql);
            // With SUM and no GROUP BY the query returns one row even when no SKU matches, its id
            // then null; the id check turns that row into a null result.
            if (list.Count == 1&&list[0].GetValue<string>("id")!=System.DBNull.Value.ToString())
            {
                return list[0];
            }
            else
                return null;
        }
    }
}

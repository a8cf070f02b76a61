/*
 * Builds the SQL text for the commission selector's list and count queries and registers their
 * parameters on the DbHelper it is given. Both methods use the same WHERE shape. A filtered search
 * covers leaf rows under the typeid prefix of the remembered parent. Without a filter, the list
 * shows the direct children of one parent id, and the root id is looked up when none is set.
 * QueryPTypeInfos joins each ptype row to summed commission rows of the chosen type and to last
 * prices for btypeid, and it switches to unit-based prices when vchtype is non-zero. The methods
 * only return SQL strings, and the caller executes them on the same DbHelper.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Selector
{
    public class CommissionSelectorPageHelper
    {
        /// <summary>
        /// Parameters added here stay on this DbHelper, so the caller has to run the returned SQL
        /// on the same instance.
        /// </summary>
        private DbHelper dbHelper;
        private int vchtype;

        public CommissionSelectorPageHelper(DbHelper dbHelper,int vchtype)
        {
            this.dbHelper = dbHelper;
            this.vchtype = vchtype;
        }
        public string QueryPTypeInfos(CommissionSelectorParams queryParams, bool hideStoppedItem, ulong profileId,  ulong kTypeId, ulong bTypeId)
        {
            string sql = "";
            string orderClause = " order by a.rowindex ";
            if (queryParams.isfilter)
            {
                // The filter mode is checked before it is written into the SQL as a column name,
                // because a column name cannot be passed as a parameter.
                CheckFilterMode(queryParams.filtermode);
                if (queryParams.filtermode == "quickquery")
                {
                    this.dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    this.dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    // Quick search lists only leaf rows (sonnum=0), leaves out typeid '00000' and
                    // stopped rows, and matches the filter against three columns.
                    sql = @"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and 
                        a.typeid like @typeid_like and a.sonnum=0 and a.typeid<>'00000'and a.isstop=0
                        and (a.usercode like @filterstr or a.fullname like @filterstr or a.namepy like @filterstr)";
                }
                else
                {
                    this.dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    this.dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    sql = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and a.typeid like @typeid_like and a.{0} like @filterstr and a.sonnum=0 and a.typeid<>'00000'and a.isstop=0 ", queryParams.filtermode);
                }
            }
            else
            {
                // A parid of 0 is replaced by the ptype root id and written back into queryParams,
                // so a later call with the same params skips the lookup.
                if (queryParams.parid == 0)
                    queryParams.parid = AppUtils.GetBaseInfoRootId(this.dbHelper, "ptype");
  
                // parid is a ulong, so it is put into the SQL text as a plain number.
                sql = string.Format("where a.leveal<>0 and a.deleted=0 and a.parid = {0}  and a.profileid=@profileid and a.isstop=0 ", queryParams.parid);
                // Only the browse branch gets a " {0} " slot, which is filled with the
                // stopped-item condition below. The filter texts contain no braces, so
                // string.Format returns them unchanged, and every branch already has a.isstop=0.
                sql += " {0} ";
            }

            string isstop = string.Empty;
            if (hideStoppedItem)
            {
                isstop = " and a.isstop=0 ";
            }
            sql = string.Format(sql, isstop);

            string priceWhere ="";

            // Commission rows are narrowed by g.btypeid only when a unit is given. @btypeid is
            // added in every case because the price join always refers to it.
            if (bTypeId != 0)
            {
                priceWhere = " and  g.btypeid=@btypeid ";
            }
            this.dbHelper.AddParameter("@btypeid", bTypeId);

            this.dbHelper.AddParameter("@profileid", profileId);
            string selectClause =string.Empty;
            if (vchtype == 0)
            {
                 // The format slots are {0} for the WHERE clause, {1} for priceWhere, {2} for the
                 // order and {3} for type. The k join uses typeid LIKE prefix, so a parent row
                 // sums the commission of every descendant. For example, descendants with qty 2
                 // and 3 and totals 10 and 20 give qty 5 and costprice 6.0000. With no rows or a
                 // zero qty, costprice becomes 0. Missing prices default to 0 and discounts to 1.
                 selectClause = string.Format(@"select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(a.preprice,0) preprice,
                                                           a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,
                                                           a.unit1 as ptypeunit,a.recprice,a.sonnum,
                                                            ifnull(c.costprice, 0) as lastbuyprice, 
                                                           ifnull(c.saleprice, 0) lastsaleprice,
                                                           ifnull(c.buydiscount, 1) as lastbuydiscount,
                                                           ifnull(c.salediscount, 1) as lastsalediscount,
                                                           sum(k.qty) qty,round(ifnull(sum(k.total)/sum(k.qty),0), 4) costprice
                                                    from ptype a  
                                                    left join (  select sum(g.qty) qty,sum(g.total) total,g.ptypeid,p.typeid from commission g,ptype p 
                                                                      where g.ptypeId=p.id and p.profileid=@profileid and g.profileid=@profileid and g.type={3} 
                                                                                {1}
                                                                 group by g.ptypeid,p.typeid  
                                                               ) k
                                                         on k.typeid like concat(a.typeid, '%') 
                                                    left join price c on a.id=c.ptypeid and c.btypeid=@btypeid and c.profileid=@profileid 
                                                    {0}
                                                    group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                 a.unit1,a.recprice,a.sonnum
                                                    {2} ", sql, priceWhere,orderClause ,queryParams.type);

            }
            else
            {
                // For each product, the unit derived table starts from the base unit of ptype with
                // ucode 1 and urate 1. It takes the unitprice row of the unit recorded in
                // vchlastunit for this vchtype when there is one. Prices are then joined on that
                // same ucode.
                dbHelper.AddParameter("@vchtype", vchtype);
                 selectClause = string.Format(@"select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`,  ifnull(unit.preprice,0) preprice,
                                                           a.prop1_enabled,a.prop2_enabled,a.prop3_enabled,
                                                           unit.uname as ptypeunit,unit.recprice1 recprice,a.sonnum,
                                                            ifnull(c.costprice, 0) as lastbuyprice, 
                                                           ifnull(c.saleprice, 0) lastsaleprice,
                                                           ifnull(c.buydiscount, 1) as lastbuydiscount,
                                                           ifnull(c.salediscount, 1) as lastsalediscount,
                                                           sum(k.qty) qty,round(ifnull(sum(k.total)/sum(k.qty),0), 4) costprice,
                                                           unit.ucode, unit.urate
                                                    from ptype a  
                                                    left join (
                                                                      SELECT  a.ptypeid,IFNULL(t.uname,a.uname) uname,IFNULL(t.ucode,1) ucode,IFNULL(t.urate,1) urate,ifnull(t.barcode,a.barcode) barcode,
                                                               ifnull(t.preprice,a.preprice) preprice,ifnull(t.recprice1,a.recPrice1) recprice1 FROM 
								                                 (SELECT id AS ptypeid,unit1 AS uname,1 AS ucode,1 AS urate,barcode,preprice,recprice1 FROM ptype WHERE profileid=@profileid AND typeid<>'00000') a 
								                                    LEFT JOIN 
                                                                 (SELECT unit.ptypeid ,unit.uname,unit.ucode,unit.urate,unit.barcode,unit.preprice ,unit.recprice1
                                                                 FROM vchlastunit u  LEFT JOIN unitprice unit ON u.ptypeid = unit.ptypeid AND u.ucode=unit.ucode AND u.vchtype=@vchtype
                                                                 WHERE u.profileid=@profileid AND unit.profileid=@profileid) t ON a. ptypeid=t.ptypeid     ) unit ON a.id=unit.ptypeid
                                                  left join(  select sum(g.qty) qty,sum(g.total) total,g.ptypeid,p.typeid from commission g,ptype p 
                                                                      where g.ptypeId=p.id and p.profileid=@profileid and g.profileid=@profileid and g.type={3} 
                                                                                {1}
                                                                 group by g.ptypeid,p.typeid  
                                                               ) k
                                                         on k.typeid like concat(a.typeid, '%') 
                                                    left join price c on (a.id=c.ptypeid AND c.ucode=unit.ucode) and c.btypeid=@btypeid and c.profileid=@profileid 
                                                    {0}
                                                    group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                 a.unit1,a.recprice,a.sonnum
                                                    {2} ", sql, priceWhere, orderClause, queryParams.type);

            }

            return selectClause;
        }
        /// <summary>
        /// The count uses the same WHERE conditions as the list but has no joins and no
        /// stopped-item slot, so it counts ptype rows. Only the parameters its own text refers to
        /// are added.
        /// </summary>
        public string QueryPTypeInfosCount(CommissionSelectorParams queryParams, ulong profileId,  ulong kTypeId, ulong bTypeId)
        {
            string sql = "";
            if (queryParams.isfilter)
            {
                CheckFilterMode(queryParams.filtermode);
                if (queryParams.filtermode == "quickquery")
                {
                    this.dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    this.dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    sql = @"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and 
                        a.typeid like @typeid_like and a.sonnum=0 and a.typeid<>'00000'and a.isstop=0
                        and (a.usercode like @filterstr or a.fullname like @filterstr or a.namepy like @filterstr)";
                }
                else
                {
                    this.dbHelper.AddParameter("@typeid_like", AppUtils.GetLeftLikeTypeIdStr(queryParams.partypeid));
                    this.dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                    sql = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.profileid=@profileid and a.typeid like @typeid_like and a.{0} like @filterstr and a.sonnum=0 and a.typeid<>'00000' and a.isstop=0 ", queryParams.filtermode);
                }
            }
            else
            {
                if (queryParams.parid == 0)
                    queryParams.parid = AppUtils.GetBaseInfoRootId(this.dbHelper, "ptype");
               
                sql = string.Format("where a.leveal<>0 and a.deleted=0 and a.parid = {0}  and a.profileid=@profileid and a.isstop=0 ", queryParams.parid);
            }
  
            string countClause = "select count(*) from ptype a " + sql;
            this.dbHelper.AddParameter("@profileid", profileId);

            return countClause;
        }
        /// <summary>
        /// This is a whitelist of seven modes, and any other value, null included, throws before
        /// the mode can reach the SQL text.
        /// </summary>
        public static void CheckFilterMode(string filterMode)
        {
            if (filterMode == "fullname") return;
            if (filterMode == "usercode") return;
            if (filterMode == "standard") return;
            if (filterMode == "type") return;
            if (filterMode == "area") return;
            if (filterMode == "quickquery") return;
            if (filterMode == "namepy") return;
            throw new Exception("无效的过滤模式！");
        }
    }
}

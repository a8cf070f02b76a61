/*
 * Builds one level of the product tree with opening consignment totals. QueryInitGoods selects the
 * child products of a parent and rolls up the inicommission quantities and amounts of every
 * product whose typeid starts with each row's typeid. It then optionally filters rows by quantity
 * and formats the cost columns through AppUtils.FormatCostPrice.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Controls;
using Carpa.Web;

namespace Narnia.IniPeriod
{
    /// <summary>
    /// 期初委托商品
    /// </summary>
    public class IniCommissionHelper
    {
        private DbHelper dbHelper;

        public IniCommissionHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable QueryInitGoods(parma queryParam)
        {
            UInt64 parid;
            // A parid of "0" or empty starts from the product root; any other value must parse as
            // UInt64 or Convert throws.
            if (queryParam.parid == "0" || string.IsNullOrEmpty(queryParam.parid))
                parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
            else
                parid = Convert.ToUInt64(queryParam.parid);

            // parid is a UInt64, so it is formatted into the SQL text as a number; rows with
            // leveal 0 are excluded.
            string condition = string.Format(" where a.leveal<>0 and a.deleted=0 and a.parid = {0}  and a.profileid=@profileid  ", parid);
            string orderby = "  order by a.rowindex";
            string btypeIdWhere = "";
            // A btypeid that is null, empty or "0" means no btypeid filter, which leaves
            // placeholder {1} empty.
            if (!string.IsNullOrEmpty(queryParam.btypeid) && queryParam.btypeid != "0")
            {
                btypeIdWhere = "  and  g.btypeid=@btypeid ";
                dbHelper.AddParameter("@btypeid", queryParam.btypeid);
            }

            // The inner query totals inicommission per product, and the prefix join on typeid lets
            // a category row collect the totals of every product beneath it. For example, a row
            // with typeid 00001 sums the entries for 0000100001 and 0000100002 as well as its own.
            string sql = string.Format(@"select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(a.preprice,0) preprice,
                                                           a.unit1 as ptypeunit,a.recprice,a.sonnum,a.parid,
                                                           ifnull(sum(k.qty),0) qty,ifnull(sum(k.costtotal),0) costtotal,ifnull(sum(k.taxtotal),0) taxtotal,tax
                                                    from ptype a  
                                                    left join (  select ifnull(sum(g.qty),0) qty,g.ptypeid,p.typeid,sum( g.costtotal) costtotal,sum( g.taxtotal) taxtotal,tax from inicommission g,ptype p 
                                                                      where g.ptypeId=p.id and p.profileid=@profileid and g.profileid=@profileid and g.type=@initype 
                                                                                {1}
                                                                 group by g.ptypeid,p.typeid  
                                                               ) k
                                                         on k.typeid like concat(a.typeid, '%') 
                                                    {0}
                                                    group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                 a.unit1,a.recprice,a.sonnum
                                                    {2} ", condition, btypeIdWhere, orderby);

            // @btypeid, when used, was bound above; every parameter is bound before ExecuteSQL
            // runs the statement.
            dbHelper.AddParameter("@initype", queryParam.initype);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt = dbHelper.ExecuteSQL(sql);
            // A showtype of "1" keeps only rows with zero quantity, and "2" keeps only rows with
            // positive quantity. The loops run backwards so RemoveAt does not shift rows that have
            // not yet been checked.
            if (queryParam.showtype == "1")
            {
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    if (Convert.ToDecimal(dt.Rows[i]["qty"]) != 0)
                        dt.Rows.RemoveAt(i);
                }
            }
            else if (queryParam.showtype == "2")
            {
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    if (Convert.ToDecimal(dt.Rows[i]["qty"]) <= 0)
                        dt.Rows.RemoveAt(i);
                }
            }
            return AppUtils.FormatCostPrice(dt, "taxtotal", "costtotal", "tax");
        }
    }
}

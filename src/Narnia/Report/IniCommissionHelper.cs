/*
 * Builds the commission or consign stock listing for one level of the ptype tree. QueryInitGoods
 * picks a parent id and lists that parent's non-deleted children. For each child it totals the
 * commission rows, of type initype and optionally one btypeid, for every product whose typeid
 * starts with the child's typeid. It then drops rows by showtype and formats cost columns, adding
 * taxtotal and price only when initype is "5".
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class IniCommissionHelper
    {
        DbHelper dbHelper;
        public IniCommissionHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable QueryInitGoods(parma queryParam)
        {

            ulong partypeid;
            // An empty parid or "0" starts from the ptype root found by GetBaseInfoRootId. Any
            // other value must parse as an unsigned number or Convert throws.
            if (queryParam.parid == "0" || string.IsNullOrEmpty(queryParam.parid))
                partypeid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
            else
                partypeid = Convert.ToUInt64(queryParam.parid);


            // Only direct children of partypeid are listed. Deeper descendants still count through
            // the typeid prefix join below.
            string sqlWhere1 = string.Format(@"where a.leveal<>0 and a.deleted=0 and a.parid = {0}  and a.profileid=@profileid  ", partypeid);

            string orderClause = "  order by a.rowindex";
            string sqlWhere = "";
            if (!string.IsNullOrEmpty(queryParam.btypeid) && queryParam.btypeid != "0")
            {
                sqlWhere = " and  g.btypeid=@btypeid ";

                dbHelper.AddParameter("@btypeid", queryParam.btypeid);
            }

            // The inner query sums commission per product typeid, and the prefix join rolls those
            // sums into each listed child. For example, a child with typeid 00001 gathers rows for
            // 00001 and 0000100001. The outer price is taxtotal/qty truncated to 4 places, falling
            // to 0 when qty is 0 because the division yields null.
            string sql = string.Format(@"select * ,IFNULL(TRUNCATE(taxtotal/qty,4),0) price from (
                                                           select a.id,a.typeid,a.usercode,a.fullname,a.standard,a.`type`,a.`area`, ifnull(a.preprice,0) preprice,
                                                           a.unit1 as ptypeunit,a.recprice,a.sonnum,
                                                           ifnull(sum(k.qty),0) qty,ifnull(sum(k.costtotal),0) costtotal,ifnull(sum(k.taxtotal),0) taxtotal
                                                    from ptype a  
                                                    left join (  select ifnull(sum(g.qty),0) qty,g.ptypeid,p.typeid, ifnull(sum( g.costtotal),0) costtotal,ifnull(sum( g.taxtotal),0) taxtotal from commission g,ptype p 
                                                                      where g.ptypeId=p.id and p.profileid=@profileid and g.profileid=@profileid and g.type=@initype 
                                                                                {1}
                                                                 group by p.typeid  
                                                               ) k
                                                         on k.typeid like concat(a.typeid, '%') 
                                                    {0}
                                                    group by a.id,a.usercode,a.fullname,a.standard,a.type,a.area, a.preprice,
                                                                 a.unit1,a.recprice,a.sonnum
                                                    {2} )tmp ", sqlWhere1, sqlWhere, orderClause);
            dbHelper.AddParameter("@initype", queryParam.initype);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt = dbHelper.ExecuteSQL(sql);
            // showtype "1" keeps only rows with qty 0, and "2" keeps only rows with qty above 0.
            // Rows are removed from the end backwards so the remaining indexes stay valid.
            if (queryParam.showtype == "1")
            {
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    if (Convert.ToDouble(dt.Rows[i]["qty"]) != 0)
                        dt.Rows.RemoveAt(i);
                }
            }
            else if (queryParam.showtype == "2")
            {
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    if (Convert.ToDouble(dt.Rows[i]["qty"]) <= 0)
                        dt.Rows.RemoveAt(i);
                }
            }
            if (queryParam.initype == "5")
                return AppUtils.FormatCostPrice(dt, "costtotal", "taxtotal", "price");
            else
                return AppUtils.FormatCostPrice(dt, "costtotal");
        }
    }
}

/*
 * Shows one product's stock split by its two property values, for one warehouse or for every
 * allowed warehouse. Initialize reads ptypeid and ktypeid, builds the title from user code and
 * name, and puts QueryStock's table and the product's property info into Context. QueryStock lists
 * each prop1/prop2 combination recorded for the product and left joins the summed quantities from
 * goodsstocks_detail.
 */
using Carpa.Web.Script;
using Narnia.BaseInfo;

namespace Narnia.Report
{
    [NeedLogin]
    public class StockGoodsDetailsQuery : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // A ktypeid of 0 makes QueryStock sum over all warehouses the user may see.
            ulong ptypeid = AppUtils.FetchValue<ulong>(pageParams, "ptypeid");
            ulong ktypeid = AppUtils.FetchValue<ulong>(pageParams, "ktypeid");

            Context["title"]
                = "商品明细 - [编号:" + AppUtils.FetchValue<string>(pageParams, "usercode")
                    + " 名称:" + AppUtils.FetchValue<string>(pageParams, "pfullname") + "]";

            Context["datasource"] = QueryStock(ptypeid, ktypeid);
            AppUtils.PreparePTypePropInfosContext(Context, ptypeid);
        }

        public System.Data.DataTable QueryStock(ulong ptypeid, ulong ktypeid)
        {
            //先只查询生产商品的库存，不要求有属性也可以查询出来
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string sql = string.Empty;
                // The union builds the combinations: pairs where the product has values for both
                // prop 1 and prop 2, and prop1-only or prop2-only rows with the other side 0. A
                // product with prop1 values red and blue and prop2 value L gives (red,L) and
                // (blue,L). A product with no property values still gives one row (0,0) through
                // the left join, and combinations with no stock show qty 0.
                sql = @"SELECT a.ptypeid AS ptypeid,IFNULL(a.prop1,0) AS prop1,IFNULL(a.prop2,0) AS prop2,IFNULL(gd.qty,0) as qty,v1.name AS prop1name,v2.name AS prop2name 
                            FROM
                            (SELECT p.id AS ptypeid,CAST(IFNULL(a.prop1,0) AS UNSIGNED) AS prop1,CAST(IFNULL(a.prop2,0) AS UNSIGNED) AS prop2  FROM
                            ptype p
                            left join
                            (
	                            SELECT a.PTypeID,a.Value AS prop1,b.Value AS prop2
	                            FROM ptype_ptypepropvalues a
	                            INNER JOIN ptype_ptypepropvalues b
	                            ON a.PTypeID=b.PTypeID AND a.PropID=1 AND b.PropID=2
	                            WHERE A.PROFILEID=@profileid
                            	
	                            UNION ALL
	                            SELECT a.PTypeID,a.Value AS prop1,0 AS prop2
	                            FROM ptype_ptypepropvalues a
	                            WHERE NOT EXISTS
	                            (
		                            SELECT b.ptypeid FROM ptype_ptypepropvalues b
		                            WHERE a.ptypeid=b.ptypeid AND b.propid=2
	                            ) AND A.PROFILEID=@profileid

	                            UNION ALL
	                            SELECT a.PTypeID,0 AS prop1,a.Value AS prop2
	                            FROM ptype_ptypepropvalues a
	                            WHERE NOT EXISTS
	                            (
		                            SELECT b.ptypeid FROM ptype_ptypepropvalues b
		                            WHERE a.ptypeid=b.ptypeid AND b.propid=1
	                            ) AND A.PROFILEID=@profileid
                            	
                            ) a on p.id = a.ptypeid AND p.profileid=@profileid where p.id=@ptypeid and p.profileid=@profileid
                           ) a
                            LEFT JOIN (SELECT ptypeid,prop1,prop2,SUM(IFNULL(qty,0)) AS qty  FROM goodsstocks_detail WHERE {0} profileid=@profileid GROUP BY ptypeid,prop1,prop2) gd 
                            ON a.ptypeid = gd.ptypeid AND a.prop1=gd.prop1 AND a.prop2=gd.prop2
                            LEFT JOIN ptype_propvalue v1 ON a.prop1=v1.id
                            LEFT JOIN ptype_propvalue v2 ON a.prop2=v2.id
                            ORDER BY prop1name DESC,prop2name 
                            ";

                BaseInfoLimitPower limit = new BaseInfoLimitPower();
                string ktypeids = limit.GetAllowIds(BaseInfoType.Stock);
                if (ktypeid != 0)
                {
                    // {0} is filled with a condition ending in AND so it joins onto
                    // "profileid=@profileid" in the stock subquery. Even a specific warehouse must
                    // also be in the allowed list, or its stock shows as 0.
                    sql = string.Format(sql, " ktypeid=@ktypeid AND ktypeid in ( " + ktypeids + " ) AND ");
                    dbHelper.AddParameter("@ktypeid", ktypeid);

                }
                else
                {
                    sql = string.Format(sql, " ktypeid in (" + ktypeids + " ) AND ");
                }

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);

                return dbHelper.ExecuteSQL(sql);
            }
        }

        private static IHashObject GetPropertysEnable(ulong ptypeid, DbHelper dbHelper)
        {
            string sql = "select prop1_enabled ,prop2_enabled,prop3_enabled from ptype where profileid = @profileid and id = @ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            return dbHelper.SelectFirstRow(sql);
        }
    }
}

/*
 * Builds and runs one SQL query over the leaf products of a profile. For each it returns stock
 * quantity and total, unit names and rates, average price, sale total and revenue rate, plus
 * quantities reduced by e-shop orders. filtermode selects products in one of three ways: an
 * explicit id list, a quick search over name, user code and pinyin, or a like match on a named
 * column. Stock is limited to one warehouse or to the warehouses the user may see. The table then
 * goes through AssQtyBuilder and FormatCostPrice.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class PTypeQueryHelper
    {
        private DbHelper dbHelper;

        public PTypeQueryHelper(DbHelper helper)
        {
            dbHelper = helper;
        }

        /*商品、商品分类、调出仓库、右上条件*/
        public DataTable QueryPTypes(PTypeQueryParams queryParams, ulong profileId)
        {
            // With no filtermode, an empty table with no columns is returned and no SQL runs.
            if (string.IsNullOrEmpty(queryParams.filtermode))
            {
                return new DataTable();
            }
            // filtermode is checked here, before the last branch below formats it into the SQL as
            // a column name.
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);
            string ktypeCondition = "";
            Narnia.BaseInfo.BaseInfoLimitPower limitHelper = new Narnia.BaseInfo.BaseInfoLimitPower();
            string ktypeids = limitHelper.GetAllowIds(Narnia.BaseInfo.BaseInfoType.Stock);
            // With a given warehouse, ktypeids becomes the text "@ktypeid", so the e-shop
            // subqueries below also use only that warehouse; with 0, they use every allowed
            // warehouse id.
            if (queryParams.ktypeid != 0) //有传入特定的仓库
            {
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
                ktypeCondition = " and c.ktypeid=@ktypeid ";
                ktypeids = "@ktypeid";
            }
            else
            {
                ktypeCondition = " and c.ktypeid in ( " + ktypeids + " )";
            }

            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));

            // sendqty is stock minus assigned e-shop quantity, and saleqty also subtracts unsent
            // e-shop send quantity; stock 10, assigned 3, unsent 2 gives sendqty 7 and saleqty 5.
            // revenuerate is (1 - total/(qty*preprice))*100, so total 80, qty 10, preprice 10
            // gives 20.00.
            string sql = "SELECT temp1.qty - IFNULL(temp2.qty,0) AS sendqty,temp1.qty - IFNULL(temp2.qty,0) - IFNULL(temp3.qty,0) AS saleqty,temp1.* " +
                "FROM   ( select a.qty, a.total as total,b.fullname,b.standard,b.type,b.area,round(ifnull(b.preprice,0),4) as preprice,b.usercode,b.typeid pid,b.id ptypeid, " +
                "b.unit1 as uname1, ifnull(u2.uname,'') as uname2, ifnull(u3.uname,'') as uname3,  1 as urate1, ifnull(u2.urate, 0) as urate2, ifnull(u3.urate,0) as urate3,  b.leveal," +
                "b.sonnum,round(ifnull(a.total / a.qty, 0), 4) price,  round(ifnull(b.preprice * a.qty, 0) ,2) saletotal,  " +
                "round(ifnull((1 - a.total / (a.qty * b.preprice)),0) * 100, 2) revenuerate,b.rowindex from  ( SELECT a.id,IFNULL(SUM(c.qty), 0) qty, IFNULL(SUM(c.total), 0) total FROM  " +
                "( select id,typeid from ptype where  leveal<>0 and sonnum=0 and deleted=0 and profileid=@profileid ";

            if (queryParams.filtermode == "ptypeids" && queryParams.ptypes != null && queryParams.ptypes.Length > 0)
            {
                // Each selected product becomes a numbered parameter, so no ids are written into
                // the SQL text.
                sql += " and id in (" + GetPTypeIds(queryParams.ptypes) + ")" + ") a ";
            }
            else if (queryParams.filtermode == "quickquery")
            {
                sql += " and (fullname like @filterstr or\r\n" +
                        "                                   usercode like @filterstr or\r\n" +
                        "                                   namepy like @filterstr)) a ";
            }
            else
            {
                // string.Format is safe here only because the SQL built so far contains no other
                // braces; adding any before this line would break the format.
                sql += " and {0} like @filterstr ) a ";
                sql = string.Format(sql, queryParams.filtermode);
            }

            // The left join keeps products with no stock rows, and IFNULL then reports their qty
            // and total as 0.
            sql += " left join goodsstocks c on c.ptypeid=a.id and c.profileid=@profileid " + ktypeCondition;
            sql += " group by a.id ) a " +
                    " left join ptype b on a.id=b.id " +
                    " left join unitprice u2 on b.id=u2.ptypeid and u2.ucode=2 " +
                    " left join unitprice u3 on b.id=u3.ptypeid and u3.ucode=3 ) as temp1 " +
                    " left join (SELECT ptypeid,IFNULL(SUM(qty),0) AS qty FROM eshoporder_assignedstocks WHERE " +
                    "  profileid=@profileid and ktypeid in ( " + ktypeids + ") " +
                    " GROUP BY ptypeid " +
                    " )  as temp2 ON temp1.ptypeid = temp2.ptypeid " +
                    "left join ( " +
                    " SELECT ptypeid,IFNULL(SUM(qty),0) AS qty FROM bakdly_eshoporder_send AS bak " +
                    " LEFT JOIN dlyndx_eshoporder_send AS send ON bak.profileid=send.profileid AND bak.vchcode = send.vchcode " +
                    " and bak.ktypeid in ( " + ktypeids + " ) " +
                    " and send.ktypeid in ( " + ktypeids + " ) " +
                    " WHERE bak.profileid=@profileid AND send.profileid=@profileid AND send.sendstatus=0 and send.isMergeSrc=0 " +
                    " GROUP BY bak.ptypeid " +
                    " ) AS temp3 ON temp1.ptypeid = temp3.ptypeid " +
                    " ORDER  BY temp1.rowindex ";

            // Every parameter added above sits on the shared dbHelper and is used by this single
            // query.
            var dt = dbHelper.ExecuteSQL(sql);

            Narnia.Common.AssQtyBuilder.Build(dt);
            return AppUtils.FormatCostPrice(dt,
                new string[] {"price","total","revenuerate"
                });
        }

        private string GetPTypeIds(object[] ptpyes)
        {
            string ids = "";
            int index = 0;
            foreach (IHashObject row in ptpyes)
            {
                string paramName = "@ptypeid" + index++;
                dbHelper.AddParameter(paramName, row["ptypeid"]);
                ids += paramName + ",";
            }
            return ids.TrimEnd(',');
        }
    }
}

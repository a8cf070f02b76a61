/*
 * Lists the direct children of one partner (btype) node, each with commission totals. DoQuery
 * defaults the parent to the btype root and selects that parent's non-deleted, non-freight
 * children in the current profile. For each child it then sums taxtotal and costtotal from
 * commission rows of the requested type whose partner typeid starts with the child's typeid, so
 * each figure covers the child's whole subtree. The filled table is passed through FormatCostPrice
 * before it is returned.
 */
#region

using System;
using System.Data;
using Carpa.Data;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using NarniaUtils;

#endregion

namespace Narnia.Report
{
     #region 委托客户查询

    [Serializable]
    public class CommissionBtypeParam
    {
        public string parid;
        public string type;
        /// <summary>
        /// "0" applies no row filter, "1" keeps rows with a nonzero total and "2" keeps rows with a
        /// zero total.
        /// </summary>
        public string showtype = "0";
    }

    [Serializable]
    public class CommissionBtypeDataSource : DbPagerDataSource<CommissionBtypeParam>
    {
        public CommissionBtypeDataSource(string type)
            : base(AppUtils.ConnectionString)
        {
            // The constructor sets only type. It becomes @type in every per-row commission query.
            this.queryParams.type = type;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("costtotal");
            items.Add("total");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // A null, empty or "0" parid is treated as the tree root, looked up for btype.
            if (string.IsNullOrEmpty(queryParams.parid)||queryParams.parid=="0")
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "btype").ToString();
            string rowFilter = string.Empty;

            dbHelper.AddParameter("@parid", queryParams.parid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // The 0.0000 literals create decimal costtotal and total columns that the loop below
            // overwrites row by row. Rows come back in rowindex order.
            string sql = "select a.id,a.usercode,a.fullname,a.sonnum,a.typeid,0.0000 costtotal,0.0000 total from btype a" +
                                        "\r\n                                                            where  a.leveal<>0 and a.deleted=0 and a.parid =@parid  and a.profileid=@profileid and isfreight=0 " +
                                        "\r\n                                                            group by a.id,a.usercode,a.fullname,a.sonnum order by a.rowindex";
            DataTable dt = new DataTable();
            dt = dbHelper.ExecuteSQL(sql);

            IHashObject hashObj = null;
            foreach (DataRow dr in dt.Rows)
            {
                // Each child's typeid prefix pulls in its descendants. For example, typeid "0001"
                // matches btype rows with typeid "0001" and "00010002".
                sql = string.Format("select ifnull(sum(taxtotal),0) total,ifnull(sum(costtotal),0) costtotal from commission where profileid=@profileid  and type=@type and btypeid in(select id from btype where typeid like '{0}%')", dr["typeid"].ToString());
                dbHelper.AddParameter("@type", queryParams.type);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                hashObj = dbHelper.SelectFirstRow(sql);
                // ifnull makes an empty sum return 0, so a child with no commission rows shows
                // zeros.
                if (hashObj != null)
                {
                    dr["total"] = hashObj["total"];
                    dr["costtotal"] = hashObj["costtotal"];
                }
            }
            // These DataView filter expressions compare total with the text '0'.
            if (queryParams.showtype == "1")
                rowFilter = " total <>'0' ";
            else if (queryParams.showtype == "2")
                rowFilter = "  total ='0' ";
            DataTable dtNew = AppUtils.FormatCostPrice(dt, new string[] { "costtotal", "total" });
            dt.DefaultView.RowFilter = rowFilter;
            return dtNew;
        }
    }
    #endregion
}

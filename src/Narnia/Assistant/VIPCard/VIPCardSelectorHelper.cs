/*
 * Pages the VIP card list for a selector, optionally filtered by card number or holder name. The
 * pager source keeps the search text in a serializable Param object and hands it to the helper on
 * each query, which builds and runs the joined SQL.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using System.Data;


namespace Narnia.Assistant.VIPCard
{
    /// <summary>
    /// 数据分页
    /// </summary>
    [Serializable]
    public class VIPCardSelectorPagerSource : DbPagerDataSource<Param>
    {
        public VIPCardSelectorPagerSource(string connectionString, string key)
            : base(connectionString)
        {
            this.queryParams.key = key;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            VIPCardSelectorHelper helper = new VIPCardSelectorHelper(dbHelper);
            return helper.DoQuery(queryParams.key);
        }
    }


    [Serializable]
    public class Param
    {
        public string key;
    }

    public class VIPCardSelectorHelper
    {
        private DbHelper dbHelper;

        public VIPCardSelectorHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="card"></param>
        public DataTable DoQuery(string card)
        {
            string sqlWhere = string.Empty;

            // Null or empty search text returns every card of the profile; otherwise one like
            // pattern is matched against both card number and holder name.
            if (!string.IsNullOrEmpty(card))
            {
                sqlWhere = " and (a.cardno like @card or a.holdername like @card) ";
                dbHelper.AddParameter("@card", AppUtils.GetLikeStr(card));
            }

            // Left joins keep cards whose customer or card type row is missing, with nulls in
            // those columns; both joined tables are first narrowed to the current profile.
            string sql = @"SELECT a.CardID,c.cardtypeid, a.CardNo, a.HolderName,  a.HolderTel,  b.FullName AS BFullName,
	                          c.CardTypeName 
                               FROM VIPCards a 
                               left JOIN (select * from btype where profileid=@profileid) b ON a.BtypeID = b.id
                               LEFT JOIN (select * from VIPCardTypes where profileid=@profileid) c ON a.CardTypeID = c.CardTypeID
                               WHERE a.profileid=@profileid " + sqlWhere;

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return dbHelper.ExecuteSQL(sql);
        }
    }
}

/*
 * Reads VIP card auto-discount rules for the current profile and checks their ranges per card
 * type, running SQL through a DbHelper passed in by the caller. Each method adds @profileid right
 * before it executes its query.
 */
using Carpa.Web.Script;
using System.Data;
using System.Text.RegularExpressions;
namespace Narnia.Assistant.VIPCard
{
    /// <summary>
    /// VIP卡管理
    /// </summary>
    public class VIPAutoDiscountHelper
    {
        /// <summary>
        /// Supplied by the caller and never disposed here.
        /// </summary>
        private DbHelper dbHelper;

        public VIPAutoDiscountHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// 查询会员活动
        /// </summary>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public DataTable DoQuery(string orderStr)
        {
            // Only an empty string or an "order by" list of word or dot names, each with optional
            // asc or desc, is kept. "order by a.cardtypeid desc" passes, while null or "order by
            // x;" becomes "".
            if (orderStr == null || !Regex.IsMatch(orderStr, @"^\s*(order\s+by\s+[\w\.]+(\s+(asc|desc))?(\s*,\s*[\w\.]+(\s+(asc|desc))?)*)?\s*$", RegexOptions.IgnoreCase))
                orderStr = "";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL("select a.*,b.cardtypename from vipcardautodiscounts a inner join vipcardtypes b on a.cardtypeid=b.cardtypeid  where a.profileid = @profileid" + orderStr);
        }
        /// <summary>
        /// 检查是否有相同卡种类重复的开始时间和结束时间
        /// </summary>
        /// <returns></returns>
        public IHashObject Check()
        {
            // Per card type, the sum of discountbegin must equal the sum of discountend minus the
            // largest end. Ranges 0–5 and 5–10 give 5 against 15-10=5 and pass; 0–5 and 3–10 give
            // 3 against 5, so that type's name is returned. Only the first flagged row comes back.
            string sql = @"select vipcardtypes.cardtypename from  ( select cardtypeid,sum(discountbegin) as begin ,(sum(discountend)-max(discountend)) as end from vipcardautodiscounts where profileid=@profileid group by cardtypeid ) a
                              inner join vipcardtypes on a.cardtypeid=vipcardtypes.cardtypeid where begin!=end and vipcardtypes.profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectFirstRow(sql);
        }
    }
}

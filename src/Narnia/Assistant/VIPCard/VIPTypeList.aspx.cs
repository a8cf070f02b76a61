/*
 * Lists, pages and deletes the VIP card types of the current profile. Initialize requires the view
 * right and passes the page a flag for each of the other rights. The pager source builds a helper
 * on the DbHelper it receives for each query. Delete opens its own DbHelper, checks that the
 * profile can be modified, and leaves it to the helper to confirm ownership and non-use before any
 * rows are removed.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Xml.Serialization;



namespace Narnia.Assistant.VIPCard
{
    /// <summary>
    /// The view/execute right is enforced on load; the insert, modify and print rights are
    /// passed to the page, and Delete checks the modify/delete right itself.
    /// </summary>
    [NeedLogin]
    public class VIPTypeList : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardType, LimitAction.ViewOrExecute);

            // These are only flags for the page; Delete below checks the modify/delete right again
            // on the server.
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardType, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardType, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardType, LimitAction.Print);
            base.Initialize();
            // The source keeps only the connection string, and its DoQuery is handed a DbHelper by
            // the pager base class.
            Context["datasource"] = new VIPTypeListPagerSource(AppUtils.ConnectionString);
        }


        [WebMethod]
        public void Delete(ulong cardtypeid)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardType, LimitAction.ModifyOrDelete);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Both the right check and the profile check run before the helper touches any
                // row.
                AppUtils.CheckProfileCanModify(dbHelper);
                VIPTypeListHelper helper = new VIPTypeListHelper(dbHelper);
                helper.Delete(cardtypeid);
            }
        }

 
    }

    #region VIPTypeListPagerSource

    [Serializable]
    public class VIPTypeListPagerSource : DbPagerDataSource
    {
        public VIPTypeListPagerSource(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// GetOrderClause's text is appended directly after the where clause with no separator, so
        /// it has to start with its own space.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            VIPTypeListHelper helper = new VIPTypeListHelper(dbHelper);
            string orderClause = GetOrderClause();
            return helper.DoQuery(orderClause);
        }
    }
    #endregion

    /// <summary>
    /// Works on a DbHelper owned by the caller; the helper never opens or disposes it.
    /// </summary>
    public class VIPTypeListHelper
    {
        DbHelper dbHelper = null;

        public VIPTypeListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(string orderStr)
        {
            string sql = "select * from vipcardtypes where profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL(sql+orderStr);
        }

        public void Delete(ulong cardtypeid)
        {
            // The order is ownership first, then use, then removal. The first check throws if this
            // profile has no type with this id, and the second throws if any card of the profile
            // still carries the type.
            string ownSql = "select 1 from vipcardtypes where profileid=@profileid and cardtypeid=@cardtypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardtypeid", cardtypeid);
            if (dbHelper.SelectFirstRow(ownSql) == null)
                throw new Exception("该类型不存在，不能删除！");
            IHashObject usedCheck = CheckVIPCardTypeUsed(cardtypeid);
            if (usedCheck != null)
                throw new Exception("该类型的卡已有使用，不能删除！");
            // Both deletes key on cardtypeid alone, removing the type row and its auto-discount
            // rows. The ownership check above is what ties them to the current profile.
            dbHelper.Delete("vipcardtypes", "cardtypeid", cardtypeid);
            dbHelper.Delete("vipcardautodiscounts", "cardtypeid", cardtypeid);
        }

        
        /// <summary>
        /// Delete treats a null result as meaning no card of this profile uses the type.
        /// </summary>
        public IHashObject CheckVIPCardTypeUsed(object cardtypeid)
        {
            string sql = "select 1 from vipcards where profileid=@profileid and cardtypeid=@cardtypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardtypeid", cardtypeid);
            return dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// 检查类型的积分设置是否可用
        /// </summary>
        /// <param name="cardtypeid"></param>
        public bool ChechIntegralEnable(object cardtypeid)
        {
            // Returns false once a single card of this type in the profile has nowtotal above zero
            // while the type has integral = 1. Returns true otherwise, including for a type with
            // no cards. Example: one card with nowtotal 5 on a type with integral 1 gives false.
            string querySql = @"select 1 from vipcards v inner join vipcardtypes type on v.cardtypeid = type.cardtypeid where v.profileid=@profileid 
                                and type.profileid=@profileid and v.cardtypeid=@cardtypeid and v.nowtotal>0 and type.integral=1 limit 1";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardtypeid", cardtypeid);
            IHashObject usedCard = dbHelper.SelectFirstRow(querySql);
            if (usedCard != null)
                return false;

            return true;
        }
    }

}

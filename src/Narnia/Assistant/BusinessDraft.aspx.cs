/*
 * Lists unposted business bill drafts by voucher type and lets the user delete one. Initialize
 * checks the view right, builds the type list with a leading "all" entry of 0, and puts a pager
 * data source and the modify and print flags into Context. DeleteDraft runs in a transaction: it
 * loads the draft's type, handler and inputter, asks CheckUserPower whether this user may change
 * it, deletes it, and invalidates the pager cache before committing.
 */
using System;
using System.Web.UI.WebControls;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Bill;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class BusinessDraft : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            #region 权限
            UserLimitPower.CheckLoginUserPower(LimitName.BusinessDraft, LimitAction.ViewOrExecute);
            #endregion
            //按分类获取单据类型列表
            IHashObjectList vchtypes = Narnia.Bill.BillTypeHelper.GetVchtypeAndNames();
            // The entry with vchtype 0 goes first so that the list's first choice means all types.
            HashObject all = new HashObject();
            all["vchtype"] = 0;
            all["vchtypename"] = "全部";
            vchtypes.Insert(0, all);
            Context["vchtypes"] = vchtypes;

            // If Vchtype is missing from the query string, Convert.ToInt32(null) gives 0, which
            // matches the "all" entry.
            int vchtype = Convert.ToInt32(Request.QueryString["Vchtype"]);

            Context["dataSource"] = new BusinessDraftPagerSource(AppUtils.ConnectionString, vchtype);

            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(
                LimitName.BusinessDraft, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(
               LimitName.BusinessDraft, LimitAction.Print);
        }

        [WebMethod]
        public bool CheckUserPower(HashObject data)
        {
           
            // Draft-specific checks run only when the general modify/delete right holds; otherwise
            // false is returned without reading data.
            bool canModifyOrDelete = UserLimitPower.GetLoginUserPower(LimitName.BusinessDraft, LimitAction.ModifyOrDelete);
            if (canModifyOrDelete)
            {
                int vchtype = AppUtils.FetchValue<int>(data, "vchtype");
                BillUtils.CheckBillViewPower(vchtype);
                ulong inputNo = AppUtils.FetchValue<ulong>(data, "inputno");
                ulong loginUserId = AppUtils.GetLoginUserId();
                ulong etypeid = AppUtils.FetchValue<ulong>(data, "etypeid");//经手人id
                // When the user is neither the handler nor the inputter, the view-others right is
                // enforced and the result becomes the modify-others right. For the user's own
                // draft, the result stays true.
                if (etypeid != loginUserId && inputNo != loginUserId)//如果经手人不是你，且不是你自己输入的，则要检查查看他人草稿权限
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.LookOthersBillDraft, LimitAction.ViewOrExecute, "您没有【查看他人单据草稿】的权限！");
                    canModifyOrDelete = UserLimitPower.GetLoginUserPower(LimitName.ModifyOthersBillDraft, LimitAction.ViewOrExecute);
                }
            }
            return canModifyOrDelete;
        }

        [WebMethod]
        public void DeleteDraft(ulong vchcode, string pagerId)
        {
            DbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(DbHelper);

                DbHelper.AddParameter("@vchcode", vchcode);
                DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // Because of the profileid and draft=1 filters, a posted bill or another profile's
                // row yields null. The general right then decides, and the null check below still
                // throws.
                HashObject draft = DbHelper.SelectFirstRow("select vchtype,etypeid,inputno from dlyndx where vchcode=@vchcode and profileid=@profileid and draft=1");
                //他人的草稿按修改他人草稿的权限检查
                bool canModifyOrDelete = draft != null ? CheckUserPower(draft) : UserLimitPower.GetLoginUserPower(
                LimitName.BusinessDraft, LimitAction.ModifyOrDelete);
                AppUtils.CheckError(!canModifyOrDelete, "您没有删除业务草稿的权限！");

                // A missing draft and a failed delete both throw, and the catch turns either into
                // a rollback.
                if (draft == null || !BillUtils.DeleteDraft(DbHelper, vchcode))
                    throw new Exception("删除草稿失败，草稿已经过账或已被删除！");
                if (pagerId != null)
                {
                    // Skipped when the single-argument overload passes null.
                    InvalidatePagerDataSourceCache(pagerId);
                }
                DbHelper.CommitTransaction();
            }
            catch
            {
                // Any failure, including permission errors, rolls back and rethrows the original
                // exception.
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        public void DeleteDraft(ulong vchcode)
        {
            DeleteDraft(vchcode, null);
        }
    }

    [Serializable]
    public class BusinessDraftQueryParams
    {
        public int vchtype;

        public string number;

        public string etypeid;

        public string summary;

        /// <summary>
        /// These defaults span every date, so no date limit applies until they are set.
        /// </summary>
        public DateTime begin = DateTime.MinValue;
        public DateTime end = DateTime.MaxValue;
    }

    [Serializable]
    public class BusinessDraftPagerSource : SqlPagerDataSource<BusinessDraftQueryParams>, ISqlPagerDataAfterLoad
    {
        public BusinessDraftPagerSource(string connectionString, int vchtype)
            : base(connectionString)
        {
            queryParams = new BusinessDraftQueryParams();
            this.queryParams.vchtype = vchtype;
        }

        /// <summary>
        /// The SELECT is rebuilt from queryParams on each prepare, so filter changes take effect on
        /// the next load.
        /// </summary>
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            BusinessDraftPageHelper pageHelper = new BusinessDraftPageHelper(dbHelper);
            pagerParams.SelectClause = pageHelper.QueryBusinessInfos(this.queryParams);
        }

        #region IDataAfterLoad 成员

        /// <summary>
        /// Loaded rows are left unchanged.
        /// </summary>
        public void AfterLoad(DbHelper dbHelper, SqlPagerParams pagerParams, System.Data.DataTable table)
        {
        }

        #endregion
    }



}

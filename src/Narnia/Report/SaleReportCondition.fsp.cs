/*
 * Backs two report condition pages. One page shows whether the e-shop report is offered and
 * whether stock data is limited; the other shows the current period and checks a month the user
 * types. A month is valid from 1 up to one past the highest period recorded in monthproc for the
 * profile.
 */
namespace Narnia.Report {
    using System;
    using Carpa.Web.Script;
    using Carpa.Web.Ajax;
    using Narnia.BaseInfo;
    
    
    [NeedLogin()]
    public class SaleReportSelectCondition : Page {

        public override void Initialize() {
            //显示报表
            base.Context["isShowReport_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);

            base.Initialize();
        }

        [WebMethod()]
        public bool JudgeStockIsForbid()
        {
            // 是否被限制
            return new BaseInfoLimitPower().HaveLimitForbidden(BaseInfoType.Stock);
        }
    }

    [NeedLogin()]
    public class SaleReportCondition : Page {
        
        public override void Initialize() {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The period comes from AppUtils.GetPeriod on a helper disposed right after the
                // read.
                Context["month"] = AppUtils.GetPeriod(dbHelper);
            }
        }

        [WebMethod()]
        public void CheckMonth(int month)
        {
            try
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    // Validation failures surface to the caller as exceptions carrying a message
                    // for the user.
                    SaleReportSelectorelper helper = new SaleReportSelectorelper(dbHelper);
                    helper.CheckMonth(month);
                }
            }
            catch
            {
                throw;
            }
        }
    }

    public class SaleReportSelectorelper
    {
        private DbHelper dbHpler;
        private ulong profileId;

        public SaleReportSelectorelper(DbHelper dbHelper)
        {
            this.dbHpler = dbHelper;
            // The profile id is fixed when the helper is built and used in every check.
            profileId = AppUtils.GetProfileId();
        }

        public void CheckMonth(int month)
        {
            dbHpler.AddParameter("@month", month);
            dbHpler.AddParameter("@profileId", profileId);
            // With no monthproc rows MAX returns NULL, which arrives as DBNull, so only month 1 is
            // accepted.
            object result = dbHpler.ExecuteScalerSQL("select(max(period)+1) as period from monthproc where profileid=@profileId");
            if (result == DBNull.Value)
            {
                if (month != 1)
                {
                    throw new Exception("请输入合法的月份！");
                }
            }
            else
            {
                // Example: with a highest period of 3, months 1 to 4 pass and 0 or 5 throw.
                if (month > Convert.ToInt32(result)
                    || month < 1)
                    throw new Exception("请输入合法的月份！");
            }
        }
    }
}

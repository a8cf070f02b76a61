/*
 * Shows and saves per-category service rates for the current profile. Initialize loads every
 * ptype_taobaoclass row of the profile and also publishes the row count, and SaveConfig writes the
 * edited rates back in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Carpa.Utils;
using Narnia.BaseInfo;

namespace Narnia.EShop
{
    [NeedLogin]
    public class ServiceRateConfig : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.ServiceRateConfig, LimitAction.ViewOrExecute);
            IHashObjectList list = GetServiceRateList();
            Context["datasource"] = list;
            Context["MaxRowCount"] = list.Count;
        }

        public IHashObjectList GetServiceRateList()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                return dbHelper.Select("SELECT * FROM ptype_taobaoclass WHERE profileid=@profileid");
            }
        }

        [WebMethod]
        public void SaveConfig(HashObjectList List)
        {
            // This permission comes from the ServiceRateConfig key of the Other limit set, not
            // from the view permission that Initialize checks.
            IHashObject limit = UserLimitPower.GetLoginUserPower(LimitType.Other, LimitAction.ModifyOrDelete);
            if (!(bool)limit["ServiceRateConfig"])
                throw new Exception("您没有修改商城扣点配置的权限");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    // The check runs inside the transaction, so a profile that cannot be modified
                    // raises before any row changes, and the catch rolls back.
                    AppUtils.CheckProfileCanModify(dbHelper);
                    foreach (HashObject obj in List)
                    {
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@taobao_cid", obj.GetValue<ulong>("taobao_cid"));
                        // Rates are stored rounded to four decimal places, so 0.123456 becomes
                        // 0.1235. A taobao_cid with no row in the profile simply updates nothing.
                        dbHelper.AddParameter("@technicalservicerate", Math.Round(obj.GetValue<decimal>("technicalservicerate"), 4));
                        dbHelper.ExecuteNonQuerySQL("UPDATE ptype_taobaoclass SET technicalservicerate=@technicalservicerate WHERE profileid=@profileid AND taobao_cid=@taobao_cid");
                    }
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}

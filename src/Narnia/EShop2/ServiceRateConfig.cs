/*
 * Backs a page that lists and edits the current profile's rows of ptype_taobaoclass, which holds
 * marketplace categories and their technical service rate. Initialize loads all of the profile's
 * rows into Context for display. The web methods save rates, delete one category or add
 * categories, always scoped by profileid from AppUtils.GetProfileId. Each web method first checks
 * the ServiceRateConfig flag in the user's Other/ModifyOrDelete powers and calls
 * AppUtils.CheckProfileCanModify before writing. Save and add run one transaction over the whole
 * list, so a single bad row rolls back every row in the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Narnia.AssistFunction;
using Carpa.Web.MVC;
using Carpa.Web.Ajax;

namespace Narnia.EShop2
{
    [NeedLogin]
    public class ServiceRateConfig : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // Viewing needs only ViewOrExecute on this limit; the write methods below check a
            // separate flag.
            UserLimitPower.CheckLoginUserPower(LimitName.ServiceRateConfig, LimitAction.ViewOrExecute);
            IHashObjectList list = GetServiceRateList();
            Context["datasource"] = list;
            // MaxRowCount is the number of category rows loaded for this profile, and is zero when
            // the profile has none.
            Context["MaxRowCount"] = list.Count;
        }
        //获取扣点列表
        public IHashObjectList GetServiceRateList()
        {
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // Rows are filtered only by profile, so each account sees just its own categories.
                return dbHelper.Select("SELECT * FROM ptype_taobaoclass WHERE profileid=@profileid");
            }
        }
        //保存扣点
        [WebMethod]
        public void SaveConfig(HashObjectList List)
        {
            // The write flag is read by key ServiceRateConfig from the LimitType.Other power set,
            // not from the LimitName that Initialize checks.
            IHashObject userPower = UserLimitPower.GetLoginUserPower(LimitType.Other, LimitAction.ModifyOrDelete);
            if (!(bool)userPower["ServiceRateConfig"])
                throw new Exception("您没有修改商城扣点配置的权限");
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    // This runs inside the transaction, so if it throws, the catch below rolls
                    // back and rethrows.
                    AppUtils.CheckProfileCanModify(dbHelper);
                    foreach (HashObject data in List)
                    {
                        dbHelper.AddParameter("@taobao_cid", data.GetValue<ulong>("taobao_cid"));
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        // Each row must already exist for this profile. A missing cid aborts the
                        // whole save, and the message names the category.
                        int num = dbHelper.ExecuteIntSQL("select count(1) from ptype_taobaoclass where profileid=@profileid and taobao_cid=@taobao_cid");
                        if (num == 0)
                            throw new Exception("淘宝类目:" + data.GetValue<string>("taobao_cname") + "不存在");

                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@taobao_cid", data.GetValue<ulong>("taobao_cid"));
                        // The rate is rounded to four decimals before it is stored; for example,
                        // 0.123456 becomes 0.1235.
                        dbHelper.AddParameter("@technicalservicerate", Math.Round(data.GetValue<decimal>("technicalservicerate"),4));
                        dbHelper.ExecuteNonQuerySQL("UPDATE ptype_taobaoclass SET technicalservicerate=@technicalservicerate WHERE profileid=@profileid AND taobao_cid=@taobao_cid");

                    }
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    // Rolls back every row of the batch and rethrows, so the caller gets the
                    // original error.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
        //删除淘宝类目
        [WebMethod]
        public void DelTaoBaoClass(ulong cid)
        {
            IHashObject userPower = UserLimitPower.GetLoginUserPower(LimitType.Other, LimitAction.ModifyOrDelete);
            if (!(bool)userPower["ServiceRateConfig"])
                throw new Exception("您没有修改商城扣点配置的权限");
            string cmdText = string.Empty;
            // Deletion uses no explicit transaction: an existence check runs first, then a single
            // DELETE.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                AppUtils.CheckProfileCanModify(dbHelper);
                dbHelper.AddParameter("@taobao_cid", cid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // Deleting a cid that the profile doesn't have throws, instead of quietly
                // affecting zero rows.
                int num = dbHelper.ExecuteIntSQL("select count(1) from ptype_taobaoclass where profileid=@profileid and taobao_cid=@taobao_cid");
                if (num == 0)
                    throw new Exception("淘宝类目不存在");

                cmdText = "DELETE FROM ptype_taobaoclass WHERE taobao_cid=@taobao_cid AND profileid=@profileid";
                dbHelper.AddParameter("@taobao_cid", cid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(cmdText);
            }
        }
        //添加淘宝类目
        [WebMethod]
        public void AddTaoBaoClass(HashObjectList TaoBaoClassList)
        {
            IHashObject userPower = UserLimitPower.GetLoginUserPower(LimitType.Other, LimitAction.ModifyOrDelete);
            if (!(bool)userPower["ServiceRateConfig"])
                throw new Exception("您没有修改商城扣点配置的权限");
            // New categories start with all three property flags off and a service rate of 0.00.
            // The rate is set afterwards through SaveConfig.
            string cmdText = @"INSERT INTO ptype_taobaoclass(taobao_cid,taobao_cname,prop1_enabled,prop2_enabled,prop3_enabled,profileid,Technicalservicerate) 
                            VALUES(@taobao_cid,@taobao_cname,0,0,0,@profileid,0.00)";
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    foreach (HashObject data in TaoBaoClassList)
                    {
                        dbHelper.AddParameter("@taobao_cid", data.GetValue<ulong>("taobao_cid"));
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        // This check runs in the same transaction as the earlier inserts. A cid
                        // repeated within one list is therefore found on its second occurrence,
                        // which aborts the whole batch.
                        int num = dbHelper.ExecuteIntSQL("select count(1) from ptype_taobaoclass where profileid=@profileid and taobao_cid=@taobao_cid");
                        if (num > 0)
                            throw new Exception("淘宝类目:" + data.GetValue<string>("taobao_cname") + "已存在");

                        dbHelper.AddParameter("@taobao_cid", data.GetValue<ulong>("taobao_cid"));
                        dbHelper.AddParameter("@taobao_cname", data.GetValue<string>("taobao_cname"));
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.ExecuteNonQuerySQL(cmdText);
                    }
                    dbHelper.CommitTransaction();
                }
                catch (Exception)
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}

/*
 * Runs a login-only page that upgrades shop data in one database transaction and then pushes
 * on-sale changes to each shop. The upgrade helper fills a shared list with per-shop SKU and item
 * updates. The page sends them through a Taobao gateway only after the commit, so a rolled-back
 * upgrade never reaches the shops.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using System.Data;
using Carpa.Web.Ajax;
using Narnia;
using Narnia.EShop2;

namespace Narnia.Assistant
{
    /// <summary>
    /// 易商通3.0_易商通5.0升级页面cs
    /// </summary>
    [NeedLogin]
    public class Eshop5Upgrade : DbPage
    {
        public override void Initialize()
        {
            Context["ProductName"] = ProductController.GetProductName();
            Context["ProductSubName"] = ProductController.GetProductSubName();
            
            base.Initialize();
        }


        /// <summary>
        /// 升级操作
        /// </summary>
        [WebMethod]
        public void Upgrade(bool delStopPtype)
        {
            // 需要取消"在售"状态的商品信息
            HashObjectList goodses = new HashObjectList();
            
            DbHelper.BeginTransaction();
            try
            {
                //年节初化完成前不能做升级操作
                int iniOver = AppUtils.GetSysData<int>(DbHelper, "iniover","0");
                // A missing setting falls back to "0" and passes; any other value aborts before
                // the helper runs.
                if(iniOver!=0)
                    throw new Exception("系统升级之前请先进行年节存操作!");

                EShop5UpgradeHelper helper = new EShop5UpgradeHelper(DbHelper);
                helper.Upgrade(delStopPtype, goodses);
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }

            //更新在售状态
            foreach(IHashObject item in goodses)
            {
                // Each entry must hold eshopid and both update lists. A failure here comes after
                // the commit, so the database keeps the upgrade even if a shop is not updated.
                UInt64 eShopId = item.GetValue<UInt64>("eshopid");
                List<EShopPTypeSku> skusForUpdate = (List<EShopPTypeSku>)item["skusForUpdate"];
                List<EShopPType> ptypesForUpdate = (List<EShopPType>)item["ptypesForUpdate"];
                
                TaobaoGateway taobaoGateway = EShopUtils.CreateTaobaoGateway(DbHelper,eShopId);
                taobaoGateway.ModifySkus(skusForUpdate, false);
                taobaoGateway.ModifyPtype(ptypesForUpdate, false);
            }
        }

    }

}

/*
 * Serves the page for downloading or linking products of order items, plus its two Ajax calls.
 * Initialize puts the user's rights and layout flags in Context for the page markup. Both Ajax
 * calls hand the posted items to OrderPtypesDownloadHelper. DownloadAndSaveSetting wraps the
 * helper's writes in one database transaction.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using Carpa.Logging;
using Narnia.EShop;
using Carpa;

namespace Narnia.EShop{
    public class OrderPtypesDownload : Page{
        public override void Initialize(){
            base.Initialize();           
        
            bool combineOuterId = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);
            Context["downloadViewOrExecute"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeDownload, LimitAction.ViewOrExecute);
            Context["relationViewOrExecute"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.ViewOrExecute);
           
            // The three checks run in order, and later ones overwrite earlier ones. With both
            // parameters present, the first block stands (heights 240 and 150). With only
            // notloadptypes present, the second block stands. Without notloadptypes, the third
            // block wins even when message is also missing: messageVisible is true and both
            // heights are 420.
            if (Request["message"] != null && Request["notloadptypes"] != null){
                Context["messageVisible"] = true;
                Context["notloadptypesvisible"] = true;
                Context["height"] = 240;
                Context["messagePHeight"] = 150;
            }
            if (Request["message"] == null){
                Context["messageVisible"] = false;
                Context["notloadptypesvisible"] = true;
                Context["height"] = 420;
                Context["messagePHeight"] = 150;
            }
            if (Request["notloadptypes"] == null){
                Context["messageVisible"] = true;
                Context["notloadptypesvisible"] = false;
                Context["height"] = 420;
                Context["messagePHeight"] = 420;
            }
            // This flag is the negation of the outer-id combining setting.
            Context["cominEnable"] = combineOuterId ? false : true;
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.ModifyOrDelete);
        }

        [Carpa.Web.Ajax.WebMethodAttribute]
        public List<EShopOrder> GetReloadList(HashObjectList list){
            // The trade list is built only from the posted data, so no transaction is opened.
            using (var dbHelper = AppUtils.CreateDbHelper()){
                OrderPtypesDownloadHelper helper = new OrderPtypesDownloadHelper(dbHelper);
                    return helper.GetTradeList(list);
            }
        }
       
        [Carpa.Web.Ajax.WebMethodAttribute]
        public List<EShopOrder> DownloadAndSaveSetting(IHashObject ptypeParam, HashObjectList list, 
                                                                    bool combineOuterId, ulong eshopId){
            // Downloading needs the download right; only linking items to existing products (no
            // ptypeParam) needs the relation right. These are the two rights the page shows.
            UserLimitPower.CheckLoginUserPower(ptypeParam != null ? LimitName.PTypeDownload : LimitName.PTypeRelation, LimitAction.ViewOrExecute);
            using (var dbHelper = AppUtils.CreateDbHelper()){
                // Downloads and relation inserts succeed or roll back as one unit.
                dbHelper.BeginTransaction();
                try{
                    OrderPtypesDownloadHelper helper = new OrderPtypesDownloadHelper(dbHelper);
                    List<EShopOrder> result = helper.DoDownloadAndSaveSetting(ptypeParam, list, combineOuterId, eshopId);
                    dbHelper.CommitTransaction();
                    return result;
                }catch (Exception e){
                    // Any failure is logged and the whole save is rolled back. The exception then
                    // goes back to the Ajax caller.
                    Log.Info(e);
                    dbHelper.RollbackTransaction();
                    throw e;
                }
            }
        }

   
    }
}

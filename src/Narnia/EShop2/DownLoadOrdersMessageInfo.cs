/*
 * Resumes an order download as a background task after the user has set item links by hand. ReLoad
 * takes the TaskAgent cached in the session under "orderloadagent" and resets its result and
 * stop/finish flags. It copies the trades, already-loaded orders, shop id, receiver fields and
 * auto-audit flag from the agent's TempObject into fields, opens a new DbHelper and hands DoSave
 * to the agent. DoSave then runs DownLoadOrdersMessageInfoHelper.Save with those fields and
 * reports any exception as progress messages.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;
namespace Narnia.EShop2
{
    public class DownLoadOrdersMessageInfo : DbPage
    {
        /// <summary>
        /// These fields carry the state copied in ReLoad, because DoSave receives only the agent as
        /// its argument.
        /// </summary>
        DbHelper dbHelper;
        ulong profileid;
        List<EShopOrder> trades;
        IHashObjectList loadedTrades;
        ulong eshopId;
        string reseiver;
        string reseivermobile;
        string reseivereshopaccount;
        string reseiveraddress;
        HashObjectList list;
        bool update = false;
        bool cekAutoAudit;
        private ulong loginuserid;
        public override void Initialize()
        {
            base.Initialize();
        }
        [WebMethod]
        public void ReLoad(HashObjectList list, bool update)
        {
            // Without a cached agent there is no pending download to continue, so the call returns
            // without doing anything.
            if (SessionCacheManager.Get("orderloadagent") == null) return;
            TaskAgent orderloadagent = (TaskAgent)SessionCacheManager.Get("orderloadagent");
            IHashObject param = orderloadagent.TempObject;
            orderloadagent.ReturnObj=new HashObject();
            orderloadagent.IsStop = false;
            orderloadagent.Finished = false;
            this.trades = (List<EShopOrder>)param["tradesList"];
            this.loadedTrades = (IHashObjectList)param["loadedTrades"];
            // The shop id is parsed from its string form, so a missing or non-numeric value throws
            // here before any task starts.
            this.eshopId = ulong.Parse(param["eshopId"].ToString());
            this.reseiver = param["reseiver"].ToString();
            this.reseivermobile = param["reseivermobile"].ToString();
            this.reseivereshopaccount = param["reseivereshopaccount"].ToString();
            this.reseiveraddress = param["reseiveraddress"].ToString();
            this.cekAutoAudit = param.GetValue<bool>("cekautoaudit");
            this.loginuserid = AppUtils.GetLoginUserId();
            this.list = list;
            this.update = update;
            // A fresh DbHelper is created here rather than reusing the page's own, and DoSave
            // disposes it when the save ends.
            this.dbHelper = AppUtils.CreateDbHelper();
            this.profileid = AppUtils.GetProfileId();
            this.loginuserid = AppUtils.GetLoginUserId();
            ExecuteHandler handler = new ExecuteHandler(DoSave); 
            orderloadagent.Execute(handler);
            
        }

        public void DoSave(TaskAgent orderloadagent)
        {
            try
            {
                // The using block disposes the DbHelper opened in ReLoad, whether Save succeeds or
                // throws.
                using (DbHelper dbHelper = this.dbHelper)
                {
                    DownLoadOrdersMessageInfoHelper helper = new DownLoadOrdersMessageInfoHelper(dbHelper, this.profileid, orderloadagent, this.cekAutoAudit, this.loginuserid);
                    helper.Save(this.list, this.loadedTrades, this.update, this.trades, this.eshopId, this.reseiver, this.reseivermobile, this.reseivereshopaccount, this.reseiveraddress);
                }
            }
            catch (Exception e)
            {
                // Errors are not rethrown: the exception text and a failure notice are appended to
                // the agent's progress messages instead.
                orderloadagent.AppendProgressMsg(e.Message);
                orderloadagent.AppendProgressMsg("订单下载失败!");
            }
        }

    }
}

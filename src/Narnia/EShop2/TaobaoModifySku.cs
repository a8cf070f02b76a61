/*
 * Fills in missing merchant codes on Taobao items. It downloads the shop's items for the chosen
 * status, gives a new Cuid string to every SKU or SKU-less item whose code is empty, and sends
 * each change through the Top API via TaskDispatcher. GetSkuList runs one pass: it resets the
 * counters, builds the lists, dispatches SKU updates before item updates, and then downloads again
 * to count what still has no code. It calls itself to start further passes. The two worker
 * callbacks share the agent, MsgId, the Doing counter and errorList, and they catch API errors so
 * that the remaining tasks still run.
 */
using carpa = Carpa.Web.Script;
using System;
using System.Collections.Generic;
using System.Collections;
using Narnia.Common;
using Taobao.Top.Api;
using Carpa.Web.Script;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Response;
using Carpa.Web.Data;

namespace Narnia.EShop2
{
    /// <summary>
    /// 更新淘宝商家编码
    /// </summary>
    public class TaobaoModifySku
    {
        private Carpa.Web.Script.DbHelper dbHelper;
        private TaskAgent agent;
        private ulong profileid;
        private string status; //更新的商品状态
        private string sellerCid; //更新商品的店内分类

        /// <summary>
        /// Reading Doing increments this counter before returning it, so each worker's progress
        /// message shows the next task number; setting it resets the count for a new pass.
        /// </summary>
        private int doing = 0; //正在处理的任务
        public int Doing
        {
            get
            {
                lock (this)
                {
                    doing++;
                }
                return doing;
            }
            set
            {
                lock (this)
                {
                    doing = value;
                }
            }
        }

        private int needModifyCount = 0;  //需要更新的商品数量

        private int successCount = 0;  //成功更新的商品数量
        public int SuccessCount
        {
            get
            {
                return successCount;
            }
            set
            {
                lock (this)
                {
                    successCount = value;
                }
            }
        }

        private int failCount = 0;  //更新商家编码失败的商品数
        public int FailCount
        {
            get
            {
                return failCount;
            }
            set
            {
                lock (this)
                {
                    failCount = value;
                }
            }
        }

        /// <summary>
        /// Counts passes in which every item failed. It is only incremented, so one instance
        /// retries fully failed passes at most twice.
        /// </summary>
        private int count = 0; //更新重试次数

        /// <summary>
        /// Makes the opening notice appear only on the first call, not on the recursive passes.
        /// </summary>
        private bool isFirst = true;

        private int msgId = 0;

        /// <summary>
        /// 进度提示消息Id
        /// </summary>
        public int MsgId
        {
            get
            {
                return msgId;
            }
            set
            {
                lock (this)
                {
                    msgId = value;
                }
            }
        }

        /// <summary>
        /// Wrapped with ArrayList.Synchronized, so the Add calls made by the worker callbacks are
        /// serialized.
        /// </summary>
        public ArrayList errorList = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// Both lists are replaced through the out parameters on every GetPtypeList call.
        /// </summary>
        private List<EShopPTypeSku> skuList = new List<EShopPTypeSku>();
        private List<EShopPType> ptypeList = new List<EShopPType>();

        private TaobaoGateway gateway;

        /// <summary>
        /// status selects which sale lists are downloaded (see GetPtypeList); sellerCid is passed
        /// to every download.
        /// </summary>
        public TaobaoModifySku(Carpa.Web.Script.DbHelper dbHelper, TaskAgent agent, ulong profileid, string status, string sellerCid)
        {
            this.dbHelper = dbHelper;
            this.agent = agent;
            this.profileid = profileid;
            this.status = status;
            this.sellerCid = sellerCid;
        }

        public bool GetSkuList(ulong eshopId)
        {
            if (isFirst)
            {
                agent.AppendProgressMsg("检查是否存在商家编码为空的商品,系统将会自动生成商家编码并更新到淘宝...");
            }

            msgId = 0;
            FailCount = 0;
            SuccessCount = 0;
            // Assigning zero resets the counter, so task numbering restarts at 1 in each pass.
            Doing = 0;

            if (agent.IsStop)
            {
                agent.AppendProgressMsg("更新商家编码已中止!");
                return true;
            }
            // The gateway and the client are created again for each pass and are handed to every
            // task object.
            gateway = EShopUtils.CreateTaobaoGateway(this.dbHelper, eshopId, profileid);
            TopJsonRestClient client = new TopJsonRestClient(gateway.taobaoGetway, gateway.taobaoAppKey, gateway.taobaoAppSecret);

            GetPtypeList(gateway);

            // Example: 3 SKUs and 2 SKU-less items without codes give needModifyCount 5. A count
            // of 0 ends the recursion, which is the normal way a run finishes.
            needModifyCount = skuList.Count + ptypeList.Count; 
            if (needModifyCount == 0)
            {
                agent.AppendProgressMsg("商家编码更新完成!");
                return true; //更新完成
            }
            // The list is cleared only when a pass has work to do, so after a final pass that
            // finds nothing, it still holds the previous pass's errors.
            errorList.Clear(); 
            // This progress line is the one the workers rewrite through MsgId with their current
            // task number.
            MsgId = agent.AppendProgressMsg("本次更新商品记录总数 {0} 条,当前更新第 {1} 条...", needModifyCount, 1);

            if (skuList.Count != 0)
            {
                if (agent.IsStop)
                {
                    agent.AppendProgressMsg("更新商家编码已中止!");
                    return true;
                }
                ArrayList skuArrList = new ArrayList();
                foreach (EShopPTypeSku sku in skuList)
                {
                    ObjSku_OuterId objSku_Outerid = new ObjSku_OuterId();
                    ItemSkuUpdateRequest req = new ItemSkuUpdateRequest();
                    req.NumIid = sku.NumIId; ;
                    req.Properties = sku.Properties;
                    req.OuterId = sku.OuterSkuId;
                    objSku_Outerid.Title = sku.Name;
                    objSku_Outerid.ItemSkuUpdateRequest = req;
                    objSku_Outerid.Gateway = gateway;
                    objSku_Outerid.Client = client;

                    skuArrList.Add(objSku_Outerid);
                }
                // SKU tasks are built and Execute is called before the item tasks are built, so
                // SKU updates are dispatched first.
                TaskDispatcher skuDispatcher = new TaskDispatcher(new TaskHandler(ModifySkuOuterId), 5, skuArrList.ToArray());
                skuDispatcher.Execute();
            }

            if (ptypeList.Count != 0)
            {
                if (agent.IsStop)
                {
                    agent.AppendProgressMsg("更新商家编码已中止!");
                    return true;
                }
                ArrayList ptypeArrList = new ArrayList();
                foreach (EShopPType ptype in ptypeList)
                {
                    ObjPtype_OuterId objPtype_OuterId = new ObjPtype_OuterId();
                    ItemUpdateRequest req = new ItemUpdateRequest();
                    // A non-numeric Num_Iid throws here and ends the pass.
                    req.NumIid = long.Parse(ptype.Num_Iid);
                    req.OuterId = ptype.OutId;
                    objPtype_OuterId.ItemUpdateRequest = req;
                    objPtype_OuterId.Client = client;
                    objPtype_OuterId.Gateway = gateway;
                    objPtype_OuterId.Title = ptype.Name;

                    ptypeArrList.Add(objPtype_OuterId);
                }
                TaskDispatcher ptypeDispatcher = new TaskDispatcher(new TaskHandler(ModifyPtypeOuterId), 5, ptypeArrList.ToArray());
                ptypeDispatcher.Execute();
            }

            //最后处理结果
            agent.ModifyProgressMsg(msgId, "正在检查商家编码更新结果...");
            // The second download acts as the result check. Items whose codes were written now
            // have a code and drop out, while those still missing one get fresh Cuids that the
            // next pass will use.
            GetPtypeList(gateway);

            FailCount = skuList.Count + ptypeList.Count;
            // Example: needModifyCount 10 with 3 still missing gives FailCount 3 and SuccessCount
            // 7. If the re-download finds 12 because new items appeared, SuccessCount becomes 0
            // and FailCount is capped at 10.
            SuccessCount = needModifyCount - FailCount < 0 ? 0 : needModifyCount - FailCount;
            if (FailCount > needModifyCount)
                FailCount = needModifyCount;
            if (FailCount != 0)
            {
                if (count < 2)
                {
                    agent.ModifyProgressMsg(MsgId, "本次更新商品记录总数 {0} 条,成功更新 {1} 条,失败 {2} 条,系统将自动重试!", needModifyCount, SuccessCount, FailCount);
                    agent.AppendProgressMsg("商家编码更新重试开始...");
                }
                else
                {
                    agent.ModifyProgressMsg(MsgId, "本次更新商品记录总数 {0} 条,成功更新 {1} 条,更新完毕!", needModifyCount, SuccessCount);
                }
            }
            else
            {
                agent.ModifyProgressMsg(MsgId, "本次更新商品记录总数 {0} 条,成功更新 {1} 条,更新完毕!", needModifyCount, SuccessCount);
            }
            isFirst = false;
            // When every item failed, the pass is retried while count is below 2, and then the run
            // stops. Any pass that fixed at least one item starts another pass without raising
            // count, and that chain ends when a pass finds nothing to update or a stop is
            // requested.
            if (failCount == needModifyCount && count < 2)
            {
                count++;
                bool isFinish = GetSkuList(eshopId);
                if (isFinish)
                    return true;
            }
            else if (failCount == needModifyCount && count == 2)
            {
                return true;
            }
            else
            {
                bool isFinish = GetSkuList(eshopId);
                if (isFinish)
                    return true;
            }
            return false;
        }

        public void GetPtypeList(TaobaoGateway gateway)
        {
            List<EShopPType> eshopPTypeList = new List<EShopPType>();

            // "onsale" or "onstock" downloads that one list. Any other value, null included,
            // downloads both lists into one combined list.
            if (status == "onsale")
            {
                eshopPTypeList.AddRange(gateway.DownLoadPtypeList(sellerCid, "", "onsale"));
            }
            else if (status == "onstock")
            {
                eshopPTypeList.AddRange(gateway.DownLoadPtypeList(sellerCid, "", "onstock"));
            }
            else
            {
                eshopPTypeList.AddRange(gateway.DownLoadPtypeList(sellerCid, "", "onsale"));
                eshopPTypeList.AddRange(gateway.DownLoadPtypeList(sellerCid, "", "onstock"));
            }
            this.BuildSkuList(eshopPTypeList, out skuList, out ptypeList);

        }

        /// <summary>
        /// Items without SKUs go to ptypeList when their own code is empty. For items with SKUs,
        /// only each SKU with an empty code is added, and the item's own code is not checked. An
        /// item with no SKUs that already has a code adds nothing. Example: an item with two SKUs,
        /// one of them blank, adds one entry to skuList.
        /// </summary>
        public void BuildSkuList(List<EShopPType> EShopPTypeList, out List<EShopPTypeSku> skuList, out List<EShopPType> ptypeList)
        {
            skuList = new List<EShopPTypeSku>();
            ptypeList = new List<EShopPType>();
            foreach (EShopPType type in EShopPTypeList)
            {
                if (type.Skus.Count == 0 && String.IsNullOrEmpty(type.OutId))
                {
                    EShopPType pType = type;
                    pType.OutId = Cuid.NewCuid().ToString();
                    pType.Name = type.Name;
                    ptypeList.Add(pType);
                }
                else
                {
                    foreach (EShopPTypeSku sku in type.Skus)
                    {
                        if (String.IsNullOrEmpty(sku.OuterSkuId))
                        {
                            EShopPTypeSku skuNew = sku;
                            // The SKU is given its parent's numeric id and title, because the
                            // update request and the error messages need them.
                            skuNew.NumIId = Convert.ToInt64(type.Num_Iid); ;
                            skuNew.OuterSkuId = Cuid.NewCuid().ToString();
                            skuNew.Name = type.Name;
                            skuList.Add(skuNew);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always returns true. A failed API call is recorded in errorList with the item title and
        /// the exception message, and it is not rethrown. Success is judged later by the
        /// re-download, not by this return value. After a stop request, each remaining task only
        /// appends the stop message.
        /// </summary>
        public bool ModifySkuOuterId(object task)
        {
            if (agent.IsStop)
            {
                agent.AppendProgressMsg("更新商家编码已中止!");
                return true;
            }

            ObjSku_OuterId taskInfo = task as ObjSku_OuterId;
            TaobaoGateway gateway = taskInfo.Gateway;
            ItemSkuUpdateRequest req = taskInfo.ItemSkuUpdateRequest;
            TopJsonRestClient client = taskInfo.Client;
            try
            {
                // The progress line is updated before the call, so the number shown counts tasks
                // started, not tasks completed.
                agent.ModifyProgressMsg(MsgId, "本次更新商品记录总数 {0} 条,当前更新第 {1} 条...", needModifyCount, Doing);
                client.ItemSkuUpdate(req, gateway.TaobaoSessionKey);
                return true;
            }
            catch (Exception e)
            {
                errorList.Add(string.Format("商品:{0} ,原因 {1}", taskInfo.Title, e.Message));
                return true; //任务完成,不抛出异常,处理其他任务                
            }

        }

        /// <summary>
        /// Same flow as ModifySkuOuterId, but for items without SKUs, whose own code is written
        /// through ItemUpdate.
        /// </summary>
        public bool ModifyPtypeOuterId(object task)
        {
            if (agent.IsStop)
            {
                agent.AppendProgressMsg("更新商家编码已中止!");
                return true;
            }

            ObjPtype_OuterId taskInfo = task as ObjPtype_OuterId;
            TaobaoGateway gateway = taskInfo.Gateway;
            ItemUpdateRequest req = taskInfo.ItemUpdateRequest;
            TopJsonRestClient client = taskInfo.Client;
            try
            {
                agent.ModifyProgressMsg(MsgId, "本次更新商品记录总数 {0} 条,当前更新第 {1} 条...", needModifyCount, Doing);
                client.ItemUpdate(req, gateway.TaobaoSessionKey);
                return true;
            }
            catch (Exception e)
            {
                errorList.Add(string.Format("商品:{0} ,原因 {1}", taskInfo.Title, e.Message));
                return true; //任务完成,不抛出异常,处理其他任务                
            }

        }
    }
}

/*
 * Downloads Taobao items into local product records as a background task. DownLoadTaobaoPtypes
 * copies its arguments into instance fields and hands DoDownLoadTaobaoPtype to a TaskAgent stored
 * in the session under "agent". That worker can first update seller codes through TaobaoModifySku,
 * then queries and imports items through DownLoadTaobaoPtypeHelper, writing progress text to the
 * agent as it goes. ShowMessage polls that text and the finish flag, and Stop halts the agent and
 * removes it from the session. CheckParPtype validates a chosen parent product, and GetSellerCids
 * supplies the seller category list for one shop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Script;
using Narnia.Common;
using System.Collections;
using Carpa.Web.Ajax;
using System.Data;
using Narnia.BaseInfo2;

namespace Narnia.EShop2
{

    /// <summary>
    /// 提交到线程的参数
    /// </summary>
    public  class TaskParam
    {
        /// <summary>
        /// 淘宝的宝贝分类
        /// </summary>
        public long cid;

        /// <summary>
        /// 淘宝宝贝关联的宝贝属性vid
        /// </summary>
        public string pidvid;

        /// <summary>
        /// 网关信息
        /// </summary>
        public TaobaoGateway gateway;

    }

    /// <summary>
    /// The fields below carry the download settings from DownLoadTaobaoPtypes to
    /// DoDownLoadTaobaoPtype, which reads them later on the agent's task, so they must all be set
    /// before agent.Execute is called.
    /// </summary>
    public class DownLoadTaobaoPtype : DbPage
    {
        ulong pid;						//父类商品编号
        string parTypeid;                //对应的电子店铺系统的父类商品编号
        ulong eshopId;					//店铺编号
        bool useCode;						//否使用商家自编码(必填)
        /// <summary>
        /// Created fresh for each download and disposed by the using block in DoDownLoadTaobaoPtype
        /// when the task ends.
        /// </summary>
        DbHelper dbHelper;
        ulong profileid;
        bool propEnabled;
        string status;						//商品状态
        string sellerCid;					//卖家自定义类目
        bool loadHaveCode;						//只下载有商家编码的商品

        public override void Initialize()
        {
            base.Initialize();

            //装载店铺信息
            IHashObjectList eshops = EShopUtils.GetTaobaoEShops(DbHelper);
            Context["eshops"] = eshops;
            //加入默认商品分类
            IHashObjectList sellerCids = new HashObjectList();
            // The list starts with a single "所有" entry whose id is "0"; the shop's real categories
            // are loaded separately through GetSellerCids.
            HashObject sellerCid = new HashObject();
            sellerCid["sellercname"] = "所有";
            sellerCid["sellercid"] = "0";
            sellerCids.Add(sellerCid);
            Context["sellerCids"] = sellerCids;
           
        }


        [WebMethod]
        public IHashObjectList GetSellerCids(ulong eshopId)
        {
            IHashObjectList sellerCids = new HashObjectList();
            // A new gateway is built for each call from the shop id, and its category list
            // replaces the empty list created above.
            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(DbHelper, eshopId);
            sellerCids = gateway.GetSellerClass();
            return sellerCids;

        }

        //异步开始处理下载
        [WebMethod]
        public void DownLoadTaobaoPtypes(ulong pid, string parTypeid, ulong eshopId, bool useCode, string status, string sellerCid, string loadHaveCode)
        {
            this.pid = pid;
            this.parTypeid = parTypeid;
            this.eshopId = eshopId;
            // The helper and profile id are captured here, on the request, because the worker uses
            // only these fields and never reads them itself.
            this.dbHelper = AppUtils.CreateDbHelper();
            this.profileid = AppUtils.GetProfileId();
            this.status = status;
            this.sellerCid = sellerCid;
            this.useCode = useCode;
            // The flag is inverted: an argument of "1" sets loadHaveCode to false, which makes the
            // worker run the seller-code update step first. Any other value sets it to true and
            // skips that step.
            if (loadHaveCode.Equals("1"))
            {
                this.loadHaveCode = false;
            }
            else
            {
                this.loadHaveCode = true;
            }
            
            //启用规格属性时，从本地获取
            PTypePropInfos props = PTypePropInfoLoader.Load(dbHelper);
            // Whether property specs are enabled is read once here and passed to the download
            // helper.
            propEnabled = props.GetPropEnabled();
            

            TaskAgent agent = new TaskAgent();
            // The agent is stored in the session before Execute, so ShowMessage and Stop can find
            // it while the task is still running.
            SessionCacheManager.Add("agent", agent);
            ExecuteHandler handler = new ExecuteHandler(DoDownLoadTaobaoPtype);
            agent.Execute(handler);
            
        }

        [WebMethod]
        public void CheckParPtype(ulong parId,string parTypeId)
        {
            dbHelper = AppUtils.CreateDbHelper();
            this.profileid = AppUtils.GetProfileId();
            using (DbHelper db = dbHelper)
            {
                //校验选择的类父别是否已被删除
                DataTable dt;
                //parId不为空则使用Id字段,否则使用Typeid字段
                if ((parId != 0))
                {
                    // "for update" locks the matched row until the transaction ends. A non-zero
                    // parId selects by id; zero falls back to the typeid text.
                    dbHelper.AddParameter("@id", parId);
                    dbHelper.AddParameter("@profileid", this.profileid);
                    dt = dbHelper.ExecuteSQL("select id,soncount, leveal from ptype where profileid=@profileid and id=@id and deleted=0 and isstop=0 for update");                
                }
                else
                {
                    dbHelper.AddParameter("@profileid", this.profileid);
                    dbHelper.AddParameter("@typeid", parTypeId);
                    dt = dbHelper.ExecuteSQL("select id,soncount, leveal from ptype where profileid=@profileid and typeid=@typeid and deleted=0 and isstop=0 for update");                
                
                }
                AppUtils.CheckError(dt.Rows.Count == 0, "选中的父类商品已被删除或停用,请更换父类商品！");
                // Unboxing to short only works if the column comes back as a 16-bit integer; any
                // other type throws here.
                short leveal = (short)dt.Rows[0]["leveal"];

                // Levels 1 to 3 are accepted; for example level 3 passes and level 4 is rejected.
                if (leveal > 3)
                    throw new Exception("选择的父类商品最多为第三级商品,请重新选择！");

                PTypeList list = new PTypeList();
                // The id is taken from the row, so the typeid path is also checked by its numeric
                // id.
                list.CheckCanBeClassed(Convert.ToUInt64(dt.Rows[0]["id"]));

            }
        }


        private void DoDownLoadTaobaoPtype(TaskAgent agent)
        {
            
            // One builder serves both steps; it is cleared before the second error list so the
            // first list's lines are not printed twice.
            StringBuilder stb = new StringBuilder();
            try
            {
                
                // Disposing here releases the helper created in DownLoadTaobaoPtypes whether the
                // steps finish or throw.
                using (DbHelper db = dbHelper)
                {   
                    //第一步:
                    if (!loadHaveCode)
                    {
                        TaobaoModifySku modify = new TaobaoModifySku(dbHelper, agent, this.profileid,this.status,this.sellerCid);
                        modify.GetSkuList(this.eshopId);
                        ArrayList errorList = modify.errorList;
                        if (errorList.Count > 0)
                        {
                            // The header goes in at index 0 so it is printed ahead of the
                            // individual errors.
                            errorList.Insert(0, "以下淘宝商品因未能成功更新其商家编码不会被下载,请于淘宝后台编辑正确后重新下载,错误信息如下:" );
                            for (int i = 0; i < errorList.Count; i++)
                            {
                                string errorInfo = errorList[i].ToString();
                                stb.AppendLine(errorInfo);
                            }
                            agent.AppendProgressMsg(stb.ToString());
                        }
                    }
                    //第二步:下载商品
                    agent.AppendProgressMsg("开始下载商品...");
                    DownLoadTaobaoPtypeHelper helper = new DownLoadTaobaoPtypeHelper(dbHelper, agent, profileid,propEnabled, this.sellerCid);
                    // Items are filtered by the shop and the status chosen on the page, and the
                    // helper also received the seller category.
                    IHashObjectList infos = helper.QueryPtypes( eshopId, status);
                    if (infos.Count == 0)
                        agent.AppendProgressMsg("本次下载0条,商品下载结束!");
                    else
                    {
                        helper.DownLoadPtypes(infos, pid,parTypeid, useCode);
                        // MsgId identifies a progress line written by the helper, which the
                        // summary below overwrites in place.
                        int id = helper.MsgId;
                        int count = helper.Count;
                        ArrayList message = helper.Message;
                        // Example: Count 8 with 2 messages gives "成功下载8条,未成功下载2条"; Count 8 with no
                        // messages gives "本次下载8条".
                        if (count == 0)
                            agent.AppendProgressMsg("本次下载0条,商品下载结束!");
                        else if (message.Count == 0)
                            agent.ModifyProgressMsg(id, "本次下载{0}条,商品下载结束!", count);
                        else
                            agent.ModifyProgressMsg(id, "本次成功下载{0}条,未成功下载{1}条,商品下载结束!", count, message.Count);
                        //打印出错信息
                        if (message.Count > 0)
                        {
                            stb.Remove(0, stb.Length);
                            // The summary above used message.Count before this header was
                            // inserted, so the header is not counted as a failed item.
                            message.Insert(0, "以下淘宝商品因其商家编码在本地已存在未被下载.如想下载,可于淘宝后台重新编辑商家编码后重新下载!否则这些商品在下次下载时将被过滤!");
                            for (int i = 0; i < message.Count; i++)
                            {
                                string errorInfo = message[i].ToString();
                                stb.AppendLine(errorInfo);
                                
                            }
                            agent.AppendProgressMsg(stb.ToString());
                        }
                        
                    }
                    //最终
                    agent.AppendProgressMsg("操作完毕!");
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown: its message goes to the agent, the stack trace is
                // logged at Info level, and the method returns normally.
                agent.AppendProgressMsg(e.Message);
                agent.AppendProgressMsg("操作异常中止,请稍后重试!");
                Carpa.Logging.Log.Info(e.StackTrace);
            }
        }


        [WebMethod]
        public IHashObject ShowMessage()
        {
            IHashObject obj = new HashObject();
            try
            {
                // The text is built from every progress message the agent has stored so far, one
                // per line.
                TaskAgent agent = (TaskAgent)SessionCacheManager.Get("agent");
                string[] messages = agent.ProgressMsgs;
                if (messages == null)
                    obj["message"] = string.Empty;
                else
                {
                    StringBuilder builder = new StringBuilder();
                    foreach (string message in messages)
                    {
                        builder.AppendLine(message);
                    }
                    // The "&mdash;" entity is shown as a plain hyphen in the text sent back.
                    obj["message"] = builder.ToString().Replace("&mdash;", "-");
                }
                if (agent.Finished)
                    obj["finish"] = true;
                else
                    obj["finish"] = false;
                return obj;
            }
            catch
            {
                // Any exception lands here, for example when no agent is stored; the page is told
                // the task is finished, so it can stop polling.
                obj["finish"] = true;
                obj["message"] = string.Empty;
                Carpa.Logging.Log.Error("agent为null");
                return obj;
            }
        }

        [WebMethod]
        public void Stop()
        {
            // After removal, a later ShowMessage call fails the lookup and reports finish through
            // its catch block.
            if (SessionCacheManager.Get("agent") == null) return;
            TaskAgent agent = (TaskAgent)SessionCacheManager.Get("agent");
            agent.Stop();
            SessionCacheManager.Remove("agent");

        }

 


    }
}

/*
 * Serves an order-processing page for online-shop orders: Initialize checks permissions, builds
 * the paged order lists, freight choices and layout sizes, and stores them in Context for the
 * page. The WebMethods let the browser save edits, merge, lock, delete, close, audit and unmerge
 * orders. Most of them open a DbHelper transaction and rely on OrderTransactAssist helpers that
 * return an empty string on success and a message otherwise. OrderTransactParams holds the list
 * filters, and OrderTransactPagerSource turns them into paged SQL and attaches each order's detail
 * lines after every page is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Logging;
using Platform;
using Platform.Narnia;
using Carpa.FunnyFlow;
using Narnia.Common;
using Narnia.Bill;

namespace Narnia.EShop2
{
    /// <summary>
    /// Page class whose Initialize fills Context and whose WebMethods run each order action against
    /// rows scoped to the current profile id.
    /// </summary>
    public class OrderTransact : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            // Permission checks run first, so nothing below is built for a user who lacks the
            // EShopSale view right.
            CheckLimit();

            // Only the exact value "1" in the nav query parameter marks the newcomer guide as
            // finished; any other value, or no value, leaves the stored state unchanged.
            if (Request.QueryString["nav"] != null)
            {
                if (Request.QueryString["nav"] == "1")
                {
                    using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                    {
                        AppUtils.SetSysData(dbHelper, "fresherguide_finished", "1");  //将新手引导状态置为已完成        
                    }
                }
            }

            FlagSource();
            Context["sNames"] = AppUtils.GetShopListString();
            // The default date range runs from yesterday to now, matching the begin and end
            // defaults in OrderTransactParams.
            Context["begin"] = DateTime.Now.AddDays(-1).ToShortDateString();
            Context["end"] = DateTime.Now;
            YorNPic();

            //全部采购单
            OrderTransactParams allOrdersPagerParam = new OrderTransactParams();
            // This source keeps the parameter defaults, including needQuery false, unlike the
            // audit list below.
            Context["allOrderList"] = new OrderTransactPagerSource(AppUtils.ConnectionString, allOrdersPagerParam);
            Context["freightListNotcontainAll"] = GetAllFreightBtype();

            //待审核采购单
            OrderTransactParams auditOrderPagerParam = new OrderTransactParams();
            // needQuery true with ifaudit "1" makes this second source a filtered copy of the same
            // order query.
            auditOrderPagerParam.needQuery = true;
            auditOrderPagerParam.ifaudit = "1";
            Context["auditOrderList"] = new OrderTransactPagerSource(AppUtils.ConnectionString, auditOrderPagerParam);

            //销售历史
             Context["saleHistory"] = new OrderHistoryPagerSource(AppUtils.ConnectionString, new OrderHistoryQueryParams());

            //单据详情
            Context["pDetails"] = null;

            AppUtils.PreparePTypePropInfosContext(Context);

            //客户端高度
            int clientHeight = Context.GetClientHeight(555);
            // Integer math with a 555-pixel height: 555 - 154 = 401, so the top grid gets 401 / 2
            // - 36 = 164 and the detail grid gets 401 / 2 + 36 = 236.
            int detailheight = clientHeight - 154;
            Context["gridHeight"] = (detailheight / 2 - 36);
            Context["gridDetailsHeight"] = (detailheight / 2 + 36);

            //客户端宽度
            int clientWidth = Context.GetClientWidth(984);
            // With a 984-pixel width, 984 - 60 = 924 leaves 462 pixels for the buyer information
            // panel.
            int innerWidth = clientWidth - 60;
            Context["buyerInfoWidth"] = (innerWidth / 2);
            Context["clientWidth"] = clientWidth;

            //是否可以修改 必须有选择运费
            bool canModify = true;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // canModify comes from the profile setting read on this helper and is passed to
                // the page unchanged.
                canModify = AppUtils.ProfileCanModify(dbHelper);
                
            	Context["mustfreightfee"] = AppUtils.MustFreightFee;
                Context["canmodify"] = canModify;
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                // Both mustInputEType and allownull are read from the same MustInputEType user
                // config value.
                Context["allownull"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
            }

            bool isXcodeRelationMode = AppUtils.IsXcodeRelationMode;
            Context["isXcodeRelationMode"] = isXcodeRelationMode;
            // These three flags only report rights to the page; unlike CheckLimit, they block
            // nothing here.
            Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
            Context["canModifyOrderDetail"] = UserLimitPower.GetLoginUserPower(LimitName.EShopOrderDetail, LimitAction.Input);
            Context["canModifyGoodSendDes"] = UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSendDescription, LimitAction.Input);
        }

        //获取运费
        [WebMethod]
        public decimal GetFreightFee(ulong freightbtypeid, decimal weight, string toAddress)
        {
            // Hands the freight company id, parcel weight and destination text straight to
            // AppUtils.GetFreightFee and returns its amount unchanged.
            return AppUtils.GetFreightFee(freightbtypeid, weight, toAddress);
        }

        //保存运费信息
        [WebMethod]
        public void SaveFreightInfo(ulong vchcode, ulong freightbtypeid, decimal fee)
        {
            // The profileid condition limits the update to this profile's orders, so a vchcode
            // from another profile changes no rows.
            DbHelper.AddParameter("@vchcode", vchcode);
            DbHelper.AddParameter("@freightbtypeid", freightbtypeid);
            DbHelper.AddParameter("@fee", fee);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DbHelper.ExecuteNonQuerySQL(@"UPDATE dlyndx_eshoporder_send SET freightBTypeId=@freightbtypeid,
                                        freightFee=@fee WHERE vchcode=@vchcode AND profileid=@profileid");
        }


        //保存发货单的备注
        [WebMethod]
        public void SaveSendComment(ulong dlyorder, string comment)
        {
            // Updates the comment on the bakdly_eshoporder_send rows that share this dlyorder
            // within the current profile.
            DbHelper.AddParameter("@dlyorder", dlyorder);
            DbHelper.AddParameter("@comment", comment);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DbHelper.ExecuteNonQuerySQL(@"UPDATE  bakdly_eshoporder_send SET comment=@comment WHERE dlyorder=@dlyorder
                                         AND  profileid=@profileid");
        }

        //旗子对象
        public void FlagSource()
        {
            // Maps the keys "1" to "5" to the resource URLs flag1.gif to flag5.gif, because the
            // loop runs from 1 while i is less than 6.
            HashObject flagObject = new HashObject();
            for (int i = 1; i < 6; i++)
            {
                flagObject[i.ToString()] = Context.PageInfo.GetWebResourceUrl("Images/flag" + i + ".gif");
            }
            Context["flags"] = flagObject;
        }

        //是否对象
        public void YorNPic()
        {
            // Only key "1" gets an image, so any other value has no entry in this map.
            HashObject yornObject = new HashObject();
            yornObject["1"] = Context.PageInfo.GetWebResourceUrl("Images/yes.png");
            Context["yorn"] = yornObject;
        }

        private void CheckLimit()
        {
            // Unlike the Get calls below, this Check call is the gate for the whole page; the
            // other three rights are only stored as flags.
            UserLimitPower.CheckLoginUserPower(LimitName.EShopSale, LimitAction.View);

            Context["limit_post"] = UserLimitPower.GetLoginUserPower(LimitName.EShopSale, LimitAction.Post);
            Context["limit_print"] = UserLimitPower.GetLoginUserPower(LimitName.EShopSale, LimitAction.Print);
            Context["back_view"] = UserLimitPower.GetLoginUserPower(LimitName.BackEShopOrder, LimitAction.View);
        }

        private IHashObjectList GetAllFreightBtype()
        {
            // Lists only freight companies that are active, not deleted and leaf entries (sonnum =
            // 0, leveal not 0), aliased to the freightbtypeid and freightfullname columns.
            const string strSql = @"select id as freightbtypeid,fullname as freightfullname from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";
            using (var dbhelper = AppUtils.CreateDbHelper())
            {
                dbhelper.AddParameter("@profileid", AppUtils.GetProfileId());
                return dbhelper.Select(strSql);
            } 
        }

        // 判断是否绑定了淘宝店铺
        [WebMethod]
        public bool CheckTaobaoEShops()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Counts only shops with shoptype 0 that are not deleted; the method returns true
                // as soon as at least one such row exists.
                string strCmd = "select * from eshop where profileid=@profileid and deleted=0 and shoptype=0";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList eshops = dbHelper.Select(strCmd);
                if (eshops == null || eshops.Count == 0)
                {
                    return false;
                }

                return true;
            }

        }

        /// <summary>
        /// Returns the province table straight from AreaData; GetCitys and GetDistricts below
        /// narrow it by parent name for cascading address pickers.
        /// </summary>
        [WebMethod]
        public DataTable GetProvinces()
        {
            return AreaData.GetProvinces();
        }

        [WebMethod]
        public DataTable GetCitys(string provinceName)
        {
            return AreaData.GetCitys(provinceName);
        }

        [WebMethod]
        public DataTable GetDistricts(string cityName)
        {
            return AreaData.GetDistricts(cityName);
        }


        [WebMethod]
        public void CheckCancelBack(ulong vchcode)
        {
            // Runs three checks in a fixed order and throws on the first that finds rows, so the
            // caller gets exactly one message or none.
            using (DbHelper dbH = AppUtils.CreateDbHelper())
            {
                int cnt = 0;

                // The same two parameters are added again before each of the three queries.
                dbH.AddParameter("@profileId", AppUtils.GetProfileId());
                dbH.AddParameter("@srcSendVchcode", vchcode);
                cnt = dbH.ExecuteIntSQL("SELECT COUNT(*) FROM dlyndx_eshoporder_send WHERE profileId=@profileId AND vchcode=@srcSendVchcode AND discarded=1");
                if (cnt!=0)
                    throw new Exception("当前单据已被废弃，不能进行退补处理发货操作！");               

                dbH.AddParameter("@profileId", AppUtils.GetProfileId());
                dbH.AddParameter("@srcSendVchcode", vchcode);
                // Since discarded orders already threw above, only gatheringvchcode > 0 can raise
                // the settled message here.
                cnt = dbH.ExecuteIntSQL("SELECT COUNT(*) FROM dlyndx_eshoporder_send WHERE profileId=@profileId AND vchcode=@srcSendVchcode AND (gatheringvchcode >0  or discarded=1)");
                if (cnt != 0)
                    throw new Exception("当前单据已结算，不能进行退补处理发货操作！");

                dbH.AddParameter("@profileId", AppUtils.GetProfileId());
                dbH.AddParameter("@srcSendVchcode", vchcode);
                // This query looks in the refund table by source send vchcode, so any earlier
                // return or top-up on this order blocks a new one.
                cnt = dbH.ExecuteIntSQL("SELECT COUNT(*) FROM dlyndx_eshoporder_refund WHERE profileId=@profileId AND srcSendVchcode=@srcSendVchcode");
                if (cnt != 0)
                    throw new Exception("当前单据存在退补操作记录，不能进行退补处理操作！");
            }
        }

        //日期
        [WebMethod]
        public IHashObject GetDate(IHashObject param)
        {
            // scope is a count plus a unit letter; for example "3m" has "m" at index 1, so begin
            // goes back 3 months, while "7d" falls to the else branch and goes back 7 days; end is
            // always today.
            string scope = param.GetValue<string>("scope");
            var result = new HashObject() { { "end", DateTime.Now.ToString("yyyy-MM-dd") } };
            if (scope.ToLower().IndexOf("m") > 0)
            {
                result.Add("begin", DateTime.Now.AddMonths(Convert.ToInt32(scope.Replace("m", "")) * -1).ToString("yyyy-MM-dd"));
            }
            else
            {
                result.Add("begin", DateTime.Now.AddDays(Convert.ToDouble(scope.Replace("d", "")) * -1).ToString("yyyy-MM-dd"));
            }
            return result;
        }

        //合并采购单
        [WebMethod]
        public string MergeOrder(HashObject orders, string MainVchCode, HashObject changedBill)
        {
            // Save and merge share one transaction: the merge runs only when SaveData returned an
            // empty string, and any message, or a caught exception turned into its message, rolls
            // back both steps.
            string str = "";
            using (DbHelper dbHelepr = new DbHelper(AppUtils.ConnectionString))
            {
                dbHelepr.BeginTransaction();

                try
                {
                    //先保存数据，再执行合并的操作
                    str = OrderTransactAssist.SaveData(changedBill, dbHelepr);
                    if (string.IsNullOrEmpty(str))
                    {
                        str = OrderTransactAssist.MergeData(orders, MainVchCode, dbHelepr);
                    }
                }
                catch (Exception e)
                {
                    str = e.Message;
                }

                if (string.IsNullOrEmpty(str))
                {
                    dbHelepr.CommitTransaction();
                }
                else
                {
                    dbHelepr.RollbackTransaction();
                }
            }
            return str;
        }


        //保存单据
        [WebMethod]
        public string SaveBill(HashObject orders)
        {
            // An empty string from SaveData commits; a returned message or a caught exception's
            // message rolls back and is sent back to the caller.
            string str = "";
            using (DbHelper dbHelepr = new DbHelper(AppUtils.ConnectionString))
            {
                dbHelepr.BeginTransaction();

                try
                {
                    str = OrderTransactAssist.SaveData(orders, dbHelepr);
                }
                catch (Exception e)
                {
                    str = e.Message;
                }

                if (string.IsNullOrEmpty(str))
                {
                    dbHelepr.CommitTransaction();
                }
                else
                {
                    dbHelepr.RollbackTransaction();
                }

            }
            return str;
        }

        [WebMethod]
        public string SaveBillIndex(HashObject Bill)
        {
            // Delegates to OrderTransactAssist with no transaction opened here, so any transaction
            // handling is left to the helper.
            return OrderTransactAssist.SaveBillIndex(Bill);
        }

        [WebMethod]
        public string UpdateKInfo(string vchcode, string ktypeid)
        {
            return OrderTransactAssist.UpdateKInfo(vchcode, ktypeid);
        }


        //锁定单据
        [WebMethod]
        public string LockBill(string vchcode, string isLocked, string lockedremark)
        {
            // There is no try/catch here, so if LockData throws, the helper is disposed without
            // reaching the commit; a non-blank result rolls back.
            string str = "";
            using (DbHelper dbHelepr = new DbHelper(AppUtils.ConnectionString))
            {
                dbHelepr.BeginTransaction();
                str = OrderTransactAssist.LockData(dbHelepr, vchcode, isLocked, lockedremark);
                if (str.Trim() == "")
                {
                    dbHelepr.CommitTransaction();
                }
                else
                {
                    dbHelepr.RollbackTransaction();
                }
            }
            return str;
        }

        //删除单据
        [WebMethod]
        public string DelBill(HashObject orders, HashObject changedBill)
        {
            // Both steps share one transaction, and the commit or rollback depends on the string
            // left in str after DelBill.
            string str = "";
            using (DbHelper dbHelepr = new DbHelper(AppUtils.ConnectionString))
            {
                dbHelepr.BeginTransaction();

                try
                {
                    str = OrderTransactAssist.SaveData(changedBill, dbHelepr);
                    str = OrderTransactAssist.DelBill(dbHelepr, OrderTransactAssist.GetSelectedVchCode(orders));
                }
                catch (Exception e)
                {
                    str = e.Message;
                }

                if (string.IsNullOrEmpty(str))
                {
                    dbHelepr.CommitTransaction();
                }
                else
                {
                    dbHelepr.RollbackTransaction();
                }

            }
            return str;
        }

        //关闭单据
        [WebMethod]
        public string CloseBill(HashObject orders, HashObject changedBill)
        {
            // The database close is committed before Taobao is called, so a failed API call cannot
            // undo it; it only replaces the returned message.
            string str = "";
            using (DbHelper dbHelepr = new DbHelper(AppUtils.ConnectionString))
            {
                dbHelepr.BeginTransaction();
                try
                {
                    //关闭前，先保存当前数据
                    str = OrderTransactAssist.SaveData(changedBill, dbHelepr);
                    str = OrderTransactAssist.CloseBill(dbHelepr, OrderTransactAssist.GetSelectedVchCode(orders));
                }
                catch (Exception e)
                {
                    str = e.Message;
                }

                if (string.IsNullOrEmpty(str))
                {
                    dbHelepr.CommitTransaction();
                    // Trade ids are grouped by shop id, and each shop gets its own gateway and its
                    // own CloseTrades call.
                    Dictionary<ulong, string> tidLists = OrderTransactAssist.GetEshopTradeIds(orders);

                    foreach (var tidList in tidLists)
                    {
                        ulong eshopid = tidList.Key;
                        string tids = tidList.Value;
                        // Drops the last character of each joined id string before it is passed to
                        // CloseTrades.
                        tids = tids.Substring(0, tids.Length - 1);
                        
                        //调用API关闭淘宝订单
                        TaobaoGateway taobao = EShopUtils.CreateTaobaoGateway(dbHelepr, eshopid);

                        try
                        {
                            taobao.CloseTrades(tids, "其他原因");
                        }
                        catch (Exception ex)
                        {
                            // An "Invalid session" error asks the user to reauthorize; other
                            // errors are logged and reported as a manual change request. With
                            // several shops, the message from the last failing shop is the one
                            // returned.
                            if (ex.Message.Contains("Invalid session"))
                            {
                                str = "淘宝授权信息失效，请重新授权！";
                            }
                            else
                            {
                                Log.Info("wk:" + ex.ToString());
                                str = "无法关闭淘宝上订单交易状态,请手工修改！";
                            }                            
                        }
                    }
                }
                else
                {
                    dbHelepr.RollbackTransaction();
                }
            }
            return str;
        }

        //审核采购单
        [WebMethod]
        public IHashObject AuditBill(HashObject orders, HashObject changedBill, string etypeid, bool forceAssign)
        {

            //save data
            string saveStr = OrderTransactAssist.SaveData(changedBill, DbHelper);
            // Uses the page's own DbHelper instead of a new transaction; a save message is raised
            // as an error through CheckError, so the audit never runs on unsaved edits.
            AppUtils.CheckError(!string.IsNullOrEmpty(saveStr), saveStr);

            if (changedBill != null)
            {
                // For each order row flagged modified, the detail lines are reloaded from the
                // database so the audit sees the values just saved.
                foreach (IHashObject iHash in orders["data"] as IList)
                {
                    bool modified = iHash.GetValue<bool>("modified");
                    if (modified)
                    {
                        ulong vchcode = iHash.GetValue<ulong>("vchcode");
                        DbHelper.AddParameter("@vchcode", vchcode);
                        DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        IHashObjectList details = DbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,ifnull(p.unit1,'') as ptypeunit, p.usercode as ptypecode, 
                           p.standard as ptypestandard,p.type as ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d.pstatus,
                           d1.qty d_qty,
                            p.pic_url
                           from bakdly_eshoporder_send d
                           left join bakdly_eshoporder_send_detail d1 on d.DlyOrder=d1.dlyorder
                           left join ptype_propvalue v1 on d1.prop1=v1.id
                           left join ptype_propvalue v2 on d1.prop2=v2.id
                           left join ptype_propvalue v3 on d1.prop3=v3.id
                           left join ptype p on d.ptypeid=p.id where d.vchcode=@vchcode and d.profileid=@profileid");

                        // An order with no detail rows stops the loop, so later modified orders
                        // keep whatever details they already had.
                        if (details.Count == 0)
                        {
                            break;
                        }
                        BillUtils.FillPTypeUnitInfo(DbHelper, details);
                        iHash["details"] = details;
                    }
                }
            }
            //audit bill 
            return OrderTransactAssist.AuditBill(DbHelper, orders["data"] as IList, etypeid, forceAssign);
        }

        //撤销合并
        [WebMethod]
        public string UndoMerge(HashObject orders, HashObject changedBill)
        {
            string str = "";
            using (DbHelper dbHelepr = new DbHelper(AppUtils.ConnectionString))
            {
                dbHelepr.BeginTransaction();

                try
                {
                    // The UndoMerge call replaces the string from SaveData, and that final value
                    // decides commit or rollback.
                    str = OrderTransactAssist.SaveData(changedBill, dbHelepr);
                    str = OrderTransactAssist.UndoMerge(dbHelepr, orders);
                }
                catch (Exception e)
                {
                    str = e.Message;
                }

                if (string.IsNullOrEmpty(str))
                {
                    dbHelepr.CommitTransaction();
                }
                else
                {
                    dbHelepr.RollbackTransaction();
                }
            }
            return str;
        }
        [WebMethod]
        public IHashObjectList ShowStockInfo(string stockId, HashObjectList list)
        {
            // An empty list is returned as-is after the permission check, with no database
            // connection opened.
            UserLimitPower.CheckLoginUserPower(LimitName.StockStateReport, LimitAction.View, "你没有库存状况的查看权限。");
            if (list.Count == 0) return list;

            using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
            {
                return OrderTransactAssist.GetStockInfo(stockId, list, dbHelper);
            }
        }
    }


    /// <summary>
    /// Filter values for the order lists; the constructor sets defaults that Initialize changes
    /// only for the audit list.
    /// </summary>
    [Serializable]
    public class OrderTransactParams
    {
        public string iscod;

        public string eshopid;

        public string tradestatus;

        public string ifaudit;

        public string sellerflag;

        public string createtype;

        public string begin;

        public string end;

        public string keyword;

        public int hasmemo;

        public string sendprintflag;

        public string tranficprintflag;

        public string sendstatus;

        public bool needQuery;

        public OrderTransactParams()
        {
            // These defaults are iscod "0", createtype "-1" and hasmemo -1, with an empty string
            // for the other text filters.
            this.iscod = "0";
            this.eshopid = string.Empty;
            this.tradestatus = string.Empty;
            this.ifaudit = string.Empty;
            this.sellerflag = string.Empty;
            this.createtype = "-1";
            // begin and end are dated strings in yyyy-MM-dd form, covering yesterday to today.
            this.begin = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            this.end = DateTime.Now.ToString("yyyy-MM-dd");
            this.keyword = string.Empty;
            this.hasmemo = -1;
            this.sendprintflag = string.Empty;
            this.tranficprintflag = string.Empty;
            this.sendstatus = string.Empty;
            this.needQuery = false;
        }
    }

    /// <summary>
    /// Paged data source for the order lists. DoPrepare builds the SQL from queryParams, and
    /// AfterSelect then adds the detail lines for each row read.
    /// </summary>
    [Serializable]
    public class OrderTransactPagerSource : SqlPagerDataSource<OrderTransactParams>, ISqlPagerDataAfterSelect
    {
        public OrderTransactPagerSource(string connectionString, OrderTransactParams param)
            : base(connectionString)
        {
            // queryParams is the stored filter object that DoPrepare later reads to build the SQL.
            queryParams = param;
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            // The order clause is set before OrderTransactPageHelper builds the select clause from
            // queryParams and these pager settings.
            pagerParams.OrderClause = GetOrderClause();
            OrderTransactPageHelper helper = new OrderTransactPageHelper(dbHelper);
            pagerParams.SelectClause = helper.GetQueryString(queryParams, pagerParams);
        }

        public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
        {
            // A null page is skipped; otherwise each row costs one extra detail query.
            if (list == null)
            {
                return;
            }
            foreach (IHashObject iHash in list)
            {
                ulong key = iHash.GetValue<ulong>("vchcode");
                // Parameters are added again for each row because each detail query binds its own
                // vchcode.
                dbHelper.AddParameter("@vchcode", key);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

                //根据单据号获取单据详情
                IHashObjectList details = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,ifnull(p.unit1,'') as ptypeunit, p.usercode as ptypecode, 
                           p.standard as ptypestandard,p.type as ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d.pstatus,
                           d1.qty d_qty,
                            p.pic_url,
                            d.numiid
                      from bakdly_eshoporder_send d
                      left join bakdly_eshoporder_send_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where d.vchcode=@vchcode and d.profileid=@profileid");
                // This detail query matches the one in AuditBill but also returns numiid; each
                // row's results, with unit data filled in, are stored under "details".
                BillUtils.FillPTypeUnitInfo(dbHelper, details);
                iHash["details"] = details;
            }
        }

    }
}

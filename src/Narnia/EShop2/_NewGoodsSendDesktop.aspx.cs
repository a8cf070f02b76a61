/*
 * Serves the online-shop goods-dispatch desk page and the web methods its client calls to list
 * bills and move them through the dispatch stages. Initialize checks that the user may view at
 * least one stage, then fills Context with settings, grid sizes, icons and the list of enabled
 * stages. It also stores the enabled stage indexes in this["sendFlowIndexArray"], which
 * UpdataBills and ReturnPreStatus later read to find the next or previous stage, so Initialize
 * must have run first. Stages travel as indexes -1 to 4 and are stored in
 * dlyndx_eshoporder_send.sendStatus as the values SendFlowMap gives. Most batch writes run in one
 * transaction, so one failing bill undoes the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Collections.Generic;

namespace Narnia.EShop2
{
    /// <summary>
    /// Page class whose public [WebMethod] members are called from the client script, and which
    /// holds per-page state between those calls through its indexer.
    /// </summary>
    public class NewGoodsSendDesktop : DbPage
    {
        /// <summary>
        /// Translates a stage index into the sendStatus value stored in the table: -1→0, 0→1, 1→5,
        /// 2→10, 3→15, 4→100. A new dictionary is built on every read, and indexing it with any
        /// other number throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, int> SendFlowMap
        {
            get {
                Dictionary<int, int> sendFlowMap = new Dictionary<int, int>();
                sendFlowMap.Add(-1, 0);
                sendFlowMap.Add(0, 1);
                sendFlowMap.Add(1, 5);
                sendFlowMap.Add(2, 10);
                sendFlowMap.Add(3, 15);
                sendFlowMap.Add(4, 100);
                return sendFlowMap; 
            }
            
        }


        /// <summary>
        /// Runs when the page is built. It either throws, ending the page with a permission
        /// message, or leaves in Context every value the client script reads at start-up.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            IHashObject loginUserPowers = UserLimitPower.GetLoginUserPower(LimitType.Bill, LimitAction.View);
            // The user needs the view right for at least one of the four dispatch steps; holding
            // any single one is enough to open the page.
            if (!((bool)loginUserPowers["EShopGoodsSend_FetchGoods"] || (bool)loginUserPowers["EShopGoodsSend_CheckGoods"] 
                || (bool)loginUserPowers["EShopGoodsSend_PackWeigh"] || (bool)loginUserPowers["EShopGoodsSend_SendGoods"]))
            {
                throw new Exception("你没有网店发货流程的查看权限。");
            }

            // Short-date strings for yesterday and today, used as the default date range on the
            // client.
            Context["begin"] = DateTime.Now.AddDays(-1).ToShortDateString();
            Context["end"] = DateTime.Now.ToShortDateString();

            bool verfiyqty = AppUtils.GetUserConfig(UserConfigTypes.VerfiySendQty);
            Context["verfiysendqtyenable"] = verfiyqty;

            bool isPackageWeightEnable = AppUtils.GetUserConfig(UserConfigTypes.PackageWeight);
            Context["packageweightenable"] = isPackageWeightEnable;

            Context["isNeedWriteEmployee"] = AppUtils.GetUserConfig(UserConfigTypes.MustInputEType);

            Narnia.EShop.GoodsSendDesktopPageHelper goodsSendHelper = new Narnia.EShop.GoodsSendDesktopPageHelper(DbHelper);
            Context["companyInfo"] = goodsSendHelper.ReadCompanyInfo();
            Context["FreightBTypeList"] = EShopUtils.GetAllFreightBtype();
            Context["freightListNotcontainAll"] = GetAllFreightBtype();
            Context["isneedfreightinfo"] = AppUtils.MustFreightFee;

            // Each row's "produrce" value is a stage index; only stages in this list get a visible
            // tab.
            IHashObjectList productorList = goodsSendHelper.GetProdurceList(verfiyqty,isPackageWeightEnable);
            Context["produrcelist"] = productorList;

            // Tab flags for stage indexes 0 to 3, true when that index appears in the list just
            // read.
            Context["sendFlow1Visible"] = IsSendFlowVisible(0, productorList);
            Context["sendFlow2Visible"] = IsSendFlowVisible(1, productorList);
            Context["sendFlow3Visible"] = IsSendFlowVisible(2, productorList);
            Context["sendFlow4Visible"] = IsSendFlowVisible(3, productorList);

            // The first stage in the list becomes the opening tab; with an empty list the value is
            // 0 but selectedIndex is not set.
            int defaultTabIndex = productorList.Count > 0 ? Convert.ToInt32(productorList[0]["produrce"]) : 0;

            bool isSimp = AppUtils.SimplifyProcess;
            if (productorList.Count > 0)
            {
                // In the simplified process the user must have stage index 2 in the list,
                // otherwise the page refuses to open.
                if (isSimp && !Convert.ToBoolean(IsSendFlowPostVisible(2, productorList)))
                    throw new Exception("你没有网店发货,待发货流程的查看权限。");

                Context["selectedIndex"] = defaultTabIndex;
            }
            // The simplified process hides the first two tabs and forces tab 2, overriding the
            // values set above.
            if (isSimp)
            {
                Context["sendFlow1Visible"] = !isSimp;
                Context["sendFlow2Visible"] = !isSimp;
                Context["selectedIndex"] = 2;
            }
            Context["hassendflow"] = isSimp;

            // A second stage list, read with the same setting, drives the visibility of the four
            // action areas.
            IHashObjectList postList = goodsSendHelper.GetPostList(verfiyqty);
            Context["assigngoodsvisible"] = IsSendFlowPostVisible(0, postList);
            Context["checkgoodsvisible"] = IsSendFlowPostVisible(1, postList);

            if (isSimp) { Context["sendgoodsvisible"] = !isSimp; }
            else Context["sendgoodsvisible"] = IsSendFlowPostVisible(2, postList);

            Context["sendvisible"] = IsSendFlowPostVisible(3, postList);

            // Collects the enabled stage indexes in list order, for example [0,1,2,3] or [0,2,3]
            // when stage 1 is off.
            IHashObjectList sendFlowList = goodsSendHelper.GetSendFlowList(verfiyqty);
            int[] sendFlowIndexArray = new int[sendFlowList.Count];
            for (int i = 0; i < sendFlowList.Count; i++)
            {
                sendFlowIndexArray[i] = Convert.ToInt32(sendFlowList[i]["produrce"]);
            }
            // Kept through the page's indexer rather than Context so that later web-method calls
            // in UpdataBills and ReturnPreStatus can read it back as int[].
            this["sendFlowIndexArray"] = sendFlowIndexArray;


            Context["printvisible"] = UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_FetchGoods, LimitAction.Print);
            EShopSaleBillQueryParams queryParams = new EShopSaleBillQueryParams
            {
                sendStatus="待配货",
                expressprinted=2,
                beginDate = DateTime.Now.AddDays(-7), 
                endDate = DateTime.Now,
                produrce=defaultTabIndex
            };

            AppUtils.PreparePTypePropInfosContext(Context);

            // Grid heights follow the client window: a client height of 555 gives 555-70=485, and
            // each grid gets 485/2=242 by integer division.
            int height = Context.GetClientHeight(555);//设置单据列表高度根据窗口自动变化
            height = height - 70;//总高度 = 浏览器高度 - 菜单高度 - 窗口其余高度
            Context["gridHeight"] = height / 2;
            Context["gridDetailsHeight"] = height / 2;


            EShopSaleBillQueryParams queryParams1 = new EShopSaleBillQueryParams
            {
                sendStatus = "已发货",
            };

            // Paged source for the grid, built with the "已发货" status as its query filter.
            Context["pagerDataSource"] = new BTypePagerSource(AppUtils.ConnectionString, queryParams1);
            FlagSource();

            bool isXcodeMode = AppUtils.IsXcodeRelationMode;
            Context["isXcodeRelationMode"] = isXcodeMode;


            YorNPic();
            Context["loginUserId"] = AppUtils.GetLoginUserId();
            Context["isAdmin"] = AppUtils.LoginUserIsAdmin();

            GetRegMailNoList();

            Context["canModifyGoodSendDes"] = UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSendDescription, LimitAction.Input);

            // The same count method the client can call, evaluated once here for the initial
            // badge.
            Context["NeedCheckOrderCount"] = GetNeedCheckOrderCount();
            GetCheckOrderFlags();
            GetMidPath();
        }
        public void GetRegMailNoList()
        {
            Context["regmailno"] = Global.RegMailNo;
        }
        /// <summary>
        /// Builds keys "1" to "5" pointing at flag1.gif to flag5.gif, so the client can look an
        /// icon up by flag number.
        /// </summary>
        public void FlagSource()
        {
            HashObject flags = new HashObject();
            for (int i = 1; i < 6; i++)
            {
                flags[i.ToString()] = Context.PageInfo.GetWebResourceUrl("Images/flag" + i + ".gif");
            }
            Context["flags"] = flags;
        }
        public void GetMidPath()
        {
            Context["midpath"] = "Images/passport.mid";
        }
        /// <summary>
        /// Icons for check states 1, 2 and 3, keyed by the state number as a string.
        /// </summary>
        public void GetCheckOrderFlags()
        {
            HashObject flags = new HashObject();
            flags["1"] = Context.PageInfo.GetWebResourceUrl("Images/等待验货.png");
            flags["2"] = Context.PageInfo.GetWebResourceUrl("Images/验货通过.png");
            flags["3"] = Context.PageInfo.GetWebResourceUrl("Images/验货失败.png");
            Context["CheckOrderFlags"] = flags;
        }
        public void YorNPic()
        {
            HashObject flags = new HashObject();
            flags["1"] = Context.PageInfo.GetWebResourceUrl("Images/yes.png");
            Context["yorn"] = flags;
        }

        /// <summary>
        /// 运费方式 不包含全部 已启用
        /// </summary>
        /// <returns></returns>
        private IHashObjectList GetAllFreightBtype()
        {
            // Only enabled, undeleted leaf freight units of the current profile, with no "all"
            // entry, as the summary says.
            string cmdText = @"select id,fullname as name from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                return dbHelper.Select(cmdText);
            }
        }

        /// <summary>
        /// Returns a boxed true when any row's "produrce" equals index, false otherwise, including
        /// for an empty list; the object type lets the result go straight into Context.
        /// </summary>
        private object IsSendFlowPostVisible(int index, IHashObjectList postList)
        {
            foreach (HashObject obj in postList)
            {
                if (Convert.ToInt32(obj["produrce"]) == index)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as IsSendFlowPostVisible, applied to the tab list.
        /// </summary>
        private object IsSendFlowVisible(int index, IHashObjectList productorList)
        {
            foreach (HashObject obj in productorList)
            {
                if (Convert.ToInt32(obj["produrce"]) == index)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts this profile's live orders stored at sendStatus 5, the value SendFlowMap gives
        /// for stage index 1, excluding discarded rows and merge sources.
        /// </summary>
        [WebMethod]
        public int GetNeedCheckOrderCount()
        {
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return DbHelper.SelectFirstRow("SELECT COUNT(1) as count FROM dlyndx_eshoporder_send WHERE sendStatus=5 AND profileId=@profileid AND discarded = 0 AND isMergeSrc=0")
                .GetValue<int>("count");
        }

        /// <summary>
        /// Loads the bills for one grid, then defaults the responsible employee for the status
        /// being viewed, and for "待发货" also attaches each bill's detail lines.
        /// </summary>
        [WebMethod]
        public IHashObjectList GetSendBill(EShopSaleBillQueryParams param)
        {
            EShopSaleBillQueryHelper saleBillhelper = new EShopSaleBillQueryHelper(DbHelper);
            IHashObjectList dt = new HashObjectList();
            // With checkType set the query comes from the field and order clause values; an empty
            // order clause returns an empty list at once instead of querying.
            if (param.checkType)
            {
                if (param.orderCaluse.Length == 0)
                    return new HashObjectList();
                else
                    dt = saleBillhelper.GetINfo(param.@field, param.orderCaluse);
            }
            else
                dt = DbHelper.Select(saleBillhelper.QuerySendBillInfos(param));
            // The three status strings pick which name/id column pair ModifyEmployeeInfo fills;
            // any other status returns the rows as loaded.
            if (param.sendStatus == "待配货")
            {
                dt = ModifyEmployeeInfo(dt, "assigner", "assignerid");
            }
            if (param.sendStatus == "待验货")
            {
                dt = ModifyEmployeeInfo(dt, "checkgoodsperson", "checkgoodspersonid");
            }
            if (param.sendStatus == "待发货")
            {
                dt = ModifyEmployeeInfo(dt, "sender", "sendetypeid");
                if (dt.Count == 0) return dt;
                //取明细记录
                string vchcodes = AppUtils.GetCommaText(dt, "vchcode");
                // The comma list is trimmed of a trailing comma before splitting, so "11,12,"
                // becomes the codes "11" and "12" with no empty code.
                string _vchcodes = vchcodes.ToString().TrimEnd(new char[] { ',' });//取得主从表关联ID
                IHashObjectList detailsList = GetSendBilDetaill(_vchcodes.Split(new char[]{','}));

                //将明细记录转移到主记录中
                foreach (HashObject obj in detailsList)
                {
                    // Each detail row is matched to its header by vchcode and added to a "details"
                    // list created on first use, so a header with three lines ends up with a
                    // three-item list.
                    ulong id = obj.GetValue<ulong>("vchcode");
                    IHashObject host = dt.Find("vchcode", id);
                    IHashObjectList detailList2 = null;
                    if (host.ContainsKey("details"))
                        detailList2 = (IHashObjectList)host["details"];
                    else
                    {
                        detailList2 = new HashObjectList();
                        host["details"] = detailList2;
                    }
                    detailList2.Add(obj);
                }
            }
            return dt;
        }


        /// <summary>
        /// Base freight charge for a freight unit and destination address, worked out by the query
        /// helper.
        /// </summary>
        [WebMethod]
        public decimal GetBaseFrightFeeInfo(ulong btypeid,string address)
        {
            EShopSaleBillQueryHelper helper = new EShopSaleBillQueryHelper(DbHelper);
          return   helper.GetBaseFrightFee(btypeid, address);
        }

        [WebMethod]
        public decimal GetFreightFee(ulong freightbtypeid,decimal weight,string toAddress,object vchcode)
        {
            HashObject hobj = new HashObject();
            return AppUtils.GetFreightFee(freightbtypeid,weight,toAddress);
        }
        /// <summary>
        /// Writes a comment into bakdly_eshoporder_send for one order, limited to the current
        /// profile.
        /// </summary>
        [WebMethod]
        public void SaveSendComment(ulong dlyorder, string comment)
        {
            DbHelper.AddParameter("@dlyorder", dlyorder);
            DbHelper.AddParameter("@comment", comment);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DbHelper.ExecuteNonQuerySQL(@"UPDATE  bakdly_eshoporder_send SET comment=@comment WHERE dlyorder=@dlyorder
                                         AND  profileid=@profileid");
        }

        /// <summary>
        /// Fills the given name/id columns with the logged-in user on rows that have no employee
        /// yet. Rows are changed in place and the same list is returned.
        /// </summary>
        private IHashObjectList ModifyEmployeeInfo(IHashObjectList dt, string employeeName, string employeeId)
        {
            string name = AppUtils.GetLoginUserName();
            ulong id = AppUtils.GetLoginUserId();
            foreach (HashObject obj in dt)
            {
                try
                {
                    // An id of 0 counts as unset; Convert.ToUInt64 turns null into 0 as well.
                    if (Convert.ToUInt64(obj[employeeId]) == 0)
                    { 
                        obj[employeeName] = name; 
                        obj[employeeId] = id;
                    }
                }
                catch
                {
                    // Values that cannot be converted, such as DBNull or text, are also treated as
                    // unset and get the logged-in user.
                    obj[employeeName] = name;
                    obj[employeeId] = id;
                }
            }

            return dt;
        }

        /// <summary>
        /// Loads detail lines for the given bill codes and adds unit information to them before
        /// they go back to the caller.
        /// </summary>
        [WebMethod]
        public IHashObjectList GetSendBilDetaill(string[] billCodes)
        {
            EShopSaleBillQueryHelper saleBillhelper = new EShopSaleBillQueryHelper(DbHelper);
            IHashObjectList dt = DbHelper.Select(saleBillhelper.QuerySendBillDetail(billCodes));
            Narnia.Bill.BillUtils.FillPTypeUnitInfo(this.DbHelper, dt);
            return dt;
        }


        /// <summary>
        /// Moves each bill forward one enabled stage. Bills whose stored status no longer matches
        /// what the client saw, or that are locked, are skipped without error.
        /// </summary>
        [WebMethod]
        public void UpdataBills(HashObject[] param)
        {
            List<string> t = new List<string>();
            // The column list for every update comes from the first bill's keys, so all bills must
            // carry the same fields; an empty array updates nothing.
            if (param.Length > 0)
            {
                Dictionary<string, object>.KeyCollection filds = param[0].Keys;
                foreach (string obj in filds)
                {
                    t.Add(obj);
                }
            }
            string[] fields = new string[t.Count];
            t.CopyTo(fields, 0);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // One transaction for the batch: any exception rolls back every bill already
                // updated and is rethrown.
                dbHelper.BeginTransaction();
                try
                {
                    ulong profileId = AppUtils.GetProfileId();
                    foreach (IHashObject obj in param)
                    {
                        // obj["sendStatus"] holds a stage index. With [0,1,2,3], index 1 gives 2,
                        // and index 3 always gives 4.
                        int curramount = GetNextSendFlow(Convert.ToInt32(obj["sendStatus"]), (int[])this["sendFlowIndexArray"]);
                        dbHelper.AddParameter("@vchcode", obj.GetValue<ulong>("vchcode"));
                        dbHelper.AddParameter("@profileid", profileId);
                        // The current index is mapped to its stored value to confirm the row is
                        // still at that stage, for example index 1 is checked against sendStatus
                        // 5.
                        dbHelper.AddParameter("@sendStatus", SendFlowMap[obj.GetValue<int>("sendStatus")]);
                        IHashObject dt = dbHelper.SelectFirstRow(@"select * from dlyndx_eshoporder_send where vchcode=@vchcode 
                            and profileid=@profileid and sendStatus=@sendStatus");
                        // No row means another user has already moved this bill, so it is left
                        // alone.
                        if (dt == null) { continue;/*已经被操作*/ }

                        if (dt.GetValue<bool>("locked")) { continue;/*单据已被锁定，不能操作*/ }

                        // The next index is mapped to its stored value before writing, for example
                        // 2→10 or 4→100; an index outside the map leaves the client's value in
                        // place.
                        if (SendFlowMap.ContainsKey(curramount))
                        {
                            obj["sendStatus"] = SendFlowMap[curramount];
                        }
                        dbHelper.Update("dlyndx_eshoporder_send", fields, obj);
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
        /// <summary>
        /// Finds the stage after index in the enabled list. Index 3 always moves to 4. An index
        /// that is the last element or is missing stays the same, and so does any index when the
        /// list is empty.
        /// </summary>
        private int GetNextSendFlow(int index, int[] sendFlowList)
        {
            for (int i = 0; i < sendFlowList.Length; i++)
            {
                // Because this test sits inside the loop, index 3 returns 4 only when the list has
                // at least one element.
                if (index == 3)
                    return index + 1;
                if (index == sendFlowList[i])
                    if (i < sendFlowList.Length - 1)
                        return sendFlowList[i + 1];
            }
            return index;
        }



        //设置单据留言
        [WebMethod]
        public void SetComment(IHashObject[] dlyndxsend, string sendremark)
        {
            // Sets the same send remark on every given bill inside one transaction; each update
            // matches vchcode, profile and shop id, and any failure rolls back all of them.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    for (int i = 0; i < dlyndxsend.Length; i++)
                    {
                        ulong vchcode = dlyndxsend[i].GetValue<ulong>("vchcode");
                        ulong eshopid = dlyndxsend[i].GetValue<ulong>("eshopid");
                        dbHelper.AddParameter("@id", DbHelper.ParseCuid(vchcode));
                        dbHelper.AddParameter("@sendremark", sendremark);
                        dbHelper.AddParameter("@pid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@eshopid", eshopid);
                        dbHelper.ExecuteNonQuerySQL(@"update dlyndx_eshoporder_send set sendremark=@sendremark where vchcode=@id and profileid=@pid and eshopid=@eshopid");                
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
        /// <summary>
        /// 锁定单据
        /// </summary>
        /// <param name="billCodes"></param>
        [WebMethod]
        public void LockBills(HashObject[] billCodes)
        {
            // Locking happens in one transaction, and the update writes only the vchcode and
            // locked columns.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    ulong profileId = AppUtils.GetProfileId();
                    foreach (HashObject dt in billCodes)
                    {
                        dbHelper.AddParameter("@vchcode", dt.GetValue<ulong>("vchcode"));
                        dbHelper.AddParameter("@profileid", profileId);
                        // A bill is locked only when exactly one row with its vchcode exists in
                        // this profile; otherwise it is skipped.
                        if (dbHelper.ExecuteIntSQL("SELECT count(1) FROM dlyndx_eshoporder_send WHERE vchcode=@vchcode AND profileid=@profileid") != 1)
                            continue;
                        dt["locked"] = 1;
                        dbHelper.Update("dlyndx_eshoporder_send", new string[] { "Vchcode", "locked" }, dt);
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
        /// <summary>
        /// 查找单据中是否有已被锁定的单据
        /// </summary>
        /// <param name="billCodes"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObject IsLockBills(HashObject[] billCodes)
        {
            // Returns the first locked row among the given bills, or whatever SelectFirstRow gives
            // when none is locked.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    string cmd = "SELECT vchcode,number,lockedremark FROM dlyndx_eshoporder_send WHERE locked=1 and profileid=@profileid ";
                    string wherestr = string.Empty;
                    // Each code gets its own parameter: two bills give " and vchcode in
                    // (@vchcode0,@vchcode1)".
                    int paramIndex = 0;
                    foreach (HashObject dt in billCodes)
                    {
                        string paramName = "@vchcode" + paramIndex++;
                        dbHelper.AddParameter(paramName, dt["vchcode"].ToString());
                        wherestr += paramName + ",";
                    }
                    // With no bills the IN filter is left out, so any locked row of the profile
                    // can be returned.
                    if (wherestr.Length > 0)
                    {
                        wherestr = wherestr.Substring(0, wherestr.Length - 1);
                        cmd += " and vchcode in (" + wherestr + ")";
                    }
                    return dbHelper.SelectFirstRow(cmd);
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Moves each bill back one enabled stage, clearing the data recorded at the stage it
        /// leaves. It returns null on success or a message when a bill's status has changed since
        /// it was loaded.
        /// </summary>
        [WebMethod]
        public string ReturnPreStatus(HashObject[] billCodes)
        {

            if (billCodes.Length > 0)
            {
                // All bills are checked against the stored value of the first bill's index, so the
                // batch is expected to come from one stage.
                string check = CheckCurrentStatus(billCodes, SendFlowMap[Convert.ToInt32(billCodes[0]["sendStatus"])]);
                if (check != null)
                    return check;
            }

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    foreach (HashObject dt in billCodes)
                    {
                        // Each stage index below chooses the columns to clear and write for that
                        // stage.
                        string[] field = new string[dt.Count];
                        // Leaving index 0 clears the freight unit, bill number, assigner and
                        // assign date.
                        if (Convert.ToInt32(dt["sendStatus"]) == 0)
                        {
                            dt["freightBTypeId"] = null;
                            dt["freightBillNo"] = null;
                            dt["assignerId"] = null;
                            dt["AssignGoodsDate"] = null;

                            field = new string[]{
                                "vchcode",
                                "sendStatus",
                                "freightBTypeId",
                                "freightFee",
                                "assignerId",
                                "AssignGoodsDate"
                    };
                        }
                        // Leaving index 1 clears who checked the goods and when.
                        if (Convert.ToInt32(dt["sendStatus"]) == 1)
                        {
                            dt["checkGoodsPersonId"] = null;
                            dt["CheckGoodsDate"] = null;
                            field = new string[]{
                                "vchcode",
                                "sendStatus",
                                "checkGoodsPersonId",
                                "CheckGoodsDate"
                    };
                        }
                        // Leaving index 2 zeroes weight and freight fee and clears sender and send
                        // date.
                        if (Convert.ToInt32(dt["sendStatus"]) == 2)
                        {
                            dt["weight"] = 0;
                            dt["freightFee"] = 0;
                            dt["sendetypeid"] = null;
                            dt["senddate"] = null;
                            field = new string[]{
                                 "vchcode",
                                 "sendStatus",
                                 "weight",
                                 "freightFee",
                                 "sendetypeid",
                                 "senddate"
                             };
                        }
                        //获得前一个状态值
                        int preamount = GetPresSendFlow(Convert.ToInt32(dt["sendStatus"]), (int[])this["sendFlowIndexArray"]);
                        // With [0,1,2,3], index 1 goes back to 0 and is stored as 1; index 0 goes
                        // back to -1 and is stored as 0.
                        if (SendFlowMap.ContainsKey(preamount))
                        {
                            dt["sendStatus"] = SendFlowMap[preamount];
                        }
                        dbHelper.Update("dlyndx_eshoporder_send", field, dt);
                    }
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
                return null;
            }
        }
        /// <summary>
        /// Returns a message naming the first bill whose stored sendStatus differs from the
        /// expected value, or null when all match.
        /// </summary>
        [WebMethod]
        public string CheckCurrentStatus(HashObject[] billCodes, int sendStatus)
        {

            // Builds the parameter list "@vchcode0,@vchcode1,..." that matches the parameters
            // added below.
            string vchcodes = "";
            for (int i = 0; i < billCodes.Length; i++)
            {
                if (i == 0)
                    vchcodes = vchcodes + "@vchcode" + i;
                else
                    vchcodes = vchcodes + "," + "@vchcode" + i;
            }
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                for (int i = 0; i < billCodes.Length; i++)
                {
                    dbHelper.AddParameter("@vchcode" + i, billCodes[i]["vchcode"]);
                }
                string cmdText = "select sendStatus,number from dlyndx_eshoporder_send where vchcode in (" + vchcodes + ")";
                IHashObjectList list = (HashObjectList)dbHelper.Select(cmdText);
                foreach (HashObject obj in list)
                {
                    // In the simplified process no row is compared, so the method always returns
                    // null.
                    if (!AppUtils.SimplifyProcess)//当为简单处理流程时不需要检查状态
                        if (Convert.ToInt32(obj["sendstatus"]) != sendStatus)
                        {
                            return "单据【" + obj["number"] + "】已被修改，请重新获取单据！";
                        }
                }
                return null;
            }

        }

        /// <summary>
        /// Finds the stage before index in the enabled list. Index 0 gives -1 when the list is not
        /// empty, and an index not in the list is returned unchanged.
        /// </summary>
        private int GetPresSendFlow(int index, int[] sendFlowList)
        {
            for (int i = 0; i < sendFlowList.Length; i++)
            {
                if (index == 0)
                    return index - 1;
                // For [0,2,3] and index 2, the match at position 1 returns 0, skipping the
                // disabled stage 1.
                if (index == sendFlowList[i])
                    return sendFlowList[i - 1];
            }
            return index;
        }
        /// <summary>
        /// Turns a scope such as "3m" or "7d" into a begin/end pair of yyyy-MM-dd strings ending
        /// today.
        /// </summary>
        [WebMethod]
        public IHashObject GetDate(IHashObject param)
        {
            string scope = param.GetValue<string>("scope");
            HashObject dt = new HashObject();
            dt.Add("end", DateTime.Now.ToString("yyyy-MM-dd"));
            // An "m" after the first character means months: "3m" gives three months ago. Anything
            // else is read as days after removing "d": "7d" gives seven days ago.
            if (scope.ToLower().IndexOf("m") > 0)
            {
                dt.Add("begin", DateTime.Now.AddMonths(Convert.ToInt32(scope.Replace("m", "")) * -1).ToString("yyyy-MM-dd"));
            }
            else
            {
                dt.Add("begin", DateTime.Now.AddDays(Convert.ToDouble(scope.Replace("d", "")) * -1).ToString("yyyy-MM-dd"));
            }
            return dt;
        }

        /// <summary>
        /// Checks that the profile may be modified, then hands the "bills" list to SendGoodsHelper.
        /// </summary>
        [WebMethod]
        public bool ModifyTaobaoOrderSendStatus(IHashObject data)
        {
            AppUtils.CheckProfileCanModify(DbHelper);

            SendGoodsHelper shelper = new SendGoodsHelper(DbHelper);
            // Errors are stored in Session["deliverySendErrors"] for a later request, and the
            // method returns false; an empty error list returns true.
            System.Collections.ArrayList errors = shelper.ModifyTaobaoOrderSendStatus((System.Collections.IList)data["bills"]);
            if (errors.Count > 0)
            {
                Session["deliverySendErrors"] = errors;
                return false;
            }
            else return true;

        }

        /// <summary>
        /// Sends bills back to the start: every dispatch field is reset and stock assignment is
        /// undone. Returns an empty string on success or the error text after a rollback.
        /// </summary>
        [WebMethod]
        public string ReturnBillCheckStatus(HashObject[] billCodes)
        {
            string errmsg = string.Empty;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    ulong profileid = AppUtils.GetProfileId();
                    foreach (HashObject dt in billCodes)
                    {
                        // All stage data is reset and sendStatus becomes 0; only the columns
                        // listed in field are written.
                        dt["freightBTypeId"] = null;
                        dt["freightBillNo"] = null;
                        dt["assignerId"] = null;
                        dt["AssignGoodsDate"] = null;
                        dt["checkGoodsPersonId"] = null;
                        dt["CheckGoodsDate"] = null;
                        dt["weight"] = 0;
                        dt["freightFee"] = 0;
                        dt["sendetypeid"] = null;
                        dt["senddate"] = null;
                        dt["sendStatus"] = 0;
                        dt["locked"] = 0;
                        dt["lockedremark"] = "";
                        dt["sendremark"] = "";
                        dt["modifyeshopordersendstatus"] = 0;

                        string[] field = new string[]{
                                 "vchcode",
                                 "sendStatus",
                                 "weight",
                                 "freightFee",
                                 "sendetypeid",
                                 "senddate",
                                "checkGoodsPersonId",
                                "freightBillNo",
                                "CheckGoodsDate",
                                "freightBTypeId",
                                "assignerId",
                                "AssignGoodsDate",
                                "locked",                              
                                "lockedremark",
                                "modifyeshopordersendstatus"
                             };
                        dbHelper.AddParameter("@vchcode", dt.GetValue<ulong>("vchcode"));
                        dbHelper.AddParameter("@profileid", profileid);

                        // FOR UPDATE locks the row until the transaction ends, so the checks below
                        // and the update see the same state.
                        IHashObject row = dbHelper.SelectFirstRow("SELECT * FROM Dlyndx_EShopOrder_Send WHERE vchcode=@vchcode AND profileid=@profileid for update");
                        if (row == null)
                        {
                            throw new Exception("单据已不存在！");
                            
                        }
                        // Only a row not already at status 0, with postid at most 1 and not
                        // locked, may be reset; any other row throws and rolls back the whole
                        // batch.
                        if (row.GetValue<int>("sendstatus") != 0 && row.GetValue<ulong>("postid")<=1 &&
                         !row.GetValue<bool>("locked"))
                        {              
                            dbHelper.Update("dlyndx_eshoporder_send", field, dt);
                            EShopSaleBillQueryHelper helper = new EShopSaleBillQueryHelper(dbHelper);
                            helper.UnAssignStocks(dt.GetValue<ulong>("vchcode"), profileid);
                        }
                        else
                        {
                            throw new Exception("被锁定、已被结存、存在退补操作的订单将不会返回到待审核状态！");
                        }
                   }
                    dbHelper.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // Any failure, including a missing row, undoes every bill in the batch and
                    // returns the exception message instead of throwing.
                    dbHelper.RollbackTransaction();
                    errmsg = ex.Message;
                }
              
                return errmsg;
            }
        }

        /// <summary>
        /// Returns the orders for a comma list of codes, but only when every code is still at the
        /// stage the current process expects.
        /// </summary>
        [WebMethod]
        public IHashObjectList GetBills(string vchcodes)
        {
            EShopOrderPostPageHelper helper = new EShopOrderPostPageHelper(DbHelper);
            // Every part of the list must parse as an unsigned integer, because the same list is
            // formatted straight into the IN clauses below.
            foreach (string code in vchcodes.TrimEnd(new char[] { ',' }).Split(new char[] { ',' }))
            {
                ulong parsedCode;
                if (!ulong.TryParse(code.Trim(), out parsedCode))
                    throw new Exception("部分订单已不在此流程中，请刷新后再操作！");
            }
            bool isSimp = AppUtils.SimplifyProcess;
            // In the simplified process a bill qualifies at any status except 0 and 100; otherwise
            // it must be stored at 10, the value for stage index 2.
            if (isSimp)
            {
                DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                int check = DbHelper.ExecuteIntSQL(string.Format("SELECT count(1) FROM dlyndx_eshoporder_send WHERE profileid=@profileid AND sendStatus!=0 AND sendStatus!=100 AND vchcode IN ({0})", vchcodes.TrimEnd(new char[] { ',' })));
                // The row count must equal the number of codes; with "11,11" the query finds one
                // row against two codes, so the call throws.
                int checkCount =vchcodes.TrimEnd(new char[] { ',' }).Split(new char[]{','}).Length;
                if (check != checkCount)
                    throw new Exception("部分订单已不在此流程中，请刷新后再操作！");
            }
            else 
            {
                DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                int check = DbHelper.ExecuteIntSQL(string.Format("SELECT count(1) FROM dlyndx_eshoporder_send WHERE profileid=@profileid AND sendStatus=10 AND vchcode IN ({0})", vchcodes.TrimEnd(new char[] { ',' })));
                int checkCount = vchcodes.TrimEnd(new char[] { ',' }).Split(new char[] { ','}).Length;
                if (check != checkCount)
                    throw new Exception("部分订单已不在此流程中，请刷新后再操作！");
            }
            IHashObjectList dt=helper.GetOrders(vchcodes.TrimEnd(new char[] { ',' }));
            // Orders with an empty or "0" sender get the logged-in user as their default sender.
            ulong sendetypeid =AppUtils.GetLoginUserId();
            foreach (HashObject obj in dt)
            { 
                if (string.IsNullOrEmpty(obj.GetValue<string>("sendetypeid")))
                {
                    obj["sendetypeid"] = sendetypeid;
                }
                else if (obj.GetValue<string>("sendetypeid") == "0")
                {
                    obj["sendetypeid"] = sendetypeid;
                }
            }
            return dt;
        }

        [WebMethod]
        public decimal GetFreightFee(ulong freightbtypeid,decimal weight,string toAddress)
        {
            return AppUtils.GetFreightFee(freightbtypeid,weight, toAddress);
        }
        /// <summary>
        /// Saves freight, sender, weight, warehouse and people fields for each bill in one
        /// transaction on the page's DbHelper, returning a message instead of throwing.
        /// </summary>
        [WebMethod]
        public string SaveData(HashObject[] data)
        {
            DbHelper.BeginTransaction();
            try
            {

                ulong profileId = AppUtils.GetProfileId();
                EShopOrderPostPageHelper helper = new EShopOrderPostPageHelper(DbHelper);
                bool isSimp = AppUtils.SimplifyProcess;
                for (int i = 0; i < data.Length; i++)
                {
                    // Each bill is checked again before writing: in the simplified process at any
                    // status except 0 and 100, otherwise still at the stored sendstatus the client
                    // sent.
                    int check = 0;
                    if (isSimp)
                    {
                        DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        DbHelper.AddParameter("@vchcode", data[i].GetValue<ulong>("vchcode"));
                        check = DbHelper.ExecuteIntSQL("SELECT count(1) FROM dlyndx_eshoporder_send WHERE profileid=@profileid AND sendStatus!=0 AND sendStatus!=100 AND vchcode=@vchcode");
                        if (check != 1)
                            throw new Exception("部分订单已不在此流程中，请刷新后再操作！");
                    }
                    else
                    {
                        IHashObject row = data[i];
                        DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        DbHelper.AddParameter("@vchcode", row.GetValue<ulong>("vchcode"));
                        DbHelper.AddParameter("@sendstatus", row.GetValue<int>("sendstatus"));
                        check = DbHelper.ExecuteIntSQL("SELECT count(1) FROM dlyndx_eshoporder_send WHERE profileid=@profileid AND sendStatus=@sendstatus AND vchcode=@vchcode");
                        if (check != 1)
                            throw new Exception("部分订单已不在此流程中，请刷新后再操作！");
                    }

                    ulong vchcode = data[i].GetValue<ulong>("vchcode");
                    ulong eshopid = data[i].GetValue<ulong>("eshopid");
                    ulong freightbtypeid = data[i].GetValue<ulong>("freightbtypeid");
                    string freightbillno = data[i].GetValue<string>("freightbillno", "");
                    decimal freightfee = data[i].GetValue<decimal>("freightfee");
                    ulong sendetypeid = data[i].GetValue<ulong>("sendetypeid");
                    string sendremark = data[i].GetValue<string>("sendremark", "");
                    decimal weight = data[i].GetValue<decimal>("weight");
                    ulong ktypeid = data[i].GetValue<ulong>("ktypeid");
                    ulong assignerid = data[i].GetValue<ulong>("assignerid");
                    ulong checkgoodspersonid = data[i].GetValue<ulong>("checkgoodspersonid");
                    string senddate = data[i].GetValue<string>("senddate");

                    // The main row update matches vchcode, profile and shop id.
                    DbHelper.AddParameter("@id", DbHelper.ParseCuid(vchcode));
                    DbHelper.AddParameter("@profileid", profileId);
                    DbHelper.AddParameter("@eshopid", eshopid);
                    DbHelper.AddParameter("@freightbtypeid", freightbtypeid);
                    DbHelper.AddParameter("@freightBillno", freightbillno);
                    DbHelper.AddParameter("@freightfee", freightfee);
                    DbHelper.AddParameter("@sendetypeid", sendetypeid);
                    DbHelper.AddParameter("@sendremark", sendremark);
                    DbHelper.AddParameter("@weight", weight);
                    DbHelper.AddParameter("@ktypeid", ktypeid);
                    DbHelper.AddParameter("@assignerid", assignerid);
                    DbHelper.AddParameter("@checkgoodspersonid", checkgoodspersonid);
                    DbHelper.AddParameter("@senddate", senddate);
                    DbHelper.ExecuteNonQuerySQL(@"UPDATE dlyndx_eshoporder_send SET freightBTypeId=@freightbtypeid, freightBillNo=@freightBillno,freightFee=@freightfee,
                            sendetypeid=@sendetypeid,sendremark=@sendremark,weight=@weight,ktypeid=@ktypeid,assignerId=@assignerid,checkGoodsPersonId=@checkgoodspersonid,senddate=@senddate
                            where vchcode=@id and profileid=@profileid and eshopid=@eshopid");

                    // The warehouse is also copied to the matching bakdly_eshoporder_send row so
                    // both tables agree.
                    DbHelper.AddParameter("@id", DbHelper.ParseCuid(vchcode));
                    DbHelper.AddParameter("@profileid", profileId);
                    DbHelper.AddParameter("@eshopid", eshopid);
                    DbHelper.AddParameter("@ktypeid", ktypeid);
                    DbHelper.ExecuteNonQuerySQL(@"UPDATE bakdly_eshoporder_send SET ktypeid=@ktypeid WHERE vchcode=@id and profileid=@profileid and eshopid=@eshopid");

                }
                DbHelper.CommitTransaction();
                return "保存成功！";
            }
            catch (Exception ex)
            {
                // Any failure rolls back every bill. Messages containing "部分" come from the status
                // checks above and are returned as they are; any other error becomes a general
                // retry message.
                DbHelper.RollbackTransaction();
                if(ex.Message.ToString().Contains("部分"))
                return ex.Message.ToString();
                return "保存数据失败，请重新保存数据！";
            }
        }
        /// <summary>
        /// Stores the chosen freight unit as the profile's "defaultFreightBTypeId" system setting.
        /// </summary>
        [WebMethod]
        public void SetFreightBtypeId(ulong freightbtypeid)
        {
            AppUtils.SetSysData(DbHelper, "defaultFreightBTypeId", freightbtypeid.ToString());
        }

        /// <summary>
        /// True when a btype with exactly this full name exists in the profile; false when none
        /// exists or when the query throws.
        /// </summary>
        [WebMethod]
        public bool CheckFreightIsExsit(string freightName)
        {
            try
            {
                string cmdText = "select id from btype where FullName = @fullname and profileid=@profileid";
                using (DbHelper helper = AppUtils.CreateDbHelper())
                {
                    helper.AddParameter("@fullname", freightName);
                    helper.AddParameter("@profileid", AppUtils.GetProfileId());
                    object vchcode = helper.ExecuteScalerSQL(cmdText);
                    if (vchcode == null || vchcode == DBNull.Value)
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 根据明细重新计算数据，避免产生与宝贝实收不相符情况
        /// </summary>
        /// <param name="bills"></param>
        /// <returns></returns>
        [WebMethod]
        public HashObject[] ReCalculateData(HashObject[] bills)
        {
            // Subtracts mall fees from totals so the saved amounts match what was actually
            // received; the bills are changed in place and returned.
            foreach (HashObject bill in bills)
            {
                // Header total less mall fee, rounded to 2 places: 100 - 10 gives 90.00.
                bill["total"] = Math.Round(Convert.ToDecimal(bill["total"]) - Convert.ToDecimal(bill["mallfee"]), 2);
                object[] subBills = (object[])bill["details"];
                foreach (IHashObject subBill in subBills)
                {
                    decimal dptotalAll = Math.Round(Convert.ToDecimal(subBill["total"]) - Convert.ToDecimal(subBill["mallfee"]), 2);
                    decimal mallfee = Convert.ToDecimal(subBill["mallfee"]);
                    // Line amount less mall fee, divided by qty and by assqty and rounded to 4
                    // places: 90 over qty 3 gives 30.0000 and over assqty 7 gives 12.8571. A qty
                    // or assqty of zero throws DivideByZeroException.
                    decimal calprice = Math.Round(dptotalAll / Convert.ToDecimal(subBill["qty"]), 4);
                    decimal calassprice = Math.Round(dptotalAll / Convert.ToDecimal(subBill["assqty"]), 4);
                    subBill["price"] = calprice;
                    subBill["dpprice"] = calprice;
                    subBill["tpprice"] = calprice;
                    subBill["dptotal"] = dptotalAll;
                    subBill["tptotal"] = dptotalAll;
                    subBill["assdpprice"] = calassprice;
                    subBill["asstpprice"] = calassprice;
                    subBill["assprice"] = calassprice;
                }
            }
            return bills;
        }

        /// <summary>
        /// Serializable paged source for the sent-bills grid that builds its query from the stored
        /// parameters and adds buyer phone numbers after each page is read.
        /// </summary>
        [Serializable]
        public class BTypePagerSource : SqlPagerDataSource<EShopSaleBillQueryParams>, ISqlPagerDataAfterSelect
        {
            public BTypePagerSource(string connectionString, EShopSaleBillQueryParams param)
                : base(connectionString)
            {
                queryParams = param;
            }

            /// <summary>
            /// Sets the select and order clauses the pager runs for each page.
            /// </summary>
            protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
            {
                // A null begin date produces a query that returns no rows, so the grid starts
                // empty.
                if (queryParams.beginDate == null)
                {
                    pagerParams.SelectClause = "select 1 from atype where 1=0";
                }
                else
                {
                    EShopSaleBillQueryHelper saleBillhelper = new EShopSaleBillQueryHelper(dbHelper);
                    pagerParams.SelectClause = saleBillhelper.QuerySendBillInfos(queryParams);
                    pagerParams.OrderClause = GetOrderClause();
                }
            }

            /// <summary>
            /// Called after each page is read, to add customerphone and customermobile from the
            /// buyer table by shop account.
            /// </summary>
            public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
            {
                foreach (HashObject obj in list)
                {
                    if (!string.IsNullOrEmpty(obj["customershopaccount"].ToString()))
                    {
                        dbHelper.AddParameter("@account", obj["customershopaccount"].ToString());
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        HashObject buyer = (HashObject)dbHelper.SelectFirstRow("select phone as customerphone,mobile as customermobile from buyer where account=@account and profileid=@profileid");
                        // A row whose account has no matching buyer keeps its values unchanged.
                        if (buyer == null)
                            continue;
                        obj["customerphone"] = buyer["customerphone"];
                        obj["customermobile"] = buyer["customermobile"];
                    }
                }
            }
        }
    }
}

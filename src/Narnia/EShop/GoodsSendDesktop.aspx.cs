/*
 * Runs the web shop goods-sending desktop. Initialize first checks that the user may view at least
 * one sending step. It then copies the current shop from the session and two user settings into
 * the page context, and preloads the unsent bills for the first step. The client calls the
 * WebMethods, and most of them build a GoodsSendDesktopPageHelper over the page's DbHelper and
 * delegate to it. Methods here that move bills between steps or save send info run in one
 * transaction. They commit only after every bill succeeds and otherwise roll back and rethrow, so
 * a batch never half-applies.
 */
using System;
using System.Web;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;
using Narnia.Bill;
using Carpa;
using Acme.Office.NExcel;
using Acme.Office.NExcel.Utility;
using Narnia.Catalog;
namespace Narnia.EShop
{
    /// <summary>
    /// Page that requires a logged-in user and does all database work through the DbHelper it
    /// inherits from DbPage.
    /// </summary>
    [NeedLogin]
    public class GoodsSendDesktop : DbPage
    {
        /// <summary>
        /// Builds every context value the client page reads on first load; it throws before filling
        /// anything if the user lacks all four sending-step view rights.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // Each of the four power values is unboxed straight to bool, so each must hold a bool.
            IHashObject power = UserLimitPower.GetLoginUserPower(LimitType.Bill, LimitAction.View);
            //***检查是否有发货流程单据的查看和修改权***
            bool flag = (bool)power["EShopGoodsSend_FetchGoods"]
                || (bool)power["EShopGoodsSend_CheckGoods"]
                || (bool)power["EShopGoodsSend_PackWeigh"] || (bool)power["EShopGoodsSend_SendGoods"];
            // Any single step right is enough to open the desktop.
            if (!flag) throw new Exception("你没有网店发货流程的查看权限。");

            // The session must already hold the selected shop; its stock type id later also
            // filters the unsent bill query.
            HashObject eshopInfo = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];
            Context["eshopkfullname"] = eshopInfo["kfullname"];
            Context["eshopktypeid"] = eshopInfo["shopktypeid"];
            Context["eshopname"] = eshopInfo["fullname"];
            Context["eshopid"] = eshopInfo["id"];
            // Both settings go to the client and also decide which steps GetProdurceList returns.
            bool verfiysendqtyenable = AppUtils.GetUserConfig(UserConfigTypes.VerfiySendQty);
            Context["verfiysendqtyenable"] = verfiysendqtyenable;
            bool packageweightenable = AppUtils.GetUserConfig(UserConfigTypes.PackageWeight);
            Context["packageweightenable"] = packageweightenable;

            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
            //去发货流程中的发件人信息
            Context["companyInfo"] = helper.ReadCompanyInfo();
            //取发货流程环节中的信息
            IHashObjectList produrceList = helper.GetProdurceList(verfiysendqtyenable, packageweightenable);
            // The unsent-bill query below reads entry 0 of this list, so the list must not be
            // empty.
            Context["produrcelist"] = produrceList;

            Context["FreightBTypeList"] = EShopUtils.GetAllFreightBtype();

            //找未发货的单据
            EShopSaleBillQueryParams queryParams = new EShopSaleBillQueryParams();
            // The grid opens on bills not yet sent from this shop's stock type, using the step of
            // the first process entry.
            queryParams.sendStatus = "notsend";
            queryParams.ktypeid = AppUtils.FetchValue<ulong>(eshopInfo, "shopktypeid");
            queryParams.expressprinted = 2;
            queryParams.produrce = int.Parse(( produrceList[0] as HashObject)["produrce"].ToString());
            Context["dataSource"] = GetUnSendBill(queryParams);

            AppUtils.PreparePTypePropInfosContext(Context);
            // Worked example: with a client height of 555, wellHeight is 485 and each grid gets
            // 485 / 2 = 242 by integer division.
            int height = Context.GetClientHeight(555);
            int wellHeight = height - 70;
            Context["gridHeight"] = wellHeight / 2;
            Context["gridDetailsHeight"] = wellHeight / 2;
        }

        #region 暴露给客户端的服务器端方法

        /// <summary>
        /// Passes straight through to EShopUtils.LoadSaleBill; bShowStock is forwarded unchanged.
        /// </summary>
        [WebMethod]
        public IHashObject LoadSaleBill(UInt64 vchcode,bool bShowStock)
        {
            return EShopUtils.LoadSaleBill(DbHelper, vchcode, bShowStock);
        }
        /// <summary>
        /// Loads each bill in the order given, without stock data; an empty array returns an empty
        /// list.
        /// </summary>
        [WebMethod]
        public IHashObjectList GetSaleBillDetails(UInt64[] vchcodes)
        {
            IHashObjectList returnValue = new HashObjectList();
            foreach (UInt64 vchcode in vchcodes)
                returnValue.Add(LoadSaleBill(vchcode,false));
            return returnValue;
        }
        /// <summary>
        /// Moves each posted bill to its requested step and returns the refreshed bills for the
        /// grid, in input order.
        /// </summary>
        [WebMethod]
        public IHashObjectList FetchGoods(HashObject[] arrayFetchBill,bool bOverSend)
        {
            HashObjectList resultHashObjectList = new HashObjectList();
            // One transaction spans every bill, so a failure on the last bill also undoes the
            // earlier ones.
            DbHelper.BeginTransaction();
            try
            {
                // The profile check runs inside the transaction, before any bill is touched.
                AppUtils.CheckProfileCanModify(DbHelper);
                GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
                foreach (HashObject fetchBill in arrayFetchBill)
                {
                    IHashObject resultHashObject = new HashObject();
                    //***看是不是虚拟物品邮资提取***
                    if (fetchBill.GetValue<bool>("virtualfetch"))
                        resultHashObject = helper.DoSendGoodsProdurce(fetchBill.GetValue<UInt64>("vchcode"), -1, bOverSend);
                    else
                    {
                        // For the weighing step the fee is computed here rather than taken from
                        // the client, using weight 0 and the area string.
                        int tosendstatus = fetchBill.GetValue<int>("tosendstatus");
                        if (tosendstatus == (int)SendStatus.PackageWeigh) //称重
                        {
                            //获取运费
                            string area = fetchBill.GetValue<string>("customerprovince") + fetchBill.GetValue<string>("customercity")
                                + fetchBill.GetValue<string>("customerdistrict");
                            // Example: province "A", city "B" and district "C" give area "ABC" for
                            // the freight template lookup.
                            decimal freightFee = AppUtils.GetFreightFee(fetchBill.GetValue<UInt64>("freightbtypeid"), 0M, area);
                            // This overload gets weight 0, the computed fee and false, so
                            // bOverSend does not reach the weighing step.
                            resultHashObject = helper.DoSendGoodsProdurce(fetchBill.GetValue<UInt64>("vchcode"), tosendstatus, 0M, freightFee, false);
                        }
                        else
                            resultHashObject = helper.DoSendGoodsProdurce(fetchBill.GetValue<UInt64>("vchcode"), tosendstatus, bOverSend);
                    }
                    //***因季回生单时会丢失卖家标记数据，需重新复制***
                    EShopUtils.BuildSellerFlagImages((IHashObjectList)resultHashObject["details"]);
                    //***刷新库存***
                    resultHashObject["details"] = helper.GetStockInfo(resultHashObject["ktypeid"].ToString(),
                        (HashObjectList)resultHashObject["details"]);
                    // Each result is enriched with shop name, account and a joined area string; a
                    // result whose sendstatus is 0 gets an empty freightbfullname.
                    IHashObject eshopInfo = helper.GetEShop(resultHashObject.GetValue<UInt64>("eshopid"));
                    resultHashObject["eshopname"] = eshopInfo["fullname"];
                    resultHashObject["eshopaccount"] = eshopInfo["shopaccount"];
                    resultHashObject["customerarea"] = resultHashObject.GetValue<string>("customerprovince")
                        + resultHashObject.GetValue<string>("customercity")
                        + resultHashObject.GetValue<string>("customerdistrict");
                    //***获取未发货单时获取到的数据需要清空物流方式***
                    if (resultHashObject.GetValue<int>("sendstatus") == 0)
                        resultHashObject["freightbfullname"] = "";
                    // Results are collected before commit; on any exception none of them is
                    // returned.
                    resultHashObjectList.Add(resultHashObject);
                }
                // Committed only after the loop finishes for every bill.
                DbHelper.CommitTransaction();
            }
            catch
            {
                // Undoes all bills in this call, then rethrows the original exception to the
                // client.
                DbHelper.RollbackTransaction();
                throw;
            }
            return resultHashObjectList;
        }
        /// <summary>
        /// 核查商品数量
        /// </summary>
        /// <param name="vchcode"></param>
        [WebMethod]
        public void VerfiyGoods(UInt64 vchcode)
        {
            // Same transaction pattern as FetchGoods, but without the profile check.
            DbHelper.BeginTransaction();
            try
            {
                GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
                // Passes the fixed status 10 and false as the third argument.
                helper.DoSendGoodsProdurce(vchcode, 10, false);
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }
        /// <summary>
        /// 包装完成
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="weight"></param>
        /// <param name="freightfee"></param>
        [WebMethod]
        public void PackageWeight(UInt64 vchcode, decimal weight, decimal freightfee)
        {
            DbHelper.BeginTransaction();
            try
            {
                GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
                // Passes the fixed status 15 with the weight and fee supplied by the client, and
                // false.
                helper.DoSendGoodsProdurce(vchcode, 15, weight, freightfee, false);
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }
        /// <summary>
        /// 销售是打回某一发货流程环节
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="tosendstatus"></param>
        [WebMethod]
        public void ReturnToBackSendStatus(UInt64 vchcode, int tosendstatus)
        {
            DbHelper.BeginTransaction();
            try
            {
                GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
                // The third argument, which FetchGoods fills from bOverSend, is always true here.
                helper.DoSendGoodsProdurce(vchcode, tosendstatus, true);
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }
        /// <summary>
        /// 超卖
        /// </summary>
        /// <param name="arrayOverSendBill"></param>
        [WebMethod]
        public void OverSend(HashObject[] arrayOverSendBill)
        {
            DbHelper.BeginTransaction();
            try
            {
                GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
                foreach (HashObject overSendBill in arrayOverSendBill)
                {
                    // Every bill goes to status 0 with true as the third argument, all within one
                    // transaction.
                    helper.DoSendGoodsProdurce(overSendBill.GetValue<UInt64>("vchcode"), 0, true);
                }
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }
        /// <summary>
        /// 保存发货信息
        /// </summary>
        /// <param name="arrayFetchBill"></param>
        [WebMethod]
        public void SaveSendInfo(IHashObject[] arrayFetchBill)
        {
            DbHelper.BeginTransaction();
            try
            {
                // Checked once before the loop; a failure on any item rolls back the items saved
                // before it.
                AppUtils.CheckProfileCanModify(DbHelper);
                GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
                foreach (IHashObject item in arrayFetchBill)
                    helper.SaveSendInfo(item);
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }
        [WebMethod]
        public IHashObjectList Send(HashObject data)
        {
            // No transaction is opened here; any transaction handling is left to the helper.
            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
            return helper.Send(data);
        }
        [WebMethod]
        public UInt64 SendRedword(UInt64 vchcode)
        {
            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
            return helper.SendRedword(vchcode);
        }
        /// <summary>
        /// 加载商品信息
        /// </summary>
        /// <param name="typeid"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObject GetPtypeInfo(UInt64 typeid)
        {
            using (AppUtils.CreateDbHelper())
            {
                GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
                return helper.GetPtypeInfo(typeid);
            }
        }
        [WebMethod]
        public IHashObjectList GetStockInfo(UInt64 ktypeid, HashObjectList list)
        {
            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
            SaleBillHelper billHelper = new SaleBillHelper(DbHelper);

            // The stock type id is converted to a string, as FetchGoods does before calling the
            // same helper method.
            return helper.GetStockInfo(ktypeid.ToString(), list);

        }
        [WebMethod]
        public IHashObject SendToEShops(HashObjectList bills)
        {
            // The profile check runs before any bill is sent; no transaction is opened here.
            AppUtils.CheckProfileCanModify(DbHelper);
            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
            return helper.SendToEShops(bills);
        }
        /// <summary>
        /// 更新快递单打印字段
        /// </summary>
        /// <param name="list"></param>
        [WebMethod]
        public IHashObjectList UpdateExpressprinted(HashObjectList list)
        {
            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
            // Returns the helper's list unchanged to the client.
            return helper.UpdateExpressprinted(list);
        }
        [WebMethod]
        public bool CheckPrint(string[] vchcodeList, bool hint)
        {
            GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(DbHelper);
            return helper.CheckPrint(vchcodeList, hint);
        }
        [WebMethod]
        public bool NeedPackageWeight()
        {
            // Reads the current setting on each call, so the client sees changes made after the
            // page loaded.
            return AppUtils.GetUserConfig(UserConfigTypes.PackageWeight);
        }
        [WebMethod]
        public bool VerfiySendQty()
        {
            return AppUtils.GetUserConfig(UserConfigTypes.VerfiySendQty);
        }
        /// <summary>
        /// 根据运费模板id，重量及收货地址得到运费
        /// </summary>
        /// <param name="freightbtypeid"></param>
        /// <param name="weight"></param>
        /// <param name="toAddress"></param>
        /// <returns></returns>
        [WebMethod]
        public decimal GetFreightFee(UInt64 freightbtypeid, decimal weight, string toAddress)
        {
            // Wraps AppUtils.GetFreightFee so the client can price by template, weight and
            // address.
            return AppUtils.GetFreightFee(freightbtypeid, weight, toAddress);
        }
        /// <summary>
        /// 查询未发货的单据
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [WebMethod]
        public DataTable GetUnSendBill(EShopSaleBillQueryParams param)
        {
            // Also used by Initialize for the first load; the helper builds the SQL from param and
            // the page's DbHelper runs it.
            EShopSaleBillQueryHelper helper = new EShopSaleBillQueryHelper(DbHelper);
            return DbHelper.ExecuteSQL(helper.QueryBillInfos(param));
        }
       
        #endregion
    }
}

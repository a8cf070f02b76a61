/*
 * Manages e-shop orders waiting to ship across three tables: an index row per order in
 * dlyndx_eshoporder_send, order lines in bakdly_eshoporder_send, and per-line property rows in
 * bakdly_eshoporder_send_detail keyed by dlyorder. Callers pass orders as a HashObject whose
 * "data" list holds one dictionary per order, and selected vchcodes are turned into "(a,b,c)"
 * strings for SQL IN clauses. The methods edit, lock, audit with stock assignment, delete, merge
 * and un-merge orders, and report available stock. Most of them add parameters to a DbHelper just
 * before each statement runs. Most report failure as a returned message, with an empty string
 * meaning success, while a few throw instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Script;
using System.Data;
using System.Collections;
using NarniaUtils;
using Narnia.Bill;

namespace Narnia.EShop2
{
    /// <summary>
    /// Stateless static helpers; every method works only through the DbHelper it is given or
    /// creates, plus the current profile id from AppUtils.
    /// </summary>
    public class OrderTransactAssist
    {
        //修改仓库
        public static string UpdateKInfo(string vchcode,string ktypeid)
        {
            // Both updates are sent as one batch separated by ';', so the warehouse changes in the
            // index table and the line table together; the profile id is appended as a number, and
            // only the ids are bound as parameters.
            string sql = "";
            string msg = "";
            sql += "update dlyndx_eshoporder_send set ktypeid=@ktypeid where vchcode=@vchcode and profileid=" + AppUtils.GetProfileId() + ";";
            sql += "update bakdly_eshoporder_send set ktypeid=@ktypeid where vchcode=@vchcode and profileid=" + AppUtils.GetProfileId();

            // This method opens and disposes its own DbHelper rather than joining a caller's
            // connection or transaction.
            using (DbHelper Db = AppUtils.CreateDbHelper())
            {
                try
                {
                    Db.AddParameter("@ktypeid", ktypeid);
                    Db.AddParameter("@vchcode", vchcode);
                    Db.ExecuteNonQuerySQL(sql);
                }
                catch (Exception ex)
                {
                    // The exception is swallowed into the return value; an empty string tells the
                    // caller both updates ran.
                    msg = ex.Message;
                }
            }
            return msg;
        }
        // 修改物流信息
        public static string SaveBillIndex(HashObject Bill)
        {
            // The weight is re-stored as a decimal before the update so the column receives a
            // number; the step is skipped when the key is missing or its value is null.
            if(Bill.ContainsKey("weight")&&Bill["weight"]!=null)
            {
               Bill["weight"]=Bill.GetValue<decimal>("weight");
            }
            using (DbHelper Db = AppUtils.CreateDbHelper())
            {
                try
                {
                    // vchcode is passed as the key column, so Bill must carry the order's vchcode
                    // for the right row to be updated.
                    Db.Update("dlyndx_eshoporder_send", "vchcode", Bill);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// Builds the IN-clause list from the vchcode of each entry in Orders["data"]; for example
        /// vchcodes 5 and "7" give "(5,7)". Convert.ToUInt64 forces each value to a number, and a
        /// non-numeric one throws. With an empty list the trailing-comma cut removes the "(" and
        /// the result is just ")".
        /// </summary>
        public static string GetSelectedVchCode(HashObject Orders)
        {
            //拆分范围
            string splitedVchCode = "(";
            IList dataList = (IList)Orders["data"];
            for (int i = 0; i < dataList.Count; i++)
            {
                splitedVchCode += Convert.ToUInt64(((IDictionary)dataList[i])["vchcode"]).ToString() + ",";
            }
            splitedVchCode = splitedVchCode.Substring(0, splitedVchCode.Length - 1) + ")";
            return splitedVchCode;
        }

        /// <summary>
        /// Normalises a vchcode list into "(n,n,...)"; for example " ( '12', 34)" loses its outer
        /// brackets, splits into " '12'" and " 34", each is trimmed of spaces and quotes and
        /// parsed, giving "(12,34)". Any part that is empty or not a ulong makes ulong.Parse throw.
        /// </summary>
        private static string ToVchCodeList(string vchCode)
        {
            string[] parts = vchCode.Trim().TrimStart('(').TrimEnd(')').Split(',');
            List<string> codes = new List<string>();
            foreach (string part in parts)
            {
                codes.Add(ulong.Parse(part.Trim().Trim('\'').Trim()).ToString());
            }
            return "(" + string.Join(",", codes.ToArray()) + ")";
        }

       

        /// <summary>
        /// Groups trade ids by shop id, and each value keeps a trailing comma; rows (shop 3, t1),
        /// (shop 3, t2), (shop 4, t3) give {3: "t1,t2,", 4: "t3,"}. Rows missing either field are
        /// skipped, and a non-numeric eshopid makes ulong.Parse throw.
        /// </summary>
        public static Dictionary<ulong, string> GetEshopTradeIds(HashObject Orders)
        {
            Dictionary<ulong, string> result = new Dictionary<ulong, string>();

            IList dataList = (IList)Orders["data"];

            for (int i = 0; i < dataList.Count; i++)
            {
                string tradeId = Convert.ToString(((IDictionary)dataList[i])["tradeid"]);
                string eshopId = Convert.ToString(((IDictionary)dataList[i])["eshopid"]);

                if (!string.IsNullOrEmpty(eshopId) && !string.IsNullOrEmpty(tradeId))
                {
                    ulong eid = ulong.Parse(eshopId);
                    if (result.ContainsKey(eid))
                    {
                        result[eid] = result[eid] + tradeId + ",";
                    }
                    else
                    {
                        result.Add(eid, tradeId + ",");
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Reverses MergeData for the orders in Orders["data"], which are the merged orders. It
        /// deletes their index rows, their lines and the property rows of those lines, then clears
        /// isMergeSrc and mergedVchcode on the source orders that pointed at them.
        /// </summary>
        public static string UndoMerge(DbHelper Db, HashObject Orders)
        {
            
            string splitedVchCode = GetSelectedVchCode(Orders);
            // The line dlyorders are read before anything is deleted, because the property rows
            // can only be found through them.
            string strSql = "SELECT dlyorder FROM bakdly_eshoporder_send WHERE  vchcode IN {0} and profileid=@profileid";
                            
            Db.AddParameter("@profileid", AppUtils.GetProfileId().ToString()); 
            HashObjectList data = Db.Select(string.Format(strSql, splitedVchCode)) as HashObjectList;
            string dlyorders = string.Empty;
          if (data == null || data.Count == 0 ) dlyorders = "";
            else
            {
                foreach (HashObject ho in data)
                {
                    // Because of operator precedence, a null dlyorder adds "" with no comma and
                    // any other value adds the value plus ","; the Trim below removes the stray
                    // trailing comma.
                    dlyorders += ho["dlyorder"] == null ? "" : ho["dlyorder"].ToString() + ",";
                }
            }
            dlyorders = dlyorders.Trim(',');
            // "NULL" keeps the IN clause valid SQL when no lines exist; dlyorder IN (NULL) matches
            // no rows, so that DELETE does nothing.
            if (dlyorders == "") dlyorders = "NULL";
            // Placeholder {0} takes the dlyorder list and {1} the vchcode list; the property rows
            // must go while the lines that name their dlyorders still exist, which is why they
            // come before the line delete.
            strSql =    @"
                    DELETE FROM dlyndx_eshoporder_send WHERE vchcode IN {1} and profileid=@profileid;

                    DELETE FROM bakdly_eshoporder_send_detail WHERE profileid=@profileid and dlyorder IN 
                    ({0});

                    DELETE FROM bakdly_eshoporder_send WHERE vchcode IN {1};

                    UPDATE dlyndx_eshoporder_send SET isMergeSrc=0,mergedVchcode=0 WHERE profileid=@profileid and  mergedVchcode IN {1};";
            // The profile parameter is added again for the batch, following the pattern of binding
            // parameters right before each execution.
            Db.AddParameter("@profileid", AppUtils.GetProfileId().ToString()); 
            try
            {
                Db.ExecuteNonQuerySQL(string.Format(strSql, dlyorders, splitedVchCode));
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";           
            

        }
        /// <summary>
        /// Throws when the order has a non-zero sendStatus, so only draft orders (sendStatus 0)
        /// pass; if no row matches, nothing is thrown.
        /// </summary>
        public static void CanChangeBill(object vchcode,DbHelper Db)
        {
            Db.AddParameter("@profileid", AppUtils.GetProfileId());
            Db.AddParameter("@vchcode", vchcode);
            IHashObjectList retData;
            retData = Db.Select("SELECT sendStatus FROM dlyndx_eshoporder_send WHERE profileid=@profileid AND sendStatus<>0 AND vchcode=@vchcode");
            if (retData != null && retData.Count > 0)
            {
                throw new Exception("请检查该单据状态,只能修改草稿单据!");
            }
        }
        /// <summary>
        /// 修改电商订单仓库信息等
        /// </summary>
        /// <param name="orders"></param>
        /// <param name="Db"></param>
        public static string SaveData(HashObject orders,DbHelper Db)
        {
            // For each order this checks that it is a draft, updates its clerk fields on the index
            // row, then rewrites every line and its property row; a null orders returns "" at
            // once.
            if (orders == null) return "";
            IList dataList = (IList)orders["data"];
            StringBuilder vchCodeString = new StringBuilder();
            for (int i = 0; i < dataList.Count; i++)
            {
                Dictionary<string, object> vchCode = new Dictionary<string, object>();
                object etypeId = ((IDictionary)dataList[i])["etypeid"];
                object ktypeId = ((IDictionary)dataList[i])["ktypeid"];
                object deleterId = ((IDictionary)dataList[i])["vchcode"];
                // The draft check runs per order, so if a later order is not a draft, earlier
                // orders have already been written when the exception leaves.
                CanChangeBill(deleterId, Db);
                vchCode.Add("vchcode", deleterId);
                vchCode.Add("etypeid", etypeId);
                vchCode.Add("sendetypeid", ((IDictionary)dataList[i])["sendetypeid"]);
                Db.Update("dlyndx_eshoporder_send", new string[] { "vchcode", "etypeid", "sendetypeid" }, vchCode);
                
                // details must be an object[]; the empty check throws only after this order's
                // index row has already been updated above.
                object[] tempDetails = (object[])((IDictionary)dataList[i])["details"];

                if (tempDetails == null || tempDetails.Length == 0)
                {
                    throw new Exception("单据明细不能为空");
                }
                
                for (int j = 0; j < tempDetails.Length; j++)
                {
                    IDictionary temp0 = (IDictionary)tempDetails[j];
                    // Lines are entered in an auxiliary unit and stored in the base unit: assqty 2
                    // with unitrate 12 and assdpprice 24 give qty 24 and price 2. A unitrate of 0
                    // throws DivideByZeroException.
                    decimal qty = Convert.ToDecimal(temp0["assqty"]) * Convert.ToDecimal(temp0["unitrate"]);
                    decimal price = Convert.ToDecimal(temp0["assdpprice"]) / Convert.ToDecimal(temp0["unitrate"]);
                    decimal total = Convert.ToDecimal(temp0["total"]);
                    decimal malFee = Convert.ToDecimal(temp0["mallfee"]);

                    // Fields missing on the line fall back to the order's values; a missing
                    // dlyorder gets a new id from DbHelper.NewCuid, vchtype defaults to 8 and memo
                    // defaults to "".
                    object cVchcode = temp0["vchcode"] == null ? ((IDictionary)dataList[i])["vchcode"] : temp0["vchcode"];
                    object dlyorder = temp0["dlyorder"] == null ? DbHelper.NewCuid() : temp0["dlyorder"];
                    object date = temp0["date"] == null ? ((IDictionary)dataList[i])["date"] : temp0["date"];
                    object vchtype = temp0["vchtype"] == null ? 8 : temp0["vchtype"];
                    object memo = temp0["memo"] == null ? "" : temp0["memo"];
                    object profileid = AppUtils.GetProfileId();
                    object eshopId = temp0["eshopid"] == null ? ((IDictionary)dataList[i])["eshopid"] : temp0["eshopid"];
                    object eshopPFullName = temp0["eshoppfullname"] == null ? ((IDictionary)dataList[i])["eshoppfullname"] : temp0["eshoppfullname"];


                    Db.AddParameter("@vchCode", cVchcode);
                    Db.AddParameter("@ptypeid", temp0["ptypeid"]);
                    Db.AddParameter("@qty", qty);
                    Db.AddParameter("@price", price);
                    Db.AddParameter("@total", total);
                    Db.AddParameter("@mallfee", malFee);

                    Db.AddParameter("@comment", temp0["comment"]);
                    Db.AddParameter("@date", date);
                    Db.AddParameter("@vchtype", vchtype);
                    Db.AddParameter("@dlyorder", dlyorder);
                    Db.AddParameter("@memo", memo);
                    Db.AddParameter("@profileid", profileid);
                    // The line is stored with discount 1 and zero tax, and the tp and dp prices
                    // and totals all take the same computed price and total.
                    Db.AddParameter("@discount", 1);
                    Db.AddParameter("@dpprice", price);
                    Db.AddParameter("@pstatus", temp0["pstatus"]);
                    Db.AddParameter("@tpprice", price);
                    Db.AddParameter("@tptotal", total);
                    Db.AddParameter("@dptotal", total);
                    Db.AddParameter("@tax", 0);
                    Db.AddParameter("@taxtotal", 0);
                    Db.AddParameter("@assqty", temp0["assqty"]);
                    Db.AddParameter("@assdpprice", temp0["assdpprice"]);
                    Db.AddParameter("@assprice", temp0["assdpprice"]);
                    Db.AddParameter("@asstpprice", temp0["assdpprice"]);
                    Db.AddParameter("@unit", temp0["unit"]);
                    Db.AddParameter("@unitrate", temp0["unitrate"]);
                    Db.AddParameter("@eshopid", eshopId);
                    Db.AddParameter("@eshoppfullname", eshopPFullName);
                    Db.AddParameter("@buyermessage", temp0["buyermessage"]);
                    Db.AddParameter("@sellermemo", temp0["sellermemo"]);
                    Db.AddParameter("@customerfreightfee", temp0["customerfreightfee"]);
                    Db.AddParameter("@prop1", temp0["prop1"]);
                    Db.AddParameter("@prop2", temp0["prop2"]);
                    Db.AddParameter("@prop3", temp0["prop3"]);
                    Db.AddParameter("@ktypeid", ktypeId);
                    Db.AddParameter("@etypeid", etypeId);
                    string sql = "";
                    // Only the first line deletes all of the order's existing lines, so the loop
                    // replaces the whole line set; each line also clears its own old property row
                    // before inserting again.
                    if (j == 0)
                    {
                        sql += @"
                    DELETE FROM bakdly_eshoporder_send WHERE vchCode=@vchCode;";
                    }
                    sql += @"
                    DELETE FROM bakdly_eshoporder_send_detail WHERE dlyorder=@dlyorder;
                    INSERT bakdly_eshoporder_send
                    (                    	
	                    vchCode,ptypeid,
	                    qty,price,total,mallfee,`comment`,`date`,vchtype,dlyorder,memo,profileid,
	                    discount,dpprice,dptotal,pstatus,tpprice,tptotal,tax,taxtotal,assqty,assdpprice,
	                    asstpprice,assprice,unit,unitrate,eshopid,eshoppfullname,buyermessage,sellermemo,customerfreightfee,
	                    ktypeid,etypeid
                    )
                    VALUES(
	                    @vchCode,@ptypeid,@qty,@price,@total,@mallfee,@comment,@date,
                        @vchtype,@dlyorder,@memo,@profileid,
                        @discount,@dpprice,@dptotal,@pstatus,@tpprice,@tptotal,@tax,@taxtotal,@assqty,@assdpprice,
                        @asstpprice,@assprice,@unit,@unitrate,@eshopid,@eshoppfullname,@buyermessage,
                        @sellermemo,@customerfreightfee,@ktypeid,@etypeid);";
                    // A property row is written only when at least one of prop1 to prop3 is
                    // non-null.
                    if (temp0["prop1"] != null || temp0["prop2"] != null || temp0["prop3"] != null)
                    {
                        sql += @"
                        INSERT bakdly_eshoporder_send_detail
                        (dlyorder,prop1,prop2,prop3,assqty,qty,profileid)
                        VALUES (@dlyorder,@prop1,@prop2,@prop3,@assqty,@qty,@profileid)";
                    }
                    try
                    {
                        Db.ExecuteNonQuerySQL(sql);
                    }
                    catch (Exception e)
                    {
                        // The first failing line returns its message; statements that already ran
                        // are not undone here, and any rollback is up to the caller's DbHelper.
                        return e.Message;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 订单锁定
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="vchcode"></param>
        /// <param name="locked"></param>
        /// <param name="lockedRemark"></param>
        /// <returns></returns>
        public static string LockData(DbHelper Db,string vchcode, string locked, string lockedRemark)
        {  
            
            // Shipped orders (sendStatus 100) cannot be locked; FOR UPDATE holds a row lock on the
            // order while the check and update run, if the caller has a transaction open.
            try
            {               
                // 检查是不是被锁定
                Db.AddParameter("@vchcode", vchcode);
                Db.AddParameter("@profileid", AppUtils.GetProfileId());
                DataRow checkRow 
                    =  Db.ExecuteFirstRowSQL("SELECT * FROM dlyndx_eshoporder_send WHERE profileid=@profileid AND sendStatus=100 AND vchcode=@vchcode FOR UPDATE ");
                // The thrown exception is caught below and its message is returned, so callers
                // always get a string back, never an exception.
                if (checkRow!=null)
                    throw new Exception("已发货的订单不需要锁定！");

                // 可以锁定，执行锁定
                Db.AddParameter("@lockedRemark", lockedRemark);
                // locked is written as given; the same method both locks and unlocks, depending on
                // the value the caller passes.
                Db.AddParameter("@locked", locked);
                Db.AddParameter("@profileid", AppUtils.GetProfileId());
                Db.AddParameter("@vchcode", vchcode);
                    Db.ExecuteNonQuerySQL(
                   "update dlyndx_eshoporder_send set lockedRemark=@lockedRemark,locked=@locked"
                   + " where vchcode=@vchcode and profileid=@profileid");
                
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }


        /// <summary>
        /// 审核订单..分配库存
        /// </summary>
        /// <param name="Db">数据库连接实例</param>
        /// <param name="orders">待审核的订单</param>
        /// <param name="etypeid">审核人</param>
        /// <param name="forceAssign">是否强制分配库存</param>
        /// <returns> 返回包含订单处理状态的数据结构
        ///  键:errorOrders, 值 :订单数据IHashObject[], 表示审核失败的订单.错误信息包含在errorMsg字段
        /// 键:outOfStockOrders, 值: 订单数据IHashObject[], 库存不足的订单. 错误信息包含在errorMsg字段
        /// </returns>
        public static IHashObject AuditBill(DbHelper Db,IList orders, string etypeid, bool forceAssign)
        {
            // Each order is audited in its own transaction, with three outcomes: it goes to
            // errorOrders when CheckAuditOrderStatus fails, to outOfStockOrders when any line
            // cannot get stock, otherwise it is marked audited and committed.
            IHashObjectList errorOrders = new HashObjectList();
            IHashObjectList outOfStockOrders = new HashObjectList();
            ulong profileId = AppUtils.GetProfileId();
            foreach (IHashObject order in orders)
            {
                try
                {
                    // The transaction starts before the status check so that the check's FOR
                    // UPDATE lock is held until commit or rollback, stopping two audits of the
                    // same order at once.
                    Db.BeginTransaction();

                    

                    // A new stock helper is created per order, bound to this Db and to the
                    // forceAssign flag.
                    EShopOrderAssignedStocksHelper stockHelper = new EShopOrderAssignedStocksHelper(Db, forceAssign);
                    ulong vchCode = order.GetValue<ulong>("vchcode");

                    string errorMsg = CheckAuditOrderStatus(Db, vchCode, profileId);
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        order["errorMsg"] = errorMsg;
                        errorOrders.Add(order);
                        Db.RollbackTransaction();
                        continue;
                    }

                    StringBuilder details = new StringBuilder();
                    ulong ktypeid=order.GetValue<ulong>("ktypeid");
                    bool hasStock = true;
                    // Every line is tried even after one fails, so the message lists all short
                    // products; the Contains test keeps a product named once even if it appears on
                    // several lines.
                    foreach (IHashObject detail in (IList)order["details"])
                    {
                        // 订单库存分配
                        bool assignSuccess = stockHelper.AssignStocks(ktypeid,
                            detail.GetValue<ulong>("ptypeid"),
                            detail.GetValue<ulong>("prop1"),
                            detail.GetValue<ulong>("prop2"),
                            detail.GetValue<ulong>("prop3"),
                            detail.GetValue<decimal>("qty")
                        );

                        if (!assignSuccess)
                        {
                            hasStock = false; // 订单中有一种商品没库存时，整个订单都退审核

                            if (!details.ToString().Contains(detail["pfullname"].ToString()))
                            {
                                if (details.Length > 0)
                                    details.Append('、');

                                details.Append(string.Format("商品【{0}】缺货", detail["pfullname"]));
                            }
                        }
                    }

                    // 审核失败，回滚数据
                    if (!hasStock)
                    {
                        // The rollback undoes any stock already assigned to this order, and the
                        // error message is written after it, so the rollback does not undo that
                        // write.
                        Db.RollbackTransaction();

                        string _errmsg = details.ToString();
                        // Messages longer than 1000 characters are cut to their first 900.
                        if (_errmsg.Length > 1000) _errmsg = _errmsg.Substring(0, 900);

                        WriteEShopOrderAuditErrorMsg(Db, vchCode, _errmsg);

                        order["errorMsg"] = _errmsg;
                        outOfStockOrders.Add(order);

                        continue;
                    }

                    // 更新单据状态到 已审核
                    AuditBillToDb(Db, etypeid, vchCode);
                    Db.CommitTransaction();

                }
                catch (Exception)
                {
                    Db.RollbackTransaction();
                    // An unexpected error rolls back only the current order and rethrows, so the
                    // remaining orders are not processed, while orders committed earlier stay
                    // committed.
                    throw;
                }
                //订单分配结束
            }



            IHashObject result = new HashObject();
            result["errorOrders"] = errorOrders;
            result["outOfStockOrders"] = outOfStockOrders;
            return result;
        }


        /// <summary>
        /// 审核时检查是否被删除或被合并
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="vchcode"></param>
        /// <param name="profileid"></param>
        /// <returns></returns>
        private static string CheckAuditOrderStatus(DbHelper Db, ulong vchcode, ulong profileid)
        {
            StringBuilder errorMsg = new StringBuilder();

            Db.AddParameter("@vchcode", vchcode);
            Db.AddParameter("@profileid", profileid);
            // FOR UPDATE locks the order row for the caller's open transaction; the checks run in
            // order, so a deleted order is reported before an audited one, and an audited one
            // before a merged one.
            IHashObject order = Db.SelectFirstRow("select * from dlyndx_eshoporder_send where vchcode=@vchcode for update");//订单加锁，防止并发审核订单

            if (order == null) // 订单已被删除
            {
                errorMsg.Append("已被删除，不能通过审核！");
                return errorMsg.ToString();
            }

            if (order.GetValue<int>("sendstatus") > 0) // 订单已经被审核
            {
                errorMsg.Append("订单已被审核，不能重复审核！");
                return errorMsg.ToString();
            }

            if (order.GetValue<bool>("ismergesrc"))  // 订单已被合并
            {
                errorMsg.Append("订单已被合并，不能审核！");
                return errorMsg.ToString();
            }


            // An empty string here means the order can be audited.
            return errorMsg.ToString();
        }

        private static void AuditBillToDb(DbHelper Db, string etypeid, ulong vchcode)
        {
            // Auditing sets sendStatus to 1, records the auditing clerk and clears any earlier
            // audit error message.
            string updateBill = "UPDATE dlyndx_eshoporder_send SET sendStatus= 1,etypeid=@etypeid,lastAuditErrorMsg='' WHERE vchcode=@vchcode";

            Db.AddParameter("@etypeid", etypeid);
            Db.AddParameter("@vchcode", vchcode);

            Db.ExecuteNonQuerySQL(updateBill);
        }

        /// <summary>
        /// 审核出错，写入审核出错信息
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="vchcode"></param>
        /// <param name="errorMsg"></param>
        private static void WriteEShopOrderAuditErrorMsg(DbHelper Db, ulong vchcode, string errorMsg)
        {
            Db.AddParameter("@vchcode", vchcode);
            Db.AddParameter("@profileid", AppUtils.GetProfileId());
            Db.AddParameter("@lastAuditErrorMsg", errorMsg);

            string sql = @"update dlyndx_eshoporder_send set lastAuditErrorMsg=@lastAuditErrorMsg
                                                                             where vchcode=@vchcode and profileid=@profileid";

            Db.ExecuteNonQuerySQL(sql);
        }

        /// <summary>
        /// 关闭单据
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="vchCode"></param>
        /// <returns></returns>
        public static string CloseBill(DbHelper Db, string vchCode)
        {
            // Closing an order is the same as deleting it, with all of DelBill's checks.
            return DelBill(Db, vchCode);
        }
        /// <summary>
        /// 删除单据
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="vchCode"></param>
        /// <returns></returns>
        public static string DelBill(DbHelper Db, string vchCode)
        {
            try
            {
                // Normalising first puts the list in "(n,n)" form, which the count check and the
                // IN clauses below rely on.
                vchCode = ToVchCodeList(vchCode);
                // Only drafts (sendstatus 0) are selected, so audited or missing orders are absent
                // from vchs.
                IHashObjectList vchs = Db.Select("select vchcode,createtype from dlyndx_eshoporder_send where sendstatus=0 AND vchcode in " + vchCode);
                HashObject hash = null;
                foreach (IHashObject item in vchs)
                {
                    hash = (HashObject)item;
                    // One order with createtype 2 rejects the whole batch.
                    if (hash.GetValue<int>("createtype") == 2) return "部分或全部订单为退补生成订单，不能进行当前操作！";
                }
                // The list's comma count gives the number of requested orders: "(1,2,3)" splits
                // into 3 pieces, so finding only 2 drafts means at least one order is audited or
                // gone, and nothing is deleted.
                if (vchs.Count < vchCode.Split(',').Length)
                {
                    return "部分或全部订单已被审核，不能进行当前操作！";
                }
                Db.AddParameter("@profileid", AppUtils.GetProfileId());
                // Orders with ismerged=1 are rejected.
                IHashObjectList mergevchs = Db.Select("select vchcode from dlyndx_eshoporder_send where ismerged=1 and profileid=@profileid and vchcode in " + vchCode);
                if (mergevchs.Count > 0)
                {
                    return "部分或全部订单是被合并后的单据，不能进行当前操作！";
                }

                //找出bakdly_eshoporder_send_detail里有被选中的订单，要删除的
                IHashObjectList dlyOrders = Db.Select(
                    String.Format("SELECT dlyorder FROM bakdly_eshoporder_send WHERE vchcode IN {0} AND profileid={1}", vchCode,
                    AppUtils.GetProfileId()));

                // The dlyorders are joined into a comma list, for example 10 and 11 give "10,11",
                // and the property delete runs only when there is at least one line.
                StringBuilder sb = new StringBuilder();

                foreach (IHashObject item in dlyOrders)
                {
                    hash = (HashObject)item;
                    if (sb.Length == 0)
                        sb.Append(hash.GetValue<ulong>("dlyorder"));
                    else
                        sb.Append("," + hash.GetValue<ulong>("dlyorder"));
                }
                if (sb.Length > 0)
                Db.ExecuteNonQuerySQL(
                    String.Format("DELETE FROM bakdly_eshoporder_send_detail WHERE dlyorder IN ({0}) and profileid={1}", sb.ToString(), AppUtils.GetProfileId()));

                // Lines are deleted before the index rows, in one batch scoped to the current
                // profile.
                string sql = String.Format(@"
                    DELETE FROM bakdly_eshoporder_send WHERE vchcode IN {0} and profileid={1};
                    DELETE FROM dlyndx_eshoporder_send WHERE vchcode IN {0} and profileid={1};", vchCode, AppUtils.GetProfileId().ToString()); ;
                Db.ExecuteNonQuerySQL(sql);



            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }

        /// <summary>
        /// Merges the orders in orders["data"] into a new order copied from MainVchCode. Totals,
        /// freight fees, customer freight fees, mall fees and weight are summed, memos from all
        /// lines are joined, and every source is marked as merged into the new order. Each source
        /// line is then copied to it with a new dlyorder.
        /// </summary>
        public static string MergeData(HashObject orders,string MainVchCode,DbHelper Db)
        {
            string splitedVchCode = "(";
            string trade_ids = "";
            IList dataList = (IList)orders["data"];
            decimal totals = new decimal(0);
            decimal ffees = new decimal(0);
            decimal custfees=new decimal(0);
            decimal mallfee=new decimal(0);
            decimal weight=new decimal(0);
            bool hasmemo = false;
            string sellermemo="";
            string buyermessage="";
            for (int i = 0; i < dataList.Count; i++)
            {
                object[] orderDetails = ((HashObject)dataList[i]).GetValue<object[]>("details");
                foreach (HashObject detail in orderDetails)
                {
                    // Non-empty seller memos and buyer messages are appended with a ";" after
                    // each, so two memos "a" and "b" give "a;b;".
                    if (!String.IsNullOrEmpty(detail.GetValue<string>("sellermemo")))
                        sellermemo += detail.GetValue<string>("sellermemo") + ";";
                    if (!String.IsNullOrEmpty(detail.GetValue<string>("buyermessage")))
                        buyermessage += detail.GetValue<string>("buyermessage") + ";";
                }
                                

                // hasmemo is turned to text before Convert.ToBoolean, so it must read "True" or
                // "False" in any case; a missing value throws.
                if (Convert.ToBoolean(((IDictionary)dataList[i])["hasmemo"].ToString())) hasmemo = true;
                
                splitedVchCode += Convert.ToUInt64(((IDictionary)dataList[i])["vchcode"]).ToString() + ",";
                string tradeid = Convert.ToString(((IDictionary)dataList[i])["tradeid"]);
                if (!String.IsNullOrEmpty(tradeid))
                {
                    trade_ids += tradeid + ",";
                }
                object total = ((IDictionary)dataList[i])["total"];
                object ffee = ((IDictionary)dataList[i])["freightfee"];
                object custfee = ((IDictionary)dataList[i])["customerfreightfee"];
                object mallFee = ((IDictionary)dataList[i])["mallfee"];
                // Null totals and fees count as 0; mallFee relies on Convert.ToDecimal turning
                // null into 0.
                totals += Convert.ToDecimal((total == null ? 0 : total));
                ffees += Convert.ToDecimal((ffee == null ? 0 : ffee));
                
                custfees += Convert.ToDecimal((custfee == null ? 0 : custfee));
                mallfee += Convert.ToDecimal(mallFee);
                weight += ((HashObject)dataList[i]).GetValue<decimal>("weight");
            }
            splitedVchCode = splitedVchCode.Substring(0, splitedVchCode.Length - 1) + ")";
            // If any selected order is not a draft, an exception is thrown before anything is
            // written.
            if (Db.Select("select 1 as counts from dlyndx_eshoporder_send where sendStatus<>0 and vchcode in " + splitedVchCode).Count > 0)
                throw new Exception("部分或全部订单已被审核");
            if (trade_ids.Trim() != string.Empty)
            {
                trade_ids = trade_ids.Substring(0, trade_ids.Length - 1);
            }
            // The limit counts trade ids, not orders: orders without a tradeid are not counted,
            // and an empty list still splits into one piece. Thirty-one ids give 31 pieces and
            // throw.
            if (trade_ids.Split(',').Length > 30)
                throw new Exception("最多只允许合并30张订单");
            object vchCode = DbHelper.NewCuid();
            Db.AddParameter("@newvchCode", vchCode);
            Db.AddParameter("@vchcode", MainVchCode);
            Db.AddParameter("@mergedtradeId", trade_ids);
            Db.AddParameter("@totals", totals);
            Db.AddParameter("@freightFee", ffees);
            Db.AddParameter("@customerfreightFee", custfees);
            Db.AddParameter("@mallfee", mallfee);
            Db.AddParameter("@weight", weight);
            Db.AddParameter("@hasmemo", hasmemo);
            Db.AddParameter("@sellermemo", sellermemo);
            Db.AddParameter("@buyermessage", buyermessage);

            // The new index row copies the main order's columns but takes the new vchcode, the
            // joined trade ids, the summed amounts, weight and memos, and ismerged=1. The UPDATE
            // in the same batch then points every source order at it through isMergeSrc and
            // mergedVchcode.
            string sql = @"
                    INSERT dlyndx_eshoporder_send
                    (
	                    vchcode,eshopid,tradeid,createtime,`date`,number,createtype,sendtype,
	                    ismergesrc,mergedvchcode,sendstatus,discarded,discardremark,
	                    locked,lockedremark,total,customershopaccount,receiver,
	                    receiverProvince,receiverCity,receiverdistrict,receiveraddress,
	                    customerfreightfee,receiverzipcode,freightbtypeid,freightbillno,freightfee,
	                    expressprinted,senddate,sendetypeid,sendremark,weight,freightfeesettled,freightfeevchcode,
	                    freightfeesettledate,summary,`comment`,etypeid,ktypeid,profileid,
	                    sendbillprinted,sellerflag,assignerId,tradestatus,ismerged,receiverphone,receivermobile,mallfee,customershippingtype,freightType,hasmemo,sellermemo,buyermessage
                    )	
                    SELECT  @newvchCode AS vchcode,a.eshopid,@mergedtradeId,a.createtime,a.date,a.number,a.createtype,a.sendtype,
	                    a.ismergesrc,a.mergedvchcode,a.sendstatus,a.discarded,a.discardremark,
	                    a.locked,a.lockedremark,@totals,a.customershopaccount,a.receiver,
	                    a.receiverProvince,a.receiverCity,a.receiverdistrict,a.receiveraddress,
	                    @customerfreightFee,a.receiverzipcode,a.freightbtypeid,a.freightbillno,@freightFee,
	                    a.expressprinted,a.senddate,a.sendetypeid,a.sendremark,@weight,a.freightfeesettled,a.freightfeevchcode,
	                    a.freightfeesettledate,a.summary,a.comment,a.etypeid,a.ktypeid,a.profileid,
	                    a.sendbillprinted,a.sellerflag,a.assignerId,a.tradestatus,1,receiverphone,receivermobile,@mallfee,customershippingtype,freightType,@hasmemo,@sellermemo,@buyermessage
                    FROM dlyndx_eshoporder_send a WHERE vchcode=@vchcode;
                    
                    UPDATE dlyndx_eshoporder_send 
                    SET isMergeSrc=1,mergedVchcode=@newvchCode
                    WHERE vchcode IN " + splitedVchCode;
            try
            {
                Db.ExecuteNonQuerySQL(sql);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            sql = @"
                SELECT 	 
	                Vchcode, 
	                etypeid,
	                ktypeid, 
	                PtypeId, 
	                Qty, 
	                price, 
	                total, 
	                COMMENT, 
	                DATE, 
	                Vchtype, 
	                DlyOrder, 
	                Memo, 
	                profileid, 
	                discount, 
	                dpPrice, 
	                dpTotal, 
	                pstatus, 
	                tpPrice, 
	                tpTotal, 
	                tax, 
	                taxTotal, 
	                assQty, 
	                assDpPrice, 
	                assTpPrice, 
	                assPrice, 
	                unit, 
	                unitRate, 
	                eshopid, 
	                eshoppfullname, 
	                buyermessage, 
	                sellermemo, 
	                customerFreightFee,
                	mallfee
	                FROM 
	                bakdly_eshoporder_send where vchcode in " + splitedVchCode;
            // The query is lowercased so the result keys are lowercase and match the lookups
            // below, such as "dlyorder"; the vchcode list is digits only, so lowercasing leaves it
            // unchanged.
            IHashObjectList details = Db.Select(sql.ToLower());
            for (int i = 0; i < details.Count; i++)
            {
                IHashObject hash = details[i];
                object oldDlyorder = hash["dlyorder"];
                // Each source line is copied under the new order with a fresh dlyorder, and the
                // source lines stay in place, which is what UndoMerge relies on.
                object dlyorder = DbHelper.NewCuid();
                hash["dlyorder"] = dlyorder;
                hash["vchcode"] = vchCode;
                try
                {
                    Db.Insert("bakdly_eshoporder_send", BillUtils.bakdly_eshoporder_send_fieldNames, hash);
                }
                catch (Exception e)
                {
                    return e.Message;
                }
                // The property rows of the old line are copied under the new dlyorder, keeping
                // each copied line linked to its own props.
                sql = @"
                    INSERT bakdly_eshoporder_send_detail
                    (dlyorder,prop1,prop2,prop3,assqty,qty,profileid)
                    SELECT @dlyorder,prop1,prop2,prop3,assqty,qty,profileid
                    FROM bakdly_eshoporder_send_detail WHERE dlyorder=@oldDlyorder";
                Db.AddParameter("@dlyorder", dlyorder);
                Db.AddParameter("@oldDlyorder", oldDlyorder);
                try
                {
                    Db.ExecuteNonQuerySQL(sql);
                }
                catch (Exception e)
                {
                    // An error returns at once; the merged index row and the lines already copied
                    // are not undone here.
                    return e.Message;
                }

            }
            return string.Empty;
        }

        public static IHashObjectList GetStockInfo(string stockId, HashObjectList ptypeList,DbHelper dbHelper)
        {
            //–===获取库存信息
            string sql = string.Empty;
            // For each product row this writes stockqty, the warehouse quantity divided by the
            // row's unitrate, and realqty, that quantity less what is already assigned to e-shop
            // orders; the "old" variants keep the same figures in base units.
            foreach (HashObject order in ptypeList)
            {
                ulong prop1 = 0;
                ulong prop2 = 0;
                ulong prop3 = 0;
                // Missing or empty props count as 0, so they match stock rows stored without
                // properties; a non-numeric value makes ulong.Parse throw.
                if (order.ContainsKey("prop1")) prop1 = string.IsNullOrEmpty(order.GetValue<string>("prop1", "")) ? 0 : ulong.Parse(order.GetValue<string>("prop1", ""));
                if (order.ContainsKey("prop2")) prop2 = string.IsNullOrEmpty(order.GetValue<string>("prop2", "")) ? 0 : ulong.Parse(order.GetValue<string>("prop2", ""));
                if (order.ContainsKey("prop3")) prop3 = string.IsNullOrEmpty(order.GetValue<string>("prop3", "")) ? 0 : ulong.Parse(order.GetValue<string>("prop3", ""));

                sql = @"select qty as stockqty from goodsstocks_detail a where a.profileid=@profileid and a.KtypeId=@ktypeid and a.ptypeid = @ptypeid 
                        and a.prop1=@prop1 and a.prop2=@prop2 and a.prop3=@prop3";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ktypeid", stockId);
                dbHelper.AddParameter("@ptypeid", order["ptypeid"]);
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                HashObject retDataRow = dbHelper.SelectFirstRow(sql);

                // If there is no stock row, every figure starts at zero; the assigned-quantity
                // step below can still lower realqty.
                if (retDataRow == null)
                {
                    order["stockqty"] = 0;
                    order["realqty"] = 0;

                    order["stockqtyold"] = 0;
                    order["realqtyold"] = 0;

                }
                else
                {
                    if (!order.ContainsKey("unitrate")) order["unitrate"] = 1;
                    // A missing unitrate is treated as 1; for example stock 24 with unitrate 12
                    // gives stockqty 2, while stockqtyold keeps 24.
                    order["stockqty"] = decimal.Parse(retDataRow["stockqty"].ToString()) 
                        / decimal.Parse(order["unitrate"].ToString());
                    order["stockqtyold"] = retDataRow["stockqty"];
                }

                // Quantities already assigned to e-shop orders for the same warehouse, product and
                // props are summed; grouping by ptypeid yields at most one row here.
                string sql1 = @"select ptypeid,sum(qty) as qty from eshoporder_assignedstocks 
                                    where ktypeid=@ktypeid and ptypeid=@ptypeid and profileid=@profileid 
                                    and prop1=@prop1 and prop2=@prop2 and prop3=@prop3 
                                    group by ptypeid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", order["ptypeid"]);
                dbHelper.AddParameter("@ktypeid", stockId);
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                HashObject retDataRow1 = dbHelper.SelectFirstRow(sql1);
                if (retDataRow1 != null)
                {
                    // Continuing the example, 12 assigned units give realqty 2 - 12/12 = 1 and
                    // realqtyold 24 - 12 = 12.
                    order["realqty"] = order.GetValue<decimal>("stockqty", 0) - retDataRow1.GetValue<decimal>("qty", 0) / decimal.Parse(order["unitrate"].ToString());
                    order["realqtyold"] = order.GetValue<decimal>("stockqtyold", 0) - retDataRow1.GetValue<decimal>("qty", 0);
                }
                else
                {
                    order["realqty"] = order.GetValue<decimal>("stockqty", 0);
                    order["realqtyold"] = order["stockqtyold"];
                }
            }
            // The same list is returned, with the stock fields added to each row in place.
            return ptypeList;
        }
    }
}

/*
 * Handles a return or a resend for an online shop shipping order. NewSaveAll reads the request,
 * trims and prices its lines in FilterData, and builds a refund header with one row per line; each
 * row carries a nested "bakdetail" record. For a resend, it first loads the original shipping
 * order through GetNewBill and saves a copy as a new shipping order. It then writes the refund
 * header, rows and detail records. It either posts the result at once or returns a plain "ok"
 * entry. The shared back field is set at the start of NewSaveAll and read by the later helpers, so
 * those helpers only work after that call.
 */
using System;
using System.Text;
using Carpa.Web.Script;
using System.Data;
using Top.Api;
using Top.Api.Request;
using System.Xml.Linq;
using Top.Api.Response;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NarniaUtils;
using Narnia.Bill;

namespace Narnia.EShop2
{
    /// <summary>
    /// Builds and saves refund records and resend orders for online shop shipping orders. Every
    /// query and insert goes through the DbHelper passed to the constructor, and every query is
    /// limited to the current profile id.
    /// </summary>
    public class BackEShopOrderHelper : AbstactGoodsBillHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// Holds the type, reason, employees and comment of the request being processed. NewSaveAll
        /// replaces it on each call, and CreateDlyndxEShopOrderRefund and GetNewBill read it, so
        /// those two helpers depend on NewSaveAll having run first.
        /// </summary>
        private Back back;

        public BackEShopOrderHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// Runs one return or resend request from start to end. For backtype 0 (return) it only
        /// records the refund. For backtype 1 (resend) it also saves a new shipping order and
        /// stores that order's vchcode in the header's destsendvchcode. Any other backtype skips
        /// both branches but still saves the refund records. The return value is either the auto
        /// post result or a one-entry list with type "ok".
        /// </summary>
        public IHashObjectList NewSaveAll(IHashObject data)
        {
            // Kept so it can be passed to BackEShopOrderAutoPost when the user's configuration
            // asks for automatic posting.
            checkIndex = AppUtils.FetchValue<int>(data, "__checkIndex");

            back = new Back();
            back.type = data.GetValue<int>("backtype");
            back.reason = data.GetValue<int>("backreason");
            back.backEtypeId = AppUtils.FetchValue<UInt64>(data, "backetype");
            back.comment = AppUtils.FetchValue<string>(data, "comment");
            back.etypeid = AppUtils.FetchValue<UInt64>(data, "etypeid");

            // An etypeid of 0 means no handling employee was chosen, so the lookup is skipped.
            // Otherwise the employee must belong to this profile and be neither stopped nor
            // deleted, or the whole request is rejected before anything is written.
            if (back.etypeid != 0)
            {
                //经手人去检查
                dbHelper.AddParameter("@id", back.etypeid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject a = dbHelper.SelectFirstRow("SELECT * FROM employee emp WHERE emp.id=@id AND emp.profileid=@profileid AND emp.isStop=0 AND emp.deleted=0");
                if (a == null)
                    throw new Exception("经手人已被删除或停用，请重新选择！");
            }
            // FilterData replaces the raw "details" array with a list holding only lines whose
            // backqty is nonzero, and fills in the line totals. Every step after this reads that
            // list.
            FilterData(data);

            // Takes the product name of the first remaining line for the summary and message text.
            // This relies on at least one line having a nonzero backqty.
            string pfullname = (string)data.GetValue<HashObjectList>("details")[0]["pfullname"];
            string info = string.Empty;
            string billnumber = string.Empty;

            // This one vchcode ties the refund header, all its rows, and the later lookup by batch
            // number together.
            UInt64 dlyVchcode = Cuid.NewCuid();
            UInt64 sendbillvchcode = 0;
            DateTime date = DateTime.Now;
            HashObject dlyBill = CreateDlyndxEShopOrderRefund(data, dlyVchcode, date);
            HashObjectList back_detail = CreateBakdlyEShopOrderRefund(data, dlyVchcode, date);
            dlyBill["details"] = back_detail;
            IHashObject newSendBill = GetCloneOrder(dlyBill);
            newSendBill["customershopaccount"] = data.GetValue<string>("customershopaccount");
            EShopSaleBillQueryHelper sale = new EShopSaleBillQueryHelper(dbHelper);

            var profileid = AppUtils.GetProfileId();

            // For a return, the text in info depends only on whether reason 2 (damage) was chosen.
            // Stock reservations are released only when the reason is not 2.
            if (back.type == 0)//退货
            {
                info = string.Format("成功将【{0}】等商品退货。", pfullname);
                // Reason 2 maps to damage in BuildBackReason. In that case the reserved stock is
                // not released here.
                if (back.reason == 2)//生成报损单
                {
                    info = string.Format("成功将【{0}】等商品退货，并生成销售退货单和报损单", pfullname);
                }
                else
                {
                    //释放已分配库存
                    var assignerHelper = new EShopOrderAssignedStocksHelper(dbHelper);
                    // Releases the reserved stock for each refund row. It uses the row's
                    // warehouse, product and qty; qty was set in FilterData to backqty times
                    // unitrate.
                    foreach (HashObject item in back_detail)
                    {
                        assignerHelper.UnAssignStocks(item.GetValue<ulong>("ktypeid"), item.GetValue<ulong>("ptypeid"), item.GetValue<ulong>("prop1"), item.GetValue<ulong>("prop2"), item.GetValue<ulong>("prop3"), item.GetValue<decimal>("qty"));
                    }
                }
            }
            else if (back.type == 1)//补换货
            {
                //创建新单据
                IHashObject newOrder = SaveNewBill(data.GetValue<UInt64>("vchcode"), dlyBill); ;
                // SaveNewBill has to run before SaveEShopOrderBackLog, because GetNewBill reads
                // dlyBill's rows and their "bakdetail" records, and the log save strips both. The
                // new order's vchcode goes into destsendvchcode here so that the header saved
                // below carries the link.
                billnumber = newOrder.GetValue<string>("number");
                sendbillvchcode = newOrder.GetValue<UInt64>("vchcode");
                dlyBill["destsendvchcode"] = sendbillvchcode;

                info = string.Format("系统为补发【{0}】等商品生成销售退货单和新的待审核订单【{1}】已完成!", pfullname, billnumber);
                if (back.reason == 2)//生成报损单
                {
                    info = string.Format("系统为补发【{0}】等商品生成销售退货单、报损单和新的待审核订单【{1}】已完成!", pfullname, billnumber);
                }
                else
                {
                    //释放已分配库存
                    var assignerHelper = new EShopOrderAssignedStocksHelper(dbHelper);
                    foreach (HashObject item in back_detail)
                    {
                        assignerHelper.UnAssignStocks(item.GetValue<ulong>("ktypeid"), item.GetValue<ulong>("ptypeid"), item.GetValue<ulong>("prop1"), item.GetValue<ulong>("prop2"), item.GetValue<ulong>("prop3"), item.GetValue<decimal>("qty"));
                    }
                }
            }
            // After this call, dlyBill no longer holds its "details" and the row list is empty, so
            // the rows can't be read from it again.
            SaveEShopOrderBackLog(dlyBill);//保存退补单据
            // When automatic posting is on, the user must also hold the post permission for this
            // action, or an exception is thrown after the refund records have already been
            // inserted.
            if (AppUtils.GetUserConfig(dbHelper, UserConfigTypes.autoBalance))//需要自动过账
            {
                if (!UserLimitPower.GetLoginUserPower(LimitName.BackEShopOrder, LimitAction.Post))
                    throw new Exception("您没有退补处理的过账权限！");
                EShopOrderPostPageHelper postPageHelper = new EShopOrderPostPageHelper(dbHelper);
                // Reloads the refund just saved, using its header vchcode as the batch number, and
                // posts the first record found. An empty result is treated as an error.
                IHashObjectList backOrders = postPageHelper.GetBackOrders(dlyVchcode.ToString());//根据批次号重新获取订单数据
                if (backOrders.Count == 0) throw new Exception("退补数据异常！");
                var autoPostor = new EShopOrderPostHelper(dbHelper, true);
                IHashObjectList postResult = autoPostor.BackEShopOrderAutoPost(backOrders[0], checkIndex);//过账
                return postResult;
            }
            else
            {
                // Without automatic posting, the caller gets a single entry whose type is "ok".
                IHashObjectList backOrders = new HashObjectList();
                HashObject a = new HashObject();
                a["type"] = "ok";
                backOrders.Add(a);
                return backOrders;
            }

        }
        /// <summary>
        /// 复制一份订单，用于发新货，或者再次退货
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private IHashObject GetCloneOrder(IHashObject order)
        {
            IHashObject clone = order.Clone();
            // Gives the clone its own details list holding clones of each row, so removing rows
            // from one list leaves the other list's length unchanged.
            IHashObjectList newDetails = new HashObjectList();
            foreach (IHashObject item in (IList)order["details"])
            {
                newDetails.Add(item.Clone());
            }
            clone["details"] = newDetails;
            return clone;
        }
        /// <summary>
        /// Writes one refund in three steps. First it inserts each row's nested record into
        /// bakdly_eshoporder_refund_detail, then each row into bakdly_eshoporder_refund, then the
        /// header into dlyndx_eshoporder_refund. It changes the bill it is given as it goes.
        /// </summary>
        public void SaveEShopOrderBackLog(IHashObject bill)
        {
            IHashObjectList details = bill.GetValue<IHashObjectList>("details");
            for (int i = 0; i < details.Count; i++)
            {
                // The nested "bakdetail" entry is removed right after its own insert, so the row
                // insert below doesn't carry that nested object as a column.
                dbHelper.Insert("bakdly_eshoporder_refund_detail", details[i].GetValue<HashObject>("bakdetail"));
                details[i].Remove("bakdetail");
            }
            // Walking backwards lets RemoveAt drop each inserted row without shifting the rows not
            // yet visited. When the loop ends, the list is empty.
            for (int i = details.Count - 1; i >= 0; i--)
            {
                dbHelper.Insert("bakdly_eshoporder_refund", details[i]);
                details.RemoveAt(i);
            }
            // The header is inserted without its "details" key, so only flat fields reach
            // dlyndx_eshoporder_refund.
            bill.Remove("details");
            dbHelper.Insert("dlyndx_eshoporder_refund", bill);
        }
        /// <summary>
        /// Loads one shipping order for display: the header row from QueryBill, with the rows from
        /// QueryDetail attached under "details".
        /// </summary>
        public IHashObject GetBill(UInt64 vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@Vchcode", vchcode);
            IHashObject order = dbHelper.SelectFirstRow(QueryBill());
            // The detail query needs the same @profileid and @Vchcode values, so both are supplied
            // again before it runs.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@Vchcode", vchcode);
            IHashObjectList details = dbHelper.Select(QueryDetail());
            order["details"] = details;
            return order;
        }

        /// <summary>
        /// Returns the rows of a shipping order with product name, code, standard and unit. The
        /// unit falls back to the product's unit1 when no matching unitprice name exists. It also
        /// returns the three property ids and their names, with a missing name shown as an empty
        /// string.
        /// </summary>
        private string QueryDetail()
        {
            return @"SELECT bak.*,
                    p.UserCode, 
                    p.FullName AS pfullname,
                    p.usercode AS ptypecode,p.standard AS ptypestandard,
                    p.type AS ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                    bak.eshoppfullname, 
                    det.prop1, det.prop2, det.prop3,
                    IFNULL(pv1.name,'') AS prop1name,
                    IFNULL(pv2.name,'')  AS prop2name,
                    IFNULL(pv3.name,'')  AS prop3name ,
                    (CASE WHEN IFNULL(u.uname,'')='' THEN p.unit1 ELSE u.uname END) AS ptypeunit,
                    bak.assQty
                    FROM bakdly_eshoporder_send bak
                    LEFT JOIN ptype p ON p.id=bak.PtypeId AND p.profileid=bak.profileid
                    LEFT JOIN bakdly_eshoporder_send_detail det ON det.profileid=bak.profileid AND det.dlyorder=bak.DlyOrder
                    LEFT JOIN ptype_propvalue pv1 ON pv1.id=det.prop1 AND pv1.profileid=bak.profileid
                    LEFT JOIN ptype_propvalue pv2 ON pv2.id=det.prop2 AND pv2.profileid=bak.profileid
                    LEFT JOIN ptype_propvalue pv3 ON pv3.id=det.prop3 AND pv3.profileid=bak.profileid
                    LEFT JOIN unitprice u ON u.ptypeid=bak.PtypeId AND u.profileid=bak.profileid AND bak.unit=u.ucode
                    WHERE bak.Vchcode=@Vchcode AND bak.profileid=@profileid";
        }

        /// <summary>
        /// Returns the shipping order header. The address fields are joined with nulls treated as
        /// empty strings, and counttotal is the customer freight fee plus the total. The phone,
        /// company name and contact come from sysdata entries for the same profile.
        /// </summary>
        private string QueryBill()
        {
            return
                 @"SELECT 
           	                       des.customerFreightFee,
                                   des.vchcode,
           	                       (des.customerFreightFee+des.Total) AS counttotal,
           	                       des.customerShopAccount,
           	                       des.receiver,
           	                       des.receiverPhone,
           	                       des.receiverMobile,
           	                       des.receiverZipcode,
           	                       des.senddate,
                                   des.total,
                                   des.freightfee,
                                   des.eshopid,
                                   des.profileid,
                                   des.tradeId,
                                   des.sendremark,
                                   des.weight,
                                   des.mergedVchcode,
                                   DATE_FORMAT(des.createTime, '%Y-%m-%d   %T ') as createtime,
                                   CONCAT(IFNULL(des.receiverProvince,''),IFNULL(des.receiverCity,''),IFNULL(des.receiverDistrict,''),IFNULL(des.receiverAddress,'')) AS receivershaddress,
           	                       des.freightBillNo,
           	                       s.FullName AS kfullname,
           	                       b.FullName AS bfullname,
                                   e.FullName AS sendname,
                                   ety.FullName AS etypeusername,
                                   echeck.FullName AS echeckusername,
                                   des.checkGoodsPersonId,
                                   emp.FullName AS empfullname,
                                   CONCAT(IFNULL(s.province,''),IFNULL(s.city,''),IFNULL(s.section,''),IFNULL(s.address,'')) AS sendaddress,
           	                       s.zip,
                                   des.number,
                                   des.ktypeid,
                                   des.etypeid,
                                   des.freightBTypeId as btypeid,
           	                       (SELECT subvalue FROM sysdata WHERE profileid=des.profileid AND subname='phone') AS phone,
           	                       (SELECT subvalue FROM sysdata WHERE profileid=des.profileid AND subname='corpfullname') AS corpfullname,
           	                       (SELECT subvalue FROM sysdata WHERE profileid=des.profileid AND subname='contactor') AS contactor,
                                   shop.shopaccount AS eshopaccount,
                                   shop.fullname AS eshopname,
                                   des.mallfee
                                   FROM dlyndx_eshoporder_send des
                                   LEFT JOIN stock s ON s.id=des.ktypeid AND s.profileid=des.profileid
                                   LEFT JOIN btype b ON b.id=des.freightBTypeId AND b.profileid=des.profileid
                                   LEFT JOIN employee e ON e.id=des.sendetypeid AND e.profileid=des.profileid
                                   LEFT JOIN employee emp ON emp.id=des.assignerId AND emp.profileid=des.profileid
                                   LEFT JOIN employee ety ON ety.id=des.etypeid AND ety.profileid=des.profileid
                                   LEFT JOIN employee echeck ON echeck.id=des.checkGoodsPersonId AND echeck.profileid=des.profileid
                                   LEFT JOIN eshop shop ON shop.profileid=des.profileid AND des.eshopid=shop.id
                                   WHERE des.profileid=@profileid AND des.Vchcode=@Vchcode ORDER BY des.freightBillNo desc,des.number desc";
        }



        /// <summary>
        /// Keeps only the lines with a nonzero backqty and recomputes each kept line for that
        /// quantity. It then writes the summed line totals and mall fees back onto data. The
        /// input's "details" must be an object array of HashObject. After the call, it is a
        /// HashObjectList.
        /// </summary>
        public void FilterData(IHashObject data)
        {
            HashObjectList details = new HashObjectList();
            // Lines with a backqty of zero are dropped, so later steps never see them.
            foreach (object o in data.GetValue<object[]>("details"))
            {
                HashObject ele = (HashObject)o;
                if (ele.GetValue<decimal>("backqty") != 0)
                {
                    details.Add(ele);
                }
            }

            decimal totalSum = 0;
            decimal mallFeeSum = 0;
            for (int i = 0; i < details.Count; i++)
            {
                IHashObject ele = details[i];
                // Splits the line's mall fee per unit, rounded to 2 places. For example, a mallfee
                // of 10 over an assqty of 3 gives 3.33. Since assqty is the divisor, every kept
                // line needs a nonzero assqty.
                decimal singleMallFee = AppUtils.Round(ele.GetValue<decimal>("mallfee") / ele.GetValue<decimal>("assqty"), 2);//订单平摊邮费
                decimal backQty = ele.GetValue<decimal>("backqty");
                decimal dpprice = ele.GetValue<decimal>("dpprice");
                decimal tpprice = ele.GetValue<decimal>("tpprice");
                decimal price = ele.GetValue<decimal>("price");
                decimal unitrate = ele.GetValue<decimal>("unitrate", 1);
                decimal assqty = ele.GetValue<decimal>("assqty");
                // Amounts use backqty times unitrate, where unitrate defaults to 1 when missing.
                // For example, a price of 1.5, a unitrate of 12 and a backqty of 2 give a total of
                // 36 and a qty of 24, while assqty becomes 2.
                ele["dptotal"] = AppUtils.Round(dpprice * unitrate * backQty, 2);
                ele["tptotal"] = AppUtils.Round(tpprice * unitrate * backQty, 2);
                ele["total"] = AppUtils.Round(price * unitrate * backQty, 2);
                ele["taxtotal"] = 0;
                ele["qty"] = backQty * unitrate;
                ele["assqty"] = backQty;
                ele["sendbillqty"] = backQty * unitrate;
                // Returning the full assqty keeps the original mall fee unchanged. A partial
                // return uses the per-unit share, so a backqty of 2 with a share of 3.33 gives
                // 6.66 instead of a third of 10.
                decimal mallFee = AppUtils.Round(assqty == backQty ? ele.GetValue<decimal>("mallfee") : singleMallFee * backQty, 2);
                ele["mallfee"] = mallFee;
                mallFeeSum += mallFee;
                totalSum += AppUtils.Round(ele.GetValue<decimal>("total"), 2);
            }
            // These sums become the refund header's total and mallfee in
            // CreateDlyndxEShopOrderRefund. GetNewBill also reads them through the header.
            data["mallfee"] = mallFeeSum;
            data["total"] = totalSum;
            data["details"] = details;
        }
        /// <summary>
        /// 创建网店订单的退补单据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="vchcode"></param>
        /// <returns></returns>
        private HashObject CreateDlyndxEShopOrderRefund(IHashObject data, UInt64 vchcode,DateTime date)
        {
            // Builds the refund header from the filtered request and the current back settings.
            // Its total and mallfee are only right if FilterData has already run.
            HashObject dlyEShopOrderRefund = new HashObject();

            string summary = string.Empty;
            string number = data.GetValue<string>("number");
            string customerName = data.GetValue<string>("customershopaccount");
            string reason = BuildBackReason(back.reason);
            string pfullname = (string)data.GetValue<HashObjectList>("details")[0]["pfullname"];

            dlyEShopOrderRefund["vchcode"] = vchcode;
            dlyEShopOrderRefund["date"] = date;
            // A backtype of 0 gets return wording. Any other value gets resend wording.
            if (back.type == 0)
                dlyEShopOrderRefund["summary"] = string.Format("【{0}】网店订单,客户【{1}】因为【{2}】将【{3}】等商品退货", number, customerName, reason, pfullname);
            else
                dlyEShopOrderRefund["summary"] = string.Format("【{0}】网店订单,客户【{1}】因为【{2}】补换商品【{3}】等", number, customerName, reason, pfullname);
            dlyEShopOrderRefund["eshopid"] = data.GetValue<UInt64>("eshopid");
            dlyEShopOrderRefund["backtype"] = back.type;
            dlyEShopOrderRefund["backreason"] = back.reason;
            dlyEShopOrderRefund["backetypeid"] = back.backEtypeId;
            dlyEShopOrderRefund["inputno"] = AppUtils.GetLoginUserId();
            dlyEShopOrderRefund["comment"] = back.comment;
            // srcsendvchcode links back to the original shipping order. The three dest fields
            // start at 0, and NewSaveAll fills only destsendvchcode, for resends.
            dlyEShopOrderRefund["srcsendvchcode"] = data.GetValue<UInt64>("vchcode");
            dlyEShopOrderRefund["destsendvchcode"] = 0;//补发单vchcode
            dlyEShopOrderRefund["destlossvchcode"] = 0;//报损单
            dlyEShopOrderRefund["destbackvchcode"] = 0;//销售退货单vchcode
            dlyEShopOrderRefund["total"] = data.GetValue<decimal>("total");
            dlyEShopOrderRefund["mallfee"] = data.GetValue<decimal>("mallfee");//退邮费
            dlyEShopOrderRefund["profileid"] = AppUtils.GetProfileId();
            dlyEShopOrderRefund["postid"] = 0;
            // The refund number is "WD" followed by the next automatic number for bill type 45.
            dlyEShopOrderRefund["number"] = "WD" + BillUtils.GetAutoVchNumber(45);
            dlyEShopOrderRefund["ktypeid"] = data.GetValue<UInt64>("ktypeid", 0);
            dlyEShopOrderRefund["etypeid"] = back.etypeid;
            return dlyEShopOrderRefund;
        }





        /// <summary>
        /// 创建网店订单退补详情单据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="vchcode"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        private HashObjectList CreateBakdlyEShopOrderRefund(IHashObject data, UInt64 vchcode, DateTime date)
        {
            // Builds one refund row per filtered line. Each row carries a nested "bakdetail"
            // record with the property ids and quantities that SaveEShopOrderBackLog writes to its
            // own table.
            IHashObjectList details = data.GetValue<IHashObjectList>("details");
            HashObjectList back_details = new HashObjectList();


            bool isFirst = false;
            foreach (HashObject item in details)
            {
                // A new dlyorder is shared by the row and its nested record, which is how the two
                // tables stay linked.
                UInt64 dlyOrder = Cuid.NewCuid();
                var profileid = AppUtils.GetProfileId();
                HashObject a = new HashObject();
                a["vchcode"] = vchcode;
                a["etypeid"] = data["etypeid"];
                a["ktypeid"] = data["ktypeid"];
                a["ptypeid"] = item["ptypeid"];
                a["qty"] = item["qty"];
                a["price"] = item["price"];
                a["total"] = item["total"];
                // Only the first row keeps the line comment. Every later row gets an empty one.
                if (!isFirst)
                {
                    a["comment"] = item["comment"];
                    isFirst = true;
                }
                else
                    a["comment"] = "";
                a["date"] = date;
                a["dlyorder"] = dlyOrder;
                a["memo"] = item["memo"];
                a["discount"] = item["discount"];
                a["dpprice"] = item["dpprice"];
                a["dptotal"] = item["dptotal"];
                a["pstatus"] = item["pstatus"];
                a["tpprice"] = item["tpprice"];
                a["tptotal"] = item["tptotal"];
                a["tax"] = item["tax"];
                a["taxtotal"] = item["taxtotal"];
                a["assqty"] = item["assqty"];
                a["assdpprice"] = item["assdpprice"];
                a["asstpprice"] = item["asstpprice"];
                a["assprice"] = item["assprice"];
                a["unit"] = item["unit"];
                a["unitrate"] = item["unitrate"];
                a["eshopid"] = data["eshopid"];
                a["eshoppfullname"] = item["eshoppfullname"];
                a["customershopaccount"] = data["customershopaccount"];
                a["mallfee"] = item["mallfee"];
                a["profileid"] = profileid;
                //退补单详表
                HashObject back_detail = new HashObject();
                // The nested record holds prop1 to prop3, and GetNewBill compares these to match
                // refund rows with the original order's rows.
                back_detail["dlyorder"] = dlyOrder;
                back_detail["prop1"] = item["prop1"];
                back_detail["prop2"] = item["prop2"];
                back_detail["prop3"] = item["prop3"];
                back_detail["assqty"] = item["assqty"];
                back_detail["qty"] = item["qty"];
                back_detail["profileid"] = profileid;
                a["bakdetail"] = back_detail;
                back_details.Add(a);
            }
            return back_details;
        }




        /// <summary>
        /// Loads the original shipping order header and clears its memos, freight company, freight
        /// bill number, freight fee and memo flag, so a copy made from it starts without them.
        /// </summary>
        private IHashObject GetBillByVchcode(UInt64 vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@Vchcode", vchcode);
            IHashObject order = dbHelper.SelectFirstRow("select * from dlyndx_eshoporder_send where profileid=@profileid and Vchcode=@Vchcode");
            order["sellermemo"] = "";
            order["buyermessage"] = "";
            order["freightbtypeid"] = 0;
            order["freightbillno"] = "";
            order["freightfee"] = 0.0;
            order["hasmemo"] = 0;
            return order;
        }

        /// <summary>
        /// Loads every row of the given order and attaches the list to the bill under "details". It
        /// also returns that same list, so GetNewBill can pass it on to GetBakDetail.
        /// </summary>
        private IHashObjectList GetBillDetails(IHashObject bill)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@Vchcode", bill.GetValue<UInt64>("vchcode"));
            IHashObjectList details = dbHelper.Select("SELECT * FROM bakdly_eshoporder_send WHERE vchcode=@Vchcode and profileid=@profileid");
            foreach (HashObject detail in details)
            {
                detail["sellermemo"] = "";
                detail["buyermessage"] = "";
            }
            // The bill and the caller share this one list, so the nested records that GetBakDetail
            // adds show up on the bill too.
            bill["details"] = details;
            return details;
        }

        /// <summary>
        /// Runs one query per row to attach that row's bakdly_eshoporder_send_detail record under
        /// "bakdetail", matched on dlyorder.
        /// </summary>
        private void GetBakDetail(IHashObjectList details)
        {
            foreach (HashObject detail in details)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@dlyorder", detail.GetValue<UInt64>("dlyorder"));
                IHashObject bakDetail = dbHelper.SelectFirstRow("select * from bakdly_eshoporder_send_detail where profileid=@profileid and dlyorder=@dlyorder");
                detail["bakdetail"] = bakDetail;
            }
        }
        /// <summary>
        /// 保存新的单据
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="backBill"></param>
        /// <returns></returns>
        public IHashObject SaveNewBill(UInt64 vchcode, HashObject backBill)
        {
            // Inserts the resend order in the same three-step way SaveEShopOrderBackLog does: each
            // nested record, then each row in reverse while emptying the list, then the header.
            // The header is returned without "details", and it still holds the new vchcode and
            // number that NewSaveAll reads.
            HashObject bill = (HashObject)GetNewBill(backBill, vchcode);

            IHashObjectList newDetails = bill.GetValue<IHashObjectList>("details");

            for (int i = 0; i < newDetails.Count; i++)
            {
                dbHelper.Insert("bakdly_eshoporder_send_detail", newDetails[i].GetValue<HashObject>("bakdetail"));
                newDetails[i].Remove("bakdetail");
            }
            for (int i = newDetails.Count - 1; i >= 0; i--)
            {
                dbHelper.Insert("bakdly_eshoporder_send", newDetails[i]);
                newDetails.RemoveAt(i);
            }
            bill.Remove("details");
            dbHelper.Insert("dlyndx_eshoporder_send", bill);
            return bill;
        }
        /// <summary>
        /// 获取补发单的对象
        /// </summary>
        /// <param name="backBill"></param>
        /// <param name="vchcode"></param>
        /// <returns></returns> 
        public IHashObject GetNewBill(HashObject backBill, UInt64 vchcode)
        {
            // Starts from a copy of the original shipping order, loaded along with its rows and
            // their nested records. That original is later saved as a new order with a fresh
            // vchcode and number.
            IHashObject bill = GetBillByVchcode(vchcode);
            GetBakDetail(GetBillDetails(bill));


            // This new vchcode goes on the header and on every copied row, so the resend order
            // doesn't collide with the original.
            UInt64 vchcode1 = Cuid.NewCuid();
            HashObjectList o_details = backBill.GetValue<HashObjectList>("details");
            HashObjectList n_details = bill.GetValue<HashObjectList>("details");

            IHashObjectList newDetails = new HashObjectList();

            decimal total = backBill.GetValue<decimal>("total");
            // Status, merge, trade, weight and posting fields are reset so the copy starts as a
            // fresh, unmerged, unposted order with creation type 2. The send remark and comment
            // both read as the reason text followed by the word for resend.
            bill["vchcode"] = vchcode1;
            bill["sendstatus"] = 0;
            bill["createtype"] = 2;//创建方式 0人工 1合并 2补发
            bill["sendtype"] = 0;//买家申请快递方式，本订单，买家选择的物流公司
            bill["sendremark"] = "[" + BuildBackReason(back.reason) + "]补发";
            bill["comment"] = "[" + BuildBackReason(back.reason) + "]补发";
            bill["number"] = BillUtils.GetAutoVchNumber(BillType.DLYORDER);
            bill["createtime"] = DateTime.Now;
            bill["customerfreightfee"] = 0;//本单客户邮费订单
            bill["createdvchcode"] = 0;
            bill["ismergesrc"] = false;
            bill["mergedvchcode"] = 0;
            bill["ismerged"] = false;
            bill["tradeid"] = "";
            bill["weight"] = 0;
            bill["postid"] = 0;
            decimal mallFeeSum = 0;

            bool isFirst = false;
            // Each refund row becomes one resend row. Its quantities and amounts come from the
            // refund row, and its other fields come from the original row it matches.
            foreach (HashObject o_d in o_details)
            {
                UInt64 dlyOrder = Cuid.NewCuid();
                IHashObject newDetail = new HashObject();
                // The first original row with the same product and the same prop1 to prop3 is
                // cloned. If no row matches, newDetail stays empty and that refund row is left out
                // of the new order.
                foreach (HashObject n_d in n_details)
                {
                    //根据网店订单商品行，取得补发单相应的信息
                    if (o_d.GetValue<UInt64>("ptypeid") == n_d.GetValue<UInt64>("ptypeid")
                        && o_d.GetValue<IHashObject>("bakdetail").GetValue<UInt64>("prop1") == n_d.GetValue<HashObject>("bakdetail").GetValue<UInt64>("prop1")
                        && o_d.GetValue<IHashObject>("bakdetail").GetValue<UInt64>("prop2") == n_d.GetValue<HashObject>("bakdetail").GetValue<UInt64>("prop2")
                        && o_d.GetValue<IHashObject>("bakdetail").GetValue<UInt64>("prop3") == n_d.GetValue<HashObject>("bakdetail").GetValue<UInt64>("prop3"))
                    {
                        newDetail = n_d.Clone();
                        break;
                    }
                }
                // An empty clone means no match, so nothing is added for this refund row.
                if (newDetail.Count != 0)
                {
                    // assqty and qty are copied from the refund row, where they hold backqty and
                    // backqty times unitrate. For example, returning 2 cases at a rate of 12 puts
                    // 2 and 24 on the new row.
                    var qty = o_d.GetValue<decimal>("assqty");
                    newDetail["vchcode"] = vchcode1;
                    newDetail["assqty"] = qty;
                    newDetail["qty"] = o_d["qty"];
                    newDetail["taxtotal"] = o_d["taxtotal"];
                    newDetail["dptotal"] = o_d.GetValue<decimal>("dptotal");
                    newDetail["tptotal"] = o_d.GetValue<decimal>("tptotal");
                    newDetail["total"] = o_d.GetValue<decimal>("total");
                    newDetail["dlyorder"] = dlyOrder;
                    if (!isFirst)
                    {
                        newDetail["comment"] = back.comment;
                        isFirst = true;
                    }
                    else
                        newDetail["comment"] = "";
                    newDetail["mallfee"] = o_d.GetValue<decimal>("mallfee");
                    newDetail["assprice"] = o_d.GetValue<decimal>("assprice");
                    newDetail["price"] = o_d.GetValue<decimal>("price");
                    newDetail["pstatus"] = o_d.GetValue<int>("pstatus");
                    newDetail["dpprice"] = o_d.GetValue<decimal>("dpprice");
                    newDetail["tpprice"] = o_d.GetValue<decimal>("tpprice");
                    newDetail["assdpprice"] = o_d.GetValue<decimal>("assdpprice");
                    newDetail["asstpprice"] = o_d.GetValue<decimal>("asstpprice");
                    newDetail["unit"] = o_d.GetValue<decimal>("unit");
                    newDetail["unitrate"] = o_d.GetValue<decimal>("unitrate");
                    //退补单详表
                    IHashObject back_detail = newDetail.GetValue<HashObject>("bakdetail").Clone();
                    // The cloned nested record gets the row's dlyorder and the refund quantities,
                    // so the two inserts in SaveNewBill stay paired.
                    back_detail["dlyorder"] = dlyOrder;
                    back_detail["assqty"] = qty;
                    back_detail["qty"] = o_d.GetValue<decimal>("qty");
                    newDetail["bakdetail"] = back_detail;
                    newDetails.Add(newDetail);
                }
            }
            // The header total and mall fee come from the refund header, not from summing the rows
            // that matched. If a refund row has no match, the header can still include its
            // amounts.
            mallFeeSum = backBill.GetValue<decimal>("mallfee");
            bill["total"] = AppUtils.Round(total, 2);
            bill["mallfee"] = mallFeeSum;
            bill["details"] = newDetails;

            // Every kept row gets a second fresh dlyorder, applied to both the row and its nested
            // record, so the saved pair always shares one value.
            foreach (HashObject detail in bill.GetValue<IHashObjectList>("details"))
            {
                UInt64 dlyOrder = Cuid.NewCuid();
                detail["dlyorder"] = dlyOrder;
                detail.GetValue<HashObject>("bakdetail")["dlyorder"] = dlyOrder;
            }
            return bill;
        }



        /// <summary>
        /// Collects the nonzero employee ids stored on a shipping order (sender, handler, assigner
        /// and goods checker) and returns the id and full name of each. For example, ids 5, 0, 7
        /// and 5 give the list "5,7,5", and the IN query returns employees 5 and 7.
        /// </summary>
        public IHashObjectList GetBackEType(UInt64 vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject etypes = dbHelper.SelectFirstRow(@"SELECT sendetypeid,etypeid,assignerId,checkGoodsPersonId 
                                                FROM dlyndx_eshoporder_send 
                                                where vchcode=@vchcode and profileid=@profileid");
            StringBuilder type = new StringBuilder();
            // A comma is written only before a nonzero value once something is already in the
            // builder. So a leading zero, as in 0, 7, 5, still gives "7,5" with no stray comma.
            foreach (string key in etypes.Keys)
            {
                UInt64 value = AppUtils.FetchValue<UInt64>(etypes, key);
                if (type.Length == 0)
                {
                    if (value != 0)
                        type.Append(value);
                }
                else
                {
                    if (value != 0)
                    {
                        type.Append(",");
                        type.Append(value);
                    }
                }
            }
            string typeList = type.ToString();
            // When all four ids are zero, an empty list is returned and no employee query runs.
            if (typeList.Length == 0)
                return new HashObjectList();
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // The ids come from UInt64 values, so the IN list holds only digits and commas.
            return dbHelper.Select(string.Format("SELECT id,fullname FROM employee WHERE profileId=@profileid AND id IN({0})", type.ToString()));
        }


        /// <summary>
        /// 退货原因
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        public string BuildBackReason(int reason)
        {
            // Turns reason codes 0 to 4 into the Chinese labels for no reason, quality problem,
            // damage, missing item and wrong item. Code 2 is also the one NewSaveAll treats as
            // damage.
            switch (reason)
            {
                case 0:
                    return "无理由";
                case 1:
                    return "质量问题";
                case 2:
                    return "损坏";
                case 3:
                    return "漏发";
                case 4:
                    return "错发";
            }
            // Any other code gives an empty string, so the summary and resend remark show an empty
            // reason.
            return "";
        }
    }
}

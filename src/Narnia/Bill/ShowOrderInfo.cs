/*
 * Shows the shipping record of an order for printing. It reads vchcode, isEshop and vchType from
 * the query string. For a post bill from an online shop, the given vchcode is taken as a refund's
 * return bill and is traced back to the send record it came from. GetOrderInfo then reads one row
 * of send, warehouse, freight company, staff, shop and company-contact data into Context["list"].
 * Every database method opens and disposes its own DbHelper.
 */
using Carpa.Web.Script;
using System;

namespace Narnia.Bill
{
    public class ShowOrderInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // vchcode is required. A missing value makes ToString throw, and non-numeric text
            // makes ToUInt64 throw.
            ulong vchcode = Convert.ToUInt64(Request.QueryString["vchcode"].ToString());
            string eshop = (Request.QueryString["isEshop"] != null) ? Request.QueryString["isEshop"].ToString() : string.Empty;
            // 添加快递信息打印界面（参数一样，直接使用这个界面）
            bool isEshop = false;
            if (!string.IsNullOrEmpty(eshop))
            {
                // Convert.ToBoolean accepts only "true" or "false" text in any case, and anything
                // else throws.
                isEshop = Convert.ToBoolean(eshop);
            }

            // vType stays 0 when vchType is absent, so the redirect to the send record is skipped.
            int vType = 0;
            string vchTypeStr = (Request.QueryString["vchType"] != null) ? Request.QueryString["vchType"].ToString() : string.Empty;
            if (!string.IsNullOrEmpty(vchTypeStr))
            {
                vType = Convert.ToInt32(vchTypeStr);
            }

            if (vType == (int)VchType.PostBill && isEshop)
            {
                // Only a shop post bill is remapped. Every other case queries with the vchcode as
                // given.
                vchcode = GetSendVchCode(vchcode);
                Context["list"] = GetOrderInfo(vchcode);
            }
            else
            {
                Context["list"] = GetOrderInfo(vchcode);    
            }                    
        }

        /// <summary>
        /// 获取发货vchcode
        /// </summary>
        public ulong GetSendVchCode(ulong destbackvchcode)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The inner query takes the source send vchcode of the first refund whose return
                // bill matches. The outer query returns that send row's createdvchcode.
                string sql = @"
                      SELECT createdvchcode FROM dlyndx_eshoporder_send WHERE vchcode = 
                        (SELECT srcSendVchcode FROM dlyndx_eshoporder_refund WHERE destbackvchcode = @destbackvchcode LIMIT 1);
                ";
                dbHelper.AddParameter("@destbackvchcode", destbackvchcode);
                IHashObject ret = dbHelper.SelectFirstRow(sql);
                // The value is read through ToString and ToUInt64, so it has to be present and
                // numeric.
                return Convert.ToUInt64(ret["createdvchcode"].ToString());     
            }
        }
        /// <summary>
        /// 查询订单发货信息
        /// </summary>
        public IHashObject GetOrderInfo(ulong vchcode)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ulong curVchcode = vchcode;
                //同使用客户业务单的快递金额，快递单号(freightfee,freightBillNo)来存放运费金额和快递号
                string sql = @"SELECT 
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
                            des.summary,
                            des.comment,
	                        (SELECT subvalue FROM sysdata WHERE profileid=des.profileid AND subname='phone') AS phone,
	                        (SELECT subvalue FROM sysdata WHERE profileid=des.profileid AND subname='corpfullname') AS corpfullname,
	                        (SELECT subvalue FROM sysdata WHERE profileid=des.profileid AND subname='contactor') AS contactor,
                            shop.shopaccount AS eshopaccount,
                            shop.fullname AS eshopname
                        FROM dlyndx_eshoporder_send des
                        LEFT JOIN stock s ON s.id=des.ktypeid AND s.profileid=des.profileid
                        LEFT JOIN btype b ON b.id=des.freightBTypeId AND b.profileid=des.profileid
                        LEFT JOIN employee e ON e.id=des.sendetypeid AND e.profileid=des.profileid
                        LEFT JOIN employee emp ON emp.id=des.assignerId AND emp.profileid=des.profileid
                        LEFT JOIN employee ety ON ety.id=des.etypeid AND ety.profileid=des.profileid
                        LEFT JOIN employee echeck ON echeck.id=des.checkGoodsPersonId AND echeck.profileid=des.profileid
                        LEFT JOIN eshop shop ON shop.profileid=des.profileid AND des.eshopid=shop.id
                        WHERE des.profileid=@profileid AND des.createdVchcode=@vchcode ORDER BY des.freightBillNo desc,des.number desc";
                // Rows are limited to the logged-in profile and matched on createdVchcode. With
                // several matches, the descending sort on freightBillNo and number decides which
                // row SelectFirstRow returns.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", curVchcode);
                return dbHelper.SelectFirstRow(sql);
            }
        }        
    }
}

/*
 * Prepares the data for printing a batch of shop send bills. It turns the posted bill codes into
 * numeric voucher codes, loads one master row per bill and all their item rows, and attaches each
 * bill's items to its master. It also loads quantity totals grouped by product, stock, properties
 * and unit. Initialize runs these queries and puts the results, the property titles and the list
 * of freight carriers into Context for the page. Each query adds @profileid to the DbHelper just
 * before it selects, so results are limited to the current profile. ModifySendBillPrinted is the
 * page's callable method for marking bills as printed and hands the work to
 * EShopSaleBillQueryHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;
using Narnia;

namespace Narnia.EShop
{
    public class AssignGoodsPrint : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // billCodeList arrives as an object array; copying it into a string array relies on
            // every element already being a string, otherwise CopyTo throws.
            object[] codes = (object[])(pageParams["billCodeList"]);
            string[] billCodes = new string[codes.Length];
            codes.CopyTo(billCodes, 0);
            Context["totaldataSource"] = GetTotalDataSource(billCodes);
            IHashObjectList dataSource = GetPrintDataSource(billCodes);//获取打印数据
            // Expects at least one bill row. Masters are sorted by freightBillNo descending, so if
            // any bill has a freight number, the first row has one. The loop then rejects the
            // batch when a number is present on some bills and blank on others: a first value of
            // A1 with another bill at empty text throws, while all empty passes.
            string fistfreightbillno = dataSource[0].GetValue<string>("freightbillno");
            foreach (HashObject ho in dataSource)//验证场合合并订单时，物流单号政策执行
            {
                if ((fistfreightbillno.Length > 0 && ho.GetValue<string>("freightbillno").Length == 0) ||
                   (fistfreightbillno.Length == 0 && ho.GetValue<string>("freightbillno").Length > 0))
                {
                    throw new Exception("只允许全部填写物流单号或全部不填写物流单号进行打印");
                }
            }
            Context["printSource"] = dataSource;
            PTypePropInfos propInfos = AppUtils.PTypePropInfos;

            // propEnabled comes from the shared property info, but the three per-property flags
            // below are fixed values and are not read from it.
            Context["propEnabled"] = propInfos.GetPropEnabled();

            Context["prop1Enabled"] = true;//颜色属性是否启用 此处默认为true

            Context["prop2Enabled"] = true;//尺码属性是否启用 此处默认为true

            Context["prop3Enabled"] = false;//号段属性是否启用 此处默认为false

            // Titles come from the system data keys customfeature1 and customfeature2, with the
            // given text used as the default.
            Context["prop1Title"] = AppUtils.GetSysData<string>(DbHelper, "customfeature1" , "颜色");

            Context["prop2Title"] = AppUtils.GetSysData<string>(DbHelper, "customfeature2", "尺码");

            Context["prop3Title"] = "";

            Context["FreightBTypeList"] = GetAllFreightBtype(DbHelper);

            // showFreight must be text that Convert.ToBoolean accepts, such as true or False; any
            // other text throws a FormatException.
            Context["showFreight"] =  Convert.ToBoolean(RequestParams["showFreight"].ToString());
            
        }

        /// <summary>
        /// Builds the master list with its details. Valid codes are joined into a comma list, both
        /// queries run with it, and detail rows are grouped under masters by vchcode. Codes that
        /// are not unsigned integers are dropped, so the codes 12, x and 34 become the text 12,34.
        /// </summary>
        public IHashObjectList GetPrintDataSource(string[] billCodes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string code in billCodes)
            {
                ulong vchcode;
                if (!ulong.TryParse(code, out vchcode))
                    continue;
                if (sb.Length == 0)
                    sb.Append(vchcode);
                else
                    sb.Append("," + vchcode);
            }

            IHashObjectList master = GetPrintMaster(sb.ToString());

            IHashObjectList details = GetPrintDetails(sb.ToString());

            // The flat detail list is also exposed to the page, alongside the grouped copies under
            // each master.
            Context["dataSource"] = details;

            IHashObjectList detailList;
            // Scans all details for each master. A master whose vchcode matches no detail still
            // gets an empty details list, and each detail row is attached to every master with the
            // same vchcode.
            foreach (IHashObject billMaster in master)
            {
                detailList = new HashObjectList();
                foreach (IHashObject billDetail in details)
                {
                    if (billMaster.GetValue<ulong>("vchcode") == billDetail.GetValue<ulong>("vchcode"))
                    {
                        detailList.Add(billDetail);
                    }
                }
                billMaster["details"] = detailList;
            }
            return master;
        }
       


        /// <summary>
        /// Lists the freight carriers of the current profile: btype rows flagged isfreight that are
        /// not stopped or deleted, with sonnum 0 and leveal not 0. It returns id, with fullname as
        /// name.
        /// </summary>
        private IHashObjectList GetAllFreightBtype(DbHelper dbHelper)
        {
            string sql = @"select id,fullname as name from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(sql);
        }

        /// <summary>
        /// Callable from the page; passes the chosen vouchers, type, freight carrier and date
        /// straight to ModifyBillPrint, which runs on the page's DbHelper.
        /// </summary>
        [WebMethod]
        public void ModifySendBillPrinted(ulong[] vchcodes, int type, string freightBTypeId, DateTime dt)
        {
            EShopSaleBillQueryHelper helper = new EShopSaleBillQueryHelper(DbHelper);
            helper.ModifyBillPrint(vchcodes, type, freightBTypeId, dt);
        }

        public object GetTotalDataSource(string[] billCodes)
        {
            this.DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = TotalQuery(billCodes);
            return this.DbHelper.Select(sql);

        }
        #region 明细合计打印

        /// <summary>
        /// Builds the total query without touching the database. Parsable codes are joined as in
        /// GetPrintDataSource and formatted into the IN list. Rows are grouped by product, stock,
        /// the three property ids, bak.unit and the product's first unit, and qtytotal sums bak.Qty
        /// over all chosen bills. So two bills sending 3 and 2 of the same item, with the same
        /// stock, properties and unit, give one row of 5. Missing property rows show as 0 ids with
        /// empty names.
        /// </summary>
        public static string TotalQuery(string[] vchcodes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string vh in vchcodes)
            {
                ulong vchcode;
                if (!ulong.TryParse(vh, out vchcode))
                    continue;
                if (sb.Length == 0)
                    sb.Append(vchcode);
                else
                    sb.Append("," + vchcode);
            }
            string sql = @"SELECT 
                            p.UserCode AS ptypecode,
                            p.FullName AS pfullname,
                            p.id,
                            p.Standard AS ptypestandard,
                            p.Type AS ptypetype,
                            s.FullName AS stock,
                            s.id,
                            IFNULL(pv1.name,'') AS prop1name,
                            IFNULL(pv2.name,'') AS prop2name,
                            IFNULL(pv3.name,'') AS prop3name,
                            IFNULL(det.prop1,0) AS prop1,
                            IFNULL(det.prop2,0) AS prop2,
                            IFNULL(det.prop3,0) AS prop3, 
                            bak.unit,
                            bak.unitrate,
                            p.unit1 AS ptypeunit,
                            SUM(bak.Qty) AS qtytotal
                            FROM bakdly_eshoporder_send bak
                            LEFT JOIN ptype p ON p.id=bak.PtypeId AND p.profileid=bak.profileid
                            LEFT JOIN stock s ON s.id=bak.ktypeid AND s.profileid=bak.profileid
                            LEFT JOIN bakdly_eshoporder_send_detail det ON det.dlyorder=bak.DlyOrder AND det.profileid=bak.profileid
                            LEFT JOIN ptype_propvalue pv1 ON pv1.id=det.prop1 AND pv1.profileid=det.profileid
                            LEFT JOIN ptype_propvalue pv2 ON pv2.id=det.prop2 AND pv2.profileid=det.profileid
                            LEFT JOIN ptype_propvalue pv3 ON pv3.id=det.prop3 AND pv3.profileid=det.profileid
                            WHERE bak.profileid=@profileid AND bak.Vchcode IN ({0})
                            GROUP BY p.id,s.id,det.prop1,det.prop2,det.prop3 ,bak.unit,p.Unit1";

            // The joined code text replaces {0}; the SQL holds no other braces, so Format has
            // nothing else to parse.
            sql = string.Format(sql, sb);
            return sql;
        }
        #endregion

        /// <summary>
        /// Loads one row per bill with receiver, sender stock, shop, employee names, freight
        /// carrier and five config values read from system data by SubName. Rows are ordered by
        /// freightBillNo, then Number, both descending, and Initialize depends on this order for
        /// its freight number check.
        /// </summary>
        public IHashObjectList GetPrintMaster(string vchcodes)
        {
            string sql = @"SELECT dly.vchcode,
                dly.customerFreightFee as customerfreightfee,dly.Total AS counttotal,
                dly.Number ,dly.customerShopAccount,dly.receiver,
                dly.freightfee,
                dly.receiverPhone,dly.receiverMobile,dly.receiverAddress,
                IFNULL(dly.sendremark,'') AS sendremark,dly.receiverZipcode,dly.senddate,dly.freightBillNo,
                dly.tradeId,
                IFNULL(emp2.FullName,'') AS empfullname,IFNULL(emp3.FullName,'') AS echeckusername,
                IFNULL(emp4.FullName,'') AS etypeusername,
                dly.weight,DATE_FORMAT(dly.createtime,'%Y-%m-%d %H:%i:%s') AS createtime,
                sk.FullName AS kfullname,bt.FullName AS bfullname,
                ep.FullName AS eshopname,
                ep.shopAccount as eshopaccount,SYS.SUBVALUE AS CorpFullName,
                IFNULL(emp1.FullName,'') AS sendname,
                sk.address AS sendaddress,
                sk.zip,sk.phone,sk.contactor,
                IFNULL(dly.receiverProvince,'') as province,
                IFNULL(dly.receiverCity,'') as city,
                IFNULL(dly.receiverDistrict,'') as district,
                IFNULL(dly.receiverAddress,'') as address,
                CONCAT(IFNULL(dly.receiverProvince,''),IFNULL(dly.receiverCity,''),IFNULL(dly.receiverDistrict,''),IFNULL(dly.receiverAddress,'')) AS receivershaddress,
                IFNULL(dly.sellermemo,'') as sellermemo,
                IFNULL(dly.buyermessage,'') as buyermessage,
                dly.senddate,
                sys_configusercode.SubValue AS config_usercode,
                sys_configpropname.SubValue AS config_propname,
                sys_confignumber.SubValue AS config_number,
                sys_configprice.SubValue AS config_price,
                sys_configtotal.SubValue AS config_total
                FROM dlyndx_eshoporder_send dly
                LEFT JOIN eshop ep ON ep.profileid=dly.profileid AND ep.id=dly.eshopId
                LEFT JOIN stock sk ON sk.profileid=dly.profileid AND sk.id=dly.ktypeid
                LEFT JOIN btype bt ON bt.id =dly.freightBTypeId AND bt.profileid=dly.profileid
                LEFT JOIN employee emp1 ON emp1.profileid=dly.profileid AND emp1.id=dly.sendetypeid
                LEFT JOIN employee emp2 ON emp2.profileid=dly.profileid AND emp2.id=dly.assignerId
                LEFT JOIN employee emp3 ON emp3.profileid=dly.profileid AND emp3.id=dly.checkGoodsPersonId
                LEFT JOIN employee emp4 ON emp4.profileid=dly.profileid AND emp4.id=dly.etypeid
                LEFT JOIN SYSDATA SYS ON SYS.PROFILEID=DLY.PROFILEID AND SYS.SubName='corpfullname'
                LEFT JOIN sysdata sys_configusercode ON sys_configusercode.profileid=dly.profileid AND sys_configusercode.SubName='config_usercode'
		        LEFT JOIN sysdata sys_configpropname ON sys_configpropname.profileid=dly.profileid AND sys_configpropname.SubName='config_propname'                               
                LEFT JOIN sysdata sys_confignumber ON sys_confignumber.profileid=dly.profileid AND sys_confignumber.SubName='config_number'
		        LEFT JOIN sysdata sys_configprice ON sys_configprice.profileid=dly.profileid AND sys_configprice.SubName='config_price'                
		        LEFT JOIN sysdata sys_configtotal ON sys_configtotal.profileid=dly.profileid AND sys_configtotal.SubName='config_total'             
                WHERE dly.vchcode IN ({0}) AND dly.profileid=@profileid ORDER BY dly.freightBillNo DESC,dly.Number DESC";

            sql = string.Format(sql, vchcodes);

            this.DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return this.DbHelper.Select(sql);
        }

        /// <summary>
        /// Loads item lines for the bills: one row per send line, or one per property row where the
        /// line has them. prop1_enabled to prop3_enabled are true when the product's feature name
        /// is not empty. sendbillqty falls back to 0 when there is no property row, and
        /// eshoppfullname falls back to the product's full name.
        /// </summary>
        public IHashObjectList GetPrintDetails(string vchcodes)
        {
            string sql = @"SELECT dly.Number,IFNULL(bak.eshoppfullname,p.fullname) AS eshoppfullname,p.UserCode AS ptypecode,
                        p.FullName AS pfullname,dly.vchcode,
                        p.name AS pname,
                        p.Standard AS ptypestandard,
                        p.Type AS ptypetype,
                        bak.price AS assDpPrice,p.Unit1 AS ptypeunit,
                        bak.total,IFNULL(bak.buyermessage,'') AS buyermessage,IFNULL(bak.sellermemo,'') AS sellermemo,
                        bak.comment,s.FullName AS stock,
                        IFNULL(det.Qty,0) AS sendbillqty,
                        (CASE WHEN p.feature1='' THEN FALSE ELSE TRUE END) AS prop1_enabled,
                        (CASE WHEN p.feature2='' THEN FALSE ELSE TRUE END) AS prop2_enabled,
                        (CASE WHEN p.feature3='' THEN FALSE ELSE TRUE END) AS prop3_enabled,
                        IFNULL(det.prop1,0) AS prop1,
                        IFNULL(det.prop2,0) AS prop2,
                        IFNULL(det.prop3,0) AS prop3,
			            p.feature1 AS prop1name,
			            p.feature2 AS prop2name,
			            p.feature3 AS prop3name,
                        det.qty,bak.total,bak.price
                        FROM dlyndx_eshoporder_send dly
                        LEFT JOIN bakdly_eshoporder_send bak ON bak.profileid=dly.profileid AND bak.Vchcode=dly.Vchcode
                        LEFT JOIN bakdly_eshoporder_send_detail det ON det.profileid=bak.profileid AND det.dlyorder=bak.DlyOrder
                        LEFT JOIN ptype p ON p.profileid=dly.profileid AND p.id=bak.PtypeId
                        LEFT JOIN stock s ON s.profileid=dly.profileid AND s.id=bak.ktypeid
                        WHERE dly.vchcode IN ({0}) AND dly.profileid=@profileid";

            sql = string.Format(sql, vchcodes);

            this.DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            
           
            return this.DbHelper.Select(sql);
        }
    }

}

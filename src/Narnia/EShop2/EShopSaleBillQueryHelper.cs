/*
 * Builds and runs MySQL queries over e-shop send bills, which have header rows in
 * dlyndx_eshoporder_send and line rows in bakdly_eshoporder_send, and also over dlyndx bills,
 * always scoped to the current profile id. Some methods execute SQL directly: lookup, updates,
 * print data, sender address and freight fee. The query builders instead return SQL text and
 * register the parameters that text uses on the shared dbHelper, so that text has to be run
 * through the same helper. The print path runs BuildVchcode, then QueryBill and QueryDetail, then
 * GetBillInfo and GetPrintDetails, and finally AddDetailsToBill nests the lines under their bill.
 * Stock permissions come from BaseInfoLimitPower and restrict both single-bill lookup and list
 * queries.
 */
using System;
using Narnia.ExpressPrint;
using Carpa.Web.Script;
using System.Data.Common;
using Carpa.Soa.Client;
using Narnia.BaseInfo;
using Narnia.EShopSaleOut;
using Narnia.StockInfoBase;
using System.Data;
using System.Linq;
namespace Narnia.EShop2
{
    /// <summary>
    /// Wraps one injected DbHelper. Apart from GetBaseFrightFee, which opens its own helper, every
    /// query here registers parameters on that instance just before the statement that uses them.
    /// </summary>
    public class EShopSaleBillQueryHelper
    {
        /// <summary>
        /// Shared by all methods. Parameter registration and statement execution happen in pairs on
        /// this object, so callers should not interleave other work on it between a builder method
        /// and running its returned SQL.
        /// </summary>
        private DbHelper dbHelper;

        public EShopSaleBillQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 查询面单查询（编辑发货单、补打发货单）出数据
        /// </summary>
        /// <param name="type">0_物流单号  1_发货单号 </param>
        /// <param name="id">单据id</param>
        public IHashObjectList GetINfo(int type, string id)
        {
            // Header query for one bill. hasback is 1 when any refund row references this bill.
            // flag maps sellerflag 1–5 to an image path, and any other value gives NULL. address
            // and alladdress are the same concatenation. The phone columns join phone and mobile
            // with a space, so two nulls give " ". Only rows that are not discarded, not merge
            // sources and have sendStatus 5 qualify.
            string sql = @"
            SELECT (CASE WHEN refund.vchcode IS NULL THEN 0 ELSE 1 END) AS hasback, es.*,s.FullName AS kfullname, b.FullName AS freightbfullname,
                CONCAT(ifnull(es.receiverPhone,''),' ',ifnull(es.receiverMobile,'')) AS receiverphones,
                CONCAT(ifnull(es.receiverPhone,''),' ',ifnull(es.receiverMobile,'')) AS receiverphoneandmobile,
                esh.fullname as eshopname,esh.shoptype as eshoptype,
                e1.fullName as assigner,e.fullName as sender,e2.fullName as checkgoodsperson,e3.fullName AS efullname,
                (es.customerFreightFee+es.Total) AS counttotal,
                (CASE WHEN sellerflag=1
                     THEN 'Images/flag1.gif'
                WHEN sellerflag=2
                     THEN 'Images/flag2.gif'
                WHEN sellerflag=3
                     THEN 'Images/flag3.gif'
                WHEN sellerflag=4
                     THEN 'Images/flag4.gif'
                WHEN sellerflag=5
                     THEN 'Images/flag5.gif'
                END) AS flag,
                CONCAT(ifnull(es.receiverProvince,''),'',ifnull(es.receiverCity,''),'',ifnull(es.receiverDistrict,''),'',ifnull(es.receiverAddress,'')) as address,
                CONCAT(ifnull(es.receiverProvince,''),'',ifnull(es.receiverCity,''),'',ifnull(es.receiverDistrict,''),'',ifnull(es.receiverAddress,'')) as alladdress
                FROM dlyndx_eshoporder_send es
                LEFT JOIN stock s ON es.ktypeid = s.id AND s.profileid = es.profileid
                LEFT JOIN btype b ON es.freightBTypeId = b.id AND b.profileid = es.profileid
                LEFT JOIN employee e ON es.sendetypeid = e.id AND e.profileid = es.profileid
                LEFT JOIN employee e1 ON es.assignerId = e1.id AND e1.profileid = es.profileid
                LEFT JOIN employee e2 ON es.checkGoodsPersonId = e2.id AND e2.profileid = es.profileid
                LEFT JOIN employee e3 ON es.etypeid = e3.id AND e3.profileid = es.profileid
                LEFT JOIN dlyndx_eshoporder_refund refund ON refund.srcSendVchcode=es.Vchcode
                left join eshop esh on es.eshopid=esh.id AND esh.profileid = es.profileid
                left join btype bt on es.freightbtypeid = bt.id AND bt.profileid = es.profileid
                WHERE  es.profileid = @profileid and discarded = 0 AND es.isMergeSrc=0 and es.sendStatus=5 ";
            // Read once and reused, because the header and detail queries both need it.
            ulong profileid = AppUtils.GetProfileId();

            dbHelper.AddParameter("@profileid", profileid);
            // Type 0 searches by freight bill number. Every other value, not only 1, searches by
            // bill Number.
            if (type == 0)
            {
                sql += " and es.freightBillNo=@freightBillNo";
                dbHelper.AddParameter("@freightBillNo", id);
            }
            else
            {
                sql += " and es.Number=@Number";
                dbHelper.AddParameter("@Number", id);
            }
            // Only the first matching row is kept, for example when a refund join or a duplicate
            // number yields several rows.
            IHashObject hashMaster = dbHelper.SelectFirstRow(sql);
            // A missing bill gives an empty list rather than null, so callers can test Count.
            if (hashMaster == null)
                return new HashObjectList();
            // 根据对此仓库的权限来判定是否可以编辑该单据
            BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
            // Comma-separated ids of the stocks this user may access. The bill is rejected unless
            // its ktypeid equals one of them after trimming. With "3, 7" and ktypeid 7, the item "
            // 7" trims to "7" and matches.
            string ktypeids = limitPower.GetAllowIds(BaseInfoType.Stock);
            // A bill in a forbidden stock returns the same empty list as a missing bill, so
            // callers cannot tell the two cases apart.
            if (!ktypeids.Split(',').Any(x => x.Trim() == hashMaster.GetValue<string>("ktypeid")))
                return new HashObjectList();
            string detailSql = GetDetailsQuery();
            // The detail query needs @profileid plus the found header's vchcode, so both are
            // registered again for this second statement.
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@vchcode", hashMaster.GetValue<ulong>("vchcode"));
            // Lines are nested under the "details" key of the header row. The returned list
            // therefore holds exactly one header that carries its lines.
            hashMaster["details"] = dbHelper.Select(detailSql);

            IHashObjectList objList = new HashObjectList();
            objList.Add(hashMaster);
            return objList;
        }

        /// <summary>
        /// 查询面单查询（编辑发货单、补打发货单）明细语句
        /// </summary>
        /// <returns></returns>
        public string GetDetailsQuery()
        {
            // Line query for one bill. It needs @profileid and @vchcode registered by the caller.
            // The unit name is the product's unit1 when unit is 1, otherwise the unitprice name
            // for that unit code. The barcode falls back to an empty string when no SKU matches
            // the unit. checkflag is a constant 1 on every row.
            string detailSql = @"SELECT bes.*,                           
                        p.FullName AS pfullname,
                        bes.assQty AS sendbillqty,
                        (CASE WHEN bes.unit=1 THEN p.unit1 ELSE u.uname END) AS ptypeunit,
                        bes.unit AS unit,
                        p.usercode AS ptypecode,
                        p.standard AS ptypestandard,
                        p.type AS ptypetype,
                        p.prop1_enabled,
                        p.prop2_enabled,
                        p.prop3_enabled,
                        d.prop1, d.prop2, 
                        d.prop3,
                        e.FullName AS efullname,
                        e.shopAccount AS eshopAccount,
                        pp1.name AS prop1name,
                        pp2.name AS prop2name,
                        pp3.name AS prop3name,
                        st.zip,
                        st.FullName AS stock,
                        IFNULL(sku.fullbarcode,'') AS barcode,
                        st.id AS stockid,
                        bes.comment,
                        bes.DlyOrder,
                        bes.Vchcode,
                        1 AS checkflag
                        FROM  bakdly_eshoporder_send bes
                        LEFT JOIN eshop e ON bes.eshopid = e.id  AND e.profileid = bes.profileid
                        LEFT JOIN ptype p ON p.id = bes.PtypeId  AND p.profileid = bes.profileid
                        LEFT JOIN bakdly_eshoporder_send_detail d ON d.dlyorder = bes.DlyOrder AND d.profileid = bes.profileid
                        LEFT JOIN stock st ON st.id = bes.ktypeid AND st.profileid = bes.profileid
                        LEFT JOIN ptype_propvalue pp1 ON pp1.profileid=bes.profileid AND pp1.id = d.prop1
                        LEFT JOIN ptype_propvalue pp2 ON pp2.profileid=bes.profileid AND pp2.id = d.prop2
                        LEFT JOIN ptype_propvalue pp3 ON pp3.profileid=bes.profileid AND pp3.id = d.prop3 
                        LEFT JOIN ptype_sku sku ON sku.profileid=bes.profileid AND sku.ptypeid=bes.PtypeId AND sku.unit=bes.unit
                        LEFT JOIN unitprice u ON u.profileid=bes.profileid AND u.ptypeid=bes.PtypeId AND u.ucode=bes.unit
                        WHERE bes.profileid=@profileid AND bes.Vchcode=@vchcode";
            return detailSql;
        }

        /// <summary>
        /// 修改快递公司
        /// </summary>
        /// <param name="freightBTypeId">快递公司ID</param>
        /// <param name="vchcode"></param>
        public void UpdateFreightBType(ulong freightBTypeId, ulong vchcode, double freightfee)
        {
            // Changes the courier and the freight fee together on one bill of the current profile.
            // Both ids pass through ParseCuid before binding, and no check is made on how many
            // rows changed.
            dbHelper.AddParameter("@freightBTypeId", DbHelper.ParseCuid(freightBTypeId));
            dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
            dbHelper.AddParameter("@vchcode", DbHelper.ParseCuid(vchcode));
            dbHelper.AddParameter("@freightfee", freightfee);
            dbHelper.ExecuteNonQuerySQL("UPDATE dlyndx_eshoporder_send SET freightBTypeId=@freightBTypeId,freightfee=@freightfee WHERE profileid=@profileid AND vchcode=@vchcode");
        }

        /// <summary>
        /// 修改物流单号
        /// </summary>
        /// <param name="freightBillNo"></param>
        /// <param name="vchcode"></param>
        public void UpdateFreightNo(string freightBillNo, ulong vchcode)
        {
            // Overwrites the freight bill number of one bill in the current profile. The number is
            // bound as text without conversion.
            dbHelper.AddParameter("@freightBillNo", freightBillNo);
            dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
            dbHelper.AddParameter("@vchcode", DbHelper.ParseCuid(vchcode));
            dbHelper.ExecuteNonQuerySQL("UPDATE dlyndx_eshoporder_send SET freightBillNo=@freightBillNo WHERE profileid=@profileid AND vchcode=@vchcode");
        }

        /// <summary>
        /// 取消所有预分配了的明细分配
        /// </summary>
        /// <param name="vchcode">发货单vchcode</param>
        /// <param name="profileid"></param>
        public void UnAssignStocks(ulong vchcode, ulong profileid)
        {
            //1.先获取明细
            string sql = @"SELECT bak.ktypeid,bak.PtypeId,det.prop1,det.prop2,det.prop3,det.qty FROM Dlyndx_EShopOrder_Send send
                                                LEFT JOIN Bakdly_EShopOrder_Send bak ON bak.Vchcode=send.vchcode AND bak.profileid=send.profileid
                                                LEFT JOIN Bakdly_EShopOrder_Send_Detail det ON det.dlyorder=bak.DlyOrder AND bak.profileid=det.profileid
                                                WHERE send.vchcode=@vchcode AND send.profileid=@profileid";

            // Uses the profile id supplied by the caller rather than the logged-in profile. The
            // query returns one row per header, line and detail-row combination.
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", profileid);
            IHashObjectList objList = dbHelper.Select(sql);

            //2.取消明细分配
            EShopOrderAssignedStocksHelper helper = new EShopOrderAssignedStocksHelper(dbHelper);
            // Each returned row releases its own stock, product, three properties and quantity. A
            // line with several detail rows therefore triggers several release calls, one per
            // detail quantity.
            foreach (HashObject obj in objList)
            {
                helper.UnAssignStocks(obj.GetValue<ulong>("ktypeid"),
                    obj.GetValue<ulong>("ptypeid"),
                    obj.GetValue<ulong>("prop1"),
                    obj.GetValue<ulong>("prop2"),
                    obj.GetValue<ulong>("prop3"),
                    obj.GetValue<decimal>("qty"));
            }
        }

        /// <summary>
        /// 根据区域和快递公司获得对应运费(取区域最小的适用区域运费)
        /// </summary>
        /// <param name="btypeid">快递公司id</param>
        /// <param name="address">地区</param>
        /// <returns></returns>
        public decimal GetBaseFrightFee(ulong btypeid, string address)
        {
            // Uses a separate helper disposed by using, so this lookup neither consumes nor adds
            // parameters on the shared dbHelper.
            using (DbHelper tempdbHelper = AppUtils.CreateDbHelper())
            {
                // Pairs every detail row of the courier with its config row. Both tables are
                // filtered on profile and courier id, so all rows share one btypeid.
                string sql = @"select * from freightfee_configdetail left join freightfee_config 
                                       on freightfee_configdetail.btypeid = freightfee_config.btypeid 
                                       where freightfee_configdetail.profileid=@profileid and freightfee_config.profileid=@profileid and 
                                       freightfee_configdetail.btypeid=@btypeid and freightfee_config.btypeid=@btypeid";
                tempdbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                tempdbHelper.AddParameter("@btypeid", btypeid);
                IHashObjectList objList = tempdbHelper.Select(sql);
                IHashObject detailConfig = new HashObject();
                // A courier with no configuration costs 0.
                if (objList.Count == 0)
                    return 0;
                // A null address is treated as empty, so no non-empty area can match it and the
                // fallback below applies.
                address = address == null ? "" : address;
                // Holds the length of the longest area name matched so far. A strictly longer
                // match replaces the chosen row, and ties keep the earlier row.
                int pubNumCounter = 0;
                // With exactly one row, matching is skipped and that row is used whatever its
                // areas say.
                if (objList.Count != 1)
                {
                    foreach (HashObject config in objList)
                    {
                        // Rows with an empty area list never take part in matching. They can still
                        // be picked as the fallback row at index 0.
                        string conArea = config["areas"].ToString();
                        if (conArea == "")
                            continue;

                        // A comma list is tested item by item. For address "AB-City-X", row 1 with
                        // areas "AB,CD" matches "AB" (length 2). Row 2 with "AB-City" then matches
                        // with length 7 and wins.
                        if (conArea.Contains(","))  //包含多个区域为 范围区域
                        {
                            string[] conItem = conArea.Split(',');
                            foreach (string item in conItem)
                            {
                                if (address.Contains(item))
                                {
                                    if (item.Length > pubNumCounter)
                                    {
                                        detailConfig = config;
                                        pubNumCounter = item.Length;
                                    }
                                }
                            }
                        }
                        else    //不包含多个区域
                        {
                            // A single area is a plain substring test, and a longer match replaces
                            // a shorter one as above.
                            if (address.Contains(conArea))
                            {
                                if (conArea.Length > pubNumCounter)
                                {
                                    detailConfig = config;
                                    pubNumCounter = conArea.Length;
                                }
                            }
                        }
                    }
                }
                // detailConfig starts as an empty HashObject. A count of 0 therefore means no row
                // matched, and the first row supplies the fee.
                if (detailConfig.Count == 0)
                    detailConfig = objList[0];

                // Only baseweightfee of the chosen row is returned. Other fee columns are not used
                // here.
                return detailConfig.GetValue<decimal>("baseweightfee");
            }
        }

        /// <summary>
        /// 修改拣货人
        /// </summary>
        /// <param name="assignerid">分拣员id</param>
        /// <param name="vchcode"></param>
        public void Updateassigner(ulong assignerid, ulong vchcode)
        {
            // Sets the picker on one bill of the current profile. Both ids pass through ParseCuid.
            dbHelper.AddParameter("@assignerId", DbHelper.ParseCuid(assignerid));
            dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
            dbHelper.AddParameter("@vchcode", DbHelper.ParseCuid(vchcode));
            dbHelper.ExecuteNonQuerySQL("UPDATE dlyndx_eshoporder_send SET assignerId=@assignerId WHERE profileid=@profileid AND vchcode=@vchcode");
        }

        /// <summary>
        /// 批量标记发货单已打印
        /// </summary>
        /// <param name="vchcodes"></param>
        public void ModifyBillPrint(ulong[] vchcodes, int type, string freightBTypeId, DateTime dt)
        {
            // Issues one UPDATE per bill id and registers fresh parameters each time. Type 1 marks
            // the send bill printed. Type 2 marks the express slip printed and also sets courier
            // and send date. Any other type changes nothing.
            for (int i = 0; i < vchcodes.Length; i++)
            {
                if (type == 1)
                {
                    dbHelper.AddParameter("@Vchcode", DbHelper.ParseCuid(vchcodes[i]));
                    dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
                    dbHelper.ExecuteNonQuerySQL("update dlyndx_eshoporder_send set sendBillPrinted=1 where Vchcode=@Vchcode and  profileid=@profileid");
                }
                if (type == 2)
                {
                    dbHelper.AddParameter("@Vchcode", DbHelper.ParseCuid(vchcodes[i]));
                    dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
                    // The courier id arrives as a string and goes through ParseCuid. The same
                    // courier applies to every bill in the batch.
                    dbHelper.AddParameter("@freightBTypeId", DbHelper.ParseCuid(freightBTypeId));
                    // Only the date part of dt is stored, so the time of day is dropped.
                    dbHelper.AddParameter("@senddate", dt.Date);
                    dbHelper.ExecuteNonQuerySQL("UPDATE dlyndx_eshoporder_send SET expressPrinted=1,freightBTypeId=@freightBTypeId,senddate=@senddate WHERE profileid=@profileid AND vchcode=@Vchcode");
                }
            }
        }

        /// <summary>
        /// 获取发货人发货地址
        /// </summary>
        /// <param name="ktype">发货仓库id</param>
        /// <returns></returns>
        public HashObject GetSenderAddressList(ulong ktype)
        {
            // Loads every subname/subvalue pair of the profile into one HashObject. A later
            // duplicate subname overwrites an earlier one.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList datalist = dbHelper.Select("select subname,subvalue from sysdata where profileid=@profileid");
            HashObject sysdata = new HashObject();
            foreach (HashObject item in datalist)
            {
                sysdata[item["subname"].ToString()] = item["subvalue"].ToString();
            }
            HashObject senderlist = new HashObject();
            // Any exception while reading phone, contactor or corpfullname is replaced by one
            // message asking the user to complete the company settings.
            try
            {
                senderlist["phone"] = !string.IsNullOrEmpty(sysdata["phone"].ToString())
                                ? sysdata["phone"].ToString() : "";
                senderlist["contactor"] = !string.IsNullOrEmpty(sysdata["contactor"].ToString())
                                ? sysdata["contactor"].ToString() : "";
                senderlist["corpfullname"] = !string.IsNullOrEmpty(sysdata["corpfullname"].ToString())
                                ? sysdata["corpfullname"].ToString() : "";
            }
            catch
            {
                throw new Exception("请在【系统维护】→【用户设置】→公司信息页中完善配置信息！");
            }

            // Second query on the shared helper, with profile and stock id registered again for
            // it.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", DbHelper.ParseCuid(ktype));
            IHashObjectList stocklist = dbHelper.Select("select * from stock where profileid=@profileid and id=@id");
            // Assumes the stock row exists and reads stocklist[0]. Each field becomes an empty
            // string when blank.
            string provice = !string.IsNullOrEmpty(stocklist[0]["province"].ToString()) ? stocklist[0]["province"].ToString() : "";
            string city = !string.IsNullOrEmpty(stocklist[0]["city"].ToString()) ? stocklist[0]["city"].ToString() : "";
            string section = !string.IsNullOrEmpty(stocklist[0]["section"].ToString()) ? stocklist[0]["section"].ToString() : "";
            string address = !string.IsNullOrEmpty(stocklist[0]["address"].ToString()) ? stocklist[0]["address"].ToString() : "";

            // Province, city, section and street are joined with no separator, and the zip code
            // goes into postcode.
            senderlist["corpaddress"] = provice + city + section + address;
            senderlist["postcode"] = !string.IsNullOrEmpty(stocklist[0]["zip"].ToString()) ? stocklist[0]["zip"].ToString() : "";
            senderlist["distinctnumber"] = !string.IsNullOrEmpty(stocklist[0]["distinctnumber"].ToString()) ? stocklist[0]["distinctnumber"].ToString() : "";
            // Section, zip and distinctnumber may be blank, but province, city and street are
            // required. The exception replaces the partly filled result.
            if (provice == "" || city == "" || address == "")
            {
                throw new Exception("请完善发货仓库的发货信息项！");
            }
            return senderlist;
        }

        /// <summary>
        /// 查询发货单 
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public string QuerySendBillInfos(EShopSaleBillQueryParams queryParams)
        {
            // Same header columns as GetINfo, but joins compare to the @profileid parameter and
            // there is no fixed sendStatus. The status filter comes from GetSendBillQueryCondition
            // instead.
            string sql = @"SELECT (CASE WHEN refund.vchcode IS NULL THEN 0 ELSE 1 END) AS hasback, es.*,s.FullName AS kfullname, b.FullName AS freightbfullname,
                CONCAT(ifnull(es.receiverPhone,''),' ',ifnull(es.receiverMobile,'')) AS receiverphones,
                CONCAT(ifnull(es.receiverPhone,''),' ',ifnull(es.receiverMobile,'')) AS receiverphoneandmobile,
                esh.fullname as eshopname,esh.shoptype as eshoptype,
                e1.fullName as assigner,e.fullName as sender,e2.fullName as checkgoodsperson,e3.fullName AS efullname,
                (es.customerFreightFee+es.Total) AS counttotal,
                (CASE WHEN sellerflag=1
                     THEN 'Images/flag1.gif'
                WHEN sellerflag=2
                     THEN 'Images/flag2.gif'
                WHEN sellerflag=3
                     THEN 'Images/flag3.gif'
                WHEN sellerflag=4
                     THEN 'Images/flag4.gif'
                WHEN sellerflag=5
                     THEN 'Images/flag5.gif'
                END) AS flag,
                CONCAT(ifnull(es.receiverProvince,''),'',ifnull(es.receiverCity,''),'',ifnull(es.receiverDistrict,''),'',ifnull(es.receiverAddress,'')) as address,
                CONCAT(ifnull(es.receiverProvince,''),'',ifnull(es.receiverCity,''),'',ifnull(es.receiverDistrict,''),'',ifnull(es.receiverAddress,'')) as alladdress
                FROM dlyndx_eshoporder_send es
                LEFT JOIN stock s ON es.ktypeid = s.id AND s.profileid = @profileid
                LEFT JOIN btype b ON es.freightBTypeId = b.id AND b.profileid = @profileid
                LEFT JOIN employee e ON es.sendetypeid = e.id AND e.profileid = @profileid
                LEFT JOIN employee e1 ON es.assignerId = e1.id AND e1.profileid = @profileid
                LEFT JOIN employee e2 ON es.checkGoodsPersonId = e2.id AND e2.profileid = @profileid
                LEFT JOIN employee e3 ON es.etypeid = e3.id AND e3.profileid = @profileid
                LEFT JOIN dlyndx_eshoporder_refund refund ON refund.srcSendVchcode=es.Vchcode
                left join eshop esh on es.eshopid=esh.id AND esh.profileid = @profileid
                left join btype bt on es.freightbtypeid = bt.id AND bt.profileid = @profileid
                WHERE  es.profileid = @profileid and discarded = 0 AND es.isMergeSrc=0";
            BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
            string ktypeids = limitPower.GetAllowIds(BaseInfoType.Stock);
            // Limits rows to stocks the user may access. The allowed ids are placed in the SQL
            // text as returned.
            sql += string.Format(" and es.ktypeid in ({0}) ", ktypeids);
            // Registers the filter parameters on dbHelper, so the returned SQL must run on this
            // helper.
            sql += GetSendBillQueryCondition(queryParams);
            // Shipped bills are returned with no ORDER BY and no LIMIT, while other statuses are
            // sorted and capped.
            if (queryParams.sendStatus == "已发货")
                return sql;
            // orderBy 0 sorts by number and any other value sorts by createtime. With orderBy 1
            // and maxCount 200 this appends " order by es.createtime asc limit 200".
            sql += @" order by " + "es." + (queryParams.orderBy == 0 ? "number" : "createtime") + @" asc limit " + queryParams.maxCount;
            return sql;
        }

        /// <summary>
        /// 查询打印发货单明细   
        /// </summary>
        /// <param name="billCodes"></param>
        /// <returns></returns>
        public string QuerySendBillDetail(string[] billCodes)
        {
            // Registers the profile id as a string. Codes that are not unsigned integers are
            // skipped, so ["12","x","40"] becomes "12,40".
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            string vchcodelist = "";
            for (int i = 0; i < billCodes.Length; i++)
            {
                ulong code;
                if (!ulong.TryParse(billCodes[i], out code))
                    continue;
                if (vchcodelist == "")
                    vchcodelist += code;
                else
                    vchcodelist += "," + code;
            }


            // sendbillqty divides quantity by unitRate, using 1 when the rate is null. For
            // example, qty 24 with unitRate 12 gives 2. The {0} placeholder receives the id list.
            string sql = @"SELECT bes.*,                           
                        p.FullName AS pfullname,
                        (bes.qty/(IFNULL(bes.unitRate,1))) AS sendbillqty,
                        p.unit1 AS ptypeunit,
                        bes.unit AS unit,
                        p.usercode AS ptypecode,
                        p.standard AS ptypestandard,
                        p.type AS ptypetype,
                        p.prop1_enabled,
                        p.prop2_enabled,
                        p.prop3_enabled,
                        d.prop1, d.prop2, 
                        d.prop3,
                        e.FullName AS efullname,
                        e.shopAccount as eshopAccount,
                        pp1.name AS prop1name,
                        pp2.name AS prop2name,
                        pp3.name AS prop3name,
                        st.zip,
                        st.FullName AS stock,
                        st.id AS stockid
                        FROM  bakdly_eshoporder_send bes
                        LEFT JOIN eshop e ON bes.eshopid = e.id  AND e.profileid = @profileid
                        LEFT JOIN ptype p ON p.id = bes.PtypeId  AND p.profileid = @profileid
                        LEFT JOIN bakdly_eshoporder_send_detail d ON d.dlyorder = bes.DlyOrder AND d.profileid = @profileid
                        LEFT JOIN stock st ON st.id = bes.ktypeid AND st.profileid = @profileid
                        LEFT JOIN ptype_propvalue pp1 ON pp1.profileid=@profileid AND pp1.id = d.prop1
                        LEFT JOIN ptype_propvalue pp2 ON pp2.profileid=@profileid AND pp2.id = d.prop2
                        LEFT JOIN ptype_propvalue pp3 ON pp3.profileid=@profileid AND pp3.id = d.prop3 
                        WHERE bes.profileid=@profileid AND bes.Vchcode IN ({0})";
            // The template contains no other braces, so string.Format only fills the id list.
            sql = string.Format(sql, vchcodelist);
            return sql;
        }

        /// <summary>
        /// 查询打印发货单明细汇总   
        /// </summary>
        /// <param name="billCodes"></param>
        /// <returns></returns>
        public string QuerySendBillCollect(string[] billCodes)
        {
            // Builds the same comma list of numeric ids as QuerySendBillDetail.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            string vchcodelist = "";
            for (int i = 0; i < billCodes.Length; i++)
            {
                ulong code;
                if (!ulong.TryParse(billCodes[i], out code))
                    continue;
                if (vchcodelist == "")
                    vchcodelist += code;
                else
                    vchcodelist += "," + code;
            }
            // Groups lines by product and the three properties, and qtytotal sums their
            // quantities. stockqty reads the product-level stock when all properties are 0 or
            // null, and otherwise the stock row with the exact property combination.
            string sql = @"SELECT bes.*,e.userCode,
              (CASE WHEN IFNULL(d.prop1,0)=0 AND IFNULL(d.prop2,0)=0 AND IFNULL(d.prop3,0)=0 THEN IFNULL(g.qty,0) ELSE IFNULL(gsd.qty,0) END) AS stockqty,
               p.FullName AS pfullname,p.Standard AS ptypestandard,p.Type AS ptypetype,
               p.FullName as pfullname,p.Standard as ptypestandard,p.Type as ptypetype,
               pp1.name AS prop1name,
                pp2.name AS prop2name,
                pp3.name AS prop3name,
                d.prop1, d.prop2, d.prop3,
                s.zip,
                SUM(bes.Qty) AS qtytotal,s.FullName as stock,s.id as stockid
                FROM bakdly_eshoporder_send bes 
                LEFT JOIN eshop e ON bes.eshopid = e.id  AND e.profileid = @profileid
                LEFT JOIN ptype p ON p.id = bes.PtypeId  AND p.profileid = @profileid
                LEFT JOIN goodsstocks g ON g.PtypeId= bes.PtypeId  AND g.profileid = @profileid AND g.KtypeId=bes.ktypeid
                LEFT JOIN bakdly_eshoporder_send_detail d ON d.dlyorder = bes.DlyOrder AND d.profileid = @profileid
                LEFT JOIN stock s ON bes.ktypeid = s.id AND S.profileid = @profileid
                LEFT JOIN ptype_propvalue pp1 ON pp1.profileid=@profileid AND pp1.id = d.prop1
                LEFT JOIN ptype_propvalue pp2 ON pp2.profileid=@profileid AND pp2.id = d.prop2
                LEFT JOIN ptype_propvalue pp3 ON pp3.profileid=@profileid AND pp3.id = d.prop3
                LEFT JOIN goodsstocks_detail gsd ON gsd.ptypeid = bes.PtypeId AND gsd.profileid=@profileid AND gsd.KtypeId=bes.ktypeid
                AND gsd.prop1 = d.prop1 AND gsd.prop2 = d.prop2 AND gsd.prop3 = d.prop3
                WHERE bes.profileid = @profileid AND bes.Vchcode IN (" + vchcodelist + ") GROUP BY bes.PtypeId,d.prop1,d.prop2,d.prop3";

            return sql;
        }

        /// <summary>
        /// 获取打印发货单信息
        /// </summary>
        /// <param name="vchcodes"></param>
        /// <returns></returns>
        public IHashObjectList GetBillPrintInfo(string[] vchcodes)
        {
            // Parses the ids once and reuses the result for both the header and line queries.
            string vchcodeStr = BuildVchcode(vchcodes);
            string masterSql = QueryBill(vchcodeStr);
            string detailSql = QueryDetail(vchcodeStr);

            // Headers are fetched first, because their order, set by QueryBill, becomes the order
            // of the returned list.
            IHashObjectList master = GetBillInfo(masterSql);
            IHashObjectList detail = GetPrintDetails(detailSql);
            // Mutates the header rows in place, so master already carries defaults and nested
            // lines when it is returned.
            AddDetailsToBill(detail, master);
            return master;
        }

        /// <summary>
        /// 查询打印发货单主信息
        /// </summary>
        /// <param name="masterSql"></param>
        /// <returns></returns>
        private IHashObjectList GetBillInfo(string masterSql)
        {
            // Registers the profile id the header SQL refers to, then runs it on the shared
            // helper.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(masterSql);
        }

        /// <summary>
        /// 把明细加入到主信中，便于打印
        /// </summary>
        /// <param name="PrintDetails"></param>
        /// <param name="master"></param>
        private void AddDetailsToBill(IHashObjectList PrintDetails, IHashObjectList master)
        {
            // Read once and used as the fallback for every empty operator name.
            string userName = AppUtils.GetLoginUserName();
            ulong userID = AppUtils.GetLoginUserId();
            // Each header scans all fetched lines and keeps those with its vchcode. A header with
            // no lines gets an empty list, and lines with no matching header are dropped.
            for (int i = 0; i < master.Count; i++)
            {
                SetDefaultOperator(master, userName, i);
                IHashObjectList detailList = new HashObjectList();
                foreach (HashObject item in PrintDetails)
                {
                    if (master[i].GetValue<ulong>("vchcode") == item.GetValue<ulong>("vchcode"))
                    {
                        detailList.Add(item);
                    }
                }
                // Uses Add for the "details" key, unlike GetINfo, which assigns through the
                // indexer.
                master[i].Add("details", detailList);
            }
        }

        /// <summary>
        /// 查询单据明细
        /// </summary>
        /// <param name="detailSql"></param>
        /// <returns></returns>
        public IHashObjectList GetPrintDetails(string detailSql)
        {
            // Runs any line SQL that refers to @profileid, after registering that one parameter.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(detailSql);
        }

        /// <summary>
        /// 设置当前操作员为默认的
        /// </summary>
        /// <param name="master"></param>
        /// <param name="userName"></param>
        /// <param name="i"></param>
        private void SetDefaultOperator(IHashObjectList master, string userName, int i)
        {
            // Only empty-string names are replaced. Each of the four person columns falls back
            // independently to the login user.
            if (master[i].GetValue<string>("sendname") == "")
            {
                master[i]["sendname"] = userName;
            }
            if (master[i].GetValue<string>("etypeusername") == "")
            {
                master[i]["etypeusername"] = userName;
            }
            if (master[i].GetValue<string>("echeckusername") == "")
            {
                master[i]["echeckusername"] = userName;
            }
            if (master[i].GetValue<string>("empfullname") == "")
            {
                master[i]["empfullname"] = userName;
            }
            // Multiple trade ids are shortened to the first plus "...", so "T1,T2,T3" becomes
            // "T1...". A comma at position 0 does not trigger this.
            string tradeids = master[i].GetValue<string>("tradeid");
            if (tradeids.IndexOf(',') > 0)
            {
                master[i]["tradeid"] = tradeids.Split(',')[0] + "...";
            }
        }

        /// <summary>
        /// 得到查询明细的SQL
        /// </summary>
        /// <param name="vchcodes"></param>
        /// <returns></returns>
        private string QueryDetail(string vchcodes)
        {
            // Each line carries its bill Number and a per-line stock quantity, chosen as in
            // QuerySendBillCollect. Property names come from subqueries keyed only by id.
            // sendbillqty divides by unitRate, or by 1 when it is null.
            string detailSql = String.Format(@"SELECT bes.*,
                            (CASE WHEN IFNULL(d.prop1,0)=0 AND IFNULL(d.prop2,0)=0 AND IFNULL(d.prop3,0)=0 THEN IFNULL(g.qty,0) ELSE IFNULL(gsd.qty,0) END) AS stockqty,
                            p.FullName AS pfullname,(bes.qty/(IFNULL(bes.unitRate,1))) AS sendbillqty,dly.number AS Number,
                            p.unit1 AS ptypeunit,bes.unit AS unit,p.usercode AS ptypecode,p.standard AS ptypestandard,p.type AS ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                            d.prop1, d.prop2, d.prop3,e.FullName AS efullname,
                            (SELECT NAME FROM ptype_propvalue PP  WHERE PP.id = d.prop1) AS prop1name,
                            (SELECT NAME FROM ptype_propvalue PP  WHERE PP.id = d.prop2) AS prop2name,
                            (SELECT NAME FROM ptype_propvalue PP  WHERE PP.id = d.prop3) AS prop3name,
                            st.FullName AS stock
                            FROM bakdly_eshoporder_send bes 
                            LEFT JOIN dlyndx_eshoporder_send dly ON bes.Vchcode=dly.Vchcode AND bes.profileid=dly.profileid
                            LEFT JOIN eshop e ON bes.eshopid = e.id  AND e.profileid = bes.profileid
                            LEFT JOIN ptype p ON p.id = bes.PtypeId  AND p.profileid =bes.profileid
                            LEFT JOIN goodsstocks g ON g.PtypeId= bes.PtypeId  AND bes.ktypeid=g.KtypeId AND g.profileid = bes.profileid
                            LEFT JOIN bakdly_eshoporder_send_detail d ON d.dlyorder = bes.DlyOrder AND d.profileid = bes.profileid
                            LEFT JOIN stock st ON st.id = bes.ktypeid AND st.profileid = bes.profileid
                            LEFT JOIN goodsstocks_detail gsd ON gsd.ptypeid = bes.PtypeId AND gsd.profileid=bes.profileid AND gsd.KtypeId=bes.ktypeid
                            AND gsd.prop1 = d.prop1 AND gsd.prop2 = d.prop2 AND gsd.prop3 = d.prop3
                            WHERE bes.profileid =@profileid AND bes.Vchcode in({0})", vchcodes);
            return detailSql;
        }

        /// <summary>
        /// 查询打印发货单主信息
        /// </summary>
        /// <param name="vchcodeStr"></param>
        /// <returns></returns>
        private string QueryBill(string vchcodeStr)
        {
            // Header print data. Phone, company name and contactor are read from sysdata per
            // profile, and receiver and sender addresses are concatenated. Rows are ordered by
            // freight bill number and then number, both descending.
            string masterSql = String.Format(@"SELECT 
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
                                                       WHERE des.profileid=@profileid AND des.Vchcode IN ({0}) ORDER BY des.freightBillNo desc,des.number desc", vchcodeStr);
            return masterSql;
        }

        /// <summary>
        /// 把选择的单据id变成字符
        /// </summary>
        /// <param name="vchcodes"></param>
        /// <returns></returns>
        private string BuildVchcode(string[] vchcodes)
        {
            // Builds the comma list used by the print queries and skips non-numeric entries.
            // All-invalid or empty input gives an empty string.
            string vchcodeStr=string.Empty;
            for (int i = 0; i < vchcodes.Length; i++)
            {
                ulong code;
                if (!ulong.TryParse(vchcodes[i], out code))
                    continue;
                if (vchcodeStr.Length > 0)
                {
                    vchcodeStr += ",";
                }
                vchcodeStr += code;
            }
            return vchcodeStr;
        }

        /// <summary>
        /// 根据面单查询参数产生过滤条件
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        private string GetSendBillQueryCondition(EShopSaleBillQueryParams queryParams)
        {
            // Runs the comment search first. It uses the shared helper and registers @profileid
            // and @COMMENT before the filters below add theirs.
            string packList = GetSendCommentVchcode(queryParams.eshoporderinfo);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());

            string condition = string.Empty;

            // The start bound is the beginning of beginDate's day and is inclusive.
            if (queryParams.beginDate != null)
            {
                dbHelper.AddParameter("@begin", Convert.ToDateTime(queryParams.beginDate).Date);
                condition += " and es.createTime >= @begin ";
            }
            if (queryParams.endDate != null)
            {
                // The end bound is midnight after endDate with "<", so the whole end day is
                // included whatever time was passed.
                dbHelper.AddParameter("@end", Convert.ToDateTime(queryParams.endDate).Date.AddDays(1));
                condition += " and es.createTime < @end ";
            }
            // The sentinel values mean "no filter": -1 for sellerflag and
            // modifyEShopOrderSendStatus, 2 for both print flags, and 0 for the id filters.
            if (queryParams.sellerflag != -1)
            {
                dbHelper.AddParameter("@flag", queryParams.sellerflag);
                condition += " and es.sellerflag = @flag ";
            }
            if (queryParams.expressprinted != 2)
            {
                dbHelper.AddParameter("@expressprinted", queryParams.expressprinted);
                condition += " and es.expressPrinted = @expressprinted ";
            }
            if (queryParams.sendbillprinted != 2)
            {
                dbHelper.AddParameter("@sendbillprinted", queryParams.sendbillprinted);
                condition += " and es.sendBillPrinted = @sendbillprinted ";
            }
            if (queryParams.ktypeid != 0)
            {
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
                condition += " and  es.ktypeid = @ktypeid ";
            }
            if (queryParams.eshopId != 0)
            {
                dbHelper.AddParameter("@eshopid", queryParams.eshopId);
                condition += " and es.eshopid = @eshopid ";
            }
            if (queryParams.freightbtypeid != 0)
            {
                dbHelper.AddParameter("@btypeid", queryParams.freightbtypeid);
                condition += " and  es.freightBTypeId = @btypeid ";
            }
            if (queryParams.modifyEShopOrderSendStatus != -1)
            {
                dbHelper.AddParameter("@modifyEShopOrderSendStatus", queryParams.modifyEShopOrderSendStatus);
                condition += " and  es.modifyEShopOrderSendStatus = @modifyEShopOrderSendStatus ";
            }
            // When showLocked is false, only rows with locked equal to false are kept. When it is
            // true, no lock filter is added.
            if (!queryParams.showLocked)
            {
                dbHelper.AddParameter("@showLocked", queryParams.showLocked);
                condition += " and es.locked = @showLocked ";
            }
            // sendStatus must be a FlowStatus name or number string, or Enum.Parse throws. Its
            // integer value is written into the SQL.
            int sendStatus = Convert.ToInt32(Enum.Parse(typeof(EShop.FlowStatus), queryParams.sendStatus));
            // Without the simplified process, the status must match exactly. With it, the shipped
            // status still matches exactly, and every other status widens to sendstatus 1, 5 or
            // 10.
            if (!AppUtils.SimplifyProcess)
            {
                condition += @" and es.sendstatus=" + sendStatus;
            }
            else
            {
                if (sendStatus == (int)EShop.FlowStatus.已发货)
                    condition += @" and es.sendstatus=" + sendStatus;
                else
                    condition += " and (es.sendstatus=1 or es.sendstatus=5 or es.sendstatus=10)";
            }

            // The keyword is matched with LIKE across number, freight number, trade id, buyer
            // account, mobile, receiver, province, messages and full address.
            if (!string.IsNullOrEmpty(queryParams.eshoporderinfo))
            {
                dbHelper.AddParameter("@eshoporderinfo", AppUtils.GetLikeStr(queryParams.eshoporderinfo));
                condition += @" and (es.number like @eshoporderinfo 
                         or es.freightBillNo like @eshoporderinfo
                         or es.tradeId like @eshoporderinfo
                         or es.customerShopAccount like @eshoporderinfo
                         or es.receiverMobile like @eshoporderinfo
                         or es.receiver like @eshoporderinfo 
                         or es.number like @eshoporderinfo 
                         or es.receiverProvince like @eshoporderinfo 
                         or es.buyermessage like @eshoporderinfo 
                         or es.sellermemo like @eshoporderinfo 
                         or (CONCAT(IFNULL(es.receiverProvince,''),IFNULL(es.receiverCity,''),IFNULL(es.receiverDistrict,''),IFNULL(es.receiverAddress,''))) like @eshoporderinfo";
                // Bills whose line comment matched are OR-ed inside the same parentheses, so they
                // are still subject to every other filter.
                if (!string.IsNullOrEmpty(packList))
                {
                    condition += " or es.vchcode in (" + packList + ") ";
                }
                condition += ") ";
            }
            return condition;
        }

        /// <summary>
        /// 面单查询
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public string QueryBillInfos(EShopSaleBillQueryParams queryParams)
        {
            // Lists dlyndx bills limited to vchtype 11, dlytype 1 and non-drafts. DISTINCT removes
            // the duplicates that the per-line dlysale join creates. Weight is divided by 1000 and
            // rounded to 4 places, so 1250 becomes 1.25.
            string sql = @"select distinct n.vchcode,cast(n.date as char) date,n.number,v.name vchtype, n.sendstatus, n.dlytype,
                    n.vchtype vchtypeid,n.summary,n.Comment,e.fullname efullname,n.inputno,e2.fullname as inputfullname,
                    b.fullname as bfullname,if(n.sendstatus=0,'',fb.fullname) as freightbfullname, ifnull(e3.fullname,'') as sendefullname,n.sendremark,
                    n.senddate,shop.fullname as eshopname,shop.shopaccount as eshopaccount,n.ktypeid,k.fullname as kfullname, n.customerzipcode,
                    (case n.expressprinted when 0 then '否' else '是' end) expressprinted,n.customershopaccount,shop.shopFreightId,round(n.weight/1000,4) as weight,n.freightfee,
                    n.freighttype,n.customerreceiver,n.customerphone,n.customermobile,n.customerprovince,n.customercity,n.customerdistrict,concat(n.customerprovince,n.customercity,n.customerdistrict) as customerarea,n.customeraddress,n.redold,
                    (case n.locked when 1 then 'Images/billlocked.gif' else '' end) lockedimage,n.locked,n.lockedremark,n.freightbillno
                  from dlyndx n 
                    left join employee e on n.etypeid = e.id and e.profileid=@profileid
                    left join employee e2 on n.inputno = e2.id and e2.profileid=@profileid
                    left join btype b on n.btypeid = b.id and b.profileid=@profileid
                    left join dlysale s on n.vchcode = s.vchcode and s.profileid=@profileid
                    left join ptype p on s.ptypeid = p.id and p.profileid = @profileid
                    left join employee e3 on n.sendetypeid=e3.id
                    left join eshop shop on n.eshopid = shop.id and shop.profileid=@profileid
                    left join stock k on n.ktypeid = k.id and k.profileid=@profileid
                    left join btype fb on n.freightBTypeId = fb.id and fb.profileid=@profileid
                    join vchtype v on v.vchtype = n.vchtype and n.profileid = @profileid and v.profileid = @profileid
                  where n.draft=0 and n.vchtype=11 and n.dlytype=1";
            sql += GetQueryCondition(queryParams);
            return sql;
        }

        /// <summary>
        /// 面单查询数量
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public string QueryBillCount(EShopSaleBillQueryParams queryParams)
        {
            // Counts the distinct vchcodes under the same joins and conditions as QueryBillInfos,
            // so its result equals that list's row count. The two queries must change together.
            string sql = @"select count(*) from (select distinct n.vchcode 
                  from dlyndx n 
                    left join employee e on n.etypeid = e.id and e.profileid=@profileid
                    left join employee e2 on n.inputno = e2.id and e2.profileid=@profileid
                    left join btype b on n.btypeid = b.id and b.profileid=@profileid
                    left join dlysale s on n.vchcode = s.vchcode and s.profileid=@profileid
                    left join ptype p on s.ptypeid = p.id and p.profileid = @profileid
                    left join employee e3 on n.sendetypeid=e3.id
                    left join eshop shop on n.eshopid = shop.id and shop.profileid=@profileid
                    left join stock k on n.ktypeid = k.id and k.profileid=@profileid
                    left join btype fb on n.freightBTypeId = fb.id and fb.profileid=@profileid
                    join vchtype v on v.vchtype = n.vchtype and n.profileid = @profileid and v.profileid = @profileid
                  where n.draft=0 and n.vchtype=11 and n.dlytype=1";
            sql += GetQueryCondition(queryParams);
            // MySQL requires a derived table to have an alias, hence "dly".
            sql += " ) as dly";
            return sql;
        }

        /// <summary>
        /// 面单查询检索条件
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        private string GetQueryCondition(EShopSaleBillQueryParams queryParams)
        {
            string condition = string.Empty;

            // "send" selects sendstatus 100 and "all" adds no status filter. Any other text maps
            // produrce values 0 to 3 to fixed statuses, and other produrce values add nothing.
            if (queryParams.sendStatus == "send")
            {
                condition += " and n.sendstatus=100 ";

            }
            else if (queryParams.sendStatus != "all")
            {
                if (queryParams.produrce == 0)
                    condition += " and n.sendstatus in (0, 1) ";
                if (queryParams.produrce == 1)
                    condition += " and n.sendstatus = 5 ";
                if (queryParams.produrce == 2)
                    condition += " and n.sendstatus = 10 ";
                if (queryParams.produrce == 3)
                    condition += " and n.sendstatus = 15 ";
            }
            if (queryParams.ktypeid != 0)
            {
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
                condition += " and  n.ktypeid = @ktypeid ";
            }
            if (queryParams.beginDate != null)
            {
                // Dates are bound as given and both bounds are inclusive. Unlike
                // GetSendBillQueryCondition, nothing is rounded to whole days.
                dbHelper.AddParameter("@begin", queryParams.beginDate);
                condition += " and n.date >= @begin ";
            }
            if (queryParams.endDate != null)
            {
                dbHelper.AddParameter("@end", queryParams.endDate);
                condition += " and n.date <= @end ";
            }
            if (!string.IsNullOrEmpty(queryParams.eshoporderinfo))
            {
                dbHelper.AddParameter("@eshoporderinfo", AppUtils.GetLikeStr(queryParams.eshoporderinfo));
                condition += @" and (n.customershopaccount like @eshoporderinfo 
                         or p.fullname like @eshoporderinfo 
                         or s.eshoporderno like @eshoporderinfo
                         or n.customermobile like @eshoporderinfo
                         or n.customerreceiver like @eshoporderinfo
                         or n.freightbillno like @eshoporderinfo)";
            }
            if (queryParams.eshopId != 0)
            {
                dbHelper.AddParameter("@eshopid", queryParams.eshopId);
                condition += " and n.eshopid = @eshopid ";
            }
            if (queryParams.expressprinted != 2)
            {
                dbHelper.AddParameter("@expressprinted", queryParams.expressprinted);
                condition += " and n.expressprinted = @expressprinted ";
            }
            if (queryParams.freightbtypeid != 0)
            {
                dbHelper.AddParameter("@btypeid", queryParams.freightbtypeid);
                condition += " and  n.freightBTypeId = @btypeid ";
            }
            // redwordType 1 disables the filter, and any other value must equal redold.
            if (queryParams.redwordType != 1)
            {
                dbHelper.AddParameter("@redold", queryParams.redwordType);
                condition += " and  n.redold = @redold ";
            }
            // Registered last as a string. Every profile comparison in QueryBillInfos and
            // QueryBillCount binds to it.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            return condition;
        }

        /// <summary>
        /// 根据备注查询vchcode
        /// </summary>
        /// <param name="eshoporderinfo"></param>
        /// <returns></returns>
        private string GetSendCommentVchcode(string eshoporderinfo)
        {
            // Returns a comma list of vchcodes whose line comment matches the keyword, so matches
            // 5 and 9 give "5,9". Empty input or no match gives an empty string, and the caller
            // then skips the IN clause.
            if (!string.IsNullOrEmpty(eshoporderinfo))
            {
                string sql = "SELECT DISTINCT Vchcode FROM bakdly_eshoporder_send WHERE COMMENT LIKE @COMMENT AND profileid=@profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.AddParameter("@COMMENT", AppUtils.GetLikeStr(eshoporderinfo));
                IHashObjectList datalist = dbHelper.Select(sql);
                string vechcodelist = string.Empty;
                foreach (IHashObject data in datalist)
                {
                    vechcodelist += data["vchcode"] + ",";
                }
                return vechcodelist.TrimEnd(',');
            }
            return "";
        }
    }
}

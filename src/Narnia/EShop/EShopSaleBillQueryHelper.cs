/*
 * Builds SQL for e-shop send bills and sale bills and runs updates on the send table. Most methods
 * work on the DbHelper given to the constructor: they add named parameters to it and then either
 * execute at once or return SQL text, and that text relies on parameters already added to the same
 * helper. GetBillPrintInfo chains BuildVchcode, QueryBill and QueryDetail, runs two selects, then
 * AddDetailsToBill hangs each bill's lines under its header. GetBaseFrightFee opens its own helper
 * and picks a freight rate by matching the address against configured area names. Each statement
 * is scoped to the current profile id.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class EShopSaleBillQueryHelper
    {
        /// <summary>
        /// Shared with the caller: methods that return SQL text put their parameters on this
        /// helper, so that text only works when executed through it.
        /// </summary>
        private DbHelper dbHelper;

        public EShopSaleBillQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 修改物流单位和运费
        /// </summary>
        /// <param name="freightBTypeId"></param>
        /// <param name="vchcode"></param>
        /// <param name="freightfee"></param>
        public void UpdateFreightBType(ulong freightBTypeId, ulong vchcode, double freightfee)
        {
            // Ids go through DbHelper.ParseCuid before binding, as in the other updates, and the
            // row is matched on profile id plus vchcode, so a vchcode from another profile changes
            // nothing.
            dbHelper.AddParameter("@freightBTypeId", DbHelper.ParseCuid(freightBTypeId));
            dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
            dbHelper.AddParameter("@vchcode", DbHelper.ParseCuid(vchcode));
            dbHelper.AddParameter("@freightfee", freightfee);

            string sql = "UPDATE dlyndx_eshoporder_send SET freightBTypeId=@freightBTypeId,freightfee=@freightfee WHERE profileid=@profileid AND vchcode=@vchcode";

            dbHelper.ExecuteNonQuerySQL(sql);

        }


        /// <summary>
        /// 手工录入物流编号
        /// </summary>
        /// <param name="freightBillNo"></param>
        /// <param name="vchcode"></param>
        public void UpdateFreightNo(string freightBillNo, ulong vchcode)
        {
            // The bill number is bound as given, while the ids go through ParseCuid; the row is
            // found by profile id plus vchcode.
            dbHelper.AddParameter("@freightBillNo", freightBillNo);
            dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
            dbHelper.AddParameter("@vchcode", DbHelper.ParseCuid(vchcode));

            string sql = "UPDATE dlyndx_eshoporder_send SET freightBillNo=@freightBillNo WHERE profileid=@profileid AND vchcode=@vchcode";

            dbHelper.ExecuteNonQuerySQL(sql);


        }

        /// <summary>
        /// Returns the base-weight fee for carrier btypeid, choosing among its configuration rows
        /// by address. The local DbHelper opened here shadows the field, so this method never adds
        /// parameters to the shared helper.
        /// </summary>
        public decimal GetBaseFrightFee(ulong btypeid, string address)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Both tables are filtered by profile and carrier, so each result row is one
                // detail row of that carrier's configuration together with the config columns;
                // areas and baseweightfee are read from it below.
                string sql = @"select * from freightfee_configdetail left join freightfee_config 
                                       on freightfee_configdetail.btypeid = freightfee_config.btypeid 
                                       where freightfee_configdetail.profileid=@profileid and freightfee_config.profileid=@profileid and 
                                       freightfee_configdetail.btypeid=@btypeid and freightfee_config.btypeid=@btypeid";


                // Unlike the update methods, the ids here are bound without ParseCuid.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@btypeid", btypeid);

                IHashObjectList rows = dbHelper.Select(sql);

                // An empty HashObject means nothing has been chosen yet; its Count stays 0 until a
                // matching row is assigned.
                IHashObject row = new HashObject();

                // A carrier with no configuration yields a fee of zero.
                if (rows.Count == 0)
                {
                    return 0.00m;
                }

                // A null address becomes empty, so Contains below cannot throw; an empty address
                // matches no non-empty area and ends in the first-row fallback.
                address = address == null ? "" : address;

                // Length of the best area match so far; a row replaces the choice only when its
                // match is strictly longer, so on a tie the earlier row stays.
                int addressMatchLength = 0;

                // With a single row no matching is done, and that row is used whatever its areas
                // say.
                if (rows.Count != 1)
                {

                    foreach (HashObject hashObject in rows)
                    {
                        // A blank areas value skips the row, a value without commas is one area,
                        // and otherwise each comma-separated piece is tried. Example: rows with
                        // areas "广东" and "广东深圳,广西" and address "广东深圳南山" match lengths 2 and then
                        // 4, so the second row wins.
                        string areas = hashObject["areas"].ToString();
                        if (areas == "")
                        {
                            continue;
                        }
                        else if (!areas.Contains(","))
                        {
                            
                            if (address.Contains(areas))
                            {                           
                                if (areas.Length > addressMatchLength)
                                {
                                    row = hashObject;
                                    addressMatchLength = areas.Length;
                                }
                            }
                        }
                        else
                        {
                            string[] areaArray = areas.Split(',');
                            foreach (string area in areaArray)
                            {
                                if (address.Contains(area))
                                {
                                    if (area.Length > addressMatchLength)
                                    {
                                        row = hashObject;
                                        addressMatchLength = area.Length;
                                    }
                                }
                            }
                        }
                    }
                }


                // No area matched, or only one row existed: fall back to the first row the query
                // returned.
                if (row.Count == 0)
                {
                    row = rows[0];

                }

                
                // The chosen row's baseweightfee column is converted to decimal by GetValue.
                return row.GetValue<decimal>("baseweightfee");



            } // using end

        }


        /// <summary>
        /// 修改配货人
        /// </summary>
        /// <param name="assignerid"></param>
        /// <param name="vchcode"></param>
        public void Updateassigner(ulong assignerid, ulong vchcode)
        {
            // Same pattern as the other updates: ids wrapped by ParseCuid, and the row matched by
            // profile id and vchcode.
            dbHelper.AddParameter("@assignerId", DbHelper.ParseCuid(assignerid));
            dbHelper.AddParameter("@profileid", DbHelper.ParseCuid(AppUtils.GetProfileId()));
            dbHelper.AddParameter("@vchcode", DbHelper.ParseCuid(vchcode));

            string sql = "UPDATE dlyndx_eshoporder_send SET assignerId=@assignerId WHERE profileid=@profileid AND vchcode=@vchcode";

            dbHelper.ExecuteNonQuerySQL(sql);
        }

        /// <summary>
        /// 修改打印状态
        /// </summary>
        /// <param name="vchcodes"></param>
        /// <param name="type"></param>
        /// <param name="freightBTypeId"></param>
        /// <param name="dt"></param>
        public void ModifyBillPrint(ulong[] vchcodes, int type, string freightBTypeId, DateTime dt)
        {
            // Runs one UPDATE per vchcode and adds the parameters again on each pass. Type 1 marks
            // the send bill printed. Type 2 marks the express slip printed and also stores the
            // carrier and the send date. Any other type changes nothing.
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
                    dbHelper.AddParameter("@freightBTypeId", DbHelper.ParseCuid(freightBTypeId));
                    // Only the date part of dt is stored, so every bill in the batch gets the same
                    // senddate.
                    dbHelper.AddParameter("@senddate", dt.Date);

                    string sql = "UPDATE dlyndx_eshoporder_send SET expressPrinted=1,freightBTypeId=@freightBTypeId,senddate=@senddate WHERE profileid=@profileid AND vchcode=@Vchcode";
                    dbHelper.ExecuteNonQuerySQL(sql);

                }
            }
        }

        /// <summary>
        /// 查询销售发货单信息
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public string QuerySendBillInfos(EShopSaleBillQueryParams queryParams)
        {

            // Returns the send-bill list SQL without executing it. The rows are non-discarded,
            // non-merge-source rows of dlyndx_eshoporder_send for this profile, with warehouse,
            // carrier, employee and shop names joined in, plus the filters from
            // GetSendBillQueryCondition, whose parameters go onto the shared helper.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            // receiverphones and receiverphoneandmobile both join phone and mobile with a space.
            // address and alladdress both concatenate province, city, district and street, with
            // NULL parts treated as empty. counttotal adds the customer freight fee to Total. flag
            // maps sellerflag 1 to 5 to an image path; other values give NULL.
            string sql = @"SELECT es.*,s.FullName AS kfullname, b.FullName AS freightbfullname,
                CONCAT(ifnull(es.receiverPhone,''),' ',ifnull(es.receiverMobile,'')) AS receiverphones,
                CONCAT(ifnull(es.receiverPhone,''),' ',ifnull(es.receiverMobile,'')) AS receiverphoneandmobile,
                -- e4.fullname as inputfullname,-- dp.fullname as dfullname,
                esh.fullname as eshopname,esh.shoptype as eshoptype,
                -- bt.fullname as freightbfullname,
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
                -- left join employee e4 on es.inputno=e4.id AND e3.profileid = @profileid
                -- left join department dp on es.deptid=dp.id AND e3.profileid = @profileid
                left join eshop esh on es.eshopid=esh.id AND esh.profileid = @profileid
                left join btype bt on es.freightbtypeid = bt.id AND bt.profileid = @profileid
                WHERE  es.profileid = @profileid and discarded = 0  and es.isMergeSrc=0";

            sql += GetSendBillQueryCondition(queryParams);

            // For the status "已发货" the SQL is returned with no ORDER BY or LIMIT. Any other status
            // is sorted ascending by number when orderBy is 0, otherwise by createtime, and capped
            // at maxCount. Example: orderBy 1 and maxCount 50 append " order by es.createtime asc
            // limit 50"; maxCount 0 appends "limit 0", which returns no rows.
            if (queryParams.sendStatus == "已发货")
                return sql;

            sql += string.Format(" order by es.{0} asc limit ",
                queryParams.orderBy == 0 ? "number" : "createtime")
                + queryParams.maxCount;  

            return sql;
        }

        /// <summary>
        /// 查询销售发货单明细信息
        /// </summary>
        /// <param name="billCodes"></param>
        /// <returns></returns>
        public string QuerySendBillDetail(string[] billCodes)
        {

            // Each code passes through ToSafeVchcode before it is joined into the IN list, so only
            // numeric text reaches the SQL. Example: {"12","x","7"} gives "12,0,7".
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());

            string vchcodes = "";
            for (int i = 0; i < billCodes.Length; i++)
            {
                if (i == 0)
                    vchcodes += ToSafeVchcode(billCodes[i]);
                else vchcodes = vchcodes + "," + ToSafeVchcode(billCodes[i]);
            }

            // The bill lines are first narrowed in a subquery to this profile and these vchcodes,
            // then joined to shop, product, line detail (prop1 to prop3), warehouse and
            // property-name tables. sendbillqty divides qty by unitRate, treating a NULL rate as
            // 1.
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
                        FROM (SELECT * FROM bakdly_eshoporder_send WHERE profileid=@profileid AND Vchcode IN ({0}))  bes
                        LEFT JOIN eshop e ON bes.eshopid = e.id  AND e.profileid = @profileid
                        LEFT JOIN ptype p ON p.id = bes.PtypeId  AND p.profileid = @profileid
                        LEFT JOIN bakdly_eshoporder_send_detail d ON d.dlyorder = bes.DlyOrder AND d.profileid = @profileid
                        LEFT JOIN stock st ON st.id = bes.ktypeid AND st.profileid = @profileid
                        LEFT JOIN ptype_propvalue pp1 ON pp1.profileid=@profileid AND pp1.id = d.prop1
                        LEFT JOIN ptype_propvalue pp2 ON pp2.profileid=@profileid AND pp2.id = d.prop2
                        LEFT JOIN ptype_propvalue pp3 ON pp3.profileid=@profileid AND pp3.id = d.prop3 ";

            // string.Format fills {0} with the sanitized list; the SQL holds no other braces, so
            // Format sees only that placeholder.
            sql = string.Format(sql, vchcodes);

            return sql;
        }

        /// <summary>
        /// 查询销售发货单汇总信息
        /// </summary>
        /// <param name="billCodes"></param>
        /// <returns></returns>
        public string QuerySendBillCollect(string[] billCodes)
        {

            // Builds the same sanitized vchcode list as QuerySendBillDetail, but this SQL groups
            // lines by product and the three property values and sums Qty into qtytotal.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());

            string vchcodes = "";
            for (int i = 0; i < billCodes.Length; i++)
            {
                if (i == 0)
                    vchcodes += ToSafeVchcode(billCodes[i]);
                else vchcodes = vchcodes + "," + ToSafeVchcode(billCodes[i]);
            }

            // stockqty reads the warehouse-level goodsstocks quantity when the line has no
            // property values (all three NULL or 0), and the property-level goodsstocks_detail
            // quantity otherwise; a missing stock row counts as 0.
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
                WHERE bes.profileid = @profileid AND bes.Vchcode IN (" + vchcodes + ") GROUP BY bes.PtypeId,d.prop1,d.prop2,d.prop3";

            return sql;
        }

        /// <summary>
        /// 根据vchcodes获取相关物流单信息，物流明细信息
        /// </summary>
        /// <param name="vchcodes"></param>
        public IHashObjectList GetBillPrintInfo(string[] vchcodes)
        {
            // Both queries use the same sanitized vchcode list; the lines are then grouped under
            // their headers in memory.
            string vchcodeStr = BuildVchcode(vchcodes);

            string masterSql = QueryBill(vchcodeStr);

            string detailSql = QueryDetail(vchcodeStr);

            // Header rows come back ordered by freight bill number, then bill number, both
            // descending, and the caller receives them in that order.
            IHashObjectList master = GetBillInfo(masterSql);

            IHashObjectList PrintDetails = GetPrintDetails(detailSql);

            // Runs after both selects because it edits the header rows in place, filling blank
            // operator names and adding a details list to each.
            AddDetailsToBill(PrintDetails, master);

            return master;

        }

        /// <summary>
        /// 查询物流单主表信息
        /// </summary>
        /// <param name="masterSql"></param>
        /// <returns></returns>
        private IHashObjectList GetBillInfo(string masterSql)
        {
            // QueryBill's text adds no parameters, so the profile id is bound here, just before
            // the select.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(masterSql);
        }


        /// <summary>
        /// 将物流单明细添加到相应的主表信息
        /// </summary>
        /// <param name="PrintDetails"></param>
        /// <param name="master"></param>
        private void AddDetailsToBill(IHashObjectList PrintDetails, IHashObjectList master)
        {
            // For each header, every detail row is scanned and those with the same vchcode are
            // kept, so the work grows with headers times lines. A header without lines still gets
            // an empty details list.
            string userName = AppUtils.GetLoginUserName();
            ulong userId = AppUtils.GetLoginUserId();
            for (int i = 0; i < master.Count; i++)
            {
                
                // Defaults are applied to one header at a time, before its details are attached.
                SetDefaultOperator(master, userName, i);
                IHashObjectList details = new HashObjectList();
                foreach (HashObject detail in PrintDetails)
                {

                    if (master[i].GetValue<ulong>("vchcode") == detail.GetValue<ulong>("vchcode"))
                    {
                        details.Add(detail);
                    }
                }
                // Each header gets its own new HashObjectList under the key "details".
                master[i].Add("details", details);
            }
        }


        public IHashObjectList GetPrintDetails(string detailSql)
        {
            // QueryDetail's text adds no parameters, so the profile id is bound here before
            // selecting.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(detailSql);
        }

        /// <summary>
        /// 为空的操作员字段赋值成当前登录用户
        /// </summary>
        /// <param name="master"></param>
        /// <param name="userName"></param>
        /// <param name="i"></param>
        private static void SetDefaultOperator(IHashObjectList master, string userName, int i)
        {

            // Each of the four operator-name columns is replaced by the login user's name only
            // when GetValue returns an empty string.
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
            // A tradeid with several comma-separated ids is shortened to the first one plus "...":
            // "A1,B2,C3" becomes "A1...". A comma at index 0 leaves the value unchanged, because
            // the test is > 0.
            string tradeid = master[i].GetValue<string>("tradeid");
            if (tradeid.IndexOf(',') > 0)
            {
                master[i]["tradeid"] = tradeid.Split(',')[0] + "...";
            }

        }

        /// <summary>
        /// 查询打印物流单明细表信息
        /// </summary>
        /// <param name="vchcodes"></param>
        /// <returns></returns>
        private string QueryDetail(string vchcodes)
        {


            // Builds the print-line SQL. Unlike QuerySendBillDetail, its joins match on
            // bes.profileid, so only the WHERE needs @profileid. It also pulls the header number
            // from dlyndx_eshoporder_send and computes stockqty the same way as
            // QuerySendBillCollect.
            string sql = string.Format(@"SELECT bes.*,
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

            return sql;
        }

        /// <summary>
        /// 查询打印物流单主表信息
        /// </summary>
        /// <param name="vchcodeStr"></param>
        /// <returns></returns>
        private string QueryBill(string vchcodeStr)
        {
            // Builds the header SQL. The receiver address is concatenated with no separators, and
            // the warehouse address becomes sendaddress. phone, corpfullname and contactor are
            // read from sysdata by subname for the bill's profile, and createtime is returned as
            // formatted text. sendname, etypeusername, echeckusername and empfullname are the
            // columns SetDefaultOperator fills when they are blank.
            string sql = string.Format(@"SELECT 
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

            return sql;
        }

        /// <summary>
        /// Joins the sanitized codes with commas and no trailing comma: {"5","abc","9"} gives
        /// "5,0,9".
        /// </summary>
        private string BuildVchcode(string[] vchcodes)
        {
            string vchcodeStr = string.Empty;
            for (int i = 0; i < vchcodes.Length; i++)
            {
                if (i < vchcodes.Length - 1)
                {
                    vchcodeStr += (ToSafeVchcode(vchcodes[i]) + ",");
                }
                else
                {
                    vchcodeStr += ToSafeVchcode(vchcodes[i]);
                }
            }
            return vchcodeStr;
        }

        /// <summary>
        /// 单据编号只允许数字
        /// </summary>
        /// <param name="vchcode"></param>
        /// <returns></returns>
        private static string ToSafeVchcode(string vchcode)
        {
            // Only text that ulong.TryParse accepts survives, re-rendered from the parsed number,
            // so "007" becomes "7". Null, non-numeric text or a value beyond the ulong range
            // becomes "0".
            ulong value;
            return ulong.TryParse(vchcode, out value) ? value.ToString() : "0";
        }

        /// <summary>
        /// 发货单的查询条件
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        private string GetSendBillQueryCondition( EShopSaleBillQueryParams queryParams)
        {
            // Appends an AND clause for each filter set away from its no-filter value: null dates,
            // -1 for sellerflag and modifyEShopOrderSendStatus, 2 for both printed flags, and 0
            // for the ids. Each clause adds its parameter to the shared helper. The send-status
            // clause is always appended.
            string condition = string.Empty;

            if (queryParams.beginDate != null)
            {
                // begin is moved to the start of its day and end to the start of the next day,
                // compared with <, so the whole end day is included; Convert.ToDateTime throws if
                // a value cannot be converted.
                dbHelper.AddParameter("@begin", Convert.ToDateTime(queryParams.beginDate).Date);
                condition += " and es.createTime >= @begin ";
            }

            if (queryParams.endDate != null)
            {
                dbHelper.AddParameter("@end", Convert.ToDateTime(queryParams.endDate).Date.AddDays(1));
                condition += " and es.createTime < @end ";
            }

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

            // sendStatus must be a FlowStatus member name or a numeric string; Enum.Parse throws
            // otherwise, including on null. The result is inlined as an integer rather than bound.
            int sendstatus = Convert.ToInt32(Enum.Parse(typeof(FlowStatus), queryParams.sendStatus));
            condition += " and es.sendstatus=" + sendstatus;

            // The search text, wrapped by AppUtils.GetLikeStr, is matched with LIKE against bill
            // number, freight bill number, trade id, buyer account, mobile, receiver and province.
            if (!string.IsNullOrEmpty(queryParams.eshoporderinfo))
            {
                dbHelper.AddParameter("@eshoporderinfo", AppUtils.GetLikeStr(queryParams.eshoporderinfo));

                condition += string.Format(@" and (es.number like @eshoporderinfo 
                         or es.freightBillNo like @eshoporderinfo
                         or es.tradeId like @eshoporderinfo
                         or es.customerShopAccount like @eshoporderinfo
                         or es.receiverMobile like @eshoporderinfo
                         or es.receiver like @eshoporderinfo 
                         or es.number like @eshoporderinfo 
                         or es.receiverProvince like @eshoporderinfo )");
            }

            return condition;
        }

        /// <summary>
        /// 查询单据信息
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public string QueryBillInfos(EShopSaleBillQueryParams queryParams)
        {
            // Returns the pager's row SQL: non-draft dlyndx bills with vchtype 11 and dlytype 1,
            // with employee, customer, carrier, shop and warehouse names. dlysale and ptype are
            // referenced only by the text search in GetQueryCondition, and DISTINCT folds the
            // extra rows their join gives a multi-line bill. There is no ORDER BY here, because
            // DoPrepare supplies the order clause. freightbfullname is blank while sendstatus is
            // 0, and weight is divided by 1000 and rounded to 4 places.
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
        /// Uses the same joins and filters as QueryBillInfos but counts distinct vchcode, so a bill
        /// with several lines counts once. The two queries have to be changed together, or the page
        /// count will not match the rows.
        /// </summary>
        public string QueryBillCount(EShopSaleBillQueryParams queryParams)
        {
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

            // The derived table is given the alias dly, which MySQL requires for a subquery in
            // FROM.
            sql += " ) as dly";

            return sql;
        }

        private string GetQueryCondition(EShopSaleBillQueryParams queryParams)
        {
            string condition = string.Empty;

            // sendStatus "send" selects sendstatus 100 and "all" adds nothing. Any other value
            // filters by produrce: 0 gives sendstatus 0 or 1, 1 gives 5, 2 gives 10 and 3 gives
            // 15; other produrce values add no status filter.
            if (queryParams.sendStatus == "send")
            {
                condition += " and n.sendstatus=100 ";
            }
            else if (queryParams.sendStatus != "all")
            {
                if (queryParams.produrce == 0) condition += " and n.sendstatus in (0, 1) ";
                if (queryParams.produrce == 1) condition += " and n.sendstatus = 5 ";
                if (queryParams.produrce == 2) condition += " and n.sendstatus = 10 ";
                if (queryParams.produrce == 3) condition += " and n.sendstatus = 15 ";
            }

            if (queryParams.ktypeid != 0)
            {
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
                condition += " and  n.ktypeid = @ktypeid ";
            }

            // Unlike GetSendBillQueryCondition, the dates are bound as given and both ends are
            // inclusive on n.date, with no day adjustment.
            if (queryParams.beginDate != null)
            {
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

                condition += string.Format(@" and (n.customershopaccount like @eshoporderinfo 
                         or p.fullname like @eshoporderinfo 
                         or s.eshoporderno like @eshoporderinfo
                         or n.customermobile like @eshoporderinfo
                         or n.customerreceiver like @eshoporderinfo
                         or n.freightbillno like @eshoporderinfo)");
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

            // Only redwordType 1 skips this filter; any other value, including the default 0,
            // requires n.redold to equal it.
            if (queryParams.redwordType != 1)
            {
                dbHelper.AddParameter("@redold", queryParams.redwordType);
                condition += " and  n.redold = @redold ";
            }

            // Bound here because the SQL of QueryBillInfos and QueryBillCount uses @profileid but
            // neither method adds it.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());

            return condition;
        }
    }
}

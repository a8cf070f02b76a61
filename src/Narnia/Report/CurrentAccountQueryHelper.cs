/*
 * Runs the database queries behind the current-account page. The constructor resolves two account
 * ids, recID and payID, from fixed typeid values for the current profile. GetPreTotal uses them to
 * compute the opening balance. Query unions sale, purchase, other and account detail rows, joins
 * them to dlyndx, applies optional employee, voucher-type, checked-state and group filters, and
 * fills in a running balance that starts from that opening balance. getExplain builds each row's
 * summary text. All methods share the one DbHelper passed in and add their parameters just before
 * the query that uses them.
 */
using System;
using System.Text;
using Carpa.Web.Script;
using System.Data;
using Carpa.Data;
using Narnia.Assistant;
using System.Security.Cryptography;

namespace Narnia.Report{
    public class CurrentAccountQueryHelper
    {
        /// <summary>
        /// Supplied by the caller; nothing in this class disposes it.
        /// </summary>
        private DbHelper dbHelper;
        /// <summary>
        /// Account id whose amounts GetPreTotal adds; typeid2id takes it from the row with typeid
        /// '0000100005'.
        /// </summary>
        private ulong recID = 0;
        /// <summary>
        /// Account id whose amounts GetPreTotal subtracts; typeid2id takes it from the row with
        /// typeid '0000200001'.
        /// </summary>
        private ulong payID = 0;

        public CurrentAccountQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            // Runs a query during construction, so creating the helper needs a live connection and
            // both atype rows to exist for the profile.
            typeid2id();//初始化id
        }
        /// <summary>
        /// Six draws, each reduced modulo 9, so each character is 0 to 8; the result is a separate
        /// random non-negative 31-bit value, not the six digits themselves.
        /// </summary>
        public string getPassword()
        {
            string pwd = string.Empty; //密码长度
            RandomNumberGenerator r = RandomNumberGenerator.Create();   //随机数生成器
            byte[] buffer = new byte[4];
            for (int i = 0; i < 6; i++)
            {
                r.GetBytes(buffer);
                pwd = pwd + (BitConverter.ToUInt32(buffer, 0) % 9).ToString();//生成随机数
            }
            // The top bit is cleared so the value stays within the non-negative int range.
            r.GetBytes(buffer);
            // Example: random bytes read as 0x90000001 become 0x10000001, which is 268435457, so
            // the returned code has one to ten decimal digits.
            return Convert.ToString(BitConverter.ToUInt32(buffer, 0) & 0x7FFFFFFF);//生成随机数得到密码
        }
        /// <summary>
        /// 通过typeId考到数据库中的id
        /// </summary>
        void typeid2id()
        {
            // Exactly two rows are expected, one for each typeid. The SQL does not fix their
            // order, so the typeid of the first row is checked below.
            string sSql = "select id,typeid from atype where typeid in ('0000100005','0000200001') and profileid=" + AppUtils.GetProfileId();
            DataTable dtResult = this.dbHelper.ExecuteSQL(sSql);
            // With fewer than two rows, indexing Rows[0] or Rows[1] throws.
            string typeIdStr = dtResult.Rows[0]["typeid"].ToString();
            // The row carrying '0000100005' supplies recID, and the other row supplies payID.
            if (typeIdStr == "0000100005")
            {
                recID = ulong.Parse(dtResult.Rows[0]["id"].ToString());
                payID = ulong.Parse(dtResult.Rows[1]["id"].ToString());
            }
            else
            {
                recID = ulong.Parse(dtResult.Rows[1]["id"].ToString());
                payID = ulong.Parse(dtResult.Rows[0]["id"].ToString());
            }
        }
        /// <summary>
        /// 得到选择之前的总额
        /// </summary>
        /// <param name="id"></param>
        /// <param name="beginDate"></param>
        /// <returns></returns>
        public decimal GetPreTotal(ulong id, DateTime beginDate)
        {
            // Adds rec-account amounts and subtracts pay-account amounts for this counterpart
            // dated strictly before beginDate. For example, rec rows of 500 and pay rows of 200
            // give 300.
            string sSql = "select sum(case atypeid when @rec then total else -total end) total from dlya" +
                " where atypeid in (@rec,@pay) and btypeid = @id and date<@date and profileid=@profileid";
            dbHelper.AddParameter("@id", id);
            // The date is passed as a short date string, so any time of day on beginDate is
            // dropped.
            dbHelper.AddParameter("@date", beginDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@rec", recID);
            dbHelper.AddParameter("@pay", payID);
            DataTable dtResult = dbHelper.ExecuteSQL(sSql);
            // SUM over no rows yields NULL, which reads back as an empty string; the check leaves
            // total at 0 in that case.
            string tempStr = dtResult.Rows[0]["total"].ToString();
            decimal total = 0;
            if (tempStr != "") total = decimal.Parse(tempStr);
         //期初余额加 没查询时间的  期初应收款账和 期初应付款账和 
            sSql = "select artotal00-aptotal00 total00 from btype where id = " + id.ToString() + " and profileid = " + AppUtils.GetProfileId().ToString();
            // Adds the counterpart's stored artotal00 minus aptotal00. For example, 300 from
            // movements plus 1000 minus 400 gives 900.
            tempStr= dbHelper.ExecuteFirstRowSQL(sSql)["total00"].ToString();
            if (tempStr != "") total += decimal.Parse(tempStr);
           return total;
        }
        public string GetNamebyid(ulong id)
        {
            // Deleted counterparts are excluded, and if nothing matches, Rows[0] throws.
            string sSql = "select fullname from btype where deleted = 0 and id =" + id.ToString() + " and profileid = " + AppUtils.GetProfileId() + " limit 1";
            return dbHelper.ExecuteSQL(sSql).Rows[0]["fullname"].ToString();
        }
        /// <summary>
        /// 查询出非票据的往来账明细
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable Query(CurrentAccountParams queryParams)
        {
            // Seed of the running balance; the loop at the end adds each row's addcol minus deccol
            // to it.
            decimal total = queryParams.preTotal;
            // The outer select splits total into two non-negative columns: a positive total goes
            // to deccol and a zero or negative total goes to addcol, so 150 gives deccol 150 and
            // -80 gives addcol 80. The inner union draws rows from four detail tables, tags each
            // with its source table name, and reshapes signs per table (DlyBuy rows with ktypeid 3
            // are flipped, DlyOther rows contribute a total of 0). It then joins dlyndx on vchcode
            // and date to add RedOld, number and summary.
            string sSql = @"SELECT dly.*,
                                           case when total>0   then abs(dly.total) else 0 end deccol,
                                      case when total<=0 then abs(dly.total) else 0 end addcol
                                        FROM (
                                        select ds.*,dn.RedOld,dn.number,dn.summary,
                                        dn.InvoiceTag AS nInvoceTag, dn.InputNo,
                                        IfNULL(ABS(ds.total) - ds.invoiceTotal, 0) AS UninvoceTotal
                                         from dlyndx dn,
                                        (
                                        SELECT ds.BTypeID, ds.ETypeID, 
                                         ischecked,
                                        'dlysale' AS 'tablename', ds.WldzGroup, p.fullname pfullname,'' afullname,0 atypeRealId,
                                        ds.dlyorder, ds.date, ds.vchcode, ds.vchtype, ds.deptid, ds.ktypeid,
                                        case when ds.qty < 0 then -abs(ds.qty) else abs(ds.qty) end  qty, 
                                        ds.redword,  ds.price price, ds.tpPrice taxPrice, ds.usedtype, ds.total AS total, 
                                        ds.invoiceTotal, ds.comment, ds.InvoiceTag AS dInvoceTag,atypeid,ptypeid
                                        FROM  DlySale ds  left join ptype p on ds.ptypeid=p.id
                                        where  date BETWEEN  @beginDate and @endDate  and ds.profileid = @profileid and p.profileid = @profileid and   ds.btypeid = @btypeid
                                         AND ds.VchType IN (11, 45, 89, 26, 142) -- 销售11, 销售换货142, 销售退货4
                                        UNION ALL
                                        SELECT ds.BTypeID, ds.ETypeID, 
                                        ischecked,
                                        'dlybuy' AS 'tablename', ds.WldzGroup, p.fullname pfullname,'' afullname,0 atypeRealId,
                                        ds.dlyorder, ds.date, ds.vchcode, ds.vchtype, ds.deptid, ds.ktypeid,
                                        case when ds.qty < 0 then -abs(ds.qty) else abs(ds.qty) end  qty,
                                        ds.redword,  ds.price price, ds.tpPrice taxPrice, ds.usedtype,
                                         case when (ds.total <= 0 and ds.ktypeid=3) then abs(ds.total) 
                                         when (ds.total > 0 and ds.ktypeid=3) then -abs(ds.total) 
                                        else ds.total 
                                        end total, 
                                        ds.invoiceTotal, ds.comment, ds.InvoiceTag AS dInvoceTag,atypeid,ptypeid
                                        FROM  DlyBuy ds  left join ptype p on ds.ptypeid=p.id
                                        where  date BETWEEN  @beginDate and @endDate and ds.profileid = @profileid and p.profileid = @profileid and  ds.btypeid = @btypeid
                                         AND ds.VchType IN (34, 6,73, 28, 143)  -- 进货34, 进货换货143, 进货退货6, 借转进货73, 受托结算28
                                        UNION ALL
                                        SELECT ds.BTypeID, ds.ETypeID, 
                                         ischecked, 'dlyother' AS 'tablename', ds.WldzGroup, p.fullname pfullname,'' afullname,0 atypeRealId,
                                        ds.dlyorder, ds.date, ds.vchcode, ds.vchtype, ds.deptid, ds.ktypeid,
                                        case when ds.qty < 0 then -abs(ds.qty) else abs(ds.qty) end  qty,
                                        ds.redword,  ds.price price, 0 tpPrice, ds.usedtype, 0 AS total, 
                                        '0.0' invoiceTotal, ds.comment, '0.0' dInvoceTag,atypeid,ptypeid
                                        FROM  DlyOther ds left join ptype p on ds.ptypeid=p.id
                                        where  date BETWEEN  @beginDate and @endDate and ds.profileid = @profileid 
                                        and p.profileid = @profileid and   ds.btypeid = @btypeid and ds.ktypeid >1000
                                         AND ((ds.VchType IN (126, 139, 71, 87, 72, 88, 100, 101)) or ds.VchType IN (50, 51))
                                        UNION ALL
                                        SELECT ds.BTypeID, ds.ETypeID, 
                                         ischecked, 'dlya' AS 'tablename', ds.WldzGroup, '' pfullname,atype.fullname afullname,atype.typeId atypeRealId,
                                        ds.dlyorder, ds.date, ds.vchcode, ds.vchtype, ds.deptid, 
                                         CASE WHEN ds.Vchtype IN (26, 28) THEN '' ELSE ds.ktypeid END ktypeid,
                                        0 as qty, ds.redword, 0 AS price, 0 AS TpPrice, ds.usedtype, 
                                       CASE WHEN (ds.Vchtype IN (85,93) AND atype.typeId LIKE '0000300003%') or atype.typeId = '0000100005' or atype.typeId = '000030000300004' THEN  -ds.total ELSE ds.total END  AS total,  
                                        0.0 invoiceTotal, ds.comment, 0.0 dInvoceTag,atypeid,'' ptypeid
                                        FROM  DlyA ds left join atype on ds.atypeid = atype.id
                                        where  date BETWEEN  @beginDate and @endDate and ds.profileid = @profileid   and atype.profileid = @profileid
                                        and  ds.btypeid = @btypeid
                                        and ( (atype.typeId ='0000100003' or atype.typeId like '0000100004%' 
                                        or atype.typeId like '0000400003%' or atype.typeId like '0000300003%' 
                                         or atype.typeId like '0000100002%') and ds.VchType IN (11, 45, 89, 26, 34, 6, 73, 28, 4, 66, 36, 
                                                      93, 84, 85, 142, 143)) or 
                                                   (atype.typeid IN ('0000100005', '0000200001')  
                                                    AND ds.VchType IN (115, 116, 128, 129, 125, 24) and ds.profileid = @profileid)
                                        ) ds
                                        where  ds.Vchcode = dn.VchCode and  dn.profileid = @profileid
                                        and ds.date = dn.date and dn.date BETWEEN  @beginDate and @endDate

                                        )  dly ";
            // These four parameters serve the fixed query; the filters below add their own
            // parameters only when they use them.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@btypeid", queryParams.id);
            dbHelper.AddParameter("@beginDate", queryParams.beginDate);
            dbHelper.AddParameter("@endDate", queryParams.endDate);
            //追加业务员
            string sBarsmanFilter = string.Empty;
            // The presence of eTypeId and vchTypeId decides the opening where clause. With
            // selectedclass set, each value is a typeid prefix (value + "%") looked up in vchtype
            // or employee; otherwise it is compared as an exact id. For example, vchTypeId "0001"
            // matches every vchtype whose typeid starts with 0001.
            if (!string.IsNullOrEmpty(queryParams.eTypeId) && !string.IsNullOrEmpty(queryParams.vchTypeId))
            {
                if (queryParams.selectedclass == true)
                {
                    sBarsmanFilter += " where dly.vchtype in (select vchtype from vchtype where typeid like @vchtypelike and profileid=@profileid) and dly.etypeid in (select id  from employee where typeid like @etypelike and profileid=@profileid)";
                    dbHelper.AddParameter("@vchtypelike", queryParams.vchTypeId + "%");
                    dbHelper.AddParameter("@etypelike", queryParams.eTypeId + "%");
                }
                else
                {
                    sBarsmanFilter += " where dly.vchtype=@vchtype and dly.etypeid=@etypeid";
                    dbHelper.AddParameter("@etypeid", queryParams.eTypeId);
                    dbHelper.AddParameter("@vchtype", queryParams.vchTypeId);
                }
            }
            else if (string.IsNullOrEmpty(queryParams.eTypeId) && !string.IsNullOrEmpty(queryParams.vchTypeId))
            {
                if (queryParams.selectedclass == true)
                {
                    sBarsmanFilter += " where dly.vchtype in (select vchtype from vchtype where typeid like @vchtypelike and profileid=@profileid) ";
                    dbHelper.AddParameter("@vchtypelike", queryParams.vchTypeId + "%");
                }
                else
                {
                    sBarsmanFilter += " where dly.vchtype=@vchtype ";
                    dbHelper.AddParameter("@vchtype", queryParams.vchTypeId);
                }
            }
            else if (string.IsNullOrEmpty(queryParams.vchTypeId) && !string.IsNullOrEmpty(queryParams.eTypeId))
            {
                if (queryParams.selectedclass == true)
                {
                    sBarsmanFilter += " where  dly.etypeid in (select id  from employee where typeid like @etypelike and profileid=@profileid)";
                    dbHelper.AddParameter("@etypelike", queryParams.eTypeId + "%");
                }
                else
                {
                    sBarsmanFilter += " where  dly.etypeid=@etypeid";
                    dbHelper.AddParameter("@etypeid", queryParams.eTypeId);
                }
            }
            // zeroshowtype "1" keeps checked rows, "2" unchecked rows and "3" rows with RedOld=0.
            // It adds "where" or "and" depending only on whether an employee or voucher-type
            // filter was already written.
            if (queryParams.zeroshowtype == "1")
            {
                if (string.IsNullOrEmpty(queryParams.eTypeId) && string.IsNullOrEmpty(queryParams.vchTypeId))
                {
                    sBarsmanFilter += " where dly.ischecked=1 ";
                }
                else
                {
                    sBarsmanFilter += " and dly.ischecked=1 ";
                }
            }
            else if (queryParams.zeroshowtype == "2")
            {
                if (string.IsNullOrEmpty(queryParams.eTypeId) && string.IsNullOrEmpty(queryParams.vchTypeId))
                {
                    sBarsmanFilter += " where dly.ischecked=0 ";
                }
                else
                {
                    sBarsmanFilter += " and dly.ischecked=0 ";
                }
            }
            else if (queryParams.zeroshowtype == "3")
            {
                if (string.IsNullOrEmpty(queryParams.eTypeId) && string.IsNullOrEmpty(queryParams.vchTypeId))
                {
                    sBarsmanFilter += " where dly.RedOld=0 ";
                }
                else
                {
                    sBarsmanFilter += " and dly.RedOld=0 ";
                }
            }
            if (!string.IsNullOrEmpty(queryParams.group))
            {
                // This where/and choice also requires zeroshowtype to be exactly "0", because
                // types 1 to 3 have already opened the clause.
                if (string.IsNullOrEmpty(queryParams.eTypeId) && string.IsNullOrEmpty(queryParams.vchTypeId) && (queryParams.zeroshowtype == "0"))
                {
                    sBarsmanFilter += " where dly.WldzGroup=@group ";
                }
                else
                {
                    sBarsmanFilter += " and dly.WldzGroup=@group ";
                }
                dbHelper.AddParameter("@group", queryParams.group);
            }
            // Every filter above begins with " where", which puts the word at index 1, so a result
            // greater than 0 means a clause exists. Otherwise the counterpart condition opens the
            // clause itself.
            if (sBarsmanFilter.LastIndexOf("where") > 0)
                sBarsmanFilter = sBarsmanFilter + " and dly.BTypeID=" + queryParams.id.ToString();
            else
                sBarsmanFilter = " where dly.BTypeID=" + queryParams.id.ToString();
            // Sorting by vchcode and then dlyorder fixes the sequence that the running balance
            // follows.
            DataTable dtResult = dbHelper.ExecuteSQL(sSql + sBarsmanFilter + " order by vchcode,dlyorder ");
            // The total column is overwritten with the running balance and summary with
            // getExplain's text. For example, preTotal 900, then a row with addcol 80 gives 980,
            // then a row with deccol 150 gives 830.
            for (int i = 0; i <= dtResult.Rows.Count - 1; i++)
            {
                DataRow row = dtResult.Rows[i];
                dtResult.Rows[i]["summary"] = getExplain(row);
                total += decimal.Parse(row["addcol"].ToString()) - decimal.Parse(row["deccol"].ToString());
                dtResult.Rows[i]["total"] = total;
            }
            return dtResult;
        }

        /// <summary>
        /// Returns a title followed by text. Rows with a product name show the name, quantity and
        /// unit price, e.g. the title, then "name  3*12.5". Account rows show the account name. The
        /// title depends on vchtype and, for some types, on whether atypeRealId starts with the
        /// bank prefixes or the asset typeid. A vchtype not listed gives an empty title.
        /// </summary>
        string getExplain(DataRow dataRow)
        {
            // A DBNull vchtype makes Convert.ToInt16 throw.
            int vchType = Convert.ToInt16(dataRow["vchtype"]);
            string atypeRealId = dataRow["atypeRealId"].ToString();
            // IndexOf(...) == 0 is a prefix test. Rows from the non-account tables carry
            // atypeRealId 0, so they never match.
            bool isBankAcount = atypeRealId.IndexOf("0000100003") == 0 || atypeRealId.IndexOf("0000100004") == 0;//--银行账户id
            // Abs makes the displayed quantity and price positive whatever sign the source row
            // had.
            decimal qty = Math.Abs(Convert.ToDecimal(dataRow["qty"]));
            decimal price = Math.Abs(Convert.ToDecimal(dataRow["price"]));

            string pfullName = dataRow["pfullname"].ToString();
            string afullName = dataRow["afullname"].ToString();
            bool isAsset = atypeRealId.IndexOf("000040000300005") == 0;

            string strTitle = "";
            string strSummary = "";

            // Rows from DlyA carry an empty pfullname, so they always take the else branch.
            if (pfullName != "")
            {
                switch (vchType)
                {
                    case 11:
                        strTitle = "销售:";
                        break;
                    case 34:
                        strTitle = "进货:";
                        break;
                    case 45:
                        strTitle = "销售退货:";
                        break;
                    case 142:
                        strTitle = "销售换货:";
                        break;
                    case 6:
                        strTitle = "进货退货:";
                        break;
                    case 143:
                        strTitle = "进货换货:";
                        break;

                    case 25:
                        strTitle = "委托发货:";
                        break;
                    case 26:
                        strTitle = "委托结算:";
                        break;

                    case 27:
                        strTitle = "受托收货:";
                        break;
                    case 28:
                        strTitle = "受托结算:";
                        break;

                    case 30:
                        strTitle = "委托退货:";
                        break;

                    case 31:
                        strTitle = "受托退货:";
                        break;

                }
                strSummary = pfullName + "  " + PublicFunction.FormatDecimal(qty) + "*" + PublicFunction.FormatDecimal(price);
            }
            else
            {
                switch (vchType)
                {
                    case 4:
                    case 6:
                    case 26:
                    case 142:
                        strTitle = "收款:";
                        break;
                    case 28:
                    case 34:
                    case 45:
                    case 66:
                    case 143:
                        strTitle = "付款:";
                        break;

                    // For 36, 11/93, 84 and 85, an account with a bank prefix gets the first title
                    // listed, and any other account gets the alternative.
                    case 36:
                        if (isBankAcount)
                            strTitle = "付款:";
                        else
                            strTitle = "费用:";
                        break;
                    case 11:
                    case 93:
                        // For 11 and 93 the bank test comes first, so isAsset is only consulted
                        // for accounts without a bank prefix.
                        if (isBankAcount)
                            strTitle = "收款:";
                        else if (isAsset)
                            strTitle = "费用:";
                        else
                            strTitle = "收入:";
                        break;
                    case 84:
                        if (isBankAcount)
                            strTitle = "付款:";
                        else
                            strTitle = "购固定资产:";
                        break;

                    case 85:
                        if (isBankAcount)
                            strTitle = "收款:";
                        else
                            strTitle = "卖固定资产:";
                        break;
                    case 115:
                    case 116:
                    case 128:
                    case 129:
                        strTitle = "调账:";
                        break;
                }
                strSummary = afullName;
            }
            // With no title and an empty name, the summary becomes an empty string.
            return strTitle + strSummary;

        }
    }
}

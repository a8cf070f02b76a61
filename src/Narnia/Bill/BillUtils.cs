/*
 * Reads and writes bill records: a header row in dlyndx, dlyndxorder or dlyndx_eshoporder_send,
 * goods rows in tables such as dlysale, dlybuy, dlyother, bakdly and bakdlyorder, and per-property
 * quantity rows in the matching _detail tables. Writers fill defaults into the caller's dictionary
 * in place, assign new keys through DbHelper.NewCuid and insert the columns named by the static
 * field-name arrays. Loaders fetch a header with LoadDlyndx, pick the bak tables when its draft
 * flag is set and the posted tables otherwise, then flatten account and preference rows onto the
 * header through the Build helpers. Methods share the caller's DbHelper and add their parameters
 * right before each statement, and many queries are scoped with AppUtils.GetProfileId. Further
 * helpers issue voucher numbers from the vchtype table under a row lock, track prices per ptype
 * and btype, compute stock cost, move order fill quantities and adjust receivable balances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Script;
using System.Data;
using Carpa.Data;
using Carpa.Utility;
using Narnia.Common;
using System.Collections;
using Narnia.BaseInfo;
using Narnia.Assistant.VIPCard;

namespace Narnia.Bill
{
    /// <summary>
    /// All members are static; the only state they share is the set of field-name arrays filled
    /// once in the static constructor, plus the preference account id that GetPreferenceATypeId
    /// caches in AppUtils.CurrentSession. Everything else travels through the DbHelper and
    /// dictionaries the caller passes in.
    /// </summary>
    public static class BillUtils
    {

        /// <summary>
        /// Runs once before the class is first used and fills each column list. dbHelper.Insert is
        /// given these arrays as its column lists, so a column that a writer should persist has to
        /// appear in the matching array.
        /// </summary>
        static BillUtils()
        {

            // Columns inserted into dlyndx by WriteDlyndx; that method defaults most of them
            // first, freight, mall fee and eshop columns included, so the insert has a value for
            // each listed name.
            dlyndx_fieldNames = new string[] { "vchcode", "date", "number", "vchtype",
                    "summary", "comment", "btypeid", "etypeid", "ktypeid", "ktypeid2",
                    "inputno", "total", "profileid","type", "draft", "period",
                    "redword", "redold", "billtype", "deptid", "vipcardid",
                    "vipdiscount", "invoicetag","postno","fromordercode","dlytype","eshopid",
                    "createtype", "customershopaccount", "customerfreightfee",
                    "freightbtypeid", "freightfee", "mallfee", "freightfee_remain" };

            // Columns for dlysale rows written by WriteDly; compared with the dlybuy list it adds
            // promovchcode, eshopid, customerfreightfee, eshoporderno and sellerflag.
            dlysale_fieldNames = new string[] { "vchcode", "btypeid", "etypeid", "ktypeid", 
                    "ptypeid","qty", "costprice", "costtotal", "price","total", "date", 
                    "vchtype", "dlyorder", "comment","profileid","usedtype","discount","dpprice",
                    "dptotal","pstatus","period", "redword", "tpprice","tptotal","tax","taxtotal",
                    "deptid","vipcardid", "promovchcode", "invoicetotal", "invoicetag", "assqty", 
                    "assdpprice", "asstpprice", "assprice", "unit", "unitrate","eshopid",
                    "ordercode", "orderdlycode", "customerfreightfee", "eshoporderno", "sellerflag"};
            
            // Columns for dlybuy rows, also used when WriteDly is called with dlybuy_outin; it
            // carries the discount, tax and order link columns but no promotion or eshop columns.
            dlybuy_fieldNames = new string[] { "vchcode", "btypeid", "etypeid", "ktypeid", 
                "ptypeid", "qty", "costprice", "costtotal", "price","total", "date", 
                "vchtype", "dlyorder", "comment","profileid","usedtype","discount","dpprice",
                "dptotal","pstatus","period","redword","tpprice","tptotal","tax","taxtotal",
                "deptid","vipcardid","invoicetotal","invoicetag","assqty", "assdpprice", "asstpprice", "assprice", "unit", "unitrate",
                "ordercode", "orderdlycode"}; 
            
            // Columns WriteDly uses for any table name other than dlysale and dlybuy; the list has
            // no discount, tax, invoice or order link columns.
            dlyother_fieldNames = new string[] { "vchcode", "btypeid", "etypeid", "ktypeid", 
                    "ptypeid","qty", "costprice", "costtotal", "price", "total", "date", "vchtype","dlyorder", "comment",
                    "profileid","usedtype", "period", "redword", "deptid",
                    "assqty","assprice","unit","unitrate"}; 

            // Columns for the draft goods rows that WriteBakdly inserts into bakdly.
            bakdly_fieldNames = new string[] { "vchcode", "btypeid", "etypeid", "ktypeid", 
                "ptypeid", "qty", "price", "total", "date", "vchtype","dlyorder", "comment",
                "profileid","usedtype","discount","dpprice","dptotal","pstatus","tpprice","tptotal","tax",
                "taxtotal", "deptid", "promovchcode","assqty","assdpprice","asstpprice","assprice","unit","unitrate",
                "ordercode", "orderdlycode"}; 
            // A reduced column set for the account rows that WriteBakdlya stores in the same
            // bakdly table; these rows carry atypeid and total instead of goods columns and are
            // told apart from goods rows by usedtype.
            bakdlya_fieldNames = new string[] { "vchcode", "btypeid", "etypeid", "ktypeid",
                "atypeid", "total", "date", "vchtype","dlyorder","comment","profileid","usedtype","deptid"};

            // Order header columns inserted by WriteDlyndxOrder.
            dlyndxorder_fieldNames = new string[] { "vchcode", "date", "number", "vchtype", "summary", "comment",
                    "btypeid", "etypeid", "ktypeid", "inputno", "total", "profileid", "todate"}; 

            // Order line columns inserted into bakdlyorder by WriteBakdlyOrder; unlike the bakdly
            // list it has no deptid, promovchcode or order link columns.
            bakdlyorder_fieldNames = new string[]{"vchcode", "btypeid", "etypeid", "ktypeid", "ptypeid",
                "qty", "price", "total", "date", "vchtype","dlyorder", "comment", "profileid","usedtype",
                "discount","dpprice","dptotal","pstatus","tpprice","tptotal","tax","taxtotal","assqty",
                "assdpprice","asstpprice","assprice","unit","unitrate"};

            // Goods row columns for bakdly_eshoporder_send, written by WriteBlkdly_eshoporder; the
            // list holds memo and the eshop fields but no btypeid.
            bakdly_eshoporder_send_fieldNames = new string[] { "vchcode", "etypeid", "ktypeid", "ptypeid", 
                    "qty", "price", "total", "comment", "date","vchtype","dlyorder", "memo","profileid","discount", 
                    "dpprice", "dptotal", "pstatus", "tpprice", "tptotal", "tax", "taxtotal", "assqty", "assdpprice",
                    "asstpprice", "assprice", "unit", "unitrate", "eshopid", "eshoppfullname", "buyermessage",
                    "sellermemo", "customerfreightfee", "mallfee"};

                // Header columns for dlyndx_eshoporder_send, written by WriteDlyndx_eshoporder,
                // which presets the send, lock, merge and print flags among them.
                dlyndx_eshoporder_send_Fields = new string[] { "vchcode", "eshopid", "tradeid", "createtime", "date",
                    "number", "createtype", "sendtype", "ismergesrc", "mergedvchcode", "sendstatus", "discarded", "discardremark", "locked",
                    "lockedremark", "total", "customershopaccount", "receiver", "receiverprovince", "receivercity", "receiverdistrict",
                    "receiveraddress", "receiverphone", "receivermobile", "customerfreightfee", "receiverzipcode", "freightbtypeid", "freightbillno",
                    "freightfee", "expressprinted", "senddate", "sendetypeid", "sendremark", "weight", "freightfeesettled", "freightfeevchcode",
                     "freightfeesettledate", "summary", "comment", "etypeid", "ktypeid", "profileid", "sendbillprinted", "sellerflag", "assignerid",
                     "checkgoodspersonid", "tradestatus", "ismerged", "modifyeshopordersendstatus", "createdvchcode", "freighttype", "mallfee",
                     "customershippingtype", "hasmemo", "sellermemo", "buyermessage"};


            // The per-property row columns; these are the same seven keys that WriteDlyDetails
            // builds for each _detail row.
            dlysaleDetail_fieldNames = new string[] { "dlyorder", "prop1", "prop2", "prop3", "assqty", "qty", "profileid" };
        }

        /// <summary>
        /// Reads one order header by vchcode and adds the display names of its btype, employee,
        /// stock and input employee. The left joins keep the header when a referenced row is gone,
        /// leaving that name null, and the result is null when no header matches.
        /// </summary>
        public static IHashObject LoadDlyndxOrder(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObject obj = dbHelper.SelectFirstRow(@"select d.*,
                             b.fullname as bfullname, 
                             e.fullname as efullname,
                             k.fullname as kfullname, 
                             e2.fullname as inputfullname
                    from dlyndxorder d 
                       left join btype b on d.btypeid=b.id
                       left join employee e on d.etypeid=e.id
                       left join stock k on d.ktypeid=k.id
                       left join employee e2 on d.inputno=e2.id
                   where d.vchcode=@vchcode");

            return obj;
        }

        /// <summary>
        /// Builds a full order for display: the header from LoadDlyndxOrder, its lines from
        /// LoadBakdlyOrders, draft forced to false, and isover set when either orderover
        /// (recomputed by UpdateDlyOrderStatus) or userover is true. A missing header raises the
        /// deleted-bill error through AppUtils.CheckError before any line is read.
        /// </summary>
        public static IHashObject LoadOrderBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndxOrder(dbHelper, vchcode);
            AppUtils.CheckError(obj == null, "该单据已经被删除，操作失败！");
            obj["details"] = LoadBakdlyOrders(dbHelper, vchcode);
            obj["draft"] = false;
            obj["isover"] = (AppUtils.FetchValue<bool>(obj, "orderover") || AppUtils.FetchValue<bool>(obj, "userover"));
            return obj;
        }

        /// <summary>
        /// Inserts an order header. A missing or zero vchcode gets a new id, and vchtype, inputno
        /// and profileid are always overwritten from the argument and the login context. number is
        /// generated only when the key is absent, so a present null or empty number is inserted as
        /// it is. GetAutoVchNumber commits the number on its own DbHelper before this insert runs,
        /// so a failed insert still uses up that serial.
        /// </summary>
        public static void WriteDlyndxOrder(DbHelper dbHelper, IHashObject bill, int vchtype)
        {
            if (!bill.ContainsKey("vchcode") || DbHelper.ParseCuid(bill["vchcode"]) == 0)
            {
                ulong vchcode = DbHelper.NewCuid();
                bill["vchcode"] = vchcode;
            }
            // A value that reads as 0 is replaced by a literal 0, so the etypeid column gets a
            // number whatever the key held.
            if (AppUtils.FetchValue<ulong>(bill, "etypeid") == 0) bill["etypeid"] = 0;
            bill["vchtype"] = vchtype;
            bill["inputno"] = AppUtils.GetLoginUserId();
            bill["profileid"] = AppUtils.GetProfileId();
            //订单编号
            if (!bill.ContainsKey("number"))
            {
                bill["number"] = GetAutoVchNumber(vchtype);
            }

            dbHelper.Insert("dlyndxorder", dlyndxorder_fieldNames, bill);
        }

        /// <summary>
        /// Inserts an eshop send header. Besides the id and number handling it shares with
        /// WriteDlyndxOrder, it forces createtype to 1 and resets the send, discard, lock, merge
        /// and print flags, so every record written here starts unsent, unlocked and unmerged
        /// whatever the caller passed.
        /// </summary>
        public static void WriteDlyndx_eshoporder(DbHelper dbHelper, IHashObject bill, int vchtype)
        {
            if (!bill.ContainsKey("vchcode") || DbHelper.ParseCuid(bill["vchcode"]) == 0)
            {
                ulong vchcode = DbHelper.NewCuid();
                bill["vchcode"] = vchcode;
            }

            if (AppUtils.FetchValue<ulong>(bill, "etypeid") == 0) bill["etypeid"] = 0;
            bill["vchtype"] = vchtype;
            bill["createtype"] = 1;
            bill["sendtype"] = 0;
            bill["ismergesrc"] = 0;
            bill["mergedvchcode"] = 0;
            bill["sendstatus"] = 0;
            bill["discarded"] = 0;
            bill["discardremark"] = 0;
            bill["locked"] = 0;
            bill["lockedremark"] = "";
            bill["atypeid"] = 0;
            bill["ktypeid2"] = 0;
            bill["ismerged"] = 0;
            bill["expressprinted"] = 0;
            bill["sendbillprinted"] = 0;

            bill["profileid"] = AppUtils.GetProfileId();
            // A non-empty createtime from the caller is kept; otherwise the current server time is
            // used.
            if (string.IsNullOrEmpty(bill.GetValue<string>("createtime", "")))
            {
                bill["createtime"] = DateTime.Now;
            }
            //订单编号
            if (!bill.ContainsKey("number"))
            {
                bill["number"] = GetAutoVchNumber(vchtype);
            }

            dbHelper.Insert("dlyndx_eshoporder_send", dlyndx_eshoporder_send_Fields, bill);
        }

        /// <summary>
        /// Inserts one order line. dlyorder is always replaced by a new id, even when the
        /// dictionary already had one, so the caller reads detail["dlyorder"] afterwards to link
        /// property rows through WriteBakdlyOrderDetail. usedtype and pstatus default to 0 only
        /// when their keys are absent.
        /// </summary>
        public static void WriteBakdlyOrder(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            detail["dlyorder"] = Carpa.Web.Script.DbHelper.NewCuid();
            if (!detail.ContainsKey("usedtype")) detail["usedtype"] = 0;
            if (!detail.ContainsKey("pstatus")) detail["pstatus"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "etypeid") == 0) detail["etypeid"] = 0;

            dbHelper.Insert("bakdlyorder", bakdlyorder_fieldNames, detail);
        }

        /// <summary>
        /// Inserts one eshop send goods row with a fresh dlyorder, zeroed atypeid and ktypeid2, and
        /// the same usedtype, pstatus and etypeid defaults as WriteBakdlyOrder. The dictionary is
        /// changed in place, so its new dlyorder is the one WriteBakdlyEshopOrderDetail needs for
        /// the property rows.
        /// </summary>
        public static void WriteBlkdly_eshoporder(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            detail["dlyorder"] = Carpa.Web.Script.DbHelper.NewCuid();
            detail["atypeid"] = 0;
            detail["ktypeid2"] = 0;
            if (!detail.ContainsKey("usedtype")) detail["usedtype"] = 0;
            if (!detail.ContainsKey("pstatus")) detail["pstatus"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "etypeid") == 0) detail["etypeid"] = 0;
            // memo ends up as an empty string both when the key is missing and when it holds null,
            // so the insert never receives a null memo.
            if (!detail.ContainsKey("memo"))
            {
                detail["memo"] = "";
            }
            else 
            {
                if (detail["memo"] == null)
                {
                    detail["memo"] = "";
                }
            }

            dbHelper.Insert("bakdly_eshoporder_send", bakdly_eshoporder_send_fieldNames, detail);
        }

        /// <summary>
        /// Reads one bill header with display names for its btype, employee, both stocks, input
        /// employee, department, eshop and freight btype, plus the eshop's shoptype. Every join is
        /// a left join, so missing references give null names rather than dropping the row; null is
        /// returned when no header has this vchcode. The Load and Check methods below start from
        /// this row.
        /// </summary>
        public static IHashObject LoadDlyndx(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObject obj = dbHelper.SelectFirstRow(@"select d.*,
                             b.fullname as bfullname, 
                             e.fullname as efullname,
                             k.fullname as kfullname,
                             k2.fullname as kfullname2, 
                             e2.fullname as inputfullname,
                             dp.fullname as dfullname,
                             es.fullname as eshopname,
                             es.shoptype as eshoptype,
                             f.fullname as freightbfullname 
                    from dlyndx d 
                       left join btype b on d.btypeid=b.id
                       left join employee e on d.etypeid=e.id
                       left join stock k on d.ktypeid=k.id
                       left join stock k2 on d.ktypeid2=k2.id
                       left join employee e2 on d.inputno=e2.id
                       left join department dp on d.deptid=dp.id
                       left join eshop es on d.eshopid=es.id
                       left join btype f on d.freightbtypeid = f.id 
                   where d.vchcode=@vchcode");

            return obj;
        }

        /// <summary>
        /// Dispatches to the posted-line loader for dlysale, dlyother or dlybuy; any other name,
        /// the _outin variants included, yields null.
        /// </summary>
        public static IHashObjectList LoadDly(DbHelper dbHelper, ulong vchcode, string dlyName)
        {
            if (dlyName == "dlysale") return LoadDlysale(dbHelper, vchcode);
            else if (dlyName == "dlyother") return LoadDlyother(dbHelper, vchcode);
            else if (dlyName == "dlybuy") return LoadDlybuy(dbHelper, vchcode);
            return null;
        }


        /// <summary>
        /// 更新单据商品明细成本价和成本金额
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="detail"></param>
        /// <param name="dlyName"></param>
        public static void UpdateDlyCostData(DbHelper dbHelper, IDictionary<string, object> detail, string dlyName)
        {
            // Writes back only the recalculated cost columns of one goods row. The array names
            // dlyorder together with costprice and costtotal, so the dictionary is expected to
            // carry all three.
            dbHelper.Update(dlyName, new string[] { "dlyorder", "costprice", "costtotal" }, detail);
        }
        /// <summary>
        /// Inserts one posted goods row. It always gives the row a new dlyorder, fills absent or
        /// zero ids and amounts with 0, turns a positive tax percentage into a fraction and chooses
        /// the column list by table name. The dictionary is changed in place: afterwards it holds
        /// the new dlyorder that WriteDlyDetails needs, and a second call on the same dictionary
        /// would draw another dlyorder and divide tax again.
        /// </summary>
        public static void WriteDly(DbHelper dbHelper, IDictionary<string, object> detail, string dlyName)
        {
            detail["dlyorder"] = Carpa.Web.Script.DbHelper.NewCuid();
            if (!detail.ContainsKey("usedtype")) detail["usedtype"] = 0;
            if (!detail.ContainsKey("pstatus")) detail["pstatus"] = 0;
            // redword defaults to false only when the key is missing; a present null is kept.
            if (!detail.ContainsKey("redword")) detail["redword"] = false;
            if (AppUtils.FetchValue<ulong>(detail, "vipcardid") == 0) detail["vipcardid"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "promovchcode") == 0) detail["promovchcode"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "etypeid") == 0) detail["etypeid"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "deptid") == 0) detail["deptid"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "ktypeid2") == 0) detail["ktypeid2"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "ordercode") == 0) detail["ordercode"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "orderdlycode") == 0) detail["orderdlycode"] = 0;
            // Each check replaces a value that FetchValue reads as zero with a literal 0, so these
            // columns receive a plain number.
            if (AppUtils.FetchValue<decimal>(detail, "invoicetotal") == 0) detail["invoicetotal"] = 0;
            if (AppUtils.FetchValue<int>(detail, "invoicetag") == 0) detail["invoicetag"] = 0;
            if (AppUtils.FetchValue<ulong>(detail, "eshopid") == 0) detail["eshopid"] = 0;
            if (AppUtils.FetchValue<decimal>(detail, "costprice") == 0) detail["costprice"] = 0;
            if (AppUtils.FetchValue<decimal>(detail, "costtotal") == 0) detail["costtotal"] = 0;
            // A comment that reads as null or empty becomes an empty string.
            if (string.IsNullOrEmpty(AppUtils.FetchValue<string>(detail, "comment"))) detail["comment"] = string.Empty;
            if (AppUtils.FetchValue<decimal>(detail, "customerfreightfee") == 0) detail["customerfreightfee"] = 0;
            // tax arrives as a percentage and is stored as a fraction: 13 becomes 13 / 100 = 0.13
            // after AppUtils.Round, and AbsGoodsDlys multiplies it back by 100 when posted rows
            // are loaded. Zero and negative values are left unchanged.
            decimal tax = AppUtils.FetchValue<decimal>(detail, "tax");
            if (tax > 0) detail["tax"] = AppUtils.Round(tax / 100m);

            // Stock change bills write their lines into dlybuy with the dlybuy columns. Every name
            // other than dlysale and dlybuy, dlysale_outin included, falls to the last branch and
            // is inserted into the table of that name with the dlyother columns.
            if (dlyName == "dlybuy_outin") dlyName = "dlybuy";
            if (dlyName == "dlysale")
            {
                dbHelper.Insert(dlyName, dlysale_fieldNames, detail);
            }
            else if (dlyName == "dlybuy")
                dbHelper.Insert(dlyName, dlybuy_fieldNames, detail);
            else
            {
                // This branch copies price and total into dpprice and dptotal on the dictionary
                // before inserting.
                detail["dpprice"] = detail["price"];
                detail["dptotal"] = detail["total"];
                dbHelper.Insert(dlyName, dlyother_fieldNames, detail);
            }
        }

        /// <summary>
        /// Writes a red-word copy of a posted goods row under new_vchcode. The source is cloned
        /// first, which requires detailx to be a HashObject, so the caller's row is not changed.
        /// The clone gets redword true, the current profile and sign-adjusted amounts, then goes
        /// through WriteDly, which assigns its final dlyorder and rescales tax. The clone is
        /// returned so the caller can link property rows to that dlyorder.
        /// </summary>
        public static IHashObject WriteRedwordDly(DbHelper dbHelper, ulong new_vchcode, IHashObject detailx, bool reverse, string dlyTableName)
        {
            IHashObject detail = detailx;
            detail = ((HashObject)detail).Clone();
            // changeTag is -1 when reverse is true and 1 otherwise; with reverse, qty 5 and total
            // 100 are written as -5 and -100.
            int changeTag = -1;
            if (!reverse)
            {
                changeTag = 1;
            }

            detail["vchcode"] = new_vchcode;
            detail["qty"] = AppUtils.FetchValue<decimal>(detail, "qty") * changeTag;
            detail["costtotal"] = AppUtils.FetchValue<decimal>(detail, "costtotal") * changeTag;
            detail["dptotal"] = AppUtils.FetchValue<decimal>(detail, "dptotal") * changeTag;
            detail["tptotal"] = AppUtils.FetchValue<decimal>(detail, "tptotal") * changeTag;
            detail["total"] = AppUtils.FetchValue<decimal>(detail, "total") * changeTag;
            detail["redword"] = true;
            detail["dlyorder"] = Carpa.Web.Script.DbHelper.NewCuid();
            detail["profileid"] = AppUtils.GetProfileId();

            // invoicetotal is negated whatever reverse is: 80 is written as -80 both with and
            // without reverse.
            detail["invoicetotal"]= -AppUtils.FetchValue<decimal>(detail, "invoicetotal") ;
            WriteDly(dbHelper, detail, dlyTableName);
            return detail;
        }

        /// <summary>
        /// Inserts one draft goods row into bakdly with a fresh dlyorder. usedtype, pstatus and
        /// promovchcode are defaulted only when their keys are absent, so present nulls go into the
        /// insert unchanged.
        /// </summary>
        public static void WriteBakdly(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            detail["dlyorder"] = Carpa.Web.Script.DbHelper.NewCuid();
            if (!detail.ContainsKey("usedtype")) detail["usedtype"] = 0;
            if (!detail.ContainsKey("pstatus")) detail["pstatus"] = 0;
            if (!detail.ContainsKey("promovchcode")) detail["promovchcode"] = 0;

            dbHelper.Insert("bakdly", bakdly_fieldNames, detail);
        }

        /// <summary>
        /// Inserts one row per property breakdown into the table named dlyTableName plus _detail,
        /// each linked to the given dlyorder, which is the id WriteDly put on the parent row.
        /// Property ids are read as ulong and profileid comes from the login context. isNeg negates
        /// qty only: qty 3 becomes -3 while assqty is copied unchanged.
        /// </summary>
        public static void WriteDlyDetails(DbHelper dbHelper, ulong dlyorder, IHashObjectList propDetails, bool isNeg, string dlyTableName)
        {
            foreach (IHashObject detail in propDetails)
            {
                IHashObject new_detail = new HashObject();
                new_detail["dlyorder"] = dlyorder;
                new_detail["prop1"] = AppUtils.FetchValue<ulong>(detail, "prop1");
                new_detail["prop2"] = AppUtils.FetchValue<ulong>(detail, "prop2");
                new_detail["prop3"] = AppUtils.FetchValue<ulong>(detail, "prop3");
                new_detail["assqty"] = detail["assqty"];
                decimal qty_ = AppUtils.FetchValue<decimal>(detail, "qty");
                if (isNeg) qty_ = -qty_;
                new_detail["qty"] = qty_;
                new_detail["profileid"] = AppUtils.GetProfileId();

                dbHelper.Insert(dlyTableName + "_detail", new_detail);
            }
        }

        /// <summary>
        /// Inserts an account row into bakdly with the bakdlya columns. Unlike WriteBakdly it keeps
        /// an existing dlyorder and only generates one when the key is absent. The usedtype the
        /// caller sets is what LoadBakDlyMoney and LoadBakdlyPreference later filter on.
        /// </summary>
        public static void WriteBakdlya(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            if (!detail.ContainsKey("dlyorder")) detail["dlyorder"] = Carpa.Web.Script.DbHelper.NewCuid();
            if (!detail.ContainsKey("usedtype")) detail["usedtype"] = 0;

            dbHelper.Insert("bakdly", bakdlya_fieldNames, detail);
        }

        /// <summary>
        /// Copies one property breakdown into bakdly_detail. dlyorder is taken from the dictionary
        /// as it is, so the parent row's dlyorder, set by WriteBakdly, has to be on it already; qty
        /// keeps its sign and profileid comes from the login context.
        /// </summary>
        public static void WriteBakdlyDetail(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            IHashObject newDetail = new HashObject();
            newDetail["dlyorder"] = detail["dlyorder"];
            newDetail["prop1"] = AppUtils.FetchValue<ulong>(detail, "prop1");
            newDetail["prop2"] = AppUtils.FetchValue<ulong>(detail, "prop2");
            newDetail["prop3"] = AppUtils.FetchValue<ulong>(detail, "prop3");
            newDetail["assqty"] = detail["assqty"];
            newDetail["qty"] = AppUtils.FetchValue<decimal>(detail, "qty");
            newDetail["profileid"] = AppUtils.GetProfileId();

            dbHelper.Insert("bakdly_detail", newDetail);
        }

        /// <summary>
        /// The same copy as WriteBakdlyDetail, targeting bakdlyorder_detail; the dlyorder is the
        /// one WriteBakdlyOrder assigned to the order line.
        /// </summary>
        public static void WriteBakdlyOrderDetail(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            IHashObject newDetail = new HashObject();
            newDetail["dlyorder"] = detail["dlyorder"];
            newDetail["prop1"] = AppUtils.FetchValue<ulong>(detail, "prop1");
            newDetail["prop2"] = AppUtils.FetchValue<ulong>(detail, "prop2");
            newDetail["prop3"] = AppUtils.FetchValue<ulong>(detail, "prop3");
            newDetail["assqty"] = detail["assqty"];
            newDetail["qty"] = AppUtils.FetchValue<decimal>(detail, "qty");
            newDetail["profileid"] = AppUtils.GetProfileId();

            dbHelper.Insert("bakdlyorder_detail", newDetail);
        }

        /// <summary>
        /// The same copy again for bakdly_eshoporder_send_detail, linked through the dlyorder that
        /// WriteBlkdly_eshoporder assigned.
        /// </summary>
        public static void WriteBakdlyEshopOrderDetail(DbHelper dbHelper, IDictionary<string, object> detail)
        {
            IHashObject newDetail = new HashObject();
            newDetail["dlyorder"] = detail["dlyorder"];
            newDetail["prop1"] = AppUtils.FetchValue<ulong>(detail, "prop1");
            newDetail["prop2"] = AppUtils.FetchValue<ulong>(detail, "prop2");
            newDetail["prop3"] = AppUtils.FetchValue<ulong>(detail, "prop3");
            newDetail["assqty"] = detail["assqty"];
            newDetail["qty"] = AppUtils.FetchValue<decimal>(detail, "qty");
            newDetail["profileid"] = AppUtils.GetProfileId();

            dbHelper.Insert("bakdly_eshoporder_send_detail", newDetail);
        }

        /// <summary>
        /// Inserts a bill header into dlyndx. A zero vchcode gets a new id, and most optional ids,
        /// flags and amounts are filled with 0, false or an empty string so every listed column has
        /// a value. A vchtype of -1 keeps the bill's own vchtype, but the number lookup still
        /// receives the argument: with -1 and no number key, GetAutoVchNumber is asked for type -1
        /// and throws unless the vchtype table has exactly one such row.
        /// </summary>
        public static void WriteDlyndx(DbHelper dbHelper, IHashObject bill, int vchtype)
        {
            if (bill.GetValue<ulong>("vchcode")== 0)
            {
                bill["vchcode"] = DbHelper.NewCuid();
            }
            //redword，redold ,bill_type,etypeid,vipcardid,vipdiscount,deptid,ktypeid,period,inputno,postno,ktypeid2
            //fromordercode,date ,total,comment,vchtype,summary,invoicetag,btypeid,eshopid,dlytype,createtype
            //customershopaccount customerfreightfee freightbtypeid freightfeeremain freightfee mallfee
            if (!bill.ContainsKey("redword")) bill["redword"] = false;
            // redword, redold and billtype default only when their keys are missing, so explicit
            // values, false included, survive.
            if (!bill.ContainsKey("redold")) bill["redold"] = false;
            if (!bill.ContainsKey("billtype")) bill["billtype"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "vipcardid") == 0) bill["vipcardid"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "vipdiscount") == 0) bill["vipdiscount"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "etypeid") == 0) bill["etypeid"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "btypeid") == 0) bill["btypeid"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "deptid") == 0) bill["deptid"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "ktypeid") == 0) bill["ktypeid"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "ktypeid2") == 0) bill["ktypeid2"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "type") == 0) bill["type"] = 0;
            if (AppUtils.FetchValue<int>(bill, "period") == 0) bill["period"] = 0;
            if (AppUtils.FetchValue<int>(bill, "invoicetag") == 0) bill["invoicetag"] = 0;
            // Unlike WriteDlyndxOrder, an inputno already on the bill is kept; only one that reads
            // as zero is replaced by the login user.
            if (AppUtils.FetchValue<ulong>(bill, "inputno") == 0) bill["inputno"] = AppUtils.GetLoginUserId();
            if (AppUtils.FetchValue<ulong>(bill, "postno") == 0) bill["postno"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "fromordercode") == 0) bill["fromordercode"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "eshopid") == 0) bill["eshopid"] = 0;
            if (AppUtils.FetchValue<int>(bill, "dlytype") == 0) bill["dlytype"] = 0;
            if (AppUtils.FetchValue<int>(bill, "createtype") == 0) bill["createtype"] = 0;
            if (string.IsNullOrEmpty(AppUtils.FetchValue<string>(bill, "customershopaccount"))) bill["customershopaccount"] = "";
            if (AppUtils.FetchValue<decimal>(bill, "customerfreightfee") == 0) bill["customerfreightfee"] = 0;
            if (AppUtils.FetchValue<decimal>(bill, "freightfee") == 0) bill["freightfee"] = 0;
            if (AppUtils.FetchValue<ulong>(bill, "freightbtypeid") == 0) bill["freightbtypeid"] = 0;
            if (AppUtils.FetchValue<decimal>(bill, "freightfee_remain") == 0) bill["freightfee_remain"] = 0;
            if (string.IsNullOrEmpty(AppUtils.FetchValue<string>(bill, "summary"))) bill["summary"] = "";
            if (vchtype != -1) bill["vchtype"] = vchtype;

            if (AppUtils.FetchValue<ulong>(bill, "mallfee") == 0) bill["mallfee"] = 0;
            // profileid is always overwritten with the current profile.
            bill["profileid"] = AppUtils.GetProfileId();
            //单据编号
            if (!bill.ContainsKey("number"))
            {
                bill["number"] =GetAutoVchNumber(vchtype);
            }

            if (!bill.ContainsKey("locked")) bill["locked"] = 0;
            dbHelper.Insert("dlyndx", dlyndx_fieldNames, bill);
        }

        /// <summary>
        /// 往来单位挂账
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="bid"></param>
        /// <param name="total"></param>
        public static void WriteBtypeJtotal00(DbHelper dbHelper, string bid, decimal total)
        {
            // Adds total to jtotal00 of one btype in the current profile; a positive total raises
            // it and a negative one lowers it. WriteGatheringDly_MonyeBill calls this for
            // settlement lines that are not tied to a bill. An id from another profile matches no
            // row, and nothing changes.
            Dictionary<string, object> param = new Dictionary<string, object>();
            dbHelper.AddParameter("@btypeid", bid);
            dbHelper.AddParameter("@total", total);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = "update btype set jtotal00=jtotal00+@total where id=@btypeid and profileid=@profileid";
            dbHelper.ExecuteNonQuerySQL(sql);
        }
        /// <summary>
        /// 往来单位应收款
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="bill"></param>
        public static void WriteDlyndxJ(DbHelper dbHelper, IHashObject bill)
        {
            //销售出库单、零售单、退货单、进货单、换货单、报损单、组装拆卸单、
            //其他出入库单、采购订单、销售订单、退货订单、费用支出单、费用收入单、盘点出入库的应收款赋值，
            //预收款是单收未付；预付款是欠供应商的；
            //应收款：单收未付是未结算；预收款系统自动生成一条预收记录；
            //预付款：单付未收是未结算；预收款系统自动生成一条预付记录；

            string vchtype = "34,143,6,36,128,129,84,28,11,45,142,93,115,116,85,26";
            // For a bill whose vchtype is in the fixed list above, computes jtotal = total +
            // customerfreightfee - mallfee and jremain = jtotal - preference - atypetotal, then
            // updates those two columns of its dlyndx row by vchcode; other types return without
            // any update. Example: total 1000, freight 20 and mall fee 5 give jtotal 1015, and
            // with preference 15 and atypetotal 300 jremain is 700.
            string[] array = vchtype.Split(new char[] { ',' });
            ArrayList vucherType = new ArrayList();
            for (int i = 0; i < array.Length; i++)
            {
                vucherType.Add(array[i]);
            }

            // vchtype is compared as text against the listed entries, so the string form of the
            // bill's value must match an entry exactly; absent amounts count as 0 through the
            // GetValue defaults.
            string type = bill.GetValue<string>("vchtype");
            decimal jTotal = 0;// 累计未收金额
            decimal jRemain = 0; //应收款余额 未收余额
            string vchCode = bill.GetValue<string>("vchcode","");
            Dictionary<string, object> param = new Dictionary<string, object>();
            if (vucherType.Contains(type))
            {
                decimal total = bill.GetValue<decimal>("total",0);
                decimal preference = bill.GetValue<decimal>("preference", 0);
                decimal atypeTotal = bill.GetValue<decimal>("atypetotal",0);
                decimal customerfreightfee = bill.GetValue<decimal>("customerfreightfee", 0);
                decimal mallfee = bill.GetValue<decimal>("mallfee",0);
                jTotal = total + customerfreightfee - mallfee;
                jRemain = jTotal - preference - atypeTotal;
                param["jtotal"] = jTotal;
                param["jremain"] = jRemain;
                param["vchcode"] = vchCode;
                
            }
            else
            {
                return;
            }
            dbHelper.Update("dlyndx", "vchcode", param);
        }
        /// <summary>
        /// Writes a header that is already prepared: it throws when vchcode is missing or zero,
        /// then passes -1 so the bill's own vchtype is kept. PrepareDlyndx sets the vchcode,
        /// vchtype and number this overload relies on.
        /// </summary>
        public static void WriteDlyndx(DbHelper dbHelper, IHashObject bill)
        {
            if (FetchCuid(bill, "vchcode") == 0) throw new Exception("单据还没有准备好数据！");
            WriteDlyndx(dbHelper, bill, -1);
        }
        /// <summary>
        /// Assigns vchcode, vchtype, profileid and number to a bill without inserting it, so detail
        /// rows can take the header's ids before WriteDlyndx writes the header. GetAutoVchNumber
        /// commits the number right away, so a bill that is prepared but never written leaves a gap
        /// in that day's serials.
        /// </summary>
        public static void PrepareDlyndx(DbHelper dbHelper, IHashObject bill, int vchtype)
        {
            if (!bill.ContainsKey("vchcode") || DbHelper.ParseCuid(bill["vchcode"]) == 0)
            {
                ulong vchcode = DbHelper.NewCuid();
                bill["vchcode"] = vchcode;
            }

            bill["vchtype"] = vchtype;
            bill["profileid"] = AppUtils.GetProfileId();
            //单据编号
            if (!bill.ContainsKey("number"))
            {
                bill["number"] = GetAutoVchNumber(vchtype);
            }
        }

        /// <summary>
        /// Deletes a draft and the rows written with it. The header delete is limited to draft=1
        /// and returns false when nothing matched, so a posted or missing bill keeps all its rows.
        /// Property rows go first because they are found through the bakdly rows; deleting bakdly
        /// first would leave them behind. Settlement rows in bakgathering, keyed by
        /// gatheringVchcode, go last.
        /// </summary>
        public static bool DeleteDraft(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            int n = dbHelper.ExecuteNonQuerySQL("delete from dlyndx where vchcode=@vchcode and draft=1");
            if (n == 0) return false;

            // The vchcode parameter is added again because each statement in this class is given
            // its own freshly added parameters.
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.ExecuteNonQuerySQL("delete from bakdly_detail where dlyorder in (select dlyorder from bakdly where vchcode=@vchcode)");
            dbHelper.Delete("bakdly", "vchcode", vchcode);
            dbHelper.Delete("bakgathering", "gatheringVchcode", vchcode);
            return true;
        }

        /// <summary>
        /// Cost price of a product in one stock: the stock row's price, or the ptype's recpricebase
        /// when there is no stock row or its price is zero or negative. Example: a stock price of 0
        /// and a recpricebase of 12.5 give 12.5.
        /// </summary>
        public static decimal LoadCostPrice(DbHelper dbHelper, ulong ptypeid, ulong ktypeid)
        {
            decimal price = 0;
            IHashObject stock = LoadGoodsStocks(dbHelper, ptypeid, ktypeid);
            if (stock != null) price = Convert.ToDecimal(stock["price"]);

            if (price <= 0)
                price = ReadPTypeRecpriceBase(dbHelper, ptypeid);

            return price;
        }

        /// <summary>
        /// The same stock price lookup without the fallback: 0 when the product has no row in that
        /// stock.
        /// </summary>
        public static decimal LoadCostPriceOnly(DbHelper dbHelper, ulong ptypeid, ulong ktypeid)
        {
            decimal price = 0;
            IHashObject stock = LoadGoodsStocks(dbHelper, ptypeid, ktypeid);
            if (stock != null)
            {
                price = Convert.ToDecimal(stock["price"]);
            }

            return price;
        }

        /// <summary>
        /// Average cost over every stock of the product in the current profile, sum(total) /
        /// sum(qty) rounded by AppUtils.Round. Example: rows of qty 10, total 100 and qty 30, total
        /// 360 give 460 / 40 = 11.5. No rows, or a summed qty of 0, return 0 instead of dividing.
        /// </summary>
        public static decimal LoadCostPrice(DbHelper dbHelper, ulong ptypeid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", ptypeid);
            string sql = @"select ifnull(sum(qty),0) qty,ifnull(sum(total),0) total from GoodsStocks where profileid = @profileid and ptypeid = @id group by ptypeid";
            IHashObject row = dbHelper.SelectFirstRow(sql);
            if (row == null) return 0;

            decimal qty_ = row.GetValue<decimal>("qty");
            if (qty_ == 0) return 0;

            decimal total_ = row.GetValue<decimal>("total");
            return AppUtils.Round(total_ / qty_);
        }

        /// <summary>
        /// Copies the header fields every detail row needs, taking the detail's ktypeid from the
        /// bill's ktypeid.
        /// </summary>
        public static void FillDetailInfo(IHashObject bill, IDictionary<string, object> detail)
        {
            FillDetailInfo(bill, detail, "ktypeid");
        }

        /// <summary>
        /// Copies period, date, vchtype, btypeid, etypeid, vchcode, deptid, vipcardid, eshopid and
        /// profileid from the header onto a detail, reading the stock id from ktypeidField so a
        /// caller can pass another stock field such as ktypeid2. A key missing on the bill is
        /// written as null on the detail, overwriting what it held. The profileid check throws
        /// after the other fields are copied, so a failing call leaves the detail partly filled.
        /// </summary>
        public static void FillDetailInfo(IHashObject bill, IDictionary<string, object> detail, string ktypeidField)
        {
            FillValue(bill, detail, "period");
            FillValue(bill, detail, "date");
            FillValue(bill, detail, "vchtype");
            FillValue(bill, detail, "btypeid");
            FillValue(bill, detail, "etypeid");
            FillValue(bill, detail, "vchcode");
            FillValue(bill, detail, "deptid");
            FillValue(bill, detail, "vipcardid");
            FillValue(bill, detail, ktypeidField, "ktypeid");
            FillValue(bill, detail, "eshopid");
            if (!bill.ContainsKey("profileid") || DbHelper.ParseCuid(bill["profileid"]) == 0)
                throw new Exception("单据的profileid为空，请先赋值！");
            FillValue(bill, detail, "profileid");
        }

        /// <summary>
        /// Like the three-argument overload, but btypeid is copied first from btypeid and then
        /// overwritten from btypeidField, so the value under btypeidField wins; passing
        /// freightbtypeid, for example, puts the freight btype on the detail.
        /// </summary>
        public static void FillDetailInfo(IHashObject bill, IDictionary<string, object> detail, string ktypeidField, string btypeidField)
        {
            FillValue(bill, detail, "period");
            FillValue(bill, detail, "date");
            FillValue(bill, detail, "vchtype");
            FillValue(bill, detail, "btypeid");
            FillValue(bill, detail, "etypeid");
            FillValue(bill, detail, "vchcode");
            FillValue(bill, detail, "deptid");
            FillValue(bill, detail, "vipcardid");
            FillValue(bill, detail, ktypeidField, "ktypeid");
            FillValue(bill, detail, "eshopid");
            FillValue(bill, detail, btypeidField, "btypeid");

            if (!bill.ContainsKey("profileid") || DbHelper.ParseCuid(bill["profileid"]) == 0)
                throw new Exception("单据的profileid为空，请先赋值！");
            FillValue(bill, detail, "profileid");
        }

        private static void FillValue(IDictionary<string, object> src, IDictionary<string, object> dest, string srcName)
        {
            FillValue(src, dest, srcName, srcName);
        }

        /// <summary>
        /// Copies one value; when the source lacks the key the destination gets null rather than
        /// keeping its own value.
        /// </summary>
        private static void FillValue(IDictionary<string, object> src, IDictionary<string, object> dest, string srcName, string destName)
        {
            if (src.ContainsKey(srcName))
                dest[destName] = src[srcName];
            else dest[destName] = null;
        }

        /// <summary>
        /// Loads a sale bill for editing. A draft takes its lines from bakdly and its money rows
        /// from bakdly by usedtype; a posted bill takes lines from dlysale and money rows from
        /// dlya, usedtype 0 for the main account and 1 for freight. The Build helpers then flatten
        /// these rows onto the header, and for a bill whose dlytype is not 0 the freight account
        /// name and typeid are read again from atype. draft is cast directly, so it must be a
        /// non-null boolean.
        /// </summary>
        public static IHashObject LoadSaleBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            IHashObject atype = null;
            IHashObject preference = null;
            IHashObject atypeFreight = null;
            bool IsRedword = AppUtils.FetchValue<bool>(obj, "redword");
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
                atype = LoadBakDlyMoney(dbHelper, vchcode, (int)BakDlyaUsedType.Total);
                preference = LoadBakdlyPreference(dbHelper, vchcode, (int)BizBillType.FirstAccount);
                atypeFreight = LoadBakDlyMoney(dbHelper, vchcode, (int)BizBillType.FreightAccount);
            }
            else
            {
                obj["details"] = LoadDlysale(dbHelper, vchcode);
                atype = LoadDlyaMoney(dbHelper, vchcode, 0);
                atypeFreight = LoadDlyaMoney(dbHelper, vchcode, 1);
                preference = LoadDlyaPreference(dbHelper, vchcode);
            }

            BuildFreightDlyaMoney(obj, atypeFreight);
            BuildDlyaMoney(obj, atype);
            BuildDlyaPreference(obj, preference);

            // CheckLocalBill is true when dlytype is 0; only other bills reach this refresh, which
            // clears the fields when no freight account is set and throws through LoadAType when
            // the account is missing or deleted.
            if (!CheckLocalBill(dbHelper, vchcode))
            {
                ulong atypeid = AppUtils.FetchValue<ulong>(obj, "freightatypeid");
                if (atypeid == 0)
                {
                    obj["freightafullname"] = string.Empty;
                    obj["freightatypetypeid"] = null;
                }
                else
                {
                    IHashObject row = LoadAType(dbHelper, atypeid);
                    obj["freightafullname"] = row["fullname"];
                    obj["freightatypetypeid"] = row["typeid"];
                }
            }

            return obj;
        }

        /// <summary>
        /// Returns id, typeId and fullname of an undeleted account in the current profile, raising
        /// an error that names the id when none matches.
        /// </summary>
        private static IHashObject LoadAType(DbHelper dbHelper, ulong atypeid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@atypeid", atypeid);
            IHashObject row = dbHelper.SelectSingleRow("select id, typeId, fullname from atype where profileid = @profileid and id=@atypeid and deleted=0");
            AppUtils.CheckError(row == null, string.Format("会计科目【id:{0}】不存在或已被删除！", atypeid));
            return row;
        }

        /// <summary>
        /// Commission bill: draft lines come from bakdly, posted lines from dlyother through
        /// LoadDlyCommisstionOther, which leaves out rows whose ktypeid is 3. No account fields are
        /// attached.
        /// </summary>
        public static IHashObject LoadCommissionBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
            }
            else
            {
                obj["details"] = LoadDlyCommisstionOther(dbHelper, vchcode);
            }

            return obj;
        }

        /// <summary>
        /// Commission price change bill: draft lines from bakdly, posted lines limited to ktypeid 3
        /// through LoadDlyCommisstionPriceOther, which, unlike the other dlyother loaders, keeps
        /// stored signs.
        /// </summary>
        public static IHashObject LoadCommissionChangePriceBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
            }
            else
            {
                obj["details"] = LoadDlyCommisstionPriceOther(dbHelper, vchcode);
            }

            return obj;
        }

        /// <summary>
        /// Commission settlement bill: lines from bakdly or dlybuy and one main account flattened
        /// by BuildDlyaMoney with its total made positive; no preference or freight fields are set.
        /// </summary>
        public static IHashObject LoadCommissionBalanceBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            IHashObject atype = null;
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
                atype = LoadBakDlyMoney(dbHelper, vchcode, (int)BakDlyaUsedType.Total);
            }
            else
            {
                obj["details"] = LoadDlybuy(dbHelper, vchcode);
                atype = LoadDlyaMoney(dbHelper, vchcode, 0);
            }
            BuildDlyaMoney(obj, atype);

            return obj;
        }

        /// <summary>
        /// Consignment bill: draft lines from bakdly, posted lines from dlyother without rows whose
        /// ktypeid is 2, with price and total also exposed as dpprice and dptotal.
        /// </summary>
        public static IHashObject LoadConsignBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
            }
            else
            {
                obj["details"] = LoadDlyConsignOther(dbHelper, vchcode);
            }

            return obj;
        }

        /// <summary>
        /// 寄售结算单
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="vchcode"></param>
        /// <returns></returns>
        public static IHashObject LoadConsignBalanceBill(DbHelper dbHelper, ulong vchcode)
        {
            // Consignment settlement: lines from bakdly or dlysale and the main account from
            // bakdly or from dlya usedtype 0, its total made positive by BuildDlyaMoney.
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            IHashObject atype = null;
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
                atype = LoadBakDlyMoney(dbHelper, vchcode, (int)BakDlyaUsedType.Total);
            }

            else
            {
                obj["details"] = LoadDlysale(dbHelper, vchcode);
                atype = LoadDlyaMoney(dbHelper, vchcode, 0);
            }
            BuildDlyaMoney(obj, atype);

            return obj;
        }

        /// <summary>
        /// Consignment price change: posted lines are only those with ktypeid 2, loaded with their
        /// stored signs.
        /// </summary>
        public static IHashObject LoadConsignChangePriceBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
            }
            else
            {
                obj["details"] = LoadDlyConsignPriceOther(dbHelper, vchcode);
            }

            return obj;
        }

        /// <summary>
        /// Purchase counterpart of LoadSaleBill: the same draft and posted money lookups with
        /// dlybuy lines, but no second read of the freight account from atype.
        /// </summary>
        public static IHashObject LoadStockBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");
            bool isDraft = (bool)obj["draft"];
            IHashObject atype = null;
            IHashObject atypeFreight = null;
            IHashObject preference = null;
            if (isDraft)
            {
                obj["details"] = LoadBakdly(dbHelper, vchcode);
                atype = LoadBakDlyMoney(dbHelper, vchcode, (int)BakDlyaUsedType.Total);
                preference = LoadBakdlyPreference(dbHelper, vchcode, (int)BizBillType.FirstAccount);
                atypeFreight = LoadBakDlyMoney(dbHelper, vchcode, (int)BizBillType.FreightAccount);
            }
            else
            {
                obj["details"] = LoadDlybuy(dbHelper, vchcode);
                atype = LoadDlyaMoney(dbHelper, vchcode, 0);
                atypeFreight = LoadDlyaMoney(dbHelper, vchcode, 1);
                preference = LoadDlyaPreference(dbHelper, vchcode);
            }



            BuildFreightDlyaMoney(obj, atypeFreight);
            BuildDlyaMoney(obj, atype);
            BuildDlyaPreference(obj, preference);
            return obj;
        }

        /// <summary>
        /// Stock change bill with separate out and in lines, usedtype 0 and 1 in both bakdly and
        /// dlybuy. Draft money rows use usedtype 2 for the account and 3 for the preference. For a
        /// posted bill that is not red-word the account total is negated, and BuildDlyaMoney is
        /// told not to take its absolute value, so the sign survives: a stored 50 shows as -50,
        /// while on a red-word bill it stays 50.
        /// </summary>
        public static IHashObject LoadStockChangeBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            IHashObject atype = null;
            IHashObject preference = null;
            bool IsRedword = AppUtils.FetchValue<bool>(obj, "redword");
            if (isDraft)
            {
                obj["outDetails"] = LoadBakdly(dbHelper, vchcode, 0);
                obj["inDetails"] = LoadBakdly(dbHelper, vchcode, 1);
                atype = LoadBakDlyMoney(dbHelper, vchcode, 2);
                preference = LoadBakdlyPreference(dbHelper, vchcode, 3);
            }
            else
            {
                obj["outDetails"] = LoadDlybuy(dbHelper, vchcode, 0);
                obj["inDetails"] = LoadDlybuy(dbHelper, vchcode, 1);
                atype = LoadDlyaMoney(dbHelper, vchcode, 0);
                if (atype != null && !IsRedword)
                    atype["total"] = -AppUtils.FetchValue<decimal>(atype, "total");
                preference = LoadDlyaPreference(dbHelper, vchcode);
            }

            BuildDlyaMoney(obj, atype, false);
            BuildDlyaPreference(obj, preference);
            return obj;
        }

        /// <summary>
        /// Sale change bill laid out like LoadStockChangeBill with dlysale lines, except that the
        /// posted account total is negated only on red-word bills: a stored 50 stays 50 on a normal
        /// bill and becomes -50 on a red-word one.
        /// </summary>
        public static IHashObject LoadSaleChangeBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            bool isDraft = (bool)obj["draft"];
            IHashObject atype = null;
            IHashObject preference = null;
            bool IsRedword = AppUtils.FetchValue<bool>(obj, "redword");
            if (isDraft)
            {
                obj["outDetails"] = LoadBakdly(dbHelper, vchcode, 0);
                obj["inDetails"] = LoadBakdly(dbHelper, vchcode, 1);
                atype = LoadBakDlyMoney(dbHelper, vchcode, 2);
                preference = LoadBakdlyPreference(dbHelper, vchcode, 3);
            }
            else
            {
                obj["outDetails"] = LoadDlysale(dbHelper, vchcode, 0);
                obj["inDetails"] = LoadDlysale(dbHelper, vchcode, 1);
                atype = LoadDlyaMoney(dbHelper, vchcode, 0);
                if (atype != null && IsRedword)
                    atype["total"] = -AppUtils.FetchValue<decimal>(atype, "total");
                preference = LoadDlyaPreference(dbHelper, vchcode);
            }

            BuildDlyaMoney(obj, atype, false);
            BuildDlyaPreference(obj, preference);
            return obj;
        }

        /// <summary>
        /// Chooses the bill loader by detail table name; only the eight names listed are
        /// recognized, and any other name returns null.
        /// </summary>
        public static IHashObject Load(DbHelper dbHelper, ulong vchcode, string dlyName)
        {
            if (dlyName == "dlysale") return LoadSaleBill(dbHelper, vchcode);
            else if (dlyName == "dlyother") return LoadOther(dbHelper, vchcode);
            else if (dlyName == "dlybuy") return LoadStockBill(dbHelper, vchcode);
            else if (dlyName == "dlybuy_outin") return LoadStockChangeBill(dbHelper, vchcode);
            else if (dlyName == "dlysale_outin") return LoadSaleChangeBill(dbHelper, vchcode);
            else if (dlyName == "dlyother_outin") return LoadStockOutInBill(dbHelper, vchcode);
            else if (dlyName == "dlyother_commission") return LoadCommissionBill(dbHelper, vchcode);
            else if (dlyName == "dlyother_consign") return LoadConsignBill(dbHelper, vchcode);
            return null;
        }

        /// <summary>
        /// Other in/out bill. Posted lines are split by sign, rows with negative qty going to
        /// outDetails and the rest to inDetails; draft lines are split by usedtype 0 and 1. details
        /// refers to the same list object as inDetails, so a change through one is seen through the
        /// other.
        /// </summary>
        public static IHashObject LoadStockOutInBill(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            if (!(bool)obj["draft"])
            {
                IHashObjectList outDetails = LoadDlyotherOut(dbHelper, vchcode);
                obj["outDetails"] = outDetails;
                IHashObjectList inDetails = LoadDlyotherIn(dbHelper, vchcode);
                obj["inDetails"] = inDetails;
                obj["details"] = inDetails;
            }
            else
            {
                IHashObjectList outDetails = LoadBakdlyOut(dbHelper, vchcode);
                obj["outDetails"] = outDetails;
                IHashObjectList inDetails = LoadBakdlyIn(dbHelper, vchcode);
                obj["inDetails"] = inDetails;
                obj["details"] = inDetails;
            }

            return obj;
        }

        /// <summary>
        /// 单据：其他业务单
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="vchcode"></param>
        /// <returns></returns>
        public static IHashObject LoadOther(DbHelper dbHelper, ulong vchcode)
        {
            // Other business bill: lines from bakdly when draft, otherwise from dlyother with
            // absolute amounts; no account fields are attached.
            IHashObject obj = LoadDlyndx(dbHelper, vchcode);
            if (obj == null) throw new Exception("该单据已经被删除，操作失败！");

            if ((bool)obj["draft"])
                obj["details"] = LoadBakdly(dbHelper, vchcode);
            else
                obj["details"] = LoadDlyother(dbHelper, vchcode);

            return obj;
        }

        public static IHashObjectList LoadDlybuy(DbHelper dbHelper, ulong vchcode)
        {
            return LoadDlybuy(dbHelper, vchcode, 0);
        }

        /// <summary>
        /// Loads posted purchase lines of one usedtype with product names, units and property
        /// names. dlybuy_detail is inner-joined, so a line without property rows is left out, and a
        /// line with several property rows is returned once per property row, each carrying its own
        /// d_qty and d_assqty. AbsGoodsDlys then makes amounts positive and rescales tax, and
        /// FillPTypeUnitInfo fills in non-base units.
        /// </summary>
        public static IHashObjectList LoadDlybuy(DbHelper dbHelper, ulong vchcode, int usedtype)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@usedtype", usedtype);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1 as ptypeunit, p.usercode as ptypecode, 
                           p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty
                      from dlybuy d
                      join dlybuy_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id 
                      where vchcode=@vchcode and d.profileid=@profileid and usedtype=@usedtype");
            AbsGoodsDlys(list);
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Fills only the unit name, into ptypeunit, and leaves the rate unset.
        /// </summary>
        public static void FillPTypeUnitInfo(DbHelper dbHelper, IHashObjectList details)
        {
            FillPTypeUnitInfo(dbHelper, details, "ptypeunit", null);
        }

        /// <summary>
        /// For each row whose unit code is 2 or 3, replaces the unit name, and optionally the rate,
        /// with the values from unitprice; code 1 keeps the base unit already on the row. Codes
        /// outside 1 to 3 or a missing unitprice row raise an error, and one query runs per
        /// non-base row. An empty field name skips that value.
        /// </summary>
        public static void FillPTypeUnitInfo(DbHelper dbHelper, IHashObjectList details, string fieldUnitName, string fieldUnitRate)
        {
            int ucode;
            foreach (IHashObject obj in details)
            {
                ucode = AppUtils.FetchValue<int>(obj, "unit");
                AppUtils.CheckError(ucode < 1 || ucode > 3, "错误的商品单位数据，商品可能已经被删除！");
                if (ucode == 1) continue;

                dbHelper.AddParameter("@ptypeid", obj["ptypeid"]);
                dbHelper.AddParameter("@ucode", ucode);
                IHashObject rowUnit = dbHelper.SelectFirstRow("select uname,urate from unitprice where ptypeid=@ptypeid and ucode=@ucode");
                AppUtils.CheckError(rowUnit == null, "错误的商品单位数据！");
                if (!string.IsNullOrEmpty(fieldUnitName)) obj[fieldUnitName] = rowUnit["uname"];
                if (!string.IsNullOrEmpty(fieldUnitRate)) obj[fieldUnitRate] = rowUnit["urate"];
            }
        }

        /// <summary>
        /// The same unit filling for any IList whose items are IHashObject, such as lists built in
        /// memory rather than returned by Select.
        /// </summary>
        public static void FillPTypeUnitInfo(DbHelper dbHelper, IList details, string fieldUnitName, string fieldUnitRate)
        {
            int ucode;
            foreach (IHashObject obj in details)
            {
                ucode = AppUtils.FetchValue<int>(obj, "unit");
                AppUtils.CheckError(ucode < 1 || ucode > 3, "错误的商品单位数据，商品可能已经被删除！");
                if (ucode == 1) continue;

                dbHelper.AddParameter("@ptypeid", obj["ptypeid"]);
                dbHelper.AddParameter("@ucode", ucode);
                IHashObject rowUnit = dbHelper.SelectFirstRow("select uname,urate from unitprice where ptypeid=@ptypeid and ucode=@ucode");
                AppUtils.CheckError(rowUnit == null, "错误的商品单位数据！");
                if (!string.IsNullOrEmpty(fieldUnitName)) obj[fieldUnitName] = rowUnit["uname"];
                if (!string.IsNullOrEmpty(fieldUnitRate)) obj[fieldUnitRate] = rowUnit["urate"];
            }
        }


        /// <summary>
        /// Updates the VIP card statistics for a bill that names a card; bills without one are
        /// ignored. The detail totals and the discount amount, summed dptotal minus summed tptotal,
        /// go to VIPManageHelper together with the bill's vipdiscount, vchtype and redword.
        /// Example: dptotal 120 and tptotal 100 give a discount of 20, or -20 on a red-word sale.
        /// </summary>
        public static void ModifyVIPCardInfo(DbHelper dbHelper, IHashObject bill, bool redword)
        {
            ulong vipcardid = AppUtils.FetchValue<ulong>(bill, "vipcardid");
            if (vipcardid != 0)
            {
                int vchtype = AppUtils.FetchValue<int>(bill, "vchtype");
                int redFactor = 1;
                // Only a red-word sale bill flips the signs; for other types the redword flag is
                // passed on but the totals keep their sign.
                if (vchtype == MTVchType.SaleBill && redword)
                    redFactor = -1;

                decimal total_ = GetBillDetailsSum(bill, "total") * redFactor;
                decimal discountTotal = GetBillDetailsSum(bill, "dptotal") * redFactor - GetBillDetailsSum(bill, "tptotal") * redFactor;
                if (vchtype == (int)VchType.None)
                    throw new Exception("修改会员卡信息时，缺少vchtype!");

                HashObject param = new HashObject();
                param["vipcardid"] = vipcardid;
                param["total"] = total_;
                param["discounttotal"] = discountTotal;
                param["discount"] = bill["vipdiscount"];
                param["vchtype"] = vchtype;
                param["redword"] = redword;
                VIPManageHelper vipHelper = new VIPManageHelper(dbHelper);
                vipHelper.ModifyVIPCardSaleInfo(param);
            }
        }

        public static IHashObjectList LoadDlya(DbHelper dbHelper, ulong vchcode)
        {
            // usedtype -1 means no usedtype filter, so every dlya row of the bill is returned.
            return LoadDlya(dbHelper, vchcode, -1);
        }

        public static IHashObjectList LoadDlya(DbHelper dbHelper, ulong vchcode, int usedtype)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            string sql = " select d.*, a.usercode,a.fullname,a.name,a.typeid as atypetypeid ";
            sql += " from dlya d left join atype a on d.atypeid=a.id ";
            sql += " where d.vchcode=@vchcode ";
            if (usedtype != -1)
                sql +=" and usedtype =" + usedtype.ToString();

            IHashObjectList list = dbHelper.Select(sql);
            return list;
        }

        /// <summary>
        /// 获取科目详情
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="vchcode"></param>
        /// <returns></returns>
        public static string LoadDlyaString(DbHelper dbHelper, ulong vchcode)
        {
            // Builds a readable summary of a bill's account movements. Rows are summed per account
            // fullname, so two rows of 30 and -10 on the same account show as one line of 20. A
            // bill without dlya rows returns a fixed message instead.
            IHashObjectList list = LoadDlya(dbHelper, vchcode);
            if (list.Count == 0)
                return "本张单据没有产生会计科目变化！";

            Dictionary<string, decimal> dic = new Dictionary<string, decimal>();
            decimal total_;
            string name;
            foreach (IHashObject row in list)
            {
                total_ = (decimal)row["total"];
                name = (string)row["fullname"];
                if (dic.ContainsKey(name))
                    dic[name] = dic[name] + total_;
                else dic[name] = total_;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("科目详情：\r\n");
            string num;
            foreach (KeyValuePair<string, decimal> kv in dic)
            {
                num = AppUtils.DecimalToStr(kv.Value);
                // The header text is already in the builder, so this check always passes and each
                // account starts on its own line.
                if (sb.Length > 0)
                    sb.Append("\r\n");
                sb.Append(kv.Key);
                sb.Append("：");
                sb.Append(num);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first dlya row of the bill with the given usedtype whose account typeid
        /// starts with one of the two fixed prefixes, with its name and typeid; null when none
        /// matches. The sale and purchase loaders pass 0 for the main account and 1 for freight.
        /// </summary>
        public static IHashObject LoadDlyaMoney(DbHelper dbHelper, ulong vchcode, int usedtype)
        {
            IHashObject d = new HashObject();
            if (usedtype == 0)
            {
                dbHelper.AddParameter("@vchcode", vchcode);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@usedtype", usedtype);
                d = dbHelper.SelectFirstRow(@" select d.atypeid, d.total, a.fullname, a.typeid as atypetypeid  from dlya d left join atype a on d.atypeid=a.id 
                    where d.usedtype = @usedtype and 
                     d.profileid=@profileid and d.vchcode=@vchcode and (a.typeId like '0000100003%' or a.typeId like '0000100004%') ");
            }
            else
            {
                dbHelper.AddParameter("@vchcode", vchcode);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@usedtype", usedtype);
                d = dbHelper.SelectFirstRow(@" select d.atypeid, d.total, a.fullname, a.typeid as atypetypeid   from dlya d left join atype a on d.atypeid=a.id 
                        where d.usedtype = @usedtype and d.profileid=@profileid and d.vchcode=@vchcode and (a.typeId like '0000100003%' or a.typeId like '0000100004%') ");

            }

            return d;
        }

        /// <summary>
        /// Finds the bill's dlya row on the preference account, the same fixed typeid that
        /// GetPreferenceATypeId resolves, regardless of usedtype; null when there is none.
        /// </summary>
        public static IHashObject LoadDlyaPreference(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject d = dbHelper.SelectFirstRow(@" select d.atypeid, d.total, a.fullname, a.typeid as atypetypeid  from dlya d left join atype a on d.atypeid=a.id 
                    where d.profileid=@profileid and d.vchcode=@vchcode and (a.typeId='000040000300003') ");

            return d;
        }

        /// <summary>
        /// Returns an undeleted leaf row (sonnum 0) of the named base table by id; tableName is
        /// placed into the SQL text, so it has to be an actual table name.
        /// </summary>
        public static IHashObject LoadBaseInfo(DbHelper dbHelper, string tableName, ulong id)
        {
            dbHelper.AddParameter("@id", id);
            string sql = "select * from {0} where id=@id and deleted=0 and sonnum=0 ";
            sql = string.Format(sql, tableName);

            return dbHelper.SelectSingleRow(sql);
        }

        public static IHashObject LoadGoodsStocks(DbHelper dbHelper, ulong ptypeid, ulong ktypeid)
        {
            return LoadGoodsStocks(dbHelper, ptypeid, ktypeid, false);
        }

        /// <summary>
        /// Reads qty, price and total of one product in one stock for the current profile. With
        /// forUpdate the row is locked with for update until the caller's transaction ends, so a
        /// cost update can read and then write it without another session changing it in between.
        /// </summary>
        public static IHashObject LoadGoodsStocks(DbHelper dbHelper, ulong ptypeid, ulong ktypeid, bool forUpdate)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@ktypeid", ktypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string sql = " select qty, price, total from goodsstocks where profileid=@profileid and ptypeid=@ptypeid and ktypeid=@ktypeid limit 1 ";
            if (forUpdate)
                sql += " for update ";

            return dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// The same read for one property combination in goodsstocks_detail, returning only qty;
        /// all three property ids have to match exactly.
        /// </summary>
        public static IHashObject LoadGoodsStocksDetail(DbHelper dbHelper, ulong ptypeid, ulong ktypeid, ulong prop1, ulong prop2, ulong prop3, bool forUpdate)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@ktypeid", ktypeid);

            dbHelper.AddParameter("@prop1", prop1);
            dbHelper.AddParameter("@prop2", prop2);
            dbHelper.AddParameter("@prop3", prop3);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string sql = string.Empty;
            sql = @" select qty from goodsstocks_detail where profileid=@profileid and 
                            ptypeid=@ptypeid and ktypeid=@ktypeid and prop1=@prop1 and 
                            prop2=@prop2 and prop3=@prop3 limit 1 ";
            if (forUpdate)
                sql += " for update ";

            return dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// 寄售商品成本价与商品成本金额
        /// </summary>
        /// <param name="dbHelper">DbHelper对象</param>
        /// <param name="ptypeid">商品Id</param>
        /// <param name="btypeid">往来单位Id</param>
        /// <param name="_qty">数量</param>
        /// <returns></returns>
        public static IHashObject LoadCommissionCostPrice(DbHelper dbHelper, ulong ptypeid, ulong btypeid, decimal _qty)
        {
            // Cost of taking _qty units from a btype's commission stock. The average price is
            // total / qty of the locked commission row; the units that stay are valued at that
            // price and the rest of the total goes to the units taken, so rounding leftovers land
            // on this issue. Example: qty 10, total 100 and _qty 4 give price 10, costtotal 100 -
            // 6 * 10 = 40 and costprice 40 / 4 = 10; taking all 10 returns exactly 100. Without a
            // row both results are 0, and a _qty of 0 makes the division throw.
            decimal costTotal = 0; //成本金额
            decimal costPrice = 0;  //成本价
            decimal total = 0;
            decimal qty = 0;
            decimal qty1 = 0;

            IHashObject stock = LoadCommissionGoodsStocks(dbHelper, ptypeid, btypeid, true);
            qty1 = _qty;
            if (stock != null)
            {
                qty = Convert.ToDecimal(stock["qty"]);
                total = Convert.ToDecimal(stock["total"]);
            }

            if (qty != 0) costPrice = AppUtils.Round(total / qty);

            costTotal = AppUtils.Round(total - (qty - qty1) * costPrice, 2);
            costPrice = costTotal / qty1;
            costPrice = AppUtils.Round(costPrice); //根据系统参数【商品单价保留小数位数】保留成本价
            IHashObject result = new HashObject();
            result["costprice"] = costPrice;
            result["costtotal"] = costTotal;
            return result;
        }

        /// <summary>
        /// Reads the type 1 commission row of a product for a btype, exposing costtotal as total,
        /// optionally locked with for update.
        /// </summary>
        private static IHashObject LoadCommissionGoodsStocks(DbHelper dbHelper, ulong ptypeid, ulong btypeid, bool forUpdate)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@btypeid", btypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string sql = " select qty, costtotal total from commission where profileid=@profileid and ptypeid=@ptypeid and btypeid=@btypeid and type=1 limit 1 ";
            if (forUpdate)
                sql += " for update ";

            return dbHelper.SelectFirstRow(sql);
        }


        /// <summary>
        /// Writes the bill's preference amount as a draft account row on the preference account
        /// with the given usedtype, negated when reverse is set; a zero preference writes nothing.
        /// LoadBakdlyPreference reads it back by the same usedtype.
        /// </summary>
        public static void WriteBakdlyPreference(DbHelper dbHelper, IHashObject bill, bool reverse, int usedtype)
        {
            decimal preference = AppUtils.FetchValue<decimal>(bill, "preference");
            if (preference != 0)
            {
                //红冲
                if (reverse) preference = preference * -1;
                HashObject obj = new HashObject();
                obj["atypeid"] = GetPreferenceATypeId(dbHelper);
                obj["total"] = preference;
                obj["usedtype"] = usedtype;
                FillDetailInfo(bill, obj);
                WriteBakdlya(dbHelper, obj);
            }
        }

        /// <summary>
        /// When freightatypetotal is non-zero, writes the freight account and amount as a draft
        /// account row with the given usedtype; LoadBakDlyMoney finds it again by that usedtype.
        /// </summary>
        public static void WriteBakdlyFreight(DbHelper dbHelper, IHashObject bill, int usedtype)
        {
            decimal freightatypetotal = AppUtils.FetchValue<decimal>(bill, "freightatypetotal");
            if (freightatypetotal != 0)
            {
                HashObject obj = new HashObject();
                obj["atypeid"] = bill["freightatypeid"];
                obj["total"] = freightatypetotal;
                obj["usedtype"] = usedtype;
                FillDetailInfo(bill, obj);
                WriteBakdlya(dbHelper, obj);
            }
        }

        /// <summary>
        /// Writes one settlement row into tableName per non-zero line in bill["gatheringdlys"],
        /// signed + for receipts and - for payments, and moves the balances of the bills being
        /// settled. On gatheringdly, a line with billvchcode "0" goes to the btype's jtotal00, a
        /// Normal line lowers the settled bill's jremain, and a Freight line on a payment lowers
        /// its freightfee_remain. Example: paying 200 on a Normal line lowers that bill's jremain
        /// by 200 and inserts a row of -200.
        /// </summary>
        public static void WriteGatheringDly_MonyeBill(DbHelper dbHelper, IHashObject bill, string tableName, bool gathering)
        {
            decimal reverse = gathering ? 1 : -1;
            foreach (IDictionary<string, object> obj in (IList)bill["gatheringdlys"])
            {
                decimal total_ = AppUtils.FetchValue<decimal>(obj, "total");
                if (total_ == 0) continue;
                //应付款、应收款
                IHashObject row = new HashObject();
                decimal payTotal = 0;
                // Only payments written to gatheringdly copy paymenttype onto the row; a Freight
                // payment then lowers the source bill's freightfee_remain, checked against the
                // remain the caller loaded.
                if (!gathering && tableName.Trim().ToLower() == "gatheringdly")
                {
                    row["paymenttype"] = obj["paymenttype"];
                    if (Convert.ToInt32(row["paymenttype"]) == (int)GatheringPayType.Freight)
                    {
                        payTotal = -total_;
                        SynchronismDlyndxRemin(dbHelper, payTotal, Convert.ToDecimal(obj["remain"]), DbHelper.ParseCuid(obj["billvchcode"]), "freightfee_remain");
                    }
                }
                // The table name is trimmed and lower-cased before comparing, so " GatheringDly "
                // also takes these branches.
                if (tableName.Trim().ToLower() == "gatheringdly")
                {
                    // billvchcode is compared as trimmed text, so the key has to hold a value; "0"
                    // marks a line without a source bill, whose amount is added to jtotal00
                    // without the payment sign.
                    if (obj["billvchcode"].ToString().Trim() == "0")
                    {
                        WriteBtypeJtotal00(dbHelper, bill["btypeid"].ToString(), total_);
                    }
                    else if (Convert.ToInt32(obj["paymenttype"]) == (int)GatheringPayType.Normal)
                    {
                        payTotal = -total_;
                        SynchronismDlyndxRemin(dbHelper, payTotal, Convert.ToDecimal(obj["remain"]), DbHelper.ParseCuid(obj["billvchcode"]), "jremain");
                    }
                }
                row["profileid"] = AppUtils.GetProfileId();
                row["vchcode"] = obj["billvchcode"];
                row["gatheringvchcode"] = bill["vchcode"];
                // type is 1 for receipts and 2 for payments, and the row total carries the
                // matching sign: a payment of 200 is stored as -200.
                row["type"] = gathering ? 1 : 2;
                row["total"] = total_ * reverse;
                row["btypeid"] = bill["btypeid"];
                row["id"] = DbHelper.NewCuid();
                row["date"] = bill["date"];
                dbHelper.Insert(tableName, row);
            }
        }


        // 更新 剩余未收(款) 应收款
        public static void SynchronismDlyndxRemin(DbHelper dbHelper, decimal payTotal, decimal remain, ulong billvchcode, string remain_field)
        {
            // Applies a settlement to one bill header. The row is locked with for update; when the
            // caller passed a non-zero remain, the stored value of remain_field must equal it or
            // the call throws with the bill number, which stops settlements based on stale
            // figures. Example: stored jremain 500, remain 500 and payTotal -200 leave 300.
            // remain_field is put into the SQL text, and the callers here pass jremain or
            // freightfee_remain.
            dbHelper.AddParameter("@vchcode", billvchcode);
            IHashObject row = dbHelper.SelectSingleRow("select freightfee_remain,jTotal,jRemain,number from dlyndx where vchcode = @vchcode for update");
            if (remain != 0 && Convert.ToDecimal(row[remain_field]) != remain)
                throw new Exception(string.Format("单据【{0}】结算余额不准确！请重新查询加载！", row["number"]));

            dbHelper.AddParameter("@vchcode", billvchcode);
            dbHelper.AddParameter("@total", payTotal);
            dbHelper.ExecuteNonQuerySQL(string.Format("update dlyndx set {0} = {0} + @total where vchcode = @vchcode", remain_field));
        }

        /// <summary>
        /// Records the payment part of a business bill as one gatheringdly row whose vchcode and
        /// gatheringvchcode are both the bill itself. The amount is read from atypetotalField and
        /// negated when reverseTotal is set; a zero amount writes nothing.
        /// </summary>
        public static void WriteGatheringDly_BizBill(DbHelper dbHelper, IHashObject bill, int type, bool reverseTotal, string atypetotalField)
        {
            decimal total_ = Convert.ToDecimal(bill[atypetotalField]);
            if (total_ == 0) return;
            //应付款、应收款
            IHashObject row = new HashObject();
            row["profileid"] = AppUtils.GetProfileId();
            row["vchcode"] = bill["vchcode"];
            row["gatheringvchcode"] = bill["vchcode"];
            row["type"] = type;
            row["total"] = total_ * (reverseTotal ? -1 : 1);
            row["btypeid"] = bill["btypeid"];
            row["id"] = DbHelper.NewCuid();
            row["date"] = bill["date"];
            dbHelper.Insert("gatheringdly", row);
        }

        public static void WriteGatheringDly_BizBill(DbHelper dbHelper, IHashObject bill, int type, bool reverseTotal)
        {
            WriteGatheringDly_BizBill(dbHelper, bill, type,reverseTotal, "atypetotal");
        }

        /// <summary>
        /// Records the freight paid on a business bill as a type 2 row with a negated amount
        /// against freightbtypeid; its paymenttype Freight is the same value
        /// WriteGatheringDly_MonyeBill checks before lowering freightfee_remain.
        /// </summary>
        public static void WriteFreightGatheringDly_BizBill(DbHelper dbHelper, IHashObject bill)
        {
            decimal total_ = Convert.ToDecimal(bill["freightatypetotal"]);
            if (total_ == 0) return;
            //应付款
            IHashObject row = new HashObject();
            row["profileid"] = AppUtils.GetProfileId();
            row["vchcode"] = bill["vchcode"];
            row["gatheringvchcode"] = bill["vchcode"];
            row["type"] = 2;
            row["total"] = -total_;
            row["btypeid"] = bill["freightbtypeid"];
            row["id"] = DbHelper.NewCuid();
            row["date"] = bill["date"];
            row["paymenttype"] = (int)GatheringPayType.Freight;
            dbHelper.Insert("gatheringdly", row);
        }

        /// <summary>
        /// Returns the id of the preference account, looked up by its fixed typeid once per session
        /// and then served from AppUtils.CurrentSession. Whatever ParseCuid makes of the scalar is
        /// cached, so later calls in the same session do not query again.
        /// </summary>
        public static ulong GetPreferenceATypeId(DbHelper dbHelper)
        {
            string key = "preference_atypeid";
            if (AppUtils.CurrentSession[key] == null)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                object r = dbHelper.ExecuteScalerSQL("select id from atype where profileid=@profileid and typeid='000040000300003' ");
                AppUtils.CurrentSession[key] = DbHelper.ParseCuid(r);
            }

            return (ulong)(AppUtils.CurrentSession[key]);
        }

        /// <summary>
        /// 单据单据明细里 有没折扣
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        public static bool BillHaveDiscount(IHashObject bill)
        {
            // True when any detail carries a discount other than 1; a bill without details, or
            // with an empty list, reports false. discount values are cast directly, so they must
            // be decimals.
            if (!bill.ContainsKey("details")) return false;
            IList list = (IList)bill["details"];
            if (list.Count == 0) return false;

            foreach (IHashObject obj in list)
            {
                if (obj.ContainsKey("discount") && ((decimal)obj["discount"]) != 1) return true;
            }

            return false;
        }
        /// <summary>
        /// 单据是否要显示 含税单价
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        public static bool BillHaveTax(IHashObject bill)
        {
            // True when any detail has a tax above 0; rows loaded from posted tables carry tax as
            // a percentage after AbsGoodsDlys.
            if (!bill.ContainsKey("details")) return false;
            IList list = (IList)bill["details"];
            if (list.Count == 0) return false;

            foreach (IHashObject obj in list)
            {
                if (obj.ContainsKey("tax") && ((decimal)obj["tax"]) > 0) return true;
            }

            return false;
        }
        /// <summary>
        /// 普通销售单(dlysale)时，自定义单据时需要根据明细是否包含含税单价来确定
        /// 如果单据上有含税单价，则要显示
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="taxEnabled">是否启用含税</param>
        /// <returns></returns>
        public static bool GetBillTaxVisible(IHashObject bill, bool taxEnabled)
        {
            // The tax column shows for billtype 0 when tax is enabled, always for billtype 2, and
            // otherwise only when some detail has tax: billtype 1 with tax enabled and no taxed
            // rows gives false.
            int type_ = AppUtils.FetchValue<int>(bill, "billtype");
            return (type_ == 0 && taxEnabled) || type_ == 2 || BillHaveTax(bill);
        }

        /// <summary>
        /// 普通销售单(dlysale)时，自定义单据时需要根据明细是否包含折扣来确定
        /// 如果单据上有折扣，则要显示
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="discountEnabled">是否启用开单折扣</param>
        /// <returns></returns>
        public static bool GetBillDiscountVisible(IHashObject bill, bool discountEnabled)
        {
            // && binds before ||, so this is (billtype 0 and discounts enabled) or any detail with
            // a discount.
            int type_ = AppUtils.FetchValue<int>(bill, "billtype");
            return type_ == 0 && discountEnabled || BillHaveDiscount(bill);
        }

        /// <summary>
        /// 单据明细列求和
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static decimal GetBillDetailsSum(IHashObject bill, string fieldName)
        {
            return GetBillDetailsSum(bill, "details", fieldName);
        }

        /// <summary>
        /// 单据明细列求和
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="detailsName"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static decimal GetBillDetailsSum(IHashObject bill, string detailsName, string fieldName)
        {
            // Adds each row's value as read by FetchValue; an empty list gives 0, and the details
            // key must hold an IList.
            decimal sum = 0;
            foreach (IHashObject obj in (IList)bill[detailsName])
            {
                sum += AppUtils.FetchValue<decimal>(obj, fieldName);
            }

            return sum;
        }


        /// <summary>
        /// Returns the single leaf stock the user is allowed when exactly one exists, otherwise
        /// null. LIMIT 2 is enough to tell one from several without reading them all; the allowed
        /// ids from BaseInfoLimitPower are placed into the IN list as text.
        /// </summary>
        public static IHashObject GetDefaultKType(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string ids = new BaseInfoLimitPower().GetAllowIds(BaseInfoType.Stock);
            IHashObjectList objs = dbHelper.Select("select id,fullname from stock \r\n                where profileid=@profileid and sonnum=0 and deleted=0 and typeid<>'00000' and leveal>0 \r\n                and id in(" + ids + ") order by rowIndex LIMIT 2");//利用他的返回个数来
            if (objs.Count != 1)
            {
                return null;
            }

            return objs[0];
        }

        /// <summary>
        /// These wrappers choose the column WritePriceTrack updates; saleprice and salediscount are
        /// dated in saledate, costprice and buydiscount in buydate.
        /// </summary>
        public static void WriteSalePriceTrack(DbHelper dbHelper, ulong ptypeid, ulong btypeid, decimal salePrice, int ucode)
        {
            WritePriceTrack(dbHelper, ptypeid, btypeid, salePrice, "saleprice", ucode);
        }

        public static void WriteSaleDiscountTrack(DbHelper dbHelper, ulong ptypeid, ulong btypeid, decimal saleDiscount, int ucode)
        {
            WritePriceTrack(dbHelper, ptypeid, btypeid, saleDiscount, "salediscount", ucode);
        }

        public static void WriteBuyPriceTrack(DbHelper dbHelper, ulong ptypeid, ulong btypeid, decimal costPrice, int ucode)
        {
            WritePriceTrack(dbHelper, ptypeid, btypeid, costPrice, "costprice", ucode);
        }

        public static void WriteBuyDiscountTrack(DbHelper dbHelper, ulong ptypeid, ulong btypeid, decimal buyDiscount, int ucode)
        {
            WritePriceTrack(dbHelper, ptypeid, btypeid, buyDiscount, "buydiscount", ucode);
        }

        /// <summary>
        /// Stores the last sale price for one unit: the base unit (ucode 1) on ptype, other units
        /// on their unitprice row.
        /// </summary>
        public static void ModifyPrePrice(DbHelper dbHelper, ulong ptypeid, decimal salePrice, int ucode)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@preprice", salePrice);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ucode", ucode);
            if (ucode == 1)
            {
                dbHelper.ExecuteNonQuerySQL("update ptype set preprice = @preprice where id=@ptypeid and profileid=@profileid");
            }
            else
            {
                dbHelper.ExecuteNonQuerySQL("update unitprice set preprice = @preprice where ptypeid=@ptypeid and profileid=@profileid and ucode=@ucode");
            }
        }

        /// <summary>
        /// 调用Save过帐方法之前
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="vchcode"></param>
        public static void CheckStatusOnBillDraftSave(DbHelper dbHelper, ulong vchcode)
        {
            // Throws when a header with this vchcode exists and is already posted; a missing
            // header passes, as for a bill never saved.
            IHashObject old_draft = LoadDlyndx(dbHelper, vchcode);
            if (old_draft != null)
            {
                if (!(bool)old_draft["draft"])
                    throw new Exception("该单据草稿已经过账，不能重复操作！请在“经营历程”中查看。");
            }
        }
        /// <summary>
        /// 单据过账的时后
        /// 检查是否期初建账  检查单据是否开账  如果开账则不允许过账 
        /// </summary>
        /// <param name="dbHelper"></param>
        public static void CheckInioverOnBillSave(DbHelper dbHelper)
        {
            // Refuses to post until AppUtils.Iniover returns true.
            if (!AppUtils.Iniover(dbHelper))
            {
                throw new Exception("期初建账没有完成，请到期初建账..开账中进行“开账”处理，再过账！");
            }
        }
        /// <summary>
        /// The same posted-bill check as CheckStatusOnBillDraftSave, with the message for saving a
        /// posted bill back as a draft.
        /// </summary>
        public static void CheckStatusOnBillSaveDraft(DbHelper dbHelper, ulong vchcode)
        {
            IHashObject old_draft = LoadDlyndx(dbHelper, vchcode);
            if (old_draft != null)
            {
                if (!(bool)old_draft["draft"])
                    throw new Exception("该单据已经过账，不能再保存为草稿！");
            }
        }

        public static void AutoCreateSummary_PTypeBill(IHashObject bill, string template)
        {
            if (!bill.ContainsKey("summary") || string.IsNullOrEmpty((string)bill["summary"]))
            {
                string[] paramNames = TextUtils.FetchParamNames(template);
                string name, pfullname;
                foreach (string pname in paramNames)
                {
                    name = pname;
                    if (name == "@pfullname")
                    {
                        if (((IList)bill["details"]).Count > 0)
                        {
                            pfullname = (string)((IHashObject)((IList)bill["details"])[0])["pfullname"];
                            template = SetParamValue(template, name, pfullname);
                        }
                    }
                }

                template = SetParamValue(template, bill, true);
                bill["summary"] = template;
            }
        }

        public static void AutoCreateSummary_EShopPTypeBill(IHashObject localOrder, string template)
        {
            if (!localOrder.ContainsKey("summary") || string.IsNullOrEmpty((string)localOrder["summary"]))
            {
                string[] paramNames = TextUtils.FetchParamNames(template);
                string name, pfullname,lines;
                foreach (string pname in paramNames)
                {
                    name = pname;
                    if (name == "@eshoppfullname")
                    {
                        if (((IList)localOrder["details"]).Count > 0)
                        {
                            pfullname = (string)((IHashObject)((IList)localOrder["details"])[0])["eshoppfullname"];
                            template = SetParamValue(template, name, pfullname);
                        }
                    }

                    if (name == "@lines")
                    {
                        if (((IList)localOrder["details"]).Count > 0)
                        {
                            lines = ((IList)localOrder["details"]).Count.ToString();
                            template = SetParamValue(template, name, lines);
                        }
                    }
                }
                localOrder["summary"] = template;
            }
        }

        /// <summary>
        /// Flips the sign of a goods row in place. qty, total and costtotal are always written;
        /// dptotal, tptotal and taxtotal only when present. tax, price and assqty are left
        /// untouched.
        /// </summary>
        public static void NegGoodsDly(IDictionary<string, object> detail)
        {
            detail["qty"] = -AppUtils.FetchValue<decimal>(detail, "qty");
            detail["total"] = -AppUtils.FetchValue<decimal>(detail, "total");
            detail["costtotal"] = -AppUtils.FetchValue<decimal>(detail, "costtotal");
            if (detail.ContainsKey("dptotal"))
                detail["dptotal"] = -AppUtils.FetchValue<decimal>(detail, "dptotal");
            if (detail.ContainsKey("tptotal"))
                detail["tptotal"] = -AppUtils.FetchValue<decimal>(detail, "tptotal");
            if (detail.ContainsKey("taxtotal"))
                detail["taxtotal"] = -AppUtils.FetchValue<decimal>(detail, "taxtotal");
        }

        /// <summary>
        /// 检查单据浏览权限
        /// </summary>
        public static void CheckBillViewPower(int vchtype)
        {
            // Throws with the bill type name unless the login user holds the View right that
            // BillTypeHelper maps to this vchtype.
            LimitName limitName = BillTypeHelper.GetLimitName(vchtype);
            bool hasPower = UserLimitPower.GetLoginUserPower(limitName, LimitAction.View);
            if (!hasPower)
            {
                throw new Exception(string.Format("您没有“【{0}单据】”的操作权限！", BillTypeHelper.GetBillTypeName(vchtype)));
            }
        }

        /// <summary>
        /// Reads an id through DbHelper.ParseCuid, giving 0 when the key is absent.
        /// </summary>
        public static ulong FetchCuid(IDictionary<string, object> data, string name)
        {
            if (data.ContainsKey(name))
                return DbHelper.ParseCuid(data[name]);
            else return 0;
        }

        /// <summary>
        /// Issues the next voucher number HEAD-yyyyMMdd-NNN for a vchtype on its own DbHelper and
        /// transaction. The vchtype row is locked with for update; the serial goes up by one on the
        /// same day and restarts at 1 on a new day, and the update only succeeds when snmax still
        /// holds the value read, otherwise the call throws. Example: numberhead "ab" and snmax 7
        /// from today give AB-&lt;today&gt;-008; the 000 format pads to at least three digits, so
        /// serial 1000 prints in full. Any failure rolls back and rethrows.
        /// </summary>
        public static string GetAutoVchNumber(int vchType)
        {
            if (vchType == 0)
            {
                throw new Exception("单据类型号 VCHType 不能为 0 ");
            }
            int max_sn = 0;
            string number = "";
            string vchDate = System.DateTime.Now.ToString("yyyyMMdd");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    ulong pid = AppUtils.GetProfileId();
                    //检索某单据数据
                    dbHelper.AddParameter("profileid", pid);
                    dbHelper.AddParameter("vchtype", vchType);
                    DataTable dt = dbHelper.ExecuteSQL(" select numberhead, lastdate, snmax from vchtype where profileid=@profileid and vchtype=@vchtype and sonnum=0 for update ");
                    //判断选择的单据类型是否存在
                    if (dt.Rows.Count != 1)
                    {
                        throw new Exception("单据类型号 VCHType 查找失败 ");
                    }

                    string vchHead = (string)dt.Rows[0]["numberhead"];
                    string vchDate_last = (string)dt.Rows[0]["lastdate"];
                    int max_sn_last = Convert.ToInt32(dt.Rows[0]["snmax"]);

                    // lastdate is compared as yyyyMMdd text, so a stored date after today means
                    // the server clock went back, and numbering stops rather than hand out serials
                    // for an older day.
                    if (vchDate_last.CompareTo(vchDate) > 0)
                    {
                        throw new Exception("服务器系统时间设置错误");
                    }

                    if (vchDate_last == vchDate)
                    {
                        max_sn = max_sn_last + 1;
                    }
                    else
                    {
                        max_sn = 1;
                    }

                    vchDate_last = vchDate;

                    dbHelper.AddParameter("lastdate", vchDate_last);
                    // snmax carries the value read, making the update a compare-and-set; r is 1
                    // only when nobody changed the row in between.
                    dbHelper.AddParameter("snmax", max_sn_last);
                    dbHelper.AddParameter("new_snmax", max_sn);
                    dbHelper.AddParameter("profileid", pid);
                    dbHelper.AddParameter("vchtype", vchType);
                    int r = dbHelper.ExecuteNonQuerySQL(" update vchtype set lastdate=@lastdate, snmax=@new_snmax where vchtype=@vchtype and profileid=@profileid and snmax=@snmax ");

                    if (r != 1)
                    {
                        throw new Exception("系统繁忙：单据类型号 VCHType 更新失败, 其他用户使用了该编号");
                    }

                    // numberhead is upper-cased and the serial padded to three digits.
                    number = string.Format("{0}-{1}-{2}", vchHead.ToUpper(), vchDate, max_sn.ToString("000"));
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
            return number;
        }

        /// <summary>
        /// The same numbering as the other overload, but on the caller's DbHelper with an explicit
        /// profile id; it begins, commits or rolls back the transaction on that helper itself.
        /// </summary>
        public static string GetAutoVchNumber(DbHelper dbHelper, ulong profileId, int vchType)
        {
            if (vchType == 0)
            {
                throw new Exception("单据类型号 VCHType 不能为 0 ");
            }
            int max_sn = 0;
            string number = "";
            string vchDate = System.DateTime.Now.ToString("yyyyMMdd");
            dbHelper.BeginTransaction();
            try
            {
                //检索某单据数据
                dbHelper.AddParameter("profileid", profileId);
                dbHelper.AddParameter("vchtype", vchType);
                DataTable dt = dbHelper.ExecuteSQL(" select numberhead, lastdate, snmax from vchtype where profileid=@profileid and vchtype=@vchtype and sonnum=0 for update ");
                //判断选择的单据类型是否存在
                if (dt.Rows.Count != 1)
                {
                    throw new Exception("单据类型号 VCHType 查找失败 ");
                }

                string vchHead = (string)dt.Rows[0]["numberhead"];
                string vchDate_last = (string)dt.Rows[0]["lastdate"];
                int max_sn_last = Convert.ToInt32(dt.Rows[0]["snmax"]);

                if (vchDate_last.CompareTo(vchDate) > 0)
                {
                    throw new Exception("服务器系统时间设置错误");
                }

                if (vchDate_last == vchDate)
                {
                    max_sn = max_sn_last + 1;
                }
                else
                {
                    max_sn = 1;
                }

                vchDate_last = vchDate;

                dbHelper.AddParameter("lastdate", vchDate_last);
                dbHelper.AddParameter("snmax", max_sn_last);
                dbHelper.AddParameter("new_snmax", max_sn);
                dbHelper.AddParameter("profileid", profileId);
                dbHelper.AddParameter("vchtype", vchType);
                int r = dbHelper.ExecuteNonQuerySQL(" update vchtype set lastdate=@lastdate, snmax=@new_snmax where vchtype=@vchtype and profileid=@profileid and snmax=@snmax ");

                if (r != 1)
                {
                    throw new Exception("系统繁忙：单据类型号 VCHType 更新失败, 其他用户使用了该编号");
                }

                number = string.Format("{0}-{1}-{2}", vchHead.ToUpper(), vchDate, max_sn.ToString("000"));
                dbHelper.CommitTransaction();
            }
            catch
            {
                dbHelper.RollbackTransaction();
                throw;
            }
            return number;

        }

        /// <summary>
        /// Each of these checks supplies the table and the label used in the error; CheckBaseInfo
        /// does the work.
        /// </summary>
        public static void CheckPType(DbHelper dbHelper, ulong id, string name)
        {
            CheckBaseInfo(dbHelper, "ptype", "商品", id, name);
        }

        public static void CheckBType(DbHelper dbHelper, ulong id, string name)
        {
            CheckBaseInfo(dbHelper, "btype", "往来单位", id, name);
        }

        public static void CheckKType(DbHelper dbHelper, ulong id, string name)
        {
            CheckBaseInfo(dbHelper, "stock", "仓库", id, name);
        }

        public static void CheckAType(DbHelper dbHelper, ulong id, string name)
        {
            CheckBaseInfo(dbHelper, "atype", "会计科目", id, name);
        }

        public static void CheckEType(DbHelper dbHelper, ulong id, string name)
        {
            CheckBaseInfo(dbHelper, "employee", "职员", id, name);
        }

        public static void CheckDept(DbHelper dbHelper, ulong id, string name)
        {
            CheckBaseInfo(dbHelper, "department", "部门", id, name);
        }

        public static void CheckEShop(DbHelper dbHelper, ulong id, string name)
        {
            CheckBaseInfo(dbHelper, "eshop", "网店", id, name);
        }

        /// <summary>
        /// A non-base unit must still exist in unitprice for this product; ucode 1 is accepted
        /// without a query.
        /// </summary>
        public static void CheckPTypeUnit(DbHelper dbHelper, ulong ptypeid, string pfullname, int ucode, string uname)
        {
            if (ucode == 1) return;

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@ucode", ucode);

            IHashObject row = dbHelper.SelectFirstRow(@"select 1 from unitprice where profileid=@profileid and 
                              ptypeid=@ptypeid and ucode=@ucode");
            if (row == null) throw new Exception(string.Format("商品【{0}】的辅助单位【{1}】已经被删除，不能过账！", pfullname, uname));
        }

        /// <summary>
        /// Validates the three property values of a goods row against the product's enabled flags,
        /// which are read once and shared by the three checks.
        /// </summary>
        public static void CheckPTypeProps(DbHelper dbHelper, ulong ptypeid, string pfullname, ulong prop1, ulong prop2, ulong prop3,
            string prop1name, string prop2name, string prop3name)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);

            IHashObject permPtype = dbHelper.SelectSingleRow("select prop1_enabled, prop2_enabled, prop3_enabled from ptype where id=@ptypeid");
            CheckPTypeProp(dbHelper, permPtype, ptypeid, pfullname, 1, prop1, prop1name);
            CheckPTypeProp(dbHelper, permPtype, ptypeid, pfullname, 2, prop2, prop2name);
            CheckPTypeProp(dbHelper, permPtype, ptypeid, pfullname, 3, prop3, prop3name);
        }

        /// <summary>
        /// An enabled property needs a non-zero value, and a non-zero value must be registered for
        /// this product and property index in ptype_ptypepropvalues; a zero value on a disabled
        /// property passes. Example: prop2 enabled with value 0 throws, while prop3 disabled with
        /// value 0 returns at once. propid selects both the prop{n}_enabled column and the title.
        /// </summary>
        public static void CheckPTypeProp(DbHelper dbHelper, IHashObject ptype, ulong ptypeid, string pfullname, ulong propid, ulong value, string valuename)
        {
            bool isEnabled = ptype.GetValue<bool>(string.Format("prop{0}_enabled", propid));
            string title = AppUtils.PTypePropInfos.GetPropTitle(propid);
            if (isEnabled && value == 0)
                throw new Exception(string.Format("商品【{0}】的{1}属性值异常，不能保存！", pfullname, title));

            if (value == 0) return;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@propid", propid);
            dbHelper.AddParameter("@value", value);

            IHashObject row = dbHelper.SelectFirstRow(@"select * from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and 
                       propid=@propid and value=@value limit 1");
            if (row == null)
            {
                string errText = string.Format("商品【{0}】没有{1}属性值【{2}】，不能保存！", pfullname, title, valuename);
                throw new Exception(errText);
            }
        }

        /// <summary>
        /// Returns recpricebase, or 0 when the product is not found or the column is NULL.
        /// </summary>
        public static decimal ReadPTypeRecpriceBase(DbHelper dbHelper, ulong ptypeid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            object r = dbHelper.ExecuteScalerSQL("select recpricebase from ptype where profileid=@profileid and id=@ptypeid");
            if (r == null) return 0;
            if (r == DBNull.Value) return 0;
            return (decimal)r;
        }

        /// <summary>
        /// Saves the purchase price for one unit. For the base unit, ptype gets recprice, recprice1
        /// and recpricebase = recprice; for another unit its unitprice row is updated and ptype's
        /// recpricebase becomes recprice / urate. Example: a box at 120 with urate 12 gives a base
        /// price of 10. A urate of 0 makes that division throw.
        /// </summary>
        public static void WritePTypeRecprice(DbHelper dbHelper, ulong ptypeid, decimal recprice, decimal recprice1, int ucode, decimal urate)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@recprice", recprice);
            dbHelper.AddParameter("@recprice1", recprice1);
            dbHelper.AddParameter("@ucode", ucode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (ucode == 1)
            {
                dbHelper.ExecuteNonQuerySQL(@"update ptype set recprice = @recprice, recprice1=@recprice1, recpricebase=@recprice 
                  where id=@ptypeid and profileid=@profileid");
            }
            else
            {
                dbHelper.AddParameter("@recpricebase", AppUtils.Round(recprice / urate));
                dbHelper.ExecuteNonQuerySQL(@"update unitprice set recprice = @recprice, recprice1=@recprice1 
                        where ptypeid=@ptypeid and profileid=@profileid and ucode=@ucode;
                      update ptype set recpricebase=@recpricebase 
                        where id=@ptypeid and profileid=@profileid;");
            }
        }

        /// <summary>
        /// Allows red-word reversal only of a bill that is not itself flagged redold and is dated
        /// on or after period_startdate from system data.
        /// </summary>
        public static void CheckCanRedword(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObject row = dbHelper.SelectSingleRow("select date,redold from dlyndx where vchcode=@vchcode");
            if ((bool)row["redold"]) throw new Exception("对不起，这张单据已经是红冲单据，不能再反冲！");
            DateTime oldDate = (DateTime)row["date"];
            DateTime startDate = Convert.ToDateTime(AppUtils.GetSysData("period_startdate", ""));
            if (oldDate < startDate) throw new Exception("该单据不是本月单据，不能红冲！");
        }

        /// <summary>
        /// Rejects any operation on a bill already flagged redold.
        /// </summary>
        public static void CheckIsRedword(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObject row = dbHelper.SelectSingleRow("select redold from dlyndx where vchcode=@vchcode");
            if ((bool)row["redold"]) throw new Exception("对不起，这张单据已经是红冲单据，操作失败！");
        }

        /// <summary>
        /// Returns the whole btype row, or null for no match; id 0 returns null without a query.
        /// </summary>
        public static IHashObject GetBTypeInfo(DbHelper dbHelper, ulong id)
        {
            if (id == 0) return null;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            return dbHelper.SelectFirstRow("select * from btype where id=@id");
        }

        /// <summary>
        /// Copies area, person and phone of the bill's btype; with no btype these keys stay as they
        /// were.
        /// </summary>
        public static void FillBTypeInfo(DbHelper dbHelper, IHashObject bill)
        {
            ulong btypeId = FetchCuid(bill, "btypeid");
            IHashObject btypeInfo = GetBTypeInfo(dbHelper, btypeId);
            if (btypeInfo != null)
            {
                bill["btypearea"] = btypeInfo["area"];
                bill["btypeperson"] = btypeInfo["person"];
                bill["btypephone"] = btypeInfo["phone"];
            }
        }

        /// <summary>
        /// For each named detail list, fills ptypestandard, ptypearea and ptypetype from ptype with
        /// one query per row; missing lists and rows with ptypeid 0 are skipped.
        /// </summary>
        public static void FillPTypeInfo(DbHelper dbHelper, IHashObject bill, params string[] detailsKeys)
        {
            IList details;
            ulong ptypeId;
            IHashObject obj;
            foreach (string key in detailsKeys)
            {
                if (!bill.ContainsKey(key)) continue;
                details = (IList)bill[key];
                foreach (IDictionary<string, object> detail in details)
                {
                    ptypeId = FetchCuid(detail, "ptypeid");
                    if (ptypeId == 0) continue;

                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@id", ptypeId);
                    obj = dbHelper.SelectSingleRow("select standard, area,type from ptype where id=@id");
                    detail["ptypestandard"] = obj["standard"];
                    detail["ptypearea"] = obj["area"];
                    detail["ptypetype"] = obj["type"];
                }
            }
        }

        /// <summary>
        /// For each detail linked to an order, refuses when the order was forced complete, then
        /// adds the delivered quantities to the order lines. dlyName is passed so that a detail
        /// whose order line no longer exists has its order link cleared in that table.
        /// </summary>
        public static void IncreaseOrderToQty(DbHelper dbHelper, IHashObject bill, string dlyName)
        {
            ulong ordercode;
            foreach (IDictionary<string, object> obj in (IList)bill["details"])
            {
                ordercode = AppUtils.FetchValue<ulong>(obj, "ordercode");
                if (ordercode != 0)
                {
                    CheckOrderUserOver(dbHelper, ordercode);
                    UpdateDlyOrderStatus(dbHelper, dlyName, ordercode, AppUtils.FetchValue<ulong>(obj, "orderdlycode"),
                       (IList)obj["propdetails"], AppUtils.FetchValue<string>(obj, "memo"), AppUtils.FetchValue<ulong>(obj, "dlyorder"), false);
                }
            }
        }

        /// <summary>
        /// Reverses IncreaseOrderToQty for each linked detail; there is no forced-complete check,
        /// and the empty dlyName means order links are never cleared on this path.
        /// </summary>
        public static void DecreaseOrderToQty(DbHelper dbHelper, IHashObject bill)
        {
            ulong ordercode;
            foreach (IHashObject obj in (IList)bill["details"])
            {
                ordercode = AppUtils.FetchValue<ulong>(obj, "ordercode");
                if (ordercode != 0)
                {
                    UpdateDlyOrderStatus(dbHelper, "", ordercode, AppUtils.FetchValue<ulong>(obj, "orderdlycode"),
                        (IList)obj["propdetails"], AppUtils.FetchValue<string>(obj, "memo"), AppUtils.FetchValue<ulong>(obj, "dlyorder"), true);
                }
            }
        }

        /// <summary>
        /// Moves the fill quantities of one order line. Each property row adds or subtracts its
        /// absolute qty on the matching bakdlyorder_detail row, and only matched rows count toward
        /// affect, which then moves bakdlyorder.toqty. If that update reports rows, orderover is
        /// recomputed; otherwise, when dlyName is set, the goods row's order link is cleared. A
        /// zero ordercode or orderDlyCode does nothing.
        /// </summary>
        private static void UpdateDlyOrderStatus(DbHelper dbHelper, string dlyName, ulong ordercode, ulong orderDlyCode, IList propdetails, string memo, ulong dlyorder, bool decrease)
        {
            if (ordercode == 0) return;
            if (orderDlyCode == 0) return;
            string chsCalc = "+";
            if (decrease) chsCalc = "-";

            string toqty_update_w_prop_sql = string.Format(@"update bakdlyorder_detail set toqty=toqty{0}@toqty 
                        where dlyorder=@dlyorder and profileid=@profileid and 
                              prop1=@prop1 and prop2=@prop2 and prop3=@prop3", chsCalc);
            decimal affect = 0;
            decimal toqty;
            int n;
            foreach (IHashObject prop in propdetails)
            {
                // The absolute value is used, so the direction comes only from decrease: a qty of
                // -4 still adds 4 when decrease is false.
                toqty = prop.GetValue<decimal>("qty");
                toqty = Math.Abs(toqty);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@dlyorder", orderDlyCode);
                dbHelper.AddParameter("@prop1", prop.GetValue<ulong>("prop1"));
                dbHelper.AddParameter("@prop2", prop.GetValue<ulong>("prop2"));
                dbHelper.AddParameter("@prop3", prop.GetValue<ulong>("prop3"));
                dbHelper.AddParameter("@toqty", toqty);
                n = dbHelper.ExecuteNonQuerySQL(toqty_update_w_prop_sql);

                // Each property combination must match at most one order detail row; more than one
                // is treated as a data error.
                AppUtils.CheckError(n > 1, "数据错误！");
                if (n == 1) affect += toqty;
            }

            string toqty_update_sql = string.Format(@"update bakdlyorder set toqty=toqty{0}@toqty 
                  where dlyorder=@dlyorder and profileid=@profileid", chsCalc);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@dlyorder", orderDlyCode);
            dbHelper.AddParameter("@toqty", affect);
            int a = dbHelper.ExecuteNonQuerySQL(toqty_update_sql);
            if (a > 0)
            {
                dbHelper.AddParameter("@vchcode", ordercode);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // orderover becomes 1 when every line of the order has toqty >= qty: lines (qty
                // 10, toqty 10) and (qty 5, toqty 3) give one full line out of two, so it stays 0.
                dbHelper.ExecuteNonQuerySQL(@"update dlyndxorder set orderover=(
                    select case when (sum((case when (toqty-qty)>=0 then 1 else 0 end))=count(DlyOrder)) then 1 else 0 end 
                    from bakdlyorder  where vchcode = @vchcode and profileid = @profileid
                  ) where vchcode=@vchcode and profileid = @profileid");
            }
            else
            {
                if (string.IsNullOrEmpty(dlyName)) return;
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@dlyorder", dlyorder);
                dbHelper.ExecuteNonQuerySQL(string.Format(@"update {0} set ordercode=0,orderdlycode=0 
                      where profileid=@profileid and dlyorder=@dlyorder", dlyName));
            }
        }

        /// <summary>
        /// Throws with the order number when userover is 1.
        /// </summary>
        private static void CheckOrderUserOver(DbHelper dbHelper, ulong ordercode)
        {
            dbHelper.AddParameter("@vchcode", ordercode);
            string sql = "SELECT number,userover FROM dlyndxorder WHERE vchcode = @vchcode";
            IHashObject obj = dbHelper.SelectSingleRow(sql);
            if (obj.GetValue<int>("userover") == 1) throw new Exception(string.Format("订单编号为{0}的订单已经被强制完成！不能过账，请检查！", obj.GetValue<string>("number")));
        }

        /// <summary>
        /// Puts the preference total on the bill, negated on red-word bills so a stored -15 shows
        /// as 15; no row gives 0.
        /// </summary>
        private static void BuildDlyaPreference(IHashObject bill, IHashObject preferenceDlya)
        {
            if (preferenceDlya != null)
            {
                decimal total_ = AppUtils.FetchValue<decimal>(preferenceDlya, "total");
                bool isRedword = AppUtils.FetchValue<bool>(bill, "redword");
                if (isRedword) total_ = -total_;
                bill["preference"] = total_;
            }
            else
            {
                bill["preference"] = 0m;
            }
        }

        private static void BuildDlyaMoney(IHashObject bill, IHashObject dlya)
        {
            BuildDlyaMoney(bill, dlya, true);
        }

        /// <summary>
        /// Puts the freight account id, name and typeid on the bill with the total made positive;
        /// no row clears them and sets the total to 0.
        /// </summary>
        private static void BuildFreightDlyaMoney(IHashObject bill, IHashObject dlya)
        {
            if (dlya != null)
            {
                bill["freightatypeid"] = dlya["atypeid"];
                decimal total_ = AppUtils.FetchValue<decimal>(dlya, "total");
                bill["freightatypetotal"] = Math.Abs(total_);
                bill["freightafullname"] = dlya["fullname"];
                bill["freightatypetypeid"] = dlya["atypetypeid"];
            }
            else
            {
                bill["freightatypeid"] = null;
                bill["freightatypetotal"] = 0m;
                bill["freightafullname"] = string.Empty;
                bill["freightatypetypeid"] = string.Empty;
            }
        }

        /// <summary>
        /// Puts the main account id, name, typeid and total on the bill; absTotal drops the sign,
        /// and the change-bill loaders turn it off to keep the negation they applied. No row clears
        /// the fields and sets the total to 0.
        /// </summary>
        private static void BuildDlyaMoney(IHashObject bill, IHashObject dlya, bool absTotal)
        {
            if (dlya != null)
            {
                bill["atypeid"] = dlya["atypeid"];
                decimal total_ = AppUtils.FetchValue<decimal>(dlya, "total");
                if (absTotal) total_ = Math.Abs(total_);
                bill["atypetotal"] = total_;
                bill["afullname"] = dlya["fullname"];
                bill["atypetypeid"] = dlya["atypetypeid"];
            }
            else
            {
                bill["atypeid"] = null;
                bill["atypetotal"] = 0m;
                bill["afullname"] = string.Empty;
                bill["atypetypeid"] = string.Empty;
            }

        }
        /// <summary>
        /// Throws when the row is missing, deleted or has children (sonnum &gt; 0), naming the item
        /// by label and trimmed name; tableName is quoted into the SQL text.
        /// </summary>
        private static void CheckBaseInfo(DbHelper dbHelper, string tableName, string baseInfoName, ulong id, string name)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);

            IHashObject row = dbHelper.SelectFirstRow(string.Format("select * from `{0}` where id=@id", tableName));
            if (row == null) throw new Exception(string.Format("找不到{0}【{1}】，不能过账！", baseInfoName, name.Trim()));
            if (row.GetValue<bool>("deleted")) throw new Exception(string.Format("{0}【{1}】已经被删除，不能过账！", baseInfoName, name.Trim()));
            if (row.GetValue<int>("sonnum") > 0) throw new Exception(string.Format("{0}【{1}】已经被分类，不能过账！", baseInfoName, name.Trim()));
        }

        /// <summary>
        /// True when the bill's dlytype is 0; a missing header throws.
        /// </summary>
        public static bool CheckLocalBill(DbHelper dbHelper, ulong vchcode)
        {
            DbHelper dbHelper2 = null;
            try
            {

                dbHelper.AddParameter("@vchcode", vchcode);
                string sql = "SELECT dlytype FROM dlyndx  WHERE vchcode = @vchcode";
                IHashObject row = dbHelper.SelectFirstRow(sql);
                if (row == null) throw new Exception("此单据已经被删除！");

                return AppUtils.FetchValue<int>(row, "dlytype") == 0;
            }
            finally
            {
                if (dbHelper2 != null) dbHelper2.Dispose();
            }
        }

        private static string SetParamValue(string str, IHashObject values, bool terminated)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder name = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (c == '@')
                {
                    name.Append(c);
                }
                else if (name.Length > 0)
                {
                    if (TextUtils.IsIdentityChar(c))
                        name.Append(c);
                    else
                    {
                        string name2 = name.ToString();
                        string varName = name2.TrimStart('@');
                        name.Length = 0;
                        if (values.ContainsKey(varName))
                            sb.Append((string)values[varName]);
                        else if (!terminated)
                            sb.Append(name2);

                        sb.Append(c);
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            // A name that runs to the end of the string has no terminating character and is
            // resolved here.
            if (name.Length > 0)
            {
                string name2 = name.ToString();
                string varName = name2.TrimStart('@');
                if (values.ContainsKey(varName))
                    sb.Append((string)values[varName]);
                else if (!terminated)
                    sb.Append(name2);
            }

            return sb.ToString();
        }

        private static string SetParamValue(string str, string paramName, string paramValue)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder name = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (c == '@')
                {
                    name.Append(c);
                }
                else if (name.Length > 0)
                {
                    if (TextUtils.IsIdentityChar(c))
                        name.Append(c);
                    else
                    {
                        string name2 = name.ToString();
                        name.Length = 0;
                        if (name2 == paramName)
                            sb.Append(paramValue);
                        else
                            sb.Append(name2);
                        sb.Append(c);
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            if (name.Length > 0)
            {
                string name2 = name.ToString();
                name.Length = 0;
                if (name2 == paramName)
                    sb.Append(paramValue);
                else
                    sb.Append(name2);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Posted sale lines of usedtype 0; the sale change loader reads usedtype 0 and 1
        /// separately.
        /// </summary>
        public static IHashObjectList LoadDlysale(DbHelper dbHelper, ulong vchcode)
        {
            return LoadDlysale(dbHelper, vchcode, 0);
        }

        /// <summary>
        /// The same shape as LoadDlybuy over dlysale and dlysale_detail, inner-joined, so lines
        /// without property rows are left out; the filter is vchcode and usedtype only, with no
        /// profile condition.
        /// </summary>
        private static IHashObjectList LoadDlysale(DbHelper dbHelper, ulong vchcode, int usedtype)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@usedtype", usedtype);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1 as ptypeunit,p.usercode as ptypecode,
                           p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty
                      from dlysale d
                      join dlysale_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and usedtype=@usedtype");
            AbsGoodsDlys(list);
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Makes posted amounts positive for display, since red-word rows are written with negative
        /// amounts, and turns stored tax fractions back into percentages: 0.13 becomes 13. Values
        /// are cast directly, so they must be non-null decimals.
        /// </summary>
        private static void AbsGoodsDlys(IHashObjectList details)
        {
            foreach (IDictionary<string, object> obj in details)
            {
                obj["qty"] = Math.Abs((decimal)obj["qty"]);
                obj["total"] = Math.Abs((decimal)obj["total"]);
                obj["costtotal"] = Math.Abs((decimal)obj["costtotal"]);
                if (obj.ContainsKey("dptotal"))
                    obj["dptotal"] = Math.Abs((decimal)obj["dptotal"]);
                if (obj.ContainsKey("dptotal"))
                    obj["dptotal"] = Math.Abs((decimal)obj["dptotal"]);
                if (obj.ContainsKey("tptotal"))
                    obj["tptotal"] = Math.Abs((decimal)obj["tptotal"]);
                if (obj.ContainsKey("taxtotal"))
                    obj["taxtotal"] = Math.Abs((decimal)obj["taxtotal"]);
                if (obj.ContainsKey("tax"))
                    obj["tax"] = (decimal)obj["tax"] * 100;
                if (obj.ContainsKey("d_qty"))
                    obj["d_qty"] = Math.Abs((decimal)obj["d_qty"]);
            }
        }

        private static IHashObjectList LoadBakdly(DbHelper dbHelper, ulong vchcode)
        {
            return LoadBakdly(dbHelper, vchcode, 0);
        }

        /// <summary>
        /// Draft lines of one usedtype with product, unit and property names. The property table is
        /// left-joined, so lines without property rows still appear, and amounts and tax come back
        /// as stored because AbsGoodsDlys is not applied.
        /// </summary>
        public static IHashObjectList LoadBakdly(DbHelper dbHelper, ulong vchcode, int usedtype)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@usedtype", usedtype);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,p.unit1 as ptypeunit, p.usercode as ptypecode, 
                           p.standard as ptypestandard,p.type as ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty
                      from bakdly d
                      left join bakdly_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and usedtype=@usedtype");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Order lines with asstoqty = toqty / unitrate rounded to four places: toqty 24 with
        /// unitrate 12 gives 2.0000.
        /// </summary>
        private static IHashObjectList LoadBakdlyOrders(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.*,round(d.toqty/d.unitrate, 4) as asstoqty, p.fullname as pfullname,p.unit1,p.unit1 as ptypeunit, p.usercode as ptypecode,
                           p.standard as ptypestandard,p.type as ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty
                      from bakdlyorder d
                      left join bakdlyorder_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// First bakdly row of the given usedtype, used as the draft preference row; no account
        /// filter is applied, so the usedtype alone has to single it out.
        /// </summary>
        public static IHashObject LoadBakdlyPreference(DbHelper dbHelper, ulong vchcode, int usedtype)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@usedtype", usedtype);
            IHashObject row = dbHelper.SelectFirstRow(@"select d.*,p.fullname as pfullname,p.unit1,p.unit1 as ptypeunit, p.usercode as ptypecode from bakdly d
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and usedtype=@usedtype");
            return row;
        }

        /// <summary>
        /// Draft outgoing lines (usedtype 0) with qty and total made positive in SQL; only the
        /// listed goods columns are returned.
        /// </summary>
        public static IHashObjectList LoadBakdlyOut(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.assqty,d.assprice,d.unit,d.unitrate,d.comment, d.ptypeid, abs(d.qty) as qty, d.price, abs(d.total) as total,p.fullname as pfullname,p.unit1,p.unit1 as ptypeunit, p.usercode as ptypecode,
                           p.standard as ptypestandard,p.type as ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty
                    from bakdly d
                      left join bakdly_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and d.usedtype=0");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Draft incoming lines (usedtype 1) with values as stored.
        /// </summary>
        public static IHashObjectList LoadBakdlyIn(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,p.unit1 as ptypeunit, p.usercode as ptypecode,
                           p.standard as ptypestandard,p.type as ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty 
                     from bakdly d
                      left join bakdly_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and d.usedtype=1");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        private static IHashObject LoadBakDlyMoney(DbHelper dbHelper, ulong vchcode)
        {
            return LoadBakDlyMoney(dbHelper, vchcode, (int)BakDlyaUsedType.Total);
        }

        /// <summary>
        /// Draft counterpart of LoadDlyaMoney: the first bakdly row of the usedtype whose account
        /// typeid has one of the same two prefixes.
        /// </summary>
        private static IHashObject LoadBakDlyMoney(DbHelper dbHelper, ulong vchcode, int usedtype)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@usedtype", usedtype);
            IHashObject d = dbHelper.SelectFirstRow(@" select d.atypeid, d.total, a.fullname,a.typeid as atypetypeid from bakdly d left join atype a on d.atypeid=a.id 
                      where d.profileid=@profileid and d.usedtype=@usedtype and d.vchcode=@vchcode and (a.typeId like '0000100003%' or a.typeId like '0000100004%') ");
            return d;
        }

        /// <summary>
        /// Posted lines of a dlyother bill; the left join keeps lines without property rows, and
        /// AbsGoodsDlys then makes amounts positive.
        /// </summary>
        private static IHashObjectList LoadDlyother(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,p.usercode as ptypecode,p.unit1 as ptypeunit,
                           p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty 
                      from dlyother d
                      left join dlyother_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and d.profileid=@profileid");
            AbsGoodsDlys(list);
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Like LoadDlyother but without the rows whose ktypeid is 3, which
        /// LoadDlyCommisstionPriceOther returns instead.
        /// </summary>
        private static IHashObjectList LoadDlyCommisstionOther(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,p.usercode as ptypecode,p.unit1 as ptypeunit,d.price,d.total,
                      p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty  
                      from dlyother d
                      left join dlyother_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and  d.profileid=@profileid and ktypeid!='3' ");
            AbsGoodsDlys(list);
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Without the rows whose ktypeid is 2, and with price and total also exposed as dpprice
        /// and dptotal.
        /// </summary>
        private static IHashObjectList LoadDlyConsignOther(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,p.usercode as ptypecode,p.unit1 as ptypeunit,d.price as dpprice,d.total as dptotal,
                       p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty 
                      from dlyother d
                      left join dlyother_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and  d.profileid=@profileid and ktypeid!='2' ");
            AbsGoodsDlys(list);
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Only the ktypeid 3 rows, keeping stored signs because AbsGoodsDlys is not applied.
        /// </summary>
        public static IHashObjectList LoadDlyCommisstionPriceOther(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,p.usercode as ptypecode,p.unit1 as ptypeunit,d.price as dpprice,d.total as dptotal, 
                       p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty 
                      from dlyother d
                      left join dlyother_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and d.profileid=@profileid and ktypeid='3' ");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Only the ktypeid 2 rows, also with stored signs.
        /// </summary>
        public static IHashObjectList LoadDlyConsignPriceOther(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.*,p.fullname as pfullname,p.unit1,p.usercode as ptypecode,p.unit1 as ptypeunit,d.price as dpprice,d.total as dptotal,
                       p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           d1.qty d_qty 
                      from dlyother d
                      left join dlyother_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where vchcode=@vchcode and d.profileid=@profileid and ktypeid='2' ");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Posted outgoing lines are those stored with negative qty; qty, total, costtotal and
        /// d_qty are negated in SQL, so qty -5 shows as 5.
        /// </summary>
        public static IHashObjectList LoadDlyotherOut(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.comment, d.ptypeid, -d.qty as qty, d.price, -d.total as total,d.costprice, -d.costtotal as costtotal, 
                    p.fullname as pfullname,p.unit1 as ptypeunit, p.usercode as ptypecode, 
                    d.ktypeid, d.date, d.vchtype,d.assqty,d.assprice,d.unit,d.unitrate,d.dlyorder,
                       p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           -d1.qty d_qty 
                      from dlyother d
                      left join dlyother_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where d.profileid=@profileid and vchcode=@vchcode and d.qty<0 ");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }

        /// <summary>
        /// Posted incoming lines are those with qty &gt;= 0, so zero-quantity rows land here;
        /// amounts are made positive with abs.
        /// </summary>
        public static IHashObjectList LoadDlyotherIn(DbHelper dbHelper, ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList list = dbHelper.Select(@"select d.comment, d.ptypeid, abs(d.qty) as qty, d.price, abs(d.total) as total,d.costprice, 
                     abs(d.costtotal) as costtotal,p.fullname as pfullname,p.unit1 as ptypeunit, p.usercode as ptypecode, 
                     d.ktypeid, d.date, d.vchtype,d.assqty,d.assprice,d.unit,d.unitrate,d.dlyorder,
                      p.standard as ptypestandard,p.type as ptypetype,
                           d1.prop1, d1.prop2, d1.prop3,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                           d1.assQty d_assqty,
                           abs(d1.qty) d_qty  
                      from dlyother d
                      left join dlyother_detail d1 on d.DlyOrder=d1.dlyorder
                      left join ptype_propvalue v1 on d1.prop1=v1.id
                      left join ptype_propvalue v2 on d1.prop2=v2.id
                      left join ptype_propvalue v3 on d1.prop3=v3.id
                      left join ptype p on d.ptypeid=p.id where d.profileid=@profileid and vchcode=@vchcode and d.qty>=0 ");
            FillPTypeUnitInfo(dbHelper, list);
            return list;
        }



        /// <summary>
        /// Records the latest price of a product for a btype and unit in the price table; nothing
        /// happens when either id is 0. A plain read comes first; if no row exists, a second read
        /// locks with for update, and if there is still none a row is inserted with the price and
        /// today's date in the date column. An existing row is updated only when the stored value
        /// differs, and its date column is set with it.
        /// </summary>
        private static void WritePriceTrack(DbHelper dbHelper, ulong ptypeid, ulong btypeid, decimal price, string priceType, int ucode)
        {
            if (ptypeid == 0)
                return;
            if (btypeid == 0)
                return;

            ulong profileid = AppUtils.GetProfileId();
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@btypeid", btypeid);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ucode", ucode);

            IHashObject row = dbHelper.SelectFirstRow(@"select costprice, saleprice, buydiscount, salediscount 
                  from price where profileid=@profileid and ptypeid=@ptypeid and 
                       btypeid=@btypeid and ucode=@ucode");

            string priceDate = string.Empty;
            // costprice and buy types are dated in buydate, sale types in saledate; any other
            // priceType leaves priceDate empty.
            if (priceType.StartsWith("buy") || priceType == "costprice")
                priceDate = "buydate";
            else if (priceType.StartsWith("sale"))
                priceDate = "saledate";

            if (row == null)
            {
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@btypeid", btypeid);
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@ucode", ucode);

                row = dbHelper.SelectFirstRow(@"select costprice, saleprice, buydiscount, salediscount 
                      from price where profileid=@profileid and ptypeid=@ptypeid and 
                           btypeid=@btypeid and ucode=@ucode limit 1 for update");

                if (row == null)
                {
                    // The priceType name doubles as the parameter name, so it has to be a column
                    // name as well.
                    dbHelper.AddParameter(priceType, price);
                    dbHelper.AddParameter("@ptypeid", ptypeid);
                    dbHelper.AddParameter("@btypeid", btypeid);
                    dbHelper.AddParameter("@profileid", profileid);
                    dbHelper.AddParameter("@ucode", ucode);
                    dbHelper.ExecuteNonQuerySQL(string.Format("insert into price (ptypeid,btypeid,{0},{1},profileid,ucode) values (@ptypeid, @btypeid, @{0}, curdate(), @profileid, @ucode) ", priceType, priceDate));
                    return;
                }
            }

            dbHelper.AddParameter(priceType, price);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@btypeid", btypeid);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ucode", ucode);
            // Example: a stored saleprice of 9.5 and a new 9.5 skip the update, while 10 updates
            // saleprice and saledate.
            if ((decimal)row[priceType] == price)
            {
                // No statement runs on this path, so the parameters just added are cleared from
                // the shared command instead of being left for the caller's next statement.
                dbHelper.Command.Parameters.Clear();
            }
            else
                dbHelper.ExecuteNonQuerySQL(string.Format(@"update price set {0}=@{0},{1}=curdate() 
                   where profileid=@profileid and ptypeid=@ptypeid and 
                         btypeid=@btypeid and ucode=@ucode", priceType, priceDate));
        }

        /// <summary>
        /// Column lists filled by the static constructor; the private ones feed this class's
        /// writers, and the public ones can also be read by other code.
        /// </summary>
        static string[] dlyndx_fieldNames;
        static string[] dlysale_fieldNames;
        static string[] dlybuy_fieldNames;
        static string[] dlyother_fieldNames;
        static string[] bakdly_fieldNames;
        static string[] bakdlya_fieldNames;
        static string[] dlyndxorder_fieldNames;
        static string[] bakdlyorder_fieldNames;
        public static string[] bakdly_eshoporder_send_fieldNames;
        public static string[] dlyndx_eshoporder_send_Fields;
        public static string[] dlysaleDetail_fieldNames;
    }
}

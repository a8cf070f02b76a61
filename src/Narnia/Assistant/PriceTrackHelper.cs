/*
 * Maintains price rows keyed by profile, ptype id, btype id and unit code (ucode): it inserts
 * missing rows, edits prices, sets the print flag, deletes rows and rewrites prices in bulk
 * through formulas the user builds. AddPrice expands two typeid prefixes into every pair of
 * undeleted ptype and btype rows with sonnum=0 and inserts default rows for units that have none.
 * SaveFormulaPrice runs a fixed sequence: build the SET clause, check the shape of each formula,
 * range-check the resulting discounts, preview each row's new prices through a SELECT, and run the
 * per-row UPDATE only if every row passed. Every query goes through the one DbHelper and is scoped
 * to the current profile id, with its parameters added just before it runs.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Carpa.Web.Script;
using Narnia.Common;
using Narnia.Bill;

namespace Narnia.Assistant
{
    public class PriceTrackHelper
    {
        /// <summary>
        /// Every method here uses this instance. The private helpers that take a DbHelper argument
        /// are always handed this same object by their callers, so parameters added in one method
        /// reach the query that another method executes.
        /// </summary>
        private DbHelper dbHelper;

        public PriceTrackHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Overwrites the four price values of one existing price row; item must carry the ids,
        /// ucode and all four values. int.Parse on ucode throws on non-numeric text before any
        /// parameter is added, and Convert.ToDecimal turns a null price into 0. If no row matches
        /// the key, the UPDATE changes nothing and no row is created.
        /// </summary>
        public void ChangePrice(HashObject item, string pagerId)
        {
            ulong ptypeid = DbHelper.ParseCuid(item["ptypeid"]);
            ulong btypeid = DbHelper.ParseCuid(item["btypeid"]);
            int ucode = int.Parse(item["ucode"].ToString());
            decimal costPrice = Convert.ToDecimal(item["costprice"]);
            decimal salePrice = Convert.ToDecimal(item["saleprice"]);
            decimal buydiscount = Convert.ToDecimal(item["buydiscount"]);
            decimal salediscount = Convert.ToDecimal(item["salediscount"]);
            string upSql = @"update price set costprice = @costprice,saleprice=@saleprice, 
                                            buydiscount=@buydiscount, salediscount=@salediscount 
                                  where profileid = @profileid and ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode";
            dbHelper.AddParameter("@costprice", costPrice);
            dbHelper.AddParameter("@salePrice", salePrice);
            dbHelper.AddParameter("@buydiscount", buydiscount);
            dbHelper.AddParameter("@salediscount", salediscount);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@btypeid", btypeid.ToString());
            dbHelper.AddParameter("@ptypeid", ptypeid.ToString());
            dbHelper.AddParameter("@ucode", ucode);
            dbHelper.ExecuteNonQuerySQL(upSql);
        }


        /// <summary>
        /// Sets isprint to 0 on the price row matching each row of dt, with one UPDATE per row. dt
        /// needs ucode, btypeid and ptypeid columns, and an empty table runs no query. The full
        /// parameter set is added again before every execution.
        /// </summary>
        public void ClearPrint(DataTable dt)
        {
            string upSql = @"update price set isprint = 0 where profileid = @profileid and ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.AddParameter("@ucode", dt.Rows[i]["ucode"]);
                dbHelper.AddParameter("@btypeid", dt.Rows[i]["btypeid"]);
                dbHelper.AddParameter("@ptypeid", dt.Rows[i]["ptypeid"]);
                dbHelper.ExecuteNonQuerySQL(upSql);
            }
        }
        public void UpdatePrintedState(HashObject item)
        {

            ulong ptypeid = DbHelper.ParseCuid(item["ptypeid"]);
            ulong btypeid = DbHelper.ParseCuid(item["btypeid"]);
            int ucode = int.Parse(item["ucode"].ToString());
            string upSql = @"update price set isprint = @isprint where profileid = @profileid and ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode";
            // bool.Parse accepts only "true" or "false", in any case and with surrounding spaces,
            // so a value such as "1" throws FormatException. true is stored as 1 and false as 0.
            int isPrintValue = bool.Parse(item["isprint"].ToString()) == true ? 1 : 0;
            dbHelper.AddParameter("@isprint", isPrintValue);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@btypeid", btypeid.ToString());
            dbHelper.AddParameter("@ptypeid", ptypeid.ToString());
            dbHelper.AddParameter("@ucode", ucode);
            dbHelper.ExecuteNonQuerySQL(upSql);
        }

        /// <summary>
        /// Picks rows of dt by selectmode, then deletes the database price row for each picked row,
        /// using that row's own btypeid, ptypeid and ucode rather than the values in item.
        /// </summary>
        public void DeletePrice(HashObject item, DataTable dt)
        {
            ulong ptypeid = 0;
            ulong btypeid = 0;
            int ucode = 0;
            string filter = "";
            string deleteSql;
            // "p" keeps rows whose typeid starts with item's typeid; for example "0001" matches
            // "000103" but not "0002". "b" does the same on btypetypeid, and "u" keeps the row
            // matching ucode, ptypeid and btypeid. Any other mode leaves filter empty, and
            // DataTable.Select with an empty filter returns every row, so the price record of
            // every row in dt is deleted.
            switch (item["selectmode"].ToString())
            {
                case "p": filter = " typeid like '" + item["typeid"].ToString() + "%'"; break;
                case "b": filter = " btypetypeid like '" + item["typeid"].ToString() + "%'"; break;
                case "u":
                    ucode = int.Parse(item["ucode"].ToString());
                    ptypeid = DbHelper.ParseCuid(item["ptypeid"]);
                    btypeid = DbHelper.ParseCuid(item["btypeid"]);
                    filter = " ucode = " + ucode.ToString() + " and ptypeid = '" + ptypeid.ToString() + "' and  btypeid = '" + btypeid.ToString() + "'"; break;
            }
            DataRow[] dr = dt.Select(filter);
            deleteSql = "delete from price where profileid = @profileid and ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode";
            for (int i = 0; i < dr.Length; i++)
            {
                dbHelper.AddParameter("@btypeid", dr[i]["btypeid"]);
                dbHelper.AddParameter("@ptypeid", dr[i]["ptypeid"]);
                dbHelper.AddParameter("@ucode", dr[i]["ucode"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.ExecuteNonQuerySQL(deleteSql);
            }
        }
        /// <summary>
        /// Creates missing price rows for each pairing of the ptype rows under pData's typeid
        /// prefix with the btype rows under bData's prefix. It returns display rows only for the
        /// price rows it inserted; rows that already exist are neither changed nor returned.
        /// Example: 2 btype rows and 3 ptype rows give 6 pairs, and each pair yields at most one
        /// row for ucode 1 plus one per unitprice row of that product.
        /// </summary>
        public HashObjectList AddPrice(HashObject bData, HashObject pData)
        {
            BaseInfoUseChecker checker = new BaseInfoUseChecker(dbHelper);
            checker.PTypeCheckUsed(ulong.Parse(pData["id"].ToString()), "");
            checker.BTypeCheckUsed(ulong.Parse(bData["id"].ToString()), "");
            HashObjectList obj = new HashObjectList();
            HashObject newRowData = new HashObject();
            // Only undeleted rows with sonnum=0 are taken. The appended % makes LIKE match every
            // typeid that begins with the given one.
            string selectSql = "select * from ptype where deleted=0 and sonnum=0 and profileid = @profileid and typeid like @typeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@typeid", pData["typeid"].ToString() + "%");
            IHashObjectList ptypedt = dbHelper.Select(selectSql);
            selectSql = "select * from btype where deleted=0 and sonnum=0 and profileid = @profileid and typeid like @typeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@typeid", bData["typeid"].ToString() + "%");
            IHashObjectList btypedt = dbHelper.Select(selectSql);
            // This is a template for the returned rows. Its defaults (prices 0, discounts 1,
            // isprint 0) match what the INSERTs below write, so a returned row shows the stored
            // values.
            newRowData.Add("busercode", null);
            newRowData.Add("bfullname", null);
            newRowData.Add("unit1", null);
            newRowData.Add("pfullname", null);
            newRowData.Add("standard", null);
            newRowData.Add("type", null);
            newRowData.Add("area", null);
            newRowData.Add("barcode", null);
            newRowData.Add("costprice", 0);
            newRowData.Add("saleprice", 0);
            newRowData.Add("buydiscount", 1);
            newRowData.Add("salediscount", 1);
            newRowData.Add("buydate", null);
            newRowData.Add("saledate", null);
            newRowData.Add("ptypeid", null);
            newRowData.Add("btypeid", null);
            newRowData.Add("ucode", null);
            newRowData.Add("isprint", 0);
            newRowData.Add("pcostprice", 0);
            newRowData.Add("btypetypeid", null);
            // The template is overwritten for each pair, and the helpers add a Clone taken after
            // the pair's fields are set, so each returned row carries its own pair's values.
            foreach (var btypeItem in btypedt)
            {
                foreach (var ptypeItem in ptypedt)
                {
                    ulong ptypeid = DbHelper.ParseCuid((ptypeItem)["id"]);
                    ulong btypeid = DbHelper.ParseCuid((btypeItem)["id"]);
                    newRowData["typeid"] = ptypeItem["typeid"];
                    newRowData["busercode"] = btypeItem["usercode"];
                    newRowData["bfullname"] = btypeItem["fullname"];
                    newRowData["pfullname"] = ptypeItem["fullname"];
                    newRowData["standard"] = ptypeItem["standard"];
                    newRowData["type"] = ptypeItem["type"];
                    newRowData["area"] = ptypeItem["area"];
                    newRowData["ptypeid"] = ptypeid;
                    newRowData["btypeid"] = btypeid;
                    // pcostprice is the product's cost from LoadCostPrice, not scaled by any unit
                    // rate.
                    newRowData["pcostprice"] = BillUtils.LoadCostPrice(dbHelper, ptypeid);
                    newRowData["btypetypeid"] = btypeItem["typeid"];
                    // Units from unitprice are handled first. If that list already includes ucode
                    // 1, the existence check in the next call finds the row and inserts nothing
                    // more. The ucode-1 unit name comes from pData for every product, while the
                    // barcode comes from each ptype row.
                    AddUnit2PriceTrack(btypeid, ptypeid, dbHelper, newRowData, obj);
                    AddUnitPriceTrack(btypeid, ptypeid, pData["unit1"].ToString(), ptypeItem["barcode"].ToString(), dbHelper, newRowData, obj);
                }
            }
            return obj;
        }

        /// <summary>
        /// For each unitprice row of the product, inserts a price row with zero prices, discounts
        /// of 1 and null dates when that key has none, then appends a Clone of the template
        /// carrying the unit's name, code and barcode. A null scalar result is taken to mean the
        /// key is absent, and existing rows are left untouched.
        /// </summary>
        private void AddUnit2PriceTrack(ulong btypeid, ulong ptypeid, DbHelper dbHelper, HashObject newRowData, HashObjectList newRowDataReturn)
        {
            string insertPriceSql = "insert into price(ptypeid,btypeid,costprice,saleprice,profileid,buydiscount,salediscount,buydate,saledate,ucode) values (@ptypeid,@btypeid,0,0,@profileid,1,1,null,null,@ucode)";
            string selectPriceSql = "select * from price where ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode and profileid = @profileid";
            string selectUnitPriceSql = "select ucode,uname unit1,barcode from unitprice where ptypeid = @ptypeid and profileid = @profileid";
            // The unit list depends only on ptypeid, so this query carries no btypeid parameter.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@ptypeid", ptypeid.ToString());
            DataTable unitPricedt = dbHelper.ExecuteSQL(selectUnitPriceSql);
            for (int j = 0; j < unitPricedt.Rows.Count; j++)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.AddParameter("@btypeid", btypeid.ToString());
                dbHelper.AddParameter("@ptypeid", ptypeid.ToString());
                dbHelper.AddParameter("@ucode", unitPricedt.Rows[j]["ucode"]);
                // The key parameters are added once for the existence check and again for the
                // insert, one set per execution.
                object exist = dbHelper.ExecuteScalerSQL(selectPriceSql);
                if (exist == null)
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                    dbHelper.AddParameter("@btypeid", btypeid.ToString());
                    dbHelper.AddParameter("@ptypeid", ptypeid.ToString());
                    dbHelper.AddParameter("@ucode", unitPricedt.Rows[j]["ucode"]);
                    dbHelper.ExecuteNonQuerySQL(insertPriceSql);
                    IHashObject newRow = newRowData.Clone();

                    newRow["unit1"] = unitPricedt.Rows[j]["unit1"];
                    newRow["ucode"] = unitPricedt.Rows[j]["ucode"];
                    newRow["barcode"] = unitPricedt.Rows[j]["barcode"];
                    newRowDataReturn.Add(newRow);
                }
            }
        }
        /// <summary>
        /// Does the same check-then-insert as AddUnit2PriceTrack, but for the fixed unit code 1,
        /// with the unit name and barcode supplied by the caller. The Clone is taken on entry,
        /// before any query, from the template as the caller filled it for this pair.
        /// </summary>
        private void AddUnitPriceTrack(ulong btypeid, ulong ptypeid, string unit1, string barcode, DbHelper dbHelper, HashObject newRowData, HashObjectList newRowDataReturn)
        {
            IHashObject newRow1 = newRowData.Clone();
            string insertPriceSql = "insert into price(ptypeid,btypeid,costprice,saleprice,profileid,buydiscount,salediscount,buydate,saledate,ucode) values (@ptypeid,@btypeid,0,0,@profileid,1,1,null,null,@ucode)";
            string selectPriceSql = "select * from price where ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode and profileid = @profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@btypeid", btypeid.ToString());
            dbHelper.AddParameter("@ptypeid", ptypeid.ToString());
            dbHelper.AddParameter("@ucode", 1);
            object exist1 = dbHelper.ExecuteScalerSQL(selectPriceSql);
            if (exist1 == null)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.AddParameter("@btypeid", btypeid.ToString());
                dbHelper.AddParameter("@ptypeid", ptypeid.ToString());
                dbHelper.AddParameter("@ucode", 1);
                dbHelper.ExecuteNonQuerySQL(insertPriceSql);

                newRow1["unit1"] = unit1;
                newRow1["ucode"] = 1;
                newRow1["barcode"] = barcode;
                newRowDataReturn.Add(newRow1);
            }
        }

        /// <summary>
        /// Applies the formula values in data to every price row listed in dt. It returns "" on
        /// success, "cancel" when no field has a formula, or the message for the first problem
        /// found. All checks run over all rows before UpdatePrice, so a failure on any row leaves
        /// every row unchanged.
        /// </summary>
        public string SaveFormulaPrice(IHashObject data, DataTable dt)
        {
            //设置公式
            string strUpdate = CreateUpdateString(data);
            if (strUpdate == "")
                return "cancel";
            // The four formulas are checked before any SQL built from them is executed, and the
            // first failing one ends the save.
            if (!IsSafeFormula(data, "edCostprice", "edCalcuCostprice", "txtCostprice")
                || !IsSafeFormula(data, "edSaleprice", "edCalcuSaleprice", "txtSaleprice")
                || !IsSafeFormula(data, "edBuydiscount", "edCalcuBuydiscount", "txtBuydiscount")
                || !IsSafeFormula(data, "edSalediscount", "edCalcuSalediscount", "txtSalediscount"))
                return "公式设置有误！请修改公式!";
            //校验折扣
            string discountError = CheckFormulaDiscount(data, dbHelper, dt);
            if (discountError != "")
                return discountError;

            // The SELECT list holds the same expressions as the SET clause, each aliased by its
            // column, so CheckPrice can read each row's would-be values without writing them.
            string strSelect = CreateSelectString(data);
            string priceError = CheckPrice(strSelect, data, dt);
            if (priceError != "")
                return priceError;
            UpdatePrice(strUpdate, data, dt);
            return "";
        }

        private static bool IsSafeFormula(IHashObject data, string field, string calcuField, string txtField)
        {
            string ed = data.GetValue<string>(field);
            if (string.IsNullOrEmpty(ed))
                return true;
            if (!Regex.IsMatch(ed, @"^@?[\w.]+\z"))
                return false;
            string txt = data.GetValue<string>(txtField);
            // With no operand text the operator is never read. This matches CreateUpdateString,
            // which puts a space in the operator's place.
            if (string.IsNullOrEmpty(txt))
                return true;
            string calcu = data.GetValue<string>(calcuField);
            decimal number;
            return (calcu == "+" || calcu == "-" || calcu == "*" || calcu == "/")
                && decimal.TryParse(txt, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Evaluates strSelect against each row's price record, using the same parameters
        /// UpdatePrice will use. It rejects the first computed value that is negative or at least
        /// 10,000,000,000, with a message naming the product, the unit and the formula. It returns
        /// "" when every row passes or dt is empty.
        /// </summary>
        private string CheckPrice(string strSelect, IHashObject data, DataTable dt)
        {
            string dSQL = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                bool flag = false;
                decimal multiunit = new decimal(0);
                decimal conversion = new decimal(1);
                // @pcostprice is the product's cost from LoadCostPrice. For a unit code above 1
                // with a nonzero cost, it is multiplied by that unit's urate. Example: cost 5 and
                // urate 12 give 60 for that unit, while ucode 1 or a cost of 0 keeps the unscaled
                // cost.
                if (strSelect.IndexOf("@pcostprice") >= 0)
                {
                    multiunit = BillUtils.LoadCostPrice(dbHelper, ulong.Parse(dt.Rows[i]["ptypeid"].ToString()));
                    if (multiunit != new decimal(0) && int.Parse(dt.Rows[i]["ucode"].ToString()) > 1)
                    {
                        dSQL = "select urate from unitprice where ptypeid = @ptypeid and ucode = @ucode and profileid = @profileid";
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@ptypeid", dt.Rows[i]["ptypeid"]);
                        dbHelper.AddParameter("@ucode", dt.Rows[i]["ucode"]);
                        conversion = decimal.Parse(dbHelper.ExecuteScalerSQL(dSQL).ToString());
                        flag = true;
                    }
                }
                // Adds whichever @preprice parameters the formulas name. @pcostprice is added on
                // every pass and is 0 when no formula uses it.
                SetPrepriceParameter(data, dbHelper, dt.Rows[i]);
                if (flag)
                {
                    dbHelper.AddParameter("@pcostprice", multiunit * conversion);
                }
                else
                {
                    dbHelper.AddParameter("@pcostprice", multiunit);
                }
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@btypeid", dt.Rows[i]["btypeid"]);
                dbHelper.AddParameter("@ptypeid", dt.Rows[i]["ptypeid"]);
                dbHelper.AddParameter("@ucode", dt.Rows[i]["ucode"]);
                dSQL = "select " + strSelect + " from price where ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode and profileid = @profileid";
                DataRow dr = dbHelper.ExecuteSingleRowSQL(dSQL);
                // Each selected column is one formula's result, and its alias chooses the label
                // that goes into the message.
                for (int j = 0; j < dr.ItemArray.Length; j++)
                {
                    string formulaType = "";
                    switch (dr.Table.Columns[j].ColumnName)
                    {
                        case "costprice": formulaType = "【最近进价】公式"; break;
                        case "saleprice": formulaType = "【最近售价】公式"; break;
                        case "buydiscount": formulaType = "【最近进货折扣】公式"; break;
                        case "salediscount": formulaType = "【最近销售折扣】公式"; break;
                    }
                    if (decimal.Parse(dr[j].ToString()) < 0)
                    {
                        return "商品:“" + dt.Rows[i]["pfullname"].ToString() + "” 单位:“" + dt.Rows[i]["unit1"].ToString() +
                        "”  将在" + formulaType + "应用后发生错误！请修改公式或者过滤掉该商品！";
                    }
                    else if (decimal.Parse(dr[j].ToString()) >= 10000000000)
                    {
                        return "商品:“" + dt.Rows[i]["pfullname"].ToString() + "” 单位:“" + dt.Rows[i]["unit1"].ToString() +
                        "”  将在" + formulaType + "应用后超出系统允许范围！请修改公式!";
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Writes strUpdate to each row's price record. Its parameter setup repeats CheckPrice step
        /// by step, so the values written are the ones CheckPrice range-checked; changing one
        /// method without the other would let unchecked values reach the table.
        /// </summary>
        private void UpdatePrice(string strUpdate, IHashObject data, DataTable dt)
        {
            string dSQL = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                bool flag = false;
                decimal conversion = new decimal(1);
                decimal multiunit = new decimal(0);
                if (strUpdate.IndexOf("@pcostprice") >= 0)
                {
                    multiunit = BillUtils.LoadCostPrice(dbHelper, ulong.Parse(dt.Rows[i]["ptypeid"].ToString()));
                    if (multiunit != new decimal(0) && int.Parse(dt.Rows[i]["ucode"].ToString()) > 1)
                    {
                        dSQL = "select urate from unitprice where ptypeid = @ptypeid and ucode = @ucode and profileid = @profileid";
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@ptypeid", dt.Rows[i]["ptypeid"]);
                        dbHelper.AddParameter("@ucode", dt.Rows[i]["ucode"]);
                        conversion = decimal.Parse(dbHelper.ExecuteScalerSQL(dSQL).ToString());
                        flag = true;
                    }
                }
                SetPrepriceParameter(data, dbHelper, dt.Rows[i]);
                if (flag)
                {
                    dbHelper.AddParameter("@pcostprice", multiunit * conversion);
                }
                else
                {
                    dbHelper.AddParameter("@pcostprice", multiunit);
                }
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@btypeid", dt.Rows[i]["btypeid"]);
                dbHelper.AddParameter("@ptypeid", dt.Rows[i]["ptypeid"]);
                dbHelper.AddParameter("@ucode", dt.Rows[i]["ucode"]);

                dSQL = "update price set " + strUpdate + " where ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode and profileid = @profileid";
                dbHelper.ExecuteNonQuerySQL(dSQL);
            }
        }

        private string CreateUpdateString(IHashObject data)
        {
            string strUpdate = "";
            if (data.GetValue<string>("edCostprice") != "")
                strUpdate = string.Format("costprice = ifnull({0},0){1}{2}", data.GetValue<string>("edCostprice"),
                    data.GetValue<string>("txtCostprice") == null || data.GetValue<string>("txtCostprice") == "" ? " " : data.GetValue<string>("edCalcuCostprice"),
                        data.GetValue<string>("txtCostprice"));
            // A comma is added only when an earlier field already wrote something, so any subset
            // of the four fields gives a comma-separated list without a leading comma.
            if (data.GetValue<string>("edSaleprice") != "")
                strUpdate += string.Format("{0}saleprice =ifnull({1},0){2}{3}", strUpdate == "" ? "" : ",", data.GetValue<string>("edSaleprice"),
                    data.GetValue<string>("txtSaleprice") == null || data.GetValue<string>("txtSaleprice") == "" ? " " : data.GetValue<string>("edCalcuSaleprice"),
                        data.GetValue<string>("txtSaleprice"));
            if (data.GetValue<string>("edBuydiscount") != "")
                strUpdate += string.Format("{0}buydiscount =ifnull({1},0){2}{3}", strUpdate == "" ? "" : ",", data.GetValue<string>("edBuydiscount"),
                    data.GetValue<string>("txtBuydiscount") == null || data.GetValue<string>("txtBuydiscount") == "" ? " " : data.GetValue<string>("edCalcuBuydiscount"),
                        data.GetValue<string>("txtBuydiscount"));
            if (data.GetValue<string>("edSalediscount") != "")
                strUpdate += String.Format("{0}salediscount =ifnull({1},0){2}{3}", strUpdate == "" ? "" : ",", data.GetValue<string>("edSalediscount"),
                    data.GetValue<string>("txtSalediscount") == null || data.GetValue<string>("txtSalediscount") == "" ? " " : data.GetValue<string>("edCalcuSalediscount"),
                        data.GetValue<string>("txtSalediscount"));
            return strUpdate;
        }

        /// <summary>
        /// Produces the same four expressions as CreateUpdateString, each aliased with its column
        /// name, so a SELECT returns what the UPDATE would store; the two methods have to change
        /// together. Example: "ifnull(saleprice,0)*1.1 as saleprice ".
        /// </summary>
        private string CreateSelectString(IHashObject data)
        {
            string strSelect = "";
            if (data.GetValue<string>("edCostprice") != "")
                strSelect = string.Format("ifnull({0},0){1}{2} as costprice ", data.GetValue<string>("edCostprice"),
                    data.GetValue<string>("txtCostprice") == null || data.GetValue<string>("txtCostprice") == "" ? " " : data.GetValue<string>("edCalcuCostprice"),
                        data.GetValue<string>("txtCostprice"));
            if (data.GetValue<string>("edSaleprice") != "")
                strSelect += String.Format("{0}ifnull({1},0){2}{3} as saleprice ", strSelect == "" ? "" : ",", data.GetValue<string>("edSaleprice"),
                    data.GetValue<string>("txtSaleprice") == null || data.GetValue<string>("txtSaleprice") == "" ? " " : data.GetValue<string>("edCalcuSaleprice"),
                        data.GetValue<string>("txtSaleprice"));

            if (data.GetValue<string>("edBuydiscount") != "")
                strSelect += String.Format("{0}ifnull({1},0){2}{3} as buydiscount ", strSelect == "" ? "" : ",", data.GetValue<string>("edBuydiscount"),
                    data.GetValue<string>("txtBuydiscount") == null || data.GetValue<string>("txtBuydiscount") == "" ? " " : data.GetValue<string>("edCalcuBuydiscount"),
                        data.GetValue<string>("txtBuydiscount"));

            if (data.GetValue<string>("edSalediscount") != "")
                strSelect += string.Format("{0}ifnull({1},0){2}{3} as salediscount ", strSelect == "" ? "" : ",", data.GetValue<string>("edSalediscount"),
                    data.GetValue<string>("txtSalediscount") == null || data.GetValue<string>("txtSalediscount") == "" ? " " : data.GetValue<string>("edCalcuSalediscount"),
                        data.GetValue<string>("txtSalediscount")); ;

            return strSelect;
        }

        /// <summary>
        /// Evaluates the discount expressions from SureDiscount against each row's current price
        /// record and returns the first CheckDiscountValue message. It returns "" when there are no
        /// discount formulas or every row is in range. The buy discount is checked first, and the
        /// sale discount only if the buy one passed.
        /// </summary>
        private string CheckFormulaDiscount(IHashObject data, DbHelper dbHelper, DataTable dt)
        {
            string strUpdate = "";
            string dSQL = "";
            strUpdate = SureDiscount(data);
            if (strUpdate != "")
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@btypeid", dt.Rows[i]["btypeid"]);
                    dbHelper.AddParameter("@ptypeid", dt.Rows[i]["ptypeid"]);
                    dbHelper.AddParameter("@ucode", dt.Rows[i]["ucode"]);
                    dSQL = "select " + strUpdate + " from price where  ptypeid = @ptypeid and btypeid = @btypeid and ucode = @ucode and profileid = @profileid";
                    DataRow dr = dbHelper.ExecuteFirstRowSQL(dSQL);
                    double discountvalue = 0;
                    string checkResult = "";
                    // Whether each alias appears in the column list decides which discount values
                    // are read from the row.
                    if (strUpdate.IndexOf("buydiscountvalue") >= 0)
                    {
                        discountvalue = double.Parse(dr["buydiscountvalue"].ToString());
                        checkResult = CheckDiscountValue(discountvalue, dbHelper, DbHelper.ParseCuid(dt.Rows[i]["ptypeid"]), DbHelper.ParseCuid(dt.Rows[i]["btypeid"]));
                    }
                    if (checkResult == "" && strUpdate.IndexOf("salediscountvalue") >= 0)
                    {
                        discountvalue = double.Parse(dr["salediscountvalue"].ToString());
                        checkResult = CheckDiscountValue(discountvalue, dbHelper, DbHelper.ParseCuid(dt.Rows[i]["ptypeid"]), DbHelper.ParseCuid(dt.Rows[i]["btypeid"]));
                    }
                    if (checkResult != "")
                        return checkResult;
                }
            }
            return "";
        }

        /// <summary>
        /// Accepts discounts from 0.1 to 9.9 inclusive. Outside that range it reads the fullname
        /// and usercode of the btype and ptype rows and returns a message naming both. Example: a
        /// stored buy discount of 1 with operator "*" and operand "12" gives 12, which is rejected,
        /// while 0.95 passes.
        /// </summary>
        private string CheckDiscountValue(double discountvalue, DbHelper dbHelper, ulong ptypeid, ulong btpyeid)
        {
            if (discountvalue < 0.1 || discountvalue > 9.9)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@btypeid", btpyeid);
                string dSQL = "select fullname,usercode from btype where id = @btypeid and deleted = 0 and profileid = @profileid";
                DataRow dr1 = dbHelper.ExecuteFirstRowSQL(dSQL);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dSQL = "select fullname,usercode from ptype where id = @ptypeid and deleted = 0 and profileid = @profileid";
                DataRow dr2 = dbHelper.ExecuteFirstRowSQL(dSQL);
                return string.Format("单位“{0}”(单位编号{1})、商品“{2}”(商品编号{3})的价格或折扣在应用公式后发生错误！\r\n请修改公式或者过滤该商品！",
                    dr1["fullname"].ToString(), dr1["usercode"].ToString(), dr2["fullname"].ToString(), dr2["usercode"].ToString());

            }
            return "";
        }

        /// <summary>
        /// Builds a column list for the buy and sale discount formulas, aliased buydiscountvalue
        /// and salediscountvalue. A formula is skipped when its base is empty or exactly "1", and
        /// unlike CreateSelectString no ifnull is used. Example: base "buydiscount", operator "*",
        /// operand "0.9" gives "buydiscount*0.9 buydiscountvalue,btypeid,ptypeid ".
        /// </summary>
        private string SureDiscount(IHashObject data)
        {
            string strUpdate = "";

            if (data.GetValue<string>("edBuydiscount") != "" && data.GetValue<string>("edBuydiscount") != "1")
                    strUpdate = string.Format("{0}{1}{2} buydiscountvalue,btypeid,ptypeid ", data.GetValue<string>("edBuydiscount"),
                    data.GetValue<string>("txtBuydiscount") == null || data.GetValue<string>("txtBuydiscount") == "" ? " " : data.GetValue<string>("edCalcuBuydiscount"),
                        data.GetValue<string>("txtBuydiscount"));
            if (data.GetValue<string>("edSalediscount") != "" && data.GetValue<string>("edSalediscount") != "1")
            {
                // When the sale formula is the only one, its alias stands alone; when a buy
                // formula came first, btypeid,ptypeid follow the sale alias as well.
                strUpdate += string.Format("{0}{1}{2}{3}{4}", strUpdate == "" ? "" : ",", data.GetValue<string>("edSalediscount"),
                    data.GetValue<string>("txtSalediscount") == null || data.GetValue<string>("txtSalediscount") == "" ? " " : data.GetValue<string>("edCalcuSalediscount"),
                        data.GetValue<string>("txtSalediscount"), strUpdate == "" ? " salediscountvalue " : " salediscountvalue,btypeid,ptypeid ");
            }
            return strUpdate;
        }

        private void SetPrepriceParameter(IHashObject data, DbHelper dbHelper, DataRow dr)
        {
            string selectSql = "";
            decimal preprice = new decimal(0);
            decimal preprice2 = 0;
            decimal preprice3 = 0;
            decimal preprice4 = 0;

            // The SET clause is rebuilt only to see which parameter names occur in it.
            // CreateSelectString uses the same bases, so the result also serves CheckPrice's
            // SELECT.
            string strUpdate = CreateUpdateString(data);
            if (strUpdate.IndexOf("@preprice") >= 0)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@id", dr["ptypeid"]);
                if (int.Parse(dr["ucode"].ToString()) > 1)
                {
                    dbHelper.AddParameter("@ucode", dr["ucode"]);
                    selectSql = "select * from unitprice where ptypeid = @id and ucode = @ucode and profileid = @profileid";
                }
                else
                {
                    selectSql = "select * from ptype where deleted=0 and sonnum=0 and id = @id and profileid = @profileid";
                }
                DataRow dr1 = dbHelper.ExecuteFirstRowSQL(selectSql);
                string dString = "";
                dString = dr1["preprice"].ToString();
                // An empty column text, as DBNull gives, becomes 0 before parsing.
                preprice = decimal.Parse(dString == "" ? "0" : dString);
                dString = dr1["preprice2"].ToString();
                preprice2 = decimal.Parse(dString == "" ? "0" : dString);
                dString = dr1["preprice3"].ToString();
                preprice3 = decimal.Parse(dString == "" ? "0" : dString);
                dString = dr1["preprice4"].ToString();
                preprice4 = decimal.Parse(dString == "" ? "0" : dString);
            }

            // Each parameter is added only when its name occurs in the clause. When no @preprice
            // name appears at all, no product row is read.
            if (strUpdate.IndexOf("@preprice1") >= 0)
                dbHelper.AddParameter("@preprice1", preprice);
            if (strUpdate.IndexOf("@preprice2") >= 0)
                dbHelper.AddParameter("@preprice2", preprice2);
            if (strUpdate.IndexOf("@preprice3") >= 0)
                dbHelper.AddParameter("@preprice3", preprice3);
            if (strUpdate.IndexOf("@preprice4") >= 0)
                dbHelper.AddParameter("@preprice4", preprice4);
        }
    }
}

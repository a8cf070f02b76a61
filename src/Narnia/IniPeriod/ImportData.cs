/*
 * Imports opening stock for one warehouse from an uploaded Excel sheet. Import first checks the
 * warehouse, then GetExcelData reads the first worksheet into a string table with renamed columns,
 * and each row is validated: soft problems go into the caller's error list and the row is skipped,
 * while format or property problems throw and end the import. The warehouse's existing opening
 * stock is deleted just before the first accepted row is written. Rows with property values get a
 * detail row each, while their per-product totals build up in memory and are written after the
 * loop.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using Top4Net;
using Carpa.Web.Script;
using Aspose.Excel;

namespace Narnia.IniPeriod {
    #region 期初商品库存导入

    public class ImportData {

        /// <summary>
        /// Parameters are added to this helper right before each query that uses them.
        /// </summary>
        private DbHelper dbHelper;
        //错误列表
        private HashObjectList hasErrorList;
        private Stream fileExcel;//上传文件
        private IDictionary<string, object> indexes = new Dictionary<string, object>();
        private HashObject indexUserCode = new HashObject();

        /// <summary>
        /// The error list belongs to the caller and is filled in place, so the caller reads the
        /// rejected rows from its own list after Import returns.
        /// </summary>
        public ImportData(DbHelper dbhelper, Stream file, HashObjectList errorList) {
            dbHelper = dbhelper;
            fileExcel = file;
            hasErrorList = errorList;
        }

        /// <summary>
        /// Throws when the warehouse id is empty or does not match exactly one leaf (sonnum=0)
        /// warehouse of the current profile; otherwise walks every data row of the sheet.
        /// </summary>
        public void Import(string ktypeid) {

            ulong profileId = AppUtils.GetProfileId();
            if (String.IsNullOrEmpty(ktypeid)) {
                throw new Exception("获取仓库错误！");
            }
            dbHelper.AddParameter("@ktypeid", ktypeid);
            dbHelper.AddParameter("@profileid", profileId);
            if (dbHelper.Select("SELECT * FROM stock WHERE profileid=@profileid AND sonnum=0 AND id=@ktypeid").Count != 1) {
                throw new Exception("获取仓库信息错误!");
            }
            //加载EXCEL文件
            DataTable Dt = GetExcelData();
            StringBuilder sb = new StringBuilder();
            bool isDel = false;
            HashObject hasKpriceAvgGoods = new HashObject();//暂存有属性的商品数据
            bool isError = false;
            // Each error entry records the zero-based data row index as a string, a short title
            // and a message, and the row is then skipped.
            for (int i = 0; i < Dt.Rows.Count; i++) {
                string fullname = Dt.Rows[i]["fullname"].ToString();
                if (string.IsNullOrEmpty(Dt.Rows[i]["ptypeid"].ToString())) {
                    hasErrorList.Add(new HashObject(new string[] { "row", "fullname", "error" }, new string[] { i.ToString(),"编码为空" ,"【" + fullname +"】的商品编码不能为空" }));
                    isError = true;
                    continue;
                }

                string goodsId = Dt.Rows[i]["ptypeid"].ToString();

                dbHelper.AddParameter("@ptypeid", goodsId);
                dbHelper.AddParameter("@profileid", profileId);
                // The product must be a leaf product (sonnum=0) of this profile, found exactly
                // once by its id.
                IHashObjectList ptypelist = dbHelper.Select("SELECT id FROM ptype WHERE id=@ptypeid AND sonnum=0 AND profileid=@profileid");

                if (ptypelist.Count != 1) {
                    hasErrorList.Add(new HashObject(new string[] { "row", "fullname", "error" }, new string[] { i.ToString(),"【" + fullname +"】商品无效" ,"【" + fullname +"】商品ID在数据库中无法找到，可能已删除或者用户修改了导出商品模板中的禁改字段" }));
                    isError = true;
                    continue;
                }

                string prop1 = "";
                string prop2 = "";
                // Property columns are read only for the G5 product with properties enabled; blank
                // property cells become "0", meaning no value, and CheckPropIsUse may throw and
                // stop the whole import.
                if (ProductController.Product == Product.G5 && AppUtils.PTypePropInfos.GetPropEnabled()) {
                    prop1 = Dt.Rows[i]["prop1"].ToString();
                    prop2 = Dt.Rows[i]["prop2"].ToString();
                    prop1 = string.IsNullOrEmpty(prop1) ? "0" : prop1;
                    prop2 = string.IsNullOrEmpty(prop2) ? "0" : prop2;
                    CheckPropIsUse(Dt, i, fullname, prop1, prop2);
                }
                else {
                    prop1 = "0";
                    prop2 = "0";
                }

                // Blank quantity and price cells count as zero.
                string qty = Dt.Rows[i]["qty"].ToString();
                qty = ((qty == "") ? "0" : qty);
                string price = Dt.Rows[i]["price"].ToString();
                price = ((price == "") ? "0" : price);
                // A value that is not a plain decimal, such as "1,000" or "1e3", aborts the whole
                // import, while "12.5", "-3" and "7." pass.
                Regex regex = new Regex(@"^-?\d+(\.)?\d*$");
                if (!regex.IsMatch(qty)) {
                    if (qty != "" || price != "") {   //若这两个字段都为空得话则不进行下面操纵
                        throw new Exception("导入出错，目前只支持使用Microsoft Office对模板文件进行编辑");
                    }
                }
                if (!regex.IsMatch(price)) {
                    if (qty != "" || price != "") {
                        throw new Exception("导入出错，目前只支持使用Microsoft Office对模板文件进行编辑");
                    }
                }

                // kprice is parsed from the qty column and kpriceAvg from the price column; ktotal
                // is their product, e.g. quantity 4 at price 2.5 gives 10.
                decimal kprice = string.IsNullOrEmpty(qty) ? 0 : decimal.Parse(qty);
                decimal kpriceAvg = string.IsNullOrEmpty(price) ? 0 : decimal.Parse(price);
                decimal ktotal = kprice * kpriceAvg;

                // Rows with both quantity and price zero are passed over without an error entry.
                if (kprice == 0 && kpriceAvg == 0) {
                    continue;
                }

                if (kprice < 0) {
                    hasErrorList.Add(new HashObject(new string[] { "row", "fullname", "error" }, new string[] { i.ToString(), "数量无效", "【" + fullname + "】的数量为负数，不会被导入" }));
                    isError = true;
                    continue;
                }

                // A zero quantity with a non-zero price is reported and skipped.
                if (kprice == 0) {
                    if (kpriceAvg != 0) {
                        hasErrorList.Add(new HashObject(new string[] { "row", "fullname", "error" }, new string[] { i.ToString(), "数量无效", "【" + fullname + "】的数量为0，不会被导入" }));
                    }
                    isError = true;
                    continue;
                }
                if (kpriceAvg < 0) {
                    hasErrorList.Add(new HashObject(new string[] { "row", "fullname", "error" }, new string[] { i.ToString(), "成本价无效", "【" + fullname + "】的成本价为负数，不会被导入" }));
                    isError = true;
                    continue;
                }

                // The warehouse's previous opening stock, header and detail rows, is deleted once
                // and only when a row passes all checks, so a sheet with no valid rows leaves the
                // old data in place.
                if (!isDel) { //如果没有删除过记录，则做删除操作

                    dbHelper.AddParameter("@ktypeid", ktypeid);
                    dbHelper.AddParameter("@profileid", profileId);
                    dbHelper.ExecuteNonQuerySQL("DELETE from inigoodsstocks WHERE profileid=@profileid and ktypeid=@ktypeid;" +
                        "DELETE from inigoodsstocks_detail WHERE profileid=@profileid and ktypeid=@ktypeid;");
                    isDel = true;
                }
                if (string.IsNullOrEmpty(prop1) && string.IsNullOrEmpty(prop2)) {//无属性记录每次都插入goodsstocks表

                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data.Add("ptypeid", goodsId);
                    data.Add("ktypeid", ktypeid);
                    // Quantity and price are rounded to 4 decimals and the total to 2.
                    data.Add("qty", Math.Round(kprice, 4));
                    data.Add("price", Math.Round(kpriceAvg, 4));
                    data.Add("total", Math.Round(ktotal, 2));
                    data.Add("profileid", profileId);
                    dbHelper.Insert("inigoodsstocks", data);
                }
                else {//暂存，循环结束后插入表
                    // Rows for the same product merge into a weighted average: quantity 2 with
                    // total 20, then quantity 3 with total 36, give quantity 5, total 56 and price
                    // 11.2.
                    if (hasKpriceAvgGoods.ContainsKey(goodsId)) {
                        Pinfo pcost = hasKpriceAvgGoods.GetValue<Pinfo>(goodsId);
                        pcost.qty += kprice;
                        pcost.total += ktotal;
                        pcost.price = pcost.total / pcost.qty;
                    }
                    else {
                        Pinfo pcost = new Pinfo();
                        pcost.qty = kprice;
                        pcost.price = kpriceAvg;
                        pcost.total = ktotal;
                        hasKpriceAvgGoods.Add(goodsId, pcost);
                    }

                    //明细表每次都插入数据
                    Dictionary<string, object> datadetail = new Dictionary<string, object>();
                    datadetail.Add("ptypeid", goodsId);
                    datadetail.Add("ktypeid", ktypeid);
                    // Property ids go into the detail row only when properties are enabled, with
                    // the third property set to 0.
                    if (ProductController.Product == Product.G5 && AppUtils.PTypePropInfos.GetPropEnabled()) {
                        datadetail.Add("prop1", prop1);
                        datadetail.Add("prop2", prop2);
                        datadetail.Add("prop3", 0);
                    }
                    datadetail.Add("qty", Math.Round(kprice, 4));
                    datadetail.Add("profileid", profileId);
                    dbHelper.Insert("inigoodsstocks_detail", datadetail);
                }

            }

            //插入有属性的商品数据
            foreach (KeyValuePair<string, object> goodsItem in hasKpriceAvgGoods) {
                Pinfo pcost = (Pinfo)goodsItem.Value;
                // Entries whose summed quantity is zero are not written; each other product gets
                // one inigoodsstocks row with its merged quantity, average price and total,
                // rounded as single rows are.
                if (pcost.qty == 0) {
                    continue;
                }
                Dictionary<string, object> datadetail = new Dictionary<string, object>();
                datadetail.Add("ptypeid", goodsItem.Key);
                datadetail.Add("ktypeid", ktypeid);
                datadetail.Add("qty", Math.Round(pcost.qty, 4));
                datadetail.Add("price", Math.Round(pcost.price, 4));
                datadetail.Add("total", Math.Round(pcost.total, 2));
                datadetail.Add("profileid", profileId);
                dbHelper.Insert("inigoodsstocks", datadetail);
            }
        }

        //检查属性是否可用
        private void CheckPropIsUse(DataTable Dt, int i, string fullname, string prop1, string prop2) {
            // The enabled flags are compared as the strings "True" and "False": an enabled
            // property needs a non-zero value and a disabled one must stay "0", and any mismatch
            // throws with the product name.
            dbHelper.AddParameter("@id", Dt.Rows[i]["ptypeid"]);
            DataRow dr = dbHelper.ExecuteFirstRowSQL("select prop1_enabled,prop2_enabled from ptype where id=@id");
            if (dr["prop1_enabled"].ToString() == "False") if (prop1 != "0") throw new Exception("商品[" + fullname + "]的属性1已被禁用");
            if (dr["prop1_enabled"].ToString() == "True") if (prop1 == "0") throw new Exception("商品[" + fullname + "]的属性1未提供值");

            if (dr["prop2_enabled"].ToString() == "False") if (prop2 != "0") throw new Exception("商品[" + fullname + "]的属性2已被禁用");
            if (dr["prop2_enabled"].ToString() == "True") if (prop2 == "0") throw new Exception("商品[" + fullname + "]的属性2未提供值");

            // Non-zero values must also be registered for this product; the sheet's third and
            // fourth columns supply the names shown in the error message.
            if(prop1!="0") CheckPtypePropValueExist(dbHelper, DbHelper.ParseCuid(Dt.Rows[i]["ptypeid"]), fullname, 1, ulong.Parse(prop1), Dt.Rows[i][2].ToString());
            if(prop2!="0") CheckPtypePropValueExist(dbHelper, DbHelper.ParseCuid(Dt.Rows[i]["ptypeid"]), fullname, 2, ulong.Parse(prop2), Dt.Rows[i][3].ToString());
        }
        //检查商品属性是否存在
        static void CheckPtypePropValueExist(DbHelper dbHelper, ulong ptypeid, string pfullname, ulong propid, ulong value, string propname) {
            // Looks up the property title for the message, then throws unless a
            // ptype_ptypepropvalues row of this profile matches the product, property number and
            // value.
            string proptitle = AppUtils.PTypePropInfos.GetPropTitle(propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@propid", propid);
            dbHelper.AddParameter("@value", value);
            IHashObject o = dbHelper.SelectFirstRow(@"select * from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and 
                       propid=@propid and value=@value limit 1");
            if (o == null) {
                string error = string.Format("商品【{0}】中【{1}】属性值【{2}】被移除，不能保存！请检查！", pfullname, proptitle, propname);
                throw new Exception(error);
            }
        }

        /// <summary>
        /// Sets the Aspose license, opens the upload and reads only the first worksheet; an
        /// ExcelException becomes a file format message and any other open failure a generic
        /// editing message.
        /// </summary>
        private DataTable GetExcelData() {
            License lc = new License();
            lc.SetLicense("Aspose.Excel.lic");
            Cells cells;
            DataTable Dt = new DataTable();
            Excel myexcel = new Excel();
            try {
                myexcel.Open(fileExcel);
                cells = myexcel.Worksheets[0].Cells;
            }
            catch (Aspose.Excel.ExcelException) {
                throw new Exception("无法读取文件，请确认文件格式为MS-Excel");
            }
            catch (Exception) {
                throw new Exception("导入出错，目前只支持使用Microsoft Office对模板文件进行编辑！");
            }
            try {
                // Exports the used range as strings with the first row as column names, then
                // renames the template headers to the names Import reads; a missing header throws
                // and is reported as a template mismatch. Property headers are renamed only when
                // Import will read them.
                Dt = cells.ExportDataTableAsString(0, 0, cells.MaxDataRow + 1, cells.MaxDataColumn + 1, true);
                Dt.Columns["商品数量"].ColumnName = "qty";
                if (ProductController.Product == Product.G5 && AppUtils.PTypePropInfos.GetPropEnabled()) {
                    Dt.Columns["属性1编码(禁改)"].ColumnName = "prop1";
                    Dt.Columns["属性2编码(禁改)"].ColumnName = "prop2";
                }
                Dt.Columns["商品ID(禁改)"].ColumnName = "ptypeid";
                Dt.Columns["成本均价"].ColumnName = "price";
                Dt.Columns["商品名称(禁改)"].ColumnName = "fullname";
            }
            catch {
                throw new Exception("库存期初的输入格式与模板格式不一致,请检查!");
            }

            return Dt;
        }

    }

    #endregion
}

/*
 * Lists product SKUs with their full barcodes and cross-reference codes, and saves edits to those
 * two codes. Initialize checks view power, prepares property settings and marks the grid read-only
 * when the user lacks modify power. The pager source builds a filtered query over ptype_sku joined
 * to the product and up to three property values. AfterSelect then replaces the unit name for SKUs
 * on unit 2 or 3. SaveFullBarcode and SaveXcode each update one SKU, turn a duplicate-key error
 * into a message, and return an empty string on success.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo2
{
    /// <summary>
    /// 基础资料_商品管理_条码列表
    /// </summary>
    [NeedLogin]
    public class PTypeBarcodeList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBarcodeList, LimitAction.ViewOrExecute);
            AppUtils.PreparePTypePropInfosContext(Context);
            Context["dataSource"] = new PTypeBarcodeListPagerSource(AppUtils.ConnectionString);
            Context["readonly"] = !UserLimitPower.GetLoginUserPower(LimitName.PTypeBarcodeList, LimitAction.ModifyOrDelete);
        }

        /// <summary>
        /// 保存修改的全称条码
        /// </summary>
        [WebMethod]
        public string SaveFullBarcode(ulong skuId, ulong ptypeId, int unit, string fullbarcode) {
            // The SKU update and, when properties are off, the matching product or unit-price
            // update commit or roll back together.
            DbHelper.BeginTransaction();
            try {
                // A cleared barcode is stored on the SKU as NULL rather than as an empty string.
                if (fullbarcode == string.Empty) fullbarcode = null;

                DbHelper.AddParameter("@id", skuId);
                DbHelper.AddParameter("@fullbarcode", fullbarcode);
                DbHelper.ExecuteNonQuerySQL(@"update ptype_sku set fullbarcode=@fullbarcode where id=@id;");

                // With properties disabled, the barcode is also copied to the unit's record: unit
                // 1 to ptype, other units to unitprice matched by ucode.
                if (!AppUtils.PTypePropInfos.GetPropEnabled()) {
                    string sql;
                    if(unit == 1){
                        sql = "update ptype set barcode=@fullbarcode where id=@ptypeid";
                    }else{
                        sql = "update unitprice set barcode=@fullbarcode where ptypeid=@ptypeid and ucode=@unit";
                    }

                    // Those tables receive an empty string rather than NULL for a cleared barcode.
                    if (fullbarcode == null) fullbarcode = string.Empty;
                    DbHelper.AddParameter("@ptypeid", ptypeId);
                    DbHelper.AddParameter("@unit", unit);
                    DbHelper.AddParameter("@fullbarcode", fullbarcode);
                    DbHelper.ExecuteNonQuerySQL(sql);
                }
                DbHelper.CommitTransaction();
            }
            catch (Exception ex) {
                DbHelper.RollbackTransaction();
                // A duplicate-key error from any of the updates is rolled back and returned as a
                // message naming the barcode; any other error is rethrown after the rollback.
                if (ex.Message.Contains("Duplicate entry")) {
                    return string.Format("输入的条码【{0}】已经存在，修改失败！", fullbarcode);
                }
                else {
                    throw;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 保存商品对照码
        /// </summary>
        [WebMethod]
        public string SaveXcode(ulong skuId, string xcode) {
            // An empty code is stored as NULL, the same as the full barcode.
            if (xcode == string.Empty) xcode = null;

            try {
                DbHelper.AddParameter("@id", skuId);
                DbHelper.AddParameter("@xcode", xcode);
                DbHelper.ExecuteNonQuerySQL(@"update ptype_sku set xcode=@xcode where id=@id");
            }
            catch (Exception ex) {
                // A duplicate code is reported as a message instead of an exception; the caller
                // treats an empty string as success.
                if (ex.Message.Contains("Duplicate entry")) {
                    return string.Format("输入的对照码【{0}】已经存在，修改失败！", xcode);
                }
                else {
                    throw;
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// 基础资料_商品管理_条码列表
    /// </summary>
    [Serializable]
    public class PTypeBarcodeListParams
    {
        /// <summary>
        /// These are filter values from the page; an empty string or a zero id means that filter is
        /// not applied.
        /// </summary>
        public string pfullname = string.Empty;
        public ulong prop1 = 0;
        public ulong prop2 = 0;
        public ulong prop3 = 0;
        public string barcode = string.Empty;
        public string xcode = string.Empty;
    }

    /// <summary>
    /// 基础资料_商品管理_条码列表
    /// </summary>
    [Serializable]
    public class PTypeBarcodeListPagerSource : SqlPagerDataSource<PTypeBarcodeListParams>, ISqlPagerDataAfterSelect {
        public PTypeBarcodeListPagerSource(string connStr)
            : base(connStr) {
        }

        /// <summary>
        /// Each filled filter adds one AND condition with its parameter, and the combined text
        /// replaces {0} in the WHERE clause. Name, barcode and code filters use LIKE on the value
        /// returned by GetLikeStr.
        /// </summary>
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams) {
            string sql = @"select s.id, s.ptypeid, s.prop1, s.prop2, s.prop3,s.unit,
                                  ifnull(s.fullbarcode, '') fullbarcode, 
                                  ifnull(s.xcode, '') xcode,
                                  p.fullname as pfullname, p.p_barcode, p.unit1 as ptypeunit,
                                  p.standard, p.type,
                                  case p.p_bartype when '9' then 0 else 1 end as createtype,   
                                  v1.barcode as prop1barcode, v1.name as prop1name,  
                                  v2.barcode as prop2barcode, v2.name as prop2name, 
                                  v3.barcode as prop3barcode, v3.name as prop3name
                           from ptype_sku s
                           left join ptype p on s.ptypeid=p.id
                           left join ptype_propvalue v1 on s.prop1=v1.id
                           left join ptype_propvalue v2 on s.prop2=v2.id
                           left join ptype_propvalue v3 on s.prop3=v3.id
                           where s.profileid=@profileid {0}
                           order by p.id,s.id";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string whereClause = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.pfullname)) {
                whereClause += " and p.fullname like @pfullname ";
                dbHelper.AddParameter("@pfullname", AppUtils.GetLikeStr(queryParams.pfullname));
            }
            if (queryParams.prop1 != 0) {
                whereClause += " and s.prop1=@prop1 ";
                dbHelper.AddParameter("@prop1", queryParams.prop1);
            }
            if (queryParams.prop2 != 0) {
                whereClause += " and s.prop2=@prop2 ";
                dbHelper.AddParameter("@prop2", queryParams.prop2);
            }
            if (queryParams.prop3 != 0) {
                whereClause += " and s.prop3=@prop3 ";
                dbHelper.AddParameter("@prop3", queryParams.prop3);
            }
            if (!string.IsNullOrEmpty(queryParams.barcode)) {
                whereClause += " and s.fullbarcode like @barcode ";
                dbHelper.AddParameter("@barcode", AppUtils.GetLikeStr(queryParams.barcode));
            }

            if (!string.IsNullOrEmpty(queryParams.xcode)) {
                whereClause += " and s.xcode like @xcode ";
                dbHelper.AddParameter("@xcode", AppUtils.GetLikeStr(queryParams.xcode));
            }
            // Only fixed condition text goes into the SQL string; the filter values travel as
            // parameters.
            sql = string.Format(sql, whereClause);
            pagerParams.SelectClause = sql;
        }

        /// <summary>
        /// Runs over each fetched page. Unit must be 1 to 3: unit 1 keeps the product's unit1 name,
        /// while units 2 and 3 read uname from unitprice into ptypeunit. A unit out of range or a
        /// missing unitprice row raises an error for the whole page.
        /// </summary>
        public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list) {
            foreach (IHashObject h in list) {
                int unit = AppUtils.FetchValue<int>(h, "unit");
                AppUtils.CheckError(unit < 1 || unit > 3, "错误的商品单位数据，商品可能已经被删除！");
                if (unit == 1) {
                    continue;
                }
                // Parameters are set again before each lookup, so each query uses the current
                // row's product and unit.
                dbHelper.AddParameter("@ptypeid", h["ptypeid"]);
                dbHelper.AddParameter("@ucode", unit);
                IHashObject unitprice = dbHelper.SelectFirstRow("select uname from unitprice where ptypeid=@ptypeid and ucode=@ucode");
                AppUtils.CheckError(unitprice == null, "错误的商品单位数据！");
                h["ptypeunit"] = unitprice["uname"];
            }
        }
    }
}

/*
 * Rebuilds the full barcodes of the SKUs that use one property value. Execute loads those SKUs
 * with their product and property barcodes, swaps in the unit barcode for units 2 and 3, and
 * assembles each full barcode from the product's barcode-type pattern. It then deletes and
 * reinserts the SKU rows. The steps must run in this order, since each one reads columns set by
 * the step before.
 */
using System;
using System.Linq;
using System.Text;
using Carpa.Web.Script;
using Narnia;

namespace Narnia.BaseInfo2
{
    /// <summary>
    /// 属性值条码自动更修算法
    /// </summary>
    public class PropValueBarcodeUpdater
    {
        DbHelper dbHelper;

        public PropValueBarcodeUpdater(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }


        public void Execute(UInt64 propId, UInt64 valueId)
        {
            IHashObjectList skuList = GetNeedUpdateSkuList(propId, valueId);
            ReadUnitBarcode(skuList);
            CreateFullBarcode(skuList);
            UpdateSkuBarcodeToDb(skuList);
        }

        /// <summary>
        /// 获取需要更新的sku对象列表
        /// </summary>
        /// <param name="propId"></param>
        /// <param name="valueId"></param>
        private IHashObjectList GetNeedUpdateSkuList(UInt64 propId, UInt64 valueId)
        {
            // Only SKUs that already have a full barcode, on products whose barcode type is not
            // '9', are picked, so createtype is 1 on every row returned.
            string sql = @"select s.*,
            		                                  p.fullname as pfullname, p.p_barcode, p.barcode as unit_barcode, p.p_bartype,
            		                                  case p.p_bartype when '9' then 0 else 1 end as createtype,
            		                                  v1.barcode as prop1barcode, v1.name as prop1name,
            		                                  v2.barcode as prop2barcode, v2.name as prop2name,
            		                                  v3.barcode as prop3barcode, v3.name as prop3name
            		                           from ptype_sku s
            		                           left join ptype p on s.ptypeid=p.id
            		                           left join ptype_propvalue v1 on s.prop1=v1.id
            		                           left join ptype_propvalue v2 on s.prop2=v2.id
            		                           left join ptype_propvalue v3 on s.prop3=v3.id
            		                           where s.profileid=@profileid and p.p_bartype<>'9' and s.fullbarcode IS NOT NULL ";

            // propId picks the column by number: 2 gives "and prop2=@valueid"; only 1 to 3 match a
            // column here.
            sql += string.Format(" and prop{0}=@valueid", propId);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@valueid", valueId);

            return dbHelper.Select(sql);
        }

        private void CreateFullBarcode(IHashObjectList skuList)
        {
            string colName;

            foreach (IHashObject sku in skuList)
            {
                StringBuilder barcode = new StringBuilder();
                barcode.Append(sku.GetValue<string>("p_barcode"));

                // The barcode type is read as a digit pattern appended after the product barcode:
                // '8' adds the unit barcode, and any other digit c adds prop{c}barcode. Pattern
                // "18" with p_barcode A, prop1barcode B and unit_barcode C yields ABC.
                string barType = sku.GetValue<string>("p_bartype");
                foreach (char c in barType)
                {
                    switch (c)
                    {
                        case '8':
                            barcode.Append(sku.GetValue<string>("unit_barcode"));
                            break;
                        default:
                            // Only digits 1, 2 and 3 name columns that the select returns.
                            colName = string.Format("prop{0}barcode", c);
                            barcode.Append(sku.GetValue<string>(colName));
                            break;
                    }
                }

                sku["fullbarcode"] = barcode.ToString();
            }
        }

        /// <summary>
        /// 读取商品单位条码
        /// </summary>
        /// <param name="skuList"></param>
        private void ReadUnitBarcode(IHashObjectList skuList)
        {
            foreach (IHashObject sku in skuList)
            {
                // Unit 1 keeps the product barcode already loaded as unit_barcode; units 2 and 3
                // read theirs from unitprice by ucode, and any unit outside 1 to 3 is reported as
                // an error.
                int unit = AppUtils.FetchValue<int>(sku, "unit");
                AppUtils.CheckError(unit < 1 || unit > 3, "错误的商品单位数据，商品可能已经被删除！");

                if (unit == 1)
                    continue;

                dbHelper.AddParameter("@ptypeid", sku["ptypeid"]);
                dbHelper.AddParameter("@ucode", unit);
                IHashObject barcodeObj = dbHelper.SelectFirstRow("select barcode from unitprice where ptypeid=@ptypeid and ucode=@ucode");

                AppUtils.CheckError(barcodeObj == null, "错误的商品单位数据！");
                sku["unit_barcode"] = barcodeObj["barcode"];
            }
        }

        /// <summary>
        /// 将全条码更新到dbo.ptype_sku表中
        /// </summary>
        /// <param name="skuList"></param>
        private void UpdateSkuBarcodeToDb(IHashObjectList skuList)
        {
            //先全部删除
            foreach (IHashObject sku in skuList)
            {
                // Every row is deleted before any insert, so SKUs whose new barcodes take each
                // other's old values do not clash during the reinsert; the same ids are reused.
                dbHelper.Delete("ptype_sku", "id", sku["id"]);
            }

            UInt64 profileId = AppUtils.GetProfileId();

            //将自动生成的条码更新到dbo.ptype_sku表中
            foreach (IHashObject sku in skuList)
            {
                try
                {
                    IHashObject headSku = new HashObject();

                    headSku["id"] = sku["id"];
                    headSku["ptypeid"] = sku["ptypeid"];
                    headSku["prop1"] = sku["prop1"];
                    headSku["prop2"] = sku["prop2"];
                    headSku["prop3"] = sku["prop3"];
                    headSku["unit"] = sku["unit"];
                    headSku["fullbarcode"] = sku["fullbarcode"];
                    headSku["profileid"] = profileId;

                    dbHelper.Insert("ptype_sku", headSku);
                }
                catch (Exception ex)
                {
                    // A duplicate-key error, recognised by its message text, becomes a message
                    // naming the generated barcode; other errors are rethrown unchanged.
                    if (ex.Message.Contains("Duplicate entry"))
                        throw new Exception(string.Format("自动生成的条码【{0}】已经存在，修改条码保存失败！", sku["fullbarcode"]));
                    else
                        throw;
                }
            }
        }
    }
}

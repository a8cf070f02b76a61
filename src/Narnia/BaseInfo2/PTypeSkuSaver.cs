/*
 * Regenerates the ptype_sku rows of one product as the Cartesian product of its three property
 * value lists and its units. Each new SKU carries over its earlier fullbarcode and xcode, and
 * unless p_bartype is "9" a new fullbarcode is composed from the product barcode, the property
 * value barcodes and the unit barcodes. SavePTypeSkus takes the lists from a submitted product
 * object, while RebuildPTypeSkus reads them from the database. Both then run BuildSku,
 * BuildFullBarcode and SaveSkuToDb in that order, because the old rows must be read before
 * SaveSkuToDb deletes them. All queries share one DbHelper, whose parameters are added just before
 * each call, and are scoped by profileid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Script;

namespace Narnia.BaseInfo2
{
    public class PTypeSkuSaver
    {
        DbHelper dbHelper;
        /// <summary>
        /// profileid scopes the queries and is written into each new SKU. propEnabled decides
        /// whether an empty product barcode clears all generated barcodes and whether the
        /// duplicate-barcode message gets its prefix.
        /// </summary>
        ulong profileid;
        bool propEnabled;
        public PTypeSkuSaver(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            this.profileid = AppUtils.GetProfileId();
            this.propEnabled = AppUtils.PTypePropInfos.GetPropEnabled();
        }
        /// <summary>
        /// Lets the caller supply the profile and the property switch instead of reading them from
        /// AppUtils.
        /// </summary>
        public PTypeSkuSaver(DbHelper dbHelper, ulong profileid, bool propEnabled)
        {
            this.dbHelper = dbHelper;
            this.profileid = profileid;
            this.propEnabled = propEnabled;
        }
        #region   PTypeSkus
        public void SavePTypeSkus(IHashObject ptype)
        {
            ulong ptypeid = ptype.GetValue<ulong>("id");
            // Each entry's id is a property value id. A null list is treated as empty by both
            // Descartes and LoadPropValueBarcodes.
            IList values1 = ptype.GetValue<IList>(string.Format("prop{0}values", 1));
            IList values2 = ptype.GetValue<IList>(string.Format("prop{0}values", 2));
            IList values3 = ptype.GetValue<IList>(string.Format("prop{0}values", 3));
            // GetUnits drops unnamed units other than ucode 1 before the Cartesian product is
            // built.
            IList units = GetUnits(ptype);
            IHashObjectList new_skuList = BuildSku(ptypeid, values1, values2, values3, units);
            BuildFullBarcode(ptype, values1, values2, values3, units, new_skuList);
            SaveSkuToDb(ptypeid, new_skuList);
        }
        public void RebuildPTypeSkus(ulong ptypeId)
        {
            dbHelper.AddParameter("@id", ptypeId);
            IHashObject ptype = dbHelper.SelectFirstRow("select * from ptype where id=@id");
            // These rows carry id, name and barcode, but BuildSku uses only id, and
            // CreateFullBarcode re-reads the barcodes by those ids.
            IList values1 = (IList)LoadPropValueBarcodes(ptypeId, 1);
            IList values2 = (IList)LoadPropValueBarcodes(ptypeId, 2);
            IList values3 = (IList)LoadPropValueBarcodes(ptypeId, 3);
            IList units = GetUnits(ptypeId);
            IHashObjectList new_skuList = BuildSku(ptypeId, values1, values2, values3, units);
            BuildFullBarcode(ptype, values1, values2, values3, units, new_skuList);
            SaveSkuToDb(ptypeId, new_skuList);
        }

        void BuildFullBarcode(IHashObject ptype, IList values1, IList values2, IList values3, IList units, IHashObjectList new_skuList)
        {
            string bartype = ptype.GetValue<string>("p_bartype");
            // Old values are copied first, so with bartype "9" every SKU keeps its stored
            // fullbarcode and xcode. Otherwise CreateFullBarcode overwrites fullbarcode, while the
            // carried-over xcode stays.
            ReadOldFullBarcode(ptype, new_skuList);
            if (bartype != "9")
            {
                CreateFullBarcode(ptype, values1, values2, values3, units, new_skuList, bartype);
            }
        }
        void CreateFullBarcode(IHashObject ptype, IList values1, IList values2, IList values3, IList units, IHashObjectList new_skuList, string bartype)
        {
            string p_barcode = ptype.GetValue<string>("p_barcode");
            // Barcodes are composed when properties are off, or when they are on and the product
            // has a barcode. With properties on and no product barcode, every SKU's fullbarcode is
            // cleared instead.
            if (propEnabled && !string.IsNullOrEmpty(p_barcode) || !propEnabled)
            {
                IHashObject propbarcodes = new HashObject();
                propbarcodes["barcodes1"] = LoadPropValueBarcodes(values1, "id");
                propbarcodes["barcodes2"] = LoadPropValueBarcodes(values2, "id");
                propbarcodes["barcodes3"] = LoadPropValueBarcodes(values3, "id");

                StringBuilder builder;
                IHashObject unit;
                IHashObjectList barcodes;
                IHashObject barcode;
                foreach (IHashObject sku in new_skuList)
                {
                    builder = new StringBuilder();
                    builder.Append(p_barcode);
                    // Each character of bartype adds one segment in order. '8' appends the SKU's
                    // unit barcode, and any other character c appends the barcode of the value in
                    // prop c. For example, bartype "18" with p_barcode "A", a prop1 value barcode
                    // "R" and a unit barcode "B" gives "ARB".
                    foreach (char c in bartype)
                    {
                        switch (c)
                        {
                            case '8':
                                unit = ((IHashObjectList)units).Find("ucode", sku.GetValue<int>("unit"));
                                builder.Append(unit.GetValue<string>("barcode"));
                                break;
                            default:
                                barcodes = (IHashObjectList)(propbarcodes["barcodes" + c.ToString()]);
                                barcode = barcodes.Find("id", sku.GetValue<ulong>("prop" + c.ToString()));
                                // A SKU whose prop is 0, because its property list was empty,
                                // finds no value and adds nothing for that segment.
                                if (barcode != null) builder.Append(barcode.GetValue<string>("barcode"));
                                break;
                        }
                    }
                    sku["fullbarcode"] = builder.ToString();
                }
            }
            else if (propEnabled && string.IsNullOrEmpty(p_barcode))
            {
                foreach (IHashObject sku in new_skuList)
                {
                    sku["fullbarcode"] = null;
                }
            }
        }
        void ReadOldFullBarcode(IHashObject ptype, IHashObjectList new_skuList)
        {
            // The product's current SKUs get the same findkey format as the new ones, so a SKU
            // with the same product, three property values and unit picks up its earlier
            // fullbarcode and xcode. Unmatched new SKUs start with an empty fullbarcode.
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ptypeid", ptype["id"]);
            IHashObjectList old_skuList = dbHelper.Select("select * from ptype_sku where profileid=@profileid and ptypeid=@ptypeid");
            BuildSkuFindKey(old_skuList);
            foreach (IHashObject sku in new_skuList)
            {
                sku["fullbarcode"] = string.Empty;
                IHashObject old = old_skuList.Find("findkey", sku["findkey"]);
                if (old != null)
                {
                    sku["fullbarcode"] = old.GetValue<string>("fullbarcode");
                    sku["xcode"] = old.GetValue<string>("xcode");
                }
            }
        }


        /// <summary>
        /// Returns the values assigned to the product for one property, joined to their names and
        /// barcodes.
        /// </summary>
        IHashObjectList LoadPropValueBarcodes(ulong ptypeId, ulong propId)
        {
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@propid", propId);
            dbHelper.AddParameter("@ptypeid", ptypeId);
            return dbHelper.Select(@"select v.id, v.name, v.barcode from ptype_ptypepropvalues s
                  join ptype_propvalue v on s.value=v.id 
                  where s.profileid=@profileid and s.propid=@propid and s.ptypeid=@ptypeid ");
        }

        IHashObjectList LoadPropValueBarcodes(IList propList, string key)
        {
            // An empty or null list returns an empty list without querying, which also avoids an
            // empty IN clause.
            if (propList == null || propList.Count == 0) return new HashObjectList();
            string sql = @"select id,name,barcode from ptype_propvalue 
                  where profileid=@profileid and id in ({0}) ";
            StringBuilder ids = new StringBuilder();
            int index = 0;
            foreach (IHashObject prop in propList)
            {
                // One numbered parameter is built per id, so three values give in (@id0,@id1,@id2)
                // and no id text is placed into the SQL.
                string name = "@id" + index++;
                if (ids.Length > 0) ids.Append(',');
                ids.Append(name);
                dbHelper.AddParameter(name, prop.GetValue<ulong>(key));
            }
            sql = string.Format(sql, ids.ToString());
            dbHelper.AddParameter("@profileid", profileid);
            return dbHelper.Select(sql);
        }

        void SaveSkuToDb(ulong ptypeid, IHashObjectList new_skuList)
        {
            // All existing SKUs of the product are deleted before the inserts, so the new list
            // fully replaces them, and each SKU gets a fresh id.
            dbHelper.Delete("ptype_sku", "ptypeid", ptypeid);
            string message;
            foreach (IHashObject sku in new_skuList)
            {
                try
                {
                    // findkey is only used for matching, so it is removed before the object is
                    // handed to Insert. Empty strings are then turned into null.
                    sku.Remove("findkey");
                    sku["id"] = DbHelper.NewCuid();
                    if (string.IsNullOrEmpty(sku.GetValue<string>("fullbarcode"))) sku["fullbarcode"] = null;
                    if (string.IsNullOrEmpty(sku.GetValue<string>("xcode"))) sku["xcode"] = null;
                    dbHelper.Insert("ptype_sku", sku);
                }
                catch (Exception ex)
                {
                    // A duplicate key on insert is reported as a new exception naming the SKU's
                    // fullbarcode, with a prefix when properties are enabled. Any other error is
                    // rethrown unchanged.
                    if (AppUtils.IsDuplicateKeyException(ex))
                    {
                        message = string.Format("条码【{0}】已经存在，商品保存失败！", sku["fullbarcode"]);
                        if (propEnabled) message = "自动生成的" + message;
                        throw new Exception(message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        IList GetUnits(IHashObject ptype)
        {
            IList units = ptype.GetValue<IList>("units");
            IHashObjectList newunits = new HashObjectList();
            int ucode;
            string uname;
            foreach (IHashObject unit in units)
            {
                ucode = unit.GetValue<int>("ucode");
                uname = unit.GetValue<string>("uname");
                // Unit 1 is always kept, and other units only when they have a name. ucode is
                // written back as an int, so Find and the Descartes key see one type.
                if (ucode == 1 || !string.IsNullOrEmpty(uname))
                {
                    unit["ucode"] = ucode;
                    newunits.Add(unit);
                }
            }
            return (IList)newunits;
        }

        IList GetUnits(ulong ptypeId)
        {
            // Unit 1 comes from the product's unit1 and barcode, and further units come from
            // unitprice. UNION also removes duplicate rows.
            string sql = @"SELECT 1 AS ucode,unit1 AS uname,barcode
                             FROM ptype p WHERE id=@ptypeid and profileid=@profileid
                           UNION
                           SELECT ucode,uname,barcode
                             FROM unitprice WHERE profileid=@profileid and ptypeid=@ptypeid";
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ptypeid", ptypeId);
            IHashObjectList units = dbHelper.Select(sql);
            foreach (IHashObject unit in units)
            {
                unit["ucode"] = unit.GetValue<int>("ucode");
            }
            return (IList)units;
        }

        #endregion  PTypeSkus

        #region   构建单位,颜色,尺码 笛卡尔集

        /// <summary>
        /// The lists are multiplied one after another. With two prop1 values, no prop2 or prop3
        /// values and two units, the result is 2×1×1×2 = 4 SKUs, and the empty lists contribute 0
        /// for their key.
        /// </summary>
        IHashObjectList BuildSku(ulong ptypeId, IList values1, IList values2, IList values3, IList units)
        {
            HashObjectList skuList = new HashObjectList();
            skuList = Descartes(skuList, values1, "id", "prop1");
            skuList = Descartes(skuList, values2, "id", "prop2");
            skuList = Descartes(skuList, values3, "id", "prop3");
            skuList = Descartes(skuList, units, "ucode", "unit");

            foreach (IHashObject sku in skuList)
            {
                sku["ptypeid"] = ptypeId;
                sku["profileid"] = profileid;
            }
            BuildSkuFindKey(skuList);
            return skuList;
        }

        void BuildSkuFindKey(IHashObjectList list)
        {
            foreach (IHashObject sku in list)
            {
                sku["findkey"] = string.Format("{0}_{1}_{2}_{3}_{4}", sku["ptypeid"], sku.GetValue<ulong>("prop1"), sku.GetValue<ulong>("prop2"), sku.GetValue<ulong>("prop3"), sku["unit"]);
            }
        }


        HashObjectList Descartes(IList destList, IList srcList, string srcKeyName, string destKeyName)
        {
            if (destList == null) destList = new HashObjectList();
            if (srcList == null) srcList = new HashObjectList();
            // Seeding an empty destination with one blank item lets the first call produce one
            // item per source entry.
            if (destList.Count == 0) destList.Add(new HashObject());
            HashObjectList buildingList = new HashObjectList();
            IHashObject newItem;
            foreach (IHashObject destItem in destList)
            {
                // An empty source still copies every destination item with the key set to 0, so
                // one empty dimension does not wipe out the whole list.
                if (srcList.Count == 0)
                {
                    newItem = destItem.Clone();
                    newItem[destKeyName] = 0;
                    buildingList.Add(newItem);
                }
                else
                {
                    foreach (IHashObject srcItem in srcList)
                    {
                        newItem = destItem.Clone();
                        newItem[destKeyName] = srcItem.GetValue<ulong>(srcKeyName);
                        buildingList.Add(newItem);
                    }
                }
            }
            return buildingList;
        }


        #endregion 构建单位,颜色,尺码 笛卡尔集
    }
}

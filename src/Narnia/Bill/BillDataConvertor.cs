/*
 * Regroups flat bill detail rows, one per property combination, into one row per dlyorder that
 * carries its property rows in a propdetails list.
 */
using System.Collections.Generic;
using System.Collections;
using Carpa.Web.Script;

namespace Narnia.Bill {
    public class BillDataConvertor {
        /// <summary>
        /// 把明细转为主表行，每行明细带属性
        /// </summary>
        public static IHashObjectList DetailToLevel(IList details) {
            IDictionary<ulong, IHashObject> rows = new Dictionary<ulong, IHashObject>();
            foreach (IHashObject detail in details) {
                ulong dlyorder = detail.GetValue<ulong>("dlyorder");

                if (!rows.ContainsKey(dlyorder)) {
                    IHashObject row = detail.Clone();
                    row.Remove("prop1");
                    row.Remove("prop2");
                    row.Remove("prop3");
                    row.Remove("prop1name");
                    row.Remove("prop2name");
                    row.Remove("prop3name");
                    row.Remove("d_assqty");
                    row.Remove("d_qty");

                    rows.Add(dlyorder, row);
                }

                IHashObject dest = rows[dlyorder];
                if (!dest.ContainsKey("propdetails")) {
                    dest.Add("propdetails", new HashObjectList());
                }

                IHashObjectList propdetails = (IHashObjectList)dest["propdetails"];

                // Every detail, including the first, adds one entry with its three property ids
                // and names, with d_assqty and d_qty renamed to assqty and qty.
                IHashObject prop = new HashObject();
                prop["dlyorder"] = detail["dlyorder"];
                prop["prop1"] = detail.GetValue<ulong>("prop1");
                prop["prop2"] = detail.GetValue<ulong>("prop2");
                prop["prop3"] = detail.GetValue<ulong>("prop3");
                prop["prop1name"] = detail.GetValue<string>("prop1name");
                prop["prop2name"] = detail.GetValue<string>("prop2name");
                prop["prop3name"] = detail.GetValue<string>("prop3name");

                prop["assqty"] = detail["d_assqty"];
                prop["qty"] = detail["d_qty"];

                propdetails.Add(prop);
            }
            HashObjectList result = new HashObjectList();
            // The output follows the Dictionary's Values, whose enumeration order is not
            // specified.
            result.AddRange(rows.Values);
            return result;
        }
        
    }
}

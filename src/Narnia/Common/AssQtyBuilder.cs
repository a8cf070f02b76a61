/*
 * Adds text columns to a table of rows that describe each auxiliary unit and express the base
 * quantity qty in those units. Build adds the unitx, unit2 and unit3 column pairs, while
 * BuildAssUnitX adds only unitx. The table must already hold sonnum, qty, uname1 to uname3 and
 * urate1 to urate3. The unitx text comes from all units sorted by rate, and unit2 and unit3 each
 * come from one unit's own rate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace Narnia.Common
{
    public class AssQtyBuilder
    {
        public static void Build(DataTable table)
        {
            AssQtyBuilder builder = new AssQtyBuilder();
            builder.BuildAssUnitData(table, true, true, true);
        }

        /// <summary>
        /// 构建辅助单位
        /// </summary>
        /// <param name="table"></param>
        public static void BuildAssUnitX(DataTable table)
        {
            AssQtyBuilder builder = new AssQtyBuilder();
            builder.BuildAssUnitData(table, true, false, false);
        }

        /// <summary>
        /// 构建辅助单位数据，应确保 uname * 和 urate * 及qty之前构建
        /// </summary>
        /// <param name="table"></param>
        private void BuildAssUnitData(DataTable table, bool build_unitx, bool build_unit2, bool build_unit3)
        {
            // Columns.Add throws DuplicateNameException for an existing name, so each table can be
            // built only once.
            if (build_unitx)
            {
                table.Columns.Add("unitx", typeof(string));
                table.Columns.Add("unitxqty", typeof(string));
            }

            if (build_unit2)
            {
                table.Columns.Add("unit2", typeof(string));
                table.Columns.Add("unit2qty", typeof(string));
            }

            if (build_unit3)
            {
                table.Columns.Add("unit3", typeof(string));
                table.Columns.Add("unit3qty", typeof(string));
            }

            foreach (DataRow row in table.Rows)
            {
                // sonnum must be a boxed int. Rows where it is above 0 are skipped and keep DBNull
                // in the new columns.
                if ((int)row["sonnum"] > 0) continue;
                if (build_unitx) BuildUnitxRow(row);
                if (build_unit2) BuildAssUnitRow(row, "2");
                if (build_unit3) BuildAssUnitRow(row, "3");
            }
        }

        private void BuildAssUnitRow(DataRow row, string flag)
        {
            string unit = "unit" + flag;
            string unitqty = "unit" + flag + "qty";
            string urate = "urate" + flag;
            // Casting DBNull to string throws, so these uname columns must hold strings. Example:
            // uname2 box, urate2 12, uname1 piece and qty 30 give "1box=12piece" and about
            // "2.5box", depending on AppUtils rounding and formatting.
            string uname1 = (string)row["uname" + flag];
            string uname = (string)row["uname1"];

            if (string.IsNullOrEmpty(uname1))
            {
                row[unit] = string.Empty;
                row[unitqty] = string.Empty;
            }
            else
            {
                row[unit] = string.Format("1{0}={1}{2}", uname1, AppUtils.DecimalToStr((decimal)row[urate]), uname);
                // A zero urate makes this division throw DivideByZeroException.
                row[unitqty] = AppUtils.DecimalToStr(AppUtils.Round((decimal)row["qty"] / (decimal)row[urate])) + uname1;
            }
        }

        /// <summary>
        /// 比较多单位的关系数量
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private int CompareUnit(KeyValuePair<decimal, string> x, KeyValuePair<decimal, string> y)
        {
            // Sorts by rate in descending order, so the largest unit comes first.
            if (x.Key > y.Key) return -1;
            else if (x.Key == y.Key) return 0;
            return 1;
        }

        private List<KeyValuePair<decimal, string>> GetOrderList(string uname3, string uname2, string uname1, decimal urate3, decimal urate2, decimal urate1)
        {
            List<KeyValuePair<decimal, string>> list = new List<KeyValuePair<decimal, string>>();
            // Units with an empty name are left out, but the uname1 unit is always added.
            if (!string.IsNullOrEmpty(uname3)) list.Add(new KeyValuePair<decimal, string>(urate3, uname3));
            if (!string.IsNullOrEmpty(uname2)) list.Add(new KeyValuePair<decimal, string>(urate2, uname2));
            list.Add(new KeyValuePair<decimal, string>(urate1, uname1));
            list.Sort(CompareUnit);
            return list;
        }

        private string BuildUnitx(string uname1, List<KeyValuePair<decimal, string>> list)
        {
            // With fewer than two units there is nothing to relate, so the text stays empty.
            if (list.Count < 2) return string.Empty;

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(uname1))
            {
                KeyValuePair<decimal, string> prev = new KeyValuePair<decimal, string>();
                for (int i = 0; i < list.Count; i++)
                {
                    KeyValuePair<decimal, string> current = list[i];

                    // prev is set only from the first unit, so every later ratio is taken against
                    // the largest unit. Example: rates 24, 6 and 1 for box, pack and piece give
                    // "1box=4pack=24piece".
                    if (prev.Key == 0)
                    {
                        prev = current;
                        sb.Append("1");
                    }
                    else
                    {
                        sb.Append("=" + AppUtils.DecimalToStr(AppUtils.Round(prev.Key / current.Key)));
                    }

                    sb.Append(current.Value);
                }
            }

            return sb.ToString();
        }

        private string BuildUnitxqty(decimal qty, List<KeyValuePair<decimal, string>> list)
        {
            if (qty == 0) return string.Empty;
            if (list.Count < 2) return string.Empty;

            bool neg = qty < 0;
            qty = Math.Abs(qty);

            StringBuilder sb = new StringBuilder();

            int i = 0;
            KeyValuePair<decimal, string> current;
            decimal temp;
            while (i < list.Count)
            {
                current = list[i];
                // Every unit except the last takes a whole count, and the rest carries on; the
                // last unit takes whatever remains. Example: qty 50 with rates 24, 6 and 1 gives
                // 2box (leaving 50 − 48 = 2), skips packs because the count is 0, then 2piece, for
                // "2box2piece". The loop stops early once qty reaches 0.
                temp = AppUtils.Round(qty / current.Key);
                if (i < list.Count - 1)
                {
                    temp = Math.Floor(temp);
                    if (temp == 0)
                    {
                        i++;
                        continue;
                    }
                    qty -= temp * current.Key;
                }

                sb.AppendFormat("{0}{1}", AppUtils.DecimalToStr(temp), current.Value);

                if (qty == 0) break;

                i++;
            }

            string str = sb.ToString();
            // The sign was removed before splitting and is restored once at the front.
            if (neg) str = "-" + str;
            return str;
        }

        private void BuildUnitxRow(DataRow row)
        {
            string uname3 = (string)row["uname3"];
            string uname2 = (string)row["uname2"];
            string uname1 = (string)row["uname1"];
            decimal urate3 = (decimal)row["urate3"];
            decimal urate2 = (decimal)row["urate2"];
            // urate1 goes through Convert.ToDecimal, while the other rates and qty are cast
            // directly and so must already be decimal.
            decimal urate1 = Convert.ToDecimal(row["urate1"]);
            decimal qty = (decimal)row["qty"];

            List<KeyValuePair<decimal, string>> list =
                GetOrderList(uname3, uname2, uname1, urate3, urate2, urate1);

            row["unitx"] = BuildUnitx(uname1, list);
            row["unitxqty"] = BuildUnitxqty(qty, list);
        }
    }
}

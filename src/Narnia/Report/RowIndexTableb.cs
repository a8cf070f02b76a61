using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
    //按照编码排序
    public class RowIndexTableb
    {
        public IHashObject parentRowIndexTable = new HashObject();

        /// <summary>
        /// Loads the row order of every parent category for the profile, keyed by its type code.
        /// </summary>
        public RowIndexTableb()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                
                //只拿到大或中类
                IHashObjectList parentptype = dbHelper.Select(
                    @"select typeid,rowindex from ptype where 
                                                        profileid=@profileid and sonnum<>0 and deleted=0");

                foreach (HashObject ptypeJson in parentptype)
                {
                    parentRowIndexTable[(string) ptypeJson["typeid"]] = ptypeJson["rowindex"];
                }
            }


        }

        private decimal getRowIndex(string typeid)
        {
            return AppUtils.FetchValue<decimal>(parentRowIndexTable, typeid);
        }

        /// <summary>
        /// Type codes grow five characters per level. Each ancestor's rowindex is weighted by
        /// 100000^(5-level), and the item's own rowindex is weighted the same way by its own level. For example, a third-level
        /// code with ancestors at rowindex 2 and 3 and its own rowindex 7 gives 2·100000^4 +
        /// 3·100000^3 + 7·100000^2. A top-level code uses only its own rowindex·100000^4. Rowindex values
        /// must stay below 100000 for the order to hold.
        /// </summary>
        private decimal getTotalIndexValue(string typeid, decimal rowindex)
        {
            //大类=>typeid=abcde rowindex=abcde 返回rowindex*math.pow(100000,4);
            //绝对排序=typeid: abcde+fghij rowindex=fghij return getrowindex(typeid.subtring(abcde))
            //abcde/100000^4, fghij/100000^3 

            int classlevel = typeid.Length / 5;

            decimal totalRowIndexValue = 0; //排序后的rowindex值
            if (classlevel == 1)
            {
                return rowindex * (decimal)Math.Pow(100000, 4);
            }
            else
            {
                for (int i = 1; i < classlevel; i++)
                {
                    totalRowIndexValue += getRowIndex(typeid.Substring(0, i * 5)) * (decimal)Math.Pow(100000, 5 - i);
                }
                totalRowIndexValue += rowindex * (decimal)Math.Pow(100000, 5 - classlevel);
                return totalRowIndexValue;
            }
        }

        /// <summary>
        /// The table must already contain sortindex, typeid and rowindex columns; only the default
        /// view is sorted, the rows keep their order.
        /// </summary>
        public DataTable SortTable(DataTable table)
        {
            foreach (DataRow rowsJson in table.Rows)
            {
                rowsJson["sortindex"] = getTotalIndexValue((string) rowsJson["typeid"],
                                                           Convert.ToDecimal(rowsJson["rowindex"]));
            }
            table.DefaultView.Sort = " sortindex asc";
            return table;
        }
    }
}

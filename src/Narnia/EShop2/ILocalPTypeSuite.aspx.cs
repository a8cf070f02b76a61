/*
 * Supplies paged rows from ptype_suite for the current profile. Rows are narrowed by a column
 * named in filterMode, matched with LIKE against filterStr. DoPrepare appends each condition to
 * the select text and binds @profileid and @filterstr.
 */
using System;
using System.Text.RegularExpressions;
using Carpa.Data;
using Carpa.Data.Schema;
using Carpa.Data.SqlClient;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Validation.Validators;
using Carpa.Web.Script;
using Carpa.Web.UI.WebControls.Interface;
using Narnia.Bill;
using Narnia.Common;
using Narnia.Component;
using Narnia.Report;
using Narnia.Report.Component;
using Narnia.Report.Export;
using Smartac;

namespace Narnia.EShop2
{
    [System.Serializable]
    public class PTypeSuiteParams
    {
        public string filterMode;
        public string filterStr;
    }

    [System.Serializable]
    public class LocalPTypeSuiteBarCodePagerDataSource : SqlPagerDataSource<PTypeSuiteParams>
    {
        public LocalPTypeSuiteBarCodePagerDataSource(string connStr)
            : base(connStr)
        {
        }

        private static bool IsColumnName(string name)
        {
            // Same identifier check as the barcode source: letters, digits and underscores, not
            // starting with a digit.
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$");
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            string strFormat = @"select * from ptype_suite  where profileid=@profileid ";                       
           
             
            // An empty filter mode yields no rows. When filter text is also present, the column
            // check below fails too and a second "1=0" is appended.
            if (string.IsNullOrEmpty(queryParams.filterMode))
                strFormat += " and 1=0 ";
           
            if (!string.IsNullOrEmpty(queryParams.filterStr))
            {
                // Only a name that passes IsColumnName goes into the SQL text. Any other mode
                // empties the result.
                if (IsColumnName(queryParams.filterMode))
                    strFormat +=string.Format(" and {0} like @filterstr",queryParams.filterMode,AppUtils.GetLikeStr(queryParams.filterStr));
                else
                    strFormat += " and 1=0 ";
                dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterStr));
            }
                    
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            pagerParams.SelectClause = strFormat;                      
        }
    }   // end of LocalPTypeSuiteBarCodePagerDataSource     
}

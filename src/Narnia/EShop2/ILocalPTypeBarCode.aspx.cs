/*
 * Supplies paged rows for a barcode view: each profile SKU whose product is not stopped, joined
 * with the product name and up to three property value names. DoPrepare builds the select clause
 * from the filter mode and filter text in queryParams. AfterSelect then fills unit details into
 * the fetched rows.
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
    public class ProductBarParams
    {
        public string filterMode;
        public string filterStr;
    }

    [System.Serializable]
    public class LocalPTypeBarCodePagerDataSource : SqlPagerDataSource<ProductBarParams>, ISqlPagerDataAfterSelect
    {
        public LocalPTypeBarCodePagerDataSource(string connStr)
            : base(connStr)
        {
        }

        /// <summary>
        /// Accepts a plain identifier made of letters, digits and underscores that does not start
        /// with a digit, such as "usercode". Names like "p.name" or "1x" fail. Only a name that
        /// passes is pasted into the SQL text.
        /// </summary>
        private static bool IsColumnName(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$");
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            string strFormat = @"select s.id as skuid, p.fullname as pfullname, s.unit, p.unit1 as ptypeunit, 1 as urate, s.xcode,p.id,p.id as ptypeid,p.taobao_cid,
                                v1.name as prop1name, v2.name as prop2name , v3.name as prop3name    
                           from ptype_sku s 
                           left join ptype p on s.ptypeid=p.id
                           left join ptype_propvalue v1 on v1.id=s.prop1
                           left join ptype_propvalue v2 on v2.id=s.prop2
                           left join ptype_propvalue v3 on v3.id=s.prop3
                           where s.profileid=@profileid and p.isStop=0 {0}";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

             string filter = string.Empty;
            // With no filter mode, the clause "1=0" returns no rows. A mode with empty filter text
            // adds no condition and lists every SKU the base query returns.
            if (string.IsNullOrEmpty(queryParams.filterMode))
                filter = " and 1=0 ";
            else
            {
                if (!string.IsNullOrEmpty(queryParams.filterStr))
                {
                    // Quick query matches the text against code, full name, pinyin name and SKU
                    // xcode at once.
                    if (queryParams.filterMode == "quickquery")
                        filter = "and (p.usercode like @filterstr or p.fullname like @filterstr or p.namepy like @filterstr or s.xcode like @filterstr)";
                    else
                    {
                        if (!IsColumnName(queryParams.filterMode))
                            filter = " and 1=0 ";
                        else if (queryParams.filterMode == "xcode")
                            filter = string.Format("and s.{0} like @filterstr", queryParams.filterMode);
                        else
                            filter = string.Format("and p.{0} like @filterstr", queryParams.filterMode);
                    }
                    // The parameter is added whenever filter text exists, which covers every
                    // branch above that uses @filterstr.
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterStr));
                }
            }
            strFormat=string.Format(strFormat, filter);
            pagerParams.SelectClause = strFormat; 
                       
           
        }
        public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
        {
            // The query selects a constant 1 as urate so this call has a rate column to work with
            // alongside ptypeunit.
            BillUtils.FillPTypeUnitInfo(dbHelper, list, "ptypeunit", "urate");
        }
    }   // end of LocalPTypeBarCodePagerDataSource     
}

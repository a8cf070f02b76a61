/*
 * Lets users export and reimport a warehouse's opening stock through an Excel sheet. Initialize
 * puts the ktypeid request value and property settings into the page context. When the query
 * string carries download, it calls GetIniKtypeInfo, which queries products with their summed
 * opening quantity and average cost, renames columns to display headers, writes a protected .xls
 * in which only numeric columns are editable, and streams it as an attachment. SaveFile takes a
 * filled sheet back and runs ImportData inside one database transaction that is rolled back on any
 * failure.
 */
using System;
using System.Linq;
using System.Text;
using Carpa.Web.Script;
using System.Web;
using System.Data;
using Carpa.Web.Base;
using Carpa.Text;
using Carpa.Web.Validation;
using Carpa.Web.Validation.Validators;
using Carpa.Web.Ajax;
using Carpa;
using Carpa.Utility;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Aspose.Excel;
using Top4Net;

namespace Narnia.IniPeriod
{
	/// <summary>
	/// Plain holder for a quantity, a unit price and a total.
	/// </summary>
	public class Pinfo
	{
		public decimal qty;
		public decimal price;
		public decimal total;
	}
	
    public class ImportKtypeIni : DbPage
    {
		
		/// <summary>
		/// Upload form bound to SaveFile; NotEmpty makes validation reject a request without a
		/// file, and the type is registered with the context in Initialize.
		/// </summary>
		public class FileInfo
		{
			[NotEmpty]
			public HttpPostedFile loadfile;
			public string ktypeid;
		}		

        public override void Initialize()
        {
            base.Initialize();
            Context["ktypeid"] = Request["ktypeid"];
            AppUtils.PreparePTypePropInfosContext(Context);
            Context.AddValidationType(typeof(FileInfo));

            // A non-empty download parameter turns this request into the file download, and
            // GetIniKtypeInfo ends the response.
            if (!string.IsNullOrEmpty(Request.QueryString["download"]))
            {
                GetIniKtypeInfo();
            }
        }
        /// <summary>
        /// True when the user may see cost prices; without it the export fills price with null, and
        /// in the multi-property layout qty as well.
        /// </summary>
        private bool CheckUserPower()
        {
            return UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }

        public void GetIniKtypeInfo()
        {
            HttpResponse Response = System.Web.HttpContext.Current.Response;
            StringBuilder sqlbuilder = new StringBuilder();
            // Multi-property layout: one row per leaf product and property-value pair, with
            // columns usercode, fullname, name, name1, qty, price, prop1, prop2 and ptypeid.
            if (ProductController.Product == Product.G5 && AppUtils.PTypePropInfos.GetPropEnabled())///多属性版
            {
                sqlbuilder.Append(@"SELECT p.usercode,p.fullname,p1.name,p2.name AS name1,");

                if (CheckUserPower())
                    sqlbuilder.Append(@"g.qty,g.price,");
                else
                    sqlbuilder.Append(@"null as qty,null as price,");
                // The inner union lists each product's (prop1, prop2) pairs. Values of properties
                // 1 and 2 are paired when a product has both, and the missing side becomes 0 when
                // it has only one. IFNULL gives (0,0) to a product with none. Quantity is summed
                // per pair from the detail table, while price is one average per product,
                // SUM(total)/SUM(qty). MySQL yields NULL for a zero divisor, and IFNULL turns that
                // into 0. Example: totals 100 and 50 over qty 3 and 2 give 150/5 = 30.0000.
                sqlbuilder.Append(@"CAST(CONCAT(g.prop1, '') AS CHAR) prop1,CAST(CONCAT(g.prop2, '') AS CHAR) prop2 ,CAST(CONCAT(p.id, '') AS CHAR) AS ptypeid 
                FROM ptype p  LEFT JOIN
                ( 
	                SELECT a.ptypeid,a.prop1,a.prop2,b.qty,b.price FROM 
	                (	
		                SELECT p.id AS ptypeid,IFNULL(e.prop1,0 ) AS prop1,IFNULL(e.prop2 ,0) AS prop2
		                FROM ptype p
		                LEFT JOIN 
		                (
		                    SELECT a.PTypeID,a.Value AS prop1,b.Value AS prop2,a.profileid
		                    FROM ptype_ptypepropvalues a
		                    INNER JOIN ptype_ptypepropvalues b
		                    ON a.PTypeID=b.PTypeID AND a.PropID=1 AND b.PropID=2
		                    WHERE a.profileid=@profileid

		                    UNION ALL
		                    SELECT a.PTypeID,a.Value AS prop1,0 AS prop2,profileid
		                    FROM ptype_ptypepropvalues a
		                    WHERE NOT EXISTS
		                    (
			                    SELECT b.ptypeid,b.profileid  FROM ptype_ptypepropvalues b
			                    WHERE a.ptypeid=b.ptypeid AND b.propid=2
		                    )  
		                    AND a.profileid=@profileid

		                    UNION ALL
		                    SELECT a.PTypeID,0 AS prop1,a.Value AS prop2,profileid
		                    FROM ptype_ptypepropvalues a
		                    WHERE NOT EXISTS
		                    (
			                    SELECT b.ptypeid,b.profileid FROM ptype_ptypepropvalues b
			                    WHERE a.ptypeid=b.ptypeid AND b.propid=1
		                    )  
		                    AND  a.profileid=@profileid
		                ) e ON p.id=e.ptypeid
		                WHERE p.profileid=@profileid
	                ) a LEFT JOIN 
	                (
		                SELECT g.ptypeid,g.prop1,g.prop2,g.qty,g1.price 
		                FROM 
		                ( 
			                SELECT ptypeid,prop1,prop2,ROUND(SUM(IFNULL(qty,0)),4) AS qty 
			                FROM inigoodsstocks_detail 
			                WHERE profileid=@profileid AND ktypeid IN (@ktypeid) 
			                GROUP BY ptypeid,prop1,prop2 
		                ) g LEFT JOIN 
		                ( 
			                SELECT ptypeid,ROUND(IFNULL(SUM(total)/SUM(qty),0),4) AS price 
			                FROM inigoodsstocks 
			                WHERE profileid=@profileid AND ktypeid IN (@ktypeid) 
			                GROUP BY ptypeid 
		                ) g1 ON g.ptypeid=g1.ptypeid 
	                ) b ON a.PTypeID=b.ptypeid AND a.prop1=b.prop1 AND a.prop2=b.prop2
                ) g ON p.id=g.ptypeid 
                LEFT JOIN (SELECT * FROM ptype_propvalue WHERE profileid=@profileid) p1 ON g.prop1=p1.id  
                LEFT JOIN (SELECT * FROM ptype_propvalue WHERE profileid=@profileid) p2 ON g.prop2=p2.id
                WHERE p.profileid=@profileid AND p.sonnum=0 AND p.deleted=0;");
            }
            else
            {
                // Single-property layout: one row per leaf, non-deleted product with its summed
                // quantity and average cost, computed the same way as the multi-property price.
                sqlbuilder.Append(@"SELECT p.usercode,p.fullname,CAST(CONCAT(p.id, '') AS CHAR) AS ptypeid,");
                if (CheckUserPower())
                    sqlbuilder.Append(@"b.price,");
                else
                    sqlbuilder.Append(@"null as price,");
                sqlbuilder.Append(@"b.qty
                FROM ptype p  
	             LEFT JOIN 
	               (
			                SELECT ptypeid,ROUND(IFNULL(SUM(total)/SUM(qty),0),4) AS price,ROUND(SUM(IFNULL(qty,0)),4) AS qty  
			                FROM inigoodsstocks 
			                WHERE profileid=@profileid AND ktypeid IN (@ktypeid) 
			                GROUP BY ptypeid 

                ) b ON p.id = b.ptypeid     
                WHERE p.profileid=@profileid AND p.sonnum=0 AND p.deleted=0;");
            }
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DbHelper.AddParameter("@ktypeid", Request["ktypeid"]);   
            DataTable pTabel = DbHelper.ExecuteSQL(sqlbuilder.ToString());

            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Fetches the custom titles of properties 1 and 2, skipping any still titled 未定义
            // (undefined), to serve as headers for the name and name1 columns.
            IHashObjectList noticeObj = DbHelper.Select("SELECT id,title FROM ptype_prop WHERE profileid=@profileid  AND id IN (1,2) AND title<>'未定义' ORDER BY id limit 2");
            string firstField = "name";
            string secondField = "name1";
            // Example: titles Color for id 1 and Size for id 2 come back in id order, so the
            // headers become Color(禁改) and Size(禁改).
            if (noticeObj.Count > 0)
            {
                if (noticeObj[0].GetValue<int>("id", 0) == 1)
                {
                    firstField = noticeObj[0].GetValue<string>("title", "");
                }
            }
            if (noticeObj.Count > 1)
            {
                if (noticeObj[1].GetValue<int>("id", 0) == 1)
                {
                    firstField = noticeObj[1].GetValue<string>("title", "");
                }
                else
                {
                    secondField = noticeObj[1].GetValue<string>("title", "");
                }
            }

            // Renames query columns to display headers. Any header containing 禁改 (do not edit)
            // stays locked in the sheet below, so this marker decides which columns a user can
            // change.
            for (int i = 0; i < pTabel.Columns.Count; i++)
            {
                switch (pTabel.Columns[i].ColumnName.ToLower())
                {
                    case "usercode":
                        pTabel.Columns[i].ColumnName = "商品编号(禁改)";
                        break;
                    case "fullname":
                        pTabel.Columns[i].ColumnName = "商品名称(禁改)";
                        break;
                    case "name":
                        pTabel.Columns[i].ColumnName = firstField + "(禁改)";
                        break;
                    case "name1":
                        pTabel.Columns[i].ColumnName = secondField + "(禁改)";
                        break;
                    case "qty":
                        pTabel.Columns[i].ColumnName = "商品数量";
                        break;
                    case "prop1":
                        pTabel.Columns[i].ColumnName = "属性1编码(禁改)";
                        break;
                    case "prop2":
                        pTabel.Columns[i].ColumnName = "属性2编码(禁改)";
                        break;
                    case "ptypeid":
                        pTabel.Columns[i].ColumnName = "商品ID(禁改)";
                        break;
                    case "price":
                        pTabel.Columns[i].ColumnName = "成本均价";
                        break;
                    case "total":
                        pTabel.Columns[i].ColumnName = "库存成本";
                        break;
                }
            }
            License l = new License();
            l.SetLicense("Aspose.Excel.lic");//读取Excel许可证
            Excel excel = new Excel();

            excel.Worksheets.Add();
            excel.Worksheets[0].Name="库存期初";
            // The header goes to row 0, so data rows occupy rows 1 to Rows.Count; the validation
            // area and the unlock loop rely on that range.
            excel.Worksheets[0].Cells.ImportDataTable(pTabel, true, 0, 0); //把数据表导入到Excel中
            
            // Tracks the sheet column of the current DataColumn; importing at column 0 keeps the
            // two in step.
            byte columnIndex = 0;
            Validations validations = excel.Worksheets[0].Validations;
            Validation validation;
            string cusStyle;
            CellArea validateArea;
            foreach (DataColumn dc in pTabel.Columns)
            {
                // Each editable column gets a decimal rule from 0 to 10000000000 with a Stop alert
                // and blanks allowed, over rows 1 to Rows.Count. Its cells are unlocked and shown
                // with four decimals. Example: in the single-property layout with 5 products,
                // price and qty at columns 3 and 4 get rules over rows 1–5, while columns 0–2 stay
                // locked.
                if (!dc.ColumnName.Contains("禁改"))
                {
                    validation = validations[validations.Add()];
                    cusStyle = "0.0000";
                    if (dc.ColumnName == "商品数量")
                    {
                        validation.Type = ValidationType.Decimal;
                        validation.ErrorMessage = "请输入最大为10位的整数或小数，不能输入负数！";
                        cusStyle = "0.0000";
                    }
                    else
                    {
                        validation.Type = ValidationType.Decimal;
                        validation.ErrorMessage = "请输入最大为10位的整数或小数，不能输入负数！";
                        cusStyle = "0.0000";
                    }
                    validation.Operator = OperatorType.Between;
                    validation.Formula1 = "0";
                    validation.Formula2 = "10000000000";
                    validation.AlertStyle = ValidationAlertType.Stop;
                    validation.ErrorTitle = "输入错误";
                    validation.IgnoreBlank = true;
                    validation.ShowError = true;
                    validateArea.StartRow = 1;
                    validateArea.EndRow = pTabel.Rows.Count;
                    validateArea.StartColumn = columnIndex;
                    validateArea.EndColumn = columnIndex;
                    validation.AreaList.Add(validateArea);
                    // Unlocking matters because of the protection applied below, after which
                    // locked cells reject edits.
                    for (int j = 1; j <= pTabel.Rows.Count; j++)
                    {
                        excel.Worksheets[0].Cells[j, columnIndex].Style.IsLocked = false;
                        excel.Worksheets[0].Cells[j, columnIndex].Style.Custom = cusStyle;
                    }
                }
                // Wrapping and width apply to every column, editable or not.
                excel.Worksheets[0].Cells.Columns[columnIndex].Style.IsTextWrapped = true; //自动换行
                excel.Worksheets[0].Cells.SetColumnWidth(columnIndex, 20);//设置列宽
                columnIndex++;
            }              

            excel.Worksheets[0].Protection.IsFormattingColumnsAllowed = true;   
            excel.Worksheets[0].Protection.IsDeletingColumnsAllowed = false;   
            excel.Worksheets[0].Protection.IsDeletingRowsAllowed = false;   
            excel.Worksheets[0].Protection.IsFilteringAllowed = true;   
            excel.Worksheets[0].Protection.IsInsertingColumnsAllowed = false;   
            excel.Worksheets[0].Protection.IsInsertingHyperlinksAllowed = false;   
            excel.Worksheets[0].Protection.IsInsertingRowsAllowed = false;   
            excel.Worksheets[0].Protection.IsSelectingLockedCellsAllowed = true;
            excel.Worksheets[0].Protection.IsSelectingUnlockedCellsAllowed = true;   
            excel.Worksheets[0].Protection.IsSortingAllowed = true;
            // With ProtectionType.All every still-locked cell becomes read-only. Filtering,
            // sorting and column formatting stay allowed, while inserting or deleting rows and
            // columns is blocked, so row and column positions in the sheet stay fixed.
            excel.Worksheets[0].Protect(ProtectionType.All, "www.vendor.example", "");

            // Clears buffered output so that only the workbook is sent, as an attachment named
            // InitStockStatus.xls. Response.End then stops the request, which in ASP.NET raises
            // ThreadAbortException.
            Response.Clear();
            Response.ClearHeaders();
            Response.Buffer = true;
            Response.ContentType = "application/octet-stream";
            Response.AppendHeader("Content-Disposition", "attachment; filename=" + HttpUtility.UrlEncode("InitStockStatus.xls", System.Text.Encoding.UTF8));
            excel.Save(Response.OutputStream, FileFormatType.Excel2003);
            Response.Flush();
            Response.End();
        }
        
       

        /// <summary>
        /// 文件导入
        /// </summary>
        [WebMethod]
        public HashObjectList  SaveFile(FileInfo fileInfo)
        {
            // The transaction opens before the try, so a failure in either check or in ImportData
            // reaches the catch, is rolled back and is rethrown to the caller.
            DbHelper.BeginTransaction();
            HashObjectList result = new HashObjectList();
            try
            {
                // Once Iniover reports the period as opened, the import is refused.
                if (AppUtils.Iniover(DbHelper))
                    throw new Exception("已经开账，不允许导入基本信息数据!");

                // The extension comparison ignores case but accepts only .xls, so an .xlsx upload
                // is rejected.
                if (Path.GetExtension(fileInfo.loadfile.FileName).ToUpper() != ".XLS")
                    throw new Exception("文件必须是Excel格式！");

                // ImportData works through this same DbHelper, and therefore inside the open
                // transaction, and it receives result so that it can fill it.
                ImportData importdata = new ImportData(DbHelper, fileInfo.loadfile.InputStream, result);
              
                importdata.Import(fileInfo.ktypeid);

                DbHelper.CommitTransaction();
                // Both return paths hand back the same list, whether or not it holds entries.
                if (result.Count > 0)
                {
                   return result;
                }
            }
            catch
            {
                DbHelper.RollbackTransaction(); //保存失败,则回滚数据库
                throw;            
            }
            return result;
        }

    }
}

/*
 * Exports one warehouse's stock-check list as a protected Excel 2003 sheet in which only the
 * actual-quantity column is editable. ExportAutoCheckStockQty pulls products from the pager data
 * source and lays out columns with BuildTableColumns. BuildExportInfo then fills one row per
 * detail through BuildDetais, and the workbook is streamed to the HTTP response. Property columns
 * depend on isContainProperties and on the per-property flags read by the context constructor. The
 * editable column's index is derived from the same flags, so the column layout and that index must
 * change together.
 */
using System;
using System.Web;
using System.Data;
using Carpa.Web.Script;
using Aspose.Excel;


namespace Narnia.Report
{
    public class AutoCheckStockQtyExportHelper
    {
        private AutoCheckStockQtyPagerDataSource dataSource;
        private string ktypeid;
        private string kfullname;  

        /// <summary>
        /// True when the EShop operation is supported and Xcode relation mode is off. It adds two
        /// property title columns and three property-id columns to the export.
        /// </summary>
        bool isContainProperties; 
        /// <summary>
        /// These flags and titles are set only by the context constructor; with the three-argument
        /// constructor they stay false or null, and no per-property columns are built.
        /// </summary>
        bool isPropEnabled;
        bool isProp1Enabled;
        bool isProp2Enabled;
        bool isProp3Enabled;
        string prop2Title;
        string prop3Title;
        string prop1Title;
        /// <summary>
        /// Id column names are the property title plus "ID", so they stay distinct from the name
        /// columns that carry the same title.
        /// </summary>
        string prop1TitleId;
        string prop2TitleId;
        string prop3TitleId;



        public AutoCheckStockQtyExportHelper(AutoCheckStockQtyPagerDataSource dataSource, string ktypeid, string kfullname)
        {                    
            this.dataSource = dataSource;
            this.ktypeid = ktypeid;
            this.kfullname = kfullname;
            isContainProperties = ProductController.SupportOp(ProductOp.EShopOp) && !AppUtils.IsXcodeRelationMode;
              
        }

        /// <summary>
        /// Used when the page's script context carries the property flags and titles. It runs the
        /// three-argument constructor first, then reads those values.
        /// </summary>
        public AutoCheckStockQtyExportHelper(AutoCheckStockQtyPagerDataSource dataSource, string ktypeid, string kfullname, Carpa.Web.Script.ScriptContext context) : this(dataSource, ktypeid, kfullname)
        {
            isPropEnabled = (bool)context["propEnabled"];
            isProp1Enabled = (bool)context["prop1Enabled"];
            isProp2Enabled = (bool)context["prop2Enabled"];
            isProp3Enabled = (bool)context["prop3Enabled"]; 
            prop1Title = (string)context["prop1Title"];
            prop2Title = (string)context["prop2Title"]; 
            prop3Title = (string)context["prop3Title"];

            prop1TitleId = prop1Title + "ID";
            prop2TitleId = prop2Title + "ID";
            prop3TitleId = prop3Title + "ID";
        }

        #region 表头使用
        /// <summary>
        /// Looks up the titles of properties 1 and 2 for the current profile, skipping rows titled
        /// "未定义", and falls back to "name" and "name1". Each returned row is assigned by its id, so
        /// with only property 2 defined, prop1title stays "name".
        /// </summary>
        private HashObject GetProp()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList data = dbHelper.Select("SELECT id,title FROM ptype_prop WHERE profileid=@profileid  AND id IN (1,2) AND title<>'未定义' ORDER BY id limit 2");

                string prop1title = "name";
                string prop2title = "name1";

                if (data.Count > 0)
                {
                    if (data[0].GetValue<int>("id", 0) == 1)
                    {
                        prop1title = data[0].GetValue<string>("title", "");
                    }
                    else
                    {
                        prop2title = data[0].GetValue<string>("title", "");
                    }
                }

                if (data.Count > 1)
                {
                    if (data[1].GetValue<int>("id", 0) == 1)
                    {
                        prop1title = data[1].GetValue<string>("title", "");
                    }
                    else
                    {
                        prop2title = data[1].GetValue<string>("title", "");
                    }
                }
                HashObject result = new HashObject();
                result["prop1title"] = prop1title;
                result["prop2title"] = prop2title;
                return result;
            }
        }
        #endregion

        public void ExportAutoCheckStockQty()
        {

            // One entry per product, each carrying a "details" list that BuildDetais expands.
            IHashObjectList list = dataSource.GetDataSourece();

            // Columns must exist before rows are filled, because BuildExportInfo sets cells by
            // column name.
            DataTable dt = BuildTableColumns(list);

            BuildExportInfo(list, dt);
            
            // Counts data rows only. ImportDataTable puts the header at sheet row 0, so data
            // occupies rows 1 to rowCount.
            int rowCount = dt.Rows.Count;//行数
            License lic = new License();
            lic.SetLicense("Aspose.Excel.lic");
            Aspose.Excel.Excel ex = new Excel();
            ex.Worksheets.Add();
            Worksheet ws = ex.Worksheets[0];
            ws.Name = "库存盘点数据";
            ws.Cells.ImportDataTable(dt, true, 0, 0);
            ws.Protection.IsFormattingColumnsAllowed = true; //设置列格式允许
            ws.Protection.IsDeletingColumnsAllowed = false;//设置删除列不允许
            ws.Protection.IsDeletingRowsAllowed = false;  //设置删除行不允许
            ws.Protection.IsFilteringAllowed = true;  //是否允许过滤
            ws.Protection.IsInsertingColumnsAllowed = false; //插入列不允许
            ws.Protection.IsInsertingHyperlinksAllowed = false; //插入超连接不允许
            ws.Protection.IsInsertingRowsAllowed = false; //插入行不允许
            ws.Protection.IsSelectingLockedCellsAllowed = true; //选择加锁项允许
            ws.Protection.IsSelectingUnlockedCellsAllowed = true;//选择非加锁项允许
            ws.Protection.IsSortingAllowed = true;  //排序允许
            // Protecting the whole sheet locks every cell by default; the loop further down
            // unlocks only the actual-quantity cells.
            ws.Protect(ProtectionType.All, "www.vendor.example", "");
            // A decimal validation between 0 and 999999999 is attached to the actual-quantity
            // column, so negative or oversized entries are refused with the message set below.
            Validation node = ws.Validations[ws.Validations.Add()];
            node.Type = ValidationType.Decimal;
            node.Operator = OperatorType.Between;
            node.Formula1 = "0";  
            node.Formula2 = "999999999";

            CellArea cellarea = new CellArea();
            //库存实际数量索引

            byte actual = 5;

            // actual is the zero-based index of the "商品实际数量" column. With no property columns
            // there are four fixed columns, then stock quantity at 4 and actual quantity at 5.
            // isContainProperties puts two title columns ahead of it, giving 7.
            if (isContainProperties)
            {
                actual = 7;
            }

            // On the per-property path each enabled property adds one column in front. For
            // example, properties 1 and 3 enabled give 5 + 2 = 7, and all three give 8. This path
            // and isContainProperties exclude each other, because isContainProperties needs EShop
            // support.
            if (isPropEnabled && !isContainProperties && !ProductController.SupportOp(ProductOp.EShopOp))
            {
                if (isProp1Enabled && isProp2Enabled && isProp3Enabled)
                {
                    actual = 8;
                }
                else if (isProp1Enabled && !isProp3Enabled && !isProp2Enabled)
                {
                    actual = 6;
                }
                else if (isProp1Enabled && !isProp3Enabled && isProp2Enabled)
                {
                    actual = 7;
                }
                else if (!isProp1Enabled && !isProp3Enabled && isProp2Enabled)
                {
                    actual = 6;
                }
                else if (isProp1Enabled && isProp3Enabled && !isProp2Enabled)
                {
                    actual = 7;
                }
                else if (!isProp1Enabled && isProp3Enabled && !isProp2Enabled)
                {
                    actual = 6;
                }

            }

            // The validated area starts at row 0, so the header cell is covered too, and ends at
            // rowCount, the last data row.
            cellarea.StartRow = 0;
            cellarea.EndRow = rowCount;
            cellarea.StartColumn = actual;
            cellarea.EndColumn = actual;

            node.AreaList.Add(cellarea);
            //当数据验证不成功时的提示信息
            node.ErrorMessage = "请输入最大为10位的整数或小数，不能输入负数！";

            #region 解决单元格格式化错误
            ws.Protection.IsFormattingColumnsAllowed = true;//设置列格式允许
            // Starts at 1 to skip the header. Each data cell in the column is unlocked and given a
            // four-decimal format so the user can edit it under sheet protection.
            for (int i = 1; i <= rowCount; i++)
            {
                ws.Cells[i, actual].Style.IsLocked = false; //设置非锁定单元格
                ws.Cells[i, actual].Style.Custom = "0.0000";//设置格式
            }
            #endregion

            // The current response is cleared and replaced by the workbook as an .xls attachment.
            // Response.End stops the request there, so code placed after a call to this method
            // does not run.
            HttpResponse Response = HttpContext.Current.Response;
            Response.Clear();
            Response.ContentType = "application/vnd.ms-excel";
            Response.AddHeader("Content-Disposition", "attachment; filename=" + "AutoCheckStockQty" + ".xls");
            ex.Save(Response.OutputStream, FileFormatType.Excel2003); ;
            Response.End();
        }

        /// <summary>
        /// 显示编辑信息
        /// </summary>
        private void BuildExportInfo(IHashObjectList list, DataTable dt)
        {
            // Titles are fetched again with the same query BuildTableColumns used, so the row keys
            // match the property column names created there.
            HashObject result = GetProp();
        


            // Rows are written from the flattened list, one per product detail rather than one per
            // product.
            IHashObjectList list1 = BuildDetais(list);
            DataRow row;
            foreach (HashObject item in list1)
            {
                row = dt.NewRow();
                // Every cell is addressed by column name, so each name here must match
                // BuildTableColumns exactly; the order in which cells are set does not matter.
                row["商品ID(禁改)"] = item.GetValue<string>("ptypeid", "");
                row["商品编号(禁改)"] = item.GetValue<string>("usercode", "");
                row["商品名称(禁改)"] = item.GetValue<string>("fullname", "");
                row["规格(禁改)"] = item.GetValue<string>("standard", "");
                row["型号(禁改)"] = item.GetValue<string>("type", "");
                row["生产地区(禁改)"] = item.GetValue<string>("area", "");
                row["商品单位(禁改)"] = item.GetValue<string>("unit1", "");
                // Both quantities default to "0" when the key is absent.
                row["商品库存数量(禁改)"] = item.GetValue<string>("qty", "0");
                row["商品实际数量"] = item.GetValue<string>("checkqty", "0");

               
                // These two title columns exist only in isContainProperties mode, matching the
                // condition under which they were added.
                if (isContainProperties)
                {                  
                    row[result.GetValue<string>("prop1title").ToString() + "(禁改)"] = item.GetValue<string>("prop1name", "");
                    row[result.GetValue<string>("prop2title").ToString() + "(禁改)"] = item.GetValue<string>("prop2name", "");

                }


                row["仓库编号(禁改)"] = item.GetValue<string>("ktypeid", "");
                row["仓库名称(禁改)"] = item.GetValue<string>("ktypename", "");
               



                if (isContainProperties)
                {
                    // An empty property id is exported as "0". This mode always writes all three
                    // ids, while the per-property path below writes ids only for enabled
                    // properties.
                    row["属性值1(禁改)"] = item.GetValue<string>("prop1") == "" ? "0" : item.GetValue<string>("prop1");
                    row["属性值2(禁改)"] = item.GetValue<string>("prop2") == "" ? "0" : item.GetValue<string>("prop2");
                    row["属性值3(禁改)"] = item.GetValue<string>("prop3") == "" ? "0" : item.GetValue<string>("prop3");

                }
                
                // Same condition as in BuildTableColumns, so every cell written here has a
                // matching column.
                if (isPropEnabled && !isContainProperties && !ProductController.SupportOp(ProductOp.EShopOp))
                {
                    if (isProp1Enabled)
                    {
  
                        row[prop1Title + "(禁改)"] = item.GetValue<string>("prop1name", "");
                        row[prop1TitleId + "(禁改)"] = item.GetValue<string>("prop1")==""?"0":item.GetValue<string>("prop1");

                    }
                    if (isProp2Enabled)
                    {

                        row[prop2Title + "(禁改)"] = item.GetValue<string>("prop2name", "");
                        row[prop2TitleId + "(禁改)"] = item.GetValue<string>("prop2") == "" ? "0" : item.GetValue<string>("prop2");

                    }
                    if (isProp3Enabled)
                    {

                        row[prop3Title + "(禁改)"] = item.GetValue<string>("prop3name", "");
                        row[prop3TitleId + "(禁改)"] = item.GetValue<string>("prop3") == "" ? "0" : item.GetValue<string>("prop3");

                    }
                }
                dt.Rows.Add(row);
            }
            
            
        }
        /// <summary>
        /// 组合明细
        /// </summary>
        private IHashObjectList BuildDetais(IHashObjectList list)
        {         
            // Flattens products into detail rows, copying product-level fields onto every detail.
            // For example, two products with 3 and 1 details give 4 rows, the first three sharing
            // one product's code, name and unit.
            IHashObjectList result = new HashObjectList();
            IHashObjectList details;
            
            foreach (HashObject main in list)
            {
                // A product whose details list is empty contributes no rows and does not appear in
                // the export.
                details = main.GetValue<IHashObjectList>("details");             //查处该类商品下所有属性明细
                foreach (HashObject item in details)
                {
                    HashObject row = new HashObject();               
                    #region 基础信息
                    row["ptypeid"] = main.GetValue<string>("ptypeid", "");
                    row["modified"] = false;
                    row["usercode"] = main.GetValue<string>("usercode", "");
                    row["fullname"] = main.GetValue<string>("fullname", "");
                    row["standard"] = main.GetValue<string>("standard", "");
                    row["type"] = main.GetValue<string>("type", "");
                    row["area"] = main.GetValue<string>("area", "");
                    row["unit1"] = main.GetValue<string>("unit1", "");
                    // The exported actual quantity starts from the detail's realqty and defaults
                    // to "0".
                    row["checkqty"] = item.GetValue<string>("realqty", "0");
                    #endregion
                    #region 属性信息
                    row["prop1title"] = main.GetValue<string>("prop1title","");
                    row["prop2title"] = main.GetValue<string>("prop2title","");

                    row["prop1name"] = item.GetValue<string>("prop1name","");
                    row["prop2name"] = item.GetValue<string>("prop2name","");
                    row["prop3name"] = item.GetValue<string>("prop3name","");

                    row["prop1"] = item.GetValue<string>("prop1","");
                    row["prop2"] = item.GetValue<string>("prop2","");
                    row["prop3"] = item.GetValue<string>("prop3","");

                    row["realqty"] = item.GetValue<string>("realqty", "0");//eShop默认显示商品属性第一个属性组合的商品数量
                    row["qty"] = item.GetValue<string>("qty", "0");//表示原qty
                    row["dptypeid"] = item.GetValue<string>("ptypeid", "");//qty与属性对应的商品id
                    
                    #endregion

                    #region 仓库信息
                    // Warehouse id and name come from the constructor, so every row of one export
                    // belongs to the same warehouse.
                    row["ktypeid"] = ktypeid;
                    row["ktypename"] = kfullname;               
                    #endregion


                    result.Add(row);
                }
            }

            return result;
        }
        /// <summary>
        /// 获取详细数量
        /// </summary>
        /// <param name="ptypeid"></param>
        /// <param name="ktypeid"></param>
        /// <param name="prop1"></param>
        /// <param name="prop2"></param>
        private string GetDetailQty( string ptypeid, string ktypeid, object prop1, object prop2)
        {

            if (prop1 == null) prop1 = 0;
            if (prop2 == null) prop2 = 0;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string sql = @"SELECT IFNULL(SUM(qty),0) AS qty FROM goodsstocks_detail WHERE ptypeid=@ptypeid AND ktypeid=@ktypeid AND profileid=@profileid
                                       and prop1=@prop1 and prop2=@prop2  GROUP BY ptypeid,ktypeid,prop1,prop2";

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);

                object value = dbHelper.ExecuteScalerSQL(sql);
                if (value == null|| System.DBNull.Value == null) value = 0;
                return value.ToString();
            }
        }


        /// <summary>
        /// 创建头属性
        /// </summary>
        private DataTable BuildTableColumns(IHashObjectList list)
        {
            // Column order sets the sheet layout. The actual-quantity index in
            // ExportAutoCheckStockQty counts the columns before "商品实际数量", so adding or moving a
            // column ahead of it requires changing that index too.
            HashObject result = GetProp();         
            DataTable dt = new DataTable();           
            dt.Columns.Add("商品编号(禁改)");
            dt.Columns.Add("商品名称(禁改)");
            dt.Columns.Add("规格(禁改)");
            dt.Columns.Add("型号(禁改)");
            // Per-property name columns follow the four fixed columns, one for each enabled
            // property.
            if (isPropEnabled && !isContainProperties && !ProductController.SupportOp(ProductOp.EShopOp))
            {
                if (isProp1Enabled)
                {
                    dt.Columns.Add(prop1Title + "(禁改)");
                }
                if (isProp2Enabled)
                {
                    dt.Columns.Add(prop2Title + "(禁改)");                   
                }
                if (isProp3Enabled)
                {
                    dt.Columns.Add(prop3Title + "(禁改)");
                }              
            }
           
           // In isContainProperties mode two title columns named from GetProp are added in this
           // position instead.
           if (isContainProperties)
            {
                dt.Columns.Add(result.GetValue<string>("prop1title").ToString() + "(禁改)");
                dt.Columns.Add(result.GetValue<string>("prop2title").ToString() + "(禁改)");                     
           }
            // Stock and actual quantity follow at once, so the actual quantity sits at index 5
            // plus the number of property columns added before it.
            dt.Columns.Add("商品库存数量(禁改)");
            
            dt.Columns.Add("商品实际数量");            
           //在使用下载的Excel的时候，请不要修改此项
            dt.Columns.Add("仓库编号(禁改)");
            dt.Columns.Add("商品ID(禁改)");           
            dt.Columns.Add("生产地区(禁改)");
            dt.Columns.Add("商品单位(禁改)");
            dt.Columns.Add("仓库名称(禁改)");
           
            
            // Id columns for all three properties, present only in isContainProperties mode.
            if (isContainProperties)
            {
                dt.Columns.Add("属性值1(禁改)");
                dt.Columns.Add("属性值2(禁改)");
                dt.Columns.Add("属性值3(禁改)");                  
            }

            // Per-property id columns, named title plus "ID", mirror the name columns added above
            // for the same enabled properties.
            if (isPropEnabled && !isContainProperties && !ProductController.SupportOp(ProductOp.EShopOp))
            {
                if (isProp1Enabled)
                {

                    dt.Columns.Add(prop1TitleId + "(禁改)");                
               
                }
                if (isProp2Enabled)
                {

                    dt.Columns.Add(prop2TitleId + "(禁改)");                
                }
                if (isProp3Enabled)
                {

                    dt.Columns.Add(prop3TitleId + "(禁改)"); 
                
                }
            }

            return dt;
        }
    }
}

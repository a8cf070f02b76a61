/*
 * Imports goods (ptype) or trading-partner (btype) records from one worksheet of an Excel stream,
 * replacing the current profile's existing records. Import reads the root category, loads the
 * sheet into a DataTable, clears the old rows, and then walks each row's four level columns. This
 * builds an in-memory tree of XTypeType categories with leaf entries, each numbered by a TypeId of
 * five digits per level. It then writes categories depth-first, each followed by its leaves, and
 * finally updates the root's child counts. Bad rows and fields are appended to the caller's error
 * list and skipped, while an unreadable file or template throws.
 */
namespace Narnia.BaseInfo
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Data;
    using Aspose.Excel;
    using Carpa.Common;

    using Carpa.Web.Script;

    #endregion

    /// <summary>
    /// 此类主要用于<c>GetExcelData</c>的<c>DataTable</c>数据操作
    /// 并调用此类方法进行数据库的增删改
    /// </summary>
    public class ImportData
    {
        #region Fields

        /// <summary>
        /// Trimmed full names of every category and leaf accepted for insert so far. Categories and
        /// leaves share this set, so CheckFullName rejects a leaf that is named like a category,
        /// and the reverse.
        /// </summary>
        private IDictionary<string, object> indexes = new Dictionary<string, object>();
       
        private DbHelper dbHelper;
        /// <summary>
        /// "ptype" or "btype", set by Import. It is used as the table name in SQL and picks the
        /// sheet, column mapping and insert path; every branch except ReadSysTypeCount treats any
        /// value other than "ptype" as btype.
        /// </summary>
        private string xType;
        /// <summary>
        /// Non-empty goods user codes already accepted, so that CheckUserCode can report a repeat
        /// within the same import.
        /// </summary>
        private HashObject indexUserCode = new HashObject();
        /// <summary>
        /// Non-empty trading-partner codes already accepted, checked by CheckUnitCode in the same
        /// way.
        /// </summary>
        private HashObject indexUnitCode = new HashObject();
        /// <summary>
        /// Error list owned by the caller; checks append entries holding type, fullname, row,
        /// column letter and message instead of throwing.
        /// </summary>
        private HashObjectList hasErrorList;
        private Stream fileExcel;
        /// <summary>
        /// Creation-order counter shared by new categories and leaves; `rowindex += 1` yields the
        /// new value, so the first node gets 1.
        /// </summary>
        private int rowindex = 0;
        /// <summary>
        /// Number of level-1 btype records still present after ClearTable; it shifts root-level
        /// numbering and is added to the root's child counts, and it stays 0 for ptype.
        /// </summary>
        private int sysTypeCount = 0;

        #endregion Fields
        
        // 商品编号的自动索引数
        // 此处理是因为商品分类和简码可为空，由程序自动负责增加一定数量的索引记录
        // 从数据文件内部由导入用户加入
        private int userCodeAutoIndex = 1;

        #region Constructor

        /// <summary>
        /// 构造方法
        /// </summary>
        public ImportData( DbHelper dbhelper, Stream file, HashObjectList errorList)
        {
            // Only stores the collaborators; nothing is read from the stream until Import runs.
            dbHelper = dbhelper;
            fileExcel = file;
            hasErrorList = errorList;
        }

        #endregion

        #region 操作数据结构相关方法

        /// <summary>
        ///  在当前类找到相应类别名称所对应的类别对象
        /// </summary>
        /// <param name="curType">当前类别</param>
        /// <param name="typeName">待查类别的名称</param>
        /// <returns>对curType的下级查找到的或建立的相应对象的引用</returns>
        /// <returns>curType 循环引用时为指向上级或兄弟节点</returns>
        /// <returns>注意： typename 为NULL，返回不成功! curbtype 保持不变 </returns>
        private bool FindOrBuildType(ref XTypeType curType, String typeName, int iRow, int iCol)
        {
            // A blank level cell means "stay on the most recent branch": if the category has
            // children, descend into LastChild and keep going. True is returned only when there is
            // nothing to descend into, which tells Import to stop reading level columns for this
            // row.
            if (String.IsNullOrEmpty(typeName))
            {
                if (curType.LastChild == null)
                    return true;

                curType = curType.LastChild;
                return false;
            }
            //能找到
            XTypeType retType = curType.FindType(typeName);

            // Name not found under this category, so a new child is created. GetNewTypeId runs
            // before AddChild, so the new node is not counted in its own number.
            if (retType == null)
            {
                //建立新的类别对象
                retType = new XTypeType();
                retType.Id = DbHelper.NewCuid();
                retType.TypeId = GetNewTypeId(curType);
                retType.FullName = typeName;
                retType.Leveal = curType.Leveal + 1;
                retType.CurRow = iRow;
                retType.CurCol = iCol;
                retType.RowIndex = rowindex += 1;
                curType.AddChild(retType);      //在 Children 中加入新类别对象
                retType.Parent = curType;       //回填父类别
            } else
            {
                // Existing category: refresh its sheet position for later error reports and move
                // it to the end of Children so list order follows the most recent use.
                retType.CurRow = iRow;
                retType.CurCol = iCol;
                curType.Children.Remove(retType);
                curType.Children.Add(retType);
            }
            // curType is by reference, so the caller continues the next level column from the
            // found or created category.
            curType = retType;
            return false;
        }


        /// <summary>
        /// 取得新类别编码
        /// </summary>
        /// <param name="curType">当前类别</param>
        /// <returns>新类别编码</returns>
        private string GetNewTypeId(XTypeType curType)
        {
            // Leaves and child categories under one parent share a single sequence: the next
            // number is leaves + children + 1.
            int id = curType.XTypes.Count;
            // At the root, numbers start after the kept system records. Example: 2 leaves, 1 child
            // and sysTypeCount 3 give 2 + 3 + 1 + 1 = 7.
            if ((sysTypeCount > 0) && (curType.TypeId == "00000")) id += sysTypeCount;
            string sufId = (id + curType.Children.Count + 1).ToString("00000");
            // Root children carry only their own five digits ("00007"); deeper nodes append to the
            // parent's id, so a first child under "00007" gets "0000700001" and length / 5 gives
            // the depth.
            return (curType.TypeId == "00000") ? sufId : curType.TypeId + sufId;
        }

        /// <summary>
        /// 从库中读取根节点类型
        /// </summary>
        /// <returns>一个根节点类别对象</returns>
        private XTypeType ReadRootPType()
        {
            XTypeType curType = new XTypeType();
            // Reads the row with typeid '00000' for the current profile from the table named by
            // xType, so xType must be set first.
            HashObject rootRow = (HashObject)dbHelper.SelectFirstRow(string.Format("select * from {0} where profileid = {1} and typeid = '00000'", xType, AppUtils.GetProfileId().ToString()));
            curType.Id = rootRow.FetchValue<ulong>("id");
            curType.FullName = rootRow.FetchValue<string>("fullname");
            curType.TypeId = rootRow.FetchValue<string>("typeid");
            curType.Leveal = rootRow.FetchValue<int>("leveal");
            // The root has no parent; new categories take their Leveal as the parent's Leveal + 1,
            // starting from this value.
            curType.Parent = null;

            return curType;
        }

        private int ReadSysTypeCount()
        {
            // Counts btype rows at leveal 1 that survive ClearTable, which keeps rows with isSys
            // other than 0; ptype has none.
            if (xType == "btype")
                return dbHelper.ExecuteIntSQL(String.Format ("select count(id) from btype where profileid={0} and leveal=1  " ,
                    AppUtils.GetProfileId().ToString()));
            else
                return 0;
        }

        /// <summary>
        /// 读取单元格文本，空值返回空串
        /// </summary>
        private static string ReadCell(DataRow row, string column)
        {
            object value = row[column];
            // Turns DBNull into "", so the string fields built from it are never null when later
            // validation calls Trim on them.
            return value == DBNull.Value ? "" : value.ToString();
        }

        /// <summary>
        /// 在当前类别下加入商品
        /// </summary>
        private void AddPTypeLeaf(ref XTypeType curType, DataRow row, int iRow)
        {
            // A row without a full name records an error and adds no leaf.
            if (CheckValueIsNull(row["fullname"], iRow)) return;

            PType ptype = new PType();
            // Non-numeric price text records an error and yields 0; a negative price is clamped to
            // 0.
            decimal prePrice = CheckNumberType(row["fullname"].ToString(), "预设售价", row["preprice"], iRow, 5);
            if (prePrice < 0) prePrice = 0;

            ptype.Id = DbHelper.NewCuid();
            // Computed before the leaf is added, so the leaf takes the next free number under
            // curType.
            ptype.TypeId = GetNewTypeId(curType);
            ptype.FullName = ReadCell(row, "fullname");
            ptype.Name = ReadCell(row, "name");
            ptype.Type = ReadCell(row, "type");
            ptype.UserCode = ReadCell(row, "usercode");
            ptype.Unit = ReadCell(row, "unit1");
            ptype.Standard = ReadCell(row, "standard");
            ptype.PrePrice = prePrice;
            ptype.Area = ReadCell(row, "area");
            ptype.Comment = ReadCell(row, "comment");
            ptype.CurRow = iRow;
            // Column 5 is reported as letter F, because error columns are built as 65 + column.
            ptype.CurCol = 5;
            // The parent category link later supplies partypeid and parid for the insert.
            ptype.XTypeType = curType;
            ptype.RowIndex = rowindex += 1;
            curType.XTypes.Add(ptype);
        }

        /// <summary>
        /// 在当前类别下加入往来单位
        /// </summary>
        private void AddBTypeLeaf(ref XTypeType curType, DataRow row, int iRow)
        {
            if (CheckValueIsNull(row["fullname"], iRow)) return;

            BType btype = new BType();
            btype.Id = DbHelper.NewCuid();
            btype.TypeId = GetNewTypeId(curType);
            btype.CurCol = 5;
            btype.CurRow = iRow;
            btype.FullName = row["fullname"].ToString();
            // The short name falls back to the full name when the cell is empty.
            btype.Name = row["name"] == DBNull.Value ? btype.FullName : row["name"].ToString();
            btype.Person = ReadCell(row, "person");
            btype.UserCode = ReadCell(row, "usercode");
            btype.Phone = ReadCell(row, "phone");
            btype.TelAndAddress = ReadCell(row, "telandaddress");
            btype.Email = ReadCell(row, "email");
            btype.Area = ReadCell(row, "area");
            btype.BankAndAcount = ReadCell(row, "bankandacount");
            btype.Comment = ReadCell(row, "comment");
            btype.TaxNumber = ReadCell(row, "taxnumber");

            // 期初应收款为负数时记为应付款
            decimal total = CheckNumberType(btype.FullName, "期初应收款", row["arptotal00"], iRow, 5);
            btype.RowIndex = rowindex += 1;
            // Example: -120.5 gives ArTotal00 0 and ApTotal00 120.5; 80 gives ArTotal00 80 and
            // ApTotal00 0.
            btype.ArTotal00 = total >= 0 ? total : 0;
            btype.ApTotal00 = total >= 0 ? 0 : -total;
            btype.XTypeType = curType;
            curType.XTypes.Add(btype);
        }

        #endregion 操作数据结构相关方法
        
        #region   数据操作和检查相关方法
        /// <summary>
        /// 用于数据验证和数据库的更新
        /// </summary>
        /// <param name="type">导入类型 ptype 或 btype</param>
        public void Import(string type)
        {

            //获取全局变量
            xType = type;
            //获取根目录
            XTypeType root = ReadRootPType();
            // The sheet is read before ClearTable, so a broken file, a template mismatch or too
            // many goods throws before any rows are deleted.
            DataTable data = GetExcelData();
            ClearTable();
            // Must follow ClearTable so that only the level-1 records that were kept are counted.
            sysTypeCount = ReadSysTypeCount();
            userCodeAutoIndex = 1;

            // Row 1 of the sheet holds headers, so data starts at row 2; iRow also advances for
            // rows that were skipped, which keeps error rows aligned with the sheet.
            int iRow = 2;

            foreach (DataRow row in data.Rows)
            {
                // Every row restarts its level walk at the root.
                XTypeType curType = root;
                for (int iCol = 1; iCol <= 4; iCol++)
                {
                    string levealNum = row["leveal" + iCol].ToString().Trim();
                    //查找或新建级别和类别
                    if (FindOrBuildType(ref curType, levealNum.Trim(), iRow, iCol))
                    {//返回在级别为NULL时，检查是否有越级包容.
                        // Import ignores the returned value, so after a skip-level error the leaf
                        // is still added under the category reached so far.
                        CheckLevealOver(iRow, iCol, row);
                        break;
                    }
                }
                // The leaf goes under the deepest category reached; if every level is blank and
                // the root has no children, it becomes a root leaf.
                if (xType == "ptype")
                    AddPTypeLeaf(ref curType, row, iRow);
                else
                    AddBTypeLeaf(ref curType, row, iRow);
                iRow++;
            }

            if (xType == "ptype")
            {
                // Categories are written parent first and recursively, then the root's own leaves;
                // InsertDb needs the xType of the whole import to be set.
                InsertPtypeType(root);      //先写类别，再插入分类
                InsertPtype(root.XTypes);
            } else
            {
                InsertBtypeType(root);       //先写类别，再插入分类
                InsertBtype(root.XTypes);
            }

            // The root's categories and leaves share one numbering, so both are counted.
            UpdateRootSonNum(root.Children.Count + root.XTypes.Count);
        }

        /// <summary>
        /// 取得Excel办公文件中相应类别的数据结构
        /// </summary>
        /// <returns>相应类别的数据结构DataTable</returns>
        private  DataTable GetExcelData()
        {
            Aspose.Excel.License aiiExcel = new global::Aspose.Excel.License();
            aiiExcel.SetLicense("Aspose.Excel.lic");

            Aspose.Excel.Cells cells;

            DataTable retData = new DataTable();
            // The worksheet is chosen by name, so a workbook without that sheet fails in the
            // catch-all below.
            string sheetName = (xType == "ptype") ? "商品" : "往来单位";

            
            Excel excel = new Excel();
            try
            {
                excel.Open(fileExcel);
               
                // Opening and sheet lookup share one try: format or end-of-stream errors are
                // reported as a corrupted file, and any other failure as a missing sheet.
                cells = excel.Worksheets[sheetName].Cells;
            }
            catch (System.FormatException )
            {
                throw new Exception("文件已经被破坏，请重新下载模板以便导入数据！");
            } catch (System.IO.EndOfStreamException)
            {
                throw new Exception("文件已经被破坏，请重新下载模板以便导入数据！");
            }
            catch
            {
                throw new Exception("文件没有" + sheetName + "的表单名,请检查Excel文件！");
            }

            try
            {
                // Exports every used cell as text, with the first row used as column names.
                retData = cells.ExportDataTableAsString(
                    0,      // first row index
                    0,      // first column index
                    cells.MaxDataRow + 1,     // total rows to export
                    cells.MaxDataColumn + 1,  // total columns to export
                    true);

                // Template headers are renamed to the internal names the rest of the class reads.
                // A missing header throws here and is reported as a template format mismatch.
                retData.Columns["一级类别"].ColumnName = "leveal1";
                retData.Columns["二级类别"].ColumnName = "leveal2";
                retData.Columns["三级类别"].ColumnName = "leveal3";
                retData.Columns["四级类别"].ColumnName = "leveal4";
                if (xType == "ptype") {
                    retData.Columns["商品编号"].ColumnName = "usercode";
                    retData.Columns["商品全名"].ColumnName = "fullname";
                    retData.Columns["单位"].ColumnName = "unit1";
                    retData.Columns["简名"].ColumnName = "name";
                    retData.Columns["规格"].ColumnName = "standard";
                    retData.Columns["型号"].ColumnName = "type";
                    retData.Columns["产地"].ColumnName = "area";
                    retData.Columns["预设售价"].ColumnName = "preprice";
                    retData.Columns["备注"].ColumnName = "comment";
                } else {
                    retData.Columns["往来单位编号"].ColumnName =  "usercode";
                    retData.Columns["往来单位全名"].ColumnName =  "fullname";
                    retData.Columns["联系人"].ColumnName = "person";
                    retData.Columns["简名"].ColumnName = "name";
                    retData.Columns["电话"].ColumnName = "phone";
                    retData.Columns["手机"].ColumnName = "telandaddress";
                    retData.Columns["地址"].ColumnName = "area";
                    retData.Columns["电子邮件"].ColumnName = "email";
                    retData.Columns["开户行及账号"].ColumnName = "bankandacount";
                    retData.Columns["备注"].ColumnName = "comment";
                    retData.Columns["税号"].ColumnName = "taxnumber";
                    retData.Columns["期初应收款"].ColumnName = "arptotal00";
                }

                
            }
            catch
            {
                throw new Exception(sheetName + "的输入格式与模板格式不一致,请检查!");
            }

            var MaxPtypeRecordCount = AppUtils.MaxPtypeCount(dbHelper);
            // Only goods are limited. With a maximum of 500, 501 data rows throw and 500 pass.
            if (retData.Rows.Count >= MaxPtypeRecordCount + 1 && xType == "ptype")
                throw new Exception("商品记录数不能大于" + MaxPtypeRecordCount.ToString() + "条！");

            return retData;
        }

        /// <summary>
        /// 清空当前表的记录
        /// </summary>
        /// <returns>删除的记录数</returns>
        private int ClearTable()
        {
            // Deletes the current profile's records of the import type together with dependent
            // rows in the listed tables, returning the affected-row count from the helper. The
            // btype branch keeps the root and rows with isSys other than 0.
            if (xType.Equals("ptype"))
                return dbHelper.ExecuteNonQuerySQL(String.Format(
@"delete from ptype where profileid={0} and typeid <>'00000 ';
                                   delete from bakdly where profileid={0};delete from lendborrow00 where profileid={0};
                                   delete from dlyndx where profileid={0}; delete from dlyother where profileid={0};
                                   delete from price where profileid={0};delete from goodswar where profileid={0}; 
                                   delete from goodsstocks where profileid={0}; delete from inigoodsstocks where profileid={0}; 
                                   delete from unitprice where profileid={0};delete from vchlastunit where profileid={0};
                                   delete from ptype_sku where profileid={0}; 
                                   ", AppUtils.GetProfileId()));
            else
                return dbHelper.ExecuteNonQuerySQL(String.Format(
@"delete from btype where profileid={0} and typeid <>'00000' and isSys=0;
                                  delete from bakdly where profileid={0};delete from lendborrow00 where profileid={0};
                                  delete from dlyndx where profileid={0}; delete from dlyother where profileid={0};
                                  delete from price where profileid={0};                  
                                   ", AppUtils.GetProfileId()
                                   ));
        }
        #endregion  数据操作和检查相关方法

        #region Excel数据验证相关逻辑
        /// <summary>
        /// Writes the same total to sonnum and soncount on the root. Example: sysTypeCount 3 with 4
        /// root categories and 2 root leaves gives 9.
        /// </summary>
        private void UpdateRootSonNum(int SonNum)
        {
                dbHelper.ExecuteNonQuerySQL(String.Format(
                                    "update {0} set sonnum={1} ,soncount = {2} where profileid = {3} and typeid='00000'",
                                    xType, (sysTypeCount + SonNum).ToString(), (sysTypeCount + SonNum).ToString(), AppUtils.GetProfileId().ToString()));
        }

        private void InsertPtype(IList<XType> pType)
        {

            var typeObj = new HashObject();

            foreach (PType ptype in pType)
            {
                // `|=` does not short-circuit, so every failing check records its own error before
                // the entry is skipped.
                bool hasError = CheckFullName(ptype.FullName.Trim(), ptype.CurRow, ptype.CurCol);
                hasError |= CheckUserCode(ptype.UserCode.Trim(), ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.FullName, "命名", 66, ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.Standard, "规格", 120, ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.Type, "型号", 20, ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.UserCode, "商品编号", 26, ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.Name, "简名", 30, ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.Unit, "单位", 8, ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.Area, "产地", 30, ptype.CurRow, ptype.CurCol);
                hasError |= CheckFieldSizeOver(ptype.FullName, ptype.Comment, "备注", 250, ptype.CurRow, ptype.CurCol);
                // A rejected entry is neither inserted nor indexed, so a later entry with the same
                // name is checked only against accepted ones.
                if (hasError) continue;
                // Registered after validation so that later duplicates of this name or code are
                // reported.
                indexes.Add(ptype.FullName.Trim(), typeObj);
                if (ptype.UserCode.Trim() != "") {
                    indexUserCode.Add(ptype.UserCode.ToString(), typeObj);
                }
                typeObj["id"] = ptype.Id;
                typeObj["typeid"] = ptype.TypeId;
                typeObj["partypeid"] = ptype.XTypeType.TypeId;
                typeObj["parid"] = ptype.XTypeType.Id;
                typeObj["fullname"] = ptype.FullName;
                // Example: TypeId "0000700001" has length 10, giving leveal 2.
                typeObj["leveal"] = ptype.TypeId.Length / 5;   // get type depth
                typeObj["name"] = ptype.Name;
                typeObj["soncount"] = 0;
                typeObj["sonnum"] = 0;
                typeObj["standard"] = ptype.Standard;
                typeObj["type"] = ptype.Type;
                typeObj["usercode"] = ptype.UserCode;
                typeObj["unit1"] = ptype.Unit;
                typeObj["area"] = ptype.Area;
                typeObj["preprice"] = ptype.PrePrice;
                typeObj["comment"] = ptype.Comment;
                typeObj["profileid"] = AppUtils.GetProfileId();
                // 如果开启对应属性，则直接修改类型
                if (ProductController.Product == Product.G5 && AppUtils.PTypePropInfos.GetPropEnabled()) {
                    typeObj["p_bartype"] = "128";
                } else {
                    typeObj["p_bartype"] = "8";
                }
                try
                {
                // The pinyin code is cut to 30 characters, and any failure while building it
                // stores an empty string.
                if (StringUtils.GetPinyinCode(ptype.FullName).Length > 30)
                    typeObj["namepy"] = StringUtils.GetPinyinCode(ptype.FullName).Substring(0, 30);
                else
                    typeObj["namepy"] = StringUtils.GetPinyinCode(ptype.FullName);
                }
                catch
                {
                    typeObj["namepy"] = "";
                }

                // The position within the parent is the last five digits of TypeId, so
                // "0000700003" gives 3.
                typeObj["rowindex"] = int.Parse(ptype.TypeId.Substring(ptype.TypeId.Length - 5, 5));

                typeObj["isstop"] = 0;
                typeObj["warnup"] = 0;
                typeObj["warndown"] = 0;
                typeObj["deleted"] = 0;
                // iRow and iCol are not in InsertDb's field list; they only feed its error entry.
                typeObj["iRow"] = ptype.CurRow;
                typeObj["iCol"] = ptype.CurCol;
                InsertDb(typeObj);
            }
        }

        /// <summary>
        /// Recursive writer for goods categories: each child is validated, inserted, then its own
        /// subcategories, then its leaves, so every parent row is written before anything that
        /// refers to it.
        /// </summary>
        private void InsertPtypeType(XTypeType ptypeType)
        {
            HashObject typeObj = new HashObject();
            foreach (XTypeType btype in ptypeType.Children)
            {
                bool hasError = CheckFullName(btype.FullName, btype.CurRow, btype.CurCol);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.FullName, "命名", 66, btype.CurRow, btype.CurCol);
                if (hasError) continue;
                indexes.Add(btype.FullName.Trim(), typeObj);
                typeObj["id"] = btype.Id;
                typeObj["typeid"] = btype.TypeId;
                typeObj["partypeid"] = ptypeType.TypeId;
                typeObj["parid"] = ptypeType.Id;
                typeObj["fullname"] = btype.FullName;
                typeObj["leveal"] = btype.TypeId.Length / 5;   // get type depth
                // The short name is the first four characters of the full name, or the whole name
                // if it is shorter.
                typeObj["name"] = btype.FullName.Length > 4 ? btype.FullName.Substring(0, 4) : btype.FullName;
                // Counts all children and leaves built under the category, with categories and
                // leaves counted together.
                typeObj["soncount"] = btype.Children.Count + btype.XTypes.Count;
                typeObj["sonnum"] = btype.Children.Count + btype.XTypes.Count;
                typeObj["standard"] = "";
                typeObj["type"] = "";
                // 如果开启对应属性，则直接修改类型
                if (ProductController.Product == Product.G5 && AppUtils.PTypePropInfos.GetPropEnabled()) {
                    typeObj["p_bartype"] = "128";
                } else {
                    typeObj["p_bartype"] = "8";
                }
                // Categories get generated codes numbered across the whole import ("分类-1", "分类-2",
                // …); these are not checked by CheckUserCode.
                typeObj["usercode"] = string.Format("分类-{0}", userCodeAutoIndex.ToString());
                userCodeAutoIndex++;
                typeObj["unit1"] = "";
                typeObj["area"] = "";
                typeObj["preprice"] = 0;
                typeObj["comment"] = "";
                typeObj["profileid"] = AppUtils.GetProfileId();
                try
                {
                    if (StringUtils.GetPinyinCode(btype.FullName).Length > 30)
                        typeObj["namepy"] = StringUtils.GetPinyinCode(btype.FullName).Substring(0, 30);
                    else
                        typeObj["namepy"] = StringUtils.GetPinyinCode(btype.FullName);
                }
                catch
                {
                    typeObj["namepy"] = "";
                }

                typeObj["rowindex"] = int.Parse(btype.TypeId.Substring(btype.TypeId.Length - 5, 5));

                typeObj["isstop"] = 0;
                typeObj["warnup"] = 0;
                typeObj["warndown"] = 0;
                typeObj["deleted"] = 0;
                typeObj["iRow"] = btype.CurRow;
                typeObj["iCol"] = btype.CurCol;
                InsertDb(typeObj);
                InsertPtypeType(btype);
                InsertPtype(btype.XTypes);
            }
        }
        /// <summary>
        /// Trading-partner leaves are validated like goods, but errors are reported against the
        /// full-name column 5, which is letter F.
        /// </summary>
        private void InsertBtype(IList<XType> bType)
        {
            var typeObj = new HashObject();
            foreach (BType btype in bType)
            {
                bool hasError = CheckFullName(btype.FullName.Trim(), btype.CurRow, 5);
                hasError |= CheckUnitCode(btype.UserCode.Trim(), btype.CurRow, btype.CurCol);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.FullName, "命名", 66, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.UserCode, "往来单位编号", 26, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.Phone, "电话", 66, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.TelAndAddress, "手机", 66, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.Person, "联系人", 50, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.TaxNumber, "税号", 50, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.Name, "简名", 30, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.Email, "email", 66, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.Area, "地址", 50, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.Comment, "备注", 250, btype.CurRow, 5);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.BankAndAcount, "开户行及账号", 50, btype.CurRow, 5);
                if (hasError) continue;

                indexes.Add(btype.FullName.Trim(), typeObj);
                if (btype.UserCode.Trim() != "") {
                    indexUnitCode.Add(btype.UserCode.ToString(), typeObj);
                }
                
                typeObj["id"] = btype.Id;
                typeObj["typeid"] = btype.TypeId;
                typeObj["partypeid"] = btype.XTypeType.TypeId;
                typeObj["parid"] = btype.XTypeType.Id;
                typeObj["fullname"] = btype.FullName;
                typeObj["leveal"] = btype.TypeId.Length / 5;   // get type depth
                typeObj["name"] = btype.Name;
                typeObj["soncount"] = 0;
                typeObj["sonnum"] = 0;
                typeObj["usercode"] = btype.UserCode;
                typeObj["email"] = btype.Email;
                typeObj["bankandacount"] = btype.BankAndAcount;
                typeObj["area"] = btype.Area;
                typeObj["telandaddress"] = btype.TelAndAddress;
                typeObj["comment"] = btype.Comment;
                typeObj["person"] = btype.Person;
                typeObj["phone"] = btype.Phone;
                typeObj["taxnumber"] = btype.TaxNumber;
                typeObj["profileid"] = AppUtils.GetProfileId();
                try
                {
                    if (StringUtils.GetPinyinCode(btype.FullName).Length > 30)
                        typeObj["namepy"] = StringUtils.GetPinyinCode(btype.FullName).Substring(0, 30);
                    else
                        typeObj["namepy"] = StringUtils.GetPinyinCode(btype.FullName);
                }
                catch
                {
                    typeObj["namepy"] = "";
                }
                typeObj["rowindex"] = 0;
                typeObj["isstop"] = 0;
                typeObj["warnup"] = 0;
                typeObj["warndown"] = 0;
                // Opening balances are stored rounded to two decimals, while running balances
                // start at 0.
                typeObj["artotal00"] = AppUtils.Round(btype.ArTotal00, 2);
                typeObj["aptotal00"] = AppUtils.Round(btype.ApTotal00, 2);
                typeObj["artotal"] = 0;
                typeObj["aptotal"] = 0; 
                
                // As for goods, the last five digits of TypeId give the position under the parent.
                typeObj["rowindex"] = int.Parse(btype.TypeId.Substring(btype.TypeId.Length - 5, 5));

                typeObj["deleted"] = 0;
                typeObj["iRow"] = btype.CurRow;
                typeObj["iCol"] = btype.CurCol;
                InsertDb(typeObj);
            }
        }

        /// <summary>
        /// Recursive writer for trading-partner categories, following the same order as
        /// InsertPtypeType, with every contact field empty and all balances at 0.
        /// </summary>
        private void InsertBtypeType(XTypeType btypeType)
        {
            HashObject typeObj = new HashObject();
            foreach (XTypeType btype in btypeType.Children)
            {
                bool hasError = CheckFullName(btype.FullName, btype.CurRow, btype.CurCol);
                hasError |= CheckFieldSizeOver(btype.FullName, btype.FullName, "命名", 66, btype.CurRow, btype.CurCol);
                if (hasError) continue;
                indexes.Add(btype.FullName.Trim(), typeObj);
                typeObj["id"] = btype.Id;
                typeObj["typeid"] = btype.TypeId;
                typeObj["partypeid"] = btypeType.TypeId;
                typeObj["parid"] = btypeType.Id; 
                typeObj["fullname"] = btype.FullName;
                typeObj["leveal"] = btype.TypeId.Length / 5;   // get type depth
                typeObj["name"] = btype.FullName.Length > 4 ? btype.FullName.Substring(0, 4) : btype.FullName;
                typeObj["soncount"] = btype.Children.Count + btype.XTypes.Count;
                typeObj["sonnum"] = btype.Children.Count + btype.XTypes.Count;
                // Shares the import-wide counter with goods categories; Import resets it to 1 at
                // the start.
                typeObj["usercode"] = string.Format("分类-{0}", userCodeAutoIndex.ToString());
                userCodeAutoIndex++;
                typeObj["email"] = "";
                typeObj["bankandacount"] = "";
                typeObj["area"] = "";
                typeObj["telandaddress"] = "";
                typeObj["comment"] = "";
                typeObj["person"] = "";
                typeObj["phone"] = "";
                typeObj["taxnumber"] = "";
                typeObj["profileid"] = AppUtils.GetProfileId();
                try
                {
                    if (StringUtils.GetPinyinCode(btype.FullName).Length > 30)
                        typeObj["namepy"] = StringUtils.GetPinyinCode(btype.FullName).Substring(0, 30);
                    else
                        typeObj["namepy"] = StringUtils.GetPinyinCode(btype.FullName);
                }
                catch
                {
                    typeObj["namepy"] = "";
                }
                typeObj["rowindex"] = 0;
                typeObj["isstop"] = 0;
                typeObj["warnup"] = 0;
                typeObj["warndown"] = 0;
                typeObj["artotal"] = 0;
                typeObj["aptotal"] = 0; 
                typeObj["artotal00"] = 0;
                typeObj["aptotal00"] = 0;
                typeObj["rowindex"] = int.Parse(btype.TypeId.Substring(btype.TypeId.Length - 5, 5));

                typeObj["deleted"] = 0;
                typeObj["iRow"] = btype.CurRow;
                typeObj["iCol"] = btype.CurCol;
                InsertDb(typeObj);
                InsertBtypeType(btype);
                InsertBtype(btype.XTypes);
            }
        }

        /// <summary>
        /// Inserts one record into the xType table using only the listed fields; extra keys such as
        /// iRow and iCol are left out.
        /// </summary>
        private void InsertDb(HashObject record)
        {
            string [] settingsTypeField;
            HashObject settingSkuField;
            try
            {
                if (xType == "ptype")
                {
                    settingsTypeField = new string[] {
                            "id","typeid","partypeid","fullname","name", "usercode",
                            "unit1","standard","type","area", "supplyinfo",
                            "comment","leveal","parid","profileid","rowindex",
                            "preprice","namepy","isstop","warnup","warndown","deleted"
                            ,"sonnum"
                            ,"soncount"
                            ,"p_bartype"
                            };
                    dbHelper.Insert(xType, settingsTypeField, record);
                    // Any goods record whose soncount is 0, including a category with no entries,
                    // also gets a default ptype_sku row with all props 0 and unit 1.
                    if (DbHelper.ParseCuid(record["soncount"]) == 0)
                {
                        settingSkuField = new HashObject();
                        settingSkuField["id"] = DbHelper.NewCuid();
                        settingSkuField["ptypeid"] = record["id"];
                        settingSkuField["prop1"] = 0;
                        settingSkuField["prop2"] = 0;
                        settingSkuField["prop3"] = 0;
                        settingSkuField["unit"] = 1;
                        settingSkuField["fullbarcode"] = DBNull.Value;
                        settingSkuField["xcode"] = DBNull.Value;
                        settingSkuField["profileid"] = record["profileid"];
                        dbHelper.Insert("ptype_sku", settingSkuField);
                    }
                }
                else
                {
                    settingsTypeField = new string[] { "id","typeid","partypeid","fullname","name",
                            "usercode","email","bankandacount","area", "telandaddress",
                            "comment","person","leveal","parid","profileid","rowindex","phone","namepy","taxnumber",
                            "isstop","artotal","aptotal","artotal00","aptotal00","deleted" ,"sonnum" ,"soncount"
                            };
                    dbHelper.Insert(xType, settingsTypeField, record);
                }
            }
            catch (Exception)
            {
                // A failed insert does not stop the import: an error entry is added and processing
                // continues with the next record.
                HashObject errorItem = new HashObject();
                errorItem["type"] = xType == "ptype" ? "商品" : "往来单位";
                errorItem["fullname"] = record.GetValue<string>("fullname");
                errorItem["row"] = record.GetValue<int>("iRow");
                // Column letter: iCol 5 gives (char)70, which is 'F'.
                errorItem["col"] = (char)(65 + record.GetValue<int>("iCol"));
                errorItem["error"] = "Excel文件中第【" + record.GetValue<string>("iRow") + "】行数据存在字符编码问题！";
                hasErrorList.Add(errorItem);
            }
        }

        /// <summary>
        /// Called after a blank level at iCol ends the walk. Example: level 1 "Food" is new and
        /// level 2 is blank, so iCol is 2; if level 3 holds "Fruit", an error is recorded at column
        /// C.
        /// </summary>
        private bool CheckLevealOver(int iRow, int iCol, DataRow row)
        {  

            for (int jCol = iCol + 1; jCol <= 4; jCol ++)
                if (!string.IsNullOrEmpty(row["leveal" + jCol.ToString()].ToString().Trim()))
                {
                    HashObject errorItem = new HashObject();
                    errorItem["type"] = xType == "ptype" ? "商品" : "往来单位";
                    errorItem["row"] = iRow; 
                    // The error points at the blank level column, while fullname shows the value
                    // found beyond it.
                    errorItem["col"] = (char)(65 + iCol);
                    errorItem["fullname"] = row["leveal" + jCol.ToString()].ToString();
                    errorItem["error"] = "级别不能越级输入";
                    hasErrorList.Add(errorItem);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Converts an optional numeric cell; the return value is never an error signal, only 0 or
        /// the parsed amount.
        /// </summary>
        private decimal CheckNumberType(string fullname, string describe, object obj, int iRow, int iCol)
        {
            decimal amount = 0;
            // An empty cell means 0 with no error.
            if (String.IsNullOrEmpty(obj.ToString())) return amount;
            try
            {
                // Convert.ToDecimal parses the text with the current culture; failure records an
                // error and the amount stays 0.
                amount = Convert.ToDecimal(obj);
            }
            catch
            {
                HashObject errorItem = new HashObject();
                errorItem["type"] = xType == "ptype" ? "商品" : "往来单位";
                errorItem["fullname"] = fullname;
                errorItem["row"] = iRow;
                errorItem["col"] = (char)(65 + iCol);
                errorItem["error"] = describe + "应为数字类型";
                hasErrorList.Add(errorItem);
            }
            return amount;
        }

        /// <summary>
        /// The name is compared after trimming, against categories and leaves accepted earlier in
        /// this import.
        /// </summary>
        private bool CheckFullName(string fullname, int iRow, int iCol)
        {
            if (indexes.ContainsKey(fullname.Trim()))
            {
                HashObject errorItem = new HashObject();
                errorItem["type"] = xType == "ptype" ? "商品" : "往来单位";
                errorItem["fullname"] = fullname;
                errorItem["row"] = iRow; 
                errorItem["col"] = (char)(65 + iCol);
                errorItem["error"] = "命名重复";
                hasErrorList.Add(errorItem);
                return true;
            } else return false;
        }

        /// <summary>
        /// An empty code is never a duplicate. The column letter is 65 + iCol - 1, so iCol 5
        /// reports E.
        /// </summary>
        private bool CheckUserCode(string usercode, int iRow, int iCol)
        {
            if (usercode == "") return false;
            if (indexUserCode.ContainsKey(usercode))
            {
                HashObject errorItem = new HashObject();
                errorItem["type"] = xType == "ptype" ? "商品" : "往来单位";
                errorItem["fullname"] = usercode;
                errorItem["row"] = iRow;
                errorItem["col"] = (char)(65 + iCol - 1);
                errorItem["error"] = "商品编码重复";
                hasErrorList.Add(errorItem);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same rule as CheckUserCode, applied to trading-partner codes in indexUnitCode.
        /// </summary>
        private bool CheckUnitCode(string unitCode, int iRow, int iCol)
        {
            if (unitCode == "") return false;
            if (indexUnitCode.ContainsKey(unitCode))
            {
                HashObject errorItem = new HashObject();
                errorItem["type"] = xType == "ptype" ? "商品" : "往来单位";
                errorItem["fullname"] = unitCode;
                errorItem["row"] = iRow;
                errorItem["col"] = (char)(65 + iCol - 1);
                errorItem["error"] = "往来单位编码重复";
                hasErrorList.Add(errorItem);
                return true;
            }
            else
                return false;
        }

        private bool CheckValueIsNull(object fullname, int iRow)
        {
            // DBNull.ToString() returns "", so a missing cell counts as empty, as does text made
            // only of whitespace.
            if (string.IsNullOrEmpty(fullname.ToString().Trim()))
            {
                HashObject errorItem = new HashObject();
                errorItem["type"] = xType == "ptype" ? "商品" : "往来单位";
                errorItem["row"] = iRow;
                errorItem["col"] = (char)(65 + 5);               
                errorItem["fullname"] = "空值";
                errorItem["error"] = "命名不能为空";
                hasErrorList.Add(errorItem);
                return true;
            }
            else
                return false;
        } 

        private bool CheckFieldSizeOver(string fullname, string field, string fieldname, int size, int iRow, int jCol)
        {
            // Length is measured after trimming and a field of exactly size characters passes;
            // with size 66, 67 characters fail.
            if (field.Trim().Length > size)
            {
                string type = xType == "ptype" ? "商品" : "往来单位";
                HashObject errorItem = new HashObject();
                errorItem["type"] = type;
                errorItem["fullname"] = fullname;
                errorItem["row"] = iRow; 
                errorItem["col"] = (char)(65 + jCol);               
                errorItem["error"] = type + fieldname + "不能超过" + size.ToString() + "个字符";
                hasErrorList.Add(errorItem);
                return true;
            }
            else
                return false;
        }
        #endregion
    }
}

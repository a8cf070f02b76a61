/*
 * Turns the first worksheet of an uploaded stock count workbook into one record per product, each
 * with its detail rows. GetExcelData opens the sheet, and TableColumnsRename maps the template's
 * headers to field names. BuildLocalData groups rows by ptypeid, totals the book and counted
 * quantities and marks changed products, and the result is also stored as the pager data source's
 * QueryCache. The constructor fixes which property columns are expected: the shop-op mode with
 * prop1 to prop3, or the custom property mode with whichever properties are enabled.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using Aspose.Excel;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Validation;
using Carpa.Web.Validation.Validators;
using Narnia.Common;


namespace Narnia.Report
{
	/// <summary>
	/// 库存盘点的文件信息
	/// </summary>
	public class FileInfo
	{
		/// <summary>
		/// 导入文件
		/// </summary>
		[NotEmpty]
		public HttpPostedFile loadfile;
		/// <summary>
		/// 分页数据源Id
		/// </summary>
		public string pagerId;
	}
	
	public class ImportAutoCheckStockQtyHelper
	{
		/// <summary>
		/// 是否开启纯系统属性
		/// </summary>
		private bool isContainProperties;
		/// <summary>
		/// 是否开启了自定义属性
		/// </summary>
		private bool isPropEnabled;
		/// <summary>
		/// 是否开启了自定义属性一
		/// </summary>
		private bool isProp1Enabled;
		/// <summary>
		/// 是否开启了自定义属性二
		/// </summary>
		private bool isProp2Enabled;
		/// <summary>
		/// 是否开启了自定义属性三
		/// </summary>
		private bool isProp3Enabled;
		/// <summary>
		/// 自定义属性二的名称
		/// </summary>
		private string prop2Title;
		/// <summary>
		/// 自定义属性三的名称
		/// </summary>
		private string prop3Title;
		/// <summary>
		/// 自定义属性一的名称
		/// </summary>
		private string prop1Title;
		/// <summary>
		/// 判断自定义属性1的Id
		/// </summary>
		private string prop1TitleId;
		/// <summary>
		/// 判断自定义属性2的Id
		/// </summary>
		private string prop2TitleId;
		/// <summary>
		/// 判断自定义属性3的Id
		/// </summary>
		private string prop3TitleId;
		
		public ImportAutoCheckStockQtyHelper()
		{
			// Shop-op property mode is true only when the product supports EShopOp and Xcode
			// relation mode is off.
			isContainProperties = ProductController.SupportOp(ProductOp.EShopOp) && !AppUtils.IsXcodeRelationMode;
			
			PTypePropInfos propInfos = AppUtils.PTypePropInfos;
			isPropEnabled = propInfos.GetPropEnabled();
    		isProp1Enabled = propInfos.GetPropEnabled(1);
    		isProp2Enabled = propInfos.GetPropEnabled(2);
    		isProp3Enabled = propInfos.GetPropEnabled(3);
    		
        	prop1Title = propInfos.GetPropTitle(1);
            prop2Title = propInfos.GetPropTitle(2);
            prop3Title = propInfos.GetPropTitle(3);
            
            // The Id names give the header of each property's id column, so a title Color is
            // looked up as ColorID(禁改) in TableColumnsRename.
            prop1TitleId = prop1Title + "ID";
            prop2TitleId = prop2Title + "ID";
            prop3TitleId = prop3Title + "ID";
		}
		
		/// <summary>
		/// 读取单据的内容
		/// </summary>
		public IHashObjectList GetExcelData(FileInfo fileInfo, AutoCheckStockQtyPagerDataSource dataSource)
		{
			try
			{						
				License license = new License();
				// The Aspose license is set from the file Aspose.Excel.lic on every call, before
				// the workbook is opened.
				license.SetLicense("Aspose.Excel.lic");

				Cells cells;
				DataTable table = new DataTable();
				Excel excel = new Excel();
				excel.Open(fileInfo.loadfile.InputStream);
				cells = excel.Worksheets[0].Cells;

				table = TableColumnsRename(cells, table);
				IHashObjectList result = BuildLocalData(table);
				// The parsed rows are cached in the pager data source before they are returned, so
				// the caller's data source holds the same list.
				dataSource.QueryCache = result;
				return result;
			}
			catch (FormatException)
			{
				// Convert.ToDecimal in ToDecimal throws FormatException for a non-numeric qty or
				// checkqty cell such as abc, so that case ends here as a damaged-file message.
				throw new Exception("当前文件已破坏，请重新导出模板，再修改");
			}
			catch (EndOfStreamException)
			{
				throw new Exception("当前文件已破坏，请重新导出模板，再修改");
			}
			catch (Exception e)
			{
				// Messages containing 已被删除 or 模版属性 are rethrown unchanged; 模版属性 is the marker that
				// CheckTableStucture uses for a property mismatch.
				if(e.Message.Contains("已被删除"))
				{
					throw e;
				}
				// 不属于表 marks a missing property column, as CheckTableStucture reports it, and is
				// turned into a template mismatch message.
				if(e.Message.Contains("不属于表"))
				{
					throw new Exception("当前文件模板与现数据模板不同，请重新导出模板，再修改");
				}
				if(e.Message.Contains("模版属性"))
				{
					throw e;
				}
				// Anything else, including the message TableColumnsRename raises, which holds none
				// of the markers above, is reported as an unreadable file.
				throw new Exception("无法读取文件，请确认文件格式为MS-Excel");
			}
		}
		
		/// <summary>
		/// 将字符串数值转换成数字
		/// </summary>
		private decimal ToDecimal(string value)
		{
			// Blank or whitespace cells count as 0, and an empty DBNull cell also lands here
			// because its ToString is empty.
			if(value.Trim() == "")
			{
				return 0;
			}
			return Convert.ToDecimal(value);
		}

		/// <summary>
		/// 重组商品明细，加以校验
		/// </summary>
		private IHashObjectList BuildLocalData(DataTable table)
		{
			// One property checker is built per call and is shared by every CheckPTypeProp call
			// below.
			AutoCheckStockQtyPageHelper checkprophelper = new AutoCheckStockQtyPageHelper(new StockParams());
			
			IHashObjectList newDatas = new HashObjectList();
			
			foreach (DataRow dr in table.Rows)
			{
                // ModifyFlag needs the modified and state columns that TableColumnsRename adds, so
                // the renaming must come first.
                ModifyFlag(dr);
				HashObject newData = new HashObject();
				IHashObjectList newProdetailsDatas = new HashObjectList();

				decimal nowqty = 0;
				decimal oldqty =0;
				bool detailModified = false;
				
				// Every row with the same ptypeid, compared as text and including dr itself,
				// becomes a detail, so a product's group is rebuilt each time one of its rows is
				// the outer row.
				foreach (DataRow drpro in table.Rows)
				{
                    if (dr["ptypeid"].ToString().Equals((drpro["ptypeid"].ToString())))
					{
						HashObject prodetailsItem = new HashObject();
						// In shop-op property mode prop3name is always blank, while all three ids
						// are copied.
						if(isContainProperties)
						{
                            prodetailsItem["prop1name"] = drpro["prop1name"];
                            prodetailsItem["prop2name"] = drpro["prop2name"];
                            prodetailsItem["prop3name"] = "";
                            prodetailsItem["prop1"] = drpro["prop1"];
                            prodetailsItem["prop2"] = drpro["prop2"];
                            prodetailsItem["prop3"] = drpro["prop3"];
						}
                        // The custom property mode needs EShopOp unsupported and the shop-op mode
                        // needs it supported, so at most one of the two branches runs for a row.
                        if (isPropEnabled && !isContainProperties && !ProductController.SupportOp(ProductOp.EShopOp))//不支持多属性的报单
						{
							CheckPTypeProp(checkprophelper, drpro);
							if(isProp1Enabled)
							{
                                prodetailsItem["prop1name"] = drpro["prop1name"];
                                prodetailsItem["prop1"] = drpro["prop1"];
							}
							if(isProp2Enabled)
							{
								prodetailsItem["prop2name"] = drpro["prop2name"];
                                prodetailsItem["prop2"] = drpro["prop2"];
							}
							if(isProp3Enabled)
							{
								prodetailsItem["prop3name"] = drpro["prop3name"];
                                prodetailsItem["prop3"] = drpro["prop3"];
							}
						}
                        prodetailsItem["qty"] = ToDecimal(drpro["qty"].ToString()); //"库存数量"
                        prodetailsItem["realqty"] = ToDecimal(drpro["checkqty"].ToString());//"实际数量"
                        prodetailsItem["ptypeid"] = drpro["ptypeid"];
						newProdetailsDatas.Add(prodetailsItem);
						
						//计算合计
                        nowqty += ToDecimal(drpro["checkqty"].ToString());
                        oldqty += ToDecimal(drpro["qty"].ToString());
						// A product counts as modified when any of its rows has a counted quantity
						// different from its book quantity.
						if (ToDecimal(drpro["qty"].ToString()) != ToDecimal(drpro["checkqty"].ToString()))
						{
							detailModified = true;
						}
					}
				}
				//防止相同的商品名称重复
				if(newDatas.Find("ptypeid", dr["ptypeid"]) != null)
					newDatas.Find("ptypeid", dr["ptypeid"])["details"] = newProdetailsDatas;
				else
				{
					// Only the first row of each ptypeid creates a record; later rows of that
					// product only replace its details with the same rebuilt group. For rows A(qty
					// 5, checkqty 5), A(qty 3, checkqty 4) and B, the record for A gets qty 8,
					// checkqty 9, state update and two details.
					newData["ptypeid"] = dr["ptypeid"];
					newData["modified"] = detailModified;
					newData["usercode"] = dr["usercode"];
					newData["fullname"] = dr["fullname"];
					newData["standard"] = dr["standard"];
					//明细里有多属性的，报单才有多属性
					newData["ktypeid"] = dr["ktypeid"];
					newData["ktypename"] = dr["ktypename"];
					
					newData["type"] = dr["type"];
					newData["area"] = dr["area"];
					newData["unit1"] = dr["unit1"];
					
					if(isContainProperties)
					{
						// In shop-op mode the header titles come from the prop1name and prop2name
						// cells of the product's first row.
						newData["prop1title"] = dr["prop1name"];
						newData["prop2title"] = dr["prop2name"];
						
						newData["qty"] = ToDecimal(oldqty.ToString());
						newData["qty"] = ToDecimal(dr["qty"].ToString());
					}
                    if (isPropEnabled && !isContainProperties && !ProductController.SupportOp(ProductOp.EShopOp))//不支持多属性的报单
					{
						if(isProp1Enabled)
						{
							newData["prop1title"] = dr["prop1name"];
						}
						if(isProp2Enabled)
						{
							newData["prop2title"] = dr["prop2name"];
						}
						if(isProp3Enabled)
						{
							newData["prop3title"] = dr["prop3name"];
						}
					}
					// The totals computed over the group are what the record finally keeps for qty
					// and checkqty.
					newData["qty"] = ToDecimal(oldqty.ToString());
					newData["checkqty"] = ToDecimal(nowqty.ToString());
					newData["details"] = newProdetailsDatas;
					newData["state"] = detailModified? "update" : "";
					newDatas.Add(newData);
				}
			}
            return newDatas;
		}
		
		/// <summary>
		/// 修改库存数量和实际数量值，和记录是否修改过的属性modified
		/// </summary>
		/// <param name="dr"></param>
		private void ModifyFlag(DataRow dr)
		{
			decimal oldqty = ToDecimal(dr["qty"].ToString());//库存数量
			decimal nowqty = ToDecimal(dr["checkqty"].ToString());//实际数量
			// modified and state record on the row itself whether the counted quantity differs
			// from the book quantity; for qty 5 and checkqty 4 they become true and update.
			if(oldqty != nowqty)
			{
				dr["modified"] = true;
				dr["state"] = "update";
			}
			else
			{
				dr["modified"] = false;
				dr["state"] = "";
			}
		}
		
		/// <summary>
		/// DataTable列值重命名
		/// </summary>
		private DataTable TableColumnsRename(Cells cells, DataTable table)
		{
			try
			{
				//导出为字符串的DataTable供修改,最大有效行列各+1来修正问题
				table = cells.ExportDataTableAsString(0, 0, cells.MaxDataRow + 1, cells.MaxDataColumn + 1, true);
                // Each fixed header must match the template text exactly; a missing one makes the
                // indexer return null, and the rename then fails into the catch below.
                table.Columns["商品ID(禁改)"].ColumnName = "ptypeid";
                table.Columns["商品编号(禁改)"].ColumnName = "usercode";
                table.Columns["商品名称(禁改)"].ColumnName = "fullname";
                table.Columns["规格(禁改)"].ColumnName = "standard";
                table.Columns["型号(禁改)"].ColumnName = "type";
                table.Columns["生产地区(禁改)"].ColumnName = "area";
                table.Columns["商品单位(禁改)"].ColumnName = "unit1";
                table.Columns["商品库存数量(禁改)"].ColumnName = "qty";
                table.Columns["商品实际数量"].ColumnName = "checkqty";
                table.Columns["仓库编号(禁改)"].ColumnName = "ktypeid";
                table.Columns["仓库名称(禁改)"].ColumnName = "ktypename";
				if(isContainProperties)
				{
					table.Columns["属性值1(禁改)"].ColumnName = "prop1";
					table.Columns["属性值2(禁改)"].ColumnName = "prop2";
					table.Columns["属性值3(禁改)"].ColumnName = "prop3";
					// In shop-op mode, positions 4 and 5, the fifth and sixth columns, are taken
					// as the two property name columns, so the template must keep them there.
					table.Columns[4].ColumnName = "prop1name";
					table.Columns[5].ColumnName = "prop2name";
				}
				if(isPropEnabled && !isContainProperties && !ProductController.SupportOp(ProductOp.EShopOp))//不支持多属性的报单
				{
					if(isProp1Enabled)
					{
						table.Columns[prop1TitleId + "(禁改)"].ColumnName = "prop1";
						table.Columns[prop1Title + "(禁改)"].ColumnName = "prop1name";
					}
					if(isProp2Enabled)
					{
						table.Columns[prop2TitleId + "(禁改)"].ColumnName = "prop2";
						table.Columns[prop2Title + "(禁改)"].ColumnName = "prop2name";
					}
					if(isProp3Enabled)
					{
						table.Columns[prop3TitleId + "(禁改)"].ColumnName = "prop3";
						table.Columns[prop3Title + "(禁改)"].ColumnName = "prop3name";
					}
				}
				
				table.Columns.Add("modified");
                table.Columns.Add("state");
			}
            catch
			{
				// Any failure above, such as a renamed or missing header, is replaced by this
				// single format message.
				throw new Exception("库存盘点数据表的输入格式与模板格式不一致,请检查!");
			}
			return table;
		}
		
		/// <summary>
		/// 检查表的结构是否符合要求
		/// </summary>
		private void CheckTableStucture(DataTable table)
		{
			DataColumnCollection dbColumns = table.Columns;
			// For each of the three custom properties, an enabled property requires its name
			// column and a disabled one forbids it; the messages carry the markers that
			// GetExcelData checks for.
			if(isProp1Enabled && !dbColumns.Contains("prop1name"))
			{
				throw new Exception("prop1name不属于表");
			}
			if(!isProp1Enabled && dbColumns.Contains("prop1name"))
			{
				throw new Exception("模版属性与系统不一致，请重新导出模版后，修改后再导入!");
			}
			if(isProp2Enabled && !dbColumns.Contains("prop2name"))
			{
				throw new Exception("prop2name不属于表");
			}
			if(!isProp2Enabled && dbColumns.Contains("prop2name"))
			{
				throw new Exception("模版属性与系统不一致，请重新导出模版后，修改后再导入!");
			}
			if(isProp3Enabled && !dbColumns.Contains("prop3name"))
			{
				throw new Exception("prop3name不属于表");
			}
			if(!isProp3Enabled && dbColumns.Contains("prop3name"))
			{
				throw new Exception("模版属性与系统不一致，请重新导出模版后，修改后再导入!");
			}
		}
		
		/// <summary>
		/// 验证商品属性名称是否被屏蔽
		/// </summary>
		private void CheckPTypeProp(AutoCheckStockQtyPageHelper checkprophelper, DataRow dr)
		{
			using(DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				if(isProp1Enabled)
				{
					// Only properties that are enabled and have a non-empty name in the row are
					// checked. Each check passes the product id and name, the property name and
					// id, and the text appended to its message.
					if(!string.IsNullOrEmpty(dr["prop1name"].ToString()))
					{
						checkprophelper.CheckPTypeProp(dr["ptypeid"].ToString(), dr["fullname"].ToString(),true, dr["prop1name"].ToString(), dr["prop1"].ToString(), dbHelper, ",不能进行导入，请重新导出修改后再导入！");
					}
				}
				if(isProp2Enabled)
				{
					if(!string.IsNullOrEmpty(dr["prop2name"].ToString()))
					{
						checkprophelper.CheckPTypeProp(dr["ptypeid"].ToString(), dr["fullname"].ToString(),true, dr["prop2name"].ToString(), dr["prop2"].ToString(), dbHelper, ",不能进行导入，请重新导出修改后再导入！");
					}
				}
				if(isProp3Enabled)
				{
					if(!string.IsNullOrEmpty(dr["prop3name"].ToString()))
					{
						checkprophelper.CheckPTypeProp(dr["ptypeid"].ToString(), dr["fullname"].ToString(),true, dr["prop3name"].ToString(), dr["prop3"].ToString(), dbHelper, ",不能进行导入，请重新导出修改后再导入！");
					}
				}
			}
		}
	}
}

// Stand-in for the spreadsheet library the code names Aspose.Excel: writing a workbook as the
// stock-check export does (sheets by index, a table put into cells, locked cells and number
// formats, sheet protection, a number check on a cell area, saving as .xls); the work is handed
// on to NPOI.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Aspose.Excel
{
	public enum FileFormatType
	{
		Excel2003
	}

	public enum ProtectionType
	{
		All
	}

	public enum ValidationType
	{
		Decimal
	}

	public enum OperatorType
	{
		Between
	}

	public partial class Excel
	{
		/// <summary>The workbook, a new empty .xls one when none was opened.</summary>
		internal IWorkbook EnsureWorkbook()
		{
			if (workbook == null) workbook = new HSSFWorkbook();
			return workbook;
		}

		/// <summary>Writes the workbook, with the number checks its sheets were given.</summary>
		public void Save(Stream stream, FileFormatType format)
		{
			IWorkbook book = EnsureWorkbook();
			for (int i = 0; i < book.NumberOfSheets; i++)
			{
				ISheet sheet = book.GetSheetAt(i);
				foreach (Validation validation in Worksheet.ExtrasOf(sheet).Validations.Items)
				{
					if (validation.AreaList.Count == 0) continue;
					CellRangeAddressList areas = new CellRangeAddressList();
					foreach (CellArea area in validation.AreaList)
						areas.AddCellRangeAddress(area.StartRow, area.StartColumn, area.EndRow, area.EndColumn);
					IDataValidationHelper helper = sheet.GetDataValidationHelper();
					IDataValidationConstraint constraint = helper.CreateDecimalConstraint(NPOI.SS.UserModel.OperatorType.BETWEEN, validation.Formula1, validation.Formula2);
					IDataValidation check = helper.CreateValidation(constraint, areas);
					check.ShowErrorBox = true;
					check.CreateErrorBox(string.Empty, validation.ErrorMessage ?? string.Empty);
					sheet.AddValidationData(check);
				}
			}
			book.Write(stream);
		}
	}

	public partial class Worksheets
	{
		public Worksheet this[int index]
		{
			get { return new Worksheet(excel.EnsureWorkbook().GetSheetAt(index)); }
		}

		/// <summary>Adds a sheet at the end; returns its index.</summary>
		public int Add()
		{
			IWorkbook book = excel.EnsureWorkbook();
			book.CreateSheet("Sheet" + (book.NumberOfSheets + 1));
			return book.NumberOfSheets - 1;
		}
	}

	/// <summary>What a sheet keeps beside its cells: its protection settings and number checks.</summary>
	internal class SheetExtras
	{
		public readonly Protection Protection = new Protection();
		public readonly Validations Validations = new Validations();
	}

	public partial class Worksheet
	{
		private static readonly ConditionalWeakTable<ISheet, SheetExtras> extras = new ConditionalWeakTable<ISheet, SheetExtras>();

		internal static SheetExtras ExtrasOf(ISheet sheet)
		{
			return extras.GetOrCreateValue(sheet);
		}

		public string Name
		{
			get { return sheet.SheetName; }
			set { sheet.Workbook.SetSheetName(sheet.Workbook.GetSheetIndex(sheet), value); }
		}

		public Protection Protection
		{
			get { return ExtrasOf(sheet).Protection; }
		}

		public Validations Validations
		{
			get { return ExtrasOf(sheet).Validations; }
		}

		/// <summary>Locks the sheet's locked cells behind the password.</summary>
		public void Protect(ProtectionType type, string password, string oldPassword)
		{
			sheet.ProtectSheet(password);
		}
	}

	/// <summary>What users may still do on a protected sheet.</summary>
	public class Protection
	{
		public bool IsFormattingColumnsAllowed { get; set; }
		public bool IsDeletingColumnsAllowed { get; set; }
		public bool IsDeletingRowsAllowed { get; set; }
		public bool IsFilteringAllowed { get; set; }
		public bool IsInsertingColumnsAllowed { get; set; }
		public bool IsInsertingHyperlinksAllowed { get; set; }
		public bool IsInsertingRowsAllowed { get; set; }
		public bool IsSelectingLockedCellsAllowed { get; set; }
		public bool IsSelectingUnlockedCellsAllowed { get; set; }
		public bool IsSortingAllowed { get; set; }
	}

	public struct CellArea
	{
		public int StartRow;
		public int EndRow;
		public int StartColumn;
		public int EndColumn;
	}

	/// <summary>A check on the values typed into some cell areas.</summary>
	public partial class Validation
	{
		public ValidationType Type { get; set; }
		public OperatorType Operator { get; set; }
		public string Formula1 { get; set; }
		public string Formula2 { get; set; }
		public string ErrorMessage { get; set; }
		public readonly List<CellArea> AreaList = new List<CellArea>();
	}

	public class Validations
	{
		internal readonly List<Validation> Items = new List<Validation>();

		public Validation this[int index]
		{
			get { return Items[index]; }
		}

		/// <summary>Adds a check; returns its index.</summary>
		public int Add()
		{
			Items.Add(new Validation());
			return Items.Count - 1;
		}
	}

	public partial class Cells
	{
		public Cell this[int rowIndex, int columnIndex]
		{
			get
			{
				IRow row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
				return new Cell(row.GetCell(columnIndex) ?? row.CreateCell(columnIndex));
			}
		}

		/// <summary>Writes a table from the given cell on, with a row of column names first when asked; numbers stay numbers.</summary>
		public void ImportDataTable(DataTable table, bool isFieldNameShown, int firstRow, int firstColumn)
		{
			int rowIndex = firstRow;
			if (isFieldNameShown)
			{
				for (int c = 0; c < table.Columns.Count; c++)
					this[rowIndex, firstColumn + c].Value = table.Columns[c].ColumnName;
				rowIndex++;
			}
			foreach (DataRow row in table.Rows)
			{
				for (int c = 0; c < table.Columns.Count; c++)
					this[rowIndex, firstColumn + c].Value = row[c];
				rowIndex++;
			}
		}
	}

	public class Cell
	{
		private readonly ICell cell;

		public Cell(ICell cell)
		{
			this.cell = cell;
		}

		public object Value
		{
			set
			{
				if (value == null || value is DBNull) cell.SetCellValue(string.Empty);
				else if (value is decimal || value is double || value is float || value is int || value is long || value is short || value is uint || value is ulong)
					cell.SetCellValue(Convert.ToDouble(value));
				else if (value is bool) cell.SetCellValue((bool)value);
				else cell.SetCellValue(Convert.ToString(value));
			}
		}

		public Style Style
		{
			get { return new Style(cell); }
		}
	}

	/// <summary>A cell's style: whether a protected sheet locks it, and its number format.</summary>
	public class Style
	{
		private readonly ICell cell;

		public Style(ICell cell)
		{
			this.cell = cell;
		}

		public bool IsLocked
		{
			get { return cell.CellStyle.IsLocked; }
			set { Apply(value, cell.CellStyle.DataFormat); }
		}

		public string Custom
		{
			get { return cell.CellStyle.GetDataFormatString(); }
			set { Apply(cell.CellStyle.IsLocked, cell.Sheet.Workbook.CreateDataFormat().GetFormat(value)); }
		}

		/// <summary>Gives the cell a style with these settings, shared with the cells that have the same.</summary>
		private void Apply(bool locked, short format)
		{
			IWorkbook book = cell.Sheet.Workbook;
			for (short i = 0; i < book.NumCellStyles; i++)
			{
				ICellStyle style = book.GetCellStyleAt(i);
				if (style.IsLocked == locked && style.DataFormat == format)
				{
					cell.CellStyle = style;
					return;
				}
			}
			ICellStyle created = book.CreateCellStyle();
			created.IsLocked = locked;
			created.DataFormat = format;
			cell.CellStyle = created;
		}
	}
}

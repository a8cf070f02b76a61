// Stand-in for the spreadsheet library's workbook, sheets and cells (named Aspose.Excel by the
// code), as the base-information import reads them; the work is handed on to NPOI.
using System;
using System.Data;
using System.IO;
using NPOI.SS.UserModel;

namespace Aspose.Excel
{
	/// <summary>The library's licence: this stand-in needs none; it only keeps the name it was given.</summary>
	public partial class License
	{
		public string FileName { get; private set; }

		public void SetLicense(string fileName)
		{
			FileName = fileName;
		}
	}

	/// <summary>A workbook.</summary>
	public partial class Excel
	{
		private IWorkbook workbook;

		public IWorkbook Workbook
		{
			get { return workbook; }
		}

		public Worksheets Worksheets
		{
			get { return new Worksheets(this); }
		}

		/// <summary>Reads a workbook (.xls or .xlsx) from the stream, from its start (an upload is opened once for each of its sheets).</summary>
		public void Open(Stream stream)
		{
			if (stream.CanSeek) stream.Position = 0;
			workbook = WorkbookFactory.Create(stream);
		}
	}

	/// <summary>The sheets of a workbook.</summary>
	public partial class Worksheets
	{
		private readonly Excel excel;

		public Worksheets(Excel excel)
		{
			this.excel = excel;
		}

		/// <summary>The sheet of that name; a missing sheet throws.</summary>
		public Worksheet this[string name]
		{
			get
			{
				ISheet sheet = excel.Workbook.GetSheet(name);
				if (sheet == null) throw new ArgumentException("没有表单：" + name);
				return new Worksheet(sheet);
			}
		}
	}

	/// <summary>A sheet.</summary>
	public partial class Worksheet
	{
		private readonly ISheet sheet;

		public Worksheet(ISheet sheet)
		{
			this.sheet = sheet;
		}

		public ISheet Sheet
		{
			get { return sheet; }
		}

		public Cells Cells
		{
			get { return new Cells(sheet); }
		}
	}

	/// <summary>The cells of a sheet.</summary>
	public partial class Cells
	{
		private readonly ISheet sheet;

		public Cells(ISheet sheet)
		{
			this.sheet = sheet;
		}

		/// <summary>The index of the last row that holds data; -1 for an empty sheet.</summary>
		public int MaxDataRow
		{
			get { return sheet.PhysicalNumberOfRows == 0 ? -1 : sheet.LastRowNum; }
		}

		/// <summary>The index of the last column that holds data in any row; -1 when none does.</summary>
		public int MaxDataColumn
		{
			get
			{
				int max = -1;
				for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
				{
					IRow row = sheet.GetRow(r);
					if (row != null && row.LastCellNum > 0) max = Math.Max(max, row.LastCellNum - 1);
				}
				return max;
			}
		}

		/// <summary>The text shown in a cell; "" for an empty one.</summary>
		public string GetText(int rowIndex, int columnIndex)
		{
			IRow row = sheet.GetRow(rowIndex);
			ICell cell = row == null ? null : row.GetCell(columnIndex);
			return cell == null ? string.Empty : new DataFormatter().FormatCellValue(cell);
		}

		/// <summary>A block of cells as text columns; with exportColumnName the first row names the columns.</summary>
		public DataTable ExportDataTableAsString(int firstRow, int firstColumn, int totalRows, int totalColumns, bool exportColumnName)
		{
			DataTable table = new DataTable();
			for (int c = 0; c < totalColumns; c++)
			{
				string name = exportColumnName ? GetText(firstRow, firstColumn + c) : string.Empty;
				if (name.Length == 0 || table.Columns.Contains(name)) name = "Column" + (c + 1);
				table.Columns.Add(name, typeof(string));
			}
			for (int r = exportColumnName ? 1 : 0; r < totalRows; r++)
			{
				DataRow row = table.NewRow();
				for (int c = 0; c < totalColumns; c++)
					row[c] = GetText(firstRow + r, firstColumn + c);
				table.Rows.Add(row);
			}
			return table;
		}
	}
}

// Stand-in for the spreadsheet library's members that the opening-stock template and import use
// (named Aspose.Excel by the code): its read error, the alert style of a cell check, and column
// width and wrapping; the work is handed on to NPOI.
using System;
using NPOI.SS.UserModel;

namespace Aspose.Excel
{
	/// <summary>A workbook that can't be read.</summary>
	public class ExcelException : Exception
	{
		public ExcelException(string message, Exception inner) : base(message, inner) { }
	}

	public enum ValidationAlertType
	{
		Stop,
		Warning,
		Information
	}

	public partial class Cells
	{
		public Columns Columns
		{
			get { return new Columns(sheet); }
		}

		/// <summary>Sets a column's width in characters.</summary>
		public void SetColumnWidth(int column, double width)
		{
			sheet.SetColumnWidth(column, (int)(width * 256));
		}
	}

	public class Columns
	{
		private readonly ISheet sheet;

		public Columns(ISheet sheet)
		{
			this.sheet = sheet;
		}

		public Column this[int index]
		{
			get { return new Column(sheet, index); }
		}
	}

	public class Column
	{
		private readonly ISheet sheet;
		private readonly int index;

		public Column(ISheet sheet, int index)
		{
			this.sheet = sheet;
			this.index = index;
		}

		public ColumnStyle Style
		{
			get { return new ColumnStyle(sheet, index); }
		}
	}

	/// <summary>The style of a whole column: setting wrapping wraps the column's cells.</summary>
	public class ColumnStyle
	{
		private readonly ISheet sheet;
		private readonly int index;

		public ColumnStyle(ISheet sheet, int index)
		{
			this.sheet = sheet;
			this.index = index;
		}

		public bool IsTextWrapped
		{
			set
			{
				// One new style for each style the column's cells had, so cells that shared a style still do.
				var made = new System.Collections.Generic.Dictionary<short, ICellStyle>();
				for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
				{
					ICell cell = sheet.GetRow(r) == null ? null : sheet.GetRow(r).GetCell(index);
					if (cell == null || cell.CellStyle.WrapText == value) continue;
					ICellStyle style;
					if (!made.TryGetValue(cell.CellStyle.Index, out style))
					{
						style = sheet.Workbook.CreateCellStyle();
						style.CloneStyleFrom(cell.CellStyle);
						style.WrapText = value;
						made[cell.CellStyle.Index] = style;
					}
					cell.CellStyle = style;
				}
			}
		}
	}

	public partial class Validation
	{
		public ValidationAlertType AlertStyle { get; set; }
		public string ErrorTitle { get; set; }
		public bool IgnoreBlank { get; set; }
		public bool ShowError { get; set; }
	}
}

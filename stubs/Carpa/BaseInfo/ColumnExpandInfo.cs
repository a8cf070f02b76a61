// Stand-in for the Carpa grid's column expansion: the columns a page or pager adds to a grid at
// run time (a group name, the captions, the data fields and the report fields).
using System;
using System.Collections.Generic;

namespace Carpa.Web.Script
{
	[Serializable]
	public class ColumnExpandInfo
	{
		public string Name;
		public List<string> Captions = new List<string>();
		public List<string> DataFields = new List<string>();
		public List<string> ReportFields = new List<string>();
	}
}

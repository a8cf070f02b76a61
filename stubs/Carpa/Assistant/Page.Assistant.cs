// Stand-in for the Carpa page framework: page members the assistant screens call (the values the
// page was opened with, changing kept grid rows, the field checks of a parameter type, a longer command time).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Reflection;
using System.Web;
using Carpa.Web.Validation;

namespace Carpa.Web.Script
{
	public partial class Page
	{
		/// <summary>The values of the page's URL, read by name.</summary>
		public NameValueCollection RequestParams
		{
			get { return HttpContext.Current.Request.QueryString; }
		}

		/// <summary>Writes the record's values into the kept rows whose key fields all match it.</summary>
		public void ModifyRowInPagerDataSourceCache(string pagerId, string[] keyFields, IDictionary<string, object> data)
		{
			DataTable table = GetDbPagerDataTable(pagerId);
			foreach (DataRow row in table.Rows)
			{
				bool match = true;
				foreach (string keyField in keyFields)
				{
					object value;
					data.TryGetValue(keyField, out value);
					if (Convert.ToString(row[keyField]) != Convert.ToString(value)) match = false;
				}
				if (!match) continue;
				foreach (KeyValuePair<string, object> pair in data)
					if (table.Columns.Contains(pair.Key))
						row[pair.Key] = pair.Value == null || pair.Value is DBNull ? DBNull.Value : Convert.ChangeType(pair.Value, table.Columns[pair.Key].DataType);
			}
		}
	}

	public partial class ScriptContext
	{
		/// <summary>Hands the screen the field checks (validator attributes) of a parameter type.</summary>
		public void AddValidationType(Type type)
		{
			ValidationRule rule = new ValidationRule();
			foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
			{
				if (member.MemberType != MemberTypes.Field && member.MemberType != MemberTypes.Property) continue;
				foreach (Attribute attribute in member.GetCustomAttributes(true))
					if (attribute.GetType().Namespace == "Carpa.Web.Validation.Validators")
						rule.AddChild(member.Name, attribute);
			}
			AddValidationRule(rule);
		}
	}

	public partial class DbHelper
	{
		/// <summary>Seconds a command may run (set by long jobs such as the year end).</summary>
		public int CommandTimeout { get; set; }
	}
}

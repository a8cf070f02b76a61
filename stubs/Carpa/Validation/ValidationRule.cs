// Stand-in for the Carpa validation rules: the browser runtime checked them; here a rule only
// holds the field checks that a page hands to its screen.
using System;
using System.Collections.Generic;

namespace Carpa.Web.Validation
{
	public class ValidationRule
	{
		private readonly Dictionary<string, List<Attribute>> children = new Dictionary<string, List<Attribute>>();

		public IDictionary<string, List<Attribute>> Children
		{
			get { return children; }
		}

		public void AddChild(string name, Attribute validator)
		{
			List<Attribute> list;
			if (!children.TryGetValue(name, out list)) children[name] = list = new List<Attribute>();
			list.Add(validator);
		}
	}
}

namespace Carpa.Web.Validation.Validators
{
	/// <summary>The field must not be empty.</summary>
	public class NotEmptyAttribute : Attribute
	{
	}
}

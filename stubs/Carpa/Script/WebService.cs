// Stand-in for the Carpa script web service and binary-content bases: served by the *.gspx
// handler like pages (a web service has web methods and no screen; a binary content writes its
// own answer in Initialize).
using System;
using Carpa.Web.Script;

namespace Carpa.Web.Ajax
{
	[AttributeUsage(AttributeTargets.Class)]
	public class WebServiceAttribute : Attribute
	{
	}

	public class WebService : Page
	{
	}
}

namespace Carpa.Web.Script
{
	public class BinaryContent : Page
	{
		/// <summary>Ends the answer the page has written.</summary>
		public void End()
		{
			Response.End();
		}
	}
}

/*
 * Declares a script page, marked NeedLogin, whose server side only runs the base initialisation
 * and defines no web methods.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Script.Mvc;

using Narnia.Common;
using Narnia.Common.PhoneDataLogic;
using Narnia.EShop.ApiDownloder;
using Narnia.Common.Region;
using Carpa.DatabaseModel;
namespace Narnia.EShop
{
	/// <summary>
	/// SelectPtype 的摘要说明
    /// 选择现有的PTYPE相关的类目(停用)
	/// </summary>
	[NeedLogin]
	public class SelectPtype : Carpa.Web.Script.Page
	{
		public override void Initialize()
		{
			// Nothing is put into Context here, so the page gets no server-built data.
			base.Initialize();
		}


		
	}
}

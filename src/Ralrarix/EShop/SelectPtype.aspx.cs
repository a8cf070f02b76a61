using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Script.Mvc;

using Ralrarix.Common;
using Ralrarix.Common.PhoneDataLogic;
using Ralrarix.EShop.ApiDownloder;
using Ralrarix.Common.Region;
using Carpa.DatabaseModel;
namespace Ralrarix.EShop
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
			base.Initialize();
		}


		
	}
}

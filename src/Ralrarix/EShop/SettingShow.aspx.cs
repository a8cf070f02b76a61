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
	/// SettingShow 的摘要说明
    /// 配置淘宝店铺的参考文件(停用)
	/// </summary>
	public class SettingShow : Carpa.Web.Script.Page
	{
		public override void Initialize()
		{
			base.Initialize();
		}
	}
}

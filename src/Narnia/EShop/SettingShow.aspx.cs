/*
 * Declares a script page that carries no NeedLogin attribute and only runs the base
 * initialisation, with no web methods or data.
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

/*
 * Prepares the price-formula page by giving the client the cost-price right, the saved formula
 * configuration and two dropdown lists. SaveConfig stores a pipe-joined configuration string back.
 */
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data.Common;
using Carpa.Zip;

namespace Narnia.Assistant
{
	[NeedLogin]
	public class PriceFormulaCreate : DbPage
	{
		public override void Initialize()
		{
			base.Initialize();
			//是否允许查看成本价
			bool costPriceEnabled = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
			Context["costPriceEnabled"] = costPriceEnabled;

			//自动读取和设置一些公式配置数据
			string strConfig = AppUtils.GetSysData(DbHelper, "PriceCreatorConfig","",AppUtils.GetProfileId());
			// An empty stored value is written back as an empty entry, and the page still receives
			// the empty string.
			if (strConfig == "")
					AppUtils.SetSysData(DbHelper, "PriceCreatorConfig","");
			Context["strConfig"] = strConfig;

			//计算公式下拉列表设置
			HashObject priceList = new HashObject();
			priceList.Add("", "（无公式）");
			// Cost-based price sources are offered only to users who may see cost price.
			if (costPriceEnabled)
			{
				priceList.Add("recprice", "最近进价");
				priceList.Add("costprice", "商品成本");
			}
			priceList.Add("preprice4", "零售价");
			priceList.Add("preprice", "预设售价1");
			priceList.Add("preprice2", "预设售价2");
			priceList.Add("preprice3", "预设售价3");
			Context["priceList"] = priceList;
			//基本公式的下拉菜单项
			priceList = new HashObject();
			priceList.Add("+", "加");
			priceList.Add("-", "减");
			priceList.Add("*", "乘");
			priceList.Add("/", "除");
			Context["signList"] = priceList;
		}
		[WebMethod]//保存公式配置
		public void SaveConfig(IHashObject data)
		{
			// Three minimum-price fields are added with fixed defaults before joining, so they
			// become part of the saved string.
			data.Add("edMinprice", "");
			data.Add("edCalcuMinprice", "+");
			data.Add("txtMinprice", 0);
			string strPriceProperty = "";
			foreach (KeyValuePair<string, object> pair in data)
			{
				strPriceProperty = strPriceProperty + "|" + (pair.Value == null ? "" : pair.Value.ToString());
			}
			// Removes the leading separator. For example, the values 1, null and x build |1||x,
			// which is stored as 1||x.
			if (data.Count > 0)
				strPriceProperty = strPriceProperty.Remove(0, 1);
			AppUtils.SetSysData(DbHelper, "PriceCreatorConfig", strPriceProperty);
		}

	}
}

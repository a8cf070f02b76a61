/*
 * Condition pages for the sales comparison report and for a stock-quantity prompt. The report page
 * sets panel visibility from the "type" query value and exposes a stock limit check.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;

namespace Narnia.Report
{
	/// <summary>
	/// 销售商品对比情况
	/// </summary>
	[NeedLogin]
	public class XTypeSaleTopCond : Page
	{
		public override void Initialize()
		{
			base.Initialize();
			// Each panel is hidden for its own type, and the product panel shows only for "PType";
			// e.g. type=EType hides the employee and product panels.
			Context["ETypeVisible"] = Request.QueryString["type"] != "EType";
			Context["KTypeVisible"] = Request.QueryString["type"] != "KType";
			Context["BTypeVisible"] = Request.QueryString["type"] != "BType";
            Context["PTypePanelVisible"] = Request.QueryString["type"] == "PType";
            Context["isShowReport_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);

            AppUtils.PreparePTypePropInfosContext(Context);//[商品属性]列的动态输出
		}

        [WebMethod]
        public bool JudgeStockIsForbid(bool isKtype)
        {
            bool isForbid = false;
            // When isKtype is true, no limit check is made and the result is false.
            if (!isKtype)
                isForbid = new BaseInfoLimitPower().HaveLimitForbidden(BaseInfoType.Stock);
            
            return isForbid;
        }
	}

    /// <summary>
    /// 从[商品查询到货进度]生成进货草稿的时候做库存数量检查的提示窗口
    /// </summary>
    [NeedLogin]
    public class CheckStockQtyBuildDraftTips : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}

using System;

namespace Narnia.Assistant
{
    /// <summary>
    /// Serializable so the chart parameters can be kept with the page state and sent back when the
    /// chart refreshes.
    /// </summary>
    [Serializable]
    public class ChartParam
    {
        /// <summary>
        /// 图形类型
        /// 0--圆饼
        /// 1--热销品类5个
        /// 2--付款往来占比5个
        /// 3--销售客户
        /// 4--收款往来5个
        /// 5--采购供应商
        /// 6--采购材料
        /// 7--产品销售
        /// 8--采购与销售
        /// 9--单位或部门回款
        /// 10--客户回款
        /// </summary>
        public int type = 0;

        /// <summary>
        /// 显示方式
        /// </summary>
        public int outtype = 0;

    }
}

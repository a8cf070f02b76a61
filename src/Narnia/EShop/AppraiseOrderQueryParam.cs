/*
 * Serializable filter for the batch appraisal order pager: shop, order status, date range, buyer
 * rating and sort, plus a reload flag.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    [Serializable]
    public class AppraiseOrderQueryParam
    {
        public ulong eshopId = 0;
        public int orderstatus = 0;
        public DateTime begin;
        public DateTime end;
        public int buyappraise = 0;
        public string sortClause;
        public bool needreload = true;
        public AppraiseOrderQueryParam()
        {
        }
    }
}

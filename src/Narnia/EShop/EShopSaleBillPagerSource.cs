/*
 * Supplies a paged sale-bill list. Each constructor copies filter values into a fresh
 * EShopSaleBillQueryParams. On each load the base pager calls DoPrepare for the row query and
 * DoPrepareCount for the total, and both get their SQL text from EShopSaleBillQueryHelper, built
 * over the pager's own DbHelper.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    [Serializable]
    public class EShopSaleBillPagerSource : SqlPagerDataSource<EShopSaleBillQueryParams>
    {
        /// <summary>
        /// Sets only send status, warehouse id and the express-printed flag; every other filter
        /// keeps the defaults declared in EShopSaleBillQueryParams.
        /// </summary>
        public EShopSaleBillPagerSource(string connectionString, string sendStatus, ulong ktypeid, short expressprinted)
            : base(connectionString)
        {
            queryParams = new EShopSaleBillQueryParams();
            queryParams.sendStatus = sendStatus;
            queryParams.expressprinted = expressprinted;
            queryParams.ktypeid = ktypeid;
        }

        /// <summary>
        /// Only the eight fields copied here carry over from param; expressprinted, freightbtypeid,
        /// sellerflag, sendbillprinted, maxCount and the rest keep their defaults.
        /// </summary>
        public EShopSaleBillPagerSource(string connectionString, EShopSaleBillQueryParams param)
            : base(connectionString)
        {
            queryParams = new EShopSaleBillQueryParams();
            queryParams.beginDate = param.beginDate;
            queryParams.endDate = param.endDate;
            queryParams.eshoporderinfo = param.eshoporderinfo;
            queryParams.sendStatus = param.sendStatus;
            queryParams.eshopId = param.eshopId;
            queryParams.redwordType = param.redwordType;
            queryParams.produrce = param.produrce;
            queryParams.ktypeid = param.ktypeid;
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            EShopSaleBillQueryHelper queryHelper = new EShopSaleBillQueryHelper(dbHelper);

            pagerParams.OrderClause = base.GetOrderClause();

            pagerParams.SelectClause = queryHelper.QueryBillInfos(queryParams);
        }

        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            EShopSaleBillQueryHelper queryHelper = new EShopSaleBillQueryHelper(dbHelper);

            pagerParams.SelectClause = queryHelper.QueryBillCount(queryParams);
        }
    }
}

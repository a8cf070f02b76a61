/*
 * Holds the filter settings for a paged list of online-shop sale bills and turns them into SQL for
 * a pager. EShopSaleBillPagerSource stores one EShopSaleBillQueryParams. Both DoPrepare and
 * DoPrepareCount pass those settings to EShopSaleBillQueryHelper, which produces the select clause
 * for a page and for the total count.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.EShop2
{
    /// <summary>
    /// Fields left unset keep the initial values shown here, which the query helper then receives
    /// as they are.
    /// </summary>
    [Serializable]
    public class EShopSaleBillQueryParams{
        public string orderCaluse;
        public string sendStatus = "notsend";
        public object beginDate = null;
        public object endDate = null;
        public string eshoporderinfo = string.Empty;
        public ulong eshopId = 0;
        public ulong ktypeid = 0;
        public short expressprinted = 2;
        public ulong freightbtypeid = 0;
        public int redwordType = 0;
        public int produrce = 0;
        public short sendbillprinted = 2;
        public int sellerflag = -1;
        public int maxCount = 0;
        public int modifyEShopOrderSendStatus=-1;
        public int orderBy = 0;
        public bool showLocked = false;
        public bool checkType = false;
        public int field = 0;
    }

    public class Company
    {
        public string contactor;
        public string phone;
        public string corpfullname;
        public string corpaddress;
    }


    [Serializable]
    public class EShopSaleBillPagerSource : SqlPagerDataSource<EShopSaleBillQueryParams>
    {
        /// <summary>
        /// Sets only sendStatus, ktypeid and expressprinted; every other filter keeps its default.
        /// </summary>
        public EShopSaleBillPagerSource(
            string connectionString,            
            string sendStatus,
            ulong ktypeid,
            short expressprinted
        )
            : base(connectionString)
        {
            queryParams = new EShopSaleBillQueryParams();
            queryParams.sendStatus = sendStatus;
            queryParams.expressprinted = expressprinted;
            queryParams.ktypeid = ktypeid;
        }


        /// <summary>
        /// Copies only the date range, order info, send status, shop, redwordType, produrce and
        /// ktypeid from param. Fields such as orderBy, maxCount, sellerflag and showLocked keep
        /// their defaults rather than the caller's values.
        /// </summary>
        public EShopSaleBillPagerSource(
            string connectionString,
            EShopSaleBillQueryParams param
        )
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
            pagerParams.OrderClause = GetOrderClause();
            pagerParams.SelectClause = queryHelper.QueryBillInfos (queryParams);
        }

        /// <summary>
        /// The count query gets no order clause, only the select clause built from the same filters
        /// as the page query.
        /// </summary>
        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {

            EShopSaleBillQueryHelper queryHelper = new EShopSaleBillQueryHelper(dbHelper);
            pagerParams.SelectClause = queryHelper.QueryBillCount(queryParams);
        }
    }
}

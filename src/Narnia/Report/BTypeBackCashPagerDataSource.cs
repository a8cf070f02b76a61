/*
 * Builds a report of business partners that are children of one parent. For each it gives sales,
 * cash and bank receipts, receivable and payable movements, preferential, freight and platform
 * charges, and receivable and payable balances over a date range. The constructor stores the dates
 * in queryParams. AddSummaryItems names the columns to be totalled. DoQuery runs one SQL statement
 * whose grouping depth comes from queryParams.leveal and whose parent and profile come from
 * parameters bound just before execution. It then sorts the returned table in memory by the
 * pager's current sort.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    /// <summary>
    /// Paged data source over BTypeQueryParams; queryParams carries the dates, parent id, level and
    /// sort order read by DoQuery.
    /// </summary>
    [Serializable]
    public class BTypeBackCashPagerDataSource : DbPagerDataSource<BTypeQueryParams>
    {
        public BTypeBackCashPagerDataSource(string begindate, string enddate): base(AppUtils.ConnectionString)
        {
            queryParams.begindate = begindate;
            queryParams.enddate = enddate;
        }
         /// <summary>
         /// These names match the column aliases of the SQL in DoQuery, so a renamed alias needs
         /// the same change here to keep its total.
         /// </summary>
         public override void AddSummaryItems(SummaryItemCollection items)
        {        
            base.AddSummaryItems(items);
            items.Add("saletotal");
            items.Add("cashtotal");
            items.Add("accounttotal");
            items.Add("totalmoney");
            items.Add("ar_total");
            items.Add("ap_total");
            items.Add("arbalance");
            items.Add("apbalance");
            items.Add("freightFee");
            items.Add("taobaoCharge");
            items.Add("preferential");
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
           //收款,客户 归还   == 原 (总 现金 +银行 +应收-应付)
           string strsql = string.Format(@" SELECT sonnum, TYPEID, USERCODE, FULLNAME,btypeid as id,btypeid,
		                                  SaleTotal, CashTotal, BankTotal as accounttotal,parid,leveal,
	                                    Total as totalmoney , AR_Total, AP_Total,freightFee,taobaoCharge,
                                      /* “应收余额”和“应付余额”应统计为一个方向有数据*/
                                        arbalance,apbalance,
	                                  /* CASE WHEN ARBalance > APBalance THEN ARBalance - APBalance ELSE 0 END as ARBalance,   */
	                                  /* CASE WHEN ARBalance > APBalance THEN 0 ELSE APBalance - ARBalance END as APBalance, */
                                        preferential
                                    FROM 
	                                (
	                                  SELECT E.SONNUM, E.TYPEID, E.USERCODE, E.FULLNAME,e.parid,e.leveal
		                                 ,e.id as btypeid,
		                                 IfNULL(saletotal, 0) AS SaleTotal,
		                                 IfNULL(CashTotal, 0) AS CashTotal, IfNULL(BankTotal, 0) AS BankTotal,
	                                         IfNULL(CashTotal + BankTotal, 0) Total,
                                                IfNULL(ARBalance, 0) AS ARBalance, IfNULL(APBalance, 0) AS APBalance,
		                                  IFNULL(ar_total,0) AS AR_Total, IFNULL(AP_Total, 0) AS AP_Total,
                                          IFNULL(preferential,0) AS preferential,IFNULL(freightFee,0) AS freightFee,IFNULL(taobaoCharge,0) AS taobaoCharge
	                                    FROM 
                                     (select * from btype where profileid=@profileid and typeid<>'00000' and deleted=0 and parid=@parid) e
	                                    LEFT JOIN (
			                                SELECT btypeID,left(typeid,5*{0}) typeid,
			                                       SUM(CashTotal) AS CashTotal,
			                                       SUM(BankTotal) AS BankTotal,
			                                       SUM(AR_Total)  AS AR_Total,
                                                               SUM(AP_Total)  AS AP_Total,
                                                    SUM(preferential)	AS preferential,
                                                    SUM(freightFee) AS freightFee,
                                                    SUM(taobaoCharge) AS  taobaoCharge
			                                  FROM
			                                      (
			                                       SELECT dlya.btypeID, b.typeid,
				                                       (CASE WHEN atype.typeId = '0000100003'   AND VchType IN (11, 45, 4, 89, 26, 142)       THEN dlya.Total ELSE 0 END) as CashTotal,  /* 现金回款 */
				                                      (CASE WHEN atype.typeId LIKE  '0000100004%' AND VchType IN (11, 45, 4, 89, 26, 142) THEN dlya.Total ELSE 0 END) as BankTotal,  /* 银行存款 */
				                                      (CASE WHEN atype.typeId = '0000100005'  AND VchType IN (11, 45,  89, 26, 93,142,125,115,116,128,129,130,131)         THEN dlya.Total ELSE 0 END) as AR_Total,  /* 应收发生额 */
                                                                       (CASE WHEN atype.typeId = '0000200001' AND VchType IN (34, 6, 28, 73, 143, 66,125,115,116,128,129,130,131) THEN dlya.Total ELSE 0 END) as AP_Total  /* 应付发生额 */
                                                        ,(CASE 
						WHEN atype.typeId = '000040000300003'
						AND vchtype IN ( 11, 45, 4, 89 
                                                                   , 
                                                                   26, 142, 125, 
                                                                   115, 
                                                                   116, 128, 129 
                                                                   , 130, 
                                                                   131 ) 
                                           THEN 
						dlya.total
						ELSE 0
						END
                                          
                                          ) AS preferential,
                                        (CASE
                                        WHEN atype.typeId ='000030000300004'
					                    AND vchtype IN(11) THEN dlya.total
					                    ELSE 0
					                    END
                                        ) AS  freightFee,
                                      (CASE
                                        WHEN atype.typeId ='000040000300005'
					                    AND vchtype IN(11) THEN dlya.total
					                    ELSE 0
					                    END  
                                      ) AS  taobaoCharge 
				                                 FROM DlyA left join atype on dlya.atypeid=atype.id
                                                                 left join (select id,typeid from btype where profileid=@profileid and deleted=0 and typeid<>'00000' ) b
                                                                   on dlya.btypeid=b.id
			 	                                WHERE dlya.Date BETWEEN @begindate AND @enddate AND (dlya.usedtype = 0 or VchType = 4)
                                                                      and  VchType IN (93,11, 45, 4, 89, 26, 142,34, 6, 28, 73, 143, 66,125,115,116,128,129,130,131)
                                                                      and dlya.profileid=@profileid and atype.profileid=@profileid
                                                                      and (atype.typeId = '0000100003' or atype.typeId LIKE  '0000100004%' 
                                                                      or atype.typeId = '0000100005' or atype.typeId = '0000200001' OR atype.typeId = '000040000300003'
                                                                      or atype.typeId = '000030000300004' or atype.typeId = '000040000300005' )
				  
			                                      ) tmp
			                                GROUP BY  left(typeid,5*{0})
		                                      ) a ON a.TypeID =e.typeid
	                                    LEFT JOIN (
			                                SELECT btypeID,left(typeid,5*{0}) typeid,
			                                       SUM(SaleTotal) AS SaleTotal
			                                  FROM
			                                      (
			                                       SELECT btypeID,b.typeid, -(total) AS SaleTotal   /*  销售价税合计 */
			                                 FROM DlySale 
                                                                 left join (select id,typeid from btype where profileid=@profileid and deleted=0 and typeid<>'00000' ) b on dlysale.btypeid= b.id  
			 	                                WHERE Date BETWEEN @begindate AND @enddate
				                                  AND VchType IN (11, 45, 4, 89, 26, 142)
                                                                  and profileid=@profileid
			                                      ) tmp
			                                GROUP BY left(typeid,5*{0})
		                                      ) a2 ON a2.TypeID =e.typeid
	                                    LEFT JOIN (
			                                SELECT btypeID,left(typeid,5*{0})typeid,
			                                       SUM(ARBalance) AS ARBalance,
			                                       SUM(APBalance) AS APBalance
			                                  FROM
			                                      (
                                                    select b.id as btypeid,b.typeid,
		                                                 ARTotal00 + IfNULL(ARBalance, 0)  ARBalance,
		                                                APTotal00 + IfNULL(APBalance, 0)  APBalance
                                                       from btype b left join (
			                                                  SELECT b.id,
				                                       sum((CASE WHEN atype.typeId  = '0000100005' THEN dlya.Total ELSE 0 END)) as ARBalance,  /* 应收余额 */
				                                     sum((CASE WHEN atype.typeId  ='0000200001' THEN dlya.Total ELSE 0 END)) as APBalance   /* 应付余额	 */
				                                 FROM DlyA left join atype on dlya.atypeid=atype.id 
                                                                 left join (select id,typeid from btype where profileid=@profileid and deleted=0 and typeid<>'00000' ) b on dlya.btypeid= b.id  
			 	                                WHERE dlya.Date <= @enddate AND dlya.usedtype = 0
                                                                and dlya.profileid=@profileid and atype.profileid=@profileid
                                                                and (atype.typeId = '0000100005' or atype.typeId = '0000200001')   group by dlya.btypeid
                                                          ) a on b.id = a.id where b.profileid=@profileid
			                                      ) tmp
			                                GROUP BY left(typeid,5*{0})
		                                      ) a3 ON a3.TypeID =e.typeid	
	                                ) e ", Convert.ToInt32(queryParams.leveal) + 1);

            ulong parentsid;
            // A parid of "0" or an empty one means the top level, so the btype root id is used as
            // the parent.
            if (queryParams.parid == "0" || string.IsNullOrEmpty(queryParams.parid))
                parentsid = AppUtils.GetBaseInfoRootId(dbHelper, "btype");
            else
                parentsid = DbHelper.ParseCuid(queryParams.parid);
            // Every subquery filters on the same @profileid, so rows of other profiles never enter
            // any sum.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParams.begindate);
            dbHelper.AddParameter("@enddate", queryParams.enddate);
            dbHelper.AddParameter("@parid", parentsid);
            // Sorting is not part of the SQL; the pager's sort is stored in queryParams and
            // applied to the table's DefaultView after the query returns.
            queryParams.strorder = GetDataViewSort();
            DataTable dt = dbHelper.ExecuteSQL(strsql);
            dt.DefaultView.Sort = queryParams.strorder;
            return dt;
        }
    }
}

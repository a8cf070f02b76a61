/*
 * Runs one report query over the child employees of a given parent. For a date range it totals
 * sales, cash, bank, preferential, receivable and payable amounts per child, and it adds
 * receivable and payable balances up to the end date. The outer employee set is the parent's
 * non-deleted children plus a fixed 其他 row. Three aggregates are left-joined onto it, each grouped
 * by a typeid prefix so that every child collects the figures of its whole subtree. Parameters are
 * bound first; the parent filter and the ORDER BY are then appended to the SQL text.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class EmployeeBackMoneyHelper
    {
        private DbHelper dbHelper;

        public EmployeeBackMoneyHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(EmployeeSaleParams queryParams)
        {
            // {0} is level+1, and each aggregate truncates typeids with left(typeid,5*{0}) so they
            // match the children's typeids. For example, at level 0 the prefix is 5 characters,
            // and a grandchild's movements roll up into its 5-character ancestor. Movements
            // without a matching employee get typeid 'XX' through ifnull; left('XX',n) stays 'XX',
            // so they join to the 其他 row. The final CASE nets the two balances onto one side:
            // ARBalance 500 and APBalance 200 give ARBalance 300 and APBalance 0.
            string strsql = string.Format(@"
                          SELECT SONNUM, TYPEID, USERCODE, FULLNAME,etypeid as id , SaleTotal, preferential,
                             CashTotal, BankTotal as accounttotal, Total as totalmoney, AR_Total, AP_Total,parid,leveal,
                                /* “应收余额”和“应付余额”应统计为一个方向有数据 */
                                CASE WHEN ARBalance > APBalance THEN ARBalance - APBalance ELSE 0 END as ARBalance, 
                                CASE WHEN ARBalance > APBalance THEN 0 ELSE APBalance - ARBalance END as APBalance 

                                FROM ( 
                                     SELECT E.SONNUM, E.TYPEID, E.USERCODE, E.FULLNAME ,id as etypeid,e.parid,e.leveal, IfNULL(SaleTotal, 0) AS SaleTotal, IfNULL(CashTotal, 0) AS CashTotal, ifnull(preferential,0) as preferential,
                                      IfNULL(BankTotal, 0) AS BankTotal, IfNULL(CashTotal + BankTotal, 0) Total, IfNULL(ARBalance, 0) AS ARBalance, IfNULL(APBalance, 0) AS APBalance,
                                      IfNULL(AR_Total, 0) AS AR_Total, IfNULL(AP_Total, 0) AS AP_Total 
                                     FROM 
                                           (select E.SONNUM, E.TYPEID,e.id, E.USERCODE, E.FULLNAME,e.parid ,leveal
                                             from employee e where e.deleted = 0 and e.profileid=@profileid and typeid<>'00000' and parid=@parid
                                            union 
                                            select 0 sonnum,'XX' typeid,0 id,'' usercode,'其他' fullname,0 parid,0 leveal
                                            ) E 

                                LEFT JOIN ( 

	                                SELECT EtypeID, SUM(CashTotal) AS CashTotal,sum(preferential) as preferential,SUM(BankTotal) AS BankTotal, SUM(AR_Total) AS AR_Total, SUM(AP_Total) AS AP_Total ,left(typeid,5*{0}) typeid

	                                FROM ( 

	                                       SELECT dlya.EtypeID, ifnull(e.typeId,'XX')typeid,
		                                    (CASE WHEN atype.typeId = '0000100003' AND VchType IN (11, 45, 4, 89, 26, 142) THEN dlya.Total ELSE 0 END) as CashTotal,  /* 现金回款 */
		                                    (CASE WHEN atype.typeId = '000040000300003' AND VchType IN (11, 45, 4, 89, 26, 142) THEN dlya.Total ELSE 0 END) as preferential,  /* 现金回款 */
		                                    (CASE WHEN atype.typeId LIKE '0000100004%' AND VchType IN (11, 45, 4, 89, 26, 142) THEN dlya.Total ELSE 0 END) as BankTotal, /* 银行存款 */
		                                   (CASE WHEN atype.typeId = '0000100005' AND VchType IN (11, 45, 4, 89, 26, 142,125,115,116,128,129,130,131) THEN dlya.Total ELSE 0 END) as AR_Total, /* 应收发生额 */
		                                   (CASE WHEN atype.typeId = '0000200001' AND VchType IN (34, 6, 28, 73, 143, 66,125,115,116,128,129,130,131) THEN dlya.Total ELSE 0 END) as AP_Total /* 应付发生额 */
	                                       FROM DlyA 
	                                       left join  atype on dlya.atypeid=atype.id 
	                                       left join (select * from employee where profileid=@profileid)e on dlya.etypeid=e.id
		                                  WHERE dlya.Date BETWEEN @begin AND @end AND (dlya.usedtype = 0 or VchType = 4) and VchType IN (11, 45, 4, 89, 26, 142,34, 6, 28, 73, 143, 66,125,115,116,128,129,130,131) 
		                                  and dlya.profileid=@profileid and atype.profileid=@profileid and (atype.typeId = '0000100003' or atype.typeId LIKE '0000100004%' 
		                                or atype.typeId = '0000100005' or atype.typeId = '0000200001' or atype.typeId = '000040000300003' ) 
	                                ) tmp  GROUP BY left(typeid,5*{0})
                                         )
                                      a 
                                     ON a.TypeID=e.typeid

                                LEFT JOIN 
                                          ( SELECT EtypeID,left(typeid,5*{0}) typeid, SUM(SaleTotal) AS SaleTotal FROM ( 
                                             SELECT EtypeID,ifnull(e.typeid,'XX') typeid, -(total) AS SaleTotal /* 销售价税合计*/
                                             FROM DlySale 
                                             left join  (select * from employee where profileid=@profileid) e on dlysale.etypeid=e.id
                                              WHERE 
                                              Date BETWEEN @begin AND @end  
                                              AND VchType IN (11, 45, 4, 89, 26, 142) and dlysale.profileid=@profileid ) tmp GROUP BY  left(typeid,5*{0}) ) 
                                    a2 
                                     ON a2.TypeID =e.typeid
                                LEFT JOIN 
                                            ( SELECT EtypeID,left(typeid,5*{0}) typeId, SUM(ARBalance) AS ARBalance, SUM(APBalance) AS APBalance 
                                               FROM 
                                                     ( SELECT EtypeID,ifnull(e.typeId,'XX') typeid, (CASE WHEN atype.typeId = '0000100005' THEN dlya.Total ELSE 0 END) as ARBalance, /* 应收余额 */
                                                                       (CASE WHEN atype.typeId ='0000200001' THEN dlya.Total ELSE 0 END) as APBalance /* 应付余额 */
                                                       FROM DlyA 
                                       
                                              left join atype on dlya.atypeid=atype.id 
                                              left join (select * from employee where profileid=@profileid) e on dlya.etypeid=e.id
                                               WHERE dlya.Date <=@end AND dlya.usedtype = 0 and  dlya.profileid=@profileid and atype.profileid=@profileid 
                                                 and (atype.typeId = '0000100005' or atype.typeId = '0000200001') ) tmp GROUP BY  left(typeid,5*{0}) ) a3 
                                    ON a3.TypeID =e.typeid ) c where 1=1

                                ",Convert.ToInt32(queryParams.level)+1);

            ulong id;
            // A parid of "0" or an empty parid means the root employee node. Otherwise parid is
            // parsed as the id of the parent whose children are listed.
            if (queryParams.parid == "0" || string.IsNullOrEmpty(queryParams.parid)) id = AppUtils.GetBaseInfoRootId(dbHelper, "employee");
            else id = DbHelper.ParseCuid(queryParams.parid);

            // The dates are bound as short date strings in the current culture's format, not as
            // DateTime values.
            dbHelper.AddParameter("@begin",queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end",queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@parid", id);
            // For a non-root parent, c.parid is filtered again by concatenating the parsed numeric
            // id into the text. Because the 其他 row has parid 0, this drops it whenever the id is
            // nonzero; under the root it stays.
            if (queryParams.parid != "0" && !string.IsNullOrEmpty(queryParams.parid))
            {
                strsql += " and  c.parid = " + id;
            }
            // orderstr is appended as-is as the ORDER BY clause. A null orderstr leaves the rows
            // unordered.
            if (queryParams.orderstr != null)
                return dbHelper.ExecuteSQL(strsql + " order by " + queryParams.orderstr);
            else
                return dbHelper.ExecuteSQL(strsql);
        }
    }
 }

/*
 * Lists every membership card of the current profile with its holder, card type, unit name and
 * spending figures, and works out the current discount rate from the card type's settings. The
 * caller supplies the DbHelper and the order clause, and the profile id is bound as the only
 * parameter before the query runs.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Assistant.VIPCard
{
    public class VIPCardConsumeHelper
    {
        private Carpa.Web.Script.DbHelper dbHelper;

        public VIPCardConsumeHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(string orderStr)
        {
            // Defaulting the clause keeps the rows ordered by card number when the grid has no
            // sort.
            if (String.IsNullOrEmpty(orderStr))
                orderStr = "order by CardNo ";

            // Left joins keep cards whose card type or unit is missing. nowrate uses the type's
            // fixed discount when autodiscount is 0. Otherwise it takes the rate of the band where
            // discountbegin <= NowTotal < discountend, so a NowTotal of 1500 falls in a 1000 to
            // 2000 band. When no band matches, it falls back to the fixed discount. A missing
            // LastRate shows as 100, and money columns are rounded to 2 places.
            string strSql = @"select CardID,CardNo,HandOutDate,ValidDate,A.CardTypeid,CardState,
                                (case CardState when 0 then '使用'
                                               when 1 then '停用'
                                               when 2 then '挂失'
                                 end) AS CardStateName,
                                  B.AutoDiscount, B.Integral, B.Extend,
                                         HolderName,HolderID,HolderTel,HolderAdd,B.CardTypeName,
                                         LastDate,round(ifnull(LastTotal,0),2) LastTotal,
	                                 ifnull(LastRate,100) LastRate,
	                                 round(ifnull(LastDiscountTotal,0),2) LastDiscountTotal,
                                         round(ifnull(NowTotal,0),2) NowTotal,
                                         ifnull(case when B.autodiscount=0 then B.discount 
                                                       else (select discountRate from vipcardautodiscounts C 
                                                             where B.cardtypeid=C.cardtypeid and A.NowTotal>=C.discountbegin 
                                                               and A.NowTotal<discountend and C.profileid=@profileid) end,B.discount ) as nowrate,
	                                 round(ifnull(NowDiscountTotal,0),2) NowDiscountTotal,
                                                D.FullName, round(A.IniTotal,2) as IniTotal
                                  from VIPCards A left join (select * from btype where profileid=@profileid) D on A.BtypeID=D.id
						     left join (select * from VIPCardTypes where profileid=@profileid) B on A.CardTypeID=B.CardTypeID 
					        where A.profileid=@profileid 
                                  ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return dbHelper.ExecuteSQL(strSql + orderStr);
        }
    }
}

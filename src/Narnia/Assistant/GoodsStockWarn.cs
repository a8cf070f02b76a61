/*
 * Serves the stock alarm page for one product by listing every leaf warehouse of the current
 * profile with that product's stock and alarm limits, and by saving one warehouse's limits.
 * Initialize reads the product id from the query string and fills the page through GetWarns. The
 * SetWarn web method passes the client dictionary to GoodsStockWarnPageHelper.SetWarn, which
 * updates or inserts the goodswar row for that product and warehouse.
 */
using System;
using System.Collections.Generic;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;

namespace Narnia.Assistant
{
	public static class PublicFunction
	{
		/// <summary>
		/// 格式化数字
		/// 去掉小数末尾多余的零
		/// </summary>
		public static decimal FormatDecimal(decimal number)
		{
		   // The fractional part as text sets how many decimal places are tried; for 1.2500 it is
		   // "0.2500", so i runs from 0 to 5.
		   string str = Convert.ToString(number - AppUtils.Round(number, 0));
		   for (int i = 0; i < str.Length; i++)
		   {
		    	// Decimal equality ignores trailing zeros, so the first i whose rounding still
		    	// equals number gives the shortest exact form; for 1.2500 that is i = 2.
		    	if(AppUtils.Round(number, i) == number)
		    		return AppUtils.Round(number, i);
		   }
		   return number;
		}
	}
	
	[NeedLogin]
	public class GoodsStockWarn : Page
	{
		public override void Initialize()
		{
			base.Initialize();

			UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmConfig, LimitAction.View);
			Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockAlarmConfig, LimitAction.Print);
			Context["goodsname"] = Request.QueryString["goodsname"];
			// GetWarns throws when ptypeid is missing or empty, so the page cannot open without a
			// product id.
			Context["datasource"] = GoodsStockWarnPageHelper.GetWarns(Request.QueryString["ptypeid"]);
		}
		
		[WebMethod]
		public Object SetWarn(IDictionary<string, object> warn)
		{
			UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmConfig, LimitAction.View);
			return GoodsStockWarnPageHelper.SetWarn(warn);
		}
	}
	
	public class GoodsStockWarnPageHelper
	{
		public static Object SetWarn(IDictionary<string, object> warn)
		{
			using(DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				AppUtils.CheckProfileCanModify(dbHelper);
				dbHelper.AddParameter("@ptypeid", warn["ptypeid"]);
				dbHelper.AddParameter("@ktypeid", warn["ktypeid"]);
				
				bool hasWarn;
				// The lookup only tests whether a row exists for this product and warehouse pair,
				// and that decides between the update and the insert below.
				hasWarn = dbHelper.ExecuteScalerSQL(
					@"select ktypeid from goodswar where ptypeid=@ptypeid and ktypeid=@ktypeid") != null;
				// Every parameter the write needs is supplied here, including the two that the
				// lookup already used.
				dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());	
				dbHelper.AddParameter("@warnup", warn["warnup"]);
				dbHelper.AddParameter("@warndown", warn["warndown"]);
				dbHelper.AddParameter("@ptypeid", warn["ptypeid"]);
				dbHelper.AddParameter("@ktypeid", warn["ktypeid"]);
				if(hasWarn)
				{
					dbHelper.ExecuteNonQuerySQL(
						@"update goodswar set warnup=@warnup, warndown=@warndown where ptypeid=@ptypeid and ktypeid=@ktypeid");
				}
				else
				{
					dbHelper.ExecuteNonQuerySQL(
						@"insert into goodswar (ktypeid,ptypeid,warnup,warndown,profileid) 
													values (@ktypeid,@ptypeid, @warnup,@warndown,@profileid)");
				}
				// The input dictionary is returned unchanged, so the client gets back the values
				// it sent.
				return warn;
			}
		}
		
		public static Object GetWarns(string ptypeid)
		{
			if(string.IsNullOrEmpty(ptypeid))
			{
				throw new Exception("找不到商品！");
			}
			DbHelper dbHelper = AppUtils.CreateDbHelper();
			using(dbHelper)
			{
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				dbHelper.AddParameter("@ptypeid", ptypeid);
				// Each warehouse that is not deleted, has no children (sonnum=0), is not of type
				// '00000' and belongs to the profile appears once, and missing alarm settings or
				// stock show as 0.
				return DbHelper.DataTableToObjectList(
					dbHelper.ExecuteSQL(
                        @"select a.id ktypeid,a.usercode, a.fullname, ifnull(c.qty, 0) qty, ifnull(b.warnup, 0) warnup, 
                                 ifnull(b.warndown,0) warndown from stock a left join 
                                 (select * from goodswar where ptypeid=@ptypeid) b on a.id=b.KtypeId 
                                 left join (select ktypeid, qty from goodsstocks where ptypeid=@ptypeid) c on a.id=c.ktypeid 
                                 where a.deleted=0 and a.sonnum=0 and a.typeid<>'00000' and a.profileid=@profileid"));
			}
		}
	}
}

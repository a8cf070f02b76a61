/*
 * Builds the stock alarm center page in one of two modes, chosen by the BatchAlarmConfig user
 * setting. In batch mode the rule from StockAlarmReport.GetKtypeInfo fills pageParams for a
 * StockAlarmReportPager, and CheckStockAlarm decides between the upper and the lower alarm.
 * Otherwise XAlermCenterHelper counts products above WarnUp and below WarnDown, and
 * XAlermCenterPagerSource lists the products for the type it found first. The XAlermType strings
 * are shown to the client and are also compared in DoQuery to pick the query.
 */
using System;
using System.Web.UI;
using System.Data;
using Carpa.Web.Script;
using ExpressPrint;
using System.Web.UI.WebControls;
using Top4Net;


namespace Narnia.Report
{
	public static class XAlermType
	{
		public static readonly string GoodsStockUpperAlerm = "库存商品上限";
		public static readonly string GoodsStockLowerAlerm = "库存商品下限";
	}

	[NeedLogin]
	public class XAlermCenter : DbPage<StockAlarmReportPageParams>
	{
		public override void Initialize()
		{
			base.Initialize();

			UserLimitPower.CheckLoginUserPower(LimitName.StartAlert, LimitAction.ViewOrExecute);

			Context[ "canPrint" ] = UserLimitPower.GetLoginUserPower( LimitName.StartAlert, LimitAction.Print );

			// Upper alarm is the default. In batch mode a check result of 2 switches both
			// querytype and warnqty; in the other mode a lower first alarm changes only Context
			// warnqty.
			pageParams.querytype = "warnup";
			Context[ "warnqty" ] = "warnup";

			bool mbatchalarmconfig = AppUtils.GetUserConfig( UserConfigTypes.BatchAlarmConfig );
			
			string mAlerm;
			if (mbatchalarmconfig) {
				mAlerm = XAlermType.GoodsStockUpperAlerm;
				// CheckStockAlarm reads the rule again through GetKtypeInfo. A result of 2 selects
				// the lower alarm, and any other value keeps the upper one.
				if (CheckStockAlarm() == 2 ) {
				    mAlerm = XAlermType.GoodsStockLowerAlerm;
					pageParams.querytype = "warndown";
				    Context["warnqty"] = "warndown"; 
				}
				
				Context[ "alermtype" ] = mAlerm;

				IHashObject result = StockAlarmReport.GetKtypeInfo();
				// No rule info means no data source and hasalarm false; alermtype has already been
				// set above.
				if (result == null) {
					Context["datasource"] = null;
					Context["hasalarm"] = false;
				} else {
					pageParams.ktypeid = result.GetValue<string>("ktypeid", "0");
					pageParams.ruleid = result.GetValue<string>("id", "");
					pageParams.stockname = result.GetValue<string>("kfullname", "");
					pageParams.ruletype = result.GetValue<int>("ruletype", 0 );
					pageParams.a_maxqty = result.GetValue<decimal>("a_maxqty", 0);
					pageParams.a_minqty = result.GetValue<decimal>("a_minqty", 0);
					pageParams.r_maxtype = result.GetValue<int>("r_maxtype", 0);
					pageParams.r_mintype = result.GetValue<int>("r_mintype", 0 );
					pageParams.r_maxday = result.GetValue<int>("r_maxday", 0);
					pageParams.r_minday = result.GetValue<int>("r_minday", 0);

					Context["datasource"] = new StockAlarmReportPager(pageParams, mbatchalarmconfig);
					Context["hasalarm"] = true;

				}
			} else { // 为配置为批量库存预警 传入新的预警类型
				
			   
				XAlermCenterHelper alermCenterHelper = new XAlermCenterHelper();
				// The return value tells whether any alarm exists; FirstAlermType is read for the type
				// because it falls back to the upper-limit type when neither check found anything.
				bool noBatchHasAlerm = alermCenterHelper.CheckExistsAlerm() != null;
			    
				string noBatchFirsAlermType = alermCenterHelper.FirstAlermType;

				// The upper check runs before the lower one, so when both kinds exist the page
				// opens on the upper alarm.
				if (noBatchFirsAlermType == XAlermType.GoodsStockLowerAlerm) { 
					Context[ "warnqty" ] = "warndown"; 
				} 

				Context["alermtype"] = noBatchFirsAlermType;

				Context["hasalarm"] = noBatchHasAlerm; // 因为 NoBatch 都是直接计算得出，所以只要预警类型不空，就有警报

				XAlermCenterQueryParam queryParams = new XAlermCenterQueryParam();
				// Storing the found type lets DoQuery skip running the two count queries again.
				queryParams.alermtype = noBatchFirsAlermType;
				Context[ "datasource" ] = new XAlermCenterPagerSource( queryParams );
			}
		}

		/// <summary>
		/// Returns 0 when no rule info is found. Otherwise it returns whatever
		/// StockAlarmReportPageHelper.HasAlarm gives for the rule, with any missing field set to
		/// the default shown.
		/// </summary>
		public static int CheckStockAlarm()
		{
			StockAlarmReportPageParams stockAlarm = new StockAlarmReportPageParams();
			IHashObject result = StockAlarmReport.GetKtypeInfo();
			
			if( result == null )
				{
				return 0;
				}

			stockAlarm.ktypeid = result.GetValue<string>("ktypeid", "0");
			stockAlarm.ruleid = result.GetValue<string>("id", "");
			stockAlarm.stockname = result.GetValue<string>("kfullname", "");
			stockAlarm.ruletype = result.GetValue<int>("ruletype", 0 );
			stockAlarm.a_maxqty = result.GetValue<decimal>("a_maxqty", 0);
			stockAlarm.a_minqty = result.GetValue<decimal>("a_minqty", 0);
			stockAlarm.r_maxtype = result.GetValue<int>("r_maxtype", 0);
			stockAlarm.r_mintype = result.GetValue<int>("r_mintype", 0 );
			stockAlarm.r_maxday = result.GetValue<int>("r_maxday", 0);
			stockAlarm.r_minday = result.GetValue<int>("r_minday", 0);

			StockAlarmReportPageHelper helper = new StockAlarmReportPageHelper(stockAlarm);
			
			return helper.HasAlarm();
		}


	}

	#region XAlermCenterQueryParam
	[Serializable]
	public class XAlermCenterQueryParam
	{
		public string alermtype;
	}
	#endregion

	#region XAlermCenterPagerSource
	[Serializable]
	public class XAlermCenterPagerSource : DbPagerDataSource<XAlermCenterQueryParam>
	{
		/// <summary>
		/// Not serialized. DoQuery sets it from the DbHelper it receives, and the two private
		/// queries use it, so they work only when called from DoQuery.
		/// </summary>
		[NonSerialized]
		DbHelper dbHelper = null;

		public XAlermCenterPagerSource( XAlermCenterQueryParam queryParams ) : base( AppUtils.ConnectionString )
		{
			this.queryParams = queryParams;
		
		}

		/// <summary>
		/// Lists products whose stock, summed over all GoodsStocks rows, exceeds WarnUp; WarnUp 0
		/// means no upper limit. Example: WarnUp 100 with stock rows 60 and 50 gives QTY 110, so
		/// the product is listed. The outer join back to ptype adds UserCode and FullName.
		/// </summary>
		private DataTable DoQueryGoodsStockUpperAlerm()
		{
			string sql = @" select ptype.UserCode, ptype.FullName, warn.* from (
 SELECT a.id, a.WarnUp /*as qty_limit*/, a.WarnDown, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY
    FROM ptype a LEFT JOIN GoodsStocks b
      ON a.id = b.PTypeID  and b.profileid=@profileid  
  Where a.profileid=@profileid and a.deleted=0 
   GROUP BY a.id ,a.WarnUp, a.WarnDown
  HAVING SUM(IFNULL(b.Qty, 0)) > a.WarnUp and a.WarnUp<>0) as warn left join ptype on warn.id=ptype.id and ptype.profileid=@profileid ";
			dbHelper.AddParameter( "@profileid", AppUtils.GetProfileId() );

			return dbHelper.ExecuteSQL( sql );
		}

		/// <summary>
		/// Same shape as the upper query, but keeps products whose stock is below WarnDown. A
		/// product with no stock rows sums to 0 through IFNULL, so with WarnDown 5 it is listed.
		/// </summary>
		private DataTable DoQueryGoodsStockLowerAlerm()
		{
			string sql = @" select ptype.UserCode, ptype.FullName, warn.* from (
 SELECT a.id, a.WarnUp, a.WarnDown /*as qty_limit*/, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY
    FROM ptype a LEFT JOIN GoodsStocks b
      ON a.id = b.PTypeID and b.profileid=@profileid
   Where a.profileid=@profileid and a.deleted=0
   GROUP BY a.id,a.WarnUp, a.WarnDown
  HAVING SUM(IFNULL(b.Qty, 0)) < a.warndown and a.WarnDown<>0 ) as warn left join ptype on warn.id=ptype.id and ptype.profileid=@profileid  ";
			dbHelper.AddParameter( "@profileid", AppUtils.GetProfileId() );
			return dbHelper.ExecuteSQL( sql );
		}
		
		protected override DataTable DoQuery( DbHelper dbHelper )
		{
			this.dbHelper = dbHelper;
			string mAlerm = queryParams.alermtype;
			// A null alarm type means none was stored, so both counts run here to pick one.
			// FirstAlermType gives the upper type if neither count found rows.
			if( mAlerm == null )
				{
					XAlermCenterHelper alermCenterHelper = new XAlermCenterHelper();
					alermCenterHelper.CheckExistsAlerm();
					
					mAlerm = alermCenterHelper.FirstAlermType;
				}
			
			// An alarm type that matches neither string returns null.
			DataTable result = null;
			
			if( mAlerm == XAlermType.GoodsStockUpperAlerm )
			{
				result = DoQueryGoodsStockUpperAlerm();
			}
			else if( mAlerm == XAlermType.GoodsStockLowerAlerm )
			{
				result = DoQueryGoodsStockLowerAlerm();
			}


			return result;
		}

	}
	#endregion

	#region XAlermCenterHelper
	public class XAlermCenterHelper
	{
		/// <summary>
		/// Set at most once per instance: the first check that finds rows fixes it, and later
		/// checks, including later CheckExistsAlerm calls, leave it unchanged.
		/// </summary>
		private string _firstAlermType = null;
		public string FirstAlermType
		{
			get
			{
				return _firstAlermType == null ? XAlermType.GoodsStockUpperAlerm : _firstAlermType;
			}
		}

		private void UpdateFirstAlermType( IHashObject alermResult, string alermType )
		{
			// The cast reads the flag that the calling check stored under the same key just
			// before.
			if( _firstAlermType == null && (bool)alermResult[alermType] )
			{
				_firstAlermType = alermType;
			}
		}
		
		private void DoCheckGoodsStockUpperAlerm( IHashObject result )
		{
			using( DbHelper db = AppUtils.CreateDbHelper() )
			{
				string sql = @" select count(*) as hasit from (
 SELECT a.id, a.WarnUp /*as qty_limit*/, a.WarnDown, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY
    FROM ptype a LEFT JOIN GoodsStocks b
      ON a.id = b.PTypeID  and b.profileid=@profileid  
  Where a.profileid=@profileid  and a.deleted = 0
   GROUP BY a.id ,a.WarnUp, a.WarnDown
  HAVING SUM(IFNULL(b.Qty, 0)) > a.WarnUp and a.WarnUp<>0 ) as warn  ";
				db.AddParameter( "@profileid", AppUtils.GetProfileId() );
				// The flag is true when at least one product counts. Each check opens its own
				// DbHelper.
				result[XAlermType.GoodsStockUpperAlerm] = Convert.ToInt32( db.ExecuteScalerSQL( sql ) ) > 0;
			}

			UpdateFirstAlermType( result,  XAlermType.GoodsStockUpperAlerm );
		}

		private void DoCheckGoodsStockLowerAlerm( IHashObject result )
		{
			using( DbHelper db = AppUtils.CreateDbHelper() )
			{
				string sql = @" select count(*) as hasit from (
 SELECT a.id, a.WarnUp, a.WarnDown /*as qty_limit*/, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY
    FROM ptype a LEFT JOIN GoodsStocks b
      ON a.id = b.PTypeID  and b.profileid=@profileid 
   Where a.profileid=@profileid and a.deleted=0
  GROUP BY a.id,a.WarnUp, a.WarnDown
  HAVING SUM(IFNULL(b.Qty, 0)) < a.warndown and a.WarnDown<>0 ) as warn ";
				db.AddParameter( "@profileid", AppUtils.GetProfileId() );
				result[XAlermType.GoodsStockLowerAlerm] = Convert.ToInt32( db.ExecuteScalerSQL( sql ) ) > 0;
			}

			UpdateFirstAlermType( result, XAlermType.GoodsStockLowerAlerm );
		}


		/// <summary>
		/// Runs the upper check before the lower one. Returns the first type found, or null when
		/// neither found rows; the flags collected in result are not returned.
		/// </summary>
		public string CheckExistsAlerm()
		{
			IHashObject	result = new HashObject();
			
			DoCheckGoodsStockUpperAlerm(  result );
			DoCheckGoodsStockLowerAlerm( result );

			return _firstAlermType;
		}
	} 
	#endregion
}

/*
 * Sets up the area selector. Initialize reads the filter text from the query string. When there is
 * none, it reads the last selected parent id and parent type from page state, under the keys this
 * class overrides. These values go, with the profile id, into an AreaSelectorPagerSource, whose
 * DoPrepare and DoPrepareCount both take their select clause from AreaSelectorPageHelper.
 */
using System;
using System.Web.UI;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Selector
{
	[NeedLogin]
	public class AreaSelector : FilterSupportedSelector
	{
		public override void Initialize()
		{
			Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.AreaBaseInfo, LimitAction.InsertOrCopy); 

			base.Initialize();
			ulong profileId = AppUtils.GetProfileId();  
			ulong parid = 0;
			string partype= string.Empty; 
			string filterstr = Request.QueryString["FilterStr"];
			string filtermode = "quickquery";
			bool isfilter = false;

			// A filter string turns on filter mode and leaves parid 0 and partype empty, so the
			// last selected parent is not used.
			if( !string.IsNullOrEmpty( filterstr ) )
			{
				isfilter = true;
			}
			else
			{
				if ( this[LastSelectedParId_Key] != null )
				{
					// The stored values are unboxed by cast, so the id must have been saved as a
					// ulong and the type id as a string.
					parid = (ulong)this[LastSelectedParId_Key];
					partype = (string)this[LastSelectedParTypeId_Key];
				}
			}

			Context[ "filterMode" ] = filtermode;
			Context["filterStr"] = filterstr;
			Context[ "dataSource" ] =
				new AreaSelectorPagerSource( AppUtils.ConnectionString, profileId, isfilter, filtermode, filterstr, parid, partype);
		}

		protected override string LastSelectedParId_Key
		{
			get { return "LastSelectedAreaParId"; }
		}

		protected override string LastSelectedParTypeId_Key
		{
			get { return "LastSelectedAreaParTypeId"; }
		}
	}

	#region TypeSelectorParams

	[Serializable]
	public class AreaSelectorParams
	{
		public string filtermode;
		public string filterstr;
		public ulong parid = 0;
		public string partypeid = "";
		public bool isfilter = false;
	}

	#endregion TypeSelectorParams

	[Serializable]
	public class AreaSelectorPagerSource : SqlPagerDataSource<AreaSelectorParams>
	{
		/// <summary>
		/// The profile id is captured when the page is built and kept with the serialized source,
		/// so later queries use that profile.
		/// </summary>
		private ulong profileId = 0;
		public AreaSelectorPagerSource( string connectionString, ulong profileId, bool isFilter, string filtermode, string filterstr, ulong parId, string parTypeId )
			: base( connectionString )
		{
			queryParams = new AreaSelectorParams();
			queryParams.isfilter = isFilter;
			queryParams.filtermode = filtermode;
			queryParams.filterstr = filterstr;
			queryParams.parid = parId;
			queryParams.partypeid = parTypeId;
			this.profileId = profileId;
		}

		protected override void DoPrepare( DbHelper dbHelper, SqlPagerParams pagerParams )
		{
			AreaSelectorPageHelper Helper = new AreaSelectorPageHelper( dbHelper );
			pagerParams.SelectClause = Helper.QueryAreaInfos(queryParams, profileId);
		}

		protected override void DoPrepareCount( DbHelper dbHelper, SqlPagerParams pagerParams )
		{
			AreaSelectorPageHelper Helper = new AreaSelectorPageHelper( dbHelper );
			pagerParams.SelectClause = Helper.QueryAreaInfosCount(queryParams, profileId);
		}
	}
}

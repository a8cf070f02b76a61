/*
 * Sets the WldzGroup value on the detail rows of one voucher or one detail order. Initialize
 * passes vchcode and dlyorder from the request to the client, which calls SetID back with them and
 * a group id. SetID then updates every matching row of the current profile in a single batch.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
	[NeedLogin]
	public class SetGroupID : Page
	{
		public override void Initialize()
		{
			Context["vchcode"] = Request["vchcode"];
			Context["dlyorder"] = Request["dlyorder"];
			base.Initialize();
		}

		[ WebMethod ]
		public void SetID( ulong dlyorder, ulong vchcode, int groupId )
		{
			string sql = "";
			// A nonzero vchcode updates all rows of that voucher in dlya, dlysale and dlybuy. With
			// vchcode 0 the rows are picked by DlyOrder, and dlyother is updated too.
			if( vchcode != 0 )
			{
				sql = @"update dlya
                        set WldzGroup=@groupid where vchcode =@vchcode and profileid = @profileid;

                         update dlysale 
                         set WldzGroup=@groupid where vchcode =@vchcode and profileid = @profileid;

                         update dlybuy 
                         set WldzGroup=@groupid where vchcode =@vchcode and profileid = @profileid";
			}
			else
			{
				sql = @"update dlya 
                         set WldzGroup=@groupid where DlyOrder =@DlyOrder and profileid = @profileid;

                         update dlysale 
                         set WldzGroup=@groupid where DlyOrder =@DlyOrder and profileid = @profileid;

                         update dlybuy 
                         set WldzGroup=@groupid where DlyOrder =@DlyOrder and profileid = @profileid;

                         update dlyother 
                         set WldzGroup=@groupid where DlyOrder =@DlyOrder and profileid = @profileid;";
			}
			using( DbHelper dbHelper = AppUtils.CreateDbHelper() )
			{
				// All four parameters are added in both cases; in each batch, the parameter its
				// SQL does not name goes unused.
				dbHelper.AddParameter( "@groupid", groupId );
				dbHelper.AddParameter( "@vchcode", vchcode );
				dbHelper.AddParameter( "@DlyOrder", dlyorder );
				dbHelper.AddParameter( "@profileid", AppUtils.GetProfileId() );
				dbHelper.ExecuteNonQuerySQL( sql );
			}
		}
	}
}

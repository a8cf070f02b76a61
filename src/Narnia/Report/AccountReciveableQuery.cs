/*
 * Serves the receivable and payable summary by business unit. Initialize checks view power, puts
 * permission flags and the ids of the two accounts into Context, and gives the client an
 * AccountReceivablePagerSource built from the page parameters. When the pager needs rows, DoQuery
 * wraps the DbHelper it is given in AccountReceivablePageHelper, whose AccountReceivableQuery
 * builds the SQL from parid and bfullname. The setparid setter turns the page's text parid into a
 * number, and 0 stands for the top level. SetParTypeID stores a chosen parent id in page state
 * under "parid", the key Initialize reads.
 */
using System;
using System.Web.UI;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;


namespace Narnia.Report
{
    #region 查询参数
    [Serializable]
    public class bTypeQueryParams
    {
        public string bfullname = string.Empty;
        public string parid = string.Empty;
    }
    #endregion

    [NeedLogin]
    public class AccountReceivableQuery : Page<bTypeQueryParams>
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower( LimitName.BTypeReceivableQuery, LimitAction.View );
            // These flags are only read here and passed to the client; they do not limit the
            // query.
            Context[ "detailReport" ] = UserLimitPower.GetLoginUserPower( LimitName.DetailReport, LimitAction.View );
            Context[ "canPrint" ] = UserLimitPower.GetLoginUserPower( LimitName.BTypeReceivableQuery, LimitAction.Print );
            Context[ "canCurrentAccount" ] = UserLimitPower.GetLoginUserPower( LimitName.CurrentAccountQuery, LimitAction.View ); 

            Context["initParId"] = 0;
            Context["initFullname"] = pageParams.bfullname;
            Context["initParTypeId"] = "00000";

            ulong parid = 0;
            if ( this["parid"] != null )
                parid = ulong.Parse( this["parid"].ToString() );


            // The helper is disposed when this block ends, so it serves only the account-id
            // lookup; the pager source is built with the connection string and receives its own
            // DbHelper in DoQuery.
            using( DbHelper db = AppUtils.CreateDbHelper() ) 
            {
                ulong recid,payid;
                AccountReceivablePageHelper helper = new AccountReceivablePageHelper(db);
                // The lookup reads two account rows, so it throws if fewer than two come back for
                // the profile.
                helper.GetRecivePayment(out recid, out payid);
                Context["recAtypeid"] = recid;
                Context["payAtypeid"] = payid;

                AccountReceivablePagerSource ds = new AccountReceivablePagerSource();
                ds.setBfullName = pageParams.bfullname;
                ds.setparid = pageParams.parid;
                Context["datasource"] = ds;
            }

            base.Initialize();
        }

        [WebMethod]
        public void SetParTypeID( ulong parid )
        {
            this["parid"] = parid;
        }
    }

    #region DataSource
    [Serializable]
    public class AccountReceivableQueryParams
    {
        public ulong parid = 0;
        public string bfullname = string.Empty;
    }

    [Serializable]
    public class AccountReceivablePagerSource : DbPagerDataSource<AccountReceivableQueryParams>
    {
        public AccountReceivablePagerSource()
            : base(AppUtils.ConnectionString)
        { }
        /// <summary>
        /// These write-only setters copy the page's text parameters into the serialized
        /// queryParams, which DoQuery reads later.
        /// </summary>
        public string setBfullName
        {
            set { queryParams.bfullname = value; }
        }

        public string setparid
        {
            // Null or empty text gives 0, which selects the top-level query; non-numeric
            // text throws.
            set { queryParams.parid = string.IsNullOrEmpty(value) ? 0 : Convert.ToUInt64(value); }
        }
        protected override DataTable DoQuery( DbHelper dbHelper )
        {
            AccountReceivablePageHelper helper = new AccountReceivablePageHelper( dbHelper );
            return helper.AccountReceivableQuery( queryParams );
        }

        /// <summary>
        /// arTotal and apTotal are added after the base items as summary columns.
        /// </summary>
        public override void AddSummaryItems( SummaryItemCollection items )
        {
            base.AddSummaryItems( items );
            items.Add( "arTotal" );
            items.Add( "apTotal" );
        }
    }
    #endregion

    #region AccountReceivablePageHelper
    public class AccountReceivablePageHelper
    {
        DbHelper dbHelper;

        public AccountReceivablePageHelper( DbHelper dbHelper )
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Each result row is a business unit from a. Its artotal and aptotal are summed over the
        /// leaf units in b whose typeid starts with a's typeid, so a parent shows the totals of all
        /// leaves under it and a leaf matches only itself. Example: parent 00001 with leaves
        /// 0000100001 (artotal 30) and 0000100002 (artotal 20) gets artotal 50.
        /// </summary>
        public DataTable AccountReceivableQuery( AccountReceivableQueryParams queryParams )
        {
            // fullname is indented by (leveal-1)*5-5 spaces, so level 2 gets 0 spaces and level 3
            // gets 5. This gives the flat list a tree look.
            string sql = @" Select a.id,a.typeId,a.sonnum, a.usercode, CONCAT(SPACE((a.leveal-1)*5-5),a.fullname) fullname, a.leveal, a.sonnum,sum(b.artotal) as artotal,sum(b.aptotal) aptotal From 
 (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
 (Select parid,typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b Where b.typeid like CONCAT(a.typeid,'%') and a.profileid =@profileid";
            // parid 0 lists the units directly under the root type '00000'. Any other value lists
            // the children of that parent id.
            if( queryParams.parid == 0 )
                sql += " and a.partypeid = '00000'";
            else
            {
                sql += " and a.parid = @parid ";
                dbHelper.AddParameter(  "@parid", queryParams.parid.ToString() );
            }
            if( !string.IsNullOrEmpty( queryParams.bfullname ) )
            {
                // This is an exact match on fullname, not a pattern.
                sql += " and a.fullname=@fullname";
                dbHelper.AddParameter( "@fullname", queryParams.bfullname );
            }
            sql += " group by a.typeId, a.usercode, a.fullname, a.leveal, a.sonnum order by a.typeid";
            // @profileid appears three times in the SQL and limits both a and b to the current
            // profile.
            dbHelper.AddParameter( "@profileid", AppUtils.GetProfileId() ); 
            return dbHelper.ExecuteSQL( sql );
        }

        /// <summary>
        /// Reads the two account rows by their fixed typeids. The SQL has no order by, so the
        /// method checks which typeid came back in row 0 and assigns the ids from that. Rows 0 and
        /// 1 are both read.
        /// </summary>
        public void GetRecivePayment(out ulong recid, out ulong payid)
        {
            string sql = "select id,typeid from atype where typeid in ('0000100005','0000200001') and profileid=@profileid";
            dbHelper.AddParameter( "@profileid", AppUtils.GetProfileId() );
            DataTable table = dbHelper.ExecuteSQL(sql);
            string typeID = table.Rows[0]["typeid"].ToString();
            if (typeID == "0000100005")
            {
                recid = ulong.Parse(table.Rows[0]["id"].ToString());
                payid = ulong.Parse(table.Rows[1]["id"].ToString());
            }
            else
            {
                recid = ulong.Parse(table.Rows[1]["id"].ToString());
                payid = ulong.Parse(table.Rows[0]["id"].ToString());
            }
        }

        
    }
    #endregion
}

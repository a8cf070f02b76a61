/*
 * Shows the item lines of one e-shop order in a paged grid, with the order's receiver and
 * shop-account fields. Initialize copies receiver, phone, freight and time fields from the page
 * parameters into the context and shortens the trade id. It then picks one of two pager sources:
 * lines posted in with the page, or lines read from the database for the order's vchcode. Either
 * way the pager source builds a DataTable, whose shape depends on whether xcode relation mode is
 * on, and it reports total, qty and mallfee as summary columns. YorNPic gives the template an icon
 * url keyed by "1".
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using System.Collections;
using System.Data;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    [NeedLogin]
    public class TaoBaoOrderDetails : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // Read once here, so the template flag and the pager source agree on the mode.
            bool isXcodeRelationMode = AppUtils.IsXcodeRelationMode;                       
            Context["customershopaccount"] = pageParams["customershopaccount"];
            Context["customerreceiver"] = pageParams["receiver"];
            Context["receiverphone"] = pageParams["receiverphone"];
            Context["customerfreightfee"] = pageParams["customerfreightfee"];
            Context["createtime"] = pageParams["createtime"];
            Context["receivermobile"] = pageParams["receivermobile"];
            // Trade ids longer than 79 characters keep their first 79 and gain "...", so a
            // 100-character id shows as 82 characters. An id of exactly 79 is kept whole.
            string tradeid = pageParams["tradeid"].ToString().Length > 79 ? pageParams["tradeid"].ToString().Substring(0, 79) + "..." : pageParams["tradeid"].ToString();
            Context["tradeid"] = tradeid;
            Context["IsXcodeRelationMode"] = isXcodeRelationMode;
            // postpage must be a boxed bool. When it is true, details must be an object array
            // whose items are IHashObject rows.
            if ((bool)pageParams["postpage"])
            {                
                // The posted details are taken as they are; no database row is read for this grid.
                Context["datasource"] = new TaoBaoOrderDetailsPagerSource(AppUtils.ConnectionString, (object[])pageParams["details"]);
            }
            else
            {                
                // This constructor leaves dataSource empty, which sends DoQuery to the database.
                Context["datasource"] = new TaoBaoOrderDetailsPagerSource(AppUtils.ConnectionString, pageParams, isXcodeRelationMode);
            }            
            AppUtils.PreparePTypePropInfosContext(Context);
            YorNPic();
        }

        /// <summary>
        /// Only the key "1" is present, so a template lookup of any other value finds no icon.
        /// </summary>
        public void YorNPic()
        {
            HashObject temp = new HashObject();
            temp["1"] = Context.PageInfo.GetWebResourceUrl("Images/yes.png");
            Context["yorn"] = temp;
        }
    }

    [Serializable]
    public class TaoBaoOrderDetailsPagerSource : DbPagerDataSource
    {
        /// <summary>
        /// Page parameters from which only vchcode is read; set by the database-mode constructor.
        /// </summary>
        private IDictionary<string, object> param;
        /// <summary>
        /// Starts empty so that a source built without posted lines takes the database path.
        /// </summary>
        private object[] dataSource = new object[0];
        private bool isXcodeRelationMode;
        public TaoBaoOrderDetailsPagerSource(string connectionString, IDictionary<string, object> source,bool xcodeRelationMode)
            : base(connectionString)
        {
            this.param = source;
            this.isXcodeRelationMode = xcodeRelationMode;
        }

        /// <summary>
        /// Used when the lines arrive with the page; DoQuery turns them into rows without touching
        /// the database.
        /// </summary>
        public TaoBaoOrderDetailsPagerSource(string connectionString, object[] dataSource)
            : base(connectionString)
        {
            this.dataSource = dataSource;
        }

        /// <summary>
        /// These three names match columns that every DoQuery table defines.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("qty");
            items.Add("mallfee");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {           
            // A non-empty posted array wins over any database query. Each item is cast to
            // IHashObject, so any other item type throws.
            if (dataSource.Length > 0)
            {
                DataTable dt = new DataTable();

                dt.Columns.Add("pfullname", typeof(string));
                dt.Columns.Add("price", typeof(decimal));
                dt.Columns.Add("qty", typeof(decimal));
                dt.Columns.Add("total", typeof(decimal));
                dt.Columns.Add("mallfee", typeof(decimal));
                dt.Columns.Add("eshoporderno", typeof(string));
                dt.Columns.Add("prop1name", typeof(string));
                dt.Columns.Add("prop2name", typeof(string));
                dt.Columns.Add("prop3name", typeof(string));
                dt.Columns.Add("pstatus", typeof(short));
                dt.Columns.Add("ptypeunit", typeof(string));
                DataRow dRow;
                foreach (IHashObject ih in dataSource)
                {
                    dRow = dt.NewRow();
                    dRow["pfullname"] = ih["pfullname"];
                    // Source keys differ from column names: assdpprice feeds price, assqty feeds
                    // qty and tradeid feeds eshoporderno.
                    dRow["price"] = ih["assdpprice"];
                    dRow["qty"] = ih["assqty"];
                    dRow["total"] = ih["total"];
                    dRow["mallfee"] = ih["mallfee"];
                    dRow["eshoporderno"] = ih["tradeid"];
                    dRow["pstatus"] = ih.GetValue<short>("pstatus");
                    dRow["prop1name"] = ih.GetValue<string>("prop1name");
                    dRow["prop2name"] = ih.GetValue<string>("prop2name");
                    dRow["prop3name"] = ih.GetValue<string>("prop3name");
                    dRow["ptypeunit"] = ih.GetValue<string>("ptypeunit");
                    dt.Rows.Add(dRow);
                }

                return dt;
            }
            else
            {
                // The mode was fixed when the source was constructed and is not read again at
                // query time.
                if (isXcodeRelationMode)
                    return GetTableInXcodeMode(dbHelper);
                else
                    return GetTable(dbHelper);
            }
        }
        
        /// <summary>
        /// Reads the order's lines with property names, keeping only orders that are not discarded
        /// and whose createtype is not 2.
        /// </summary>
        private DataTable GetTable(DbHelper dbHelper)
        {
            DataTable dt = new DataTable();
                       
            dt.Columns.Add("pfullname", typeof(string));
            dt.Columns.Add("ptypeunit", typeof(string));
            dt.Columns.Add("price", typeof(decimal));
            dt.Columns.Add("qty", typeof(decimal));
            dt.Columns.Add("total", typeof(decimal));
            dt.Columns.Add("mallfee", typeof(decimal));
            dt.Columns.Add("eshoporderno", typeof(string));
            dt.Columns.Add("prop1name", typeof(string));
            dt.Columns.Add("prop2name", typeof(string));
            dt.Columns.Add("prop3name", typeof(string));
            dt.Columns.Add("pstatus", typeof(short));

            // Property names come through the detail table and fall back to an empty string when
            // absent. The unit is p.unit1 when d.unit is 1, otherwise the unitprice name whose
            // ucode equals d.unit. The d.profileid condition in WHERE drops order headers that
            // have no line rows, despite the LEFT JOIN.
            string sqlstr = @"SELECT d.*,p.fullname AS pfullname,n.tradeid,
                           IFNULL(v1.name, '') prop1name,
                           IFNULL(v2.name, '') prop2name,
                           IFNULL(v3.name, '') prop3name,
                      (CASE WHEN d.unit=1 THEN  p.unit1 ELSE u.uname END) AS ptypeunit
                      FROM dlyndx_eshoporder_send n
                      LEFT JOIN bakdly_eshoporder_send d ON n.Vchcode = d.Vchcode
                      LEFT JOIN bakdly_eshoporder_send_detail d1 ON d.DlyOrder=d1.dlyorder
                      LEFT JOIN ptype_propvalue v1 ON d1.prop1=v1.id
                      LEFT JOIN ptype_propvalue v2 ON d1.prop2=v2.id
                      LEFT JOIN ptype_propvalue v3 ON d1.prop3=v3.id
                      LEFT JOIN ptype p ON d.ptypeid=p.id 
                      LEFT JOIN unitprice u ON u.profileid=d.profileid AND u.ptypeid=d.PtypeId AND d.unit=u.ucode
			        WHERE n.vchcode=@vchcode  AND n.profileid=@profileid AND d.profileid=@profileid and n.createtype<>2 and n.discarded=0";
            // The query is bound to the current profile and to the vchcode taken from the page
            // parameters.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", param["vchcode"]);
            IHashObjectList data = dbHelper.Select(sqlstr);
            DataRow dRow;
            foreach (IHashObject ih in data)
            {
                dRow = dt.NewRow();
                dRow["pfullname"] = ih["pfullname"];
                dRow["ptypeunit"] = ih["ptypeunit"];
                dRow["price"] = ih["assdpprice"];
                dRow["qty"] = ih["assqty"];
                dRow["total"] = ih["total"];
                dRow["mallfee"] = ih["mallfee"];
                dRow["eshoporderno"] = ih["tradeid"];
                dRow["prop1name"] = ih.GetValue<string>("prop1name");
                dRow["prop2name"] = ih.GetValue<string>("prop2name");
                dRow["prop3name"] = ih.GetValue<string>("prop3name");
                dRow["pstatus"] = ih.GetValue<short>("pstatus");
                dt.Rows.Add(dRow);
            }
            return dt;
        }

        /// <summary>
        /// Xcode relation mode uses the same order lookup without the detail join, so no prop
        /// columns exist. It also drops the createtype filter, so orders of createtype 2 are listed
        /// too.
        /// </summary>
        private DataTable GetTableInXcodeMode(DbHelper dbHelper)
        {
            DataTable dt = new DataTable();

            dt.Columns.Add("pfullname", typeof(string));            
            dt.Columns.Add("ptypeunit", typeof(string));
            dt.Columns.Add("price", typeof(decimal));
            dt.Columns.Add("qty", typeof(decimal));
            dt.Columns.Add("total", typeof(decimal));
            dt.Columns.Add("mallfee", typeof(decimal));
            dt.Columns.Add("eshoporderno", typeof(string));
            dt.Columns.Add("pstatus", typeof(short));

            string sqlstr = @"SELECT d.*,p.fullname AS pfullname,n.tradeid,(CASE WHEN d.unit=1 THEN  p.unit1 ELSE u.uname END) AS ptypeunit
                      FROM dlyndx_eshoporder_send n
                      LEFT JOIN bakdly_eshoporder_send d ON n.Vchcode = d.Vchcode                    
                      LEFT JOIN ptype p ON d.ptypeid=p.id 
			LEFT JOIN unitprice u ON u.profileid=d.profileid AND u.ptypeid=d.PtypeId AND d.unit=u.ucode
			        WHERE n.vchcode=@vchcode  AND n.profileid=@profileid AND d.profileid=@profileid  and n.discarded=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", param["vchcode"]);
            IHashObjectList data = dbHelper.Select(sqlstr);
            DataRow dRow;
            foreach (IHashObject ih in data)
            {
                dRow = dt.NewRow();
                dRow["pfullname"] = ih["pfullname"];                
                dRow["ptypeunit"] = ih["ptypeunit"];
                dRow["price"] = ih["assdpprice"];
                dRow["qty"] = ih["assqty"];
                dRow["total"] = ih["total"];
                dRow["mallfee"] = ih["mallfee"];
                dRow["eshoporderno"] = ih["tradeid"];
                dRow["pstatus"] = ih.GetValue<short>("pstatus");
                dt.Rows.Add(dRow);
            }
            return dt;
        }
    }
}

/*
 * Produces a ranked sales report for one dimension: goods, business partners, employees or stock,
 * with an optional split by goods property values. Sales are summed from DlySale and matched to
 * one level of that dimension's tree by typeid prefix. The page's Initialize checks rights for the
 * chosen type, fills Context and builds XTypeSaleTopQueryPagerSource. Its DoQuery creates
 * XTypeSaleTopQueryHelper on the pager's DbHelper and runs one of the helper's two query methods.
 * Both methods then compute share percentages and pass the table through FormatCostPrice. SQL
 * parameters pile up on that one DbHelper, so names must not clash within a query.
 */
using System;
using System.Linq;

using Carpa.Web.Script;
using System.Data;
using Narnia.Report;
using Narnia.Common;
using Narnia.BaseInfo;

namespace Narnia.Report
{ 
	 [Serializable]
	public class XTypeSaleTopQueryParam
	{
		
		//报表标题
		public string caption;
		
		/// <summary>
		/// Expected to be "PType", "BType", "EType" or "KType". GetSaleTopTable throws
		/// ArgumentException for anything else, and Initialize then matches no branch and sets no
		/// canPrint.
		/// </summary>
		public string type;


		public string begindate;
		public string enddate;
		/// <summary>
		/// These four hold record ids matched against each table's id column. The helper swaps them
		/// for typeid codes, and null means no filter on that dimension.
		/// </summary>
		public string ptypeid;
		public string btypeid;
		public string etypeid;
		public string ktypeid;
		/// <summary>
		/// Compared directly with d.eshopid. GetSaleTopTable filters when this is not null;
		/// GetSaleTopTableByProp filters when it is not null or empty.
		/// </summary>
		public string eshopid;
		public int charttype;
		
		//是否以商品为统计单位，,否则为商品属性
		public bool bptype;
		//商品属性1,2,3,
		public bool bprop1;
		public bool bprop2;
		public bool bprop3;

	}

	[NeedLogin]
	public class PTypeSaleTopQuery: Page<XTypeSaleTopQueryParam>
	{
		/// <summary>
		/// Checks rights, then fills every Context entry before calling base.Initialize as its last
		/// step.
		/// </summary>
		public override void Initialize()
		{
			#region 权限检查
			// These two rights are read for every report type, whichever branch below runs.
			Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
			Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
			// Each branch checks the view right for its own limit name and stores the print right
			// as canPrint.
			if (pageParams.type == "PType")
			{
				
				UserLimitPower.CheckLoginUserPower(LimitName.PTypeSaleTopQuery, LimitAction.View);
				Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSaleTopQuery, LimitAction.Print);

			}
			else if (pageParams.type == "BType")
			{
				
				UserLimitPower.CheckLoginUserPower(LimitName.BTypeSaleTopQuery, LimitAction.View);
				Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeSaleTopQuery, LimitAction.Print);
			}
			else if (pageParams.type == "EType")
			{

				UserLimitPower.CheckLoginUserPower(LimitName.ETypeSaleTopQuery, LimitAction.View);
				Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeSaleTopQuery, LimitAction.Print);
			}
			else if (pageParams.type == "KType")
			{

				UserLimitPower.CheckLoginUserPower(LimitName.KTypeSaleTopQuery, LimitAction.View);
				Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.KTypeSaleTopQuery, LimitAction.Print);
			}
			#endregion


			Context["caption"] = pageParams.caption;
			// Substring(0, 2) throws when caption is null or shorter than two characters.
			Context["captionfix"] = pageParams.caption.Substring(0, 2);
		
			// The pager source keeps the same pageParams object that the Context values below are
			// read from.
			Context["datasource"] = new XTypeSaleTopQueryPagerSource(pageParams); 

			PTypePropInfos ptypePropInfos = AppUtils.PTypePropInfos;
			Context["prop1Title"] = ptypePropInfos.GetPropTitle(1);
			Context["prop2Title"] = ptypePropInfos.GetPropTitle(2);
			Context["prop3Title"] = ptypePropInfos.GetPropTitle(3);

			Context["prop1Enabled"] = pageParams.bprop1;
			Context["prop2Enabled"] = pageParams.bprop2;
			Context["prop3Enabled"] = pageParams.bprop3;

			Context["visiable"] = true;
			// Hides the goods column when a goods report groups by properties alone, without
			// bptype.
			if (pageParams.type == "PType" && !pageParams.bptype
				&& (pageParams.bprop1 || pageParams.bprop2 || pageParams.bprop3))
			{

				Context["ptypeEnabled"] = false;
			}
			else 
				Context["ptypeEnabled"] = true;

			Context["isShowReport_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);

			base.Initialize();
		}
	}

	/// <summary>
	/// Holds the query parameters and a DbHelper owned by the caller. Every lookup and query adds
	/// its parameters to that same helper.
	/// </summary>
	public class XTypeSaleTopQueryHelper
	{
		 
		XTypeSaleTopQueryParam queryParams = null;
		DbHelper dbHelper = null;
		public XTypeSaleTopQueryHelper(XTypeSaleTopQueryParam queryParams, DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
			this.queryParams = queryParams;
		}

		private string getXTypeTextID(string type, string id)
		{
			if (id == null)
			{
				return "";
			}
			else
			{
				String sql = " select typeid from {0} where id=@{0}id ";

				sql = string.Format(sql, type);
				dbHelper.AddParameter("@" + type + "id", id);

				return (string)dbHelper.ExecuteScalerSQL(sql);
			}

		}
		/// <summary>
		/// Reads parid rather than typeid. The "pid" suffix gives it a parameter name distinct from
		/// the one getXTypeTextID binds for the same table.
		/// </summary>
		private string getXParID(string type, string id)
		{
			if (id == null)
			{
				return "";
			}
			else
			{
				String sql = " select parid from {0} where id=@{0}pid ";

				sql = string.Format(sql, type);
				dbHelper.AddParameter("@" + type + "pid", id);

				return (string)dbHelper.ExecuteScalerSQL(sql);
			}

		}

		/// <summary>
		/// Fills total_rate, income_rate and self_rate in two passes. Example with two rows,
		/// tptotal 300 and 100 and income 60 and -20: the totals are 400 and 40, so row one gets
		/// 75, 150 and 20, and row two gets 25, -50 and -20.
		/// </summary>
		private void CalcSaleAndIncomeRate(DataTable dataTable)
		{
			decimal qtyTotal = 0;
			decimal totalIncome = 0;
			foreach (DataRow row in dataTable.Rows)
			{
				// DBNull becomes 0 and is written back, so the second pass's Convert.ToDecimal
				// never sees DBNull, which it cannot convert.
				decimal qty = Convert.ToDecimal((row["qty"] == DBNull.Value ? 0 : row["qty"]));
				decimal tptotal = Convert.ToDecimal((row["tptotal"] == DBNull.Value ? 0 : row["tptotal"]));
				decimal income = Convert.ToDecimal((row["income"] == DBNull.Value ? 0 : row["income"]));

				row["qty"] = qty;
				row["tptotal"] = tptotal;
				row["income"] = income;
				// Despite its name, qtyTotal sums tptotal, and total_rate is a share of that sum.
				qtyTotal += tptotal;
				totalIncome += income;

			}

			foreach (DataRow row in dataTable.Rows)
			{
				decimal tptotal = Convert.ToDecimal(row["tptotal"]);
				decimal income = Convert.ToDecimal(row["income"]);
				row["total_rate"] = qtyTotal == 0 ? 0 : tptotal / qtyTotal * 100;
				// income_rate is 0 whenever total income is zero or negative, while total_rate
				// guards only against a zero sum. self_rate is 0 when either tptotal or income is
				// 0.
				row["income_rate"] = totalIncome <= 0 ? 0 : income / totalIncome * 100;
				row["self_rate"] = tptotal == 0 ? 0 : income == 0 ? 0 : income / tptotal * 100;

			}

		}

        /// <summary>
        /// Lists the children of one node in the chosen dimension's tree and left-joins sales
        /// grouped by a typeid prefix one level deeper. Example: a selected node with typeid 00001
        /// gives length 10, so sales are grouped on Left(typeid, 10) and meet the ten-character
        /// child typeids. With nothing selected the prefix is 00000 and the length is 5.
        /// </summary>
        public DataTable GetSaleTopTable(string sortFieldName)
        {
            string ptypeid = getXTypeTextID("ptype", queryParams.ptypeid);
            string btypeid = getXTypeTextID("btype", queryParams.btypeid);
            string etypeid = getXTypeTextID("employee", queryParams.etypeid);
            string ktypeid = getXTypeTextID("stock", queryParams.ktypeid);
            string eshopid = queryParams.eshopid;
            string parid = "0";
            string xtypeid = "";

            string type = queryParams.type;
            // The first letter fills {0} in Left({0}.typeid, {1}) and picks which joined table's
            // typeid forms the group key.
            string t = type.Substring(0, 1);

            String condition = string.Empty;
            String extraSql = string.Empty;

            // This union row is built whenever MultUnits is supported, but only the KType case
            // keeps it. Every other case clears extraSql.
            if (ProductController.SupportOp(ProductOp.MultUnits))
            {
                extraSql = @"union Select '委托仓库' as fullname, '' as usercode, 0 as sonnum, 2 as typeid,
                                          '' as parid, 2 as id, 0.00000000 as total_rate,
                                            0.00000000 as income_rate,0.000000 as self_rate";
            }


            // The reported dimension's own filter becomes xtypeid and is replaced by "%%", which
            // means no filter. Other dimensions become prefix patterns, so 00001 turns into
            // "00001%" and "" stays "%%". EType and KType also switch type to the table names
            // employee and stock.
            switch (type)
            {
                case "PType":
                    xtypeid = ptypeid;
                    // parid keeps the raw record id because @xparid is matched against the parId
                    // column, not a typeid.
                    parid = queryParams.ptypeid;
                    ptypeid = "%%";
                    if (btypeid != "")
                        btypeid = btypeid + "%";
                    else
                        btypeid = "%%";
                    etypeid = etypeid == "" ? "%%" : etypeid + "%";
                    ktypeid = ktypeid == "" ? "%%" : ktypeid + "%";
                    extraSql = String.Empty;
                    break;
                case "BType":

                    xtypeid = btypeid;
                    parid = queryParams.btypeid;
                    btypeid = "%%";
                    if (ptypeid != "")
                        ptypeid = ptypeid + "%";
                    else
                        ptypeid = "%%";
                    etypeid = etypeid == "" ? "%%" : etypeid + "%";
                    ktypeid = ktypeid == "" ? "%%" : ktypeid + "%";
                    extraSql = String.Empty;
                    break;
                case "EType":

                    xtypeid = etypeid;
                    parid = queryParams.etypeid;
                    type = "employee";
                    etypeid = "%%";
                    if (ptypeid != "")
                        ptypeid = ptypeid + "%";
                    else
                        ptypeid = "%%";
                    btypeid = btypeid == "" ? "%%" : btypeid + "%";
                    ktypeid = ktypeid == "" ? "%%" : ktypeid + "%";
                    extraSql = String.Empty;

                    break;
                case "KType":
                    xtypeid = ktypeid;
                    parid = queryParams.ktypeid;
                    type = "stock";
                    ktypeid = "%%";
                    if (ptypeid != "")
                        ptypeid = ptypeid + "%";
                    else
                        ptypeid = "%%";
                    btypeid = btypeid == "" ? "%%" : btypeid + "%";
                    etypeid = etypeid == "" ? "%%" : etypeid + "%";

                    break;
                default:
                    throw new ArgumentException("type");

            }

            // An empty code stands for the tree root 00000, whose children group on five
            // characters. Any other code groups on its own length plus five.
            xtypeid = xtypeid == "" ? "00000" : xtypeid;
            int length = xtypeid == "00000" ? 5 : xtypeid.Length + 5;

            string sql = " Select fullname, usercode, sonnum, typeid, parid, id, 0.00000000 as total_rate, " +
                         " 0.00000000 as income_rate,0.000000 as self_rate {4}  " +
                       " From {0} Where parId=@xparid and typeid<>'00000' and deleted<>1 and profileid={2} {3}";

            // For PType, {4} puts ",rowindex" into the select list, so ms.rowindex exists for the
            // outer ORDER BY.
            String orderByCondition = type == "PType" ? ",rowindex" : string.Empty;

            // With no selection, the parent becomes the root row whose parid is 0. For BType, rows
            // with isfreight set are left out of that lookup.
            if (string.IsNullOrEmpty(parid))
            {
                String sqlXID = "select id from " + type + " where parid=0 and profileid = " + AppUtils.GetProfileId();
                if (type == "BType")
                {
                    sqlXID += " and isfreight = 0 "; //去掉搭差项目
                }
                parid = dbHelper.ExecuteScalerSQL(sqlXID).ToString();
            }
            dbHelper.AddParameter("@xparid", parid);

            if (type == "BType")
            {
                // In this format string {0} is the table, {2} is the profile id and {3} is the
                // extra filter. BType adds the isfreight filter again here for the child rows.
                sql = string.Format(sql, type, parid, AppUtils.GetProfileId(), " and isfreight = 0 ", orderByCondition);
            }
            else
            {
                sql = string.Format(sql, type, parid, AppUtils.GetProfileId(), "", orderByCondition);
            }

            // The stock report keeps only child rows whose ids are in the list BaseInfoLimitPower
            // allows.
            if (type == "stock")
            {
                BaseInfoLimitPower posStockPower = new BaseInfoLimitPower();

                string StockTypePowerIDS = posStockPower.GetAllowIds(BaseInfoType.Stock);
                sql = sql + " AND ID IN( " + StockTypePowerIDS + " )";

            }

            // Every sum negates the stored value, and income is negated tptotal minus negated
            // cost. Rows with no typeid on the grouping table get group key 2. In the KType case
            // that key meets the union row whose typeid is also 2.
            String salesQueryCons = @" Select  ifnull(Left({0}.typeid, {1}),2)         As typeid,   sum(-d.Qty) 
	            AS qty,  sum(-d.tptotal)             AS tptotal,  sum(-d.CostTotal)		        As costtotal,  sum((-d.tptotal) - (-d.CostTotal))	As income
                  From DlySale as d 
                  left join ptype as p on d.ptypeid=p.id and d.profileid=p.profileid
                  left join btype as b on d.btypeid=b.id and d.profileid=b.profileid and b.isfreight = 0
                  left join employee as e on d.etypeid=e.id and d.profileid=e.profileid
                  left join stock as k on d.ktypeid=k.id and d.profileid=k.profileid
                  left join eshop as es on d.eshopid=es.id and d.profileid=es.profileid
                  Where   date>=@begindate and date<=@enddate ";

            // Each LIKE filter and its parameter are added in the same branch, so a parameter is
            // bound only when the SQL uses it.
            if (ptypeid != "%%")
            {
                salesQueryCons = salesQueryCons + " and ( p.typeid like @ptypeidlike) ";
                dbHelper.AddParameter("@ptypeidlike", ptypeid);
            }
            if (btypeid != "%%")
            {
                salesQueryCons = salesQueryCons + " and ( b.typeid  like @btypeidlike) ";
                dbHelper.AddParameter("@btypeidlike", btypeid);
            }
            if (etypeid != "%%")
            {
                salesQueryCons = salesQueryCons + " and (e.typeid  like @etypeidlike) ";
                dbHelper.AddParameter("@etypeidlike", etypeid);
            }
            if (ktypeid != "%%")
            {
                salesQueryCons = salesQueryCons + " and (k.typeid   like @ktypeidlike) ";
                dbHelper.AddParameter("@ktypeidlike", ktypeid);
            }
            if (eshopid != null)
            {
                salesQueryCons = salesQueryCons + " and d.eshopid=@eshopid ";
                dbHelper.AddParameter("@eshopid", eshopid);
            }

            salesQueryCons = salesQueryCons + " and d.profileid={4}  Group By Left({0}.typeid, {1}) ";

            salesQueryCons = string.Format(salesQueryCons, t, length, queryParams.begindate, queryParams.enddate, AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParams.begindate);
            dbHelper.AddParameter("@enddate", queryParams.enddate);

            DataTable dt;
            // Employees use a union of two joins. The left join lists every child with its sales.
            // The right join picks up sales with no matching child and labels them 其他 with
            // mstypeid 88888. Below the root (length not 5), where2 removes the 其他 rows.
            if (type.Equals("employee"))
            {

                condition = @" select ms.fullname as fullname,ms.usercode,ms.sonnum,ms.typeid as mstypeid,ms.parid,ms.id,ms.total_rate,ms.income_rate,ms.self_rate,
                               ifnull(ds.qty,0) as qty,ifnull(ds.tptotal,0) as tptotal,ifnull(ds.income,0) as income,ds.typeid,ds.costtotal  from ({0}) as ms left join ({1}) as ds on ms.typeid=ds.typeid group by ms.fullname union 
                               select ifnull(ms.fullname,'其他') as fullname,ms.usercode,ms.sonnum,ifnull(ms.typeid,'88888') as mstypeid,ms.parid,ms.id,ms.total_rate,ms.income_rate,ms.self_rate,
                               ifnull(ds.qty,0) as qty,ifnull(ds.tptotal,0) as tptotal,ifnull(ds.income,0) as income,ds.typeid,ds.costtotal  from ({0}) as ms right join ({1}) as ds on ms.typeid=ds.typeid {2} group by ms.fullname 
                                 order by mstypeid  ";

                String where2 = length == 5 ? "" : " where fullname<>'其他' ";

                condition = string.Format(condition, sql, salesQueryCons, where2);

                dt = dbHelper.ExecuteSQL(condition);



                // At the root, a zero 其他 row is added when the query returned none, so that row is
                // present even with no unmatched sales.
                var exits = dt.Select(String.Format("fullname='{0}'", "其他"));
                if (exits.Length == 0 && String.IsNullOrEmpty(where2))
                {
                    var row = dt.NewRow();
                    row["fullname"] = "其他";
                    row["usercode"] = System.DBNull.Value;
                    row["sonnum"] = 0;
                    row["mstypeid"] = System.DBNull.Value;
                    row["parid"] = System.DBNull.Value;
                    row["id"] = System.DBNull.Value;
                    row["total_rate"] = 0.00;
                    row["income_rate"] = 0.00;
                    row["self_rate"] = 0.000;
                    row["typeid"] = System.DBNull.Value;
                    row["qty"] = 0;
                    row["tptotal"] = 0;
                    row["costtotal"] = 0;
                    row["income"] = 0;
                    dt.Rows.Add(row);
                }

            }
            else
            {
                // Goods are ordered by rowindex first and then by typeid. Other types are ordered
                // by typeid alone.
                String where1 = type == "PType" ? " ms.rowindex," : string.Empty;

                // extraSql is unioned inside the ms subquery, so its row joins sales like any real
                // child.
                condition = "select ms.*,ds.* from ({0}" + extraSql + ") as ms left join ({1}) as ds on ms.typeid=ds.typeid order by {2} ms.typeid ";
                condition = string.Format(condition, sql, salesQueryCons, where1);

                dt = dbHelper.ExecuteSQL(condition);
            }

            CalcSaleAndIncomeRate(dt);

            dt = AppUtils.FormatCostPrice(dt, "income", "self_rate");

            // Only DefaultView is sorted. The DataTable rows stay in query order.
            dt.DefaultView.Sort = sortFieldName;
            return dt;

        }





		/// <summary>
		/// Groups goods sales by property values, taken from dlysale_detail rows where at least one
		/// of prop1 to prop3 is non-zero. Two SQL strings are built. When any prop flag is set,
		/// finalSql becomes wholeAmountGroupBy, and DoQuery calls this method only in that case.
		/// </summary>
		public DataTable GetSaleTopTableByProp(string sortFieldName)
		{
			//开始组装数据
			string ptypeid = getXTypeTextID("ptype", queryParams.ptypeid);
			string btypeid = getXTypeTextID("btype", queryParams.btypeid);
			string etypeid = getXTypeTextID("employee", queryParams.etypeid);
			string ktypeid = getXTypeTextID("stock", queryParams.ktypeid);
			string eshopid = queryParams.eshopid;
			string parid = ptypeid;
            // Two GROUP BY lists are built side by side: groupby for sql and groupbysql for
            // wholeAmountGroupBy. With bptype and bprop2 set, groupbysql becomes " GROUP  BY
            // LEFT(p.typeid, @length), c.prop2".
            String groupby = "group by ";
            String groupbysql = " GROUP  BY ";
            if (queryParams.bptype)
            {
                groupby += "p.typeid,";
                groupbysql += "LEFT(p.typeid, @length),";
            }
			if (queryParams.bprop1)
			{
				groupby += "sp.prop1,";
                groupbysql += "c.prop1,";
			}
			if (queryParams.bprop2)
			{
				groupby += "sp.prop2,";
                groupbysql += " c.prop2,";
			}
			if (queryParams.bprop3)
			{
				groupby += "sp.prop3,";
                groupbysql += " c.prop3,";
			}
			// Strips the trailing comma. With no flag set, both lists are empty and neither query
			// gets a GROUP BY.
			if (queryParams.bprop1 || queryParams.bprop2 || queryParams.bprop3 || queryParams.bptype)
			{
				groupby = groupby.Substring(0, groupby.Length - 1);
                groupbysql = groupbysql.Substring(0, groupbysql.Length - 1);
			}
			else
			{
				groupby = "";
                groupbysql = String.Empty;
			}
			// The root code is treated as no goods filter. An empty parid is treated as the root.
			if (ptypeid == "00000") ptypeid = "";
			parid = parid == "" ? "00000" : parid;
			int length = 0;
			string condition = "";
			string partypeIDFilterStr = "";
            int sonnum = 0;
            // A separate DbHelper reads sonnum, so its @typeid parameter stays off the shared
            // dbHelper. The using block disposes it.
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                helper.AddParameter("@typeid", parid);
                sonnum = helper.ExecuteIntSQL("SELECT sonnum FROM ptype WHERE typeid=@typeid AND profileid=" + AppUtils.GetProfileId().ToString());
            }
            // A node with children filters on parTypeId and groups one level down, so 00003 gives
            // length 10. A node with no children filters on its own typeid and keeps its own
            // length.
            if (sonnum > 0)
            {
                partypeIDFilterStr = " AND parTypeId=@parid";
                length = parid == "00000" ? 5 : parid.Length + 5;
            }
            else
            {
                partypeIDFilterStr = " and typeid=@ptypeideq";
                dbHelper.AddParameter("@ptypeideq", ptypeid);
                length = parid == "00000" ? 5 : parid.Length;
            }
			
			
			// Each filter is a prefix LIKE on that dimension's typeid, and its parameter is bound
			// only when the clause is added.
			if (!string.IsNullOrEmpty(ptypeid))
			{
				condition = condition + " and ( p.typeid like @ptypeidlike) ";
				dbHelper.AddParameter("@ptypeidlike", ptypeid + "%");
			}
			if (!string.IsNullOrEmpty(btypeid))
			{
				condition = condition + " and ( b.typeid  like @btypeidlike) ";
				dbHelper.AddParameter("@btypeidlike", btypeid + "%");
			}
			if (!string.IsNullOrEmpty(etypeid))
			{
				condition = condition + " and (e.typeid  like @etypeidlike) ";
				dbHelper.AddParameter("@etypeidlike", etypeid + "%");
			}
			if (!string.IsNullOrEmpty(ktypeid))
			{
				condition = condition + " and (k.typeid   like @ktypeidlike) ";
				dbHelper.AddParameter("@ktypeidlike", ktypeid + "%");
			}
			if (!string.IsNullOrEmpty(eshopid))
			{
				condition = condition + " and (d.eshopid = @eshopid) ";
				dbHelper.AddParameter("@eshopid", eshopid);
			}



            // The sales subquery is grouped on the @length prefix and joined back to the goods
            // rows. Property ids and names are kept only for rows whose typeid is exactly @length
            // long, and other rows get 0 and ''.
            String sql = string.Empty;
            //不是最底层还是按类算
            sql = @"SELECT p.*,
                    sum(sp.qty) qty,sum(sp.tptotal) tptotal,sum(sp.costtotal) costtotal ,sum(sp.income) income,sp.prop1,sp.prop2,sp.prop3,sp.prop1name,sp.prop2name,sp.prop3name,
                    0.00000000 as total_rate, 0.00000000 as income_rate,0.000000 as self_rate  FROM 
                    (SELECT typeid,fullname,usercode, sonnum,parid,id FROM ptype WHERE profileid=@profileid {1}) AS p
                    LEFT JOIN 
                     (
                     SELECT
                                   p.typeid AS typeid,
                                   SUM(-c.qty) AS qty,
                                   SUM(-c.qty * d.tpprice) AS tptotal,
                                   SUM(-c.qty * d.costprice) AS costtotal,
                                   SUM((-c.qty * d.tpprice) - (-c.qty * d.costprice)) AS income,

                                   IF(LENGTH(p.typeid)=@length,c.prop1,0)  prop1,
                                   IF(LENGTH(p.typeid)=@length,c.prop2,0)  prop2,
                                   IF(LENGTH(p.typeid)=@length,c.prop3,0)  prop3,
                                   
                                   IF(LENGTH(p.typeid)=@length,v1.name,'')    prop1name,
                                   IF(LENGTH(p.typeid)=@length,v2.name,'')    prop2name,
                                   IF(LENGTH(p.typeid)=@length,v3.name,'')    prop3name

                                   FROM DlySale AS d
                                    INNER JOIN dlysale_detail c
                                      ON d.dlyorder = c.dlyorder
                                    LEFT JOIN ptype AS p
                                      ON d.ptypeid = p.id
                                        AND d.profileid = p.profileid
                                    LEFT JOIN btype AS b
                                      ON d.btypeid = b.id
                                        AND d.profileid = b.profileid
                                    LEFT JOIN employee AS e
                                      ON d.etypeid = e.id
                                        AND d.profileid = e.profileid
                                    LEFT JOIN stock AS k
                                      ON d.ktypeid = k.id
                                        AND d.profileid = k.profileid
                                    LEFT JOIN eshop AS es
                                      ON d.eshopid = es.id
                                        AND d.profileid = es.profileid
                                    LEFT JOIN ptype_propvalue v1
                                      ON c.prop1 = v1.id
                                    LEFT JOIN ptype_propvalue v2
                                      ON c.prop2 = v2.id
                                    LEFT JOIN ptype_propvalue v3
                                      ON c.prop3 = v3.id
                                    WHERE (c.prop1 <> 0
                                          OR c.prop2 <> 0
                                          OR c.prop3 <> 0)
                                      AND DATE BETWEEN @begindate AND  @enddate
                                      AND d.profileid = @profileid {0}
                                  GROUP BY LEFT(p.typeid, @length),c.prop1,c.prop2,c.prop3
                     ) sp ON LEFT(sp.typeid, @length)=p.typeid
                     WHERE qty<>'null'
	                  " + groupby;
        
            // {0} receives the dimension filters and {1} receives partypeIDFilterStr, which refers
            // to @parid or @ptypeideq.
            sql = string.Format(sql, condition, partypeIDFilterStr);
                
        
        

            //根据属性含量算
            String wholeAmountGroupBy = @"
                SELECT p.fullname, 
                       p.typeid                                               AS typeid, 
                       p.usercode                                             AS usercode, 
                       p.sonnum                                               AS sonnum, 
                       p.parid                                                AS parid, 
                       p.id                                                   AS id, 
                       SUM(-c.qty)                                            AS qty, 
                       SUM(-c.qty * d.tpprice)                                AS tptotal, 
                       SUM(-c.qty * d.costprice)                              AS costtotal, 
                       SUM(( -c.qty * d.tpprice ) - ( -c.qty * d.costprice )) AS income, 
                       c.prop1, 
                       c.prop2, 
                       c.prop3, 
                       v1.name                                                prop1name, 
                       v2.name                                                prop2name, 
                       v3.name                                                prop3name,
                       0.00000000 					      AS total_rate, 
                       0.00000000 					      AS income_rate,
                       0.000000  					      AS self_rate 
                FROM   dlysale AS d 
                       INNER JOIN dlysale_detail c 
                         ON d.dlyorder = c.dlyorder 
                       LEFT JOIN ptype AS p 
                         ON d.ptypeid = p.id 
                            AND d.profileid = p.profileid 
                       LEFT JOIN btype AS b 
                         ON d.btypeid = b.id 
                            AND d.profileid = b.profileid 
                       LEFT JOIN employee AS e 
                         ON d.etypeid = e.id 
                            AND d.profileid = e.profileid 
                       LEFT JOIN stock AS k 
                         ON d.ktypeid = k.id 
                            AND d.profileid = k.profileid 
                       LEFT JOIN eshop AS es 
                         ON d.eshopid = es.id 
                            AND d.profileid = es.profileid 
                       LEFT JOIN ptype_propvalue v1 
                         ON c.prop1 = v1.id 
                       LEFT JOIN ptype_propvalue v2 
                         ON c.prop2 = v2.id 
                       LEFT JOIN ptype_propvalue v3 
                         ON c.prop3 = v3.id 
                WHERE  ( c.prop1 <> 0 
                          OR c.prop2 <> 0 
                          OR c.prop3 <> 0 ) 
                       AND p.leveal <> 0 
                       AND p.sonnum = 0 
                       AND DATE BETWEEN @begindate AND  @enddate
                       AND d.profileid = @profileid {0}    
                " + groupbysql;

            // This query sums leaf goods (sonnum 0, leveal not 0) per property combination and
            // uses the same filters as {0}.
            wholeAmountGroupBy = String.Format(wholeAmountGroupBy,condition);

            // These parameters are bound once, after both strings are built, because either query
            // may run and each uses a subset of them.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            dbHelper.AddParameter("@begindate", queryParams.begindate);
            dbHelper.AddParameter("@enddate", queryParams.enddate);
            dbHelper.AddParameter("@length", length);
            dbHelper.AddParameter("@parid", parid);
            String finalSql = sql;
            if (queryParams.bprop1 || queryParams.bprop2 || queryParams.bprop3)
            {
                finalSql = wholeAmountGroupBy;
            }
            

			DataTable dt = dbHelper.ExecuteSQL(finalSql);

			CalcSaleAndIncomeRate(dt);

			dt = AppUtils.FormatCostPrice(dt, "income", "self_rate");

			dt.DefaultView.Sort = sortFieldName;
			return dt;

		}



	 

	}

	/// <summary>
	/// Serializable pager source. The DbHelper is marked NonSerialized and is set again on every
	/// DoQuery.
	/// </summary>
	[Serializable]
	public class XTypeSaleTopQueryPagerSource : DbPagerDataSource<XTypeSaleTopQueryParam>
	{
		[NonSerialized]
		DbHelper dbHelper = null;


		public XTypeSaleTopQueryPagerSource(XTypeSaleTopQueryParam queryParams) :
			base(AppUtils.ConnectionString)
		{
			this.queryParams = queryParams;


		}

		/// <summary>
		/// Adds qty, tptotal and income as summary columns before the base items.
		/// </summary>
		public override void AddSummaryItems(SummaryItemCollection items)
		{
			items.Add("qty");
			items.Add("tptotal");
			items.Add("income");
			base.AddSummaryItems(items);
		}

		/// <summary>
		/// The property query runs when any prop flag is set. Otherwise the plain ranking runs, and
		/// both get the pager's current sort expression.
		/// </summary>
		protected override DataTable DoQuery(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;

			XTypeSaleTopQueryHelper helper = new XTypeSaleTopQueryHelper(this.queryParams, this.dbHelper);
			if (queryParams.bprop1 || queryParams.bprop2 || queryParams.bprop3)
				return helper.GetSaleTopTableByProp(GetDataViewSort());

			else
				return helper.GetSaleTopTable(GetDataViewSort());



		}
	}





}

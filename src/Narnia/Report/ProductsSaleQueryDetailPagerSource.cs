/*
 * Lists sale detail lines for a date range. ProductsSaleQueryDetailPagerSource stores the filters
 * and the two document flags in a ProductsSaleQueryDetailParams, and on each query it sets
 * orderstr from the pager's sort and calls ProductsSaleQueryDetailHelper. The helper turns the
 * flags into an IN list of vchtype values, binds the profile, the dates and any type filters as
 * parameters, and joins dlyndx headers to dlySale lines and their name tables. Quantities and
 * totals are negated, so negative stored quantities read as positive sales.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using System.Data;


namespace Narnia.Report
{
    [Serializable]
    public class ProductsSaleQueryDetailPagerSource : DbPagerDataSource<ProductsSaleQueryDetailParams>
    {
        /// <summary>
        /// A null id means no filter for that type, and the two booleans choose which document
        /// kinds are included.
        /// </summary>
        public ProductsSaleQueryDetailPagerSource(string connectionString, object pTypeId, object bTypeId, object eTypeId, object kTypeId, DateTime startDate, DateTime endDate, bool salePaper, bool saleAndOutPaper)
            : base(connectionString)
        {
            this.queryParams = new ProductsSaleQueryDetailParams();
            this.queryParams.pTypeId = pTypeId;
            this.queryParams.bTypeId = bTypeId;
            this.queryParams.eTypeId = eTypeId;
            this.queryParams.kTypeId = kTypeId;
            this.queryParams.startDate = startDate;
            this.queryParams.endDate = endDate;
            this.queryParams.salePaper = salePaper;
            this.queryParams.saleAndOutPaper = saleAndOutPaper;
        }
        /// <summary>
        /// The pager totals these five columns of the helper's result.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("saleqty");
            items.Add("backqty");
            items.Add("total");
            items.Add("factqty");
            items.Add("facttotal");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleQueryDetailHelper helper = new ProductsSaleQueryDetailHelper(dbHelper);
            // The text from GetOrderClause is appended directly after the WHERE conditions.
            this.queryParams.orderstr = this.GetOrderClause();
            return helper.ProductsSaleQueryDetail(this.queryParams);
        }
    }


    public class ProductsSaleQueryDetailHelper
    {
        private DbHelper dbHelper;

        public ProductsSaleQueryDetailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable ProductsSaleQueryDetail(ProductsSaleQueryDetailParams queryParams)
        {
            string pTypeSql = string.Empty;
            string filterSql = string.Empty;
            string vchType = string.Empty;
            // salePaper adds vchtype 11, saleAndOutPaper adds 45, and the trailing comma is
            // trimmed, so both flags give in (11,45). With both flags false the list becomes the
            // literal null, and in (null) matches no row, so the result is empty.
            if (queryParams.salePaper) vchType += "11,";
            if (queryParams.saleAndOutPaper) vchType += "45,";            
            vchType = vchType.Length > 0 ? vchType.Remove(vchType.Length - 1) : "null";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Dates are bound as ToShortDateString text in the current culture's format, which
            // drops the time of day.
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            string orderstr = string.Empty;
            // Each id filter binds its value through AppUtils.GetLeftLikeStr and matches it with
            // LIKE against the typeid of the joined row, not against its id.
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                pTypeSql += " and  b.typeid like @btypeid ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                pTypeSql += " and e.typeid like @etypeid ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                pTypeSql += " and k.typeid like @ktypeid ";
            }
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                pTypeSql += " and p.typeid like @ptypeid ";
            }
            // factqty and facttotal negate the stored values. A line with qty -3 gives saleqty 3,
            // backqty 0 and factqty 3, while qty 2 gives saleqty 0, backqty 2 and factqty -2.
            // Because the WHERE clause tests d.vchtype, headers without a matching dlySale line
            // are dropped despite the left join.
            string sql = string.Format(@"select a.vchcode,a.vchtype,a.date as billdate,a.number,a.summary, 
                                                            p.fullname as pfullname,p.standard,p.type,p.area,b.fullname as bfullname,
                                                            k.FullName as kfullname,e.fullname as efullname,v.name as vchtypename,
                                                            -d.qty as factqty,-d.total as facttotal,
                                                            (case when d.qty< 0 then -d.qty else 0 end) as saleqty,
                                                            (case when d.qty> 0 then d.qty else 0 end) as backqty,
                                                            -d.total as total,d.price from dlyndx a 
                                                     left join dlySale d on a.vchcode = d.vchcode and a.profileid = d.profileid 
                                                     left join ptype p on d.ptypeid = p.id and d.profileid = p.profileid
                                                     left join btype b on a.btypeid = b.id and a.profileid = b.profileid  
                                                     left join employee e on a.etypeid = e.id and a.profileid = e.profileid 
                                                     left join stock k on a.ktypeid = k.id and a.profileid = k.profileid  
                                                     left join vchtype v on a.vchtype = v.vchtype and a.profileid = v.profileid                                          
                                                     where d.vchtype in ({0}) and a.date between @startdate and @enddate 
                                                     and a.profileid = @profileid  {1}", vchType, pTypeSql);
            return dbHelper.ExecuteSQL(sql + queryParams.orderstr);
        }
    }
}

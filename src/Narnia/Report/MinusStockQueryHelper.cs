/*
 * Finds leaf products whose total stock for the current profile is negative, and writes a draft
 * stock bill for them. DoQuery sums goodsstocks qty per product and joins ptype. It keeps products
 * with sonnum 0 that are not deleted or stopped and whose sum is below zero. It can also filter by
 * product code pattern and ktypeid, and appends a checked order text. CreateBuyBakDly takes such a
 * table and writes one draft header with one detail line per row.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Narnia;
using Carpa.Web.Ajax;
namespace Narnia.Report
{
    public class MinusStockQueryHelper
    {
        Carpa.Web.Script.DbHelper dbHelper;

        public MinusStockQueryHelper(Carpa.Web.Script.DbHelper dbHelper) 
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(MinusStockQueryParam queryParam) {
            String where = string.Empty;
            // pTypeid must not be null, because Equals is called on it; an empty string adds no
            // product filter.
            if (!queryParam.pTypeid.Equals(string.Empty))
            {
                where += " and p.typeid like @ptypeid ";
                dbHelper.AddParameter("@ptypeid",AppUtils.GetLeftLikeTypeIdStr(queryParam.pTypeid));
            }
            // A ktypeid of 0 adds no stock filter.
            if (queryParam.kTypeid != 0)
            {
                where +=" and ktypeid = @ktypeid ";
                dbHelper.AddParameter("@ktypeid",queryParam.kTypeid);
            }
            String sql = " select p.id,p.usercode,p.fullname,p.standard,p.type,p.unit1,ifnull(sum(stock.qty),0) as qty from "+
                                    "(select * from goodsstocks where profileid=@profileid ) stock "+
                                    "left join  (select * from ptype where profileid=@profileid) p "+
                                "on p.id=stock.ptypeid where p.sonnum=0 and p.deleted=0 and p.isstop=0 "+where+" group by stock.ptypeid,p.usercode,p.fullname,p.standard,p.type,p.unit1 having ifnull(sum(stock.qty),0)<0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // orderstr is appended as is after the HAVING clause, so it must contain its own order
            // by words.
            return dbHelper.ExecuteSQL(sql + CheckOrderStr(queryParam.orderstr));
        }
        /// <summary>
        /// Splits on spaces, commas, tabs and line breaks; each token, lowercased and without a
        /// leading "p.", must be an allowed word or ArgumentException is thrown. "order by
        /// p.usercode desc, qty" passes, and "order by rand()" fails on "rand()". Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string CheckOrderStr(string orderstr)
        {
            if (string.IsNullOrEmpty(orderstr)) return orderstr;
            string[] allowed = { "order", "by", "asc", "desc", "id", "usercode", "fullname", "standard", "type", "unit1", "qty" };
            foreach (string token in orderstr.Split(new char[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = token.ToLowerInvariant();
                if (name.StartsWith("p.")) name = name.Substring(2);
                if (Array.IndexOf(allowed, name) < 0) throw new ArgumentException("orderstr");
            }
            return orderstr;
        }
        public void CreateBuyBakDly(ulong ktypeid ,string ptypeid, DataTable dt) {
            MinusStockQueryParam queryParam = new MinusStockQueryParam();
            queryParam.kTypeid = ktypeid;
            queryParam.pTypeid = ptypeid == null ? "" : ptypeid;
            queryParam.orderstr = "";
            IHashObject dlyndx = new HashObject();
            // The header is written before the loop, and every detail line reuses this new vchcode
            // to link to it.
            dlyndx["vchcode"] = Cuid.NewCuid();
            dlyndx["ktypeid"] = ktypeid; 
            dlyndx["date"] = DateTime.Now.Date; 
            dlyndx["vchtype"] = (int)Narnia.Bill.VchType.StockBill; 
            dlyndx["summary"] = ""; 
            dlyndx["comment"] = ""; 
            dlyndx["btypeid"] = 0; 
            dlyndx["etypeid"] = 0; 
            dlyndx["ktypeid2"] = 0; 
            dlyndx["type"] = null; 
            dlyndx["draft"] = 1;
            dlyndx["period"] = AppUtils.GetPeriod(dbHelper);
            dlyndx["deptid"] = 0; 
            dlyndx["total"] = 0;
            dlyndx["discount"] = 1;
            Narnia.Bill.BillUtils.WriteDlyndx(dbHelper, dlyndx, (int)Narnia.Bill.VchType.StockBill);
            foreach (DataRow row in dt.Rows)
            {
                IHashObject bakdly = new HashObject();
                bakdly["vchcode"] = dlyndx["vchcode"];
                bakdly["btypeid"] = 0;
                bakdly["etypeid"] = 0;
                bakdly["ktypeid2"] = 0;
                bakdly["atypeid"] = 0;
                bakdly["ktypeid"] = ktypeid;
                // dt must have the id and qty columns that DoQuery returns.
                bakdly["ptypeid"] = row["id"];
                bakdly["deptid"] = 0;
                // Each line's qty is the row's qty negated, so -3 gives 3; assqty copies it, and
                // unitrate is 1.
                bakdly["qty"] =  - Convert.ToDecimal(row["qty"]);
                bakdly["price"] = 0;
                bakdly["total"] = 0;
                bakdly["coment"] = null;
                bakdly["date"] = DateTime.Now.Date;
                bakdly["vchtype"] = (int)Narnia.Bill.VchType.StockBill;
                bakdly["memo"] = null;
                bakdly["profileid"] = AppUtils.GetProfileId();
                bakdly["discount"] = 1;
                bakdly["dpprice"] = 0;
                bakdly["dptotal"] = 0;
                bakdly["tpprice"] = 0;
                bakdly["tptotal"] = 0;
                bakdly["tax"] = 0;
                bakdly["taxtotal"] = 0;
                bakdly["assqty"] =bakdly["qty"];
                bakdly["unit"] = 1;
                bakdly["unitrate"] = 1;
                Narnia.Bill.BillUtils.WriteBakdly(dbHelper, bakdly);
            }
        }
    }
}

/*
 * Serves the price tracking page, which lists the recorded prices for each pair of product and
 * trading unit in a paged grid, and lets the user change, add, delete and reprice entries.
 * Initialize checks the user's rights, puts the permission flags and the optional product and unit
 * ids into the page context, and creates a PriceTrackPagerSource. That source builds and runs the
 * SQL behind the grid from a PriceTrackQueryParams object. Each web method checks that the current
 * profile may be modified, passes the work to PriceTrackHelper, and then updates the pager's
 * cached table so the grid shows the change without querying again.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Utility;
using System.Collections.Generic;

namespace Narnia.Assistant
{
    /// <summary>
    /// Summary description for PriceTrack
    /// </summary>
    [NeedLogin()]
    public class PriceTrack : DbPage
    {
        public override void Initialize()
        {
            //权限
            UserLimitPower.CheckLoginUserPower(LimitName.PriceTrackQuery, LimitAction.ViewOrExecute);
            // These flags only tell the page which actions to offer. ViewOrExecute is the one
            // right checked above that can stop the page from loading.
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PriceTrackQuery, LimitAction.Print);
            this.Context["canModify"] = UserLimitPower.GetLoginUserPower(LimitName.PriceTrackQuery, LimitAction.ModifyOrDelete);
            this.Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PriceTrackQuery, LimitAction.InsertOrCopy);

            string costPriceReplaceText = string.Empty;



            bool hasCostPricePower = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            if (!hasCostPricePower)
            {
                // Users without the right to see cost prices get "***" shown in place of cost
                // figures. For everyone else the replacement text stays empty.
                costPriceReplaceText = "***";
            }

            this.Context["costPriceReplaceText"] = costPriceReplaceText;



            ulong pTypeId = 0;
            ulong bTypeId = 0;

            if (this.pageParams != null)
            {
                // A missing id becomes 0, which DoQuery treats as no filter. A value that is not a
                // number makes ulong.Parse throw.
                pTypeId = ulong.Parse(this.pageParams["ptypeid"] == null ? "0" : this.pageParams["ptypeid"].ToString());
                bTypeId = ulong.Parse(this.pageParams["btypeid"] == null ? "0" : this.pageParams["btypeid"].ToString());
            }

            this.Context["ptypeid"] = pTypeId;
            this.Context["btypeid"] = bTypeId;
            this.Context["dataSource"] = new PriceTrackPagerSource(AppUtils.ConnectionString, pTypeId, bTypeId);



            // The barcode option is turned on only when VIP cards are not supported and barcodes
            // are.
            if (!ProductController.SupportOp(ProductOp.VipCard))
            {
                this.Context["Op_BarCode"] = ProductController.SupportOp(ProductOp.BarCode);
            }
            else
            {
                this.Context["Op_BarCode"] = false;
            }

            this.Context["isVersionG3"] = !(ProductController.Product == Product.G3) ;

            base.Initialize();
        }

        /// <summary>
        /// 修改价格编码
        /// </summary>
        /// <param name="item">价格哈希对象</param>
        /// <param name="pagerId">分页器id</param>
        [WebMethod]
        public void ChangePrice(HashObject item, string pagerId)
        {
            AppUtils.CheckProfileCanModify(this.DbHelper);
            new PriceTrackHelper(this.DbHelper).ChangePrice(item, pagerId);
            // Finds the cached grid row by the key ptypeid, btypeid and ucode and overwrites it
            // with item. This method runs without a transaction.
            this.ModifyRowInPagerDataSourceCache(pagerId, new string[] { "ptypeid", "btypeid", "ucode" }, item);
        }

        /// <summary>
        /// 清除打印状态
        /// </summary>
        /// <param name="pagerId">分页器id</param>
        [WebMethod]
        public void ClearPrint(string pagerId)
        {
            this.DbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(this.DbHelper);
                // The pager's table is handed to the helper, which uses it to pick the rows to act
                // on.
                DataTable pt = this.GetDbPagerDataTable(pagerId);
                new PriceTrackHelper(this.DbHelper).ClearPrint(pt);
                this.DbHelper.CommitTransaction();
            }
            catch
            {
                this.DbHelper.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// 修改是否打印
        /// </summary>
        /// <param name="item">价格哈希对象</param>
        /// <param name="pagerId">分页器id</param>
        [WebMethod]
        public void UpdatePrintedState(HashObject item, string pagerId)
        {
            AppUtils.CheckProfileCanModify(this.DbHelper);
            new PriceTrackHelper(this.DbHelper).UpdatePrintedState(item);
            this.ModifyRowInPagerDataSourceCache(pagerId, new string[] { "ptypeid", "btypeid", "ucode" }, item);
        }

        /// <summary>
        /// 删除价格
        /// </summary>
        /// <param name="item">价格哈希对象</param>
        /// <param name="pagerId">分页器id</param>
        [WebMethod]
        public void DeletePrice(HashObject item, string pagerId)
        {
            this.DbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(this.DbHelper);
                DataTable pt = this.GetDbPagerDataTable(pagerId);
                new PriceTrackHelper(this.DbHelper).DeletePrice(item, pt);
                this.DbHelper.CommitTransaction();

            }
            catch
            {
                this.DbHelper.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// 添加价格
        /// </summary>
        /// <param name="bData">往来单位哈希对象</param>
        /// <param name="pData">价格哈希对象</param>
        /// <param name="pagerId">分页器id</param>
        [WebMethod]
        public HashObjectList AddPrice(HashObject bData, HashObject[] pData, string pagerId)
        {
            // Holds the rows created for every item in pData. It is returned to the caller and
            // also copied into the pager cache.
            HashObjectList ls = new HashObjectList();
            this.DbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(this.DbHelper);
                DataTable pt = this.GetDbPagerDataTable(pagerId);
                
                foreach (HashObject item in pData)
                {
                    // Each item can create several rows, so they are added as a range.
                    ls.AddRange(new PriceTrackHelper(this.DbHelper).AddPrice(bData, item));
                }
                this.DbHelper.CommitTransaction();
                //把新增的一些方侧面到分页器缓存的datatable上
                foreach (HashObject item in ls)
                {
                    this.AddRowToPagerDataSourceCache(pagerId, item);
                }
            }
            catch
            {
                this.DbHelper.RollbackTransaction();
                throw;
            }
            return ls;
        }

        /// <summary>
        /// 保存公式价格
        /// </summary>
        /// <param name="data">公式价格哈希对象</param>
        /// <param name="pagerId">分页器id</param>
        /// <returns>调价结果通知</returns>
        [WebMethod]
        public string SaveFormulaPrice(IHashObject data, string pagerId)
        {
            string message = "";
            this.DbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(this.DbHelper);
                DataTable pt = this.GetDbPagerDataTable(pagerId);
                message = new PriceTrackHelper(this.DbHelper).SaveFormulaPrice(data, pt);
                this.DbHelper.CommitTransaction();
            }
            catch
            {
                this.DbHelper.RollbackTransaction();
                throw;
            }
            return message;
        }

    }

    /// <summary>
    /// Holds the grid's filter and sort state. The object is serializable so it can be stored with
    /// the pager source.
    /// </summary>
    [Serializable]
    public class PriceTrackQueryParams
    {
        /// <summary>
        /// A value of 0 means no product filter. Any other value limits rows to that product's type
        /// branch.
        /// </summary>
        public ulong ptypeid;
        public ulong btypeid;
        public string ucodefilter = string.Empty;
        /// <summary>
        /// 0 shows every row, 1 shows printed rows only, and any other value shows unprinted rows
        /// only.
        /// </summary>
        public int isprintfilter;
        public string orderstr = string.Empty;
    }


    [Serializable]
    public class PriceTrackPagerSource : DbPagerDataSource<PriceTrackQueryParams>
    {
        public PriceTrackPagerSource(string connectionString, ulong pTypeid, ulong bTypeid)
            : base(connectionString)
        {
            // Only the two id filters are set here. The other filters keep their defaults until
            // the page changes them.
            this.queryParams = new PriceTrackQueryParams();
            this.queryParams.btypeid = bTypeid;
            this.queryParams.ptypeid = pTypeid;
        }

        //查询价格
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string ucodeCond = "";
            // The filter value "4" keeps every unit except ucode 1. Any other non-empty value is
            // matched exactly against ucode through @filter.
            if (this.queryParams.ucodefilter == "4")//全部价格含税价格
                ucodeCond = " and p.ucode<>1 ";
            else   if (!string.IsNullOrEmpty(this.queryParams.ucodefilter) )
                ucodeCond = " and p.ucode=@filter ";

            if(this.queryParams.isprintfilter!=0)
            {
                if (this.queryParams.isprintfilter == 1)
                    ucodeCond += " and isprint=1 ";
                else
                    ucodeCond += " and isprint=0 ";
            }


            // The inner union gives one row per base unit, with ucode fixed at 1, and one row per
            // extra unit from UnitPrice. Only non-deleted leaf products (sonnum=0) are included.
            // The left join adds stock totals. For example, a total of 100 over a qty of 8 gives a
            // pcostprice of 12.5. Products with no stock rows get a null result, which ifnull
            // turns into 0.
            string sqlStr = "select p.fullname pfullname,p.typeid,p.ucode,p.unit1,p.standard, p.type, p.area, p.barcode, r.ptypeid,r.btypeid, "
                + "b.usercode as busercode,b.fullname  bfullname,b.typeid as btypetypeid,costprice,saleprice,buydiscount,salediscount,buydate,saledate,ifnull(round(total/qty,2),0) as pcostprice,isprint  "
                + "from price r,btype b, ( "
                + "SELECT *  "
                + "FROM  "
	            + "	(select fullname,typeid,id,1 UCode,unit1,standard, type, area, barcode  "
	            + "	from Ptype  "
	            + "	where deleted=0  and sonnum=0 and profileid = @profileid "
	            + "	union all  "
	            + "	select a.fullname,a.typeid,a.id,UCode, b.UName unit1,a.standard, a.type, a.area, b.barcode  "
	            + "	from Ptype a,UnitPrice b  "
	            + "	where a.id = b.ptypeid and deleted=0 and sonnum=0 and a.profileid = @profileid " 
	            + "	) a left join  "
	            + "	(select ptypeid,ifnull(sum(qty),0) qty,ifnull(sum(total),0) total  "
	            + "	from GoodsStocks where profileid = @profileid group by ptypeid   "
	            + "	) b on a.id = b.ptypeid  "
                + ") p  "
                + "where r.ptypeid = p.id and r.ucode = p.ucode  "
                + "and r.btypeid = b.id "
                + "and r.profileid = @profileid"
                + ucodeCond;


            if (this.queryParams.btypeid != 0)
            {
                // Narrows the rows to the chosen unit and every unit whose typeid starts with its
                // typeid.
                sqlStr += addSelectCondition(dbHelper, "btype", this.queryParams.btypeid);
            }
            if (this.queryParams.ptypeid != 0)
            {
                sqlStr += addSelectCondition(dbHelper, "ptype", this.queryParams.ptypeid);
            }

            // @filter is always added, even when ucodeCond does not use it.
            dbHelper.AddParameter("@filter", this.queryParams.ucodefilter);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            // GetOrderClause adds the sort order chosen in the grid.
            return dbHelper.ExecuteSQL(sqlStr + this.GetOrderClause());
        }

        private string addSelectCondition(DbHelper dbHelper, string tableName, ulong id)
        {
            string result = "";
            dbHelper.AddParameter("@id", id);
            // Reads the typeid of the chosen record, so filtering works by typeid prefix and not
            // by id.
            string typeId = dbHelper.ExecuteSingleRowSQL("SELECT typeid FROM " + tableName + " WHERE id = @id")[0].ToString();

            if (typeId != "")
            {
                // The first letter of the table name is the query's alias, so "btype" becomes b
                // and "ptype" becomes p. For example, typeid 00012 gives " and b.typeid LIKE
                // '00012%' ". Quotes in the typeid are doubled.
                result += " and " + tableName.Substring(0, 1) + ".typeid LIKE '" + typeId.Replace("'", "''") + "%' ";
            }
            else
            {
                // A record with an empty typeid stops the query instead of matching every row.
                throw new Exception("此商品类不存在类型标识！");
            }
            return result;
        }
    }
}

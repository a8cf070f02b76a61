/*
 * Turns a paged list of counted products into draft stock-adjustment vouchers. The page checks
 * view and print rights, exposes the warehouse from its parameters and registers a pager data
 * source. ModifyRowData and DeleteRowData edit the rows that data source holds, matching them by
 * ptypeid. BuildCheckQtyToDraft passes the pager's QueryCache to AutoCheckStockQtyPageHelper. The
 * helper sorts each detail line into a surplus or a shortage list by realqty minus qty, then
 * writes the lists as drafts of vchType 14 and 9 inside one transaction, so a failure on any line
 * leaves neither draft written.
 */
using System;
using System.Collections;
using System.Data;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Report;
using Narnia.Assistant;
using Narnia.Bill;

namespace Narnia.Report
{
    /// <summary>
    /// Warehouse chosen for the count: ktypeid is stamped on every draft header and detail the
    /// helper writes, stockname is only passed to the page context.
    /// </summary>
    [Serializable]
    public class StockParams
    {
        public string ktypeid;
        public string stockname;
    }

    /// <summary>
    /// Page parameters: stock picks the warehouse, queryCondition holds the product query
    /// conditions.
    /// </summary>
    [Serializable]
    public class AutoCheckStockPageParams
    {
        public StockParams stock;
        public PTypeBaseInfoQueryParams queryCondition;
    }

    [NeedLogin]
    public class AutoCheckStockQty : DbPage<AutoCheckStockPageParams>
    {
        /// <summary>
        /// The view permission is checked before any other setup; the print permission is only
        /// stored in the context as a flag for the page.
        /// </summary>
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(
                LimitName.AutoCheckStockQty, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.AutoCheckStockQty, LimitAction.Print);//打印权限

            base.Initialize();

            // pageParams is read only after base.Initialize has run.
            this.Context["ktypeid"] = this.pageParams.stock.ktypeid;
            this.Context["stockname"] = this.pageParams.stock.stockname;
            this.Context["datasource"] = new AutoCheckStockQtyPagerDataSource(this.pageParams);
        }

        [WebMethod]
        public void ModifyRowData(string pagerId, HashObject data)
        {
            AutoCheckStockQtyPagerDataSource ds = (AutoCheckStockQtyPagerDataSource)this.GetPagerDataSource(pagerId);
            IHashObjectList items = ds.GetDataSourece();
            object[] details = data.GetValue<object[]>("details");
            IHashObjectList jarry = new HashObjectList();
            foreach (HashObject d in details)
            {
                jarry.Add(d);
            }
            data["details"] = jarry;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].GetValue<string>("ptypeid") == data.GetValue<string>("ptypeid"))
                {
                    items[i] = data;
                }
            }
        }
        [WebMethod]
        public void DeleteRowData(string pagerId, string ptypeid)
        {
            AutoCheckStockQtyPagerDataSource ds = (AutoCheckStockQtyPagerDataSource)this.GetPagerDataSource(pagerId);
            IHashObjectList items = ds.GetDataSourece();
            // Walks backwards so RemoveAt does not shift an unvisited row into the current index;
            // every row with the id is removed.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i].GetValue<string>("ptypeid") == ptypeid)
                {
                    items.RemoveAt(i);
                }
            }
        }

        [WebMethod]
        public void BuildCheckQtyToDraft(string pagerId, AutoCheckStockPageParams pageParams)
        {
            // The pager is looked up by the id the client sends, and the stock in the posted
            // pageParams decides the warehouse of the drafts.
            AutoCheckStockQtyPagerDataSource ds = (AutoCheckStockQtyPagerDataSource)this.GetPagerDataSource(pagerId);
            IHashObjectList items = ds.QueryCache;
            AutoCheckStockQtyPageHelper helper = new AutoCheckStockQtyPageHelper(pageParams.stock);
            helper.BuildCheckQtyToDraft(items);
        }
    }

    public class AutoCheckStockQtyPageHelper
    {
        private StockParams _stock;
        public AutoCheckStockQtyPageHelper(StockParams stock)
        {
            this._stock = stock;
            
        }

        /// <summary>
        /// Writes one draft voucher holding every line in qtys, or nothing when qtys is empty.
        /// vchType picks both the voucher type and the sign used for the quantity.
        /// </summary>
        private void BuildDraft(DbHelper dbHelper, List<IHashObject> qtys, int vchType)
        {
            if (qtys.Count <= 0)
            {
                return;
            }
            DateTime today = DateTime.Today;
            ulong profileid = AppUtils.GetProfileId();
            HashObject check = new HashObject();

            check["draft"] = true;
            check["ktypeid"] = _stock.ktypeid;
            check["date"] = today;
            check["profileid"] = profileid;
            check["summary"] = "";
            check["comment"] = "";
            check["total"] = 0;

            BillUtils.WriteDlyndx(dbHelper, check, vchType);

            // vchcode is read back from the header after WriteDlyndx, and every detail line is
            // linked to the voucher through it.
            object vchcode = check["vchcode"];

            string ptypeid;
            IHashObject ptype;
            bool prop1enabled;
            bool prop2enabled;
            bool prop3enabled;
            string ptypename;

            foreach (IHashObject item in qtys)
            {
                ptypeid = item.GetValue<string>("ptypeid");

                dbHelper.AddParameter("@id", ptypeid);
                // Only a product that is not deleted is found; if one is missing, the whole batch
                // fails and the transaction rolls back.
                ptype = dbHelper.SelectFirstRow("select fullname,prop1_enabled, prop2_enabled, prop3_enabled from ptype where id=@id and deleted=0 limit 1");
                if (ptype == null)
                {
                    throw new Exception(string.Format("商品已被删除！"));
                }
                prop1enabled = ptype.GetValue<bool>("prop1_enabled", false);   //是否启用属性         
                prop2enabled = ptype.GetValue<bool>("prop2_enabled", false);
                prop3enabled = ptype.GetValue<bool>("prop3_enabled", false);
                ptypename = ptype.GetValue<string>("fullname");
                Dictionary<string, object> detail = new Dictionary<string, object>();

                detail["ktypeid"] = _stock.ktypeid;
                detail["ptypeid"] = item["ptypeid"];
                detail["profileid"] = profileid;
                detail["date"] = today;
                detail["vchcode"] = vchcode;
                detail["vchtype"] = vchType;
                detail["unit"] = 1;
                detail["unitrate"] = 1;
                // Both branches give a positive quantity for the lists BuildCheckQtyToDraft
                // builds: with qty 10, a surplus line of realqty 12 gives 12 - 10 = 2 under type
                // 14, and a shortage line of realqty 7 gives 10 - 7 = 3 under type 9.
                if (vchType == 14)
                {
                    detail["qty"] = item.GetValue<decimal>("realqty", 0) - item.GetValue<decimal>("qty", 0);
                }
                else
                {
                    detail["qty"] = item.GetValue<decimal>("qty", 0) - item.GetValue<decimal>("realqty", 0);
                }
                detail["assqty"] = detail["qty"];

                BillUtils.WriteBakdly(dbHelper, detail);

                string prop1name = item.GetValue<string>("prop1name");
                string prop2name = item.GetValue<string>("prop2name");
                string prop3name = item.GetValue<string>("prop3name");

                // Property detail rows are written only for lines that name at least one property.
                if (!string.IsNullOrEmpty(prop1name) || !string.IsNullOrEmpty(prop2name) || !string.IsNullOrEmpty(prop3name))
                {
                    //检查属性值是否存在
                    //是易商：不需要校验,属性数据是先写入库再校验(profile->shop)；
                    if (!ProductController.SupportOp(ProductOp.EShopOp))
                    {
                        CheckPTypeProp(ptypeid, ptypename, prop1enabled, prop1name, item.GetValue<string>("prop1"), dbHelper, "");
                        CheckPTypeProp(ptypeid, ptypename, prop2enabled, prop2name, item.GetValue<string>("prop2"), dbHelper, "");
                        CheckPTypeProp(ptypeid, ptypename, prop3enabled, prop3name, item.GetValue<string>("prop3"), dbHelper, "");
                    }

                    // dlyorder is read from detail after WriteBakdly and put on the line, so the
                    // property row is tied to the detail row just written.
                    item["dlyorder"] = detail["dlyorder"];
                    item["assqty"] = detail["qty"];
                    BillUtils.WriteBakdlyDetail(dbHelper, item.Clone());
                }
            }
        }

        /// <summary>
        /// Throws when the property is enabled and named but the value has no row for this product
        /// and profile. An empty message falls back to the default prompt to query again.
        /// </summary>
        public void CheckPTypeProp(string ptypeid, string ptypename, bool propenabled,
            string propname, string prop, DbHelper dbHelper, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                message = "不能进行盘点，请重新查询后再进行盘点！";
            }
            if (!string.IsNullOrEmpty(propname) && propenabled)
            {
                string strsql = "SELECT 1 FROM ptype_ptypepropvalues WHERE ptypeid=@ptypeid AND value=@value AND profileid=@profileid";
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@value", prop);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                if (null == dbHelper.ExecuteFirstRowSQL(strsql))
                {
                    throw new Exception(string.Format("商品【{0}】属性【{1}】已被删除 {2}", ptypename, propname,message));
                }
            }
        }

        private void BuildDraft(DbHelper dbHelper, List<IHashObject> checkQtysOverflow, List<IHashObject> checkQtysLack)
        {
            // Surplus lines go to a type 14 draft and shortage lines to a type 9 draft, in that
            // order.
            BuildDraft(dbHelper, checkQtysOverflow, 14);
            BuildDraft(dbHelper, checkQtysLack, 9);
        }

        public void BuildCheckQtyToDraft(IHashObjectList stocks)
        {
            List<IHashObject> checkQtysOverflow = new List<IHashObject>();
            List<IHashObject> checkQtysLack = new List<IHashObject>();

            decimal diff;
            foreach (IHashObject stockqty in stocks)
            {
                // Rows with an empty state or without the modified flag are skipped, so only rows
                // that were edited can produce drafts.
                if (stockqty.GetValue<string>("state") == "")
                {
                    continue;
                }
                if (!stockqty.GetValue<bool>("modified"))
                {
                    continue;
                }
                IList items = (IList)stockqty["details"];
                foreach (IHashObject item in items)
                {
                    diff = item.GetValue<decimal>("realqty", 0) - item.GetValue<decimal>("qty", 0);
                    // Differences below 0.000000001 count as no difference and the line is left
                    // out of both lists.
                    if (Math.Abs(diff) < 0.000000001m)
                    {
                        continue;
                    }
                    if (diff > 0)
                    {
                        checkQtysOverflow.Add(item);
                    }
                    else
                    {
                        checkQtysLack.Add(item);
                    }
                }
            }
            // Raised before any connection is opened, so a count with nothing to adjust writes
            // nothing.
            if (checkQtysLack.Count == 0 && checkQtysOverflow.Count == 0)
            {
                throw new Exception("没有盈亏数量！");
            }
            DbHelper dbHelper = AppUtils.CreateDbHelper();
            try
            {
                // Both drafts share one transaction: any exception, including one from
                // CheckProfileCanModify, rolls back every header and line before it is rethrown.
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    BuildDraft(dbHelper, checkQtysOverflow, checkQtysLack);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
            finally
            {
                dbHelper.Dispose();
            }
        }
    }
}

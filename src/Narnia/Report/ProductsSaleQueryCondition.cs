/*
 * Two condition pages set up default filters, one for a sales query and one for a product purchase
 * query. Each checks its own user right, reads whether dates are saved, and fills the page
 * parameters. The parameters hold the stored range or the last seven days, both voucher kinds
 * ticked, and no employee, warehouse or partner selected. saveStatus hands the submitted settings
 * to SysData. The two pages differ only in the right they check and the names of their voucher
 * kind flags.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Caching;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Assistant;
using Page = Carpa.Web.Script.Page;



namespace Narnia.Report
{
    public class ProductsSaleQueryCondition : Page
    {
        public override void Initialize()
        {
            AppUtils.CheckLoginUserPower(UserPowers.GoodsSaleQuery);
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);
                // The result of ifAutoSaveDate is stored in the context, cast back to bool for the
                // branch, and also sent to the page as saveDate.
                this.Context["checked"] = data.ifAutoSaveDate();
                IHashObject hash = new HashObject();
                if ((bool)this.Context["checked"])
                {
                    hash.Add("StartDate", DateTime.Parse(data.getBeginDate()).ToShortDateString());
                    hash.Add("EndDate", DateTime.Parse(data.getEndDate()).ToShortDateString());
                }
                else
                {
                    // Default range: when today is the 10th, StartDate is the 3rd and EndDate the
                    // 10th, both as short date strings in the server's culture.
                    hash.Add("StartDate", DateTime.Now.AddDays(-7).ToShortDateString());
                    hash.Add("EndDate", DateTime.Now.ToShortDateString());
                }
                // Both sale voucher kinds start out ticked.
                hash.Add("salePaper", true);
                hash.Add("saleAndOutPaper",true);
                hash.Add("eTypeid", null);
                hash.Add("kTypeid", null);
                hash.Add("bTypeid", null);
                hash.Add("saveDate", this.Context["checked"]);
                this.Context["params"] = hash;
            }
        }

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);
                data.saveStatus(hashValue);
            }
        }
    }

    //商品入货查询
    [NeedLogin]
    public class ProductsInCondition : Page
    {
        public override void Initialize()
        {
            // This page checks the buying-query right, not the sales one.
            AppUtils.CheckLoginUserPower(UserPowers.GoodsBuyQuery);
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);
                this.Context["checked"] = data.ifAutoSaveDate();
                IHashObject hash = new HashObject();
                if ((bool)this.Context["checked"])
                {
                    hash.Add("StartDate", DateTime.Parse(data.getBeginDate()).ToShortDateString());
                    hash.Add("EndDate", DateTime.Parse(data.getEndDate()).ToShortDateString());
                }
                else
                {
                    hash.Add("StartDate", DateTime.Now.AddDays(-7).ToShortDateString());
                    hash.Add("EndDate", DateTime.Now.ToShortDateString());
                }
                // Both purchase voucher kinds start out ticked.
                hash.Add("InPaper", true);
                hash.Add("InAndOutPaper",true);
                hash.Add("eTypeid", null);
                hash.Add("kTypeid", null);
                hash.Add("bTypeid", null);
                hash.Add("saveDate", this.Context["checked"]);
                this.Context["params"] = hash;
            }
        }

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);
                data.saveStatus(hashValue);
            }
        }
    }
    
}

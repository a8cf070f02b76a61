/*
 * Shows a published account statement, picked by the Id request value, to a visitor who gives
 * matching code and profileid values. Requests without those two values go to the check page, and
 * requests without an Id go to the login page. With all values present, the page opens a DbHelper
 * for that profile, checks the code against the stored bill password, and reads the stored
 * statement list. It then fills Context from the first entry and the company abbreviation, and
 * records the read time.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Data;
using Narnia.Common;

namespace Narnia.Report
{
    public class CurrentAccountPub : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            if (this.Request.UrlReferrer != null)
            {
                Context["urlReferrer"] = this.Request.UrlReferrer.ToString();
            }
            else
            {
                Context["urlReferrer"] = AppUtils.NarniaHomeWebSite + "Main.gspx";
            }
            // The recommender value from the request goes through DbHelper.ParseCuid before it
            // reaches the page.
            Context["recommenderId"] = DbHelper.ParseCuid(this.Request["RecommenderId"]);
            Context["homeUrl"] = AppUtils.NarniaHomeWebSite;
            Context["demoUrl"] = "Demo.gspx";
            Context["year"] = DateTime.Now.Year;
            Context["x51laScript"] = string.Empty;
            string id = this.Request["Id"] == null ? "" : this.Request["Id"].ToString();
            if (!string.IsNullOrEmpty(id))
            {
                // A missing code or profileid sends the visitor to the check page, with the id and
                // whatever profileid was given carried in the query string.
                if (this.Request["code"] == null ||  this.Request["profileid"] == null)
                     Context.Response.Redirect("CurrentAccountPubCheck.gspx?id=" + id + "&profileid=" + this.Request["profileid"]);
                // The helper is opened for the profile named in the request, so the checks and
                // queries below run against that profile's data.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper(Convert.ToUInt64(this.Request["profileid"].ToString())))
                {
                    CurrentAccountPubHelper helper = new CurrentAccountPubHelper(dbHelper);
                    // CheckCode throws when the code does not match, so nothing below runs and the
                    // read date stays unchanged.
                    helper.CheckCode(this.Request["code"].ToString(),id);
                    IHashObjectList list = helper.QueryBillList(id);
                    // Header fields come from the first list entry, which is either the stored
                    // content's first item or the placeholder row QueryBillList builds.
                    Context["beginDate"] = list[0]["begin"];
                    Context["endDate"] = list[0]["end"];
                    Context["btypeName"] = list[0]["btypename"];
                    Context["preTotal"] = list[0]["pretotal"];
                    IHashObject company = helper.QueryCompany(this.Request["profileid"].ToString());
                    Context["company"] = company == null ? "" : company["SubValue"];
                    Context["datasource"] = list;
                    // The read time is recorded only after the code check and the data loading
                    // have succeeded.
                    helper.UpdateReadDate(id);
                }

            }
            else 
            { Context.Response.Redirect("~/Login.gspx");}
        }
    }
    public class CurrentAccountPubHelper
    {
        DbHelper dbHelper;
        public CurrentAccountPubHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObjectList QueryBillList(string id)
        {

            dbHelper.AddParameter("@id", id);
            IHashObject lob = dbHelper.SelectFirstRow("select * from currentaccountpub where id=@id");
            JavaScriptSerializer ser = JavaScriptSerializer.CreateInstance();
            IHashObjectList retrunList=null;

            if (lob != null )
            {
                // The content column holds a JSON-serialised list, which is turned back into a
                // HashObjectList here.
                retrunList = ser.Deserialize<HashObjectList>(lob["content"].ToString());
            }
            else
            {
                // When no record exists, a single placeholder row with empty dates and zero
                // amounts is returned, so callers that read entry 0 still get a row.
                HashObject hb = new HashObject();
                hb.Add("begin", "");
                hb.Add("end", "");
                hb.Add("btypename", "");
                hb.Add("summary", "");
                hb.Add("addcol", "0");
                hb.Add("deccol", "0");
                hb.Add("total", "0");
                retrunList = new HashObjectList();
                retrunList.Add(hb);
            }
             
            return retrunList;
        }

        public IHashObject QueryCompany(string proid)
        {
            dbHelper.AddParameter("@profileid", proid);
            // Only the sysdata row whose subname is corpabbreviation is selected.
            return dbHelper.SelectSingleRow("select * from sysdata where profileid=@profileid  and subname in ('corpabbreviation')");
        }
        public void UpdateReadDate(string id)
        {

            dbHelper.AddParameter("@date", DateTime.Now);
            dbHelper.AddParameter("@id", id);
            dbHelper.ExecuteNonQuerySQL("update currentaccountpub set readdate=@date where id=@id");
        }

        public void CheckCode(string key,string billid)
        {
            CurrentAccountPubCheckHelper checkHelp = new CurrentAccountPubCheckHelper(dbHelper);
            IHashObject data= checkHelp.QueryBill(billid);
            // A missing bill, or a password that is not exactly equal to the key (an ordinal,
            // case-sensitive comparison), both give the same invalid-code error.
            if (data == null || data["password"].ToString()!=key)
            {
                throw new Exception("邀请码不正确");
            }
        }

    }
}

/*
 * When a Pid is supplied, the page builds a link to the check page that carries the id and profile
 * id. It also loads the sender mail settings and the business unit's mail and phone into the page
 * context. Its web methods send the message, save the sender settings as system data, and update a
 * btype row's email and phone within the current profile.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Aspose;

namespace Narnia.Report
{
    [NeedLogin]
    public class CurrentAccountWebPub : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // A missing Pid becomes an empty string, which skips all of the setup below.
            string id = Request["Pid"] == null ? "" : Request["Pid"].ToString();
            if (!string.IsNullOrEmpty(id))
            {
                // Removing the page name from the path leaves its folder, e.g.
                // "/Report/CurrentAccountWebPub.gspx" becomes "/Report/", so the check page is
                // addressed in the same folder.
                string url = Request.Url.Scheme + @"://" + Request.Url.Authority + Request.Url.AbsolutePath.Replace("CurrentAccountWebPub.gspx", "");
                this.Context["url"] = url+"CurrentAccountPubCheck.gspx?id=" + id + "&profileid=" + AppUtils.GetProfileId();
                // code and bid are read without a null check, so both are required whenever Pid is
                // given.
                this.Context["code"] = Request["code"].ToString();
                this.Context["bid"]  = Request["bid"].ToString();
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    CurrentAccountWebPubHelper helper = new CurrentAccountWebPubHelper(dbHelper);
                    IHashObject senderInfo = helper.getMail();
                    this.Context["emailaccount"] = senderInfo["emailaccount"];
                    this.Context["emailpassword"] = senderInfo["emailpassword"];
                    this.Context["emailsmtp"] = senderInfo["emailsmtp"];
                    this.Context["emailport"] = senderInfo["emailport"];
                    this.Context["ssl"] = senderInfo["ssl"];

                    // Looks up the contact mail and phone of the unit whose id is bid.
                    IHashObject mailinfo = helper.QueryMail(Request["bid"].ToString());
                    this.Context["btypemail"] = mailinfo["mail"];
                    this.Context["btypephone"] = mailinfo["phone"];
                }
            }
        }

        [WebMethod]
        public void SendMail(string btypeid,string url,string code,bool sms)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                CurrentAccountWebPubHelper helper = new CurrentAccountWebPubHelper(dbHelper);
                // The helper builds the message data from the unit id, link, code and sms flag,
                // and Send then dispatches it.
                HashObject data = helper.GetSendMailInfo(btypeid,url,code,sms);
                helper.Send(data);
            }
        }

        [WebMethod]
        public void SaveMailInfo(HashObject o)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                // Each setting is written as its own system data entry, and ToString requires
                // every field to be present in o.
                AppUtils.SetSysData(db, "emailaccount", o["emailaccount"].ToString());
                AppUtils.SetSysData(db, "emailpassword", o["emailpassword"].ToString());
                AppUtils.SetSysData(db, "emailsmtp", o["emailsmtp"].ToString());
                AppUtils.SetSysData(db, "emailport", o["emailport"].ToString());
                // Only the exact string "True" is stored as "1"; any other value, including
                // "true", is stored as "0".
                AppUtils.SetSysData(db, "ssl", o["ssl"].ToString() == "True" ? "1" : "0");
            }
        }

        [WebMethod]
        public void SaveBtypMail(string mail, string phone, string id)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                db.AddParameter("@mail", mail);
                db.AddParameter("@phone", phone);
                db.AddParameter("@id",id);
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                // The profileid condition limits the update to rows of the current profile, so an
                // id from another profile changes nothing.
                string sql = "update btype set email=@mail,TelAndAddress=@phone where id=@id and profileid=@profileid";
                db.ExecuteNonQuerySQL(sql);
            }
        }
    }
}

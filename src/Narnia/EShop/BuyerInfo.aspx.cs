/*
 * Shows and saves the buyer profile for one shop customer account in the current profile.
 * Initialize reads the account from the page parameters and puts it, with its matching buyer row,
 * into the page context. The SaveBuyer web method maps the posted customer fields to buyer
 * columns, then inserts or updates the row keyed by account and profile id.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Data;

namespace Narnia.EShop
{
	/// <summary>
	/// 买家资料
	/// </summary>
	[NeedLogin]
    public class BuyerInfo : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            string account = pageParams["customershopaccount"].ToString();

            Context["account"] = account;

            // Null when no buyer row exists yet for this account and profile.
            Context["buyerinfo"] = GetBuyerInfo(account);
        }

        private IHashObject GetBuyerInfo(string account)
        {
            DbHelper.AddParameter("@account", account);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return DbHelper.SelectFirstRow("select * from buyer where account = @account and profileid = @profileid");
        }

        [WebMethod]
        public IHashObject SaveBuyer(IHashObject buyerInfo)
        {
            DbHelper.AddParameter("@account", buyerInfo["customershopaccount"]);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // This is only an existence probe: a null result selects the insert branch and any row
            // selects the update branch.
            IHashObject row = DbHelper.SelectFirstRow("select 1 from buyer where account = @account and profileid = @profileid");

            IHashObject paras = new HashObject();
            // Column list for the insert. Each key needs a matching entry in paras below, or the
            // insert has no value for it.
            string[] keys = new string[] { "account", "contactor", "phone", "email", "address", "buypower", "pricesense", "communicatelevel", "isblack", "profileid","comment" };
            paras["account"] = buyerInfo["customershopaccount"];
            paras["contactor"] = buyerInfo["customerreceiver"];
            paras["phone"] = buyerInfo["customerphone"];
            paras["email"] = buyerInfo["customeremail"];
            paras["address"] = buyerInfo["customeraddress"];
            paras["buypower"] = buyerInfo["buypower"];
            paras["pricesense"] = buyerInfo["pricesense"];
            paras["communicatelevel"] = buyerInfo["communicatelevel"];
            paras["isblack"] = buyerInfo["isblack"];
            paras["comment"] = buyerInfo["comment"];
            // The profile id comes from AppUtils rather than from the posted buyerInfo, so the
            // saved row is tied to the current profile.
            paras["profileid"] = AppUtils.GetProfileId();

            if (row == null) DbHelper.Insert("buyer", keys, paras);
            else {
                string sql = @"update buyer set contactor = @contactor,phone = @phone,email=@email,address=@address,
                              buypower = @buypower,pricesense=@pricesense,communicatelevel=@communicatelevel,isblack=@isblack,
                              comment=@comment where account = @account and profileid = @profileid";
                DbHelper.AddParameter("contactor", paras["contactor"]);
                DbHelper.AddParameter("phone", paras["phone"]);
                DbHelper.AddParameter("email", paras["email"]);
                DbHelper.AddParameter("address", paras["address"]);
                DbHelper.AddParameter("buypower", paras["buypower"]);
                DbHelper.AddParameter("pricesense", paras["pricesense"]);
                DbHelper.AddParameter("communicatelevel", paras["communicatelevel"]);
                DbHelper.AddParameter("isblack", paras["isblack"]);
                DbHelper.AddParameter("comment", paras["comment"]);
                DbHelper.AddParameter("account", paras["account"]);
                DbHelper.AddParameter("profileid", paras["profileid"]);
                DbHelper.ExecuteNonQuerySQL(sql);
            }
            // Returns the mapped column values, so the caller gets keys such as contactor and
            // phone rather than the posted customer field names.
            return paras;
        }
    }
}

/*
 * Backs the VIP card edit form: Initialize decides between editing an existing card and issuing a
 * new one from the cardid query value, and fills Context with defaults and the card type list. The
 * web methods pass work to VIPManageEditHelper, each on its own DbHelper. Save runs the whole
 * write in one transaction, and both Save and DeleteImage hand the ASP.NET session id to the
 * helper, because the temporary uploaded image file is named after it.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;
using System;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPManageEdit : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardEmit, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardEmit, LimitAction.Print);
            base.Initialize();

            // A cardid in the request means an existing card is edited, so the discount fields
            // start empty and disabled and the client loads the real values.
            if (Request["cardid"] != null)
            {
                Context["cardid"] = Request["cardid"];
                Context["enabled"] = false;

                Context["discount"] = "";
                Context["autodiscount"] = false;
                Context["integral"] = false;
                Context["extend"] = false;
                IHashObject img;
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {               
                    VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                    img = helper.GetImg(Request["cardid"]);
                }
                // The photo area is shown only when a t_vipglyph row exists for this card and its
                // glyph column is not null.
                if (img != null && img["glyph"] != null)
                    Context["imgvisible"] = true;
                else
                    Context["imgvisible"] = false;
                }
            else
            {
                Context["imgvisible"] = false;
                // A new card is given cardid 0, and its discount, auto-discount, points and extend
                // options start from the first card type of the profile.
                Context["cardid"] = 0;
                Context["enabled"] = true;


                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                    IHashObject hash=helper.GetCardInfo();
                     // The discount is converted to decimal and then formatted with DecimalToStr
                     // before the form shows it.
                     Context["discount"] = AppUtils.DecimalToStr(Convert.ToDecimal(hash["discount"]));             
                     Context["autodiscount"] = hash["autodiscount"];
                     Context["integral"] = hash["integral"];
                     Context["extend"] = hash["extend"];

                }
            }
            // Both modes need the profile's card types (id and name) to fill the card type
            // selector, so they are loaded after either branch.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                Context["datasource"] = helper.DoQuery();
                }
        }
       
        [WebMethod]
        public void DeleteImage()
        {
           
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {                
                VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                // DeleteImage removes the file data\<session id>.jpeg, so the helper has to know
                // the session id before it is called.
                helper.SeesionId = Session.SessionID;
                helper.DeleteImage();
            }
        }
       [WebMethod]
        public void CheckCardType()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                helper.CheckCardType();
            }
        }

        [WebMethod]
        public HashObject Save(HashObject data)
        {

            // Save builds its own DbHelper with ";Character Set=utf8" appended to the connection
            // string, unlike the other methods, which use AppUtils.CreateDbHelper.
            using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString + ";Character Set=utf8"))
            {
                // The card row and its image row are written in one transaction, so a failed
                // duplicate check or permission check leaves neither behind.
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                    helper.SeesionId = Session.SessionID;
                    HashObject result = helper.Save(data);                  
                    dbHelper.CommitTransaction();
                    return result;
                }
                catch                
                {
                    // Any exception rolls back every write made in this call and is then rethrown
                    // unchanged, so the client sees the original message.
                    dbHelper.RollbackTransaction();
                    throw;
                }
                
            }
        }
       [WebMethod]
       public IHashObject GetCardInfo(ulong cardtypeid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                // Returns the discount and points settings of the chosen card type, so the form
                // can refresh them when the user changes the type.
                return helper.GetCardInfo(cardtypeid);

            }
        }

    }
}

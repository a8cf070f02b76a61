/*
 * Login-gated page that sets pic_url in the context from the request when that value is non-empty.
 * Otherwise it takes pic_url from the non-deleted ptype row with the requested id for this
 * profile, and uses an empty string if there is no such row.
 */
using Carpa.Web.Script;

namespace Narnia.EShop
{
    [NeedLogin]
    public class ShowPtypePic : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            string id = Request["id"];
            if (Request["pic_url"] != null && Request["pic_url"] != "")
                Context["pic_url"] = Request["pic_url"].ToString();
            else
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    dbHelper.AddParameter("@id", id);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    IHashObject hashData = dbHelper.SelectFirstRow("select * from ptype where id=@id and profileid=@profileid and deleted=0");
                    if (hashData != null)
                        Context["pic_url"] = hashData["pic_url"];
                    else
                        Context["pic_url"] = "";
                }
            }
        }
    }
}

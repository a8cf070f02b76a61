/*
 * Serves the contactor add/edit page. The "Mode" query value goes to the page, defaulting to "Add"
 * when it is missing or empty. The insert and update web methods each open their own DbHelper,
 * pass the submitted data to ContactorEditHelper, and dispose the DbHelper when the call ends.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

using Narnia.Sms;

namespace Narnia.Sms
{
    [NeedLogin]
    public class ContactorEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            string mode = Request.QueryString["Mode"];
            if (string.IsNullOrEmpty(mode))
                mode = "Add";

            Context["mode"] = mode;
        }

        [WebMethod]
        public void InsertContactor(HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ContactorEditHelper helper = new ContactorEditHelper(dbHelper);
                helper.InsertContactor(data);
            }
        }

        [WebMethod]
        public void UpdateContactor(HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ContactorEditHelper helper = new ContactorEditHelper(dbHelper);
                helper.UpdateContactor(data);
            }
        }
    }
}

/*
 * Serves the year-processing page for users with the YearProc view-or-execute limit. Each web
 * method opens its own DbHelper, disposed on return, and delegates to a helper: YearProcHelper
 * runs the procedure, UnyearProcHelper reverses it, and a third method reports the id of the begin
 * processed profile.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class YearProc : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.YearProc, LimitAction.ViewOrExecute);

            base.Initialize();
        }

        [WebMethod]
        public void YearProcExecute(HashObject config)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {

                // The client sends deletedraft, and exporting is its negation, so deletedraft=true
                // means drafts are not exported. Each cast unboxes directly, so the three keys
                // must hold a bool, a bool and an int.
                bool exportDraft = !(bool)config["deletedraft"];
                bool autoIniOver = (bool)config["autoiniover"];
                int promotionBillOption = (int)config["promotionbilloption"];
                dbHelper.CommandTimeout = 180;
                YearProcHelper yearproc = new YearProcHelper(dbHelper, exportDraft, autoIniOver, promotionBillOption);

                yearproc.Execute(config["name"] as string);
            }
        }

        [WebMethod]
        public bool UnyearProcExecute()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                UnyearProcHelper unyearproc = new UnyearProcHelper(dbHelper);

                return unyearproc.Execute();
            }
        }

        [WebMethod]
        public int GetHaveProcedProfileCount()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The three constructor flags only steer Execute. Only GetBeginProcedProfile is
                // used here, and its out value is returned only when the object result is
                // non-null; otherwise 0.
                YearProcHelper yearproc = new YearProcHelper(dbHelper, false,false,0);

                int beginprofileid;
                object beginId = yearproc.GetBeginProcedProfile(out beginprofileid);
                if (beginId != null)
                    return beginprofileid;
                return 0;
            }
        }
    }
}

/*
 * Prepares the condition form for a goods purchase query after checking the GoodsBuyQuery power.
 * When the saved-date option is on, the start and end dates come from stored system data;
 * otherwise the range is the last seven days up to today. The product, employee, warehouse and
 * partner filters start unset. saveStatus passes the posted values to SysData to be stored.
 */
using System;
using System.Web;
using Narnia.Assistant;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsInAndOutCondition : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            // The power check comes before base.Initialize, so a user without the power fails
            // before any page setup.
            AppUtils.CheckLoginUserPower(UserPowers.GoodsBuyQuery);
            base.Initialize();

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);

                Context["checked"] = data.ifAutoSaveDate();

                IHashObject hashValue = new HashObject();

                if ((bool)Context["checked"])
                {
                    // The stored dates are text read back through DateTime.Parse, which throws if
                    // the text is not a valid date.
                    hashValue.Add("StartDate", DateTime.Parse(data.getBeginDate()).ToShortDateString());
                    hashValue.Add("EndDate", DateTime.Parse(data.getEndDate()).ToShortDateString());
                }
                else
                {
                    // The start is seven days before today; for example, a request on the 10th
                    // gives a start date of the 3rd.
                    hashValue.Add("StartDate", DateTime.Now.AddDays(-7).ToShortDateString());
                    hashValue.Add("EndDate", DateTime.Now.ToShortDateString());
                }
                hashValue.Add("pTypeid", null);
                hashValue.Add("eTypeid", null);
                hashValue.Add("kTypeid", null);
                hashValue.Add("bTypeid", null);
                // The saved-date flag is returned with the form values so the page can show its
                // current state.
                hashValue.Add("saveDate", Context["checked"]);
                Context["params"] = hashValue;
            }
            
        }

        [Carpa.Web.Ajax.WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData sysData = new SysData(dbHelper);
                sysData.saveStatus(hashValue);
            }
        }
    }
}

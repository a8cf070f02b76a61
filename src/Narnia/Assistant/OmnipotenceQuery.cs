/*
 * Serves a logged-in query page. On load it puts the auto-save-date flag and the request's date
 * range into the page context. Its web methods return a default seven-day range, pass saved status
 * to DateSysDataHelper, and look up base records of a chosen kind. Each call opens its own
 * DbHelper and disposes it before returning, so calls share no state.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System;
using Carpa.Web;
namespace Narnia.Assistant
{
    [NeedLogin]
    public class OmnipotenceQuery : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper helper = new DateSysDataHelper(dbHelper);
                Context["checked"] = helper.ifAutoSaveDate();
                // beginDate and endDate must be present and parsable: DateTime.Parse throws on a
                // missing or malformed value, so the page fails to load. Valid values are written
                // back as yyyy-MM-dd, which drops any time part.
                Context["beginDate"] = DateTime.Parse(Request["beginDate"]).ToString("yyyy-MM-dd");
                Context["endDate"] = DateTime.Parse(Request["endDate"]).ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// Returns a seven-day span that includes today: begin is today minus six days and end is
        /// today, both as yyyy-MM-dd on the server clock.
        /// </summary>
        [WebMethod]
        public IHashObject GetDate()
        {
            IHashObject res = new HashObject();
            res["begin"] = (DateTime.Now.AddDays(-6)).ToString("yyyy-MM-dd");
            res["end"] = DateTime.Now.ToString("yyyy-MM-dd");
            return res;
        }

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper helper = new DateSysDataHelper(dbHelper);
                helper.saveStatus(hashValue);
            }
        }

        [WebMethod]
        public IHashObject ExactSearchBaseInfo(string baseInfoType, string filterstr,IHashObject info)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Only atype and ptype lookups use the extra info argument; the other kinds filter
                // by filterstr alone. An unrecognised baseInfoType falls out of the switch, and
                // the method then returns null.
                switch (baseInfoType)
                {
                    case "btype":
                        Selector.BTypeSelectorPageHelper btypeHelper = new Selector.BTypeSelectorPageHelper(dbHelper);
                        return btypeHelper.QueryBTypeInfo(filterstr);
                    case "etype":
                        Selector.ETypeSelectorPageHelper etypeHelper = new Selector.ETypeSelectorPageHelper(dbHelper);
                        return etypeHelper.QueryEmployeeInfo(filterstr);
                    case "ktype":
                        Selector.KTypeSelectorPageHelper ktypeHelper = new Selector.KTypeSelectorPageHelper(dbHelper);
                        return ktypeHelper.QueryKTypeInfo(filterstr);
                    case "atype":
                        Selector.ATypeSelectorPageHelper atypeHelper = new Selector.ATypeSelectorPageHelper(dbHelper);
                        return atypeHelper.QueryATypeInfo(filterstr, info);
                    case "ptype":
                        Selector.PTypeSelectorPageHelper ptypeHelper = new Selector.PTypeSelectorPageHelper(dbHelper);
                        return ptypeHelper.QueryPTypeInfo(filterstr, info);
                    case "vchtype":
                        Selector.VchTypeSelectorPageHelper vchtypeHelper = new Selector.VchTypeSelectorPageHelper(dbHelper);
                        return vchtypeHelper.QueryVchTypeInfos(filterstr);
                }
            }
            return null;
        }
    }
}

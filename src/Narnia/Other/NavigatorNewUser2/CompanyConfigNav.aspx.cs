/*
 * Loads the user's configuration for the setup page and fills three cascading area lists: all
 * provinces, the cities of the saved province and the districts of the saved city. GetSource also
 * answers the browser when a selection changes, and SaveUserConfig stores the edited settings.
 */
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Utils = Carpa.Web.Script.Utils;

namespace Narnia.Other.NavigatorNewUser2
{
    public class CompanyConfigNav : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            //初始化系统配置
            IDictionary<string, object> userconfigs = UserConfigHelper.LoadUserConfigs();
            Context["userconfigs"] = userconfigs;

            string pid = string.Empty;
            string cid = string.Empty;
            if (userconfigs.ContainsKey("province")) pid = userconfigs["province"].ToString();
            if(userconfigs.ContainsKey("city")) cid=userconfigs["city"].ToString();
            
            Context["sourceprovince"] = Narnia.Common.AreaData.GetProvinces();
            Context["sourcecity"] = GetSource(pid);
            Context["sourcesection"] = GetSource(cid);
        }

        [WebMethod]
        public void SaveUserConfig(Dictionary<string, object> configurations)
        {
            UserConfigHelper.SaveUserConfigs(configurations);

            
        }

        [WebMethod]
        public System.Data.DataTable GetSource(string id)
        {
            // A missing saved province or city gives an empty id, so its list comes back as an
            // empty table with no lookup.
            if (string.IsNullOrEmpty(id))
                return new System.Data.DataTable();
            else
                return Narnia.Common.AreaData.GetChidrenById(id);
        }
    }
}

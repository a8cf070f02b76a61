/*
 * New-user company settings page. Initialize loads the saved user configurations and builds
 * cascading area lists: the city list holds the children of the saved province, and the district
 * list holds the children of the saved city. GetSource serves both Initialize and the browser for
 * later lookups. SaveUserConfig hands an edited dictionary back to UserConfigHelper.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;
using Narnia.Common;

namespace Narnia.Other.NavigatorNewUser
{
    /// <summary>
    /// 公司信息配置导航界面
    /// </summary>
    public class CompanyConfigNav : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            var userconfigs = UserConfigHelper.LoadUserConfigs();
            this.Context["userconfigs"] = userconfigs;
            
            //[省]，[市]，[区]配置
            var provinceConfig = string.Empty;
            var cityConfig = string.Empty;
            // A missing province or city key leaves its value empty, and GetSource then returns an
            // empty DataTable instead of querying AreaData.
            if (userconfigs.ContainsKey("province"))
                provinceConfig = userconfigs["province"].ToString();
            if (userconfigs.ContainsKey("city"))
                cityConfig = userconfigs["city"].ToString();
            this.Context["sourceprovince"] = AreaData.GetProvinces();
            this.Context["sourcecity"] = GetSource(provinceConfig);
            this.Context["sourcesection"] = GetSource(cityConfig);

            //前台的配置
            this.Context["useOuterId"] = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);
        }

        [WebMethod]
        public void SaveUserConfig(Dictionary<string, object> configurations)
        {
            UserConfigHelper.SaveUserConfigs(configurations);
        }

        /// <summary>
        /// 根据id查找数据
        /// </summary>
        /// <param name="id">父id</param>
        /// <returns></returns>
        [WebMethod]
        public DataTable GetSource(string id)
        {
            return String.IsNullOrEmpty(id) ? new DataTable() : AreaData.GetChidrenById(id);
        }
    }
}

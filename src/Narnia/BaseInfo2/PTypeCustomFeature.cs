/*
 * Lets the user rename custom product features: Initialize puts feature names from the page
 * parameters into the page context, and two web methods save new names as system data after a
 * modify-or-delete permission check on product base info.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
namespace Narnia.BaseInfo2
{
    [NeedLogin]
public class PTypeCustomFeature:Page
    {
		public override void Initialize()
        {
           base.Initialize();
           string featurename=AppUtils.FetchValue<string>(pageParams,"customfeaturename","customfeature");

           Context["customfeature1"] = AppUtils.FetchValue<string>(pageParams, "customfeature1", "颜色");
           Context["customfeature2"] = AppUtils.FetchValue<string>(pageParams, "customfeature2", "尺码");

           Context["customfeature"] = AppUtils.FetchValue<string>(pageParams, "customfeature", "颜色");
           Context["customfeaturename"] = featurename;

        }

        [WebMethod]
        public void SaveCustomFeature(string feature1, string feature2)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                // Both keys are written through the same helper, which is disposed when the using
                // block ends.
                AppUtils.SetSysData(helper, "customfeature1", feature1);
                AppUtils.SetSysData(helper, "customfeature2", feature2);
            }

        }

        [WebMethod]
        public void SaveFeatureName(string featurename, string featurevalue)
        {
            // Checking the key against these three names first means a caller can write only these
            // system-data entries; any other name stops with an error before the permission check
            // or any database access.
            AppUtils.CheckError(featurename != "customfeature" && featurename != "customfeature1" && featurename != "customfeature2", "只能修改商品特征的名称！");
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);

            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                AppUtils.SetSysData(helper, featurename, featurevalue);
            }

        }
    }
}

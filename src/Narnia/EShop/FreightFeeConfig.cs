/*
 * Freight fee settings page for one business unit. Initialize loads that unit's freight data
 * through FreightFeeHelper, adds the btypeid and full name from the request, and publishes the
 * result as the data source. Save hands the edited hash to FreightFeeHelper.SaveFreightFee.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    [NeedLogin]
    public class FreightFeeConfig : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper=AppUtils.CreateDbHelper())
            {
                FreightFeeHelper helper = new FreightFeeHelper(dbHelper);
                // Both btypeid and fullname must be in the request, since ToString on a missing
                // value throws.
                IHashObject data = helper.GetFreightInfo(Request["btypeid"].ToString());
                data["btypeid"] = Request["btypeid"].ToString();
                data["fullname"] = Request["fullname"].ToString();
                // keepprice is unboxed as SByte, so the stored value must be a boxed sbyte; the
                // flag is true only when it equals 1.
                Context["keepprice_enable"] = data.ContainsKey("keepprice") && (SByte)data["keepprice"] == 1;
                Context["dataSource"] = data;
                Context["fullname"] = data["fullname"];
                Context["showkeepdiv"] = data["showkeepdiv"];
            }
        }
        [WebMethod]
        public void Save(IHashObject data)
        {
            using (DbHelper dbHelper=AppUtils.CreateDbHelper())
            {
                FreightFeeHelper helper = new FreightFeeHelper(dbHelper);
                helper.SaveFreightFee(data);
            }
        }
    }
}

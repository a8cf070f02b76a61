/*
 * Prepares the negative-stock warning dialog. If the request does not forbid negative stock, the
 * AllowNegativeStock user config decides whether the title asks to continue or reports the save as
 * failed. allowNegStock and the product property settings are put in Context. The three property
 * flags are cleared when the request says properties are off.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.UI;
using Carpa.Web.UI.WebControls;


namespace Narnia.Bill
{
    [NeedLogin]
    public class BillNegStockHint : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            bool forbidNegStock = Convert.ToBoolean(Request["ForbidNegStock"]);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {

                // This stays false whenever ForbidNegStock is true, so the user config is then not
                // read at all.
                bool allowNegStock = false;

                if(!forbidNegStock)
                {
                   allowNegStock = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AllowNegativeStock);
                }

                if (allowNegStock)
                {
                    Context["title"] = "下列商品出现负库存，请确认是否继续保存？";
                }
                else
                {
                    Context["title"] = "下列商品出现负库存，保存失败！";
                }

                Context["allowNegStock"] = allowNegStock;

                // This fills the property context first, so the three flags below can override
                // what it set.
                AppUtils.PreparePTypePropInfosContext(Context);

                bool allowPTypeProps = Convert.ToBoolean(Request["PTypePropsEnabled"]);
                if (!allowPTypeProps)
                {
                    Context["prop1Enabled"] = false;
                    Context["prop2Enabled"] = false;
                    Context["prop3Enabled"] = false;
                }

            }

        }


    }
}

/*
 * Loads one order row from dlyndx_eshoporder_send, with its gathering-process rows, for display.
 * The page reads vchcode from the request, and ulong.Parse throws if it is absent or not numeric.
 * It stores the helper's result in the context as orderInfo. The helper scopes both queries to the
 * current profile and attaches the process list to the order row under processes.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    public class EShopOrderGatheringProcess : Page
    {
        public override void Initialize()
        {
            base.Initialize();          
            ulong vchcode = ulong.Parse(Request["vchcode"]);            
            using (DbHelper dbHelper=AppUtils.CreateDbHelper())
            {
                EShopOrderGatheringProcessHelper helper = new EShopOrderGatheringProcessHelper(dbHelper);
                Context["orderInfo"] = helper.GetOrderInfo(vchcode);
            }
        }
    }

    public class EShopOrderGatheringProcessHelper
    {
        private DbHelper dbHelper;
        public EShopOrderGatheringProcessHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject GetOrderInfo(ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            // ordertotal is total plus customerFreightFee minus mallfee; for example, 100 + 10 - 5
            // = 105.
            IHashObject order = dbHelper.SelectFirstRow("select a.*,CAST(a.createtime AS CHAR) AS createdate,(a.total+a.customerFreightFee-a.mallfee) as ordertotal from dlyndx_eshoporder_send a where profileid=@profileid and vchcode=@vchcode");

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            IHashObjectList processes = dbHelper.Select("select * from eshopordergatheringdly where profileid=@profileid and vchcode=@vchcode");

            order["processes"] = processes;
            return order;
        }
    }
}

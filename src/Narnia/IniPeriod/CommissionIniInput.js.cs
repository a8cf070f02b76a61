/*
 * Serves the opening-data entry page for one product and one business unit. Initialize picks the
 * price and amount captions from the request type and loads the grid through
 * CommissionIniInputHelper.QueryIniStock. The Save web method passes the edited data to
 * CommissionIniInputHelper.Save. Each call opens and disposes its own DbHelper.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;

namespace Narnia.IniPeriod
{
	///<summary>
	/// 产成品入库单期初数据录入
	///</summary>
	[NeedLogin]
	public class CommissionIniInput :Page
	{
        public override void Initialize()
        {
            base.Initialize();
            // Type "5" switches the price and amount captions to their cost versions and sets
            // isshow to false. Every other type keeps the plain captions with isshow true.
            if (Request["type"].ToString() == "5")
            {
                Context["isshow"] = false;
                Context["priceTitle"] = "成本单价";
                Context["totalTitle"] = "成本金额";

            }
            else
            {
                Context["isshow"] = true;
                Context["priceTitle"] = "单价";
                Context["totalTitle"] = "金额";
            }
            // Both ptypeid and btypeid must be present in the request and numeric, or parsing
            // fails and the page does not load.
            ulong ptypeid = ulong.Parse( Request["ptypeid"].ToString());
            ulong btypeid = ulong.Parse(Request["btypeid"].ToString());

            AppUtils.PreparePTypePropInfosContext(Context, ptypeid);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                CommissionIniInputHelper helper = new CommissionIniInputHelper(dbHelper);
                Context["datasource"] = helper.QueryIniStock(ptypeid,btypeid,Request["type"].ToString());
            }
            
          
        }


        [WebMethod]
        public void Save(HashObject data)
        {
         using (DbHelper dbHelper = AppUtils.CreateDbHelper())
         {
             CommissionIniInputHelper helper = new CommissionIniInputHelper(dbHelper);
             helper.Save(data);
         }
        }




	}

}

/*
 * Purchase comparison condition page: Initialize needs the GoodsBuyQuery power and keeps the
 * searched product name in Context for the page to read. The GetSource web method fills
 * ProductsInCompareQueryParams from the posted data and runs ProductsInCompareHelper.Query. It
 * returns only whether a table came back, not whether the table has rows.
 */
using System;

using Carpa.Web.Script;
using Narnia.Bill;
namespace Narnia.Report
{
    [NeedLogin]
   public class ProductsInCompareCondition : Page
    {

       public override void Initialize()
       {
           AppUtils.CheckLoginUserPower(UserPowers.GoodsBuyQuery);
       	base.Initialize();
        //存储productName，用于搜索返回时的条件用
        Context["productName"] = pageParams["fullname"];
       }
       [Carpa.Web.Ajax.WebMethod]
       public bool GetSource(HashObject data)
        {
            ProductsInCompareQueryParams queryParams = new ProductsInCompareQueryParams();
            queryParams.bTypeId = data["bTypeid"];
            queryParams.eTypeId = data["eTypeid"];
            // Convert gives false or 0 for a null value, so a missing flag or number does not
            // throw here.
            queryParams.inAndOutPaper = Convert.ToBoolean(data["InAndOutPaper"]);
            queryParams.kTypeId = data["kTypeid"];
            queryParams.inPaper = Convert.ToBoolean(data["InPaper"]);
            queryParams.index = Convert.ToInt32(data["index"]);
            queryParams.id = Convert.ToUInt64(data["id"]);
            
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
        {
            ProductsInCompareHelper helper = new ProductsInCompareHelper(dbHelper);

               
                System.Data.DataTable dt = helper.Query(queryParams);

            if (dt == null)
            {
                return false;
            }
            return true;

        }
        
    }
}

}

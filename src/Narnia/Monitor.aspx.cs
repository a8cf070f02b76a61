/*
 * Answers a health probe with a bare body: "1" when the master database returns one company row,
 * "0" when it returns none. A failed connection or query throws instead of writing "0".
 */
using Carpa.Web.Script;
using System.Data.SqlClient;
using Carpa.Web.Ajax;


namespace Narnia
{
    public class Monitor : BinaryContent
    {
        public override void Initialize()
        {
            base.Initialize();

            string ret = "0";

            using (DbHelper masterDbHelper = AppUtils.CreateMasterDbHelper())
            {
                IHashObjectList tmp = masterDbHelper.Select("SELECT NAME FROM company LIMIT 1");
                if (tmp != null && tmp.Count == 1)
                {
                    ret = "1";
                }
            }

            Response.Clear();
            Response.Write(ret);
            Response.End();
        }

    }
}

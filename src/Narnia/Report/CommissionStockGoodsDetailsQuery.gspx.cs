/*
 * Shows the quantity detail of one product in commissioned stock, optionally narrowed to one unit.
 * Initialize reads the ids and type from the page parameters, builds the title from the code and
 * name, and stores the QueryStock result as datasource. QueryStock first asks GetPropertysEnable
 * whether any of the product's three properties is enabled. If none is, it reads plain quantities
 * from commission with empty property names; otherwise it reads commission_detail and joins each
 * property id to its value name. Both queries use one DbHelper.
 */
using Carpa.Web.Script;
using System.Data;
using Carpa.Web.Script.Services;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionStockGoodsDetailsQuery : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            ulong ptypeid = AppUtils.FetchValue<ulong>(this.pageParams, "ptypeid");//商品内码
            ulong btypeid = AppUtils.FetchValue<ulong>(this.pageParams, "btypeid");//单位内码
            int type = AppUtils.FetchValue<int>(this.pageParams, "type");//进出口标识
            this.Context["title"] = "商品明细 - [编号:" + AppUtils.FetchValue<string>(this.pageParams, "usercode") + " 名称:" + AppUtils.FetchValue<string>(this.pageParams, "pfullname") + "]";
            this.Context["datasource"] = QueryStock(ptypeid, btypeid, type);
            AppUtils.PreparePTypePropInfosContext(this.Context, ptypeid);
        }
        
        /// <summary>
        /// 查询商品委托出库[明细]
        /// </summary>
        /// <param name="ptypeid">商品内码</param>
        /// <param name="btypeid">单位内码</param>
        /// <param name="type">进出口标识</param>
        /// <returns></returns>
        public DataTable QueryStock(ulong ptypeid, ulong btypeid,int type)
        {
            using (Carpa.Web.Script.DbHelper dbHelper = AppUtils.CreateDbHelper())
            {             
                string sql = string.Empty;
                IHashObject propEnable = GetPropertysEnable(ptypeid,dbHelper);
                bool propEnabled = (((bool)propEnable["prop1_enabled"]) || ((bool)propEnable["prop2_enabled"]) || (((bool)propEnable["prop3_enabled"])));
 
                if (!propEnabled)
                {
                    // The {0} slot receives the optional unit filter below; the empty string
                    // literals give the same column set as the detailed query.
                    sql = "select '' as prop1name,'' as prop2name,'' as prop3name,qty \r\n                    from commission s where s.ptypeid =@ptypeid and s.type = @type and s.profileid = @profileid {0}";
                }
                else {
                    // Each left join keeps rows that have no value for that property (name null),
                    // but drops a matched value whose profileid differs from the stock row's.
                    sql = " select v1.name prop1name,v2.name prop2name,v3.name prop3name,qty from commission_detail s\r\n                            left join ptype_propvalue v1 on s.prop1=v1.id\r\n                            left join ptype_propvalue v2 on s.prop2=v2.id\r\n                            left join ptype_propvalue v3 on s.prop3=v3.id\r\n                            where s.ptypeid=@ptypeid and type = @type {0} and s.profileid=@profileid\r\n                            and (v1.name is null or (v1.name is not null and v1.profileid = s.profileid)) \r\n                            and (v2.name is null or (v2.name is not null and v2.profileid = s.profileid)) \r\n                            and (v3.name is null or (v3.name is not null and v3.profileid = s.profileid)) ";
                }
                // A btypeid of 0 means no unit filter: the slot is formatted with an empty string
                // and no @btypeid parameter is added.
                if (btypeid != 0)
                {
                    sql = string.Format(sql, " and s.btypeid=@btypeid ");
                    dbHelper.AddParameter("@btypeid", btypeid);
                }
                else {
                    sql = string.Format(sql, "");
                }

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@type", type);
                return dbHelper.ExecuteSQL(sql);

            }
        }

        /// <summary>
        /// Reads the three enable flags from the product's ptype row in the current profile, taking
        /// the first row of the result.
        /// </summary>
        private IHashObject GetPropertysEnable(ulong ptypeid,DbHelper dbHelper) {
          string sql = "select prop1_enabled ,prop2_enabled,prop3_enabled from ptype where profileid = @profileid and id = @ptypeid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);
               return  dbHelper.SelectFirstRow(sql);
        }

    }  
}

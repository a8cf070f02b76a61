/*
 * Produces, for one ptypeid and ktypeid pair, a table listing each combination of the product's
 * enabled property values with a qty column fixed at 0, all scoped to the current profile id.
 * QueryStock reads the three prop*_enabled flags through GetPropertysEnable, has CreatDKR build a
 * cross join of property values from them, then left-joins that to goodsstocks_detail; when no
 * property is enabled it reads goodsstocks instead.
 */
namespace Narnia.Report
{
    using System.Data;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    using Carpa.Web.Script;

    [NeedLogin]
    public partial class AutoCheckStockEdit : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // A missing parameter makes ToString throw on null, and a non-numeric one makes Parse
            // throw, so the page fails before loading.
            ulong ptypeid = ulong.Parse(this.Request["ptypeid"].ToString());
            ulong ktypeid = ulong.Parse(this.Request["ktypeid"].ToString());
            AppUtils.PreparePTypePropInfosContext(this.Context, ptypeid);
        }

        public DataTable QueryStock(ulong ptypeid,ulong ktypeid)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                var PropertysEnable = GetPropertysEnable(ptypeid);
                
                string sql = CreatDKR(PropertysEnable);
                // True when at least one flag is true; each flag is cast to bool, so a null flag
                // throws here.
                bool anyPropEnabled = !(!(bool)PropertysEnable["prop1_enabled"]
                   && !(bool)PropertysEnable["prop2_enabled"]
                   && !(bool)PropertysEnable["prop3_enabled"]);

                if(!anyPropEnabled)
                {
                    sql = @"select '' as prop1name,'' as prop1,'' as prop2name,'' as prop2,'' as prop3name,'' as prop3,0 as qty ,ptypeid
                        from goodsstocks where ptypeid =@ptypeid and ktypeid=@ktypeid and profileid = @profileid";
                }
                else
                {
                    // The left join keeps every combination even without a stock row, leaving
                    // b.ptypeid null for those.
                    sql = @"select a.prop1name,a.prop1,a.prop2name,a.prop2,a.prop3name,a.prop3,0 as qty,b.ptypeid from (" + sql + @") a
                        left join goodsstocks_detail b
                        on a.prop1 = b.prop1 and a.prop2 = b.prop2 and a.prop3 = b.prop3 and b.ptypeid =@ptypeid and b.ktypeid=@ktypeid and b.profileid = @profileid";
                }
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                db.AddParameter("@ptypeid", ptypeid);
                db.AddParameter("@ktypeid", ktypeid);

                return db.ExecuteSQL(sql);
            }
        }

        private IHashObject GetPropertysEnable(ulong ptypeid)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                string sql = @"select prop1_enabled ,prop2_enabled,prop3_enabled from ptype where profileid = @profileid and id = @ptypeid";
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                db.AddParameter("@ptypeid", ptypeid);
                return db.SelectFirstRow(sql);
            }
        }
        private string CreatDKR(IHashObject enableList)
        {
            // The property number 1, 2 or 3 is appended after propid.
            string strSql = @"select a.name,a.id from ptype_propvalue a,ptype_ptypepropvalues b where 
                a.profileid = b.profileid and a.id = b.value and a.profileid = @profileid and b.ptypeid = @ptypeid and a.propid = ";

            // A single-row placeholder keeps a disabled property from emptying the cross join:
            // with 3 values for prop1, 2 for prop2 and prop3 disabled, the result has 3×2×1 = 6
            // rows, each with prop3 = 0.
            string sqlDefault = @"select '' as name,0 as id";
            string sql1 = sqlDefault;
            string sql2 = sqlDefault;
            string sql3 = sqlDefault;

            if ((bool)enableList["prop1_enabled"])
                sql1 = strSql + "1";
            if ((bool)enableList["prop2_enabled"])
                sql2 = strSql + "2";
            if ((bool)enableList["prop3_enabled"])
                sql3 = strSql + "3";

            return string.Format(@"select a.name as prop1name,a.id as prop1,b.name as prop2name,b.id as prop2,c.name as prop3name,c.id as prop3 from 
                        ({0}) a,
                        ({1}) b,
                        ({2}) c
                        order by a.id,b.id,c.id", sql1, sql2, sql3);
        }

    }

}

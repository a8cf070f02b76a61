/*
 * Shows the values chosen for one property of one product. Initialize parses both ids from the
 * request and queries the value ids and names for the current profile. It then passes them, with
 * the property name, to the page.
 */
using Carpa.Web.Script;

namespace Narnia.Selector
{
    /// <summary>
    /// 商品属性选择器
    /// </summary>
    [NeedLogin]
    public class PTypePropSelector : DbPage
    {
        /// <summary>
        /// 页面初始化方法
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            ulong ptypeid = DbHelper.ParseCuid(Request["PTypeId"]);
            ulong propid = DbHelper.ParseCuid(Request["PropId"]);

            Context["dataSource"] = QueryPTypePropValues(ptypeid, propid);
            Context["propName"] = Request["PropName"];
        }

        private System.Data.DataTable QueryPTypePropValues(ulong ptypeid, ulong propid)
        {
            // The inner join drops stored values whose id has no row in ptype_propValue; each
            // value id is returned as propid and its name as propname.
            string sql = @"select r.value as propid, v.name as propname  from ptype_ptypepropvalues r 
                             join ptype_propValue v on r.value=v.id
                             where r.ptypeid=@ptypeid and r.propid=@propid and r.profileid=@profileid";
            DbHelper.AddParameter("@ptypeid", ptypeid);
            DbHelper.AddParameter("@propid", propid);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return DbHelper.ExecuteSQL(sql);
        }
    }
}

/*
 * Looks up one shop for a logged-in user on the new-user navigator page. GetEshop matches a
 * non-deleted shop in the current profile by exact full name and returns its first row, along with
 * the display names of its linked account, stock and business types.
 */
using System.Linq;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Other.NavigatorNewUser2
{
    [NeedLogin]
    public class NavigatorNewUser : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
        [WebMethod]
        public IHashObject GetEshop(string fullname)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                // Shop type 0 is labelled as Taobao and every other value as other. Each left join
                // is limited to the current profile, so a linked id from another profile keeps the
                // shop row but gives a null name.
                string sql = @" select shop.id,shop.name,shop.fullname,shop.usercode,shop.comment,shoptype,(case shop.shoptype when 0 then '淘宝' else '其他' end) as shoptypename,
                                shopaccount, shopatypeid,a.fullname as afullname,shopktypeid,k.fullname as kfullname,shopbtypeid,b.fullname as bfullname,shop.namePy,b2.fullname as freightbfullname,shop.shopfreightid
                               from eshop shop  
                                left join atype a on shop.shopatypeid = a.id and a.profileid=@profileid
                                left join stock k on shop.shopktypeid = k.id and k.profileid=@profileid
                                left join btype b on shop.shopbtypeid = b.id and b.profileid=@profileid
                                left join btype b2 on shop.shopfreightid = b2.id and b2.profileid=@profileid
                               where shop.deleted=0 and shop.profileid=@profileid and shop.fullname = @fullname";
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                db.AddParameter("@fullname", fullname);
                // The connection is opened per call and disposed by the using block once the row
                // is read.
                return db.SelectFirstRow(sql);
            }
        }
    }
}

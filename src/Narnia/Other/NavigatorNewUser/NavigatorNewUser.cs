/*
 * Page for the new-user guide. Its only web method looks up one non-deleted online shop in the
 * current profile by exact fullname and returns its settings, together with the fullnames joined
 * from atype, stock and btype; btype is joined twice, once for the freight id.
 */
using Carpa.Web.Script;
using Narnia.Relation;
using Carpa.Web.Ajax;
using Carpa.Web.Mvc.Controls;

namespace Narnia.Other.NavigatorNewUser
{
    [NeedLogin]
    public class NavigatorNewUser : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// 获得网店信息
        /// </summary>
        [WebMethod]
        public IHashObject GetEshop(string fullname)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Left joins keep the shop even when a linked record is missing; the joined names
                // are then null. shoptype 0 is shown as '淘宝' and any other value as '其他'.
                string sql = @" select shop.id,shop.name,shop.fullname,shop.usercode,shop.comment,shoptype,(case shop.shoptype when 0 then '淘宝' else '其他' end) as shoptypename,
                                shopaccount, shopatypeid,a.fullname as afullname,shopktypeid,k.fullname as kfullname,shopbtypeid,b.fullname as bfullname,shop.namePy,b2.fullname as freightbfullname,shop.shopfreightid
                               from eshop shop  
                                left join atype a on shop.shopatypeid = a.id and a.profileid=@profileid
                                left join stock k on shop.shopktypeid = k.id and k.profileid=@profileid
                                left join btype b on shop.shopbtypeid = b.id and b.profileid=@profileid
                                left join btype b2 on shop.shopfreightid = b2.id and b2.profileid=@profileid
                               where shop.deleted=0 and shop.profileid=@profileid and shop.fullname = @fullname";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@fullname", fullname);

                // Only the first matching row is returned, so if several shops share a fullname,
                // the rest are ignored.
                return dbHelper.SelectFirstRow(sql);
            }
        }
    }
}

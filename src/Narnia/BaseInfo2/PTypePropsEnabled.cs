/*
 * Page that lists the enabled product properties of the current profile as propId and propTitle
 * rows, each starting with checked set to 0 for the view.
 */
using Narnia;
using Carpa.Web.Script;
using System.Linq;
using System.Data;

namespace Narnia.BaseInfo2
{
    public class PTypePropsEnabled : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            Context["propList"] = GetPropList();
        }

        private IHashObjectList GetPropList()
        {
            DbHelper.AddParameter("profileid", AppUtils.GetProfileId());

            return DbHelper.Select(
                @"select id as propId, title as propTitle, 0 as checked 
                from ptype_prop where profileid=@profileid && enabled=1");
        }
    }
}

/*
 * Login-only page listing VIP cards, passing the card request value, or an empty string when
 * absent, as the search key to the pager source.
 */
using System.Web;
using System.Xml.XPath;
using System.Web.Script.Serialization;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPCardSelector : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            string card = Request["card"] == null ? string.Empty : Request["card"].ToString();

            Context["datasource"] = new VIPCardSelectorPagerSource(AppUtils.ConnectionString, card);
        }

    }
}

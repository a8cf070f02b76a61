/*
 * Reads a product type id, property id, Cid and property name from the request, then puts the
 * property name and the matching property value list into the page context.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class DefaultPropValueSelector : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            ulong ptypeId = DbHelper.ParseCuid(base.Request["PTypeId"]);
            ulong propId = DbHelper.ParseCuid(base.Request["PropId"]);
            long cId = Convert.ToInt64(base.Request["Cid"]);
            base.Context["propName"] = base.Request["PropName"];

            DefinePTypePropsHelper helper = new DefinePTypePropsHelper(base.DbHelper);
            base.Context["dataSource"] = helper.QueryPropValueList(ptypeId, propId, cId);
        }
    }
}
